/*
 * Replaces placeholder serial numbers on instruments found by the GpibVxi agent with a fixed
 * unknown-serial text, and leaves instruments from other agents unchanged.
 */
using System;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.GpibVxi
{
    /// <summary>
    /// Replaces placeholder serial numbers of GpibVxi instruments
    /// </summary>
    class GpibVxiInstrumentInfoUpdater : IInstrumentDataPackageUpdater
    {
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// Initializes new instance
        /// </summary>
        /// <param name="serviceProvider">IServiceProvider</param>
        public GpibVxiInstrumentInfoUpdater(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            mServiceProvider = serviceProvider;
        }

        /// <summary>
        /// Performs update of instrument info
        /// </summary>
        /// <param name="instrument">Found instrument</param>
        public void Update(RawInstrumentModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }
            // Only instruments whose agent name equals this agent's id are touched.
            if (instrument.AgentName != IoAgentModuleGpibVxi.GetAgentId())
            {
                return;
            }

            // The parsed GUID is discarded; only whether parsing succeeds matters.
            Guid guid = new Guid();
            // A GUID-shaped serial or one beginning with '*' counts as a placeholder; for example,
            // '*1' is replaced and '12345' is kept.
            if (Guid.TryParse(instrument.SerialNumber, out guid) || instrument.SerialNumber.StartsWith("*"))
            {
                instrument.SerialNumber = "<Unknown Serial Number>";
            }
        }
    }
}
