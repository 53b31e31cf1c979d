/*
 * Connects the remote IO server to the instrument model: it turns persisted name/value records
 * into ModelInterfaceRemoteIoServer objects and back, supplies a default interface when none is
 * configured, and keeps the server's running state and the model in step. Initialize must run
 * first, because it registers this object under its service contracts and resolves the nonconfig
 * store that ReconstituteInterface needs. DoVerify pushes the model's running flag to
 * RemoteIoServerStateManagement on every call except the first. StartBackgroundProcessing starts
 * the server when AutoStart is set, then polls the live state every ten seconds and publishes each
 * change.
 */
namespace ConnectionExpert.Server.Components.RemoteIoServer
{
  using ConnectionExpert.Server.Framework;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Connectivity.Common;
  using System.Threading;
  using System.Threading.Tasks;

  using ConnectionExpert.Framework;
  using ConnectionExpert.Native;

  /// <summary>
  /// One object serves every contract listed here, so discovery, verification, persistence, manual
  /// add and background polling all share the same fields and the static start-up flag.
  /// </summary>
  public class IoAgentModuleRemoteIoServer : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, IDiscoveryBackgroundProcess
  {
    /// <summary>
    /// Registry that Initialize adds this object to, once per contract.
    /// </summary>
    private readonly IServiceCollection mServices;
    /// <summary>
    /// Used to look up the nonconfig store, the instrument repository and the notification
    /// publisher when they are needed, not in the constructor.
    /// </summary>
    private readonly IServiceProvider mServiceProvider;
    private readonly ILogger mLogger;
    /// <summary>
    /// Null until Initialize runs, and ReconstituteInterface dereferences it whenever a record
    /// lacks AutoStartIOServer.
    /// </summary>
    private INonconfigDataStore _nonconfigDataManager;

    ///<summary>
    ///Creates and initializes an instance of the Remote Io Server service.
    ///</summary>
    public IoAgentModuleRemoteIoServer(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
    {
      if (services == null)
      {
        throw new ArgumentNullException("services");
      }
      if (serviceProvider == null)
      {
        throw new ArgumentNullException("serviceProvider");
      }
      mServiceProvider = serviceProvider;
      mServices = services;
      // loggerFactory is not null-checked like the other two arguments, so a null factory fails
      // here with a NullReferenceException.
      mLogger = loggerFactory.CreateLogger<IoAgentModuleRemoteIoServer>();
    }

    private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceRemoteIoServer).Name;

    // These values are used within this file
    // Other addressable items
    private const string RemoteIoServerVisaInterfaceId = "LAN_SERVER";
    private const string RemoteIoServerSiclInterfaceId = "LAN_Server";
    private const VisaInterfaceType RemoteIoServerVisaInterfaceType = VisaInterfaceType.RemoteIoServer;
    private const string RemoteIoServerIntfSection = "INTF299";

    /// <summary>
    /// Static, so it is shared by every instance. The first DoVerify call in the process clears it
    /// and skips pushing state.
    /// </summary>
    private static bool isStartUp = true;

    // These static values form the contract between this file and
    // its various users in other projects.
    // First, ones that are utilized in the UI, Context menus and the
    // Discovery Manager CS class
    public static string GetAgentId() { return "IoAgentRemoteIoServer"; }
    public static string GetTulipDriverName() { return "RemoteIOServer"; }
    public static string GetVisaIntfTypeString() { return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.RemoteIoServer); }
    public static bool GetEnableExportDefault() { return false; }
    public static int GetAutoConfigPriority() { return 2000; }

    // IIoAgent
    public override string AgentId
    {
      get { return GetAgentId(); }
    }
    public override DiscoveryStage Stage
    {
      get { return KnownDiscoveryStages.DiscoveryLocal; }
    }

    /// <summary>
    /// For this module, Initialize() will advertise our avaibility as a Discovery Agent,
    /// based on the INterfaceAgent contract
    /// </summary>
    public override void Initialize()
    {
      // AgentName and AgentId both return GetAgentId, so all six registrations use the same key.
      mServices.TryRegisterInstance(AgentName, (IManuallyAdd)this);
      mServices.TryRegisterInstance(AgentName, (IDiscoveryBackgroundProcess)this);

      mServices.TryRegisterInstance(AgentId, (IIoAgent)this);
      mServices.TryRegisterInstance(AgentId, (IDiscoveryStrategy)this);
      mServices.TryRegisterInstance(AgentId, (IInterfaceAgent)this);
      mServices.TryRegisterInstance(AgentId, (IVerifyStrategy)this);

      _nonconfigDataManager = mServiceProvider.GetService<INonconfigDataStore>();
    }

      // IDiscoveryStrategy members
      public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
      {
          var discoveredElements = new List<ModelElement>();

          // Any other root type yields an empty list, so only this interface type is rediscovered,
          // as a clone of itself.
          var discoveryRootInterface = discoveryRoot as ModelInterfaceRemoteIoServer;
          if (discoveryRootInterface != null)
          {
              // we don't actually do anything for discovery, this interface is
              // always "known" even when not configured
              var intf = discoveryRootInterface.Clone() as ModelInterfaceRemoteIoServer;
              discoveredElements.Add(intf);
              mLogger.LogInformation($@"DoDiscovery of {discoveryRoot.VisaName} called");
          }

          return discoveredElements;
      }

    #region IInterfaceAgent
    public string AgentName { get { return GetAgentId(); } }
    public string VisaIntfaceType { get { return GetVisaIntfTypeString(); } }
    public bool EnableExportDefault { get { return GetEnableExportDefault(); } }
    public int AutoConfigurePriority { get { return GetAutoConfigPriority(); } }

    public bool CanReconstitute(InterfaceDataRecord raw)
    {
      // "Interface" key on a configfile NVpair
      string intfName = raw.GetString("Interface");
      // Legacy interface names are mapped onto the driver name, so a record whose Interface is
      // "aglansvr" is accepted. The comparison is case-sensitive, so "RemoteIoServer" (lower-case
      // "o") would be rejected.
      if (intfName == "agRemoteIOServer" ||
        intfName == "aglansvr" ||
        intfName == "agtRemoteIOServer")
      {
        // sics file can have RemoteIoServer but we only support it
        // as reference
        intfName = GetTulipDriverName();
      }
      bool canReconstitute = false;

      if (intfName == GetTulipDriverName())
      {
        canReconstitute = true;
      }

      return canReconstitute;
    }

    public bool CanReconstitute(DeviceDataRecord raw)
    {
      // IoAgentModuleRemoteIoServer does not handle devices
      return false;
    }

    /// <summary>
    /// Returns null for a null record or for one whose Interface value CanReconstitute rejects, and
    /// ConstructElement passes that null on.
    /// </summary>
    public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
    {
      if (raw == null)
      {
        return null;
      }
      if (!CanReconstitute(raw))
      {
      	return null;
      }
      var intfc = new ModelInterfaceRemoteIoServer();

      // common, available always
      ExtractCommonInterfacePropertiesFromNVPairs(raw, intfc);

      // First-brought-online intfcs will never have this key.
      if (string.IsNullOrEmpty(raw.GetString("AgentName")))
      {
        intfc.AgentName = this.AgentId;
      }

      intfc.TulipDriverName = GetTulipDriverName();
      intfc.KeepAlives = raw.GetBool("keepalives");
      intfc.LogErrors = raw.GetBool("log_errors");
      intfc.LogLocksAndConns = raw.GetBool("log_locks_conns");
      intfc.MaxReadBufferSizeKb = raw.GetInt("MaxReadBufferSizeKb");
      intfc.SiclInfinity = raw.GetInt("sicl_infinity");
      intfc.RemoteIoServerIsRunning = raw.GetBool("RemoteIoServerIsRunning");

      // move value from nonconfigdatafile to NV Pairs:
      if (string.IsNullOrEmpty(raw.GetProperty("AutoStartIOServer", string.Empty)))
      {
        NonconfigData nonconfig = _nonconfigDataManager.GetNonconfigData();

        string autostart = nonconfig.GetDorbelioInfo("AutoStartIOServer", false.ToString());
        raw.AddProperty("AutoStartIOServer", autostart); // for subsequent extraction

        nonconfig.DeleteDorbelioInfo("AutoStartIOServer");
        _nonconfigDataManager.SaveNonconfigData(nonconfig);
      }
      intfc.AutoStart = raw.GetBool("AutoStartIOServer");

      // Cleared because the object now matches its persisted form, unlike AutoConfigure's new
      // interface, which is marked dirty.
      intfc.Dirty = false;

      return intfc;
    }

    public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
    {
      // IoAgentModuleRemoteIoServer does not handle devices
      return null;
    }

    /// <summary>
    /// Writes the same keys that ReconstituteInterface reads, so a round trip keeps the interface's
    /// settings.
    /// </summary>
    public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
    {
      if (intfc == null)
      {
        return null;
      }

      var intfcDataRecord = new InterfaceDataRecord(intfc.PersistentId);

      if (intfc != null)
      {
        AddCommonInterfacePropertiesAsNVPairs(intfc, intfcDataRecord);
        intfcDataRecord.AddProperty("AgentName", this.AgentId);
        intfcDataRecord.AddProperty("VisaIntfType", this.VisaIntfaceType);
      }

      var intfc1 = intfc as ModelInterfaceRemoteIoServer;
      if (intfc1 != null)
      {
        intfcDataRecord.AddProperty("keepalives", intfc1.KeepAlives.ToString());
        intfcDataRecord.AddProperty("log_errors", intfc1.LogErrors.ToString());
        intfcDataRecord.AddProperty("log_locks_conns", intfc1.LogLocksAndConns.ToString());
        intfcDataRecord.AddProperty("MaxReadBufferSizeKb", intfc1.MaxReadBufferSizeKb.ToString());
        intfcDataRecord.AddProperty("sicl_infinity", intfc1.SiclInfinity.ToString());
        intfcDataRecord.AddProperty("AutoStartIOServer", intfc1.AutoStart.ToString());

        // The stored running flag comes from the live server state, not from the model property.
        bool running = RemoteIoServerStateManagement.GetRemoteIoServerRunningState();
        intfcDataRecord.AddProperty("RemoteIoServerIsRunning", running.ToString());

        intfcDataRecord.AddProperty("IntfSection", RemoteIoServerIntfSection);
      }

      return intfcDataRecord;
    }

    public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
    {
      // IoAgentModuleRemoteIoServer does not handle devices
      return null;
    }

    /// <summary>
    /// With no configured interface, returns one new dirty default with logical unit 200. Otherwise
    /// returns the first existing instance with its running flag forced to false, so the next
    /// DoVerify call will stop the server if it is running.
    /// </summary>
    public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
    {
      var element = new List<ModelInterface>();

      if (!IsInterfaceConfigured(model))
      {
        var intfc = new ModelInterfaceRemoteIoServer();
        intfc.Dirty = true;

        intfc.LogicalUnit = "200";
        intfc.VisaInterfaceId = RemoteIoServerVisaInterfaceId;
        intfc.SiclInterfaceId = RemoteIoServerSiclInterfaceId;

        element.Add(intfc);

        var rioserv = intfc as ModelInterfaceRemoteIoServer;
        if (rioserv != null)
        {
          mLogger.LogInformation($@"adding {rioserv}");
        }
      }
      else
      {
          // make sure the "Connection Expert Settings" matches what SICL has been set at boot
          var instances = model.GetInterfacesOfVisaType(VisaInterfaceType.RemoteIoServer);
          if (instances.ToList().Count > 0)
          {
            var rioserv = instances.ToList()[0] as ModelInterfaceRemoteIoServer;
            rioserv.RemoteIoServerIsRunning = false;
            element.Add(rioserv);
          }
      }
      mLogger.LogInformation($@"returned count = {element.Count}");
      if (element.Count > 0)
      {
        foreach (ModelInterface e in element)
        {
          mLogger.LogInformation($@"interface {e}");
        }
      }

      return element;
    }

    /// <summary>
    /// Scans all interfaces and returns true at the first remote IO server interface owned by this
    /// agent id. A null model counts as not configured.
    /// </summary>
    private bool IsInterfaceConfigured(IInstrumentRepository model)
    {
      bool isConfigured = false;

      if (model != null)
      {
        foreach (ModelElement element in model.GetInterfaces())
        {
          var intfc = element as ModelInterfaceRemoteIoServer;
          if (intfc != null)
          {
            if (intfc.AgentName == GetAgentId())
            {
              isConfigured = true;
              break;
            }
          }
        }
      }

      return isConfigured;
    }
    #endregion IInterfaceAgent

    #region IVerifyStrategy
    /// <summary>
    /// The result is a clone, always marked Verified. Failed stays true, with a reason logged,
    /// unless the element is a remote IO server interface.
    /// </summary>
    public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
    {
      ModelElement newModelObject = element.Clone();
      newModelObject.Verified = true;
      newModelObject.Failed = true;

      if (newModelObject is ModelInterfaceRemoteIoServer)
      {
        newModelObject.Failed = false;

        // for first update of app bring up, EMG passes inbound R-L state as is - we take precedence on first pass
        if (isStartUp)
        {
            isStartUp = false;
        }
        else
        {
            RemoteIoServerStateManagement.SetRemoteIoServerRunningState((newModelObject as ModelInterfaceRemoteIoServer).RemoteIoServerIsRunning);
        }
      }
      else
      {
        newModelObject.FailedReason = $@"{element.GetType().Name} not a valid element type.";
        mLogger.LogError(newModelObject.FailedReason);
      }

      mLogger.LogInformation($@"{newModelObject} Verified = {newModelObject.Verified}, Failed = {newModelObject.Failed}");
      return newModelObject;
    }
    #endregion IVerifyStrategy

    #region IManualAdd
    public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
    {
      return new List<string>();
    }

    public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
    {
      return new MetaDictionary();
    }

    /// <summary>
    /// Copies every string key of the add parameters into a fresh record, then reuses
    /// ReconstituteInterface, so the parameters must include a recognised Interface value or the
    /// result is null.
    /// </summary>
    public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
    {
      var keys = (parameters as IMetaDictionary).GetDeepKeys();

      // create DataRecord
      var intfDataRecord = new InterfaceDataRecord(parameters.GetString("PersistentId", String.Empty));
      foreach (var key in keys)
      {
        // Keys that are not strings are skipped.
        var keyStr = key as string;
        if (keyStr != null)
        {
          var value = parameters.GetString(keyStr);
          intfDataRecord.AddProperty(keyStr, value);
        }
      }

      return ReconstituteInterface(intfDataRecord);
    }
    #endregion IManualAdd

    #region IManualEdit
    public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
    {
      return new List<string>();
    }

    /// <summary>
    /// Uses only the first element owned by this agent. The result holds DeviceIdentifier set to
    /// its VISA interface id plus every property that CreateInterfaceRepresentation writes. With no
    /// element, the result is empty.
    /// </summary>
    public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
    {
      var parameters = new MetaDictionary();

      var tmp = model.GetElementsForAgent("IoAgentRemoteIoServer");

      if (!tmp.Any())
      {
        return parameters;
      }

      var useOnlyOne = tmp.FirstOrDefault() as ModelInterfaceRemoteIoServer;
      if (useOnlyOne != null)
      {
        parameters["DeviceIdentifier"] = useOnlyOne.VisaInterfaceId;
        var data = CreateInterfaceRepresentation(useOnlyOne);
        foreach (var prop in data.GetAllPropertyNames())
        {
          parameters[prop] = data.GetProperty(prop);
        }
      }

      return parameters;
    }
    #endregion IManualEdit

    #region IManualDelete
    public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
    {
      // there are no devices for this module
      return new List<ModelElement>();
    }
    #endregion IManualDelete

    #region IDiscoveryBackground
    /// <summary>
    /// Brings the server in line with the persisted AutoStart flag once, logging an error if the
    /// repository or this agent's element is missing, then starts the polling task.
    /// </summary>
    public void StartBackgroundProcessing(System.Threading.CancellationToken token)
    {
        // Need to make sure RemoteIoServer's state matches that of SICL, if driver is configured.

        // access to the instrument repository:
        IInstrumentRepository instrumentRepository = mServiceProvider.GetService<IInstrumentRepository>();
        if (instrumentRepository != null)
        {
          var elements = instrumentRepository.GetElementsForAgent(this.AgentName);
          if (elements.Any())
          {
            var modelInterfaceRemoteIoServer = elements.FirstOrDefault() as ModelInterfaceRemoteIoServer;
            if (modelInterfaceRemoteIoServer != null)
            {
              // only setting to start; turning off happens during server shut down and IOLIBs already takes care of that
              if (modelInterfaceRemoteIoServer.AutoStart)
              {
                RemoteIoServerStateManagement.SetRemoteIoServerRunningState(modelInterfaceRemoteIoServer.AutoStart);
              }

              mLogger.LogInformation($@"RemoteIoServer state set to {modelInterfaceRemoteIoServer.AutoStart.ToString()}");
            }
          }
          else
          {
            mLogger.LogError($@"{AgentName} not found in InstrumentRepository.");
          }
        }
        else
        {
          mLogger.LogError("Unable to access InstrumentRepository.");
        }

        // The task runs until the token is cancelled, and nothing waits on it.
        var t = Task.Factory.StartNew(() =>
      {
        TimedDiscovery(token);
      });
    }

    /// <summary>
    /// Takes the live state as a baseline and then publishes only transitions. For example, with a
    /// baseline of false and the server started later, the next tick publishes RemoteIoServerStatus
    /// = true and moves the baseline to true, so one notification goes out per change.
    /// </summary>
    protected void TimedDiscovery(CancellationToken cancellationToken)
    {
      string stepId = null;
      if (mLogger != null)
      {
        stepId = "RemoteIoServer.TimedDiscovery";
        mLogger.LogInformation($@"TimedDiscovery thread started.");
      }

      bool running = RemoteIoServerStateManagement.GetRemoteIoServerRunningState();

      TimeSpan delayTime = TimeSpan.FromSeconds(10);

      // WaitOne returns false after a ten-second timeout, which runs one check, and returns true
      // once the token is cancelled, which ends the loop.
      while (!cancellationToken.WaitHandle.WaitOne(delayTime))
      {
        try
        {
          var current = RemoteIoServerStateManagement.GetRemoteIoServerRunningState();

          if (current != running)
          {
            MetaDictionary value = new MetaDictionary();
            ((Dictionary<string, object>)value)["RemoteIoServerStatus"] = current;
            mServiceProvider.GetService<INotificationPublisher>().Publish("AceRemoteIoServerStatus", value);
            // Updated only after Publish returns. If publishing throws, the baseline is unchanged
            // and the next tick tries again.
            running = current;
          }
        }
        catch (Exception ex)
        {
          // A failed check is logged, and polling continues.
          mLogger?.LogError($@"TimedDiscovery state check failed: {ex}");
        }
      }

      if (mLogger != null)
      {
        mLogger.LogInformation($@"=== TimedDiscovery thread finished.", stepId);
      }
    }

    /// <summary>
    /// Pause and Resume do nothing, so polling goes on while discovery is paused.
    /// </summary>
    public void Pause()
    {
    }
    public void Resume()
    {
    }
    #endregion IDiscoveryBackground
  }
}
