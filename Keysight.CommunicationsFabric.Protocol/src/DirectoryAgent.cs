using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;

/// <summary>
/// This class handles the directory aspect of agent operations.
/// 
/// User application and services are registered with the agent via
/// the AddService function.
/// Services are removed with the RemoveService function.
/// 
/// The agent runs a service called "&lt;agent&gt;" which allows other agents to register with it.
/// The service can also be called upon to retrieve the topic on which this agent publishes its
/// directory changes.
/// </summary>
/// <remarks>
/// Registration with the remote agent is done by a background thread.
/// When the remote node connects, another background thread contacts the remote agent (or an old
/// mManager) to find out where to send registrations and which topic to subscribe to.
/// </remarks>
[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "None")]
internal class DirectoryAgent
{
    internal const string AgentServiceName = "<agent>";
	private const  string McFromKey = "from";
	internal const string GetPubTopicOperation = "getPubTopic";
    internal const string RegisterOperation = "Register";

	///  Time to wait for the registration with the remote to complete.
	private const   long McMaxWaitTimeMs = 5000;

	private const   long McLongPollMillisecondWaitDefaultTimeout = 30000;

	private const  string McTopicKey = "topic";

    #region Instance Variables

    /// <summary>
    /// The communication manager used to call, publish and subscribe.
    /// </summary>
    private readonly   CommunicationManager communicationManager;

    /// <summary>
    /// [String] Name of the agent/topic for use by others that want to listen to notifications from it.
    /// </summary>
    private readonly   String McTopicName;

    /// <summary>
    ///  Container for services registered locally or by agents that registered with us.
    /// </summary>
    private readonly   ServiceRegistry registry;

    /// <summary>
    ///  Container for services learned from the remote agent.
    /// </summary>
    private readonly   ServiceRegistry remoteRegistry;

    /// <summary>
    /// Metadata for use by the Logger.
    /// </summary>
    private readonly   Logger logger;

    /// <summary>
    /// Local list of listeners for directory changed notification.
    /// </summary>
    private EventHandler<ChangeEventArgs> changedHandlers;

    /// <summary>
    /// The topic of the remote agent we are registering with.
    /// </summary>
    private string   remoteAgentTopic;

    /// <summary>
    /// The topic of an old remote manager agent.
    /// </summary>
    private string   oldManagerTopic;

    /// <summary>
    /// Flag that the agent has been shut down.
    /// </summary>
    private bool isShutdown;

    /// <summary>
    /// Who our parent node is.
    /// </summary>
    private string parentNodeId;

    /// <summary>
    /// Flag that the registration thread is running.
    /// </summary>
    private bool isRegistering;

    /// <summary>
    /// Flag that the remote agent needs to be contacted.
    /// </summary>
    private bool resolveNeeded;

    /// <summary>
    /// Flag set when the remote node disconnected.
    /// </summary>
    private bool remoteDisconnected;

    /// <summary>
    /// Set to 1 while the remote connection monitor runs.
    /// </summary>
    private int monitorRunning;

    /// <summary>
    /// Flag that a full update is needed with the remote node.
    /// </summary>
    private bool fullUpdateNeeded;

    /// <summary>
    /// Message handling for directory messages.
    /// </summary>
    private MService agentService;

    /// <summary>
    ///  Protects the list of directory changed listeners.
    /// </summary>
    private readonly   object  handlerLock    =  new object();

    /// <summary>
    ///  Changes pending delivery to the remote agent.
    /// </summary>
    private readonly   PendingChanges pendingChanges = new PendingChanges();

    /// <summary>
    ///  Event that is reset only while the registration with the remote agent is in progress.
    /// </summary>
    private readonly   EventWaitHandle registrationDone   =  new EventWaitHandle(true, EventResetMode.ManualReset);

    /// <summary>
    /// Event that signals a change of the directory.
    /// </summary>
    private readonly   EventWaitHandle directoryChanged =  new EventWaitHandle(false, EventResetMode.ManualReset);

    /// <summary>
    /// Protects the registration state so registration is only done one at a time.
    /// </summary>
    private readonly   object registrationLock = new  object();

    /// <summary>
    ///  ArgMap that is the result of a successful registration command.
    ///  This is constant.
    /// </summary>
    private readonly   ArgMap emptyMap     =  new ArgMap();
    #endregion

    /// <summary>
    /// Creates the directory agent for the given handler.
    /// </summary>
    public   DirectoryAgent(LocalHandler  localHandler)
    {
        communicationManager      =  localHandler.Manager;
        McTopicName = "<Agent-" + communicationManager.LocalNodeId + ">";

        logger      =  LogManager.GetLogger(McTopicName);
        registry      =  new   ServiceRegistry(communicationManager.LocalNodeId);
        remoteRegistry      =  new   ServiceRegistry(communicationManager.LocalNodeId);
    }

    #region Directory Changed Listeners

    /// <summary>
    /// Allows the addition of a listener that is invoked whenever directory data changes.
    /// The listener is notified of the present directory data right away.
    /// </summary>
    /// <param name="listener"></param>
    internal   void AddChangedHandler  ( EventHandler<ChangeEventArgs>  listener ) 
    {
        lock ( handlerLock )
        {
            changedHandlers  +=  listener;
        }

        NotifyDirectoryChanged();
    }

    /// <summary>
    /// Removes a listener for directory changes.
    /// </summary>
    /// <param name="listener"></param>
    [SuppressMessage("ReSharper", "DelegateSubtraction")]
    internal   void RemoveChangedHandler ( EventHandler<ChangeEventArgs>  listener ) 
    {
        lock ( handlerLock )
        {
            changedHandlers  -=  listener;
        }
    }
    #endregion
    #region Directory data access functions

    /// <summary>
    /// Gets all directory data, local and remote.
    /// </summary>
    public   ArgMap GetAllRegistrations(  )
    {
        var   result  =  registry.Snapshot();

        result.Add( remoteRegistry.Snapshot() );

        return  result;
    }

    /// <summary>
    /// Gathers a directory list.
    /// </summary>
    /// <returns>
    /// An ArgList containing the mManager entries with their registrations.
    /// </returns>
    public   ArgList  GetAllRegistrationList(  )
    {
        var   result           = registry.GetRegistrationTree();

        result.Add(remoteRegistry.GetRegistrationTree());

        return  new   ArgList( result.Values );
    }

    /// <summary>
    /// Hooks up the connection handlers and starts the agent service.
    /// </summary>
    public   void Start(  )
    {
        communicationManager.AddNodeConnectHandler(handleConnect);
        communicationManager.AddNodeDisconnectHandler(null, handleDisconnect);

        reresolveRemote();

        var   serviceArgs  =  new ArgMap
        {
            {
                "dontRegister", true
            }
        };

        agentService  =  new MService(AgentServiceName, serviceArgs, communicationManager);
        agentService.ServiceCalledCallback += handleServiceCalled;
        agentService.Start();
    }

    /// <summary>
    /// Queue a new service to be registered by this agent and be put in the global directory.
    /// </summary>
    /// <param name="pathOnly">
    /// The name of the service.
    /// </param>
    /// <param name="registrationArgs">
    /// Additional registration properties
    /// </param>
    /// <param name="serviceCalledCallback">
    /// The delegate to call when service invocations occur on this service.
    /// </param>
    /// <remarks>
    /// If no "path" is given the path is built from the host id and the name.
    /// If "svcType" is not given the service type is "service".
    /// Services with "dontRegister" set are only put into the local directory.
    /// </remarks>
    public   void AddService(string  pathOnly, ArgMap  registrationArgs, Delegate  serviceCalledCallback)
    {
        var   registration  =  registrationArgs == null ? new ArgMap() : registrationArgs.DeepClone();
        registration["name"] = pathOnly;
        registration["host"] = CommunicationUtilities.GetHostName();

        var   hostId  =  registration.GetString(ArgKeys.HostIdKey);

        if ( hostId == null )
        {
            var   builtPath  =  registration.GetString("path");

            if ( builtPath != null )
            {
                var   destination  =  new Destination( builtPath, communicationManager.LocalNodeId );
                hostId  =  destination.DestinationNode;

                if ( String.IsNullOrEmpty(hostId) )
                {
                    hostId  =  communicationManager.LocalNodeId;
                }
            }
            else
            {
                hostId  =  communicationManager.LocalNodeId;
            }

            registration[ArgKeys.HostIdKey]  =  hostId;
        }

        registration["addingHost"] = communicationManager.LocalNodeId;

        if ( ! registration.ContainsKey( "path" ) )
        {
            var   fullService  =  string.Format(CultureInfo.InvariantCulture, "//{0}/i/{1}", hostId, pathOnly);
            registration["path"]  =  fullService;
        }

        if ( ! registration.ContainsKey( "svcType" ) )
        {
            registration["svcType"]  =  "service";
        }

        if ( ! registration.ContainsKey("libraryVersion") )
        {
            registration["libraryVersion"]  =  communicationManager.Version;
        }

        var   openRegData  =  new   RegistrationEntry( registration, serviceCalledCallback );

        registry.AddEntry(hostId, pathOnly, openRegData);
        var   addOperation  =  new ArgMap
        {
            {
                ArgKeys.AddKey, new ArgMap
                {
                    { pathOnly, registration }
                }
            }
        };

        var   updatedHostMap  =  new ArgMap
        {
            {
                hostId, addOperation
            }
        };

        UpdateLocalDirectory(updatedHostMap);

        if ( ! registration.GetBool("dontRegister", false) )
        {
            logger.Debug("Adding local " + pathOnly);
            pendingChanges.MergeHost(hostId, addOperation.DeepClone());

            RegisterWithRemote();
        }
        else
        {
            logger.Debug("Adding local " + pathOnly + ", no register");
        }
    }

	/// <summary>
	///  Remove a locally registered service from the directory.
	///  </summary>
	///  <param name="name">
	///  The service name to remove.
	/// </param>
	///  <param name="hostId">
	///  The host id of the service.
	/// </param>
	public   void  RemoveService ( string  name, string  hostId ) 
	{
        var   prior  =  registry.TryGetEntry(hostId, name);

        if ( prior == null )
        {
            return;
        }

        registry.RemoveEntry(hostId, name);
        var   service  =  new ArgMap();

        var   updatingService  =  new ArgMap
        {
            {
                name, prior.Arguments()
            }
        };

        service[ArgKeys.RemoveKey]  =  updatingService;
        var   updatedHostMap  =  new   ArgMap
        {
            {
                hostId, service
            }
        };

        UpdateLocalDirectory(updatedHostMap);
        if ( ! prior.Arguments().GetBool("dontRegister", false) )
        {
            logger.Debug("Removing local " + name);

            pendingChanges.MergeHost(hostId, service.DeepClone());

            RegisterWithRemote();
        } 
        else
        {
            logger.Debug("Removing local " + name+ " no register");
        }
    }

	/// <summary>
	/// Finds a service in the local directory, preferring the entry of the local node.
	/// </summary>
	/// <param name="pathOnly">
	/// The name of the service.
	/// </param>
	/// <returns>
	/// The <see cref="RegistrationEntry"/> for the service or null.
	/// </returns>
	public   RegistrationEntry FindLocalEntry(  string  pathOnly )
	{
        return  registry.GetEntryOrFirst(pathOnly, communicationManager.LocalNodeId);
	}

    /// <summary>
    /// Blocks current thread until the agent is done registering with the remote agent.
    /// </summary>
    /// <param name="timeMs">
    /// Number of milliseconds to wait before giving up.
    /// </param>
    /// <returns>
    /// True if wait is complete.
    /// </returns>
    internal   bool   WaitForRegistration  ( long  timeMs )
    {
        var   isDone  =  CommunicationUtilities.WaitOne(registrationDone, timeMs);

        if (logger.IsDebugEnabled) logger.Debug("Waiting complete: " + Convert.ToString(isDone, CultureInfo.InvariantCulture));

        return  isDone;
    }

    /// <summary>
    /// Terminate the directory process.
    /// </summary>
    public   void Shutdown(  ) 
    {
        isShutdown      =  true;

        agentService?.Close();
        registry.Clear();
    }

    /// <summary>
    /// Finds a service entry for a host, local entries first.
    /// </summary>
    /// <param name="hostId">
    /// The host of the service.
    /// </param>
    /// <param name="name">
    /// The service name.
    /// </param>
    public   RegistrationEntry FindEntry ( string  hostId, string  name )
    {
        return  registry.TryGetEntry(hostId, name) ?? remoteRegistry.TryGetEntry(hostId, name);
    }

    /// <summary>
    /// Waits until a service shows up in the directory.
    /// </summary>
    /// <param name="name">
    /// The service name.
    /// </param>
    /// <param name="timeMs">
    /// Number of milliseconds to wait before giving up.
    /// </param>
    /// <returns>
    /// The registration arguments of the service, or null on timeout.
    /// </returns>
    public   ArgMap WaitForEntries ( string  name, long  timeMs )
    {
        var   deadline  =  CommunicationUtilities.GetRelativeTimeMilliseconds() + timeMs;

        while ( true )
        {
            directoryChanged.Reset();

            var   found  =  findHostEntries( name );

            if ( found != null )
            {
                return  found;
            }

            var   now  =  CommunicationUtilities.GetRelativeTimeMilliseconds();

            if ( now > deadline )
            {
                return  null;
            }

            CommunicationUtilities.WaitOne(directoryChanged, deadline - now);
        }
    }

    private   ArgMap findHostEntries ( string  name )
    {
        var   hosts  =  registry.HostSnapshot(name) ?? remoteRegistry.HostSnapshot(name);

        if ( hosts == null )
        {
            return  null;
        }

        var   local  =  hosts.GetArgMap(communicationManager.LocalNodeId);

        if ( local != null )
        {
            return  local;
        }

        return  hosts.Values.First() as ArgMap;
    }
    #endregion

    /// <summary>
    /// Notify all listeners that the directory has changed.
    /// </summary>
    private void NotifyDirectoryChanged(  ) 
    {
        EventHandler<ChangeEventArgs>   updateFunc;

        lock ( handlerLock )
        {
            updateFunc  =  changedHandlers;
        }

        if ( updateFunc == null )
            return;

        var   fullArgMap   =  registry.Snapshot();
        fullArgMap.DeepAdd( remoteRegistry.Snapshot() );

        var   eventArgs  =  new ChangeEventArgs();
        eventArgs.SetChanges( fullArgMap );

        updateFunc( this, eventArgs );
    }

    #region Handle Directory Service Services

    /// <summary>
    /// Function is called when the agent service is called.
    /// </summary>
    /// <param name="parms">
    /// The parameters from the service call.
    /// </param>
    private void handleServiceCalled( ServiceParameters parms )
    {
        try
        {
            logger.Debug("Processing " + parms.OperationId);

            if (parms.OperationId == GetPubTopicOperation)
            {
                var   response  =  new ArgMap
                {
                    {
                        McTopicKey, McTopicName
                    },
                    {
                        McFromKey, communicationManager.LocalNodeId
                    }
                };

                parms.ResponseCallback(response, null);
            }
            else if (parms.OperationId == RegisterOperation)
            {
                handleServiceRegister(parms.Payload);
                parms.ResponseCallback(emptyMap, null);
            }
            else if (parms.OperationId == "<echo>")
            {
                parms.ResponseCallback(parms.Payload, null );
            }
            else
            {
                var   errorMessage  =  "Unknown DirAgent service opId: " + parms.OperationId;
                logger.Error(errorMessage);
                parms.ResponseCallback(null, errorMessage );
            }
        }
        catch(Exception e)
        {
            logger.Error("Exception handling service opId=" + parms.OperationId, e);
            parms.ResponseCallback(null, "Exception handling service opId=" + parms.OperationId + ": " + e.Message);
        }
    }

    /// <summary>
    /// Handle a register request from a remote agent.
    /// </summary>
    /// <param name="parms">
    /// The parameters of the call.
    /// </param>
    private   void handleServiceRegister(ArgMap  parms ) 
    {
        var   serviceMap  =  parms.GetArgMap(ArgKeys.HostIdMapKey);

        addToRegistrations(serviceMap, registry, null);
        pendingChanges.MergeAll(serviceMap);

        if ( parms.GetBool( ArgKeys.InitialKey ) )
        {
            var   fullMap  =  new ArgMap
            {
                registry.GetDelta(true),
                remoteRegistry.GetDelta(true)
            };

            UpdateLocalDirectory(fullMap);
        }
        else
        {
           UpdateLocalDirectory(serviceMap);
        }

        if ( parms.GetBool( ArgKeys.InitialKey ) )
        {
            fullUpdateNeeded   = true;
        }

        RegisterWithRemote();
        WaitForRegistration(McMaxWaitTimeMs);

        logger.Debug("Registration w/ parent complete");
    }

    private   void  addToRegistrations( ArgMap  serviceMap, ServiceRegistry  registrations, string  addingHost ) 
    {
        foreach ( var hostEntry in serviceMap )
        {
            var   hostData  =  (ArgMap) hostEntry.Value;
            var   addMap    =  hostData.GetArgMap( ArgKeys.AddKey, emptyMap );
            var   remMap    =  hostData.GetArgMap( ArgKeys.RemoveKey, emptyMap );
            var   replaceAll  =   hostData.GetBool( ArgKeys.ReplaceAllKey );

            var   hostId    =  hostEntry.Key;

            if ( replaceAll )
            {
                var   old    =  registrations.GetSnapshotFor(hostId, false);

                registrations.AddEntries(hostId, addMap, addingHost);

                if ( ReferenceEquals( remMap, emptyMap ) )
                {
                    remMap  =  new ArgMap();
                }
                else
                {
                    remMap.Clear();
                }

                foreach ( var idAndReg in old )
                {
                    var   serviceId    =  idAndReg.Key;

                    if ( ! addMap.ContainsKey( serviceId ) )
                    {
                        remMap.Add(serviceId, idAndReg.Value);
                    }
                }
            }
            else
            {
                registrations.AddEntries(hostId, addMap, addingHost);
            }

            registrations.RemoveEntries(remMap);

            if ( logger.IsDebugEnabled )
            {
                logger.Debug( "Adding, host=" + hostId + "\n" + Json.Encode( addMap, 2 ) );
                logger.Debug( "Removing, host=" + hostId + "\n" + Json.Encode( remMap, 2 ) );
            }
        }
    }

    #endregion

    #region Working with registrations
    /// <summary>
    /// Called when we connect to a remote.
    /// </summary>
    /// <param name="remoteNodeId"></param>
    /// <param name="destination"></param>
    private   void   handleConnect ( string  remoteNodeId, string destination ) 
    {
        if ( remoteNodeId != communicationManager.RemoteNodeId )
        {
            return;
        }
            
        logger.Info("### Remote connected");

        parentNodeId  =  communicationManager.RemoteNodeId;
        setParentId(communicationManager.RemoteNodeId);

        reresolveRemote();
    }


    /// <summary>
    /// Called when we disconnect from a remote.
    /// </summary>
    /// <param name="remoteNodeId"></param>
    /// <param name="destination"></param>
    /// <remarks>
    /// If the parent disconnects all data learned from it is removed, otherwise only the
    /// entries of the disconnected node are removed.
    /// </remarks>
    private   void  handleDisconnect ( string  remoteNodeId, string destination ) 
    {
        ArgMap   removed;

        if ( remoteNodeId != parentNodeId )
        {
            removed  =  registry.TakeByName(remoteNodeId);
            removed.DeepAdd(remoteRegistry.TakeByName(remoteNodeId));

            UpdateLocalDirectory(removed);

            return;
        }

        logger.Info("### Remote disconnected");

        parentNodeId   = null;
        remoteDisconnected = true;
        resolveNeeded   = false;

        var   oldTopic  =  remoteAgentTopic;

        remoteAgentTopic   = null;

        if ( oldTopic != null )
        {
            communicationManager.RemoveSubscriber(oldTopic, handleDirectoryMessages);
        }

        oldTopic   = oldManagerTopic;
        oldManagerTopic = null;

        if ( oldTopic != null )
        {
            communicationManager.RemoveSubscriber(oldTopic, handleMmPublish);
        }

        setParentId(null);
        removed  =  remoteRegistry.GetDelta(false);
        remoteRegistry.Clear();

        UpdateLocalDirectory(removed);
    }

    private   void  reresolveRemote(  )
    {
        resolveNeeded   = true;

        if (Interlocked.CompareExchange(ref monitorRunning, 1, 0) == 0)
        {
            MThreadPool.QueueUserWorkItem(monitorRemoteConnection);
        }
    }

    private   void   monitorRemoteConnection(  ) 
    {
        try
        {
            while (true)
            {
                var   remoteNodeId  =  communicationManager.RemoteNodeId;
                remoteDisconnected  = false;

                if (! resolveNeeded || string.IsNullOrEmpty( remoteNodeId ))
                {
                    return;
                }
                    
                resolveNeeded = false;

                ArgMap   remoteDirResponse = null;
                try
                {
                    remoteDirResponse     =  communicationManager.CallWait(remoteNodeId, AgentServiceName, GetPubTopicOperation, null, McLongPollMillisecondWaitDefaultTimeout);
                }
                catch ( Exception  exception )
                {
                    logger.Info( "Unable to contact remote DirAgent", exception );
                }

                if (remoteDisconnected)
                {
                    continue;
                }

                if (remoteDirResponse != null && communicationManager.RemoteNodeId.Equals(remoteDirResponse.GetString(McFromKey)))
                {
                    logger.Info("%%% Contacted remote agent");
                    remoteAgentTopic = remoteDirResponse.GetString(McTopicKey);
                    if ( remoteAgentTopic == null ) continue;

                    parentNodeId = remoteNodeId;
                    communicationManager.AddSubscriber(remoteAgentTopic, handleDirectoryMessages);
                    pendingChanges.MergeAll(registry.GetDelta(true));

                    fullUpdateNeeded = true;
                    RegisterWithRemote();
                    return;
                }

                //
                // Contact old mManagers
                //
                try
                {
                    var   arg  =  new ArgMap
                    {
                        {
                            "list", new[]
                            {
                                "GetMMgrListTopic"
                            }
                        }
                    };

                    var   r    =  communicationManager.CallWait(remoteNodeId, "mManager", "GetProperties", arg, McLongPollMillisecondWaitDefaultTimeout);
                    remoteDirResponse = r;
                }
                catch (Exception e)
                {
                    logger.Info("Unable to contact mManager to get dir list", e);
                }

                if ( remoteDisconnected ) {
                    continue;
                }

                if ( remoteDirResponse != null )
                {
                    logger.Info("Contacted remote old mManager");
                    parentNodeId = remoteNodeId;
                    oldManagerTopic = "<mLink Registration>";
                    communicationManager.AddSubscriber(oldManagerTopic, handleMmPublish);
                    pendingChanges.MergeAll(registry.GetDelta(true));

                    fullUpdateNeeded = true;
                    RegisterWithRemote();
                }
            }
        }
        finally
        {
            monitorRunning   = 0;
        }
    }
    #endregion
    #region Handle remote updates
	/// <summary>
	///  A message arrived on the remote agent's topic.
	///  </summary>
	///  <param name="from">
	///  The topic from field.
	/// </param>
	///  <param name="parms">
	///  The call parameters.
	///  </param>
	private   void handleDirectoryMessages(string  from, ArgMap  parms ) 
	{
        var   serviceMap  =  parms.GetArgMap( ArgKeys.HostIdMapKey );

        lock ( remoteRegistry )
        {
            addToRegistrations( serviceMap, remoteRegistry, communicationManager.LocalNodeId );
        }

        UpdateLocalDirectory( serviceMap );
	}

    /// <summary>
    ///  Handles the manager list published by an old mManager.
    ///  </summary>
    ///  <param name="from">
    ///  Topic from field.
    /// </param>
    ///  <param name="parms">
    ///  The subscriber parameters.
    ///  </param>
    private   void handleMmPublish(string  from, ArgMap  parms ) 
    {
        var   received  =  new ArgMap();

        lock (remoteRegistry)
        {
            var   old  =  remoteRegistry.Snapshot();

            foreach ( ArgMap  arg in parms.GetArgList( "mManagerList" ) )
            {
                var   path       =  arg.GetString( "path" );
                var   id         =  arg.GetString( "id" );
                Destination  destination  =  null;

                string   regKey;

                if ( path != null )
                {
                    destination  =  new Destination( path, communicationManager.LocalNodeId );
                    regKey  =  destination.ServiceName;
                }
                else
                {
                    regKey  =  arg.GetString("name");
                }

                old.Remove( regKey );

                // if destination node is local host, don't do anything
                if (communicationManager.LocalNodeId == id)
                {
                    continue;
                }

                var   currentNodeRegistration         =  remoteRegistry.TryGetEntry( id, "mManager" );
                var   currentNodeRegSequenceNum        =    currentNodeRegistration?.Arguments().GetLong( "sequenceNum", Int64.MinValue ) ?? Int64.MinValue;

                var   newSequenceNum   =  arg.GetLong( "sequenceNum", Int64.MaxValue );

                var   registrationChange   =  newSequenceNum > currentNodeRegSequenceNum;

                if ( registrationChange )
                {
                    var   serviceArg  =  arg.DeepClone();
                    serviceArg.Remove("registrations");

                    if ( ! serviceArg.ContainsKey(ArgKeys.HostIdKey) )
                    {
                        serviceArg[ArgKeys.HostIdKey]  =  destination != null ? destination.DestinationNode : id;
                    }

                    addToRm( received, id, regKey, serviceArg );
                }

                var   regs  =  new List<string>
                {
                    "services",
                    "plugins"
                };

                foreach ( var type in regs )
                {
                    var   regsForType   =  arg.GetArgMap("registrations|" + type);

                    foreach ( ArgMap  serviceObject in regsForType.Values )
                    {
                        var      serviceArg       =   serviceObject.DeepClone();
                        var      serviceName      =   serviceObject.GetString( "name" );
                        var      sPath            =   serviceObject.GetString("path");

                        var   svcNode              =   new Destination( sPath, communicationManager.LocalNodeId ).DestinationNode;
                        var   serviceAddedByHost   =   serviceObject.GetString("addingHost");

                        if ( ! String.IsNullOrEmpty( svcNode )  && serviceAddedByHost != communicationManager.LocalNodeId  )
                        {
                            if ( registrationChange )
                            {
                                serviceArg["parentId"]  =  id;
                                serviceArg[ArgKeys.HostIdKey]    =  svcNode;

                                addToRm( received, svcNode, serviceName, serviceArg );
                            }

                            old.Remove( serviceName + "|" + svcNode );
                        }
                    }
                }
            }

            // Remove all leftover info from entries that are no longer listed.
            foreach ( var   leftoverReg  in old )
            {
                foreach ( var  regKvp  in (ArgMap) leftoverReg.Value)
                {
                    replaceAllRmForHost( received, regKvp.Key, leftoverReg.Key, (ArgMap) regKvp.Value );
                }
            }

            addToRegistrations( received, remoteRegistry, null );
        }

        UpdateLocalDirectory( received );
    }

    static void replaceAllRmForHost( ArgMap originatorMap, string      hostId, string      key, ArgMap      value )
    {
        var   rm  =  originatorMap.GetArgMap( hostId );
        ArgMap   remove;

        if ( rm == null )
        {
            rm  =  new   ArgMap();
            originatorMap[hostId] = rm;

            remove  =  new ArgMap();
            rm[ArgKeys.RemoveKey]  =  remove;
        }
        else
        {
            remove  =  rm.GetArgMap(ArgKeys.RemoveKey);
        }

        if ( ! rm.GetBool(ArgKeys.ReplaceAllKey) )
        {
            remove[key]  =  value;
        }
    }

    static void addToRm( ArgMap    originatorMap, string      hostId, string      key, ArgMap      value )
    {
        var   rm  =  originatorMap.GetArgMap( hostId );
        ArgMap   add;

        if ( rm == null )
        {
            rm = new ArgMap();
            originatorMap[hostId] = rm;
            add = new ArgMap();
            rm[ArgKeys.AddKey] = add;
            rm[ArgKeys.ReplaceAllKey] = true;
        }
        else
        {
            add  =  rm.GetArgMap( ArgKeys.AddKey );
        }

        add[key]  =  value;
    }
#endregion

    #region Internal functions
    /// <summary>
    /// Sets the parent id used for registrations without one.
    /// </summary>
    /// <param name="id">
    /// The id of the parent node, or null.
    /// </param>
    private   void   setParentId ( string  id )
    {
        registry.SetParentId( id );
    }

	///  Starts the registration thread unless it is already running.
	private   void   RegisterWithRemote(  ) 
	{
        lock ( registrationLock )
        {
            if ( isRegistering )
                return;

            isRegistering = true;
        }

        logger.Info("%%% Starting register w/ remote thread");

        registrationDone.Reset();

        MThreadPool.QueueUserWorkItem( transactionLoop );
    }

    #region Local directory update functions

    /// <summary>
    /// Publish changes to the local directory and notify listeners.
    /// </summary>
    /// <param name="changes">
    /// The changes to publish.
    /// </param>
    private void UpdateLocalDirectory( ArgMap  changes ) 
    {
        if ( changes.Count == 0 )
        {
            return;
        }

        directoryChanged.Set();

        logger.Info("Publishing changes");

        var   pubData    =  new ArgMap
        {
            {
                ArgKeys.HostIdMapKey, changes
            }
        };

        communicationManager.Publish(McTopicName, pubData);

        NotifyDirectoryChanged();
    }
    #endregion

    /// <summary>
    ///  Performs the actual registration with the remote agent.
    ///  </summary>
    private   void  transactionLoop( )
    {
        try
        {
            while ( true )
            {
                if ( isShutdown )
                {
                    return;
                }

                var   initial  =  fullUpdateNeeded;
                var   remote   =  parentNodeId;

                ArgMap   transaction;

                lock ( registrationLock )
                {
                    transaction = pendingChanges.Drain();

                    if ( initial )
                    {
                        transaction = registry.GetDelta(true);
                    }

                    // nothing to do if not an initial, or not attached to remote directories
                    if ( remote == null || (!initial && transaction.Count == 0 ) )
                    {
                        logger.Debug("Registration w/ remote complete");
                        isRegistering = false;
                        registrationDone.Set();

                        return;
                    }
                }

                var   success  =  false;

                if ( remoteAgentTopic != null )
                {
                    logger.Info("Registering w/ remote agent");

                    var   regArgMap  =  new ArgMap
                    {
                        {
                            McFromKey, communicationManager.LocalNodeId
                        },
                        {
                            ArgKeys.HostIdMapKey, adjustForDeliveryToRemote( transaction )
                        },
                        {
                            ArgKeys.InitialKey, initial
                        }
                    };

                    try
                    {
                        communicationManager.CallWait(remote, AgentServiceName, RegisterOperation, regArgMap, McLongPollMillisecondWaitDefaultTimeout);

                        if (initial) fullUpdateNeeded = false; // No retry needed

                        success = true;
                    }
                    catch (Exception e)
                    {
                        logger.Trace("Exception registering with remote: ", e);
                    }
                }
                else if ( oldManagerTopic  != null )
                {
                    logger.Info("Registering w/ old remote mManager");

                    var   add       =  extractRm( transaction, ArgKeys.AddKey );
                    var   remove    =  extractRm( transaction, ArgKeys.RemoveKey );

                    try
                    {
                        if ( add != null )
                        {
                            communicationManager.CallWait( remote, "mManager", "Register", add, McMaxWaitTimeMs );
                        }

                        if ( remove != null )
                        {
                            communicationManager.CallWait( remote, "mManager", "DeRegister", remove, McMaxWaitTimeMs );
                        }

                        if ( add == null && remove == null )
                        {
                            var   list     =  new   ArgMap
                            {
                                {
                                    "list", new[]
                                    {
                                        "mManagerList"
                                    }
                                }
                            };

                            ArgMap   listResult  =  communicationManager.CallWait( remote, "<mLink>", "GetProperties", list, McLongPollMillisecondWaitDefaultTimeout );

                            handleMmPublish( String.Empty, listResult );
                        }

                        success = true;

                        if ( initial )
                        {
                            fullUpdateNeeded   = false; // No retry needed
                        }
                    }
                    catch ( Exception  e )
                    {
                        logger.Trace( "Exception registering with remote mManager: ", e );
                    }
                }

                if ( ! success )
                {
                    if ( !isShutdown )
                    {
                        // Take a breather so we don't hammer directory servers.
                        CommunicationUtilities.Sleep( 500 );

                        fullUpdateNeeded = true; // Try a full update again.
                    }
                }
            }
        }
        catch ( Exception  e )
        {
            isRegistering = false;

            logger.Error("Exception registering w/ remote: ", e);
        }
    }

    private   ArgMap   adjustForDeliveryToRemote ( ArgMap transaction ) 
    {
        var   newContainer  =  new   ArgMap();

        var   parentId      =  parentNodeId;

        foreach ( var   hostChangeNum  in transaction )
        {
            var   hostEntry     =  (ArgMap) hostChangeNum.Value;

            var   add          =  hostEntry.GetArgMap(ArgKeys.AddKey);
            var   remove       =  new   ArgMap
            {
                {
                    ArgKeys.RemoveKey, hostEntry.GetArgMap(ArgKeys.RemoveKey)
                }
            };

            var   hostId        =  hostChangeNum.Key;

            newContainer[hostId]  =  remove;

            if ( add == null )
            {
                continue;
            }

            var   addHash  =  new   ArgMap();

            foreach ( var  svcKvp  in add )
            {
                var   serviceName  =  svcKvp.Key;
                var   opRegParams  =  (ArgMap) svcKvp.Value;
                var   regDup       =  opRegParams.DeepClone();

                regDup["addingHost"]   =  communicationManager.LocalNodeId;
                regDup["parentId"]  =  regDup.GetString("parentId", parentId);
                addHash[serviceName]    =  regDup;
            }

            remove[ArgKeys.AddKey]  =  addHash;
        }

        return
        newContainer;
    }

    /// <summary>
    /// Extract operations that need to be done on mManagers.
    /// </summary>
    /// <param name="data">
    /// The hostIdMap containing operations data.
    /// </param>
    /// <param name="whichRm">
    /// Which operation to extract (add or remove).
    /// </param>
    /// <returns>
    /// The constructed ArgMap containing the requests the mManager understands, or null if there are none.
    /// </returns>
    private   ArgMap   extractRm ( ArgMap  data, string  whichRm )
    {
        var   rm  =  new ArgMap();

        foreach ( var   hostEntry  in data )
        {
            var   hostChanges =  (ArgMap) hostEntry.Value;
            var   changeMap   =  hostChanges.GetArgMap(whichRm, emptyMap);

            foreach ( var   changeKvp  in changeMap )
            {
                var   serviceDupArg    =  ((ArgMap) changeKvp.Value).DeepClone();

                if ( serviceDupArg.GetBool( "dontRegister" ) ) continue;
                var   svcType      =  serviceDupArg.GetString("svcType");
                var   list         =  rm.GetArgList( svcType );

                if ( list == null )
                {
                    list       =  new ArgList();
                    rm[svcType]  =  list;
                }

                serviceDupArg["addingHost"] = communicationManager.LocalNodeId;
                list.Add( serviceDupArg );
            }
        }

        if ( rm.Count == 0 )
        {
            rm  =  null;
        }

        return  rm;
    }
    #endregion

    /// <summary>
    /// Event arguments to the directory changed event.
    /// </summary>
    internal class ChangeEventArgs : EventArgs 
    {
        /// <summary>
        /// The ArgMap that contains the directory.
        /// </summary>
        private ArgMap McFullGlobalDirectory;

	    /// <summary>
	    /// Gets the full directory ArgMap.
	    /// </summary>
	    /// <returns>
	    /// The Directory.
	    /// </returns>
	    public   ArgMap  Changes(  )
	    {
            return  McFullGlobalDirectory;
	    }

	    /// <summary>
	    /// Sets the full directory to an ArgMap.
	    /// </summary>
	    /// <param name="fullMap">
	    /// The ArgMap that is the directory.
	    /// </param>
	    public   void   SetChanges(ArgMap  fullMap )
	    {
            McFullGlobalDirectory  =  fullMap;
	    }
    }

    /// <summary>
    /// This container is used to store the registration information of a service.
    /// </summary>
    internal class RegistrationEntry
    {
        private readonly   ArgMap   McRegistrationParameters;

        private readonly   Delegate  McServiceCalledCallback;

	    /// <summary>
	    ///  RegistrationEntry constructor.
	    ///  </summary>
	    ///  <param name="registrationParameters">
	    ///  The registration parameters.
	    ///  </param>
	    ///  <param name="serviceCalledCallback">
	    ///  the client delegate to use to call local services when other processes request services be called.
	    ///  </param>
        public   RegistrationEntry( ArgMap  registrationParameters, Delegate  serviceCalledCallback  ) 
        {
            McRegistrationParameters  =  registrationParameters;
            McServiceCalledCallback   =  serviceCalledCallback;

            Arguments().AddReference();
            Arguments().IncrementReadOnly();
        }

	    /// <summary>
	    /// Gets the registration parameters.
	    /// </summary>
	    /// <returns>
	    /// The <see cref="ArgMap"/>.
	    /// </returns>
	    public   ArgMap  Arguments (  )
	    {
            return  McRegistrationParameters;
	    }

	    /// <summary>
	    /// Gets the service called callback.
	    /// </summary>
	    /// <returns>
	    /// The Delegate.
	    /// </returns>
	    public   Delegate  Callback (  )
	    {
            return  McServiceCalledCallback;
	    }
    }

    /// <summary>
    /// A container that contains information on services in the directory,
    /// keyed by service name and then by host id.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "None")]
    internal class ServiceRegistry
    {
        /// <summary>
        /// This stores the name of this node.
        /// </summary>
        private readonly   string   McLocalNodeId;

        /// <summary>
        /// The parent node id used for entries without one.
        /// </summary>
        private   string   McParentNodeId;

        /// <summary>
        /// Guards the registration map against concurrent access.
        /// </summary>
        private   readonly   ReaderWriterLockSlim McRegistrationMapLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Maps service name and host ID to registration data.
        /// </summary>
        private   readonly   EntryMapTable   McRegistrationMap = new EntryMapTable();

	    /// <summary>
	    ///  Registry constructor.
	    ///  </summary>
	    ///  <param name="localNodeId">
	    ///  The local node id, which this process is.
	    ///  </param>
        public   ServiceRegistry( string  localNodeId) 
        {
            McLocalNodeId       =  localNodeId;
        }

	    /// <summary>
	    /// Add a registration for a service on a host.
	    /// </summary>
	    /// <param name="hostId">
	    /// The host id to add the entry to.
	    /// </param>
	    /// <param name="serviceId">
	    /// The service id (name) of the service.
	    /// </param>
	    /// <param name="registrationParameters">
	    /// The registration entry.
	    /// </param>
	    public   void   AddEntry ( string  hostId, string  serviceId, RegistrationEntry  registrationParameters ) 
	    {
            RegistrationEntry  regToWrite  =  registrationParameters;

            McRegistrationMapLock.EnterWriteLock();
            try
            {
                EntryMap        globalServices;

                if ( ! McRegistrationMap.TryGetValue( serviceId, out globalServices ) )
                {
                    globalServices       =  new EntryMap();
                    McRegistrationMap[serviceId]  =  globalServices;
                }

                globalServices[hostId]  =  regToWrite;
            }
            finally
            {
                McRegistrationMapLock.ExitWriteLock();
            }
        }

	    /// <summary>
	    /// Removes a service from the directory.
	    /// </summary>
	    /// <param name="hostId">
	    /// The host id of the service to remove.
	    /// </param>
	    /// <param name="serviceId">
	    /// The service id of the service to remove.
	    /// </param>
        public   void  RemoveEntry ( string  hostId, string  serviceId ) 
	    {
            McRegistrationMapLock.EnterWriteLock();

            try
            {
                RemoveEntryUnlocked( hostId, serviceId );
            }
            finally
            {
                McRegistrationMapLock.ExitWriteLock();
            }
	    }

	    private   void  RemoveEntryUnlocked ( string  hostId, string  serviceId )
        { 
            EntryMap globalServices;

            if ( McRegistrationMap.TryGetValue( serviceId, out globalServices ) )
            {
                globalServices.Remove( hostId );

                if ( globalServices.Count == 0 )
                {
                    McRegistrationMap.Remove( serviceId );
                }
            }
        }

        /// <summary>
        /// Adds services for a host.
        /// </summary>
        /// <param name="hostId">
        /// HostId to associate the new registrations to.
        /// </param>
        /// <param name="serviceToAdd">
        /// ArgMap of services to add
        /// </param>
        /// <param name="addingHost">
        /// Services added by this host are skipped.
        /// </param>
        public void AddEntries( string    hostId, ArgMap    serviceToAdd, string    addingHost )
	    {
            McRegistrationMapLock.EnterWriteLock();
            try
            {
                foreach ( var serviceIdRegParams in serviceToAdd )
                {
                    var   serviceId    =  serviceIdRegParams.Key;
                    var   regParams    =  (ArgMap) serviceIdRegParams.Value;

                    if ( addingHost != null && addingHost.Equals( regParams.GetString( "addingHost" ) ) ) continue;
                    EntryMap    globalServices;

                    if (!McRegistrationMap.TryGetValue(serviceId, out globalServices))
                    {
                        globalServices = new EntryMap();
                        McRegistrationMap[serviceId] = globalServices;
                    }

                    globalServices[hostId] = new RegistrationEntry(regParams, null);
                }
            }
            finally
            {
                McRegistrationMapLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes services, each value carrying the host id of the service.
        /// </summary>
        public void RemoveEntries( ArgMap    remove )
        {
            McRegistrationMapLock.EnterWriteLock();
            try
            {
                RemoveEntriesUnlocked( remove );
            }
            finally
            {
                McRegistrationMapLock.ExitWriteLock();
            }
        }

        private void RemoveEntriesUnlocked( ArgMap    remove )
        {
            foreach ( var   entryChanges  in remove )
            {
                var   serviceId     =  entryChanges.Key;
                var   servicesArg   =  (ArgMap) entryChanges.Value;
                var   hostId        =  servicesArg.GetString(ArgKeys.HostIdKey);

                RemoveEntryUnlocked(hostId, serviceId);
            }
        }

	    /// <summary>
	    /// Finds the registration of a service on a host.
	    /// </summary>
	    /// <param name="hostId">
	    /// The host of the service.
	    /// </param>
	    /// <param name="serviceId">
	    /// The service name.
	    /// </param>
	    /// <returns>
	    /// The registration entry or null.
	    /// </returns>
	    public   RegistrationEntry  TryGetEntry ( string  hostId, string  serviceId ) 
	    {
            McRegistrationMapLock.EnterReadLock();

            try
            {
                EntryMap   hostMap;

                if ( !McRegistrationMap.TryGetValue(serviceId, out hostMap) )
                {
                    return null;
                }

                RegistrationEntry entry;

                return hostMap.TryGetValue(hostId, out entry) ? entry : null;
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }
	    }

	    /// <summary>
	    /// Finds the registration of a service on a host, or else the first registration of the service.
	    /// </summary>
	    /// <param name="serviceId">
	    /// The service name.
	    /// </param>
	    /// <param name="hostId">
	    /// The preferred host.
	    /// </param>
	    public   RegistrationEntry   GetEntryOrFirst ( string  serviceId, string  hostId )
	    {
            McRegistrationMapLock.EnterReadLock();
            try
            {
                EntryMap   hostMap;

                if ( !McRegistrationMap.TryGetValue(serviceId, out hostMap) )
                {
                    return null;
                }

                RegistrationEntry entry;

                if ( !hostMap.TryGetValue(hostId, out entry) )
                {
                    entry  =  hostMap.First().Value;
                }

                return entry;
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }
	    }

	    /// <summary>
	    /// Gets a copy of all the registrations.
	    /// </summary>
	    /// <returns>
	    /// The ArgMap value containing registration parameters by service name and host.
	    /// </returns>
	    public   ArgMap Snapshot(  )
	    {
            McRegistrationMapLock.EnterReadLock();
            try
            {
                var   result  =  new   ArgMap();

                foreach ( var   entryKvp  in McRegistrationMap )
                {
                    var   argMap  =  new ArgMap();

                    result[entryKvp.Key]  =  argMap;

                    foreach ( var   regEntry  in entryKvp.Value )
                    {
                        argMap[regEntry.Key]  = new ArgMap( regEntry.Value.Arguments() );
                    }
                }

                return
                result;
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }
	    }

	    /// <summary>
	    /// Gets the registrations of a service by host.
	    /// </summary>
	    /// <param name="serviceId">
	    /// The service name.
	    /// </param>
	    /// <returns>
	    /// The registration parameters by host, or null if the service is unknown.
	    /// </returns>
	    public   ArgMap HostSnapshot( string  serviceId )
	    {
            McRegistrationMapLock.EnterReadLock();
            try
            {
                var   result  =  new   ArgMap();
                EntryMap   hostMap;

                if ( !McRegistrationMap.TryGetValue(serviceId, out hostMap) )
                {
                    return null;
                }

                foreach ( var   regEntry  in hostMap )
                {
                    result[regEntry.Key]  =  regEntry.Value.Arguments();
                }

                return
                result;
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }
	    }

	    /// <summary>
	    /// Gets the registrations of a host.
	    /// </summary>
	    /// <param name="hostId">
	    /// The host id to limit the return to.
	    /// </param>
	    /// <param name="filterOutNoRegistrationServices">
	    /// Whether services marked "dontRegister" are left out.
	    /// </param>
	    /// <returns>
	    /// The ArgMap value containing the registrations by service name.
	    /// </returns>
        public   ArgMap   GetSnapshotFor ( string  hostId, bool  filterOutNoRegistrationServices )
	    {
            McRegistrationMapLock.EnterReadLock();
            try
            {
                var   result  =  new   ArgMap();

                foreach ( var   entryKvp  in McRegistrationMap )
                {
                    RegistrationEntry   serviceRegistrationData;

                    if ( ! entryKvp.Value.TryGetValue( hostId, out serviceRegistrationData ) ) continue;
                    var   regParams  =  serviceRegistrationData.Arguments();

                    if ( regParams == null || (filterOutNoRegistrationServices && regParams.GetBool( "dontRegister" ) ) )
                    {
                        continue;
                    }

                    result[entryKvp.Key]  =  regParams;
                }

                return result;
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }
	    }

	    /// <summary>
	    /// Gets the registered services as lists by service type.
	    /// </summary>
	    /// <returns>
	    /// The ArgMap of service type to list of registration parameters.
	    /// </returns>
	    public   ArgMap GetServiceList (  )
	    {
            var   result  =  new ArgMap();

            McRegistrationMapLock.EnterReadLock();
            try
            {
                var   parentId  =  McParentNodeId;

                foreach ( var   entryNameKvp  in McRegistrationMap )
                {
                    foreach ( var   entryKvp  in entryNameKvp.Value )
                    {
                        var   regParams  =  entryKvp.Value.Arguments();

                        if ( regParams.GetBool( "dontRegister" ) )
                        {
                            continue;
                        }

                        regParams  =  new ArgMap( regParams )
                        {
                            [ "addingHost" ]  =  McLocalNodeId
                        };

                        if ( ! regParams.ContainsKey( "parentId" ) )
                        {
                            regParams["parentId"]  =  parentId;
                        }

                        var   svcType  =  regParams.GetString( "svcType", "service" );
                        var   list     =  result.GetArgList( svcType );

                        if ( list == null )
                        {
                            list  =  new ArgList();
                            result[svcType]  =  list;
                        }

                        list.Add( regParams );
                    }
                }
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }

            return
            result;
	    }

	    /// <summary>
	    /// Gets all the mManager entries with the services and plugins registered under them.
	    /// </summary>
	    /// <returns>
	    /// An ArgMap of host id to mManager registration containing its "registrations".
	    /// </returns>
	    public   ArgMap   GetRegistrationTree(  )
	    {
            var   result           =  new ArgMap();

            McRegistrationMapLock.EnterReadLock();

            try
            {
                EntryMap   managerEntries;

                McRegistrationMap.TryGetValue("mManager", out managerEntries);

                if ( managerEntries == null )
                {
                    return
                    result;
                }

                foreach ( var entry in managerEntries)
                {
                    var   dupArg    =  new ArgMap( entry.Value.Arguments() );

                    var   regs      =  new ArgMap
                    {
                        [ "services" ] = new ArgMap(),
                        [ "plugins" ]  = new ArgMap()
                    };

                    dupArg["registrations"]  =  regs;

                    result[entry.Key]        =  dupArg;
                }

                var   localParentId  =  McParentNodeId;

                foreach ( var   entryNameKvp  in McRegistrationMap )
                {
                    if ( entryNameKvp.Key == "mManager" )
                    {
                        continue;
                    }

                    foreach ( var   entryKvp  in entryNameKvp.Value )
                    {
                        var   mRegParams         =  entryKvp.Value.Arguments();
                        var   parentId           =  mRegParams.GetString( "parentId", localParentId );
                        var   containingMManager =  result.GetArgMap( entryKvp.Key ) ?? result.GetArgMap( parentId );

                        if ( containingMManager == null || mRegParams.GetBool( "dontRegister" )  )
                        {
                            continue;
                        }

                        var   registrations      =  containingMManager.GetArgMap("registrations");
                        var   typeRegistrations  =  mRegParams.GetString("svcType") == "mPlugin" ? registrations.GetArgMap("plugins") : registrations.GetArgMap("services");

                        typeRegistrations[mRegParams.GetString("path")] = mRegParams;
                    }
                }

                return
                result;
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }
	    }

        /// <summary>
        /// Gets all the registrations as changes by host.
        /// </summary>
        /// <param name="isRegister">
        /// If true the entries are put under "add", otherwise under "remove".
        /// </param>
        /// <returns>
        /// The ArgMap of host id to changes, each with "replaceAll" set.
        /// </returns>
        public   ArgMap GetDelta ( bool  isRegister )
        {
            var   result        =  new   ArgMap();
            var   register      =  isRegister ? ArgKeys.AddKey : ArgKeys.RemoveKey;

            McRegistrationMapLock.EnterReadLock();
            try
            {
                var parentId = McParentNodeId;

                foreach (var   entryNameKvp in McRegistrationMap)
                {
                    foreach (var   entryKvp in entryNameKvp.Value)
                    {
                        var   hostId        =  entryKvp.Key;
                        var   registration  =  new ArgMap( entryKvp.Value.Arguments() );

                        if ( ! registration.ContainsKey( "parentId" ) )
                        {
                            registration["parentId"]  =  parentId;
                        }

                        if ( registration.GetBool( "dontRegister" ) )
                        {
                            continue;
                        }

                        ArgMap addOrRemove;

                        if ( ! result.TryGetValue<ArgMap>( hostId, out addOrRemove ) )
                        {
                            addOrRemove     =  new ArgMap();
                            result[hostId]  =  addOrRemove;

                            addOrRemove[ArgKeys.ReplaceAllKey]  =  true;
                        }

                        ArgMap   regListMap;

                        if ( ! addOrRemove.TryGetValue<ArgMap>( register, out regListMap ) )
                        {
                            regListMap = new ArgMap();
                            addOrRemove[register]  =  regListMap;
                        }

                        regListMap[entryNameKvp.Key]  =  registration;
                    }
                }
            }
            finally
            {
                McRegistrationMapLock.ExitReadLock();
            }

            return
            result;
        }

	    /// <summary>
	    /// Removes all entries of a host.
	    /// </summary>
	    /// <param name="nodeId">
	    /// The host id to remove entries for.
	    /// </param>
	    /// <returns>
	    /// The removal changes for the host.
	    /// </returns>
	    public   ArgMap   TakeByName ( string  nodeId )
	    {
            var   removal  =  new   ArgMap();

            McRegistrationMapLock.EnterWriteLock();
            try
            {
                foreach ( var entry in McRegistrationMap)
                {
                    var   regEntry  =  entry.Value;
                    RegistrationEntry   value;

                    if ( ! regEntry.TryGetValue( nodeId, out value ) )
                    {
                        continue;
                    }

                    var   regParams  =  value.Arguments();

                    if ( regParams != null )
                    {
                        regEntry.Remove( nodeId );

                        removal[entry.Key]  =  regParams;
                    }
                }

                RemoveEntriesUnlocked( removal );
            }
            finally
            {
                McRegistrationMapLock.ExitWriteLock();
            }

            var   hostChanges  =  new ArgMap
            {
                [ ArgKeys.RemoveKey ]  =  removal
            };

            return
            new ArgMap
            {
                [ nodeId ]  =  hostChanges
            };
	    }

	    /// <summary>
	    /// Clear out the entire directory map.
	    /// </summary>
	    public   void Clear(  )
	    {
            McRegistrationMapLock.EnterWriteLock();
            try
            {
                McRegistrationMap.Clear();
            }
            finally
            {
                McRegistrationMapLock.ExitWriteLock();
            }
	    }

	    /// <summary>
	    /// Sets the parent node.
	    /// </summary>
	    /// <param name="parentNodeId">
	    /// The parent node id.
	    /// </param>
	    public   void SetParentId(  string  parentNodeId )
	    {
            McParentNodeId  =  parentNodeId;
	    }

        private class EntryMap : Dictionary<string, RegistrationEntry>
        {
        }

        private class EntryMapTable : Dictionary<string, EntryMap>
        {
        }
    }

    /// <summary>
    /// Changes that have not yet been sent to the remote agent.
    /// </summary>
    internal class PendingChanges
    {
        private readonly   object   McLock  =  new object();

        /// <summary>
        /// Container for the changes by host.
        /// </summary>
        private readonly   ArgMap   McNewAdditions  =  new ArgMap();

	    /// <summary>
	    /// Adds changes for a host.
	    /// </summary>
	    /// <param name="hostId">
	    /// The host containing the changes
	    /// </param>
	    /// <param name="hostChanges">
	    /// The changes to keep track of.
	    /// </param>
	    public   void MergeHost ( string  hostId, ArgMap  hostChanges ) 
	    {
            lock ( McLock )
            {
                var   foundHost  =  McNewAdditions.GetArgMap( hostId );

                if ( null == foundHost )
                {
                    McNewAdditions[hostId]  =  hostChanges;
                    return;
                }

                foundHost.DeepAdd( hostChanges );
            }
	    }

	    /// <summary>
	    /// Adds changes for several hosts.
	    /// </summary>
	    public   void MergeAll ( ArgMap  changes ) 
	    {
            lock ( McLock )
            {
                McNewAdditions.DeepAdd( changes );
            }
	    }

	    /// <summary>
	    /// Gets the pending changes and clears them.
	    /// </summary>
	    public   ArgMap   Drain(  )
	    {
            lock ( McLock )
            {
                var   result  =  new ArgMap( McNewAdditions );
                McNewAdditions.Clear();
                return  result;
            }
	    }

	    /// <summary>
	    /// Gets the number of hosts with pending changes.
	    /// </summary>
	    public   int   Count(  )
	    {
            lock ( McLock )
            {
                return  McNewAdditions.Count;
            }
	    }
    }

    /// <summary>
    /// String constants for use in ArgMaps that define parameters on the wire in messages.
    /// </summary>
    internal static class ArgKeys
    {
        /// <summary>
        /// Contents to be added to a host.
        /// </summary>
        public const string AddKey = "add";
        /// <summary>
        /// The node that sent the message.
        /// </summary>
        public const string FromKey = "from";
        /// <summary>
        /// ArgMap that contains the hostMap data.
        /// </summary>
        public const string HostIdMapKey = "hostIdMap";
        /// <summary>
        /// Flag indicating whether the request is a full add or an update.
        /// </summary>
        public const string InitialKey = "initial";
        /// <summary>
        /// A String identifying the host the updated data will be applied to.
        /// </summary>
        public const string HostIdKey = "hostId";
        /// <summary>
        /// contents to be removed from a host.
        /// </summary>
        public const string RemoveKey = "remove";
        /// <summary>
        /// Flag specifies a complete replacement of all data of the host.
        /// </summary>
        public const string ReplaceAllKey = "replaceAll";
        /// <summary>
        /// Change count to detect sequence issues.
        /// </summary>
        public const string UpdateNumKey = "updateNum";
    }
}
