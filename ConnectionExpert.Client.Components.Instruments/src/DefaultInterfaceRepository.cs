/*
 * Keeps raw interface models keyed by persistent id and forwards server interface-change
 * notifications as a Prism event. Initialize seeds the dictionary through AddInterface, and
 * lookups, removals and adds each take a monitor on the dictionary. The handler registered in the
 * constructor does not update the dictionary. It converts the message's InterfaceChanges list into
 * models and publishes them as one InterfacesChangedEvent.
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
    public class DefaultInterfaceRepository : IInterfaceRepository
    {
        private ICommunicationClient mClient;
        private Microsoft.Practices.Prism.PubSubEvents.IEventAggregator mEventAggregator;
        private IDictionary<string, RawInterfaceModel> mInterfaceDic = new Dictionary<string, RawInterfaceModel>();

        public DefaultInterfaceRepository(ICommunicationClient client, Microsoft.Practices.Prism.PubSubEvents.IEventAggregator eventAggregator)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            if (eventAggregator == null)
                throw new ArgumentNullException(nameof(eventAggregator));

            mClient = client;
            mEventAggregator = eventAggregator;

            InitializeInterfaceChangedHandler();
        }

        public void Initialize(IEnumerable<RawInterfaceModel> interfaces)
        {
            // Each item takes the lock separately. Null models, empty ids and duplicate ids are
            // skipped.
            interfaces.ForEach(intfc => AddInterface(intfc));
        }

        public IEnumerable<RawInterfaceModel> GetInterfaces()
        {
            IEnumerable<RawInterfaceModel> result = Enumerable.Empty<RawInterfaceModel>();
            System.Threading.Monitor.Enter(mInterfaceDic);
            // A list copy is returned so callers can enumerate it without holding the lock.
            result = mInterfaceDic.Values.ToList();
            System.Threading.Monitor.Exit(mInterfaceDic);
            return result;
        }

        public bool TryGetInterface(string persistentId, out RawInterfaceModel intfc)
        {
            System.Threading.Monitor.Enter(mInterfaceDic);
            var result = mInterfaceDic.TryGetValue(persistentId, out intfc);
            System.Threading.Monitor.Exit(mInterfaceDic);
            return result;
        }

        public bool RemoveInterface(string persistentId)
        {
            System.Threading.Monitor.Enter(mInterfaceDic);
            // The result is false when no entry exists for the id.
            var result = mInterfaceDic.Remove(persistentId);
            System.Threading.Monitor.Exit(mInterfaceDic);
            return result;
        }

        private void AddInterface(RawInterfaceModel intfc)
        {

            if (intfc != null)
            {
                // A missing id would leave no usable key, so such models are never stored.
                if (!string.IsNullOrEmpty(intfc.PersistentId))
                {
                    System.Threading.Monitor.Enter(mInterfaceDic);
                    if (!mInterfaceDic.ContainsKey(intfc.PersistentId))
                    {
                        mInterfaceDic.Add(intfc.PersistentId, intfc);
                    }
                    System.Threading.Monitor.Exit(mInterfaceDic);
                }
            }
        }

        private void InitializeInterfaceChangedHandler()
        {
            mClient.Subscribe("InterfaceChanges", OnInterfaceChanged);
        }

        private void OnInterfaceChanged(string topic, IResponseBody body)
        {
            if (topic == "InterfaceChanges")
            {
                var intfcChanges = new List<RawInterfaceModel>();
                var changedList = ObjectExtensions.ConvertTo<IEnumerable<RawInterfaceModel>>(body.GetPropertyValue<MetaList>("InterfaceChanges"));
                // The converted models are copied into a new list, so the published payload is a
                // concrete List.
                intfcChanges.AddRange(changedList);
                mEventAggregator.GetEvent<InterfacesChangedEvent>().Publish(intfcChanges);
            }
        }
    }
}
