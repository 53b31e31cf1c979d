/*
 * Builds a tree of chassis view models from the server's chassis list and keeps the selected
 * chassis and a detail pane in step with that tree. A load can be started by OnLoad, by
 * RefreshCommand, or by a chassis-changed or address-changed event. Each load calls Load, which
 * fetches all raw models, makes view models for the roots (ParentNumber -1), and fills in their
 * children recursively with AddChildren. It then restores or picks a selection and opens the
 * details view if no content is showing yet. When a selection event arrives,
 * SelectedChassisChanged passes the chosen chassis to CurrentContent. Alongside this sit lookups
 * for localized resource strings, shared chassis constants and the manager, operation and trigger
 * interfaces.
 */
namespace ConnectionExpert.Client.Components.Chassis
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.Presentation;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using Connectivity.Common;
    using Connectivity.Presentation;
    using Microsoft.Practices.Prism.PubSubEvents;
    using ConnectionExpert.Client.Components.Chassis;

    /// <summary>
    /// View model behind the chassis screen. Other code reaches it through IChassisManager, and it
    /// exposes the help topic of whatever content pane is active.
    /// </summary>
    public class ChassisManagerViewModel : ControlViewModel, IChassisManager, IHelpProvider
    {
        private readonly IApiService mApiService;

        private readonly IEventAggregator mEventAggregator;

        private readonly IServiceProvider mServiceProvider;

        private readonly IBusyIndicateService mBusyIndicateService;

        private readonly IResourceProvider mResourceProvider;

        private readonly ILogger mLogger;

        private readonly IConfiguration mConfiguration;

        private readonly ICommandDescriptorRepository mCommandDescriptorRepository;

        /// <summary>
        /// Descriptors from the "ChassisPreNavigation" group, filled once in the constructor.
        /// </summary>
        private readonly ObservableCollection<CommandDescriptor> mViewItems = new ObservableCollection<CommandDescriptor>();

        /// <summary>
        /// Descriptors from the "ChassisNavigation" group, filled once in the constructor.
        /// </summary>
        private readonly ObservableCollection<CommandDescriptor> mNavigationItems = new ObservableCollection<CommandDescriptor>();

        /// <summary>
        /// Holds only the root chassis; nested chassis live in each view model's Children. Load
        /// clears and rebuilds it.
        /// </summary>
        private readonly ObservableCollection<ChassisViewModel> mChassises = new ObservableCollection<ChassisViewModel>();

        private readonly ICommunicationClient mCommunicationClient;

        private readonly IAddressRepository mAddressRepository;

        /// <summary>
        /// Raw list from the last completed GetAllChassisAsync call, with duplicates still in it.
        /// It stays null until the first fetch returns.
        /// </summary>
        private IEnumerable<RawChassisModel> mChassisModels;

        /// <summary>
        /// Detail pane that receives the selected chassis; SelectedChassisChanged writes its
        /// RawModel and ChassisNumber.
        /// </summary>
        private IChassisOperation mCurrentContent;

        private ChassisViewModel mSelectedChassis;

        private ICommand mRefreshCommand;

        private bool mFoundChassis;

        /// <summary>
        /// Set after the first OnLoad finishes its load. Later activations then skip reloading
        /// unless configuration asks for a reload.
        /// </summary>
        private bool mIsLoaded;

        /// <summary>
        /// True only between the start of Load and its finally block; IsReady is derived from it.
        /// </summary>
        private bool mIsLoading;

        private bool mIsReady;

        private bool mIsCompact;

        /// <summary>
        /// Starts true, so the tree shows until ToggleChassisTree or a binding turns it off.
        /// </summary>
        private bool mShowChassisTree = true;

        public ChassisManagerViewModel(IServiceProvider serviceProvider,
                                       IConfiguration configuration,
                                       IApiService apiService,
                                       ICommandDescriptorRepository commandDescriptorRepository,
                                       IEventAggregator eventAggregator,
                                       IBusyIndicateService busyIndicateService,
                                       IResourceProvider resourceProvider,
                                       ILoggerFactory loggerFactory,
                                       ICommunicationClient communicationClient,
                                       IAddressRepository addressRepository)
        {
            // Each dependency except addressRepository is checked here, so a missing one fails at
            // construction rather than inside an event handler.
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (apiService == null)
            {
                throw new ArgumentNullException("apiService");
            }

            if (commandDescriptorRepository == null)
            {
                throw new ArgumentNullException("commandDescriptorRepository");
            }

            if (eventAggregator == null)
            {
                throw new ArgumentNullException("eventAggregator");
            }

            if (busyIndicateService == null)
            {
                throw new ArgumentNullException("busyIndicateService");
            }

            if (resourceProvider == null)
            {
                throw new ArgumentNullException("resourceProvider");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            if (communicationClient == null)
            {
                throw new ArgumentNullException("communicationClient");
            }

            this.mConfiguration = configuration;
            this.mServiceProvider = serviceProvider;
            this.mApiService = apiService;
            this.mEventAggregator = eventAggregator;
            this.mBusyIndicateService = busyIndicateService;
            this.mResourceProvider = resourceProvider;
            this.mCommandDescriptorRepository = commandDescriptorRepository;
            this.mCommunicationClient = communicationClient;
            this.mAddressRepository = addressRepository;

            // Subscribed without a thread option, so the handler runs on the publisher's thread.
            this.mEventAggregator.GetEvent<ChassisSelectedChangedEvent>()
                                 .Subscribe(this.SelectedChassisChanged);

            // Any chassis change rebuilds the whole tree on the UI thread; the event payload is
            // ignored.
            this.mEventAggregator.GetEvent<ChassisChangedEvent>()
                                 .Subscribe(async models => await this.Load(), ThreadOption.UIThread);

            this.mEventAggregator.GetEvent<AddressesChangedEvent>()
                .Subscribe(
                    async models =>
                        {
                            // Addresses are reloaded and awaited before Load runs, so the rebuilt
                            // tree is fetched after the new addresses are in place.
                            await this.mApiService.ReloadAddresses(mAddressRepository);
                            await Load();
                        },
                    ThreadOption.UIThread);

            this.mLogger = loggerFactory.CreateLogger("Chassis");
            // Navigation descriptors are copied once here; later changes in the repository do not
            // reach these collections.
            commandDescriptorRepository.GetDescriptorsByGroup("ChassisNavigation")
                .ForEach(x => this.mNavigationItems.Add(x));
            commandDescriptorRepository.GetDescriptorsByGroup("ChassisPreNavigation")
                .ForEach(x => this.mViewItems.Add(x));
            // Registers for the server's PXI discovery topic through the communication client;
            // ServerPxiChanged receives each message.
            mCommunicationClient.Subscribe("AcePxiDiscoveryPerformed", this.ServerPxiChanged);
        }



        #region Public Properties

        public ObservableCollection<CommandDescriptor> ViewItems
        {
            get
            {
                return this.mViewItems;
            }
        }

        public ObservableCollection<CommandDescriptor> NavigationItems
        {
            get
            {
                return this.mNavigationItems;
            }
        }

        public ObservableCollection<ChassisViewModel> Chassises
        {
            get
            {
                return this.mChassises;
            }
        }

        public IChassisOperation CurrentContent
        {
            get
            {
                return this.mCurrentContent;
            }
            set
            {
                if (this.mCurrentContent != value)
                {
                    this.mCurrentContent = value;
                    this.OnPropertyChanged("CurrentContent");
                }
            }
        }

        /// <summary>
        /// Setting this only stores the value and raises a change notification. The actual
        /// selection of a tree item goes through ChassisViewModel.IsSelected or SelectChassis.
        /// </summary>
        public ChassisViewModel SelectedChassis
        {
            get
            {
                return this.mSelectedChassis;
            }
            set
            {
                if (this.mSelectedChassis != value)
                {
                    this.mSelectedChassis = value;
                    this.OnPropertyChanged("SelectedChassis");
                }
            }
        }

        public bool FoundChassis
        {
            get
            {
                return this.mFoundChassis;
            }

            set
            {
                if (this.mFoundChassis != value)
                {
                    this.mFoundChassis = value;
                    this.OnPropertyChanged("FoundChassis");
                }
            }
        }

        public bool IsReady
        {
            get
            {
                return this.mIsReady;
            }

            set
            {
                if (this.mIsReady != value)
                {
                    this.mIsReady = value;
                    this.OnPropertyChanged("IsReady");
                }
            }
        }

        /// <summary>
        /// A change here also refreshes the show/hide-tree command descriptor through
        /// UpdateCompactStatus.
        /// </summary>
        public bool IsCompact
        {
            get
            {
                return this.mIsCompact;
            }

            set
            {
                if (this.mIsCompact != value)
                {
                    this.mIsCompact = value;
                    this.OnPropertyChanged("IsCompact");
                    this.UpdateCompactStatus();
                }
            }
        }

        /// <summary>
        /// Unlike IsCompact, changing this does not call UpdateCompactStatus, so the descriptor's
        /// IsSelected is only resynced on the next compact change.
        /// </summary>
        public bool ShowChassisTree
        {
            get
            {
                return this.mShowChassisTree;
            }

            set
            {
                if (this.mShowChassisTree != value)
                {
                    this.mShowChassisTree = value;
                    this.OnPropertyChanged("ShowChassisTree");
                }
            }
        }

        /// <summary>
        /// Created on first access and reused afterwards; each execution runs a full Load.
        /// </summary>
        public ICommand RefreshCommand
        {
            get
            {
                if (this.mRefreshCommand == null)
                {
                    this.mRefreshCommand = new DelegateCommand(async () => await this.Load());
                }

                return this.mRefreshCommand;
            }
        }
        #endregion


        #region IChassisManager

        /// <summary>
        /// Explicit interface member: it returns the raw models from the last fetch rather than the
        /// view-model tree, and is null before any fetch.
        /// </summary>
        IEnumerable<RawChassisModel> IChassisManager.Chassises
        {
            get
            {
                return this.mChassisModels;
            }
        }


        #endregion IChassisManager

        /// <summary>
        /// Declared async void, so callers cannot await it. IVI drivers are requested and awaited
        /// before the chassis list is loaded.
        /// </summary>
        protected override async void OnLoad()
        {
            base.OnLoad();
            // After a first successful pass, a later activation reloads only when the
            // configuration asks for a reload on activation.
            if (this.mIsLoaded && !this.mConfiguration.ReloadViewWhenActive())
            {
                return;
            }

            await mApiService.RequestIviDrivers();
            await this.Load();
            this.mIsLoaded = true;
        }

        /// <summary>
        /// Recursively attaches every model whose ParentNumber equals the parent's chassis number.
        /// Each child is added in ascending chassis-number order, and the method then descends into
        /// that child. For example, models {1: parent -1, 3: parent 1, 5: parent 3} under root 1
        /// give 1 → 3 → 5. The full list is searched again at every level.
        /// </summary>
        private void AddChildren(IEnumerable<RawChassisModel> chassises, ChassisViewModel parentViewModel)
        {
            if (chassises == null)
            {
                throw new ArgumentNullException("chassises");
            }

            if (parentViewModel == null)
            {
                throw new ArgumentNullException("parentViewModel");
            }

            this.mLogger.LogDebug(
                string.Format("Parent chassis {0} {1}", parentViewModel.ChassisNumber, parentViewModel.Model));
            // Distinct removes records that match on Model, SerialNumber and ChassisNumber.
            // Records that share a number but differ in serial are both kept.
            var children =
                chassises.Where(x => x.ParentNumber == parentViewModel.RawModel.ChassisNumber)
                         .Distinct(ChassisModelComparer.Default)
                         .OrderBy(x => x.ChassisNumber);
            if (children.Any())
            {
                foreach (var child in children.OrderBy(x => x.ChassisNumber))
                {
                    var viewModel = new ChassisViewModel(this.mEventAggregator, child, parentViewModel);
                    parentViewModel.Children.Add(viewModel);
                    this.AddChildren(chassises, viewModel);
                }
            }
        }

        /// <summary>
        /// Handler for ChassisSelectedChangedEvent. It records the selection and, if a content pane
        /// exists, points that pane at the new chassis. A null view model only clears
        /// SelectedChassis.
        /// </summary>
        private void SelectedChassisChanged(ChassisViewModel viewModel)
        {
            this.SelectedChassis = viewModel;
            if (viewModel != null)
            {
                if (this.CurrentContent != null)
                {
                    // RawModel is assigned before ChassisNumber, so the content already holds the
                    // new model when its number changes.
                    this.CurrentContent.RawModel = viewModel.RawModel;
                    // If the number is unchanged, the content is asked to Load again directly.
                    // Otherwise only the new number is assigned, and this method does not call
                    // Load itself.
                    if (this.CurrentContent.ChassisNumber == viewModel.ChassisNumber)
                    {
                        this.CurrentContent.Load();
                    }
                    else
                    {
                        this.CurrentContent.ChassisNumber = viewModel.ChassisNumber;
                    }

                    var chassisDetailViewModel = this.CurrentContent as ChassisDetailViewModel;
                    if (chassisDetailViewModel != null)
                    {
                        // Identify is offered only when the chassis is connected and supports
                        // identification. Any earlier identify progress or result is reset for the
                        // newly selected chassis.
                        chassisDetailViewModel.CanIdentifyChassis = viewModel.RawModel.Connected 
                                                                    && viewModel.RawModel.IsIdentifyChassisSupported;
                        chassisDetailViewModel.IdentifyingChassis = false;
                        chassisDetailViewModel.ChassisIdentifyResult = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the count and then one line per model with number, parent and model, all at debug
        /// level. The sequence is enumerated twice.
        /// </summary>
        private void LogChassisInfo(IEnumerable<RawChassisModel> models)
        {
            this.mLogger.LogDebug(string.Format("Get {0} chassises.", models.Count()));
            foreach (var chassisModel in models)
            {
                this.mLogger.LogDebug(
                    string.Format(
                        "\t Number: {0}, Parent ID: {1}, Model: {2}",
                        chassisModel.ChassisNumber,
                        chassisModel.ParentNumber,
                        chassisModel.Model));
            }
        }

        /// <summary>
        /// The "ShowHideChassisTree" command is visible only in compact mode, and its selected
        /// state mirrors ShowChassisTree. Nothing happens if the repository has no such descriptor.
        /// </summary>
        private void UpdateCompactStatus()
        {
            CommandDescriptor descriptor = this.mCommandDescriptorRepository.GetDescriptor("ShowHideChassisTree");
            if (descriptor != null)
            {
                descriptor.IsVisible = this.IsCompact;
                descriptor.IsSelected = this.ShowChassisTree;
            }
        }

        private void ServerPxiChanged(string topic, IResponseBody body)
        {
        }


        /// <summary>
        /// Depth-first, pre-order search that returns the first view model with the given number,
        /// or null. For example, with roots 1 (child 3) and 2, searching 3 checks 1, then recurses
        /// into 1's children and finds 3 before visiting 2.
        /// </summary>
        private ChassisViewModel FindChassisById(IEnumerable<ChassisViewModel> chassises, int chassisNumber)
        {
            ChassisViewModel result = null;
            foreach (ChassisViewModel chassis in chassises)
            {
                if (chassis.ChassisNumber == chassisNumber)
                {
                    result = chassis;
                    break;
                }

                // A miss in this subtree returns null and the loop moves to the next sibling; a
                // hit stops the loop.
                result = this.FindChassisById(chassis.Children, chassisNumber);

                if (result != null)
                {
                    break;
                }
            }

            return result;
        }

        #region Public methods

        /// <summary>
        /// Rebuilds the tree from the server, then restores selection and ensures a content pane
        /// exists. The tree is cleared at once, so bound views are empty while the fetch is
        /// pending. Failures are handed to the logger through Handle instead of leaving the method.
        /// </summary>
        public async Task Load()
        {
            this.mChassises.Clear();
            this.mIsLoading = true;
            // IsReady is false for the whole fetch and rebuild, and the busy indicator is shown
            // before anything can throw.
            this.IsReady = !this.mIsLoading;
            this.mBusyIndicateService.Show();
            try
            {
            this.mBusyIndicateService.Status = this.mResourceProvider.GetString("LoadingChassis");
            this.mLogger.LogDebug("Get chassis from server.");
            // The raw list is stored on the field before it is logged or processed, so
            // IChassisManager.Chassises reflects this fetch even if the rebuild later fails.
            var models = this.mChassisModels = await this.mApiService.GetAllChassisAsync();
            this.LogChassisInfo(models);
       
            ChassisViewModel firstChassis = null;

            // Only roots (ParentNumber -1) are taken here, in ascending number order; children are
            // attached by AddChildren.
            foreach (var model in
                models.Distinct(ChassisModelComparer.Default).Where(x => x.ParentNumber == -1).OrderBy(x => x.ChassisNumber))
            {
                // Roots that share a number but differ in model or serial pass Distinct. Only the
                // first of them in server order gets a view model. For example, roots (1, serial
                // A), (1, serial B), (2) produce two tree roots, 1(A) and 2.
                if (!this.mChassises.Any(x => x.ChassisNumber == model.ChassisNumber))
                {
                    var viewModel = new ChassisViewModel(this.mEventAggregator, model);
                    this.mChassises.Add(viewModel);
                    if (firstChassis == null)
                    {
                        firstChassis = viewModel;
                    }

                    this.AddChildren(models, viewModel);
                }
            }

            // SelectedChassis still points at a view model from before the Clear. It is dropped if
            // no root now has its number. This check looks only at the top-level list.
            if (this.SelectedChassis != null && !this.mChassises.Any(x => x.ChassisNumber == this.SelectedChassis.ChassisNumber))
            {
                this.SelectedChassis = null;
            }

            // With no previous selection, the first root in number order is selected. Otherwise
            // SelectChassis finds the rebuilt view model with the same number and selects that
            // one.
            if (this.SelectedChassis == null)
            {
                if (firstChassis != null)
                {
                    firstChassis.IsSelected = true;
                }
            }
            else
            {
                this.SelectChassis(this.SelectedChassis.ChassisNumber);
            }

            // When no content pane has been set yet, the "ShowChassisDetails" command is invoked
            // through the command repository from the service provider.
            if (this.CurrentContent == null)
            {
                this.mServiceProvider.GetService<ICommandRepository>().InvokeCommand("ShowChassisDetails", null);
            }

            // Reports whether the server returned any records at all, counting children and
            // duplicates.
            this.FoundChassis = models.Any();
            }
            catch (Exception ex)
            {
                ex.Handle(this.mLogger);
            }
            finally
            {
                // The finally block runs on success and on failure, so the busy indicator is
                // always hidden and IsReady is set back to true.
                this.mIsLoading = false;
                this.IsReady = !this.mIsLoading || this.FoundChassis;
                mBusyIndicateService.Hide();
            }
            this.mLogger.LogDebug("Finish initialize chassis manager.");
        }

        /// <summary>
        /// Searches the whole tree, not just roots. If the number is missing, the first root is
        /// force-selected and the miss is logged. With an empty tree nothing is selected.
        /// </summary>
        public void SelectChassis(int chassisNumber)
        {
            ChassisViewModel chassis = this.FindChassisById(this.Chassises, chassisNumber);
            if (chassis != null)
            {
                chassis.IsSelected = true;
                this.mLogger.LogDebug(string.Format("Select chassis {0}.", chassis.ChassisNumber));
            }
            else
            {
                ChassisViewModel fc = this.Chassises.FirstOrDefault();
                if (fc != null)
                {
                    this.mLogger.LogDebug(
                        string.Format(
                            "Given chassis '{0}' was not found, try to select chassis '{1}'",
                            chassisNumber,
                            fc.ChassisNumber));
                    fc.ForceSelect();
                }
            }
        }

        public void ToggleChassisTree(bool visible)
        {
            this.ShowChassisTree = visible;
        }

        #endregion Public methods

        /// <summary>
        /// Passes the request to the current content when it provides help. Otherwise, including
        /// when no content is set, it returns an empty string.
        /// </summary>
        public string GetHelpTopic()
        {
            if (this.mCurrentContent != null && this.mCurrentContent is IHelpProvider)
            {
                return this.mCurrentContent.As<IHelpProvider>().GetHelpTopic();
            }

            return string.Empty;
        }

        /// <summary>
        /// Treats two raw models as the same chassis when Model, SerialNumber and ChassisNumber all
        /// match; ParentNumber and other fields are ignored. The hash combines exactly those three
        /// fields with XOR, so equal models always hash alike.
        /// </summary>
        private class ChassisModelComparer : IEqualityComparer<RawChassisModel>
        {
            public static ChassisModelComparer Default = new ChassisModelComparer();

            public bool Equals(RawChassisModel x, RawChassisModel y)
            {
                return x.Model == y.Model &&
                       x.SerialNumber == y.SerialNumber &&
                       x.ChassisNumber == y.ChassisNumber;
            }

            public int GetHashCode(RawChassisModel obj)
            {
                return obj.Model.GetHashCode() ^ obj.SerialNumber.GetHashCode() ^ obj.ChassisNumber.GetHashCode();
            }
        }
    }

    public interface IChassisCommandsProvider
    {

        void Initialize();
    }
}

namespace ConnectionExpert.Client.Components.Chassis
{
    using System;
    using System.Reflection;
    using System.Resources;

    /// <summary>
    /// Looks up strings in this assembly's resources under the current UI culture. Null or empty
    /// keys throw, and a key not in the resources gives null.
    /// </summary>
    internal class SR
    {
        /// <summary>
        /// Captured once when the class is first used; every later lookup reuses the same manager.
        /// </summary>
        private static ResourceManager mResourceManager = Properties.Resources.ResourceManager;

        public static string GetString(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            return mResourceManager.GetString(key);
        }
    }
}
 
namespace ConnectionExpert.Client.Components.Chassis.Properties
{
    /// <summary>
    /// Strongly typed accessor for this assembly's resource strings. Each property looks up its own
    /// key with the Culture override.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on first use and cached in resourceMan for later calls.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ConnectionExpert.Client.Components.Chassis.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Left null, lookups use the current UI culture. Setting it changes the culture used by
        /// every property below.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string Chassis
        {
            get
            {
                return ResourceManager.GetString("Chassis", resourceCulture);
            }
        }

        internal static string HideChassisTree
        {
            get
            {
                return ResourceManager.GetString("HideChassisTree", resourceCulture);
            }
        }

        internal static string LabelActualLinkWidth
        {
            get
            {
                return ResourceManager.GetString("LabelActualLinkWidth", resourceCulture);
            }
        }

        internal static string LabelChassis
        {
            get
            {
                return ResourceManager.GetString("LabelChassis", resourceCulture);
            }
        }

        internal static string LabelChassisAddress
        {
            get
            {
                return ResourceManager.GetString("LabelChassisAddress", resourceCulture);
            }
        }

        internal static string LabelChassisContent
        {
            get
            {
                return ResourceManager.GetString("LabelChassisContent", resourceCulture);
            }
        }

        internal static string LabelChassisRenumber
        {
            get
            {
                return ResourceManager.GetString("LabelChassisRenumber", resourceCulture);
            }
        }

        internal static string LabelMaxLinkWidth
        {
            get
            {
                return ResourceManager.GetString("LabelMaxLinkWidth", resourceCulture);
            }
        }

        internal static string LabelOccupied
        {
            get
            {
                return ResourceManager.GetString("LabelOccupied", resourceCulture);
            }
        }

        internal static string LabelTriggerReservation
        {
            get
            {
                return ResourceManager.GetString("LabelTriggerReservation", resourceCulture);
            }
        }

        internal static string LoadingChassis
        {
            get
            {
                return ResourceManager.GetString("LoadingChassis", resourceCulture);
            }
        }

        internal static string MessageChassisDeletedFormat
        {
            get
            {
                return ResourceManager.GetString("MessageChassisDeletedFormat", resourceCulture);
            }
        }

        internal static string MessageChassisDeleteResultFormat
        {
            get
            {
                return ResourceManager.GetString("MessageChassisDeleteResultFormat", resourceCulture);
            }
        }

        internal static string MessageChassisRenumberFormat
        {
            get
            {
                return ResourceManager.GetString("MessageChassisRenumberFormat", resourceCulture);
            }
        }

        internal static string NoChassisFound
        {
            get
            {
                return ResourceManager.GetString("NoChassisFound", resourceCulture);
            }
        }

        internal static string NoChassisRenumber
        {
            get
            {
                return ResourceManager.GetString("NoChassisRenumber", resourceCulture);
            }
        }

        internal static string ShowChassisTree
        {
            get
            {
                return ResourceManager.GetString("ShowChassisTree", resourceCulture);
            }
        }

        internal static string StaticTriggerNote
        {
            get
            {
                return ResourceManager.GetString("StaticTriggerNote", resourceCulture);
            }
        }

        internal static string String1
        {
            get
            {
                return ResourceManager.GetString("String1", resourceCulture);
            }
        }

        internal static string TipChassisNav
        {
            get
            {
                return ResourceManager.GetString("TipChassisNav", resourceCulture);
            }
        }

        internal static string TooltipBusHeaderMessage
        {
            get
            {
                return ResourceManager.GetString("TooltipBusHeaderMessage", resourceCulture);
            }
        }

        internal static string TooltipChassisContentTab
        {
            get
            {
                return ResourceManager.GetString("TooltipChassisContentTab", resourceCulture);
            }
        }

        internal static string TooltipChassisNumbersTab
        {
            get
            {
                return ResourceManager.GetString("TooltipChassisNumbersTab", resourceCulture);
            }
        }

        internal static string TooltipChassisTab
        {
            get
            {
                return ResourceManager.GetString("TooltipChassisTab", resourceCulture);
            }
        }

        internal static string TooltipChassisTriggersTab
        {
            get
            {
                return ResourceManager.GetString("TooltipChassisTriggersTab", resourceCulture);
            }
        }

        internal static string TooltipGoToInstrumentList
        {
            get
            {
                return ResourceManager.GetString("TooltipGoToInstrumentList", resourceCulture);
            }
        }

        internal static string TooltipKeysightReservationMessage
        {
            get
            {
                return ResourceManager.GetString("TooltipKeysightReservationMessage", resourceCulture);
            }
        }

        internal static string TooltipLoadCurrentStateBtn
        {
            get
            {
                return ResourceManager.GetString("TooltipLoadCurrentStateBtn", resourceCulture);
            }
        }

        internal static string TooltipNonKeysightReservationMessage
        {
            get
            {
                return ResourceManager.GetString("TooltipNonKeysightReservationMessage", resourceCulture);
            }
        }

        internal static string TooltipRoutesMessage
        {
            get
            {
                return ResourceManager.GetString("TooltipRoutesMessage", resourceCulture);
            }
        }

        internal static string TooltipRoutesNAMessage
        {
            get
            {
                return ResourceManager.GetString("TooltipRoutesNAMessage", resourceCulture);
            }
        }

        internal static string TooltipStartChassisSfp
        {
            get
            {
                return ResourceManager.GetString("TooltipStartChassisSfp", resourceCulture);
            }
        }

        internal static string TooltipTriggerHeaderMessage
        {
            get
            {
                return ResourceManager.GetString("TooltipTriggerHeaderMessage", resourceCulture);
            }
        }

        internal static string TooltipViewChassisInfoOnline
        {
            get
            {
                return ResourceManager.GetString("TooltipViewChassisInfoOnline", resourceCulture);
            }
        }
    }
}

namespace ConnectionExpert.Client.Components.Chassis
{
    using ConnectionExpert.DataContracts;

    /// <summary>
    /// Values shared across the chassis component.
    /// </summary>
    public static class ChassisConstants
    {
        /// <summary>
        /// Min and max value allow for chassis range input. 
        /// </summary>
        public const int MinChassisRange = 1;

        /// <summary>
        /// Upper bound that pairs with MinChassisRange for chassis range input, giving a valid
        /// range of 1 to 255.
        /// </summary>
        public const int MaxChassisCount = 255;
        
        /// <summary>
        /// Same text as LogCategory, and the same literal the manager's constructor passes when
        /// creating its logger.
        /// </summary>
        public const string ChassisLogger = "Chassis";

        /// <summary>
        /// Name of column the displays trigger lines.
        /// </summary>
        public const string LabelColumnName = "TriggerLabels";

        /// <summary>
        /// Name for chassis logging.
        /// </summary>
        public const string LogCategory = "Chassis";
    }
}

namespace ConnectionExpert.Client.Components.Chassis
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using ConnectionExpert.DataContracts;

    /// <summary>
    /// Interface to manager all chassis.
    /// </summary>
    public interface IChassisManager
    {
        /// <summary>
        /// Gets current chassis detailed content view model.
        /// </summary>
        IChassisOperation CurrentContent { get; set; }

        /// <summary>
        /// Gets all chassis models. 
        /// </summary>
        IEnumerable<RawChassisModel> Chassises { get; }
        
        /// <summary>
        /// Gets or sets the selected chassis.
        /// </summary>
        ChassisViewModel SelectedChassis { get; set; }

        /// <summary>
        /// Loads chassis details.
        /// </summary>
        /// <returns>The task of loading.</returns>
        Task Load();

        /// <summary>
        /// Select chassis with specified <paramref name="chassisNumber"/>.
        /// </summary>
        /// <param name="chassisNumber">To be selected chassis number.</param>
        void SelectChassis(int chassisNumber);

        /// <summary>
        /// Toggle the visible status of chassis tree.
        /// </summary>
        /// <param name="visible">Indicate the target status.</param>
        void ToggleChassisTree(bool visible);
    }

    /// <summary>
    /// Interface for all chassis operations.
    /// </summary>
    public interface IChassisOperation
    {
        /// <summary>
        /// Gets the chassis number.
        /// </summary>
        int ChassisNumber { get; set; }

        /// <summary>
        /// Gets or sets the raw model.
        /// </summary>
        RawChassisModel RawModel { get; set; }

        /// <summary>
        /// Loads the detailed content of chassis operation.
        /// </summary>
        void Load();
    }
    
    /// <summary>
    /// Interface for chassis trigger management.
    /// </summary>
    public interface IChassisTriggerManager
    {
        /// <summary>
        /// Gets all column view models.
        /// </summary>
        ObservableCollection<TriggerColumnViewModel> Columns { get; }

        /// <summary>
        /// Updates the trigger lines of columns based on <paramref name="triggerLine"/>.
        /// </summary>
        /// <param name="triggerLine">The given trigger line.</param>
        void UpdateTriggerLine(int triggerLine);
    }
}
