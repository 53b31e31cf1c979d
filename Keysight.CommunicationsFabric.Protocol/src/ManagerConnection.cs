// The routing half of a fabric node, used by LocalHandler, MessageHandler, MessageChannel and the managers. It keeps
// three tables of named routes: hosts (a node id -> who delivers calls for it), topics (a full path such as "/p/x" ->
// who wants those publishes) and local /m/ services. A call for a node without a route goes to the linked hub
// ("<remote>"). Message channels of linked peers are told the hosts and topics routed here, so each peer learns what
// to send this way.
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.CommunicationsFabric.Protocol;

/// <summary>
/// Each route change updates a table under routeLock, then rebuilds host and topic snapshots and
/// pushes them to every registered delegate pair. The first route added for a host fires the
/// connect handlers, and the last one removed fires the matching disconnect handlers. RouteMessage
/// picks targets by message type while holding the lock, then calls them after releasing it. Every
/// callback (routes, snapshots, connect and disconnect handlers) runs outside routeLock, so a
/// callback can change routes itself.
/// </summary>
internal sealed class ManagerConnection : CommunicationManager
{
    /// <summary>
    /// Each thread has its own copy, and it starts false on every new thread until a caller sets it
    /// through DeliveryThread.
    /// </summary>
    [ThreadStatic]
    private static bool deliveryThread;

    private readonly Logger logger;
    /// <summary>
    /// Guards the three route tables, advertisedHosts, snapshotSources, disconnectHandlers and
    /// changes to connectHandlers.
    /// </summary>
    private readonly object routeLock = new object();
    /// <summary>
    /// Order in each list matters: HostRoutesFor with AddFirst delivers only to routes[0], so the
    /// oldest route still present wins. Re-adding an existing name and callback moves that route to
    /// the end.
    /// </summary>
    private readonly Dictionary<string, List<Route>> hostRoutes = new Dictionary<string, List<Route>>();
    private readonly Dictionary<string, List<Route>> topicRoutes = new Dictionary<string, List<Route>>();
    private readonly Dictionary<string, List<Route>> localServices = new Dictionary<string, List<Route>>();
    /// <summary>
    /// Only appears in snapshots (under the name "local:") and in GetTables. Routing never reads
    /// it.
    /// </summary>
    private readonly HashSet<string> advertisedHosts = new HashSet<string>();
    /// <summary>
    /// The Key delegate receives the host snapshot and the Value delegate receives the topic
    /// snapshot.
    /// </summary>
    private readonly List<KeyValuePair<TopicSnapshot, TopicSnapshot>> snapshotSources = new List<KeyValuePair<TopicSnapshot, TopicSnapshot>>();
    /// <summary>
    /// A null node id matches every host key when RemoveFrom collects handlers.
    /// </summary>
    private readonly List<KeyValuePair<string, DestinationChangedCallback>> disconnectHandlers = new List<KeyValuePair<string, DestinationChangedCallback>>();
    private DestinationChangedCallback connectHandlers;

    internal ManagerConnection(string localNodeId)
        : base(localNodeId)
    {
        logger = LogManager.GetLogger("ManagerConnection-" + localNodeId);
    }

    /// <summary>True on a thread that reads a transport and delivers what arrives.</summary>
    internal static bool DeliveryThread
    {
        get { return deliveryThread; }
        set { deliveryThread = value; }
    }

    #region Routes

    /// <summary>Delivers calls for <paramref name="host"/> (a node id or "&lt;remote&gt;") to the callback.</summary>
    internal void AddRoute(string host, string name, CompletionCallback callback)
    {
        AddTo(hostRoutes, host, name, callback, true);
    }

    internal void RemoveRoute(string host, string name, CompletionCallback callback)
    {
        RemoveFrom(hostRoutes, host, name, callback, true);
    }

    /// <summary>Delivers calls for the local node <paramref name="host"/> to the callback.</summary>
    internal void MessageFromHostWithDests(string path, string host, CompletionCallback callback)
    {
        // Stored under the name "local:" + path. Removal matches both name and callback, so
        // UnsubscribeHostWithDests must pass the same path and callback.
        AddTo(hostRoutes, host, "local:" + path, callback, true);
    }

    internal void UnsubscribeHostWithDests(string path, string host, CompletionCallback callback)
    {
        RemoveFrom(hostRoutes, host, "local:" + path, callback, true);
    }

    /// <summary>Announces to linked peers that calls for <paramref name="host"/> are taken here.</summary>
    internal void SubscribeHost(string host, string path)
    {
        lock (routeLock)
        {
            advertisedHosts.Add(host);
        }

        NotifySnapshots();
    }

    internal void UnsubscribeHost(string host)
    {
        lock (routeLock)
        {
            advertisedHosts.Remove(host);
        }

        NotifySnapshots();
    }

    internal void SubscribeMessagesForHostWithDests(string topic, string host, CompletionCallback callback)
    {
        // The key is the topic and the name is "local:" + host. The callbacks are mirrored in
        // UnsubscribeMessagesForHostWithDests.
        AddTo(topicRoutes, topic, "local:" + host, callback, false);
    }

    internal void UnsubscribeMessagesForHostWithDests(string topic, string host, CompletionCallback callback)
    {
        RemoveFrom(topicRoutes, topic, "local:" + host, callback, false);
    }

    /// <summary>Publishes for <paramref name="topic"/> (a full path) go to the callback.</summary>
    internal void AddTopicRoute(string topic, string name, CompletionCallback callback)
    {
        AddTo(topicRoutes, topic, name, callback, false);
    }

    internal void RemoveTopicRoute(string topic, string name, CompletionCallback callback)
    {
        RemoveFrom(topicRoutes, topic, name, callback, false);
    }

    /// <summary>Manager-to-manager messages for <paramref name="path"/> (e.g. "/m/forceClose") go to the callback.</summary>
    internal void AddLocalService(string path, string name, CompletionCallback callback)
    {
        AddTo(localServices, path, name, callback, false);
    }

    internal void RemoveLocalService(string path, string name, CompletionCallback callback)
    {
        RemoveFrom(localServices, path, name, callback, false);
    }

    internal void AddSnapshotSources(TopicSnapshot hosts, TopicSnapshot topics)
    {
        lock (routeLock)
        {
            snapshotSources.Add(new KeyValuePair<TopicSnapshot, TopicSnapshot>(hosts, topics));
        }

        NotifySnapshots();
    }

    /// <summary>Stops telling the channels behind these delegates about changes, then drops the routes they added.</summary>
    internal void RemoveSnapshotSources(RouteCloseSnapshot hosts, RouteCloseSnapshot topics)
    {
        lock (routeLock)
        {
            // Pairs are matched by delegate Target, meaning the object the delegate is bound to. A
            // pair is dropped when either its host or its topic delegate belongs to the same
            // object as the given closers.
            snapshotSources.RemoveAll(pair => pair.Key.Target == hosts.Target || pair.Value.Target == topics.Target);
        }

        // These run after the pair is gone, so the snapshots triggered by the routes they remove
        // are not sent to that object.
        hosts();
        topics();
    }

    #endregion Routes

    #region Node connect and disconnect

    internal override void AddNodeConnectHandler(DestinationChangedCallback callback)
    {
        lock (routeLock)
        {
            connectHandlers += callback;
        }
    }

    internal override void AddNodeDisconnectHandler(string nodeId, DestinationChangedCallback callback)
    {
        lock (routeLock)
        {
            disconnectHandlers.Add(new KeyValuePair<string, DestinationChangedCallback>(nodeId, callback));
        }
    }

    internal override void RemoveNodeDisconnectHandler(string nodeId, DestinationChangedCallback callback)
    {
        lock (routeLock)
        {
            // Removes every entry with this node id and an equal delegate, so a handler added
            // twice is removed in one call.
            disconnectHandlers.RemoveAll(pair => pair.Key == nodeId && pair.Value == callback);
        }
    }

    #endregion

    #region Message flow

    /// <summary>A message that arrived from a linked peer.</summary>
    internal void DispatchMessage(RawMessage message)
    {
        RouteMessage(message);
    }

    /// <summary>A message made on this node.</summary>
    internal void MessageFromManager(RawMessage message)
    {
        RouteMessage(message);
    }

    internal override void ForwardMessage(RawMessage message, string hostId)
    {
        // Overwrites the destination on the caller's message object before routing it.
        message.DestinationNode = hostId;
        RouteMessage(message);
    }

    private void RouteMessage(RawMessage message)
    {
        TraceHook?.Invoke(message);
        // Targets are copied under the lock and called afterwards. A route removed after the copy
        // may still receive this message.
        var targets = new List<Route>();
        lock (routeLock)
        {
            switch (message.MessageType)
            {
                case MessageType.PublishSubscribe:
                    // Matches only the exact full path key; there is no pattern or prefix matching
                    // here.
                    AddAll(targets, topicRoutes, message.FullPath);
                    break;
                case MessageType.ManagerToManager:
                    if (IsLocal(message.DestinationNode))
                    {
                        // For example, ServiceName "forceClose" looks up "/m/forceClose". Every
                        // local service route gets the message, followed by every topic route for
                        // its full path.
                        AddAll(targets, localServices, "/m/" + message.ServiceName);
                        AddAll(targets, topicRoutes, message.FullPath);
                    }
                    else
                    {
                        // A manager message for another node goes to exactly one host route,
                        // chosen the same way as for any other type.
                        AddFirst(targets, HostRoutesFor(message.DestinationNode));
                    }

                    break;
                default:
                    AddFirst(targets, HostRoutesFor(message.DestinationNode));
                    break;
            }
        }

        // Only Service messages are logged when unroutable. Other types with no target are dropped
        // without a message.
        if (targets.Count == 0 && message.MessageType == MessageType.Service)
        {
            logger.Warn("No route for " + message.FullDestination);
        }

        foreach (Route target in targets)
        {
            // An exception from a callback leaves RouteMessage at once, and the remaining targets
            // are not called.
            target.Callback(message);
        }
    }

    /// <summary>
    /// Called only while routeLock is held, and it may return null. A null, empty or local id looks
    /// up only LocalNodeId and never falls back to the alias. For example, a message for "n7" with
    /// no routes for "n7" goes to the RemoteNodeAlias routes.
    /// </summary>
    private List<Route> HostRoutesFor(string node)
    {
        List<Route> routes;
        if (IsLocal(node))
        {
            hostRoutes.TryGetValue(LocalNodeId, out routes);
            return routes;
        }

        if (hostRoutes.TryGetValue(node, out routes) && routes.Count > 0)
        {
            return routes;
        }

        hostRoutes.TryGetValue(RemoteNodeAlias, out routes);
        return routes;
    }

    private bool IsLocal(string node)
    {
        return string.IsNullOrEmpty(node) || node == LocalNodeId;
    }

    private static void AddFirst(List<Route> targets, List<Route> routes)
    {
        // Delivers to at most one route, even when several are registered for the host.
        if (routes != null && routes.Count > 0)
        {
            targets.Add(routes[0]);
        }
    }

    private static void AddAll(List<Route> targets, Dictionary<string, List<Route>> table, string key)
    {
        List<Route> routes;
        if (table.TryGetValue(key, out routes))
        {
            targets.AddRange(routes);
        }
    }

    #endregion Message flow

    internal override ArgMap GetTables()
    {
        lock (routeLock)
        {
            // Built under the lock, so the four views are consistent with each other. Routes
            // appear by name only.
            return new ArgMap
            {
                { "hosts", Describe(hostRoutes) },
                { "topics", Describe(topicRoutes) },
                { "localServices", Describe(localServices) },
                { "advertisedHosts", new ArgList(advertisedHosts.ToList()) },
            };
        }
    }

    private static ArgMap Describe(Dictionary<string, List<Route>> table)
    {
        var result = new ArgMap();
        foreach (KeyValuePair<string, List<Route>> entry in table)
        {
            result.SetPlain(entry.Key, new ArgList(entry.Value.Select(route => route.Name)));
        }

        return result;
    }

    private void AddTo(Dictionary<string, List<Route>> table, string key, string name, CompletionCallback callback, bool hosts)
    {
        bool first;
        lock (routeLock)
        {
            List<Route> routes;
            if (!table.TryGetValue(key, out routes))
            {
                routes = new List<Route>();
                table[key] = routes;
            }

            // Measured before the duplicate is removed, so re-adding an existing name and callback
            // never counts as first.
            first = routes.Count == 0;
            routes.RemoveAll(route => route.Name == name && route.Callback == callback);
            routes.Add(new Route(name, callback));
        }

        NotifySnapshots();
        if (hosts && first)
        {
            // Both arguments are the host key. This fires only for the host table when its list
            // was empty, for example on the first AddRoute for "n2" but not the second. A handler
            // exception propagates to the caller.
            connectHandlers?.Invoke(key, key);
        }
    }

    private void RemoveFrom(Dictionary<string, List<Route>> table, string key, string name, CompletionCallback callback, bool hosts)
    {
        bool last = false;
        List<DestinationChangedCallback> toTell = new List<DestinationChangedCallback>();
        lock (routeLock)
        {
            List<Route> routes;
            // A key that is missing, or a route that does not match, returns without notifying
            // anyone.
            if (!table.TryGetValue(key, out routes) || routes.RemoveAll(route => route.Name == name && route.Callback == callback) == 0)
            {
                return;
            }

            if (routes.Count == 0)
            {
                // Empty lists are removed, which keeps the Count check in HostRoutesFor and the
                // snapshots free of empty keys.
                table.Remove(key);
                last = hosts;
                // Handlers for this key, plus those registered with a null node id, are copied
                // while locked. Only the host table calls them.
                toTell.AddRange(disconnectHandlers.Where(pair => pair.Key == null || pair.Key == key).Select(pair => pair.Value));
            }
        }

        NotifySnapshots();
        if (last)
        {
            foreach (DestinationChangedCallback handler in toTell)
            {
                try
                {
                    // Each handler runs in its own try block, so one failure is logged and the
                    // rest are still told.
                    handler(key, key);
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception in disconnect handler for " + key, ex);
                }
            }
        }
    }

    /// <summary>Tells every message channel which hosts and topics are routed here, with the route names behind each.</summary>
    private void NotifySnapshots()
    {
        // Returns before building anything when no sources are registered. Each advertised host
        // contributes "local:" ahead of its route names; for example, advertised "n1" with a route
        // named "chanA" yields {"local:", "chanA"}. Local services are never included. The same
        // two dictionaries are passed to every source, outside the lock.
        List<KeyValuePair<TopicSnapshot, TopicSnapshot>> sources;
        var hosts = new Dictionary<string, string[]>();
        var topics = new Dictionary<string, string[]>();
        lock (routeLock)
        {
            if (snapshotSources.Count == 0)
            {
                return;
            }

            sources = new List<KeyValuePair<TopicSnapshot, TopicSnapshot>>(snapshotSources);
            foreach (string host in advertisedHosts)
            {
                hosts[host] = new[] { "local:" };
            }

            foreach (KeyValuePair<string, List<Route>> entry in hostRoutes)
            {
                string[] names = entry.Value.Select(route => route.Name).ToArray();
                hosts[entry.Key] = hosts.ContainsKey(entry.Key) ? hosts[entry.Key].Concat(names).ToArray() : names;
            }

            foreach (KeyValuePair<string, List<Route>> entry in topicRoutes)
            {
                topics[entry.Key] = entry.Value.Select(route => route.Name).ToArray();
            }
        }

        foreach (KeyValuePair<TopicSnapshot, TopicSnapshot> source in sources)
        {
            source.Key(hosts);
            source.Value(topics);
        }
    }

    /// <summary>
    /// Holds one name and callback pair. Add and remove match a route on both its Name and its
    /// Callback (delegate equality), never on the Route object itself.
    /// </summary>
    private sealed class Route
    {
        internal Route(string name, CompletionCallback callback)
        {
            Name = name;
            Callback = callback;
        }

        internal string Name { get; }

        internal CompletionCallback Callback { get; }
    }
}
