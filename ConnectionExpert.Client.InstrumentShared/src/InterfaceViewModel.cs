/*
 * An interface in the client's instrument list with the instruments on it.
 */
using System.Collections.ObjectModel;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Presentation;

namespace ConnectionExpert.Client.InstrumentShared
{
    /// <summary>A group of instruments in the list.</summary>
    public class InstrumentProfileViewModel : ViewModel
    {
        /// <summary>
        /// The instruments shown under this entry. Views bound to the collection see additions and
        /// removals.
        /// </summary>
        public ObservableCollection<InstrumentViewModel> Instruments { get; } = new ObservableCollection<InstrumentViewModel>();
    }

    public class InterfaceViewModel : InstrumentProfileViewModel
    {
        private string mDisplayStatus;
        private object mDetailContent;
        private bool mIsExpended = true;
        private bool mIsSelected;
        private int mPosition;
        private RawInterfaceModel mModel;

        /// <summary>
        /// Fills the context menu from the command descriptors registered under the interface menu
        /// group.
        /// </summary>
        public InterfaceViewModel(ICommandDescriptorRepository descriptorRepository)
        {
            // The context menu: the interface context group's descriptors (ConnectionExpert.Client.Components.Instruments registers them).
            foreach (var descriptor in descriptorRepository.GetDescriptorsByGroup("Instrs_InterfaceContextMenuGroup"))
            {
                // Menu items keep the order in which the repository returns them.
                MenuCommands.Add(descriptor);
            }
        }

        public string AgentName { get; set; }

        public string VisaAddress { get; set; }

        public string VisaInterfaceId { get; set; }

        public string PersistentId { get; set; }

        /// <summary>
        /// Read-only; it changes only through BindModel.
        /// </summary>
        public RawInterfaceModel Model
        {
            get { return mModel; }
        }

        public string DisplayStatus
        {
            get { return mDisplayStatus; }
            // Raises the change only when the value differs; the same pattern is used by the
            // setters below.
            set { if (mDisplayStatus != value) { mDisplayStatus = value; OnPropertyChanged(nameof(DisplayStatus)); } }
        }

        /// <summary>The interface's detail view model (its editor in view mode).</summary>
        public object DetailContent
        {
            get { return mDetailContent; }
            set { if (mDetailContent != value) { mDetailContent = value; OnPropertyChanged(nameof(DetailContent)); } }
        }

        /// <summary>
        /// Each interface owns its discovery settings; they are never replaced, only changed.
        /// </summary>
        public AutoDiscoveryInfoViewModel DiscoveryInfo { get; } = new AutoDiscoveryInfoViewModel();

        public ObservableCollection<CommandDescriptor> MenuCommands { get; } = new ObservableCollection<CommandDescriptor>();

        public bool IsExpended
        {
            get { return mIsExpended; }
            set { if (mIsExpended != value) { mIsExpended = value; OnPropertyChanged(nameof(IsExpended)); } }
        }

        public bool IsSelected
        {
            get { return mIsSelected; }
            set { if (mIsSelected != value) { mIsSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        public int Position
        {
            get { return mPosition; }
            set { if (mPosition != value) { mPosition = value; OnPropertyChanged(nameof(Position)); } }
        }

        /// <summary>
        /// Copies the model's identity into the view model and returns this, so the call can follow
        /// the constructor.
        /// </summary>
        public InterfaceViewModel BindModel(RawInterfaceModel model)
        {
            mModel = model;
            AgentName = model.AgentName;
            VisaAddress = model.VisaAddress;
            // VisaInterfaceId takes the same value as VisaAddress.
            VisaInterfaceId = model.VisaAddress;
            PersistentId = model.PersistentId;
            return this;
        }

        /// <summary>The interface type of the VISA name (GPIB, TCPIP, ASRL, ... ; SOFTWARE for none).</summary>
        public string GetInterfaceType()
        {
            // A null address is parsed as an empty string instead of being passed on as null.
            var info = new VisaInfo(VisaAddress ?? string.Empty);
            // An address that does not parse gives an empty type instead of a partial one.
            return info.ParseError ? string.Empty : info.InterfaceTypeString;
        }

        /// <summary>Ends a refresh: the interface shows no transient status any more.</summary>
        public void UpdateToCurrentStatus()
        {
            // Clears the transient status text once a refresh ends.
            DisplayStatus = string.Empty;
        }
    }
}
