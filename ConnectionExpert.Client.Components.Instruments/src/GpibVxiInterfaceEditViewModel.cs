using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using ConnectionExpert.Client.Framework;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Presentation;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides the user interface model to support editing GPIB interface.
    /// </summary>
    public class GpibVxiInterfaceEditViewModel : InstrumentShared.InstrumentEditViewModel
    {
        #region Class Data Members

        private SelectableViewModel<string> mSelectedPrimaryAddress;

        private readonly ObservableCollection<string> mAvailableInterfaces = new ObservableCollection<string>();

        private readonly ObservableCollection<SelectableViewModel<string>> mAvailablePrimaryAddresses = new ObservableCollection<SelectableViewModel<string>>();

        private bool mIsAddMode = false;

        private string mSelectedGpibInterface;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="serviceProvider">The service container for the application.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="serviceProvider" /> is null.</exception>
        public GpibVxiInterfaceEditViewModel(IServiceProvider serviceProvider)
             : base(serviceProvider)
        {
            AgentName = "IoAgentGpibVxi";
            DeviceName = "GPIB-VXI interface";
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets/sets whether to allow user to edit GPIB interface selection.
        /// </summary>
        public bool IsAddMode
        {
            get
            {
                return mIsAddMode;
            }
            set
            {
                if (mIsAddMode != value)
                {
                    mIsAddMode = value;
                    OnPropertyChanged("IsAddMode");
                }
            }
        }

        /// <summary>
        /// Gets/sets the selected GPIB interface
        /// </summary>
        public string SelectedGpibInterface
        {
            get
            {
                return mSelectedGpibInterface;
            }
            set
            {
                if (mSelectedGpibInterface != value)
                {
                    mSelectedGpibInterface = value;
                    OnPropertyChanged("SelectedGpibInterface");
                }
            }
        }

        /// <summary>
        /// Gets/sets the number of the selected primary address.
        /// </summary>
        public SelectableViewModel<string> SelectedPrimaryAddress
        {
            get
            {
                return mSelectedPrimaryAddress;
            }
            set
            {
                if (mSelectedPrimaryAddress != value)
                {
                    mSelectedPrimaryAddress = value;
                    OnPropertyChanged("SelectedPrimaryAddress");
                }
            }
        }

        /// <summary>
        /// Gets the available VISA interfaces.
        /// </summary>
        public ObservableCollection<string> AvailableInterfaces
        {
            get
            {
                return mAvailableInterfaces;
            }
        }

        /// <summary>
        /// Gets the available primary addresses.
        /// </summary>
        public ObservableCollection<SelectableViewModel<string>> AvailablePrimaryAddresses
        {
            get
            {
                return mAvailablePrimaryAddresses;
            }
        }

        private GpibVixInterfaceMetadata GpibModel
        {
            get
            {
                return Model as GpibVixInterfaceMetadata;
            }
        }

        #endregion Properties

        #region Class Methods

        /// <summary>
        /// Gets whether the mlx file is inside GPIB folder (true) or PXI Backplane folder (false).
        /// </summary>
        /// <returns>True if GPIB, otherwise false.</returns>
        public override bool IsEditMode()
        {
            return DeviceName != "GPIB-VXI interface";
        }

        /// <summary>
        /// Loads the raw model for the <see cref="GpibVxiInterfaceEditViewModel"/>.
        /// </summary>
        /// <returns>The raw model.</returns>
        protected override InstrumentShared.InstrumentMetadata LoadRawModel()
        {
            return GetModel<GpibVixInterfaceMetadata>();
        }

        /// <summary>
        /// Saves all changes to the metadata.
        /// </summary>
        protected override async Task SaveChanges()
        {
            await base.SaveChanges();
            Model.VisaName = VisaInterfaceId;
            GpibModel.CmdModIntf = SelectedGpibInterface;
            GpibModel.CmdModPrimAddr = SelectedPrimaryAddress != null ? SelectedPrimaryAddress.Value : GpibModel.CmdModPrimAddr;
        }

        /// <summary>
        /// Loads the content for the edit dialog.
        /// </summary>
        protected override async Task LoadContent()
        {
            await base.LoadContent();

            //
            // Available interfaces = All interfaces - interfaces already being used.
            //
            var usedVisaIds = await ApiService.GetAllUsedInterfaceIdsAsync();
            GenerateAvailableInterfaceList("GPIB-VXI", InstrumentConsts.MinVisaIDRange, InstrumentConsts.MaxVisaIDCount, usedVisaIds.VisaIds, VisaInterfaceId)
                .ForEach(x =>
                {
                    AvailableVisaIds.Add(x);
                });

            Enumerable.Range(0, 300)
                .ForEach(x =>
                {
                    AvailableInterfaces.Add(string.Format("{0}{1}", "GPIB", x));
                });

            SelectedGpibInterface = GpibModel.CmdModIntf;

            for (int i = 0; i <= 30; i++)
            {
                AvailablePrimaryAddresses.Add(new SelectableViewModel<string>
                {
                    Value = i.ToString(),
                    DisplayValue = i.ToString()
                });
            }

            SelectedPrimaryAddress = AvailablePrimaryAddresses.FirstOrDefault(x => x.Value == GpibModel.CmdModPrimAddr);

            if (!InViewMode)
            {
                if(IsEditMode())
                    Header = ResourceProvider.GetString("HeaderVxiGpibEdit");
                else
                    Header = ResourceProvider.GetString("HeaderVxiGpibAdd");
            }
        }

        #endregion Class Methods
    }
}
