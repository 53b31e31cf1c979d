namespace ConnectionExpert.Server.Components.GPIB
{
    using System;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Class is in charge of updating the serial number of GPIB-USB instruments.
    /// </summary>
    internal class GpibUsbInstrumentInfoUpdater : IInstrumentDataPackageUpdater
    {
        /// <summary>
        /// Instance of the service provider.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="GpibUsbInstrumentInfoUpdater" /> class.
        /// The constructor sets the mServiceProvider field to the value passed in.
        /// </summary>
        /// <param name="serviceProvider">Instance of the service provider</param>
        public GpibUsbInstrumentInfoUpdater(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            mServiceProvider = serviceProvider;
        }

        /// <summary>
        /// Method is in charge of updating the serial number if necessary for conex discovery packages being sent to the user.
        /// </summary>
        /// <param name="instrument">Raw instrument found via a discovery process</param>
        /// <exception cref="ArgumentNullException">Thrown if instrument is null</exception>
        public void Update(RawInstrumentModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            if (instrument.AgentName != IoAgentModuleGpibUsb.GetAgentId())
            {
                return;
            }

            Guid serial = Guid.NewGuid();

            // All we're doing here is changing the non-uniquified serial numbers to a
            // not-exceedingly-unique one here, but in the future we could add a note to
            // connect from another machine...which I don't find particularly helpful.
            //  SWE-40225 Calls RTS non-compliant when there is an asterisk in the serial number
            if (Guid.TryParse(instrument.SerialNumber, out serial) || instrument.SerialNumber.StartsWith("*"))
            {
                instrument.SerialNumber = "<Unknown Serial Number>";
            }
        }
    }
}
