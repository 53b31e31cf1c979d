/*
 * Models a serial-port (ASRL) instrument reached through a remote interface, and keeps most of its
 * settings on that parent interface rather than on the device. The AutoIdentify and
 * StaticallyDefined setters pass their values to a parent of type ModelInterfaceAsrlRemote, and
 * the AutoIdentify getter reads the value back from that parent. Equivalence, the instrument key
 * and the generated SICL and VISA addresses all come from the parent. A device with no such parent
 * therefore has empty addresses and is equivalent to nothing.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Components.ASRL;
using ConnectionExpert.Server.Framework;
namespace ConnectionExpert.Server.Components.RemoteAsrl
{
  public class ModelDeviceAsrlRemote : ModelDevice
  {
    public ModelDeviceAsrlRemote()
    {
      // The device takes the same agent id as its interface, so the remote ASRL agent claims both.
      AgentName = IoAgentModuleAsrlRemote.GetAgentId();
      FavoriteConnection = true;
    }

    public override bool AutoIdentify
    {
      get
      {
        // The base value is the fallback only when the parent is not a remote ASRL interface;
        // otherwise the parent's DeviceAutoIdentify wins.
        var autoIdentify = base.AutoIdentify;
        var asrlInterface = Parent as ModelInterfaceAsrlRemote;
        if (asrlInterface != null)
        {
          autoIdentify = asrlInterface.DeviceAutoIdentify;
        }

        return autoIdentify;
      }
      set
      {
        // Without a remote ASRL parent the assigned value is dropped, and the getter keeps
        // returning the base value.
        var asrlInterface = Parent as ModelInterfaceAsrlRemote;
        if (asrlInterface != null)
        {
          asrlInterface.DeviceAutoIdentify = value;
          base.AutoIdentify = value;
        }
      }
    }

    public override bool StaticallyDefined
    {
      get
      {
        // The getter returns true in every case, whatever was last assigned.
        var staticallyDefined = true;
        var device = Parent as ModelInterfaceAsrl;
        if (device != null)
        {
          device.DeviceStaticallyDefined = staticallyDefined;
        }

        return staticallyDefined;
      }
      set
      {
        // The value is stored on the base and mirrored onto a remote ASRL parent, so the interface
        // and the device agree.
        base.StaticallyDefined = value;
        var device = Parent as ModelInterfaceAsrlRemote;
        if (device != null)
        {
          device.DeviceStaticallyDefined = value;
        }
      }
    }

    public override bool IsEquivalent(ModelElement element)
    {
      var device = element as ModelDeviceAsrlRemote;
      var result = false;
      if (device != null)
      {
        // Identity comes from the parent's PersistentId, so two remote devices under the same
        // interface count as the same device, and a device with no parent is never equivalent.
        if (Parent != null && device.Parent != null && Parent.PersistentId == device.Parent.PersistentId)
        {
          result = true;
        }
      }

      return result;
    }

    public override bool IsSameState(ModelElement element)
    {
      var sameState = base.IsSameState(element);
      var same = false;
      var device = element as ModelDeviceAsrlRemote;
      if (device != null)
      {
        // Both parent names are compared as well, so a device that moved to a different parent is
        // not in the same state.
        same = VisaName == device.VisaName
              && SiclAddress == device.SiclAddress
              && AutoIdentify == device.AutoIdentify
              && StaticallyDefined == device.StaticallyDefined
              && (device.LastKnownParentVisaName == LastKnownParentVisaName
                 && device.LastKnownParentSiclInterfaceId == LastKnownParentSiclInterfaceId);
      }

      return sameState && same;
    }

    public override ModelElement Clone()
    {
      var element = new ModelDeviceAsrlRemote();
      CopyDataTo(element);

      return element;
    }

    public string BuildSiclAddress()
    {
      var address = string.Empty;
      var asrlInterface = Parent as ModelInterfaceAsrlRemote;
      if (asrlInterface != null)
      {
        // For example, a LANName of "lan" gives "lan,488".
        address = string.Format("{0},488", asrlInterface.LANName);
      }

      return address;
    }

    public string BuildVisaAddress()
    {
      var address = string.Empty;
      var asrlInterface = Parent as ModelInterfaceAsrlRemote;
      if (asrlInterface != null)
      {
        // With the default VisaInterfaceId this gives "ASRL2::INSTR".
        address = string.Format("{0}::INSTR", asrlInterface.VisaInterfaceId);
      }

      return address;
    }
    protected override void CopyDataTo(ModelElement element)
    {
      base.CopyDataTo(element);

      var asrlDevice = element as ModelDeviceAsrlRemote;

      if (asrlDevice == null)
      {
        return;
      }

      // These values go through the target's setters, so they also reach the target's parent if
      // that parent is a remote ASRL interface.
      asrlDevice.AutoIdentify = AutoIdentify;
      asrlDevice.StaticallyDefined = StaticallyDefined;
    }

    public override string InstrumentKey
    {
      get
      {
        // With no parent, the empty id is combined with the base key.
        var parentPersistentId = Parent != null ? Parent.PersistentId : string.Empty;
        return StringExtensions.Combine(base.InstrumentKey, parentPersistentId);
      }
    }
  }
}
