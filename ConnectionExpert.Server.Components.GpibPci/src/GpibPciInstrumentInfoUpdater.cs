/*
 * Cleans up serial numbers on instruments that belong to the GPIB PCI agent before they are
 * published. Instruments from other agents pass through unchanged.
 */
using System;

using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibPci
{
    internal class GpibPciInstrumentInfoUpdater : IInstrumentDataPackageUpdater
    {
        private readonly IServiceProvider mServiceProvider;

        public GpibPciInstrumentInfoUpdater(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            this.mServiceProvider = serviceProvider;
        }

        public void Update(RawInstrumentModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            if (instrument.AgentName != IoAgentModuleGpibPci.GetAgentId())
            {
                return;
            }

            // The initial Guid is always overwritten by TryParse; only whether the parse succeeds
            // matters.
            Guid serialNumberGuid = Guid.NewGuid();
            // A serial that parses as a GUID or starts with an asterisk is replaced by a fixed
            // placeholder text.
            if (Guid.TryParse(instrument.SerialNumber, out serialNumberGuid)
                    || instrument.SerialNumber.StartsWith("*"))
            {
                instrument.SerialNumber = "<Unknown Serial Number>";
            }
        }
    }
}
