/*
 * Watches model changes to VXI FireWire interfaces and notifies the hardware configuration code
 * when one has changed. TryProcess finds the stored copy of the incoming interface in the
 * repository, first by persistent id and otherwise by equivalence. It clones that copy as the
 * before-state and hands both versions to VXIInterfaceUpdate. That method compares the settings,
 * and a notification is sent when they differ, when the failed flag changes or when the incoming
 * model is dirty. The notification runs on a background task that initializes the
 * IoAgentVxiFirewire configuration DLL, sends it and then uninitializes the DLL.
 */
using System;
using System.Threading.Tasks;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Components;
using Connectivity.Common;


#pragma warning disable 1591

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    internal class VXIInterfaceSiclAddressChangeListener : IModelElementChangeListener
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly IInstrumentRepository mRepository;
        private Connectivity.Common.ILogger mLogger;

        /// <summary>
        /// All three dependencies are required, and a null one throws ArgumentNullException.
        /// </summary>
        public VXIInterfaceSiclAddressChangeListener(IServiceProvider serviceProvider, IInstrumentRepository repository, Connectivity.Common.ILoggerFactory loggerFactory)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException(nameof(serviceProvider));
            }
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            mServiceProvider = serviceProvider;
            mRepository = repository;
            mLogger = loggerFactory.CreateLogger<VXIInterfaceSiclAddressChangeListener>();
        }

        private void VXIInterfaceUpdate(ModelInterfaceVxiFirewire beforeUpdate, ModelInterfaceVxiFirewire afterUpdate)
        {
            // Resolved before the task starts; when no IoAgentVxiFirewire service is registered,
            // the task does nothing.
            var hw = mServiceProvider.GetService<IConfigDll>("IoAgentVxiFirewire");

            bool updateRequired = false;
            // True when the SICL id, logical unit or any configuration setting differs. A change
            // in Failed or a dirty model alone still notifies, but with this flag false.
            updateRequired = beforeUpdate.SiclInterfaceId != afterUpdate.SiclInterfaceId ||
                             beforeUpdate.LogicalUnit != afterUpdate.LogicalUnit ||
                             beforeUpdate.UseAllOfA24A32 != afterUpdate.UseAllOfA24A32 ||
                             beforeUpdate.DeviceCapacity != afterUpdate.DeviceCapacity ||
                             beforeUpdate.VmeBusTimeout != afterUpdate.VmeBusTimeout ||
                             beforeUpdate.VmeBusRequestLevel != afterUpdate.VmeBusRequestLevel ||
                             beforeUpdate.UseAllOfA24A32 != afterUpdate.UseAllOfA24A32 ||
                             beforeUpdate.EnableExternalClock != afterUpdate.EnableExternalClock ||
                             beforeUpdate.ExternalTrigInLevel != afterUpdate.ExternalTrigInLevel ||
                             beforeUpdate.ExternalTrigInLogicFamily != afterUpdate.ExternalTrigInLogicFamily ||
                             beforeUpdate.TriggerOutPolarity != afterUpdate.TriggerOutPolarity ||
                             beforeUpdate.TriggerInPolarity != afterUpdate.TriggerInPolarity ||
                             beforeUpdate.ResourceManagerDelay != afterUpdate.ResourceManagerDelay;

            if (updateRequired || beforeUpdate.Failed != afterUpdate.Failed || afterUpdate.Dirty)
            {
                // The DLL work runs on a background task, so the listener returns without waiting
                // for it. Initialize and uninitialize calls bracket the notification.
                Task.Factory.StartNew(() =>
                {
                    if (hw != null)
                    {
                        hw.InitializeDll();
                        // Reports the new failed state and the cage id pair of the updated
                        // interface.
                        HwConfigVxiFirewire.NotifyInterfaceUpdated(afterUpdate.Failed, afterUpdate.CageIdLo,
                            afterUpdate.CageIdHi, updateRequired);
                        hw.UninitializeDll();
                    }
                });
            }
        }

        #region IModelElementChangeListener Members
        public void TryProcess(ModelElement element)
        {
            // Null elements and elements of other types are ignored.
            if (element == null)
            {
                return;
            }
            var model = element as ModelInterfaceVxiFirewire;
            if (model != null)
            {
                // Lookup by persistent id comes first, then by equivalence. An interface found
                // neither way produces no notification.
                var foundModelElement = mRepository.FindById(model.PersistentId);
                if (foundModelElement == null)
                {
                    foundModelElement = mRepository.FindEquivalent(model);
                }
                if (foundModelElement == null)
                    return;

                // The stored element is cloned so the comparison works on a copy of the
                // before-state rather than on the repository's own object.
                var foundModelInterfaceVIEXPX = foundModelElement.Clone() as ModelInterfaceVxiFirewire;
                if (foundModelInterfaceVIEXPX != null)
                {
                    VXIInterfaceUpdate(foundModelInterfaceVIEXPX, model);
                }


            }
        }
        #endregion
    }
}

#pragma warning restore 1591
