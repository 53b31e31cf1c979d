using System.Collections.Generic;
using ConnectionExpert.Framework;

namespace ConnectionExpert.DataContracts
{
    /// <summary>
    /// Extra data attached to an instrument. "Name" travels in the JSON so the client can
    /// load the concrete type again with Type.GetType.
    /// </summary>
    public class DataPackage : DataModelBase
    {
        public string Name
        {
            get { return GetType().FullName + ", " + GetType().Assembly.GetName().Name; }
        }
    }

    /// <summary>
    /// Package made by an agent's instrument extension converter.
    /// </summary>
    public class InstrumentDataPackage : DataPackage
    {
    }

    public class InstrumentLanDataPackage : InstrumentDataPackage
    {
    }

    public class InstrumentSdiDataPackage : InstrumentDataPackage
    {
        public bool IsSdi { get; set; }
    }

    public class InstrumentModuleDataPackage : InstrumentDataPackage
    {
        public int ChassisNumber { get; set; }

        public int SlotNumber { get; set; }

        public int SlotOffset { get; set; }

        public int BusNumber { get; set; }

        public int DeviceNumber { get; set; }

        public int FunctionNumber { get; set; }

        public string RawModelName { get; set; }
    }

    public class InstrumentInfoDataPackage : DataPackage
    {
        public InstrumentDescriptor Descriptor { get; set; }
    }

    public class InstrumentAliasDataPackage : DataPackage
    {
        public List<RawAliasModel> Aliases { get; set; } = new List<RawAliasModel>();
    }

    public class InstrumentDriverDataPackage : DataPackage
    {
        public List<RawDriverModel> Drivers { get; set; } = new List<RawDriverModel>();

        public List<RawSfpModel> Sfps { get; set; } = new List<RawSfpModel>();

        public InstrumentDriverDescriptor DriverDescriptor { get; set; }
    }
}
