namespace ConnectionExpert.Server.Components.RemoteIoServer
{
  using ConnectionExpert.Framework;
  using ConnectionExpert.Server.Framework;


  public class ModelInterfaceRemoteIoServer : ModelInterface
  {
    // Default values for specific attributes
    private const bool KeepAlives_default = true;
    private const bool LogErrors_default = true;
    private const bool LogLocksAndConns_default = false;
    private const int MaxReadBufferSizeKb_default = 64;
    private const int SiclInfinity_default = 120;
    private const bool AutoStart_default = false;
    private const bool RemoteIoServerIsRunning_default = false;

    public ModelInterfaceRemoteIoServer()
    {
      // These are always set because they cannot be changed.
      AgentName = IoAgentModuleRemoteIoServer.GetAgentId();
      TulipDriverName = IoAgentModuleRemoteIoServer.GetTulipDriverName();

      Exported = IoAgentModuleRemoteIoServer.GetEnableExportDefault();

      // Autodiscover and Autopoll of devices is not supported 
      AutoDiscoverDevices = false;
      AutoPollForDevices = false;

      // Settings applicable only to this interface type
      KeepAlives = KeepAlives_default;
      LogErrors = LogErrors_default;
      LogLocksAndConns = LogLocksAndConns_default;
      MaxReadBufferSizeKb = MaxReadBufferSizeKb_default;
      SiclInfinity = SiclInfinity_default;
      AutoStart = AutoStart_default;
      RemoteIoServerIsRunning = RemoteIoServerIsRunning_default;
    }

    // Properties
    public bool KeepAlives { get; set; }
    public bool LogErrors { get; set; }
    public bool LogLocksAndConns { get; set; }
    public int MaxReadBufferSizeKb { get; set; }
    public int SiclInfinity { get; set; }
    public bool AutoStart { get; set; }
    public bool RemoteIoServerIsRunning { get; set; }

    // Overridables
    public override VisaInterfaceType VisaInterfaceType { get { return VisaInterfaceType.RemoteIoServer; } }

    public override bool IsEquivalent(ModelElement element)
    {
      var intf = element as ModelInterfaceRemoteIoServer;

      return intf != null;
    }

    public override bool IsSameState(ModelElement element)
    {
      bool isSameStateBase = base.IsSameState(element);

      var intfRemoteIo = element as ModelInterfaceRemoteIoServer;

      bool isSameStateRemoteIo = intfRemoteIo != null &&
          KeepAlives == intfRemoteIo.KeepAlives &&
          LogErrors == intfRemoteIo.LogErrors &&
          LogLocksAndConns == intfRemoteIo.LogLocksAndConns &&
          MaxReadBufferSizeKb == intfRemoteIo.MaxReadBufferSizeKb &&
          SiclInfinity == intfRemoteIo.SiclInfinity &&
          AutoStart == intfRemoteIo.AutoStart &&
          RemoteIoServerIsRunning == intfRemoteIo.RemoteIoServerIsRunning;

      return isSameStateBase && isSameStateRemoteIo;
    }

    /// <summary>
    /// Clone makes a new instance of this kind of object and
    /// copies the values from this instance into it.
    /// </summary>
    /// <returns>new object instance as ModelElement base class type</returns>
    public override ModelElement Clone()
    {
      var element = new ModelInterfaceRemoteIoServer();
      this.CopyDataTo(element);

      return element;
    }

    /// <summary>
    /// CopyDataTo does a data copy from this instance to a passed instance
    /// </summary>
    /// <param name="element"></param>
    protected override void CopyDataTo(ModelElement element)
    {
      base.CopyDataTo(element);

      var intfc = element as ModelInterfaceRemoteIoServer;
      if (intfc == null)
      {
        return;
      }

      intfc.KeepAlives = this.KeepAlives;
      intfc.LogErrors = this.LogErrors;
      intfc.LogLocksAndConns = this.LogLocksAndConns;
      intfc.MaxReadBufferSizeKb = this.MaxReadBufferSizeKb;
      intfc.SiclInfinity = this.SiclInfinity;
      intfc.AutoStart = this.AutoStart;
      intfc.RemoteIoServerIsRunning = this.RemoteIoServerIsRunning;
    }
  }
}
