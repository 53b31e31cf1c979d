/*
 * Serves one communications node: it routes incoming messages to topic subscribers or registered
 * services, and tracks outgoing service calls until a response, a timeout or a host disconnect
 * settles them. StartServices must run first; it binds DispatchMessage to the manager, registers
 * the built-in echo and debug services and starts the 500 ms timer that drives CheckTimeouts.
 * SendCall files each PendingCall under a key from NextCallKey, both by key and by expected reply
 * host. HandleResponse, CheckTimeouts and DestinationDisconnectedLocked each remove it under the
 * shared m_handlerDictLock and then run its callback outside the lock. Dispose undoes the
 * registrations and empties the tables.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

#region LocalHandler

/// <summary>
/// Instances should be disposed so the manager drops the routes, services and disconnect handler
/// that StartServices registered.
/// </summary>
internal class LocalHandler : IDisposable
{
    #region Static Members

    /// <summary>
    /// SendCall falls back to this when the caller passes zero or a negative timeout: 30 * 1000 =
    /// 30000 ms.
    /// </summary>
    internal const int DefaultTimeoutMs = 30 * 1000;

    /// <summary>
    /// Payload key under which EchoService and HandleHostInfo return Dns.GetHostName().
    /// </summary>
    internal const string HostDnsKey = "echoHostDns";

    /// <summary>
    /// Payload key for the entry assembly's manifest module name, added only when
    /// Assembly.GetEntryAssembly() is not null.
    /// </summary>
    internal const string ProgramKey = "echoProg";

    /// <summary>
    /// Service name that marks a message as a reply: SendCall builds reply topics
    /// "/i/&lt;resp&gt;/{key}", and DispatchMessage hands messages for this service to
    /// HandleResponse.
    /// </summary>
    internal const string ResponseServiceName = "<resp>";

    /// <summary>
    /// Static, so one cached echo payload is shared by every instance; EchoService rebuilds it only
    /// when a request asks for a different length.
    /// </summary>
    private static double[] s_echoArray;

    #endregion Static Members

    #region Member Variables

    /// <summary>
    /// Taken from the parent manager, so the manager shares this lock; it guards all four
    /// dictionaries below.
    /// </summary>
    private readonly object m_handlerDictLock;

    private readonly Logger m_log;

    /// <summary>
    /// Captured once so DebugService_MemoryUsage_Initialize can match the "ID Process" counter of
    /// each Process instance against it.
    /// </summary>
    private readonly int m_processId = Process.GetCurrentProcess().Id;

    /// <summary>
    /// Counts every message entering DispatchMessage; the "Counters" debug operation reports it
    /// beside the manager's own counter.
    /// </summary>
    private readonly CommunicationUtilities.MessageCounter m_messageCounter =
        new CommunicationUtilities.MessageCounter();

    /// <summary>
    /// Topic to multicast delegate. A key exists only while at least one delegate remains, and its
    /// first add and last removal drive the manager subscribe and unsubscribe calls.
    /// </summary>
    private readonly Dictionary<string, SubscriberCallback> m_subscribeDict =
        new Dictionary<string, SubscriberCallback>();

    /// <summary>
    /// Same shape, but reached only through PublishLocal; no manager binding is ever made for these
    /// topics.
    /// </summary>
    private readonly Dictionary<string, SubscriberCallback>
        m_subscribeLocalOnlyDict = new Dictionary<string, SubscriberCallback>();

    /// <summary>
    /// Outstanding calls keyed by the NextCallKey value that also ends their reply topic.
    /// </summary>
    private readonly Dictionary<string, PendingCall> m_responseDict =
        new Dictionary<string, PendingCall>();

    /// <summary>
    /// Secondary index of outstanding calls by the host expected to reply, so a disconnect can fail
    /// all of them at once; RemoveCallInfo empties lists but never removes a key.
    /// </summary>
    private readonly Dictionary<string, List<PendingCall>> m_destHost2CallInfoListDict =
        new Dictionary<string, List<PendingCall>>();

    /// <summary>
    /// Kept apart from m_handlerDictLock so call keys can be generated without touching the
    /// dictionary lock.
    /// </summary>
    private readonly object m_seqNumLock = new object();

    /// <summary>
    /// Seed that spreads handlers apart in key space: at relative time 5 ms on thread 3 it is 5 *
    /// 1000000 + 3 * 100000 = 5300000, and keys count up from there.
    /// </summary>
    private long m_seqNum = CommunicationUtilities.GetRelativeTimeMilliseconds() * 1000000L +
                            Thread.CurrentThread.ManagedThreadId * 100000;

    /// <summary>
    /// Private Bytes counter for this process; created on the first memUsage request and disposed
    /// in DisposeResources.
    /// </summary>
    private PerformanceCounter m_counter;

    private Timer m_timer;

    /// <summary>
    /// Reply host for relayed log events; each "LogRelay" request overwrites it.
    /// </summary>
    private string m_retHost;

    /// <summary>
    /// Created on the first "LogRelay" request and reused afterwards; later requests only change
    /// its filter level.
    /// </summary>
    private LogEventRelay m_logRelay;

    /// <summary>
    /// Destination for traced messages; null means tracing is off, and TraceFunction checks it on
    /// every call.
    /// </summary>
    private string m_relayDest;

    private CommunicationManager m_communicationManager;

    private readonly DirectoryAgent m_services;

    private readonly CommunicationDirectory m_communicationDirectory;

    #endregion Member Variables

    #region Constructors

    /// <summary>
    /// Only builds objects; nothing is bound to the manager until StartServices runs.
    /// </summary>
    internal LocalHandler(CommunicationManager parentMgr)
    {
        Manager = parentMgr;

        m_handlerDictLock = parentMgr.HandlerDictLock;

        // The node id in the logger name tells log lines from several handlers in one process
        // apart.
        m_log = LogManager.GetLogger("LocalHandler-" + parentMgr.LocalNodeId);
        // We need this for our dispatching service.
        m_services = new DirectoryAgent(this);

        // Built after m_services because it takes the registry as an argument.
        m_communicationDirectory = new CommunicationDirectory(parentMgr, ServiceRegistry);
    }

    #endregion Constructors

    #region Properties

    internal CommunicationManager Manager
    {
        get
        {
            return m_communicationManager;
        }

        set
        {
            m_communicationManager = value;
        }
    }

    internal DirectoryAgent ServiceRegistry
    {
        get
        {
            return m_services;
        }
    }

    internal CommunicationDirectory Directory
    {
        get
        {
            return m_communicationDirectory;
        }
    }

    #endregion Properties

    #region Methods

    /// <summary>
    /// Order matters: message routes and host subscriptions come first, then the built-in services,
    /// the disconnect handler and the timeout timer, and the registry starts last, once every
    /// handler is in place.
    /// </summary>
    [SuppressMessage("Microsoft.Mobility", "CA1601:DoNotUseTimersThatPreventPowerStateChanges",
        Justification = "This timer with this interval is needed")]
    internal void StartServices()
    {
        ((ManagerConnection)Manager).MessageFromHostWithDests("", Manager.LocalNodeId, new CompletionCallback(DispatchMessage));
        ((ManagerConnection)Manager).SubscribeHost(Manager.LocalNodeId, "");
        ((ManagerConnection)Manager).SubscribeHost(string.Empty, "");
        ((ManagerConnection)Manager).SubscribeHost(Manager.ServiceNode, "");

        // Support echo service at this node
        var dontRegisterMap = new ArgMap { { "dontRegister", true } };

        // Both built-in services use the ServiceNoWaitCallback form, so each answers through
        // ServiceParameters.ResponseCallback rather than a return value.
        Manager.AddService("<echo>", new ServiceNoWaitCallback(EchoService), dontRegisterMap);

        Manager.AddService("<debug>", new ServiceNoWaitCallback(HandleServiceRequest), dontRegisterMap);

        // Handle disconnect notifications from node handlers.
        Manager.AddNodeDisconnectHandler(null, new DestinationChangedCallback(DestinationDisconnectedLocked));

        // Fires every 500 ms on a thread-pool thread, so an expired call is reported up to about
        // 500 ms after its deadline passes.
        m_timer = new Timer(CheckTimeouts, null, 500, 500);

        ServiceRegistry.Start();
    }

    /// <summary>
    /// Timer callback. It runs in two phases: it collects and removes expired calls under the lock,
    /// then runs their error callbacks after releasing it, so user code never runs while
    /// m_handlerDictLock is held.
    /// </summary>
    internal void CheckTimeouts(object state)
    {
        // Find the expired ones and update the map.
        var toExpire = new ArgMap();
        lock (m_handlerDictLock)
        {
            // Read once, so every call in this pass is judged against the same instant.
            var t = CommunicationUtilities.GetRelativeTimeMilliseconds();
            foreach (string respKey in m_responseDict.Keys)
            {
                PendingCall ci = m_responseDict[respKey];
                long timeout = ci.Timeout;
                // A Timeout of exactly 0 is never expired here. With Timeout 1000 and StartTime
                // 2000, a tick at t = 3001 expires the call, since 3001 - 2000 > 1000.
                if (timeout != 0 && t - ci.StartTime > timeout)
                {
                    toExpire[respKey] = ci;
                }
            }

            // Removal waits until enumeration of m_responseDict.Keys is done, because changing a
            // Dictionary while enumerating it throws.
            foreach (string expKey in toExpire.Keys)
            {
                var ci = (PendingCall)toExpire[expKey];
                RemoveCallInfo(ci);
            }
        }

        // Exec callbacks outside of the lock.
        foreach (string key in toExpire.Keys)
        {
            var ci = (PendingCall)toExpire[key];
            // Example text: "Timeout for response 5300000 after 1000 mS".
            string errMsg = "Timeout for response " + key + " after " +
                            Convert.ToString(ci.Timeout, CultureInfo.InvariantCulture) + " mS";
            InvokeCallErrorCallback(ci.ErrorCallback, errMsg,
                MessageErrorCode.Timeout);
            // Drops the callbacks once they have run, so the PendingCall no longer refers to them.
            ci.Clear();
        }

        // Release the args.
        toExpire.Clear();
    }

    /// <summary>
    /// Wraps the text and code in a MessageException so both error callback types go through one
    /// path.
    /// </summary>
    private void InvokeCallErrorCallback(object errorCallback, string errMsg,
        MessageErrorCode errorCode)
    {
        InvokeCallErrorCallback(errorCallback,
            new MessageException(errMsg, errorCode));
    }

    /// <summary>
    /// The callback is stored as object because SendCall accepts two delegate shapes:
    /// CallMessageErrorCallback gets the whole exception and CallErrorCallback gets only its
    /// message.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
        Justification =
            "Needed due to use of ConditionalAttribute on Logger methods")]
    private void InvokeCallErrorCallback(object errorCallback,
        MessageException exception)
    {
        m_log.Debug(exception.Message);
        // With no callback, the error is only logged at debug level.
        if (errorCallback != null)
        {
            if (errorCallback is CallMessageErrorCallback)
            {
                ((CallMessageErrorCallback)errorCallback).Invoke(exception);
            }
            else if (errorCallback is CallErrorCallback)
            {
                ((CallErrorCallback)errorCallback).Invoke(exception.Message);
            }
            else
            {
                // Any other delegate type is rejected with InvalidOperationException, which
                // reaches the caller of this method.
                throw new InvalidOperationException(
                    "Unknown error callback type: " +
                    errorCallback.GetType().FullName);
            }
        }
    }

    /// <summary>
    /// Registered for every node in StartServices. It fails every call waiting on the lost host
    /// with MessageErrorCode.Disconnected, again removing under the lock and notifying after it.
    /// </summary>
    private void DestinationDisconnectedLocked(string disconnectedHost, string threadName)
    {
        // Find the host we lost & cleanup dict entries and subscribeDict entries.
        List<PendingCall> callInfos;
        lock (m_handlerDictLock)
        {
            // A host with no recorded calls ends the method without any notification.
            callInfos = m_destHost2CallInfoListDict.ContainsKey(disconnectedHost)
                ? m_destHost2CallInfoListDict[disconnectedHost]
                : null;
            if (callInfos == null)
            {
                return;
            }

            // Make a copy of the list so we can iterate over it without it changing.
            callInfos = new List<PendingCall>(callInfos);

            // Update maps.
            foreach (PendingCall ci in callInfos)
            {
                // RemoveCallInfo calls RemoveAll on the very list held in the dictionary, which is
                // why the loop walks the copy made above.
                RemoveCallInfo(ci);
            }
        }

        // Notify callers outside the lock.
        foreach (PendingCall ci in callInfos)
        {
            // Each waiting call gets this same text; the error code tells a disconnect apart from
            // a timeout.
            var txt = "Host disconnected while waiting for response";
            InvokeCallErrorCallback(ci.ErrorCallback, txt, MessageErrorCode.Disconnected);
            ci.Clear();
        }
    }

    /// <summary>
    /// Caller must hold m_handlerDictLock. It undoes both index entries that SendCall created for
    /// the call.
    /// </summary>
    private void RemoveCallInfo(PendingCall ci)
    {
        // Must be called with the lock held.
        m_responseDict.Remove(ci.CallId);
        string destHostId = ci.Host;
        if (destHostId != null)
        {
            // Every PendingCall with a non-null Host was added to this list by SendCall, so the
            // indexer finds the key; removal matches by reference, so only this call goes.
            m_destHost2CallInfoListDict[destHostId].RemoveAll(obj => obj == ci);
        }
    }

    #endregion Methods

    #region ServiceDispatch

    /// <summary>
    /// Service for echo - both hosts and services - for testing.
    /// If a key argument 'removeKey' is present echo map without the named arg & include it.
    /// if a key argument 'addKey' is present echo map with named arg added & include it.
    /// </summary>
    private void EchoService(ServiceParameters serviceParms)
    {
        // Deep copy, so the edits below never touch the incoming payload.
        ArgMap args = serviceParms.Payload.DeepClone();
        if (args.Contains("removeKey"))
        {
            string removeKey = args.GetString("removeKey");
            // Removes the entry named by the value of "removeKey"; the "removeKey" entry itself
            // stays in the echo.
            args.Remove(removeKey);
        }

        if (args.Contains("addKey"))
        {
            string addKey = args.GetString("addKey");
            int addKeySize = args.GetInt("addKeySize");
            // The cached array holds 0..n-1; with addKeySize 4 it is {0, 1, 2, 3}, and a later
            // request for 4 reuses it unchanged.
            if (s_echoArray == null || addKeySize != s_echoArray.Length)
            {
                s_echoArray = new double[addKeySize];
                for (var i = 0; i < addKeySize; i++)
                {
                    s_echoArray[i] = i;
                }
            }

            // The shared static array goes into the reply rather than a copy.
            args.Add(addKey, s_echoArray);
        }

        // Append host & prog info
        args[HostDnsKey] = Dns.GetHostName();
        Assembly entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly != null)
        {
            args[ProgramKey] = entryAssembly.ManifestModule.Name;
        }
        // The echo always carries the host name; the program name is added only when the entry
        // assembly is known.
        serviceParms.ResponseCallback(args, null);
    }

    /// <summary>
    /// Dispatches "&lt;debug&gt;" requests on OperationId using case-sensitive string matches. Most
    /// branches answer at once; memUsage answers later from a pool thread.
    /// </summary>
    protected void HandleServiceRequest(ServiceParameters serviceParams)
    {
        string opId = serviceParams.OperationId;
        if ("Counters".Equals(opId))
        {
            HandleCounterService(serviceParams);
        }
        else if ("ListTables".Equals(opId))
        {
            ListTableService(serviceParams);
        }
        else if ("LogRelay".Equals(opId))
        {
            HandleLogRelayService(serviceParams);
        }
        else if ("HostInfo".Equals(opId))
        {
            HandleHostInfo(serviceParams);
        }
        else if ("Trace".Equals(opId))
        {
            HandleTraceService(serviceParams);
        }
        else if ("WaitingCallsTest".Equals(opId))
        {
            // Reports how many calls are outstanding in each index; after a response, timeout or
            // disconnect both counts drop by one for that call.
            var results = new ArgMap();
            lock (m_handlerDictLock)
            {
                results["resp2CallInfo"] = m_responseDict.Count;
                // Sums list lengths, so empty lists left behind for hosts count as zero.
                results["destHost2CallInfo"] = m_destHost2CallInfoListDict.Values.Select(obj => obj.Count).Sum();
            }

            serviceParams.ResponseCallback(results);
        }
        else if ("memUsage".Equals(opId))
        {
            // Runs off the dispatch thread because the measurement sleeps and forces full
            // collections, perhaps several times.
            MThreadPool.QueueUserWorkItem(() => DebugService_MemoryUsage(serviceParams));
        }
        else
        {
            // Unknown operations are answered with an error string and no payload.
            serviceParams.ResponseCallback(null, "Unknown opId: " + opId);
        }
    }

    /// <summary>
    /// Finds this process's instance name in the "Process" performance counter category by
    /// comparing each instance's "ID Process" value with m_processId.
    /// </summary>
    private void DebugService_MemoryUsage_Initialize()
    {
        var processCategory = new PerformanceCounterCategory("Process");
        string[] instanceNames = processCategory.GetInstanceNames();

        // Find the instance matching this process
        string dotNetProcName = null;
        foreach (string name in instanceNames)
        {
            using (var pc = new PerformanceCounter("Process", "ID Process", name,
                true))
            {
                // Each probe counter is disposed by the using block whether or not it matches.
                var processId = (int)pc.RawValue;
                if (processId == m_processId)
                {
                    dotNetProcName = name;
                    break;
                }
            }
        }

        // Throws when no instance matches; DebugService_MemoryUsage catches this and returns it as
        // a ServiceHandlerException.
        if (dotNetProcName == null)
        {
            throw new InvalidOperationException(
                "Can't find PerformanceCounter instance");
        }

        // Only the Private Bytes counter is kept; later requests reuse it without searching again.
        m_counter = new PerformanceCounter("Process", "Private Bytes",
            dotNetProcName);
    }

    [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods",
        MessageId = "System.GC.Collect",
        Justification = "We're doing memory leak checks")]
    private void DebugService_MemoryUsage(ServiceParameters serviceParams)
    {
        try
        {
            // The counter is created lazily, so the first memUsage request pays for the instance
            // search.
            if (m_counter == null)
            {
                DebugService_MemoryUsage_Initialize();
            }

            long newSize = 1;
            long privBytes = -1;
            long oldSize = 0;
            // Repeats forced collections while the managed heap keeps growing. With oldSize 0 and
            // newSize 1 the loop always runs once; readings of 5000000 then 4900000 stop it on the
            // second pass.
            while (oldSize < newSize)
            {
                oldSize = newSize;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                Thread.Sleep(100); // Give the system time.
                GC.WaitForPendingFinalizers();
                newSize = GC.GetTotalMemory(true);
                // Private bytes are read on every pass, so the reply holds the value from the last
                // pass.
                privBytes = m_counter.RawValue;
            }

            // "allHeaps" is the managed heap size from GC.GetTotalMemory, and "private" is the
            // counter's raw value.
            var cnts = new ArgMap
            {
                { "allHeaps", newSize },
                { "private", privBytes },
                { "id", Manager.LocalNodeId }
            };
            serviceParams.ResponseCallback(cnts);
        }
        catch (Exception ex)
        {
            string msg =
                string.Format(CultureInfo.InvariantCulture,
                    "Exception getting memory usage: {0}", ex);
            // Any failure, including the missing-instance case, is answered as an error instead of
            // escaping the pool thread.
            serviceParams.ResponseError(
                new MessageException(msg, MessageErrorCode.ServiceHandlerException));
        }
    }

    /// <summary>
    /// A non-null "destParm" turns tracing on toward that destination and a null one turns it off,
    /// by setting or clearing the manager's TraceHook.
    /// </summary>
    private void HandleTraceService(ServiceParameters serviceParams)
    {
        string destParm = serviceParams.Payload.GetString("destParm");
        m_relayDest = destParm;
        Manager.TraceHook = m_relayDest == null
            ? null
            : new CompletionCallback(TraceFunction);
        serviceParams.ResponseCallback(new ArgMap(), null);
    }

    private void TraceFunction(RawMessage traceMsg)
    {
        if (m_relayDest == null)
        {
            return;
        }

        // Make sure remote isn't tracing. If it does, we will loop.
        if (m_relayDest.Equals(traceMsg.Topic))
        {
            return;
        }

        // Messages whose topic equals the relay destination were returned early, since relaying
        // the relay's own traffic would trace it again and loop.
        ArgMap traceMap = traceMsg.ToArgMap();
        traceMap["traceTimestamp"] = CommunicationUtilities.GetRelativeTimeMilliseconds();
        RawMessage m = RawMessage.CreatePayloadMessage(m_relayDest, traceMap);
        ((ManagerConnection)Manager).MessageFromManager(m);
    }

    /// <summary>
    /// Replies with two snapshots: the manager's counter and this handler's counter of dispatched
    /// messages.
    /// </summary>
    private void HandleCounterService(ServiceParameters serviceParms)
    {
        var mgrCntrs = new ArgMap
        {
            { "CommMgr", Manager.MessageCounter.Get() },
            { "LocalHandler", m_messageCounter.Get() }
        };
        serviceParms.ResponseCallback(mgrCntrs, null);
    }

    /// <summary>
    /// Sets where relayed log events go and at what level. Both values are cast straight from the
    /// payload, so a missing or non-string entry fails here.
    /// </summary>
    private void HandleLogRelayService(ServiceParameters serviceParams)
    {
        var retHost = (string)serviceParams.Payload["retHost"];
        var level = (string)serviceParams.Payload["level"];
        m_retHost = retHost;
        if (m_logRelay == null)
        {
            m_logRelay = new LogEventRelay(new EventHandler<LogEventArgs>(LocalHandlerLogRelayCallback));
        }

        // The level name is converted through LogLevel.GetLevel and replaces any earlier filter.
        m_logRelay.SetFilterLevel(LogLevel.GetLevel(level));
        serviceParams.ResponseCallback(new ArgMap(), null);
    }

    /// <summary>
    /// Reports host name, program module name and the entry assembly's version; the last two are
    /// left out when there is no entry assembly.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
        Justification =
            "Needed due to use of ConditionalAttribute on Logger methods")]
    protected void HandleHostInfo(ServiceParameters serviceParams)
    {
        m_log.Trace("HostInfoService");
        var map = new ArgMap { { HostDnsKey, Dns.GetHostName() } };
        Assembly entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly != null)
        {
            map[ProgramKey] = entryAssembly.ManifestModule.Name;
            map["appRev"] = entryAssembly.GetName().Version.ToString();
        }

        serviceParams.ResponseCallback(map, null);
    }

    private void LocalHandlerLogRelayCallback(object obj, LogEventArgs logEvent)
    {
        // logTime divides Ticks by the 10000 ticks in one millisecond, so it is whole milliseconds
        // since DateTime's zero point with the fraction dropped.
        var map = new ArgMap
        {
            { "hostId", logEvent.GetSource() },
            { "loggerName", logEvent.GetCategory() },
            { "levelName", logEvent.GetLevel().Name },
            { "message", logEvent.GetMessage() },
            { "logTime", logEvent.GetTimestamp().Ticks / TimeSpan.FromMilliseconds(1).Ticks }
        };
        // Sent to m_retHost under a topic per level, for example "/m/log/Info"; there is no reply
        // topic.
        RawMessage m = RawMessage.CreateFromParts(m_retHost, "/m/log/" + logEvent.GetLevel().Name, null, map, null);
        ((ManagerConnection)Manager).MessageFromManager(m);
    }

    /// <summary>
    /// Answers "ListTables" with the same map that CollectDiagnostics builds.
    /// </summary>
    private void ListTableService(ServiceParameters serviceParams)
    {
        ArgMap svcTable = CollectDiagnostics();
        serviceParams.ResponseCallback(svcTable, null);
    }

    /// <summary>
    /// Gathers the manager's tables, this handler's registrations, the assembly version as four
    /// parts and process metadata into one map.
    /// </summary>
    internal ArgMap CollectDiagnostics()
    {
        var tableMap = new ArgMap
        {
            { "cmHost", "" },
            { "cmId", Manager.LocalNodeId },
            { "commMgr", Manager.GetTables() },
            { "localMgr", DescribeRegistrations() },
            { "CommMgrRev", Assembly.GetExecutingAssembly().GetName().Version.ToString(4) }
        };

        // Try to get client's information
        try
        {
            // Thread counts are optional: any exception is swallowed, and the map is still
            // returned without that key.
            tableMap["metadata|threadCounts"] = GetThreadCounts();
        }
        catch (Exception)
        {

        }
        // Process id and name are added unguarded, after the optional thread counts.
        tableMap["metadata|processInfo"] = GetProcessInfo();
        return tableMap;
    }

    /// <summary>
    /// Reads the current process once and copies its id and name into a new map.
    /// </summary>
    static ArgMap GetProcessInfo()
    {
        var processInfo = new ArgMap();
        var thisProcess = Process.GetCurrentProcess();
        processInfo["ProcessId"] = thisProcess.Id;
        processInfo["ProcessName"] = thisProcess.ProcessName;
        return processInfo;
    }

    /// <summary>
    /// Combines the MThreadPool thread count with the OS thread count of the current process.
    /// </summary>
    static ArgMap GetThreadCounts()
    {
        var threadCounts = new ArgMap()
        {
            { "NumManagedThreads", MThreadPool.ThreadCount },
            { "NumProcessThreads", Process.GetCurrentProcess().Threads.Count }
        };

        return threadCounts;
    }

    /// <summary>
    /// Builds one row per service and one row per subscriber delegate, each naming the target class
    /// (when there is an instance) and the method.
    /// </summary>
    internal ArgMap DescribeRegistrations()
    {
        var localTableMap = new ArgMap();
        var svcs = new ArgList();
        var subscribers = new ArgList();

        // Services
        ArgMap serviceMap = ServiceRegistry.GetAllRegistrations();
        foreach (string key in serviceMap.Keys)
        {
            DirectoryAgent.RegistrationEntry svcInfo = ServiceRegistry.FindLocalEntry(key);
            var row = new ArgMap { { "svcName", key } };
            // Forwarded services have a null callback, so their rows carry only the name.
            if (svcInfo != null && svcInfo.Callback() != null)
            {
                Delegate d = svcInfo.Callback();
                if (d.Target != null)
                {
                    row["class"] = d.Target.GetType().Name;
                }

                row["method"] = d.Method.Name;
            }

            svcs.Add(row);
        }

        // The service list comes from the registry without this lock; only the subscriber
        // dictionaries are read under it.
        lock (m_handlerDictLock)
        {
            // Subscribers
            foreach (string key in m_subscribeDict.Keys)
            {
                SubscriberCallback cb = m_subscribeDict[key];
                Delegate[] invocationList = cb.GetInvocationList();
                // A multicast delegate yields one row per subscriber, so a topic with two
                // subscribers shows twice.
                foreach (SubscriberCallback d in invocationList)
                {
                    var row = new ArgMap { { "svcName", key } };
                    if (d.Target != null)
                    {
                        row["class"] = d.Target.GetType().Name;
                    }

                    row["method"] = d.Method.Name;
                    subscribers.Add(row);
                }
            }

            // Local-only subscribers
            foreach (string key in m_subscribeLocalOnlyDict.Keys)
            {
                SubscriberCallback cb = m_subscribeLocalOnlyDict[key];
                Delegate[] invocationList = cb.GetInvocationList();
                foreach (SubscriberCallback d in invocationList)
                {
                    // The "Local: " prefix separates PublishLocal subscriptions from remote ones
                    // in the same list.
                    var row = new ArgMap { { "svcName", "Local: " + key } };
                    if (d != null && d.Target != null)
                    {
                        row["class"] = d.Target.GetType().Name;
                    }

                    row["method"] = d.Method.Name;
                    subscribers.Add(row);
                }
            }
        }

        localTableMap["subscribers"] = subscribers;
        localTableMap["services"] = svcs;
        return localTableMap;
    }

    #endregion ServiceDispatch

    /// <summary>
    /// Entry point for every message routed to this node. Publish/subscribe and manager-to-manager
    /// messages go to subscribers; anything else is a reply or a service request, and failures go
    /// back to the sender when it gave a reply address.
    /// </summary>
    protected void DispatchMessage(RawMessage msg)
    {
        m_messageCounter.RecordMessageReceived(msg);

        // The subscriber lookup uses FullPath, but subscribers receive Topic and Payload.
        if (msg.MessageType == MessageType.PublishSubscribe || msg.MessageType == MessageType.ManagerToManager)
        {
            SubscriberCallback cb = null;
            lock (m_handlerDictLock)
            {
                if (m_subscribeDict.ContainsKey(msg.FullPath))
                {
                    cb = m_subscribeDict[msg.FullPath];
                }
            }

            if (cb == null)
            {
                return;
            }

            // Each delegate is invoked on its own, so one throwing subscriber is logged and the
            // rest still run.
            Delegate[] invocationList = cb.GetInvocationList();
            for (var i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    var d = (SubscriberCallback)invocationList[i];
                    d(msg.Topic, msg.Payload);

                }
                catch (Exception ex)
                {
                    m_log.Info("Exception calling subscriber of '" + msg.FullPath + "': ", ex);
                }
            }

            return;
        }

        MessageException err = null;
        // Replies are matched on service name before the registry lookup, so "<resp>" never needs
        // a registration.
        bool responseService = ResponseServiceName.Equals(msg.ServiceName);
        if (responseService)
        {
            HandleResponse(msg);
        }
        else
        {
            DirectoryAgent.RegistrationEntry svcInfo = ServiceRegistry.FindLocalEntry(msg.ServiceName);
            if (svcInfo != null)
            {
                try
                {
                    Delegate cb = svcInfo.Callback();
                    // The delegate type chooses the calling style: a synchronous result, a
                    // ServiceParameters handler, a raw-message handler, or null for a forwarded
                    // service.
                    if (cb is ServiceCalledCallback)
                    {
                        // This is a service called synchronously type service - callback is called here
                        ArgMap responseArgs = ((ServiceCalledCallback)cb).Invoke(msg.ServicePath, msg.OperationId, msg.Payload);

                        // if this is blocking call on the other side, create a rsp message to response
                        if (msg.From != null)
                        {
                            // The return value is wrapped as a reply to msg.From; with no From,
                            // the result is discarded.
                            RawMessage response = RawMessage.CreateWithError(msg.From, responseArgs, null);
                            ((ManagerConnection)Manager).MessageFromManager(response);
                        }
                    }
                    else if (cb is ServiceNoWaitCallback)
                    {
                        // This is the "nothing expected in return" type delegate service.
                        var serviceCb = (ServiceNoWaitCallback)cb;
                        // The handler answers later through the ServiceParameters it receives;
                        // nothing is sent from here.
                        serviceCb(new ServiceParameters(msg, Manager));
                    }
                    else if (cb is RawMessageHandler)
                    {
                        // The handler receives the raw message and builds any response itself.
                        var serviceCb = (RawMessageHandler)cb;
                        // The handler gets the raw message and builds any response itself.
                        serviceCb(msg);
                    }
                    else if (cb == null) // forward service
                    {
                        // A registration with no delegate forwards to the "hostId" stored in its
                        // arguments.
                        Manager.ForwardMessage(msg, svcInfo.Arguments().GetString("hostId"));
                    }
                    else
                    {
                        err =
                            new MessageException(
                                "Internal Error: Invalid service handling delegate - " +
                                cb.GetType().FullName,
                                MessageErrorCode.ServiceHandlerException);
                    }
                }
                catch (Exception e)
                {
                    err =
                        new MessageException(
                            "Exception processing service " + msg.ServiceName + ": " +
                            e, MessageErrorCode.ServiceHandlerException);
                }
            }
            else
            {
                err = new MessageException(
                          "No registered service '" + msg.ServiceName +
                          "' at node " + Manager.LocalNodeId,
                          MessageErrorCode.ServiceHandlerException);
            }
        }

        // Errors are sent back only when the sender gave a reply address; otherwise they are
        // dropped, and traced when tracing is on.
        if (err != null && msg.From != null)
        {
            if (m_log.IsTraceEnabled)
            {
                m_log.Trace("Exception calling service  '" + msg.ServiceName + "': " +
                                        err.Message);
            }

            RawMessage r = RawMessage.CreateWithError(msg.From, null, err);
            ((ManagerConnection)Manager).MessageFromManager(r);
        }
    }

    /// <summary>
    /// Delivers to local-only subscribers on the calling thread without going through the manager.
    /// Null or empty topics throw, and a topic with no subscribers returns quietly.
    /// </summary>
    internal void PublishLocal(string topic, ArgMap map)
    {
        if (String.IsNullOrEmpty(topic))
        {
            throw new ArgumentException("Invalid topic (null) passed to publish");
        }

        // Normalised by FixTopic, the same way SubscribeLocal stores its keys, so both sides agree
        // on the dictionary key.
        string cookedTopic = CommunicationUtilities.FixTopic(topic);
        SubscriberCallback cb = null;
        lock (m_handlerDictLock)
        {
            if (m_subscribeLocalOnlyDict.ContainsKey(cookedTopic))
            {
                cb = m_subscribeLocalOnlyDict[cookedTopic];
            }
        }

        if (cb == null)
        {
            return;
        }

        // Holds a reference and marks the map read-only for the duration of delivery; the matching
        // release below runs after every subscriber has returned.
        if (map != null)
        {
            map.AddReference();
            map.IncrementReadOnly();
        }

        // Send a message to each of the subscribers
        Delegate[] invocationList = cb.GetInvocationList();
        var localUri = new Destination(cookedTopic);
        // Subscribers get the Destination's ServicePath, not the whole topic.
        string localServicePath = localUri.ServicePath;
        foreach (Delegate d in invocationList)
        {
            try
            {
                var t = (SubscriberCallback)d;
                t(localServicePath, map);
            }
            catch (Exception ex)
            {
                // A throwing subscriber is logged at info level and does not stop the others.
                m_log.Info("Exception calling local subscriber of '" + cookedTopic + "': ", ex);
            }
        }

        if (map != null)
        {
            map.ReleaseReference();
            map.DecrementReadOnly();
        }
    }

    /// <summary>
    /// Remote publish: wraps the payload in a message and hands it to the manager without any local
    /// delivery.
    /// </summary>
    internal void Publish(string topic, ArgMap args)
    {
        if (String.IsNullOrEmpty(topic))
        {
            throw new ArgumentException("Invalid topic (null) passed to publish");
        }

        RawMessage m = RawMessage.CreatePayloadMessage(topic, args);

        ((ManagerConnection)Manager).MessageFromManager(m);
    }

    /// <summary>
    /// Call a remote service synchronously:
    ///     This will block until a response is returned from the service.
    /// </summary>
    internal ArgMap CallAndWait(string destHost, string svcName, string operationId, ArgMap args, long timeoutMilliSeconds)
    {
        // Fails before anything is sent if the manager does not allow blocking calls.
        Manager.CheckBlockingCallAllowed();
        var argsXchg = new ArgMap();
        using (var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
        {
            // argsXchg moves the outcome to this thread: "res" on success or "errMsg" on failure,
            // whichever callback sets the handle.
            CallSuccessCallback successCallback = results => CallWaitCb(eventWaitHandle, argsXchg, results);
            CallMessageErrorCallback errorCallback = exception =>
                CallWaitErrCb(eventWaitHandle, argsXchg, exception);

            // Both callbacks are non-null, so SendCall always files a PendingCall. The wait below
            // has no limit of its own and ends only through a reply, a CheckTimeouts expiry or a
            // disconnect.
            SendCall(destHost, svcName, operationId, args, successCallback, errorCallback, timeoutMilliSeconds);

            // Wait for the reply to come back
            eventWaitHandle.WaitOne();
        }

        // Failure is turned back into a thrown MessageException on the caller's thread.
        if (argsXchg.ContainsKey("errMsg"))
        {
            throw (MessageException)argsXchg["errMsg"];
        }

        // Success returns the reply payload that CallWaitCb stored.
        return (ArgMap)argsXchg["res"];
    }

    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
        Justification =
            "Needed due to use of ConditionalAttribute on Logger methods")]
    private void CallWaitCb(EventWaitHandle eventWaitHandle, ArgMap argsXchg,
        ArgMap results)
    {
        // Runs on the thread that delivered the reply. It adds a reference to results so the
        // payload stays valid for the blocked caller after HandleResponse returns.
        m_log.Trace("CallWaitCb");
        argsXchg["res"] = results;
        results.AddReference();
        eventWaitHandle.Set();
    }

    [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
        Justification =
            "Needed due to use of ConditionalAttribute on Logger methods")]
    private void CallWaitErrCb(EventWaitHandle eventWaitHandle, ArgMap argsXchg,
        MessageException exception)
    {
        m_log.Trace("CallWaitErrCb");
        // Stores the exception itself rather than text, so CallAndWait can rethrow it unchanged.
        argsXchg["errMsg"] = exception;
        eventWaitHandle.Set();
    }

    /// <summary>
    /// Call a remote service.  This sends a message and returns.  Callee sends a
    /// resp message back to you at the toUri we sent in this message.
    /// </summary>
    internal void SendCall(string destHost, string svcName, string operationId,
        ArgMap args,
        CallSuccessCallback respCb, object errorCb, long timeoutMilliSeconds)
    {
        // Start time is taken before any wait on the registry so that wait can be charged against
        // the timeout.
        long relTimeAtStartMs = CommunicationUtilities.GetRelativeTimeMilliseconds();
        // Zero or negative means the default of 30000 ms.
        if (timeoutMilliSeconds <= 0)
        {
            timeoutMilliSeconds = DefaultTimeoutMs;
        }

        RawMessage m;
        // A call to the service node is redirected to the host that registered the service,
        // waiting up to the timeout for an entry to appear.
        if (Manager.ServiceNode.Equals(destHost))
        {
            // Send the message to the prioritized copy of the service, if there is one.  Else, go with node from user.
            ArgMap svcArgs = ServiceRegistry.WaitForEntries(svcName, timeoutMilliSeconds);
            string hostId = null;
            if (svcArgs != null)
            {
                hostId = svcArgs.GetString("hostId");
            }

            if (hostId == null)
            {
                // Throws when no host is found within the wait, before any message is sent or call
                // recorded.
                throw new InvalidOperationException("No registered service '" + svcName +
                                  "' at node " + Manager.LocalNodeId);
            }

            destHost = hostId;
        }

        // With no callbacks, the call is fire-and-forget: no key, no reply topic and nothing to
        // time out.
        if (respCb == null && errorCb == null)
        {
            m = RawMessage.CreateFromParts(destHost, svcName, operationId, args, null);
            ((ManagerConnection)Manager).MessageFromManager(m);
            return;
        }

        // Add call to dict, if user wants a response.
        string key = NextCallKey();
        // With key 5300000 the reply topic is "/i/<resp>/5300000", and HandleResponse later
        // extracts "5300000" from it.
        string respTopic = "/i/" + ResponseServiceName + "/" + key;
        m = RawMessage.CreateFromParts(destHost, svcName, operationId, args, respTopic);
        // Normally, toHost (true, real service host) = fromHostNotManager, unless we're
        //  talking to the un-wrapped manager directly (test support).
        string fromHostNotManager = m.DestinationNode;
        // Normally the reply comes from the destination node itself; when that is the remote
        // manager's own id or the service node, the call is filed under RemoteNode instead, so a
        // disconnect of that node fails it.
        if (Manager.RemoteNodeId != null && Manager.RemoteNodeId.Equals(fromHostNotManager))
        {
            fromHostNotManager = Manager.RemoteNode;
        }

        if (Manager.ServiceNode.Equals(fromHostNotManager))
        {
            fromHostNotManager = Manager.RemoteNode;
        }

        var ci = new PendingCall(key, fromHostNotManager);
        ci.SuccessCallback = respCb;
        ci.ErrorCallback = errorCb;
        long timeSinceStart = CommunicationUtilities.GetRelativeTimeMilliseconds() - relTimeAtStartMs;
        // Only the remaining budget is stored: a 30000 ms timeout after 1200 ms spent in
        // WaitForEntries becomes 28800, counted from the PendingCall's own StartTime.
        ci.Timeout = timeoutMilliSeconds - timeSinceStart;
        lock (m_handlerDictLock)
        {
            // The call is recorded before the message is sent, so a reply that comes back at once
            // still finds its key.
            m_responseDict[key] = ci;
            if (fromHostNotManager != null)
            {
                List<PendingCall> callInfoList;
                if (!m_destHost2CallInfoListDict.ContainsKey(fromHostNotManager))
                {
                    callInfoList = new List<PendingCall>();
                    m_destHost2CallInfoListDict[fromHostNotManager] = callInfoList;
                }
                else
                {
                    callInfoList = m_destHost2CallInfoListDict[fromHostNotManager];
                }

                callInfoList.Add(ci);
            }
        }

        ((ManagerConnection)Manager).MessageFromManager(m);
    }

    /// <summary>
    /// First subscriber on a topic binds the topic with the manager; later ones are only combined
    /// into the existing delegate. The manager call is made outside the lock.
    /// </summary>
    internal void Subscribe(string topic, SubscriberCallback sc)
    {
        if (String.IsNullOrEmpty(topic))
        {
            throw new ArgumentException("Topic cannot be null or empty", "topic");
        }

        var newSub = false;
        topic = CommunicationUtilities.FixTopic(topic);
        lock (m_handlerDictLock)
        {
            if (m_subscribeDict.ContainsKey(topic))
            {
                // Delegate.Combine adds to the invocation list, so subscribing the same delegate
                // twice makes it run twice per message.
                m_subscribeDict[topic] = (SubscriberCallback)Delegate.Combine(m_subscribeDict[topic], sc);
            }
            else
            {
                m_subscribeDict[topic] = sc;
                newSub = true;
            }
        }

        // Only a topic's first subscriber triggers the manager binding; later subscribers share
        // it.
        if (newSub)
        {
            // Only subscribe binds to the message manager - it's sent to the real host, not us.
            ((ManagerConnection)Manager).SubscribeMessagesForHostWithDests(topic, Manager.LocalNodeId, new CompletionCallback(DispatchMessage));
        }
    }

    /// <summary>
    /// Local-only counterpart of Subscribe: it updates m_subscribeLocalOnlyDict and never contacts
    /// the manager.
    /// </summary>
    internal void SubscribeLocal(string topic, SubscriberCallback sc)
    {
        if (String.IsNullOrEmpty(topic))
        {
            throw new ArgumentException("Topic cannot be null or empty", "topic");
        }

        topic = CommunicationUtilities.FixTopic(topic);
        lock (m_handlerDictLock)
        {
            if (m_subscribeLocalOnlyDict.ContainsKey(topic))
            {
                m_subscribeLocalOnlyDict[topic] =
                    (SubscriberCallback)Delegate.Combine(m_subscribeLocalOnlyDict[topic], sc);
            }
            else
            {
                m_subscribeLocalOnlyDict[topic] = sc;
            }
        }
    }

    /// <summary>
    /// Names must be non-empty and free of '/' and '|'. A duplicate name throws unless the existing
    /// entry was registered with "ignoreDuplicates" true, in which case the call does nothing and
    /// keeps the old handler.
    /// </summary>
    internal void AddService(string svcName, Delegate handler, ArgMap svcArgs)
    {
        if (string.IsNullOrEmpty(svcName) ||
            svcName.Contains("/") ||
            svcName.Contains("|"))
        {
            throw new ArgumentException("AddService: Invalid service name: " + svcName);
        }

        DirectoryAgent.RegistrationEntry existingSvc = ServiceRegistry.FindLocalEntry(svcName);
        if (existingSvc != null)
        {
            // The flag is read from the existing entry's arguments, not from svcArgs.
            if (!existingSvc.Arguments().GetBool("ignoreDuplicates", false))
            {
                throw new ArgumentException("Attempt to register duplicate service: " + svcName);
            }
        }
        else
        {
            ServiceRegistry.AddService(svcName, svcArgs, handler);
        }
    }

    /// <summary>
    /// Removes one delegate from the topic; the manager binding is dropped only when the last one
    /// goes. An unknown topic or delegate changes nothing.
    /// </summary>
    internal void Unsubscribe(string topic, SubscriberCallback sc)
    {
        var unsubscribe = false;
        topic = CommunicationUtilities.FixTopic(topic);
        lock (m_handlerDictLock)
        {
            if (m_subscribeDict.ContainsKey(topic))
            {
                SubscriberCallback cb = m_subscribeDict[topic];
                // Delegate subtraction removes the last matching occurrence, and the result is
                // null when the list becomes empty.
                cb -= sc;
                if (cb != null)
                {
                    m_subscribeDict[topic] = cb;
                }
                else
                {
                    m_subscribeDict.Remove(topic);
                    // On the mgr-side, the subscription was stored based on the real
                    //  dest host, not necessarily us.
                    unsubscribe = true;
                }
            }
        }

        // The manager unbinding uses the same host and callback that Subscribe used for the
        // binding.
        if (unsubscribe)
        {
            ((ManagerConnection)Manager).UnsubscribeMessagesForHostWithDests(topic, Manager.LocalNodeId, new CompletionCallback(DispatchMessage));
        }
    }

    /// <summary>
    /// Local-only counterpart of Unsubscribe; an emptied topic is removed from the dictionary.
    /// </summary>
    internal void UnsubscribeLocal(string topic, SubscriberCallback sc)
    {
        topic = CommunicationUtilities.FixTopic(topic);
        lock (m_handlerDictLock)
        {
            if (m_subscribeLocalOnlyDict.ContainsKey(topic))
            {
                SubscriberCallback cb = m_subscribeLocalOnlyDict[topic];
                cb -= sc;
                if (cb != null)
                {
                    m_subscribeLocalOnlyDict[topic] = cb;
                }
                else
                {
                    m_subscribeLocalOnlyDict.Remove(topic);
                }
            }
        }
    }

    internal void RemoveService(string svcName, Delegate handler)
    {
        ServiceRegistry.RemoveService(svcName, Manager.LocalNodeId);
    }

    /// <summary>
    /// Return a unique string that can be used as key in various application tables.
    /// </summary>
    internal string NextCallKey()
    {
        // Post-increment returns the current value and then advances, so each caller gets a
        // distinct decimal string under m_seqNumLock.
        lock (m_seqNumLock)
        {
            return m_seqNum++.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Settles one outstanding call from its reply. It takes the callbacks out under the lock, so a
    /// timeout or disconnect can no longer find the call, and then invokes them after the lock is
    /// released.
    /// </summary>
    internal void HandleResponse(RawMessage rm)
    {
        string[] pathPieces = rm.ServicePath.Split('/');
        // The path must have exactly two segments, the first being "<resp>"; for example
        // "<resp>/5300000" yields key "5300000", and anything else is logged and dropped.
        if (pathPieces.Length != 2 || !ResponseServiceName.Equals(pathPieces[0]))
        {
            m_log.Warn("Invalid response received in LocalHandler.ResponseService, ServicePath=" + rm.ServicePath);
            return;
        }

        string respKey = pathPieces[1];
        MessageException errException = rm.Error;
        bool isError = errException != null;
        CallSuccessCallback callback = null;
        object errCallback = null;
        lock (m_handlerDictLock)
        {
            PendingCall callInfo = null;
            if (m_responseDict.ContainsKey(respKey))
            {
                callInfo = m_responseDict[respKey];
            }

            if (callInfo != null)
            {
                callback = callInfo.SuccessCallback;
                errCallback = callInfo.ErrorCallback;
                // Callbacks were copied into locals above, so clearing and removing the entry here
                // does not affect the calls below.
                callInfo.Clear();
                RemoveCallInfo(callInfo);
            }
            else
            {
                // An unknown key (already expired, disconnected or answered) leaves both callbacks
                // null: the success path does nothing, and an error reply only gets logged.
                m_log.Debug("Can't find response key " + respKey + " in thread " +
                            Thread.CurrentThread.Name);
            }
        }

        // Never hold the lock for the call back.
        if (!isError)
        {
            try
            {
                if (callback != null)
                {
                    // The payload is made writable and marked released before the callback gets
                    // it, handing it over to the caller.
                    rm.Payload.DecrementReadOnly();
                    rm.PayloadReleased = true;
                    callback(rm.Payload);
                }
            }
            catch (Exception ex)
            {
                m_log.Error("Exception in Call's normal callback", ex);
                isError = true;
                // A throwing success callback is turned into an error, so the caller's error
                // callback runs and both outcomes reach the caller the same way.
                errException = new MessageException(
                    "Exception in Call's normal callback: " + ex.Message,
                    MessageErrorCode.ServiceHandlerException);
            }
        }

        // Call error callback instead.  Why?  Simplifies caller: otherwise, errors are asynchronous.
        if (isError)
        {
            try
            {
                // Exceptions from the error callback, including the unknown-type one, are logged
                // and not rethrown.
                InvokeCallErrorCallback(errCallback, errException);
            }
            catch (Exception ex)
            {
                m_log.Error("Exception in Call's error callback", ex);
            }
        }
    }

    #region IDisposable Members

    /// <summary>
    /// Standard dispose pattern: DisposeResources(true) does the work, and finalization is
    /// suppressed.
    /// </summary>
    public void Dispose()
    {
        DisposeResources(true);
        GC.SuppressFinalize(this);
    }

    #endregion IDisposable Members

    #region IDisposable Members

    private bool m_disposed;

    protected virtual void DisposeResources(bool disposing)
    {
        // The flag is checked and set under lock(this), so only the first of concurrent or
        // repeated calls does the cleanup.
        lock (this)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
        }

        // Undoes StartServices: it removes the built-in services, host routes and disconnect
        // handler, then the tables, directory, registry, timer and counter.
        if (disposing)
        {
            // Clean up services we added.
            Manager.RemoveService("<echo>", new ServiceNoWaitCallback(EchoService));
            Manager.RemoveService("<debug>", new ServiceNoWaitCallback(HandleServiceRequest));

            // Clean up dests for this host
            ((ManagerConnection)Manager).UnsubscribeHostWithDests("", Manager.LocalNodeId, new CompletionCallback(DispatchMessage));
            ((ManagerConnection)Manager).UnsubscribeHost(Manager.LocalNodeId);
            ((ManagerConnection)Manager).UnsubscribeHost(string.Empty);
            ((ManagerConnection)Manager).UnsubscribeHost(Manager.ServiceNode);
            Manager.RemoveNodeDisconnectHandler(null, new DestinationChangedCallback(DestinationDisconnectedLocked));

            // Outstanding calls are discarded here without their callbacks being invoked.
            lock (m_handlerDictLock)
            {
                m_subscribeDict.Clear();
                m_subscribeLocalOnlyDict.Clear();
                m_responseDict.Clear();
                m_destHost2CallInfoListDict.Clear();
            }
            Directory.StopListening();
            ServiceRegistry.Shutdown();

            // Timer and counter may be null (counter when memUsage never ran), hence the checks.
            if (m_timer != null)
            {
                m_timer.Dispose();
                m_timer = null;
            }

            if (m_counter != null)
            {
                m_counter.Dispose();
                m_counter = null;
            }
        }
    }

    #endregion

    #region PendingCall

    /// <summary>
    /// One outstanding call: its callbacks, when it started, its timeout budget, its key and the
    /// host whose disconnect should fail it.
    /// </summary>
    private class PendingCall
    {
        private CallSuccessCallback m_successCallback;

        private object m_errorCallback;

        private readonly long m_startTime;

        private long m_timeout;

        private readonly string m_callId;

        private readonly string m_host;

        internal PendingCall(string callId, string host)
        {
            // StartTime is taken at construction, after any registry wait in SendCall, so Timeout
            // counts from here.
            m_startTime = CommunicationUtilities.GetRelativeTimeMilliseconds();
            m_callId = callId;
            m_host = host;
        }

        internal CallSuccessCallback SuccessCallback
        {
            get { return m_successCallback; }

            set { m_successCallback = value; }
        }

        internal object ErrorCallback
        {
            get { return m_errorCallback; }

            set { m_errorCallback = value; }
        }

        internal long StartTime
        {
            get { return m_startTime; }
        }

        /// <summary>
        /// Milliseconds allowed after StartTime; CheckTimeouts expires the call once the elapsed
        /// time is strictly greater, and never when the value is 0.
        /// </summary>
        internal long Timeout
        {
            get { return m_timeout; }

            set { m_timeout = value; }
        }

        internal string CallId
        {
            get { return m_callId; }
        }

        internal string Host
        {
            get { return m_host; }
        }

        /// <summary>
        /// Drops both callbacks so any later path holding this object has nothing to invoke.
        /// </summary>
        internal void Clear()
        {
            SuccessCallback = null;
            ErrorCallback = null;
        }
    }

    #endregion PendingCall

    /// <summary>
    /// Service handler shape that gets the whole RawMessage; DispatchMessage sends no reply for it,
    /// so the handler must build any response itself.
    /// </summary>
    internal delegate void RawMessageHandler(RawMessage message);
}

#endregion LocalHandler
