// A node of the messaging fabric. Every process has one
// (CommunicationManager.Instance); it owns a LocalHandler (calls, services, subscriptions, directory) and, through
// its ManagerConnection half, the routing tables that carry messages to local handlers and to linked nodes.
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    public abstract class CommunicationManager : ICommunicationContext
    {
        /// <summary>Alias of the node this one links to (its hub).</summary>
        internal const string RemoteNodeAlias = "<remote>";

        /// <summary>Alias for "whichever node registered the service".</summary>
        internal const string ServiceNodeAlias = "<service>";

        private static readonly object InstanceLock = new object();
        private static CommunicationManager instance;
        private static int idCounter;

        private readonly object handlerDictLock = new object();
        private readonly CommunicationUtilities.MessageCounter messageCounter = new CommunicationUtilities.MessageCounter();
        private LocalHandler localHandler;

        internal CommunicationManager(string localNodeId)
        {
            LocalNodeId = localNodeId;
        }

        /// <summary>The process's node, created on first use.</summary>
        public static CommunicationManager Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (instance == null)
                    {
                        instance = Start(new ManagerConnection(NewNodeId()));
                    }

                    return instance;
                }
            }
        }

        public string Version
        {
            get { return typeof(CommunicationManager).Assembly.GetName().Version.ToString(); }
        }

        public string LocalNodeId { get; }

        public string ServiceNode
        {
            get { return ServiceNodeAlias; }
        }

        public string RemoteNode
        {
            get { return RemoteNodeAlias; }
        }

        /// <summary>Id of the linked hub while the link is up, else null.</summary>
        internal string RemoteNodeId { get; set; }

        internal object HandlerDictLock
        {
            get { return handlerDictLock; }
        }

        internal CommunicationUtilities.MessageCounter MessageCounter
        {
            get { return messageCounter; }
        }

        /// <summary>When set, sees every message routed through this node.</summary>
        internal CompletionCallback TraceHook { get; set; }

        internal LocalHandler LocalHandler
        {
            get { return localHandler; }
        }

        /// <summary>A further node in this process with the given id.</summary>
        public static CommunicationManager CreateWithFixedId(string id)
        {
            return Start(new ManagerConnection(id));
        }

        /// <summary>Closes the process's node and its link; the next Instance is a new node.</summary>
        public static void Close()
        {
            CommunicationManager closing;
            lock (InstanceLock)
            {
                closing = instance;
                instance = null;
            }

            RemoteConnection.Close();
            closing?.Shutdown();
        }

        /// <summary>Closes this node: its services, subscriptions and routes.</summary>
        internal void Shutdown()
        {
            localHandler?.Dispose();
        }

        public void Call(string node, string serviceName, string operationId, ArgMap argmap, CallSuccessCallback successCallback, CallErrorCallback errorCallback)
        {
            Call(node, serviceName, operationId, argmap, successCallback, errorCallback, 0L);
        }

        public void Call(string node, string serviceName, string operationId, ArgMap argmap, CallSuccessCallback successCallback, CallErrorCallback errorCallback, long timeoutMilliseconds)
        {
            localHandler.SendCall(node, serviceName, operationId, argmap, successCallback, errorCallback, timeoutMilliseconds);
        }

        /// <summary>Calls a service and waits for its answer; an error answer or a timeout throws.</summary>
        public ArgMap CallWait(string node, string serviceName, string operationId, ArgMap argmap)
        {
            return CallWait(node, serviceName, operationId, argmap, 0L);
        }

        public ArgMap CallWait(string node, string serviceName, string operationId, ArgMap argmap, long timeoutMilliseconds)
        {
            return localHandler.CallAndWait(node, serviceName, operationId, argmap, timeoutMilliseconds);
        }

        public void AddSubscriber(string topic, SubscriberCallback callback)
        {
            localHandler.Subscribe(topic, callback);
        }

        public void RemoveSubscriber(string topic, SubscriberCallback callback)
        {
            localHandler.Unsubscribe(topic, callback);
        }

        public void Publish(string topic, ArgMap argmap)
        {
            localHandler.Publish(topic, argmap);
        }

        public void AddService(string serviceName, ServiceNoWaitCallback callback, ArgMap registration = null)
        {
            localHandler.AddService(serviceName, callback, registration);
        }

        public void AddService(string serviceName, ServiceCalledCallback callback, ArgMap registration = null)
        {
            localHandler.AddService(serviceName, callback, registration);
        }

        public void RemoveService(string serviceName, ServiceNoWaitCallback callback)
        {
            localHandler.RemoveService(serviceName, callback);
        }

        public void RemoveService(string serviceName, ServiceCalledCallback callback)
        {
            localHandler.RemoveService(serviceName, callback);
        }

        DirectoryAgent ICommunicationContext.GetDirectoryAgent()
        {
            return localHandler.ServiceRegistry;
        }

        /// <summary>Refuses blocking calls on a thread that delivers incoming messages, which would wait for itself.</summary>
        internal void CheckBlockingCallAllowed()
        {
            if (ManagerConnection.DeliveryThread)
            {
                throw new InvalidOperationException("Blocking call not allowed on a message delivery thread");
            }
        }

        internal abstract void AddNodeConnectHandler(DestinationChangedCallback callback);

        internal abstract void AddNodeDisconnectHandler(string nodeId, DestinationChangedCallback callback);

        internal abstract void RemoveNodeDisconnectHandler(string nodeId, DestinationChangedCallback callback);

        /// <summary>Sends a message on to the node that registered its service.</summary>
        internal abstract void ForwardMessage(RawMessage message, string hostId);

        internal abstract ArgMap GetTables();

        private static CommunicationManager Start(CommunicationManager manager)
        {
            manager.localHandler = new LocalHandler(manager);
            manager.localHandler.StartServices();
            return manager;
        }

        private static string NewNodeId()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}", CommunicationUtilities.GetHostName(), System.Diagnostics.Process.GetCurrentProcess().Id, Interlocked.Increment(ref idCounter));
        }
    }
}
