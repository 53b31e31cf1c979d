using System;
using System.Threading.Tasks;

using ConnectionExpert.Client.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Provides the user interface model to support editing an PXI interface.
    /// </summary>
    public class PxiEditViewModel : InstrumentShared.InstrumentEditViewModel
    {
        #region Constants

        private const string DefaultPxiInterfaceId = "PXI0";

        #endregion

        #region Class Data Members

        private bool mAutoDiscover = true;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PxiEditViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service container for the application.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="serviceProvider" /> is null.</exception>
        public PxiEditViewModel(IServiceProvider serviceProvider)
             : base(serviceProvider)
        {
            DeviceName = "PXI Interface";
            AgentName = "IoAgentPxi";
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets/sets whether to auto-discover the PXI instrument(s).
        /// </summary>
        public bool AutoDiscover
        {
            get
            {
                return mAutoDiscover;
            }
            set
            {
                if (mAutoDiscover != value)
                {
                    mAutoDiscover = value;
                    OnPropertyChanged("AutoDiscover");
                }
            }
        }

        private PxiInterfaceMetadata RawPxiInterface
        {
            get
            {
                return Model.As<PxiInterfaceMetadata>();
            }
        }

        #endregion

        #region Class Methods

        /// <summary>
        /// Loads the content for the edit dialog.
        /// </summary>
        protected override async Task LoadContent()
        {
            await base.LoadContent();

            VisaInterfaceId = RawPxiInterface.VisaName;

            AutoDiscover = RawPxiInterface.AutoPollForDevices;

            if (!InViewMode)
            {
                Header = ResourceProvider.GetString("HeaderEditPxiInterface");
            }
        }

        /// <summary>
        /// Loads the raw model for the <see cref="PxiEditViewModel"/>.
        /// </summary>
        /// <returns>The raw model.</returns>
        protected override InstrumentShared.InstrumentMetadata LoadRawModel()
        {
            return new PxiInterfaceMetadata
            {
                VisaName = DefaultPxiInterfaceId,
                AutoPollForDevices = true,
            };
        }

        #endregion Class Methods
    }
}
