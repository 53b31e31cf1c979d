/*
 * Adapts the generic instrument edit dialog to a pluggable custom UI agent reached through an
 * ICustomUiViewModel adaptor. Customize stores the adaptor and takes the agent name from it.
 * LoadContent then hands the agent the raw device properties and model access, sets the header and
 * derives the VISA address from the agent's device id. Accept, cancel and the soft front panel
 * command each consult the adaptor before or instead of the base behaviour, and every call into
 * the agent catches exceptions and only logs them at debug level. Customize has to run before
 * content loads, otherwise the adaptor is null and every agent step is skipped.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.DataContracts;
using Connectivity.Presentation;
using Keysight.ConnectionExpert.Public;
using System.Threading.Tasks;

namespace ConnectionExpert.Client.Components.Instruments
{
    using Connectivity.Common;
    using Microsoft.Practices.Prism.PubSubEvents;
    using System;
    using System.Linq;

    public class SdiAddEditInstrumentViewModel : InstrumentEditViewModel
    {
        public SdiAddEditInstrumentViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            // The repository is kept only to build the model access object below, which
            // LoadContent later passes to the agent through LocalInit.
            this.mModel = ServiceProvider.GetService<IRawInstrumentRepository>();
            this._modelAccess = new SdiCustomUiModelAccess(mModel) as ICustomUiModelAccess;
        }

        /// <summary>
        /// The header comes from the agent, told whether this is edit mode; with no adaptor the
        /// Header is left as it was, and if the agent throws it falls back to the SdiDefaultHeader
        /// resource string.
        /// </summary>
        private void InitializeHeader()
        {
            try
            {
                if (_uiAgentAdaptor != null)
                {
                    Header = _uiAgentAdaptor.ViewHeader(this.IsEditMode());
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.getViewHeader: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
                Header = SR.GetString("SdiDefaultHeader");
            }
        }

        #region Notification bar
        private string mNotificationText = string.Empty;
        public string NotificationText
        {
            get
            {
                return mNotificationText;
            }

            set
            {
                // Raising the change only on a real change avoids needless binding refreshes when
                // the same text is set again.
                if (mNotificationText != value)
                {
                    mNotificationText = value;
                    OnPropertyChanged("NotificationText");
                }
            }
        }
        #endregion

        #region buttons
        private DelegateCommand mLaunchSfpCommand;

        public DelegateCommand LaunchCommand
        {
            get
            {
                // The command is created once on first read, and its can-execute check goes to the
                // agent on each query.
                if (mLaunchSfpCommand == null)
                {
                    mLaunchSfpCommand = new DelegateCommand(() =>
                    {
                        this.OnLaunchSFP();
                    }, () =>
                    {
                        return this.CanLaunchSdiSFP();
                    });
                }
                return mLaunchSfpCommand;
            }
        }
        #endregion
        public void OnLaunchSFP()
        {
            var launchFile = string.Empty;
            var launchArgs = string.Empty;
            try
            {
                if (_uiAgentAdaptor != null)
                {
                    launchFile = _uiAgentAdaptor.SoftFrontPanelPath;
                    launchArgs = _uiAgentAdaptor.SoftFrontPanelArguments;
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.OnLaunchSFP: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
            }
        }

        /// <summary>
        /// Returns false when there is no adaptor or the agent throws, so the command stays
        /// disabled; the agent decides from the dirty flag and edit state.
        /// </summary>
        private bool CanLaunchSdiSFP()
        {
            Boolean canDoCmd = false;
            try
            {
                if (_uiAgentAdaptor != null)
                {
                    canDoCmd = _uiAgentAdaptor.CanLaunchSoftFrontPanel( IsDirty, IsEdit);
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.CanLaunchSdiSFP: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
            }
            return canDoCmd;
        }

        /// <summary>
        /// Exposes the protected change notification to outside callers; LoadContent passes this
        /// instance into CustomDeviceProperties.
        /// </summary>
        public void FireOnPropertyChanged(string name)
        {
            OnPropertyChanged(name);
        }

        protected override void OnStatusChanged()
        {
            base.OnStatusChanged();
        }
        public override bool CanAccept()
        {
            // Starts at true so a missing or throwing agent does not block accepting; the result
            // is still combined with the base rule.
            bool myResult = true;
            try
            {
                if (_uiAgentAdaptor != null)
                {
                    myResult = _uiAgentAdaptor.CanDoAccept();
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.CanDoAccept: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
            }
            return myResult && base.CanAccept();
        }

        public override void Accept(DialogCompletedEventArgs args)
        {
            try
            {
                if (_uiAgentAdaptor != null)
                {
                    _uiAgentAdaptor.DoAccept();
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.DoAccept: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
                // When the agent's accept throws, returning here skips base.Accept, so the dialog
                // is not completed; with no adaptor the base accept runs directly.
                return;
            }
            base.Accept(args);
        }

        protected override async Task CommitUpdates()
        {
            // The manual device request is started before the busy indicator is shown; the finally
            // block hides the indicator even when waiting for the session throws.
            var session = await ApiService.AddOrUpdateManualDevice(AgentName, DeviceName, Raw);
            ShowBusyIndicator();
            try
            {
                await ApiService.WaitSessionFinished(session, localSession => UpdateBusyIndicatorStatus(session.Status));
            }
            finally
            {
                HideBusyIndicator();
            }
            // Publishing the change and refreshing aliases happen only after the session wait
            // returns without an exception.
            EventAggregator.GetEvent<RawInstrumentChangedEvent>().Publish(this.Model);
            await ServiceProvider.UpdateAliasRepository(Enumerable.Empty<RawAddressModel>());
        }

        public override bool CanCancel()
        {
            // Cancel is never blocked, whatever the agent's state.
            return true;
        }

        public override void Cancel()
        {
            // this is cancel of custom UI
            try
            {
                // Base cancel still runs after the agent's cancel even when the agent throws, so
                // the dialog can always close.
                if (_uiAgentAdaptor != null)
                {
                    // cancel silently, since it was already committed during recent edit actions.
                    _uiAgentAdaptor.DoCancel();
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.DoCancel: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
                // be resilient on disloyal agent.
            }
            // this is the default cancel.
            base.Cancel();

            // recomputes various properties computed from the generic model
            OnPropertyChanged("");
        }

        protected override async Task LoadContent()
        {
            try
            {
                if (_uiAgentAdaptor != null)
                {
                    // The agent is initialised before base.LoadContent, and the header is read
                    // right after, so the agent already holds the raw data when it builds the
                    // header.
                    _uiAgentAdaptor.LocalInit(new CustomDeviceProperties(Raw, this), this._modelAccess);

                    var mess = String.Format("LocalInit of devicename '{0}', editdata count {1}", this.DeviceName, this.Raw.Count);
                    Logger.LogDebug(mess);
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.LocalInit: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
                // be resilient on disloyal agent.
            }
            InitializeHeader();

            await base.LoadContent();

            // custom UI is already populated with address. 
            // But if custom ui does not offer a value, and the model has unknown address we can compute it here
            // as it can be shown in some debug views.
            GeneratedVisaAddress = GenerateVisaAddress();
        }

        /// <summary>
        /// Edit mode means DeviceName contains " instrument" with more text after it: "USB
        /// instrument 1" has the match at index 3, 3 + 11 = 14, and its length 16 exceeds 14, so it
        /// gives true, while "USB instrument" has length 14 and gives false.
        /// </summary>
        public override bool IsEditMode()
        {
            bool edit = false;
            string match = " instrument";
            if (string.IsNullOrEmpty(DeviceName) || !DeviceName.Contains(match))
            {
                return false;
            }

            int indx = DeviceName.IndexOf(match) + match.Length;
            if (DeviceName.Length > indx)
            {
                edit = true;
            }
            return edit;

        }

        /// <summary>
        /// The agent's DeviceId is the address; it is empty when there is no adaptor or the agent
        /// throws.
        /// </summary>
        protected override string GenerateVisaAddress()
        {
            string returnAddress = string.Empty;

            try
            {
                if (_uiAgentAdaptor != null)
                {
                    returnAddress = _uiAgentAdaptor.DeviceId;
                    return returnAddress;
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.GenerateVisaAddress: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
                // semi-loyal custom agent.
            }
            return returnAddress;

        }
        /// <summary>
        /// Set only through Customize; while it is null the view model behaves as the generic edit
        /// dialog.
        /// </summary>
        ICustomUiViewModel _uiAgentAdaptor = null;
        ICustomUiModelAccess _modelAccess = null;

        public void Customize(ICustomUiViewModel uiAgentAdaptor, string defaultAgentId)
        {
            // The adaptor is stored even when null, and AgentName falls back to defaultAgentId
            // when there is no adaptor or reading AgentId throws.
            _uiAgentAdaptor = uiAgentAdaptor;

            string uiAgentId = defaultAgentId;
            try
            {
                if (uiAgentAdaptor != null)
                {
                    uiAgentId = uiAgentAdaptor.AgentId;
                }
            }
            catch (Exception ex)
            {
                var mess = String.Format("Sdi..ViewModel.Customize: custom agent threw {0}, error {1}", ex.GetType().Name, ex.Message);
                if (Logger != null) { Logger.LogDebug(mess); }
            }
            this.AgentName = uiAgentId;
        }

        IRawInstrumentRepository mModel = null;
    }
}
