/*
 * In-memory store of raw address models keyed by persistent id, combined with a relay that turns
 * server instrument-change notifications into Prism events. The constructor subscribes the
 * communication client to two topics. Initialize seeds the dictionary, and the read and clear
 * methods take a monitor on that dictionary. Incoming change messages do not alter the dictionary
 * here. They are split by their action string and published as added, updated, deleted or
 * status-changed events for subscribers to apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class DefaultAddressRepository : IAddressRepository
    {
        private static readonly object Lock = new object();
     
        /// <summary>
        /// Keys are PersistentId values and the first model seen for an id is kept. The public
        /// methods lock on this dictionary instance itself.
        /// </summary>
        private IDictionary<string, RawAddressModel> mAddresses = new Dictionary<string, RawAddressModel>();
        private ICommunicationClient mClient;
        private Microsoft.Practices.Prism.PubSubEvents.IEventAggregator mEventAggregator;

        public DefaultAddressRepository(ICommunicationClient client, Microsoft.Practices.Prism.PubSubEvents.IEventAggregator aggregator)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            if (aggregator == null)
                throw new ArgumentNullException(nameof(aggregator));

            // Both dependencies must be set before the subscriptions below, because the handlers
            // use them.
            mClient = client;
            mEventAggregator = aggregator;
            InitializeAddressChangedHandler();
            InitializeFavoriteChangedHandler();
        }

        public void Initialize(IEnumerable<RawAddressModel> addresses)
        {
            if (addresses != null)
            {
                // The whole batch is added under a single lock. A null sequence is ignored.
                System.Threading.Monitor.Enter(mAddresses);
                addresses.ForEach(address => AddAddress(address));
                System.Threading.Monitor.Exit(mAddresses);
            }
        }

        public IEnumerable<RawAddressModel> GetAddresses()
        {
            Enumerable.Empty<RawAddressModel>();
            System.Threading.Monitor.Enter(mAddresses);
            // A list copy is returned so callers can enumerate it after the lock is released.
            var result = mAddresses.Values.ToList();
            System.Threading.Monitor.Exit(mAddresses);
            return result;
        }

        public bool TryGetAddress(string persistentId, out RawAddressModel address)
        {
            System.Threading.Monitor.Enter(mAddresses);
            var result = mAddresses.TryGetValue(persistentId, out address);
            System.Threading.Monitor.Exit(mAddresses);
            return result;
        }

        public void Clear()
        {
            System.Threading.Monitor.Enter(mAddresses);
            mAddresses.Clear();
            System.Threading.Monitor.Exit(mAddresses);
        }

        private void AddAddress(RawAddressModel address)
        {
            // Null models, null or empty ids and duplicate ids are skipped silently. For example,
            // of two models with id "A" only the first is kept. Callers hold the lock.
            if (address != null)
            {
                if ((!string.IsNullOrEmpty(address.PersistentId)) && (!mAddresses.ContainsKey(address.PersistentId)))
                    mAddresses.Add(address.PersistentId, address);
            }
        }

        private void OnAddressChanged(string topic, IResponseBody body)
        {
            if (topic == "AceApi_InstrumentChanges")
            {
                var deviceChanges = body.GetPropertyValue<IMetaList>("DeviceChanges");

                if (deviceChanges != null)
                {
                    // Only the DeviceChanges list is used. Each model's Action value sorts it into
                    // one of four groups, and any other value is dropped.
                    var changedList = ObjectExtensions.ConvertTo<IEnumerable<RawAddressModel>>(deviceChanges);

                    // These Where sequences are lazy, so each Count() and each subscriber
                    // enumeration filters changedList again.
                    var addedList = changedList.Where(a => a.Action == "New");

                    var updatedList = changedList.Where(a => a.Action == "Updated");

                    var deletedList = changedList.Where(a => a.Action == "Deleted");

                    var removedList = changedList.Where(a => a.Action == "Removed");

                    //Publish added request
                    if (addedList != null && addedList.Count() > 0)
                        mEventAggregator.GetEvent<AddressesAddedEvent>().Publish(addedList);

                    if (updatedList != null && updatedList.Count() > 0)
                        mEventAggregator.GetEvent<AddressesUpdatedEvent>().Publish(updatedList);

                    if (deletedList != null && deletedList.Count() > 0)
                        mEventAggregator.GetEvent<AddressesDeletedEvent>().Publish(deletedList);

                    if (removedList != null && removedList.Count() > 0)
                    {
                        // Removed sticky addresses are reported as a status change rather than a
                        // deletion. The Select sets DisplayState to "Failed" whenever the sequence
                        // is enumerated, which happens first in the Count() check.
                        var rtn = removedList.Where(x => x.IsSticky()).Select(x => { x.DisplayState = "Failed"; return x; });
                        if (rtn != null && rtn.Count() > 0)
                            mEventAggregator.GetEvent<AddressesStatusChangedEvent>().Publish(rtn);

                        // Non-sticky removed addresses go out on the same deletion event as the
                        // "Deleted" group.
                        var removed = removedList.Where(x => !x.IsSticky());
                        if (removed != null && removed.Count() > 0)
                            mEventAggregator.GetEvent<AddressesDeletedEvent>().Publish(removed);
                    }
                }
                else
                {
                    deviceChanges = body.GetPropertyValue<IMetaList>("InterfaceChanges");
                }
            }
        }

        private void InitializeAddressChangedHandler()
        {
            mClient.Subscribe("AceApi_InstrumentChanges", OnAddressChanged);
        }

        private void InitializeFavoriteChangedHandler()
        {
            mClient.Subscribe("Ace-FavoritesUpdated", OnFavoriteChanged);
        }

        private void OnFavoriteChanged(string topic, IResponseBody body)
        {
            if (topic == "Ace-FavoritesUpdated")
            {
            }
        }
    }
}
