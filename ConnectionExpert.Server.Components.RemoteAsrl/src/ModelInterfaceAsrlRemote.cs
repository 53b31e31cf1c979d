/*
 * Holds the settings of a remote serial interface: its host, the LAN names, the remote port, the
 * TCPIP interface it depends on, and the flags for the single device under it. The constructor
 * fills every setting with a default. IsEquivalent matches interfaces by PersistentId. IsSameState
 * also compares every setting, and Clone copies every setting through CopyDataTo.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
namespace ConnectionExpert.Server.Components.RemoteAsrl
{
  public class ModelInterfaceAsrlRemote : ModelInterface
  {
    /// <summary>
    /// The defaults give the remote port "COM1" on LAN "lan", a parent "TCPIP0", and the VISA id
    /// "ASRL2".
    /// </summary>
    private const string Hostname_Default = "";
    private const string LANName_Default = "lan";
    private const string LocalLANName_Default = "lan";
    private const string RemoteSiclIntf_Default = "COM1";
    private const string TcpipInterfaceId_Default = "TCPIP0";
    private const string VisaInterfaceId_Default = "ASRL2";
    /// <summary>
    /// The interface holds a single device, which matches the device's rule that equivalence is
    /// decided by its parent.
    /// </summary>
    private const int deviceCapacity_Default = 1;

    public ModelInterfaceAsrlRemote()
    {
      AgentName = IoAgentModuleAsrlRemote.GetAgentId();
      TulipDriverName = IoAgentModuleAsrlRemote.GetTulipDriverName();
      // The agent module supplies the agent id, the driver name and the export default, so every
      // remote ASRL interface starts with the same values.
      Exported = IoAgentModuleAsrlRemote.GetEnableExportDefault();
      // Devices are not discovered automatically; the device under this interface is defined by
      // the flags below.
      AutoDiscoverDevices = false;
      IsRemoteInterface = true;
      VisaInterfaceId = VisaInterfaceId_Default;
      Hostname = Hostname_Default;
      LANName = LANName_Default;
      LocalLANName = LocalLANName_Default;
      RemoteSiclIntf = RemoteSiclIntf_Default;
      TcpipInterfaceId = TcpipInterfaceId_Default;
      DeviceAutoIdentify = false;
      DeviceStaticallyDefined = false;
      DeviceCapacity = deviceCapacity_Default;
    }

    public string Hostname { get; set; }

    public string LANName { get; set; }

    public string LocalLANName { get; set; }

    public string RemoteSiclIntf { get; set; }

    public string TcpipInterfaceId { get; set; }

    /// <summary>
    /// Holds the auto-identify setting of the child device, which ModelDeviceAsrlRemote reads and
    /// writes.
    /// </summary>
    public bool DeviceAutoIdentify { get; set; }

    public bool DeviceStaticallyDefined { get; set; }

    public override VisaInterfaceType VisaInterfaceType
    {
      get { return VisaInterfaceType.Remote; }
    }

    public override string RequiredParentInterfaceId
    {
      // The interface must sit under the TCPIP interface named here, which is "TCPIP0" by default.
      get { return TcpipInterfaceId; }
    }

    public override bool IsEquivalent(ModelElement element)
    {
      var asrl = element as ModelInterfaceAsrlRemote;

      return asrl != null
             && PersistentId == asrl.PersistentId;
    }

    public override bool IsSameState(ModelElement element)
    {
      var sameState = base.IsSameState(element);
      var asrl = element as ModelInterfaceAsrlRemote;

      // Because IsEquivalent is part of this test, interfaces with different PersistentIds never
      // count as the same state, even when all their settings match.
      var same = asrl != null && IsEquivalent(element)
                 && Hostname == asrl.Hostname
                 && LANName == asrl.LANName
                 && LocalLANName == asrl.LocalLANName
                 && RemoteSiclIntf == asrl.RemoteSiclIntf
                 && TcpipInterfaceId == asrl.TcpipInterfaceId
                 && DeviceAutoIdentify == asrl.DeviceAutoIdentify
                 && DeviceStaticallyDefined == asrl.DeviceStaticallyDefined;

      return sameState && same;
    }

    public override ModelElement Clone()
    {
      var element = new ModelInterfaceAsrlRemote();
      CopyDataTo(element);

      return element;
    }

    protected override void CopyDataTo(ModelElement element)
    {
      base.CopyDataTo(element);
      var asrl = element as ModelInterfaceAsrlRemote;
      if (asrl == null)
      {
        return;
      }

      // string.Copy throws on null, so all five strings must be non-null before cloning; the
      // constructor's defaults ensure this unless a null is assigned later.
      asrl.Hostname = string.Copy(Hostname);
      asrl.LANName = string.Copy(LANName);
      asrl.LocalLANName = string.Copy(LocalLANName);
      asrl.RemoteSiclIntf = string.Copy(RemoteSiclIntf);
      asrl.TcpipInterfaceId = string.Copy(TcpipInterfaceId);
      asrl.DeviceAutoIdentify = DeviceAutoIdentify;
      asrl.DeviceStaticallyDefined = DeviceStaticallyDefined;
    }
  }
}
