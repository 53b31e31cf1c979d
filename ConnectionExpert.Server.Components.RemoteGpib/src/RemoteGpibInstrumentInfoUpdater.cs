/*
 * Rewrites the serial number of instruments owned by the remote GPIB agent and leaves instruments
 * from any other agent untouched. A serial number that parses as a GUID or starts with "*" is
 * replaced with a fixed placeholder text.
 */
using System;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.RemoteGpib
{
    internal class RemoteGpibInstrumentInfoUpdater : IInstrumentDataPackageUpdater
    {
        public RemoteGpibInstrumentInfoUpdater(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            mServiceProvider = serviceProvider;
        }

        public void Update(RawInstrumentModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }
            // The agent check comes first, so instruments of other agents keep their serial
            // numbers.
            if (instrument.AgentName != IoAgentModuleGpibRemote.GetAgentId())
            {
                return;
            }

            // Serial numbers of remote instruments are always unknown.
            var result = Guid.NewGuid();
            // Only the parse result matters and the parsed GUID is discarded; for example "*12" is
            // replaced, while "MY1234" is kept.
            if (Guid.TryParse(instrument.SerialNumber, out result) || instrument.SerialNumber.StartsWith("*"))
            { 
                instrument.SerialNumber = "<Unknown Serial Number>";
            }
        }

        private readonly IServiceProvider mServiceProvider;
    }
}
