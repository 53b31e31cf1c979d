/*
 * Relays remote device search status from the communication client to the Prism event aggregator.
 * BeginSearchRemoteInterfaces subscribes to the AceRemoteDeviceSearchStatus topic and
 * EndSearchRemoteInterfaces unsubscribes from it. While the subscription is active, each message
 * body is copied into a new RemoteInterfaceModel and published as a
 * ServiceFindRemoteInterfacesStatusEvent.
 */
using System;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Microsoft.Practices.Prism.PubSubEvents;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class DefaultRemoteInterfaceFinderSubscriber : IRemoteInterfaceFinderSubscriber
    {
        private readonly ICommunicationClient mClient;

        private readonly IEventAggregator mEventAggregator;

        public DefaultRemoteInterfaceFinderSubscriber(ICommunicationClient client, IEventAggregator eventAggregator)
        {
            if (client == null)
                throw new ArgumentNullException("client");

            if (eventAggregator == null)
                throw new ArgumentNullException("eventAggregator");

            this.mClient = client;
            this.mEventAggregator = eventAggregator;
        }

        public void BeginSearchRemoteInterfaces()
        {
            // Callbacks for this topic arrive in RemoteDeviceStatusChanged until
            // EndSearchRemoteInterfaces is called.
            this.mClient.Subscribe("AceRemoteDeviceSearchStatus", new SubscribeResponseDelegate(RemoteDeviceStatusChanged));
        }

        public void EndSearchRemoteInterfaces()
        {
            this.mClient.Unsubscribe("AceRemoteDeviceSearchStatus", new SubscribeResponseDelegate(RemoteDeviceStatusChanged));
        }

        /// <summary>
        /// Reads four string properties from the body (status message, host name, IP address and
        /// SICL name) and publishes one model for each message.
        /// </summary>
        private void RemoteDeviceStatusChanged(string topic, IResponseBody body)
        {
            var remoteModel = new RemoteInterfaceModel();
            remoteModel.StatusMessage = body.GetPropertyValue<string>("RemoteStatusMessage");
            remoteModel.Hostname = body.GetPropertyValue<string>("RemoteHostname");
            remoteModel.IpAddress = body.GetPropertyValue<string>("RemoteIpAddress");
            remoteModel.RemoteName = body.GetPropertyValue<string>("RemoteSiclName");

            var changedEvent = this.mEventAggregator.GetEvent<ServiceFindRemoteInterfacesStatusEvent>();
            // If there is no event instance, there is nothing to publish and the message is
            // dropped.
            if (changedEvent == null)
                return;

            changedEvent.Publish(remoteModel);
        }
    }
}
