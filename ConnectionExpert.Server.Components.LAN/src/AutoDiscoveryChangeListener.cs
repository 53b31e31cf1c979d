/*
 * Deletes auto-discovered TCP/IP devices when auto-discovery is switched off on the TCPIP0
 * interface. It compares the changed element with the copy still held in the repository. When the
 * incoming element has the flag off and the stored copy still has it on, it sends a delete work
 * item to the discovery engine. One item goes out for each TCP/IP device that is not statically
 * defined.
 */
using System;
using System.Linq;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Connectivity.Visa;


namespace ConnectionExpert.Server.Components.LAN
{
    public class AutoDiscoveryChangeListener : IModelElementChangeListener
    {
        private readonly IInstrumentDiscoveryEngine mEngine;
        private readonly IInstrumentRepository mInstrumentRepository;

        private const string INTF_TCPIP0 = "TCPIP0";

        public AutoDiscoveryChangeListener(IInstrumentDiscoveryEngine eng, IInstrumentRepository repository)
        {
            mEngine = eng;
            mInstrumentRepository = repository;
        }

        public void TryProcess(ModelElement element)
        {
             
            // The name match ignores case, so "tcpip0" also qualifies.
            if (element != null && element is ModelInterfaceTcpip && (element as ModelInterfaceTcpip).VisaInterfaceId.Equals(INTF_TCPIP0, StringComparison.InvariantCultureIgnoreCase) && !(element as ModelInterfaceTcpip).AutoDiscoverDevices)
            {
                var intf =mInstrumentRepository.FindByVisaName(INTF_TCPIP0);
                // The stored interface still shows the earlier state, so deletion happens only
                // when the flag goes from on to off.
                if(intf != null && intf is ModelInterfaceTcpip && (intf as ModelInterfaceTcpip).AutoDiscoverDevices)
                {
                    // The matching devices are copied into a list before any Update call is made.
                    foreach(ModelDeviceTcpip device in 
                        mInstrumentRepository.GetDevices().Where(d => d is ModelDeviceTcpip && !d.StaticallyDefined).Select(d => d as ModelDeviceTcpip).ToList())
                    {
                        // The deleted flag is set on a clone, and the clone is what goes to the
                        // engine.
                        var clone = device.Clone();
                        clone.Deleted = true;
                        mEngine.Update(new WorkItem(clone, WorkItemIntent.Delete));
                    }
                }
            }
        }
    }
}
