/*
 * Provides view models for the chassis screens: tree nodes that publish a selection event and open
 * their ancestors, a renumber panel and a trigger reservation panel. Both panels share an abstract
 * base that holds the chassis number, raw model, dirty flag and banner text. The base creates
 * Accept and Cancel commands on first use, and they are enabled only while IsDirty is true.
 * Setting the base ChassisNumber to a new value calls Load. Both panels need RawModel set before
 * Load; without it they only show the not-connected description. The renumber panel offers free
 * numbers, renumbers through the API and reloads the chassis list, while the trigger panel turns a
 * fetched route model into columns and sends that same model back on accept.
 */
using System;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Connectivity.Common;
using Connectivity.Presentation;
using Microsoft.Practices.Prism.PubSubEvents;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Client.Framework;

namespace ConnectionExpert.Client.Components.Chassis
{
    /// <summary>
    /// Orders SlotViewModel instances by their Order strings read as integers, for sorting APIs
    /// that take an IComparer.
    /// </summary>
    internal class SlotComparer : IComparer<SlotViewModel>
    {
        #region Implementation of IComparer<T>

        /// <summary>
        /// Compares the slots.
        /// </summary>
        /// <returns>
        /// 0 : same 
        /// 1 : bigger
        /// -1 : smaller
        /// </returns>
        /// <param name="x">The first slot .</param>
        /// <param name="y">The second slot.</param>
        public int Compare(SlotViewModel x, SlotViewModel y)
        {
            // int.Parse throws FormatException when Order is not an integer string and
            // ArgumentNullException when it is null, so every slot compared must carry a numeric
            // Order.
            int first = int.Parse(x.Order);
            int second = int.Parse(y.Order);
            // Only the sign of the difference matters to callers: Order "3" against "7" gives -4,
            // so slot 3 sorts first, and equal orders give 0.
            return (first - second);
        }
        #endregion
    }

    /// <summary>
    /// Panel for moving the loaded chassis to another number from 1 to 255. The free numbers are
    /// offered in AvailableChassis, and the user's choice is held in DesiredChassisNumber until
    /// Accept.
    /// </summary>
    public class ChassisRenumberViewModel : ChassisOperationBaseViewModel
    {
        #region Private Fields

        private readonly IApiService mApiService;
        private readonly IResourceProvider mResourceProvider;
        private readonly IChassisManager mChassisManager;
        private readonly ILogger mLogger;
        private readonly ICommandRepository mCommandRepository;
        private readonly IBusyIndicateService mBusyIndicateService;
        private readonly INotificationMessageRepository mNotificationMessageRepository;
        private readonly IDataPool mMemoryConfiguration;
        private readonly IAddressRepository mAddressRepository;
        /// <summary>
        /// Filled by Load and never replaced, so bindings to AvailableChassis keep the same
        /// collection instance across reloads.
        /// </summary>
        private readonly ObservableCollection<int> mAvailableChassis = new ObservableCollection<int>();

        /// <summary>
        /// Options fetched on each Load. Only its ActiveResourceManager name is read, to decide
        /// whether renumbering is allowed.
        /// </summary>
        private PxiOptionsModel mLocalModel;
        #endregion

        #region Constructors


        public ChassisRenumberViewModel(IApiService apiService, IResourceProvider resourceProvider,
            IChassisManager chassisManager, IBusyIndicateService busyIndicateService, ICommandRepository commandRepository, ILoggerFactory loggerFactory,
            INotificationMessageRepository notificationMessageRepository, IDataPool dataPool, IAddressRepository addressRepository)
        {
            if (apiService == null)
            {
                throw new ArgumentNullException("apiService");
            }

            if (resourceProvider == null)
            {
                throw new ArgumentNullException("resourceProvider");
            }

            if (chassisManager == null)
            {
                throw new ArgumentNullException("chassisManager");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            if (commandRepository == null)
            {
                throw new ArgumentNullException("commandRepository");
            }

            if (busyIndicateService == null)
            {
                throw new ArgumentNullException("busyIndicateService");
            }

            if (notificationMessageRepository == null)
            {
                throw new ArgumentNullException("notificationMessageRepository");
            }

            if (dataPool == null)
            {
                throw new ArgumentNullException("dataPool");
            }

            if (addressRepository == null)
            {
                throw new ArgumentNullException("addressRepository");
            }

            mApiService = apiService;
            mResourceProvider = resourceProvider;
            mChassisManager = chassisManager;
            mCommandRepository = commandRepository;
            mBusyIndicateService = busyIndicateService;
            mNotificationMessageRepository = notificationMessageRepository;
            mMemoryConfiguration = dataPool;
            mAddressRepository = addressRepository;
            mLogger = loggerFactory.CreateLogger("Chassis");
        }

        #endregion
        #region Properties

        /// <summary>
        /// Provide all available chassis.
        /// </summary>
        public ObservableCollection<int> AvailableChassis
        {
            get
            {
                return mAvailableChassis;
            }
        }

        private bool mIsEditable;

        /// <summary>
        /// Can chassis been edited?
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return mIsEditable;
            }
            set
            {
                if (mIsEditable != value)
                {
                    mIsEditable = value;
                    OnPropertyChanged("IsEditable");
                }
            }
        }

        private int mDesiredChassisNumber;

        /// <summary>
        /// Desired chassis number.
        /// </summary>
        public int DesiredChassisNumber
        {
            get
            {
                return mDesiredChassisNumber;
            }
            set
            {
                // Any change marks the panel dirty, which enables Accept and Cancel through the
                // base class. The value and the notification are applied even when the number is
                // unchanged.
                if (mDesiredChassisNumber != value)
                {
                    IsDirty = true;
                }

                mDesiredChassisNumber = value;
                OnPropertyChanged("DesiredChassisNumber");
            }
        }

        private string mMessage;

        /// <summary>
        /// Message.
        /// </summary>
        public string Message
        {
            get
            {
                return mMessage;
            }
            set
            {
                if (mMessage != value)
                {
                    mMessage = value;
                    OnPropertyChanged("Message");
                }
            }
        }
        #endregion

        #region Overrides of ChassisOperationBaseViewModel

        /// <summary>
        /// Runs on every reload, including after Cancel and whenever the base ChassisNumber
        /// changes. The options request is awaited before RawModel is checked, so the API is called
        /// even when no chassis is loaded.
        /// </summary>
        public async override void Load()
        {
            base.Load();

            mLocalModel = await mApiService.GetPxiOptionsAsync();
            // Renumbering is allowed only when the active resource manager's name contains either
            // of two vendor strings, compared in lower case.
            var is_ks_rm = mLocalModel.ActiveResourceManager.ToLower().IndexOf("agilent") >= 0 || mLocalModel.ActiveResourceManager.ToLower().IndexOf("keysight") >= 0;
            mLogger.LogDebug(string.Format("ChassisRenumberViewModel:Load, ActiveResourceManager:  {0}. is_ks_rm: {1}", mLocalModel.ActiveResourceManager, is_ks_rm));

            // The panel stays hidden with the no-chassis description until the checks below pass,
            // so a missing RawModel leaves only that text shown.
            IsVisible = false;
            Message = null;
            Description = mResourceProvider.GetString("MessageNoChassisConnected");

            if (RawModel == null)
            {
                return;
            }
            Description = BuildTitle(mResourceProvider, mResourceProvider.GetString("ChassisRenumberBannerPrefix"));

            mLogger.LogDebug(string.Format("Current Chassis number {0} for renumber.", ChassisNumber));

            // Cleared first so that repeated loads do not append duplicate numbers.
            AvailableChassis.Clear();

            // Numbers held by every other chassis are excluded, but the current chassis keeps its
            // own number in the list. For example, with chassis 1, 2 and 5 present and chassis 2
            // loaded, the list is 2, 3, 4, 6 and so on up to 255.
            var existChassisNumber = mChassisManager.Chassises.Where(x => x.ChassisNumber != RawModel.ChassisNumber)
                .Select(x => x.ChassisNumber);
            Enumerable.Range(ChassisConstants.MinChassisRange, ChassisConstants.MaxChassisCount).Except(existChassisNumber)
                .ForEach(x => AvailableChassis.Add(x));

            // Setting the desired number raises IsDirty through its setter, so IsDirty is reset
            // right after. Swapping these two lines would leave Accept and Cancel enabled on a
            // fresh load.
            DesiredChassisNumber = RawModel.ChassisNumber;
            IsDirty = false;
            IsEditable = true;
            IsVisible = true;

            // When the resource manager does not match, the panel is still shown but read-only,
            // with a message saying renumbering is unavailable.
            if (!is_ks_rm) // Only support 'Keysight Vnas RM'
            {
                IsEditable = false;
                Message = mResourceProvider.GetString("NoChassisRenumber");
            }
        }

        /// <summary>
        /// Runs only from AcceptCommand, which is enabled while IsDirty is true. base.OnAccept
        /// clears IsDirty first, which disables both commands while the request runs.
        /// </summary>
        protected override async void OnAccept()
        {
            base.OnAccept();

            // Nothing is sent when no chassis is loaded, when the number is unchanged or when it
            // lies outside 1 to 255. IsDirty stays cleared in that case.
            if (RawModel == null || (DesiredChassisNumber == ChassisNumber)
                || (DesiredChassisNumber < ChassisConstants.MinChassisRange) || DesiredChassisNumber > ChassisConstants.MaxChassisCount)
            {
                return;
            }

            mBusyIndicateService.Show();

            mLogger.LogDebug(string.Format("Renumber chassis-{0} from {1} to {2}", RawModel.Model,
                RawModel.ChassisNumber, DesiredChassisNumber));

            // Both numbers are copied before the await, so the notification and the later
            // selection use the values from when the request began, whatever the properties hold
            // afterwards.
            var currentNumber = RawModel.ChassisNumber;
            var desiredNumber = DesiredChassisNumber;
            var session =
                await mApiService.RenumberChassisAsync(RawModel.ChassisNumber, DesiredChassisNumber);

            // A session that is not valid is not waited on. An empty status is taken as a renumber
            // that has already completed, and a non-empty status is shown as the service's
            // message.
            if (!session.IsValid)
            {
                if (string.IsNullOrEmpty(session.Status))
                {
                    await OnRenumberSucceeded(desiredNumber);
                }
                else
                {
                    
                    Message = session.Status;
                    // Re-marks the panel dirty so Accept and Cancel are enabled again, letting the
                    // user retry or revert.
                    IsDirty = true;
                }
            }
            else
            {
                // Waits on the session through the API and copies each reported status into the
                // busy indicator. OnRenumberSucceeded is chained with Then and receives the new
                // number.
                await mApiService.WaitSessionFinished(session, sessionData =>
                {
                    mBusyIndicateService.Status = sessionData?.Status;
                }).Then(() => OnRenumberSucceeded(desiredNumber));
            }
            // The busy indicator is hidden and the renumber notification is added on every path
            // past the guard, including when the service returned a status message.
            mBusyIndicateService.Hide();
            mNotificationMessageRepository.Add(new NotificationMessage(string.Format(mResourceProvider.GetString("MessageChassisRenumberFormat"), currentNumber, desiredNumber)){Category = "Chassis", Type = "Normal"});
        }
        #endregion

        /// <summary>
        /// When cancel current operation.
        /// </summary>
        protected override void OnCancel()
        {
            base.OnCancel();
            // Reloading resets the desired number to the chassis's current number and rebuilds the
            // free-number list, which discards the unsaved choice.
            Load();
        }
        #region Implementation of IQuickHelpProvider

        /// <summary>
        /// Get help topic.
        /// </summary>
        /// <returns>
        /// The string of help topic num
        /// </returns>
        public override string GetHelpTopic()
        {
            return ("ChassisRenumber");
        }
        #endregion

        /// <summary>
        /// Refreshes everything that depends on chassis numbering. Selection is cleared before the
        /// manager reloads, then the renumber screen command is invoked. The chassis is selected
        /// again by its new number once the reloaded list exists.
        /// </summary>
        private async Task OnRenumberSucceeded(int chassisNumber)
        {
            mLogger.LogDebug("Rnumber chassis successed!");
            IsDirty = false;
            mChassisManager.SelectedChassis = null;

            // When renumber successed, the physical address also be reloaded.
            await mChassisManager.Load();
            mCommandRepository.InvokeCommand("ShowChassisRenumber");
            mChassisManager.SelectChassis(chassisNumber);
            mLogger.LogDebug(string.Format("Auto select chassis {0}", chassisNumber));

            // Update user logical address 
            await mApiService.ReloadAddresses(mAddressRepository);
        }
    }

    /// <summary>
    /// View model for chassis trigger banner.
    /// </summary>
    public class ChassisTriggerViewModel : ChassisOperationBaseViewModel, IChassisTriggerManager
    {
        #region Private Properties

        private readonly IEventAggregator mEventAggregator;
        private readonly ILogger mLogger;
        private readonly IApiService mApiService;
        private readonly IResourceProvider mResourceProvider;
        private readonly IBusyIndicateService mBusyIndicateService;
        private readonly INotificationMessageRepository mNotificationRepository;
        /// <summary>
        /// Columns in display order, rebuilt by Initialize and emptied by CleanBuses. Every column
        /// enters through Add, which sets its Parent to this panel.
        /// </summary>
        private readonly ObservableCollection<TriggerColumnViewModel> mColumns = new ObservableCollection<TriggerColumnViewModel>();
        private readonly IConfiguration mConfiguration;

        private DateTime mLastUpdateDate;
        /// <summary>
        /// The route model last loaded, or returned by a save. SaveChanges sends this same instance
        /// back, and nothing is saved while it is null.
        /// </summary>
        private RawChassisRounteModel mChassisInfo;
        private ICommand mRefreshCommand;
        private ICommand mCloseNoteCommand;
        private string mErrorMessage;
        private string mNoteMessage;
        private bool mIsCompact;
        #endregion

        #region Constructor

        public ChassisTriggerViewModel(IApiService apiService, IBusyIndicateService busyIndicaeService,
            IResourceProvider resourceProvider, IConfiguration configuration, 
            INotificationMessageRepository notificationRepository, IEventAggregator eventAggregator, ILoggerFactory loggerFactory)
        {
            if (apiService == null)
            {
                throw new ArgumentNullException("apiService");
            }

            if (eventAggregator == null)
            {
                throw new ArgumentNullException("eventAggregator");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            if (resourceProvider == null)
            {
                throw new ArgumentNullException("resourceProvider");
            }

            if (busyIndicaeService == null)
            {
                throw new ArgumentNullException("busyIndicaeService");
            }

            if (notificationRepository == null)
            {
                throw new ArgumentNullException("notificationRepository");
            }

            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }


            mApiService = apiService;
            mEventAggregator = eventAggregator;
            mResourceProvider = resourceProvider;
            mConfiguration = configuration;
            mBusyIndicateService = busyIndicaeService;
            mNotificationRepository = notificationRepository;
            mLogger = loggerFactory.CreateLogger("Chassis");

            // The note is shown only while the chassis settings still have ShowTriggerNote on.
            // CloseNoteCommand turns that setting off, so later instances start without the note.
            if (mConfiguration.GetChassisSettings().ShowTriggerNote)
            {
                NoteMessage = mResourceProvider.GetString("StaticTriggerNote");
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Trigger line table columns.
        /// </summary>
        public ObservableCollection<TriggerColumnViewModel> Columns
        {
            get
            {
                return mColumns;
            }
        }

        /// <summary>
        /// When the triggers was last updated.
        /// </summary>
        public DateTime LastUpdateDate
        {
            get
            {
                return mLastUpdateDate;
            }
            set
            {
                if (mLastUpdateDate != value)
                {
                    mLastUpdateDate = value;
                    OnPropertyChanged("LastUpdateDate");
                }
            }
        }

        /// <summary>
        /// Refresh command.
        /// </summary>
        public System.Windows.Input.ICommand RefreshCommand
        {
            get
            {
                if (mRefreshCommand == null)
                {
                    // Refresh is disabled while IsLoading is true. The button only updates when
                    // UpdateRefreshState raises CanExecuteChanged.
                    mRefreshCommand = new DelegateCommand(DoRefresh, CanUpdateState);
                }
                return mRefreshCommand;
            }
        }

        public ICommand CloseNoteCommand
        {
            get
            {
                if (mCloseNoteCommand == null)
                {
                    // Clears the note in this view and stores the choice in configuration, which
                    // the constructor reads the next time the panel is created.
                    mCloseNoteCommand = new DelegateCommand(() =>
                    {
                        NoteMessage = string.Empty;
                        mConfiguration.UpdateShowTriggerNote(false);
                    });
                }

                return mCloseNoteCommand;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return mErrorMessage;
            }
            set
            {
                if (mErrorMessage != value)
                {
                    mErrorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }

        public string NoteMessage
        {
            get
            {
                return mNoteMessage;
            }

            set
            {
                if (mNoteMessage != value)
                {
                    mNoteMessage = value;
                    OnPropertyChanged("NoteMessage");
                }
            }
        }

        public bool IsCompact
        {
            get
            {
                return mIsCompact;
            }

            set
            {
                if (mIsCompact != value)
                {
                    mIsCompact = value;
                    OnPropertyChanged("IsCompact");
                    // Called only when the value actually changes, so the trigger layout preset is
                    // applied once per toggle.
                    OnCompactChanged();
                }
            }
        }

        #endregion

        #region Overrides of ChassisOperationBaseViewModel

        #region Overrides of IQuickHelpProvider

        /// <summary>
        /// Get help topic.
        /// </summary>
        /// <returns>
        /// The help topic
        /// </returns>
        public override string GetHelpTopic()
        {
            return ("ChassisTriggers");
        }

        #endregion
        protected override void OnAccept()
        {
            base.OnAccept();
            // base.OnAccept clears IsDirty before the save starts. SaveChanges is async void and
            // cannot be awaited, so OnAccept returns before the save finishes.
            SaveChanges();
        }

        /// <summary>
        /// Cancel current operation.
        /// </summary>
        protected override void OnCancel()
        {
            base.OnCancel();
            // Reloading from the API discards the unsaved column edits and resets IsDirty.
            Load();
        }

        /// <summary>
        /// Load chassis data.
        /// </summary>
        public async override void Load()
        {
            // base.Load clears IsDirty. The panel stays hidden behind the no-chassis description
            // when no RawModel is set.
            base.Load();
            IsVisible = false;
            Description = mResourceProvider.GetString("MessageNoChassisConnected");

            if (RawModel == null)
            {
                return;
            }
            // IsLoading is set before the refresh state is raised below, so the refresh command
            // reports that it cannot run during the fetch.
            IsLoading = true;
            mBusyIndicateService.Show();

            Description = BuildTitle(mResourceProvider, mResourceProvider.GetString("ChassisTriggerReservationsBannerPrefix"));
            UpdateRefreshState();
            // Existing columns are removed before the fetch, so a null response or one without
            // segments leaves an empty table.
            CleanBuses();

            // Setting ChassisNumber to a new value makes the base call OnChassisNumberChanged,
            // which by default runs Load again.
            ChassisNumber = RawModel.ChassisNumber;
            var chassisInfo = await mApiService.GetChassisRoutesAsync(ChassisNumber);
            if (chassisInfo != null)
            {
                // The chassis type is copied from RawModel onto the fetched model before
                // Initialize, which passes it to the label column.
                chassisInfo.ChassisType = RawModel.ChassisType;
                Initialize(chassisInfo);
            }

            // Initialize already clears IsDirty on success. It is cleared here too for the paths
            // where Initialize returned early or was skipped.
            IsDirty = false;
            IsLoading = false;
            UpdateRefreshState();
            IsVisible = true;

            mBusyIndicateService.Hide();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Add trigger line column.
        /// </summary>
        /// <param name="column">
        /// </param>
        public void Add(TriggerColumnViewModel column)
        {
            // A null column is ignored. Parent is set before the column enters the collection, so
            // it is already attached when the view first sees it.
            if (column == null)
            {
                return;
            }

            column.Parent = this;
            mColumns.Add(column);
        }

        /// <summary>
        /// Update trigger line data.
        /// </summary>
        /// <param name="triggerLine">
        /// </param>
        public void UpdateTriggerLine(int triggerLine)
        {
            // Refreshes one trigger line row in every column, then marks the panel dirty, which
            // enables Accept and Cancel.
            foreach (var column in mColumns)
            {
                column.UpdateRow(triggerLine);
            }

            IsDirty = true;
        }

        /// <summary>
        /// Initialize the trigger lines.
        /// </summary>
        /// <param name="chassisInfo">
        /// The trigger lines of chassis.
        /// </param>
        public void Initialize(RawChassisRounteModel chassisInfo)
        {
            // A missing model, or one without segments, changes nothing: mChassisInfo, Columns and
            // LastUpdateDate keep their previous values.
            if ((chassisInfo == null) || 
                (chassisInfo.Segments == null) ||
                (!chassisInfo.Segments.Any()))
            {
                return;
            }

            // Stored before the columns are built, so that SaveChanges later sends this same
            // model.
            mChassisInfo = chassisInfo;

            Columns.Clear();

            // Only the first segment's TriggerCount is read, both for the label column and for the
            // row refresh. The null check covers a null first element.
            var first = chassisInfo.Segments.FirstOrDefault();
            if (first == null)
            {
                LastUpdateDate = DateTime.Now;
                return;
            }

            var labelColumn = new TriggerLabelColumnViewModel(first.TriggerCount, chassisInfo.ChassisType);
            Add(labelColumn);
            int index = 0;
            // Segment and route columns alternate, with a route column after every segment except
            // the last. For example, three segments give label, segment 1, route 1, segment 2,
            // route 2 and segment 3, six columns in all.
            foreach (var segment in chassisInfo.Segments)
            {
                var segmentColumn = segment.ToViewModel(segment.Number);
                Add(segmentColumn);
                if (index != (chassisInfo.Segments.Count() - 1))
                {
                    // When routing is not supported, the gap is filled with an empty route column,
                    // so the alternating layout keeps the same shape.
                    if (chassisInfo.IsRoutingSupported)
                    {
                        var routeColumn = segment.ToRouteViewModel(segment.Number);
                        Add(routeColumn);
                    }
                    else
                    {
                        var routeColumn = segment.ToEmptyRouteViewModel(segment.Number);
                        Add(routeColumn);
                    }
                }
                index++;
            }

            // Refreshes rows 0 to TriggerCount - 1. Each UpdateTriggerLine call sets IsDirty, so
            // IsDirty is cleared afterwards to mark the freshly loaded data as unchanged.
            Update(first.TriggerCount);

            LastUpdateDate = DateTime.Now;
            IsDirty = false;
        }
        #endregion

        #region Private Methods

        private void Update(int triggerLines)
        {
            for (int i = 0; i < triggerLines; i++)
            {
                UpdateTriggerLine(i);
            }
        }

        private void CleanBuses()
        {
            Columns.Clear();
        }

        /// <summary>
        /// Sends mChassisInfo to the API and rebuilds the columns from the returned model.
        /// Initialize ignores a null result or one without segments, so the previous columns stay
        /// in that case.
        /// </summary>
        private async void SaveChanges()
        {
            if (mChassisInfo == null)
            {
                return;
            }

            var ret = await mApiService.UpdateChassisInfoAsync(mChassisInfo);
            Initialize(ret);
            // Success needs a non-null result with an empty Message. Any other outcome adds the
            // failure notification.
            if ((ret != null) && string.IsNullOrEmpty(ret.Message))
            {
                LogMessage(mResourceProvider.GetString("ChassisTriggerUpdated"));
            }
            else
            {
                LogMessage(mResourceProvider.GetString("ChassisTriggerUpdateFailed"));
            }
        }

        /// <summary>
        /// Runs Load directly on the calling thread. Load itself shows the busy indicator and
        /// disables refresh while fetching.
        /// </summary>
        private void DoRefresh()
        {
            new Action(() =>
            {
                Load();
            }).Invoke();
        }

        private bool CanUpdateState()
        {
            return !IsLoading;
        }

        /// <summary>
        /// Asks the refresh command to re-query CanUpdateState, so its enabled state follows
        /// IsLoading.
        /// </summary>
        private void UpdateRefreshState()
        {
            RefreshCommand.TryRaiseCanExecuteChanged();
        }

        /// <summary>
        /// Every notice from this panel goes to the shared notification repository under the
        /// Chassis category.
        /// </summary>
        private void LogMessage(string content)
        {
            mNotificationRepository.Add(new NotificationMessage(content){Category = "Chassis", Type = "Normal"});
        }

        /// <summary>
        /// Applies the compact or normal preset to the shared TriggerSettings.Default instance
        /// rather than to anything held by this panel.
        /// </summary>
        private void OnCompactChanged()
        {
            if (IsCompact)
            {
                TriggerSettings.Default.Apply(TriggerSettings.Compact);
                mLogger.LogDebug("Apply compact setting to trigger view");
            }
            else
            {
                TriggerSettings.Default.Apply(TriggerSettings.Normal);
                mLogger.LogDebug("Apply normal setting to trigger view");
            }
        }
        #endregion  

        #region Implementation of IHelpProvider

        /// <summary>
        /// When user request help content,in this function we must return the link of help content.
        /// The help link format should follow: "Page_Name.htm"
        /// </summary>
        /// <returns>
        /// The  relative path of help content
        /// </returns>
        public string GetHelpLink()
        {
            // A path relative to the help content root, separated with a backslash.
            return "Contextual_Topics\\TriggerReservations.htm";
        }
        #endregion
    }

    /// <summary>
    /// ViewModel for chassis tree root node.
    /// </summary>
    public class ChassisViewModel : ViewModel
    {
        #region Private Fields

        /// <summary>
        /// Child nodes shown under this one in the tree. A child's Parent is fixed when the child
        /// is constructed, so adding it to Children does not set Parent.
        /// </summary>
        private readonly ObservableCollection<ChassisViewModel> mChildren = new ObservableCollection<ChassisViewModel>();
        private bool mIsSelected;
        private ChassisViewModel mParent;
        private int mChassisNumber;
        private int mSlots;
        private string mModel;
        private string mChassisType;
        private readonly IEventAggregator mEventAggregator;
        private readonly RawChassisModel mRawModel;

        private bool mConnected;

        /// <summary>
        /// Nodes start expanded, so the tree is fully open until the user collapses a node.
        /// </summary>
        private bool mIsExpanded = true;

        #endregion

        #region Constructors

        /// <summary>
        /// Number, model, slot count, technology and connection state are copied from the raw model
        /// once. Later changes to the raw model do not update these properties, while Description
        /// reads the raw model each time.
        /// </summary>
        public ChassisViewModel(IEventAggregator eventAggregator, 
            RawChassisModel model, ChassisViewModel parent = null)
        {
            if (eventAggregator == null)
            {
                throw new ArgumentNullException("eventAggregator");
            }

            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            mEventAggregator = eventAggregator;
            mParent = parent;
            mRawModel = model;
            ChassisNumber = model.ChassisNumber;
            Model = model.Model;
            Slots = model.Slots;
            ChassisType = model.ChassisTechnology;

            Connected = model.Connected;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The raw chassis model.
        /// </summary>
        public RawChassisModel RawModel
        {
            get
            {
                return mRawModel;
            }
        }

        /// <summary>
        /// Child collection.
        /// </summary>
        public ObservableCollection<ChassisViewModel> Children
        {
            get
            {
                return mChildren;
            }
        }

        /// <summary>
        /// Parent node.
        /// </summary>
        public ChassisViewModel Parent
        {
            get
            {
                return mParent;
            }
        }

        /// <summary>
        /// The chassis been selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return mIsSelected;
            }
            set
            {
                // The selection event is published only when the value changes to true, and it
                // carries this node. Deselecting publishes nothing.
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    OnPropertyChanged("IsSelected");

                    if (mIsSelected)
                    {
                        // Notify subscriber chassis changed.
                        mEventAggregator.GetEvent<ChassisSelectedChangedEvent>().Publish(this);
                    }
                }

                // Expansion runs even when the selection did not change, so selecting an already
                // selected but collapsed node opens it and all its ancestors.
                if (mIsSelected)
                {
                    IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Is this node has been expanded in chassis manager tree.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return mIsExpanded;
            }
            set
            {
                if (value != mIsExpanded)
                {
                    mIsExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }

                // Expanding walks up the Parent chain, so every ancestor opens too, while
                // collapsing affects only this node. The walk repeats on every true assignment,
                // even when the node is already expanded.
                if (mIsExpanded && mParent != null)
                {
                    mParent.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Chassis number.
        /// </summary>
        public int ChassisNumber
        {
            get
            {
                return mChassisNumber;
            }
            set
            {
                if (mChassisNumber != value)
                {
                    mChassisNumber = value;
                    OnPropertyChanged("ChassisNumber");
                }
            }
        }

        /// <summary>
        /// The slot numbers of chassis.
        /// </summary>
        public int Slots
        {
            get
            {
                return mSlots;
            }
            set
            {
                if (mSlots != value)
                {
                    mSlots = value;
                    OnPropertyChanged("Slots");
                }
            }
        }

        /// <summary>
        /// Chassis model.
        /// </summary>
        public string Model
        {
            get
            {
                return mModel;
            }

            set
            {
                if (mModel != value)
                {
                    mModel = value;
                    OnPropertyChanged("Model");
                }
            }
        }

        /// <summary>
        /// Chassis type.
        /// </summary>
        public string ChassisType
        {
            get
            {
                return mChassisType;
            }

            set
            {
                if (mChassisType != value)
                {
                    mChassisType = value;
                    OnPropertyChanged("ChassisType");
                }
            }
        }

        /// <summary>
        /// Description of chassis.
        /// </summary>
        public string Description
        {
            get
            {
                // Read from RawModel each time rather than from the copied properties. The
                // technology comes after the word Slots, so chassis 3 with 10 slots reads as
                // Chassis 3, the model, 10, Slots, then the technology.
                return string.Format("Chassis {0} {1} {2} Slots {3}", RawModel?.ChassisNumber, RawModel?.Model, RawModel?.Slots, RawModel?.ChassisTechnology);
            }
        }

        /// <summary>
        /// Is Chassis connected to software.
        /// </summary>
        public bool Connected
        {
            get
            {
                return mConnected;
            }

            set
            {
                if (mConnected != value)
                {
                    mConnected = value;
                    OnPropertyChanged("Connected");
                }
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Marks the node selected without publishing the selection event or expanding the tree,
        /// unlike the IsSelected setter.
        /// </summary>
        public void ForceSelect()
        {
            mIsSelected = true;
            OnPropertyChanged("IsSelected");
        }
        #endregion
    }

    /// <summary>
    /// Shared state for the chassis panels: the chassis being worked on, the dirty flag that drives
    /// Accept and Cancel, and the banner text. The base Load, OnAccept and OnCancel only clear
    /// IsDirty, and the overrides call them first.
    /// </summary>
    public abstract class ChassisOperationBaseViewModel : Connectivity.Presentation.ViewModel, IChassisOperation, IHelpProvider
    {
        #region Private Fields

        private int mChassisNumber;

        private int mParentNumber;

        private bool mIsLoading;

        private bool mIsVisible;

        private bool mIsDirty;

        private string mDescription;

        private ICommand mAcceptCommand;

        private ICommand mCancelCommand;

        private RawChassisModel mRawModel;

        #endregion

        #region Public Fields

        public int ChassisNumber
        {
            get
            {
                return mChassisNumber;
            }
            set
            {
                if (mChassisNumber != value)
                {
                    mChassisNumber = value;
                    OnPropertyChanged("ChassisNumber");

                    // Any change of number reloads the panel through OnChassisNumberChanged.
                    // SetChassisNumber changes the field without notification or reload.
                    OnChassisNumberChanged();
                }
            }
        }

        public int ParentNumber
        {
            get
            {
                return mParentNumber;
            }
            set
            {
                if (mParentNumber != value)
                {
                    mParentNumber = value;
                    OnPropertyChanged("ParentNumber");
                }
            }
        }

        #endregion
        #region Progress Fields

        public bool IsLoading
        {
            get
            {
                return mIsLoading;
            }
            set
            {
                if (mIsLoading != value)
                {
                    mIsLoading = value;
                    OnPropertyChanged("IsLoading");
                }
            }
        }

        public bool IsVisible
        {
            get
            {
                return mIsVisible;
            }
            set
            {
                if (mIsVisible != value)
                {
                    mIsVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        /// <summary>
        /// Is current operation need to be accept.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return mIsDirty;
            }
            set
            {
                if (mIsDirty != value)
                {
                    mIsDirty = value;
                    OnPropertyChanged("IsDirty");

                    // Raises CanExecuteChanged on both commands, so Accept and Cancel are enabled
                    // exactly while the panel is dirty.
                    UpdateCommands();
                }
            }
        }

        #endregion

        #region Banner Fields

        public string Description
        {
            get
            {
                return mDescription;
            }
            set
            {
                if (mDescription != value)
                {
                    mDescription = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public RawChassisModel RawModel
        {
            get
            {
                return mRawModel;
            }
            // Assigning a new raw model does not reload the panel by itself. Only a ChassisNumber
            // change triggers Load.
            set
            {
                if (mRawModel != value)
                {
                    mRawModel = value;
                    OnPropertyChanged("RawModel");
                }
            }
        }

        #endregion

        #region Public Fields

        public ICommand CancelCommand
        {
            get
            {
                if (mCancelCommand == null)
                {
                    // Both commands are created on first access and can execute only while
                    // mIsDirty is true.
                    mCancelCommand = new DelegateCommand(() =>
                    {
                        OnCancel();
                    }, () => { return mIsDirty; });
                }

                return mCancelCommand;
            }
        }

        public ICommand AcceptCommand
        {
            get
            {
                if (mAcceptCommand == null)
                {
                    mAcceptCommand = new DelegateCommand(() =>
                    {
                        OnAccept();
                    }, () => { return mIsDirty; });
                }

                return mAcceptCommand;
            }
        }

        #endregion

        #region Implementation of IChassisOperation

        protected virtual void OnChassisNumberChanged()
        {
            Load();
        }

        /// <summary>
        /// Only clears IsDirty. Overrides call it first and then fetch their own data.
        /// </summary>
        public virtual void Load()
        {
            IsDirty = false;
        }

        protected virtual void OnAccept()
        {
            IsDirty = false;
        }

        protected virtual void OnCancel()
        {
            IsDirty = false;
        }
        #endregion

        /// <summary>
        /// Fills the Header_ChassisBannerFormat resource with the prefix, chassis label, number,
        /// model, slot count, slot label and technology, in that order. RawModel must be non-null,
        /// since its members are read directly.
        /// </summary>
        protected virtual string BuildTitle(IResourceProvider resourceProvider, string prefix)
        {
            return string.Format(resourceProvider.GetString("Header_ChassisBannerFormat"), prefix,
                resourceProvider.GetString("LabelChassis"),
                RawModel.ChassisNumber,
                RawModel.Model,
                RawModel.Slots,
                resourceProvider.GetString("LabelSlot"),
                RawModel.ChassisTechnology);
        }

        /// <summary>
        /// Sets the backing field only. It raises no PropertyChanged and does not call
        /// OnChassisNumberChanged, so nothing reloads.
        /// </summary>
        protected virtual void SetChassisNumber(int chassisNumber)
        {
            mChassisNumber = chassisNumber;
        }

        private void UpdateCommands()
        {
            AcceptCommand.TryRaiseCanExecuteChanged();
            CancelCommand.TryRaiseCanExecuteChanged();
        }

        /// <summary>
        /// Get help topic.
        /// </summary>
        public virtual string GetHelpTopic()
        {
            // Empty by default. The renumber and trigger panels override it with their own topic
            // names.
            return string.Empty;
        }
    }
}
