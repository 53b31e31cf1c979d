/*
 * Hides serial numbers that are not real for instruments of the remote ASRL agent by replacing
 * them with a fixed placeholder. Instruments of other agents are left unchanged.
 */
using System;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;
namespace ConnectionExpert.Server.Components.RemoteAsrl
{
  internal class RemoteAsrlInstrumentInfoUpdater : IInstrumentDataPackageUpdater
  {
    private readonly IServiceProvider mServiceProvider = null;

    public RemoteAsrlInstrumentInfoUpdater(IServiceProvider serviceProvider)
    {
      if(serviceProvider == null) { throw new ArgumentNullException("serviceProvider"); }
      mServiceProvider = serviceProvider;
    }

    public void Update(RawInstrumentModel instrument)
    {
      if (instrument == null) { throw new ArgumentNullException("instrument"); }

      // Only instruments owned by the remote ASRL agent are touched.
      if(instrument.AgentName != IoAgentModuleAsrlRemote.GetAgentId())
      {
        return;
      }

      Guid guid;
      // The serial is replaced when it parses as a GUID or starts with "*". A null serial, or any
      // other text, returns here unchanged.
      if (!Guid.TryParse(instrument.SerialNumber, out guid)
          && (instrument.SerialNumber == null || !instrument.SerialNumber.StartsWith("*")))
      {
        return;
      }

      instrument.SerialNumber = "<Unknown Serial Number>";
    }
  }
}
