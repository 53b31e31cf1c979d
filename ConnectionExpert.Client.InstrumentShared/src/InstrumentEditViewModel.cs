/*
 * Abstract view-model base for dialogs that load, edit, verify and save one manually configured
 * instrument through IApiService. Loading fetches a raw metadata dictionary, choosing edit
 * parameters when DeviceName contains "::" and add parameters otherwise. It converts that
 * dictionary into an InstrumentMetadata model and copies the VISA name, interface name and unit
 * into bindable properties. Subclasses supply address generation, extra content and view-mode
 * handling through virtual hooks. Accept and TestInstrument both write the properties back into
 * the model before calling the agent. Every property notification except IsDirty's own marks the
 * dialog dirty, so each load path clears IsDirty at its end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Connectivity.Common;
using Connectivity.Presentation;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.Presentation;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.InstrumentShared
{
    /// <summary>
    /// Initialize must set DeviceName and AgentName before loading, because DeviceName selects the
    /// add or edit path and names the device in every API call.
    /// </summary>
    public abstract class InstrumentEditViewModel : ControlViewModel, IHelpProvider
    {
        /// <summary>
        /// All services are resolved once in the constructor and never replaced.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        private readonly IResourceProvider mResourceProvider;
        private readonly ILogger mLogger;
        private readonly IApiService mApiService;
        private readonly IBusyIndicateService mBusyIndicateService;
        private readonly IEventAggregator mEventAggregator;

        // Properties
        private string mHeader;
        private string mAgentName;
        private string mDeviceName;
        private string mVisaInterfaceId;
        private string mSiclInterfaceId;
        private string mTestMessage;
        private string mTestIdentity;
        private string mGeneratedVisaAddress;
        /// <summary>
        /// Mirrors the model's LU; it is copied in on load and written back by SaveChanges.
        /// </summary>
        private int mLogicalUnit;
        /// <summary>
        /// Set to true by OnPropertyChanged for any other property, and cleared at the end of each
        /// load.
        /// </summary>
        private bool mIsDirty;
        /// <summary>
        /// False while OnLoad awaits the raw data, true once it returns, even if loading failed and
        /// was only logged.
        /// </summary>
        private bool mInitialized;
        private bool mInViewMode;
        private bool mCanRemove;

        // Available Information
        private readonly ObservableCollection<string> mAvailableVisaIds = new ObservableCollection<string>();
        private readonly ObservableCollection<string> mAvailableSiclIds = new ObservableCollection<string>();

        // IO Testing information
        private ConnectionTestViewModel mConnectionTesting = new ConnectionTestViewModel();

        // Commands
        private ICommand mTestInstrumentCommand;

        // Loaded Models
        private IMetaDictionary mRaw;
        /// <summary>
        /// Null until a load converts mRaw through LoadRawModel; SaveChanges mutates this same
        /// instance, and CommitUpdates sends it.
        /// </summary>
        private InstrumentMetadata mModel;

        // Event to indicate status changed.
        public event EventHandler StatusChanged;

        /// <summary>
        /// Raised at the end of OnLoad and again after a commit has reloaded the data.
        /// </summary>
        public event EventHandler Loaded;

        /// <summary>
        /// Throws ArgumentNullException for a null provider. Name becomes the runtime type's name,
        /// so a subclass named Foo gets "Foo", not this base class name.
        /// </summary>
        public InstrumentEditViewModel(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            this.mServiceProvider = serviceProvider;
            this.mResourceProvider = this.mServiceProvider.GetService<IResourceProvider>();

            var loggerFactory = this.mServiceProvider.GetService<ILoggerFactory>();
            this.mLogger = loggerFactory.CreateLogger("InstrumentEdit");
            this.mApiService = serviceProvider.GetService<IApiService>();
            this.mBusyIndicateService = serviceProvider.GetService<IBusyIndicateService>();
            this.mEventAggregator = ServiceProvider.GetService<IEventAggregator>();
            this.Name = this.GetType().Name;
        }

        public IServiceProvider ServiceProvider
        {
            get
            {
                return this.mServiceProvider;
            }
        }

        protected IResourceProvider ResourceProvider
        {
            get
            {
                return this.mResourceProvider;
            }
        }

        protected ILogger Logger
        {
            get
            {
                return this.mLogger;
            }
        }

        protected IEventAggregator EventAggregator
        {
            get { return this.mEventAggregator; }
        }

        protected InstrumentMetadata Model
        {
            get { return this.mModel; }
        }

        protected IApiService ApiService
        {
            get { return this.mApiService; }
        }

        public IMetaDictionary Raw
        {
            get { return this.mRaw; }
        }

        public string Name { get; set; }

        public string Header
        {
            get
            {
                return this.mHeader;
            }

            set
            {
                if (this.mHeader != value)
                {
                    this.mHeader = value;
                    this.OnPropertyChanged("Header");
                }
            }
        }

        public string AgentName
        {
            get
            {
                return this.mAgentName;
            }

            set
            {
                if (this.mAgentName != value)
                {
                    this.mAgentName = value;
                    this.OnPropertyChanged("AgentName");
                }
            }
        }

        public string DeviceName
        {
            get
            {
                return this.mDeviceName;
            }

            set
            {
                if (this.mDeviceName != value)
                {
                    this.mDeviceName = value;
                    this.OnPropertyChanged("DeviceName");
                }
            }
        }

        public string VisaInterfaceId
        {
            get
            {
                return this.mVisaInterfaceId;
            }

            set
            {
                if (this.mVisaInterfaceId != value)
                {
                    this.mVisaInterfaceId = value;
                    // Regenerates the address before announcing the id change, so bindings that
                    // react to VisaInterfaceId already see the new GeneratedVisaAddress.
                    this.UpdateVisaAddress();
                    this.OnPropertyChanged("VisaInterfaceId");
                }
            }
        }

        public string SiclInterfaceId
        {
            get
            {
                return this.mSiclInterfaceId;
            }

            set
            {
                if (this.mSiclInterfaceId != value)
                {
                    this.mSiclInterfaceId = value;
                    this.OnPropertyChanged("SiclInterfaceId");
                }
            }
        }

        public string GeneratedVisaAddress
        {
            get
            {
                return this.mGeneratedVisaAddress;
            }

            set
            {
                if (this.mGeneratedVisaAddress != value)
                {
                    this.mGeneratedVisaAddress = value;
                    this.OnPropertyChanged("GeneratedVisaAddress");
                }
            }
        }

        public string TestMessage
        {
            get
            {
                return this.mTestMessage;
            }

            set
            {
                if (this.mTestMessage != value)
                {
                    this.mTestMessage = value;
                    this.OnPropertyChanged("TestMessage");
                }
            }
        }

        public string TestIdentity
        {
            get
            {
                return this.mTestIdentity;
            }

            set
            {
                if (this.mTestIdentity != value)
                {
                    this.mTestIdentity = value;
                    this.OnPropertyChanged("TestIdentity");
                }
            }
        }

        public int LogicalUnit
        {
            get
            {
                return this.mLogicalUnit;
            }

            set
            {
                if (this.mLogicalUnit != value)
                {
                    this.mLogicalUnit = value;
                    this.OnPropertyChanged("LogicalUnit");
                }
            }
        }

        /// <summary>
        /// Computed on every read from IsEditMode, so it follows DeviceName and raises no
        /// notification of its own.
        /// </summary>
        public bool IsEdit
        {
            get
            {
                return this.IsEditMode();
            }
        }

        public bool IsDirty
        {
            get
            {
                return this.mIsDirty;
            }

            set
            {
                if (this.mIsDirty != value)
                {
                    this.mIsDirty = value;
                    this.OnPropertyChanged("IsDirty");
                }
            }
        }

        public bool Initialized
        {
            get
            {
                return this.mInitialized;
            }

            set
            {
                if (this.mInitialized != value)
                {
                    this.mInitialized = value;
                    this.OnPropertyChanged("Initialized");
                }
            }
        }

        /// <summary>
        /// Called after a commit with the current VisaInterfaceId, once the reload and a fixed
        /// delay have finished.
        /// </summary>
        public Action<string> CommitUpdateHandler { get; set; }

        public ObservableCollection<string> AvailableVisaIds
        {
            get
            {
                return this.mAvailableVisaIds;
            }
        }

        public ObservableCollection<string> AvailableSiclIds
        {
            get
            {
                return this.mAvailableSiclIds;
            }
        }

        public ConnectionTestViewModel TestingInfo
        {
            get
            {
                return this.mConnectionTesting;
            }
        }

        public ICommand TestInstrumentCommand
        {
            get
            {
                // Created lazily on first read and reused afterwards. TestInstrument catches its
                // own exceptions, so the async lambda does not rethrow them.
                return this.mTestInstrumentCommand ?? (this.mTestInstrumentCommand = new DelegateCommand(async () => await this.TestInstrument()));
            }
        }

        public bool InViewMode
        {
            get { return this.mInViewMode; }
            set
            {
                if (this.mInViewMode != value)
                {
                    this.mInViewMode = value;
                    this.OnPropertyChanged("InViewMode");
                }
            }
        }

        /// <summary>
        /// Only derived classes can set this; it stays false otherwise.
        /// </summary>
        public bool AutoSize { get; protected set; }
        
        public bool CanRemove
        {
            get { return this.mCanRemove; }

            set
            {
                if (this.mCanRemove != value)
                {
                    this.mCanRemove = value;
                    this.OnPropertyChanged("CanRemove");
                }
            }
        }
        
        /// <summary>
        /// Returns without saving when DeviceName is empty or no model is loaded, and ignores args. Otherwise the
        /// properties are copied into the model and the model is sent; exceptions from
        /// CommitUpdates are not caught in this method.
        /// </summary>
        public virtual async void Accept(DialogCompletedEventArgs args)
        {
            if (string.IsNullOrEmpty(this.DeviceName) || this.Model == null)
            {
                return;
            }

            await this.SaveChanges();
            // Logged after SaveChanges, so Model.VisaAddress already holds the regenerated
            // address.
            this.Logger.LogInformation(string.Format("Start saveing changes of {0}", this.Model.VisaAddress));
            await this.CommitUpdates();
        }

        /// <summary>
        /// Sends the model, then shows the busy indicator while the remote session runs. Each
        /// progress callback pushes the returned session's Status into the indicator. The method
        /// then reloads, invokes CommitUpdateHandler, raises Loaded and hides the indicator. It
        /// publishes RawInstrumentChangedEvent last.
        /// </summary>
        protected virtual async Task CommitUpdates()
        {
            OperationSession session;
            session = await this.ApiService.AddOrUpdateManualDevice(this.AgentName, this.DeviceName, this.Model);

            this.ShowBusyIndicator();
            try
            {
                await this.ApiService.WaitSessionFinished(session, localSession => this.UpdateBusyIndicatorStatus(session.Status));
                await this.Load();

                // wait rawdata loaded from db completed. otherwise, the commit update will keep waiting for rawdata.
                if (this.CommitUpdateHandler != null)
                {
                    await Task.Delay(1000);

                    this.CommitUpdateHandler(this.VisaInterfaceId);
                }

                this.RaiseLoadedEvent();
            }
            finally
            {
                this.HideBusyIndicator();
            }

            // Publishes the model produced by the reload, so subscribers see the stored state
            // rather than the edited instance that was sent.
            this.mEventAggregator.GetEvent<RawInstrumentChangedEvent>().Publish(this.Model);
        }

        protected void UpdateBusyIndicatorStatus(string status)
        {
            this.mBusyIndicateService.Status = status;
        }

        protected void HideBusyIndicator()
        {
            this.mBusyIndicateService.Hide();
        }

        protected void ShowBusyIndicator()
        {
            this.mBusyIndicateService.Show();
        }

        /// <summary>
        /// Adding a device is always acceptable; editing is acceptable only when something has
        /// changed since the last load.
        /// </summary>
        public virtual bool CanAccept()
        {
            if (!this.IsEdit)
            {
                return true;
            }

            return this.IsDirty;
        }

        public virtual void Cancel()
        {
        }

        public virtual bool CanCancel()
        {
            return true;
        }

        /// <summary>
        /// Treats a device name containing "::" as an existing device being edited, for example
        /// "ABC::1" gives true, while "ABC" or an empty name gives false.
        /// </summary>
        public virtual bool IsEditMode()
        {
            return !string.IsNullOrEmpty(this.DeviceName) && this.DeviceName.Contains("::");
        }

        /// <summary>
        /// Returns this so the call can be chained; it does not load data by itself.
        /// </summary>
        public virtual InstrumentEditViewModel Initialize(DeviceModel model)
        {
            this.DeviceName = model.DeviceName;
            this.AgentName = model.AgentName;
            return this;
        }

        /// <summary>
        /// Prefers the loaded model's PersistentId and falls back to TryGetPropertyValue when the
        /// model is null or the id is empty. It can still return null or empty if neither source
        /// has a value.
        /// </summary>
        public string GetModelPersistentId()
        {
            string id = this.mModel?.PersistentId;

            if (string.IsNullOrEmpty(id))
            {
                id = this.TryGetPropertyValue<string>("PersistentId");
            }

            return id;
        }

        /// <summary>
        /// Throws while mRaw is null, which is the case before any load has stored a dictionary.
        /// </summary>
        protected T GetModel<T>() where T : InstrumentMetadata
        {
            if (this.mRaw == null)
            {
                throw new ArgumentNullException("mRaw");
            }

            return this.mRaw.ToModel<T>();
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it. IsDirty is cleared only after
        /// base.OnLoad because the property assignments made during loading have already marked it
        /// dirty.
        /// </summary>
        protected override async void OnLoad()
        {
            this.Initialized = false;
            await this.LoadRawData();
            this.Initialized = true;

            base.OnLoad();

            this.IsDirty = false;

            this.UpdateCanRemove();

            this.RaiseLoadedEvent();
        }

        /// <summary>
        /// Awaitable reload used after a commit. Unlike OnLoad, it leaves Initialized and CanRemove
        /// untouched and raises no Loaded event.
        /// </summary>
        public async Task Load()
        {
            await this.LoadRawData();
            
            base.OnLoad();

            this.IsDirty = false;
        }
        
        protected virtual void OnModelChanged(InstrumentMetadata model)
        {
            return;
        }

        /// <summary>
        /// Default hook that completes after running an empty action; subclasses override it to
        /// load extra data after the model is in place.
        /// </summary>
        protected virtual Task LoadContent()
        {
            return Task.Run(() => { });
        }

        protected virtual async Task LoadRawData()
        {
            await this.LoadRawDataInternal();
        }

        /// <summary>
        /// Logs a warning for an empty DeviceName but still calls the API with it.
        /// </summary>
        private async Task LoadRawDataInternal()
        {
            if (string.IsNullOrEmpty(this.DeviceName))
            {
                var message = string.Format("GetData skipped in UiAgentBaseViewModel because DeviceName is empty, Agent: {0}", this.AgentName);
                this.mLogger.LogWarning(message);
            }

            try
            {
                if (this.IsEditMode())
                {
                    this.mRaw = await this.mApiService.GetManualEditParameters(this.AgentName, this.DeviceName);
                }
                else
                {
                    this.mRaw = await this.mApiService.GetManualAddParameters(this.AgentName, this.DeviceName);
                }

                // The four assignments below raise property notifications, which set IsDirty; the
                // finally block clears it again.
                this.mModel = this.LoadRawModel();
                this.VisaInterfaceId = this.mModel.VisaName;
                this.SiclInterfaceId = this.mModel.Name;
                this.LogicalUnit = this.mModel.LU;
                // Regenerated explicitly because the VisaInterfaceId setter only regenerates when
                // the value changes, and a changed LU never does.
                this.GeneratedVisaAddress = this.GenerateVisaAddress();

                await this.LoadContent();

                // View-mode refresh happens only after LoadContent, so overrides can rely on the
                // loaded content.
                if (this.InViewMode)
                {
                    this.UpdateViewModeStatus();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers continue with mModel left at its
                // earlier value or null.
                ex.Handle(this.mLogger);
            }
            finally
            {
                this.IsDirty = false;
            }
        }

        protected virtual InstrumentMetadata LoadRawModel()
        {
            return this.GetModel<InstrumentMetadata>();
        }

        /// <summary>
        /// Copies the bound values into the loaded model on a pool thread and refreshes
        /// GeneratedVisaAddress before storing it. Model must already be loaded.
        /// </summary>
        protected virtual Task SaveChanges()
        {
            return Task.Run(() =>
            {
                this.Model.VisaName = this.VisaInterfaceId;
                this.Model.Name = this.SiclInterfaceId;
                this.Model.LU = this.LogicalUnit;
                this.UpdateVisaAddress();
                this.Model.VisaAddress = this.GeneratedVisaAddress;
            });
        }

        /// <summary>
        /// Does nothing for an empty DeviceName. The current values are written into the model
        /// before verification, so a test changes the model even if the dialog is later cancelled.
        /// </summary>
        protected async Task TestInstrument()
        {
            if (string.IsNullOrEmpty(this.DeviceName))
            {
                return;
            }

            try
            {
                this.PrepareConnectionTest();
                this.TestMessage = this.ResourceProvider.GetString("LabelTestStatus_Testing");
                this.TestIdentity = string.Empty;
                // EndTesting in the finally block pairs with this call on every path, including
                // the early return for a failed status.
                this.mConnectionTesting.BeginTesting();

                await this.SaveChanges();

                var result = await this.ApiService.VerifyDeviceManuallyAsync(this.AgentName, this.DeviceName, this.Model);

                // A failed verify status is reported with the agent's details and ends the test
                // without treating it as an exception.
                if (result.VerifyStatus == KnownConstants.DisplayState_Failed)
                {
                    this.TestMessage = string.Format(this.ResourceProvider.GetString("LabelTestStatus_Failed"), result.VerifyDetails);
                    this.TestIdentity = string.Empty;
                    return;
                }

                // The returned identity is shown only when the model's metadata has
                // DeviceAutoIdentify set to true.
                if (this.Model.ToMetadata().GetBool("DeviceAutoIdentify"))
                {
                    this.TestIdentity = result.VerifyIdentity;
                }
                else
                {
                    this.TestIdentity = string.Empty;
                }

                this.TestMessage = this.ResourceProvider.GetString("LabelTestStatus_Verified");
            }
            catch (Exception ex)
            {
                ex.Handle(this.mLogger);
                // Exceptions are reported through the same failed label as a failed verification,
                // using the exception message as the details.
                this.TestMessage = string.Format(this.ResourceProvider.GetString("LabelTestStatus_Failed"), ex.Message);
                this.TestIdentity = string.Empty;
            }
            finally
            {
                this.mConnectionTesting.EndTesting();
            }
        }

        /// <summary>
        /// Base version yields an empty address; derived dialogs build the real address from their
        /// interface id and unit.
        /// </summary>
        protected virtual string GenerateVisaAddress()
        {
            return string.Empty;
        }

        protected virtual void UpdateVisaAddress()
        {
            this.GeneratedVisaAddress = this.GenerateVisaAddress();
        }

        protected virtual void PrepareConnectionTest()
        {
            // do nothing
        }

        /// <summary>
        /// Raises StatusChanged with empty arguments for subclasses to call.
        /// </summary>
        protected virtual void OnStatusChanged()
        {
            this.StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Excluding IsDirty itself stops the IsDirty setter's own notification from recursing.
        /// Every other property, including TestMessage and Header, marks the dialog dirty.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            if (propertyName != "IsDirty")
            {
                this.IsDirty = true;
            }

            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Lazily yields base name plus number for each id from min to min+count-1, skipping used
        /// names unless a name equals currentInterfaceId. For example, "IF", 0, 3, used
        /// {"IF1","IF2"} and current "IF2" give IF0 and IF2. The used list is read when the result
        /// is enumerated.
        /// </summary>
        protected IEnumerable<string> GenerateAvailableInterfaceList(string baseInterfaceName, int min, int count, IList<string> used, string currentInterfaceId)
        {
            var allInstrumentIDs = Enumerable.Range(min, count).Select(id => new { id, InterfaceName = string.Format("{0}{1}", baseInterfaceName, id.ToString()) });
            var availableInstrumentIDs = allInstrumentIDs.Where(e => e.InterfaceName.Equals(currentInterfaceId) || !used.Contains(e.InterfaceName));
            return availableInstrumentIDs.Select(e => e.InterfaceName);
        }

        /// <summary>
        /// The current unit is first removed from the used set, so it stays selectable. For
        /// example, min 0, count 4, used {1,2} and current 2 give 0, 2 and 3.
        /// </summary>
        protected IEnumerable<int> GenerateAvailableLuList(int min, int count, IEnumerable<int> usedLus, int currentLu)
        {
            return Enumerable.Range(min, count).Except(usedLus.Except(new int[] { currentLu }));
        }

        /// <summary>
        /// Base dialogs report no help topic; derived dialogs override this.
        /// </summary>
        public virtual string GetHelpTopic()
        {
            return string.Empty;
        }

        private void RaiseLoadedEvent()
        {
            this.Loaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hook called after a load only when InViewMode is true; the base version does nothing.
        /// </summary>
        public virtual void UpdateViewModeStatus()
        {
        }

        /// <summary>
        /// Called at the end of OnLoad; the base version always allows removal.
        /// </summary>
        protected virtual void UpdateCanRemove()
        {
            this.CanRemove = true;
        }
    }
}
