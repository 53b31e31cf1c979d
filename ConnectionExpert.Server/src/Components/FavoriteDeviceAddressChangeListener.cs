namespace ConnectionExpert.Server.Components
{
    using System;

    using Connectivity.Common;

    using ConnectionExpert.Framework;

    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Address change of device listener.
    /// </summary>
    public class FavoriteDeviceAddressChangeListener : IModelElementChangeListener
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly IInstrumentRepository mRepository;

        public FavoriteDeviceAddressChangeListener(IServiceProvider serviceProvider, IInstrumentRepository repository)
        {
            mServiceProvider = serviceProvider;
            mRepository = repository;
        }      

        private void DeviceUpdatedRefreshFavorites(ModelDevice beforeUpdate, ModelDevice afterUpdate)
        {
            var service = mServiceProvider.GetService<IInstrumentFavoriteService>();
   
            var value = service.GetInstrumentFavoriteSettingValue(beforeUpdate.InstrumentKey);

            service.SetInstrumentFavoriteSetting(afterUpdate.InstrumentKey, value);

            // Publish the favorites updated notification.
            var publisher = mServiceProvider.GetService<INotificationPublisher>();
            if (publisher != null)
            {
                MetaDictionary metaDictionary = new MetaDictionary();
                metaDictionary.Add("FavoriteID", afterUpdate.InstrumentKey);
                metaDictionary.Add("FavoriteValue", value.ToString());
                publisher.Publish("Ace-FavoritesUpdated", metaDictionary);
            }
        }

        /// <summary>
        /// Attempts to process the specified element change.
        /// </summary>
        /// <param name="element">The element.</param>
        public void TryProcess(ModelElement element)
        {
            if (element == null)
            {
                return;
            }

            ModelDevice device = element.As<ModelDevice>();
            if (device != null)
            {
                ModelElement storedElement = mRepository.FindById(element.PersistentId);
                if (storedElement == null)
                {
                    // NOTE: By the time we get an update notification, the PersistentId of the element
                    // has already been updated by DefaultInstrumentDiscoveryEngine however the actual
                    // model element was (persisted prior to that change) actually persisted with the
                    // prior PersistentId.  Thus, if we don't find the element by its current PersistentId
                    // we then need to try to find the pre-existing so we can update it.
                    storedElement = mRepository.FindEquivalent(element);
                }

                if (storedElement == null)
                {
                    return;
                }

                ModelDevice storedDevice = storedElement.Clone() as ModelDevice;
                if (storedDevice != null)
                {
                    DeviceUpdatedRefreshFavorites(storedDevice, device);
                }
            }
        }
    }
}
