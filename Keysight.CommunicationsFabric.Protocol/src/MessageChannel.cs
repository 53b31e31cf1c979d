// One direction of what a MessageHandler tells its peer (hosts or topics). Locally it
// follows the manager's snapshots and sends "add…"/"rm…" lists in the connect message for every key routed here by
// anyone but this handler; for the peer's lists it adds and removes routes that lead back to this handler.
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.CommunicationsFabric.Protocol;

internal class MessageChannel
{
    private readonly string name;
    private readonly bool isHostChannel;
    private readonly CompletionCallback deliver;
    private readonly ManagerConnection connection;
    private readonly object channelLock = new object();
    private readonly HashSet<string> current = new HashSet<string>();
    private readonly HashSet<string> sent = new HashSet<string>();
    private readonly HashSet<string> remoteKeys = new HashSet<string>();

    internal MessageChannel(string name, bool isHostChannel, CompletionCallback deliver, ManagerConnection connection)
    {
        this.name = name;
        this.isHostChannel = isHostChannel;
        this.deliver = deliver;
        this.connection = connection;
    }

    internal delegate void ChannelHandler();

    internal event ChannelHandler ChangedHandler;

    private string AddKey
    {
        get { return isHostChannel ? "addHosts" : "addTopics"; }
    }

    private string RemoveKey
    {
        get { return isHostChannel ? "rmHosts" : "rmTopics"; }
    }

    /// <summary>Takes the manager's routed keys; keys routed only through this handler are not sent back to its peer.</summary>
    internal void TakeSnapshot(IDictionary<string, string[]> routeNamesByKey)
    {
        bool changed;
        lock (channelLock)
        {
            var keys = routeNamesByKey.Where(entry => Announced(entry.Key) && entry.Value.Any(routeName => routeName != name)).Select(entry => entry.Key);
            var fresh = new HashSet<string>(keys);
            changed = !fresh.SetEquals(current);
            current.Clear();
            current.UnionWith(fresh);
        }

        if (changed)
        {
            ChangedHandler?.Invoke();
        }
    }

    /// <summary>After a (re)connect, the next connect message carries every key again.</summary>
    internal void Resync()
    {
        lock (channelLock)
        {
            sent.Clear();
        }
    }

    /// <summary>Puts the keys added and removed since the last connect message into it; false when none changed.</summary>
    internal bool AppendChanges(ArgMap connectArgs)
    {
        lock (channelLock)
        {
            var added = new ArgList(current.Where(key => !sent.Contains(key)).ToList());
            var removed = new ArgList(sent.Where(key => !current.Contains(key)).ToList());
            if (added.Count == 0 && removed.Count == 0)
            {
                return false;
            }

            connectArgs[AddKey] = added;
            connectArgs[RemoveKey] = removed;
            sent.Clear();
            sent.UnionWith(current);
            return true;
        }
    }

    /// <summary>The peer takes these keys (hosts it serves or topics it wants): route them to this handler.</summary>
    internal void ApplyRemoteChanges(ArgList added, ArgList removed)
    {
        foreach (string key in removed ?? new ArgList())
        {
            bool known;
            lock (channelLock)
            {
                known = remoteKeys.Remove(key);
            }

            if (known)
            {
                RemoveRoute(key);
            }
        }

        foreach (string key in added ?? new ArgList())
        {
            if (!Announced(key))
            {
                continue;
            }

            lock (channelLock)
            {
                remoteKeys.Add(key);
            }

            AddRoute(key);
        }
    }

    /// <summary>Drops the peer's routes on a disconnect.</summary>
    internal void Reset()
    {
        CloseRoutes();
        Resync();
    }

    internal void CloseRoutes()
    {
        List<string> keys;
        lock (channelLock)
        {
            keys = remoteKeys.ToList();
            remoteKeys.Clear();
        }

        foreach (string key in keys)
        {
            RemoveRoute(key);
        }
    }

    /// <summary>Empty names and aliases such as "&lt;remote&gt;" mean something else on every node, so they are never exchanged.</summary>
    private bool Announced(string key)
    {
        return !string.IsNullOrEmpty(key) && (!isHostChannel || !key.StartsWith("<", StringComparison.Ordinal));
    }

    private void AddRoute(string key)
    {
        if (isHostChannel)
        {
            connection.AddRoute(key, name, deliver);
        }
        else
        {
            connection.AddTopicRoute(key, name, deliver);
        }
    }

    private void RemoveRoute(string key)
    {
        if (isHostChannel)
        {
            connection.RemoveRoute(key, name, deliver);
        }
        else
        {
            connection.RemoveTopicRoute(key, name, deliver);
        }
    }
}
