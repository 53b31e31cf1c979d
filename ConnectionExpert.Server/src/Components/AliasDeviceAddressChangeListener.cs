/*
 * Watches model element changes for devices whose VISA name has changed, and moves their aliases
 * over to the new name. TryProcess looks up the stored version of the incoming device, clones it
 * as the "before" state and passes both versions to DeviceUpdatedRefreshAliases. That method
 * updates the alias repository and writes each alias now bound to the new VISA name to the primary
 * data store. It then publishes the full alias table as separate VISA and SICL maps. The alias
 * repository and data store are resolved from the container once, in the constructor.
 */
using System;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides listener for handling alias updates once devices' visa address change.
    /// </summary>
    public class AliasDeviceAddressChangeListener : IModelElementChangeListener
    {
        readonly IServiceProvider mContainer;
        readonly IInstrumentRepository mRepository;
        readonly IAliasRepository mAliasRepository;
        readonly IConfigureDataStore mDataStore;

        /// <summary>
        /// Initializes a Updater that will process <see cref="ModelElement"/>s and update recalculated values.
        /// </summary>
        /// <param name="container">Provides services to the listener.</param>
        /// <param name="repository">The instrument repository used to find the stored device.</param>
        public AliasDeviceAddressChangeListener(IServiceProvider container, IInstrumentRepository repository)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            mContainer = container;
            mRepository = repository;
            mAliasRepository = container.GetService<IAliasRepository>();
            mDataStore = container.GetPrimaryDataStore();
        }

        private void DeviceUpdatedRefreshAliases(ModelDevice beforeUpdate, ModelDevice afterUpdate)
        {
            // The comparison ignores case, so "gpib0::5::INSTR" and "GPIB0::5::INSTR" count as the
            // same name and nothing is written or published.
            if (StringComparer.OrdinalIgnoreCase.Compare(beforeUpdate.VisaName, afterUpdate.VisaName) == 0)
            {
                return;
            }

            // The data store and subscribers are touched only when UpdateVisaAlias returns true.
            if (mAliasRepository.UpdateVisaAlias(beforeUpdate, afterUpdate, null))
            {
                mAliasRepository.GetAliasesByVisaName(afterUpdate.VisaName).ForEach((alias) =>
                {
                    mDataStore.UpdateVisaAliasInDataStore(alias);
                });

                var publisher = mContainer.GetService<INotificationPublisher>();

                // Publishing is optional: with no publisher registered, the repository and data
                // store are still updated.
                if (publisher != null)
                {
                    var aliases = mAliasRepository.GetVisaAliases();
                    MetaDictionary data = new MetaDictionary();
                    MetaDictionary visaAliases = new MetaDictionary();
                    MetaDictionary siclAliases = new MetaDictionary();

                    // Every alias goes into the VISA map, but only aliases with a non-empty SICL
                    // target go into the SICL map, so the SICL map can hold fewer entries.
                    foreach (var alias in aliases)
                    {
                        visaAliases.Add(alias.Name, alias.VisaTarget);

                        if (!String.IsNullOrEmpty(alias.SiclTarget))
                        {
                            siclAliases.Add(alias.Name, alias.SiclTarget);
                        }
                    }

                    data.Add("AliasVisaAliases", visaAliases);
                    data.Add("AliasSiclAliases", siclAliases);

                    publisher.Publish("Ace-AliasUpdated", data);
                }
            }
        }

        /// <summary>
        /// Processes the specified <see cref="ModelElement"/>.
        /// </summary>
        /// <param name="element">The <see cref="ModelElement"/> to process.</param>
        public void TryProcess(ModelElement element)
        {
            if (element == null)
            {
                return;
            }

            var modelDevice = element.As<ModelDevice>();
            if (modelDevice != null)
            {
                // Lookup by persistent id comes first, and FindEquivalent is tried only when that
                // returns null. A device found by neither has no earlier name to compare against,
                // so processing stops.
                var beforeClone = this.mRepository.FindById(modelDevice.PersistentId) ?? this.mRepository.FindEquivalent(modelDevice);
                if (beforeClone == null)
                    return;

                // The stored device is cloned, and the clone rather than the repository object
                // serves as the before state.
                var beforeSaveClone = beforeClone.Clone() as ModelDevice;

                DeviceUpdatedRefreshAliases(beforeSaveClone, modelDevice);
            }
        }

    }
}
