/*
 * Holds the description of one PXI peripheral module: vendor and model identity, PCI bus, device
 * and function location, slot and chassis placement, link widths, and a set of integer flags. Two
 * constructors give every field a start value. The DeviceInfo constructor copies identity and
 * location from the device, or uses placeholders when it is null, and the parameterless one uses
 * placeholders throughout. After construction, all state changes through plain property setters,
 * and no member checks that related fields agree with each other.
 */
#region PXIPeripheralModule

using System.Collections;

namespace Dorbelio.GartaLin.Connectivity
{
    /// <summary>
    /// A mutable data holder. The ArrayList getters return the stored list itself, so a caller that
    /// adds to the returned list changes this module's list directly.
    /// </summary>
    public class PXIPeripheralModule
    {
        private string m_vendor;
        private string m_model;
        private int m_modelInstance;
        private string m_instanceName;
        private string m_addressInfo;
        /// <summary>
        /// Both link width fields start at -1 in both constructors and stay there until a caller
        /// sets them.
        /// </summary>
        private int m_PeripheralModuleLinkWidthMax;
        private int m_bus_um;
        /// <summary>
        /// Bus, device, function and slot numbers start at -1 when no device is given, while the
        /// interface number starts at 0.
        /// </summary>
        private int m_dev_num;
        private int m_fun_num;
        private int m_intf_num;
        private int m_PeripheralModuleLinkWidthNegotiated;
        private int m_slot_num;
        private string m_slot_path;
        /// <summary>
        /// Most int fields from here on are used as flags, and the shown code only stores 0 or 1 in
        /// them.
        /// </summary>
        private int m_verified;
        /// <summary>
        /// The ArrayList fields are untyped, and this class puts no rule on what their elements
        /// are.
        /// </summary>
        private ArrayList m_moduleDesc;
        private int m_vendor_ID;
        private int m_model_ID;
        private int m_isPXIExpress;
        private int m_chassis_num;
        private ArrayList m_resourceList;
        private int m_isKeysightDev;
        private int m_driverInstalled;
        private int m_isSimulated;
        private int m_isVisible;
        private int m_PCIRootBus;
        private ArrayList m_functionList;
        /// <summary>
        /// Starts as an empty string rather than null in both constructors.
        /// </summary>
        private string m_descriptionFile;
        private bool m_isPXI4Module;
        /// <summary>
        /// Kept separately from m_functionList, and neither constructor nor any setter derives one
        /// from the other, so a caller that changes one must update the other itself.
        /// </summary>
        private string m_functionListStr;
        private string m_ppiPath;
        private int m_mergeToChassis;
        private int m_supportedByKtVisa;
        private string m_occupiedSlotList;
        private int m_slotOffset;
        private int m_needStateUpdate;
        private int m_endpointIndex;
        private int m_isReported;
        private int m_numOfEndpoints;
        private int m_isPrimary;

        public string FunctionListStr
        {
            get { return m_functionListStr; }
            set { m_functionListStr = value; }
        }

        public bool IsPXI4Module
        {
            get { return m_isPXI4Module; }
            set { m_isPXI4Module = value; }
        }

        public string DescriptionFile
        {
            get { return m_descriptionFile; }
            set { m_descriptionFile = value; }
        }

        /// <summary>
        /// The setter replaces the list reference outright and does not refresh FunctionListStr.
        /// </summary>
        public ArrayList FunctionList
        {
            get { return m_functionList; }
            set { m_functionList = value; }
        }

        public int PCIRootBus
        {
            get { return m_PCIRootBus; }
            set { m_PCIRootBus = value; }
        }

        public int Intf_num
        {
            get { return m_intf_num; }
            set { m_intf_num = value; }
        }

        public int IsVisible
        {
            get { return m_isVisible; }
            set { m_isVisible = value; }
        }

        public string AddressInfo
        {
            get { return m_addressInfo; }
            set { m_addressInfo = value; }
        }

        public int IsSimulated
        {
            get { return m_isSimulated; }
            set { m_isSimulated = value; }
        }

        public int DriverInstalled
        {
            get { return m_driverInstalled; }
            set { m_driverInstalled = value; }
        }

        public int IsKeysightDev
        {
            get { return m_isKeysightDev; }
            set { m_isKeysightDev = value; }
        }

        /// <summary>
        /// When built from a DeviceInfo, this holds whatever device.ResourceList returned rather
        /// than a new list.
        /// </summary>
        public ArrayList ResourceList
        {
            get { return m_resourceList; }
            set { m_resourceList = value; }
        }

        /// <summary>
        /// Reads and writes the field m_bus_um.
        /// </summary>
        public int Bus_num
        {
            get { return m_bus_um; }
            set { m_bus_um = value; }
        }

        public int Dev_num
        {
            get { return m_dev_num; }
            set { m_dev_num = value; }
        }

        public int Fun_num
        {
            get { return m_fun_num; }
            set { m_fun_num = value; }
        }

        public string Slot_path
        {
            get { return m_slot_path; }
            set { m_slot_path = value; }
        }

        public int Chassis_num
        {
            get { return m_chassis_num; }
            set { m_chassis_num = value; }
        }

        public int IsPXIExpress
        {
            get { return m_isPXIExpress; }
            set { m_isPXIExpress = value; }
        }

        public int Vendor_ID
        {
            get { return m_vendor_ID; }
            set { m_vendor_ID = value; }
        }

        public int Model_ID
        {
            get { return m_model_ID; }
            set { m_model_ID = value; }
        }

        public int IsAxie()
        {
            return 0;
        }

        public string Vendor
        {
            get
            {
                return m_vendor;
            }
            set { m_vendor = value; }
        }

        public string Model
        {
            get
            {
                return m_model;
            }
            set { m_model = value; }
        }

        /// <summary>
        /// Starts at 1 when built from a DeviceInfo and at 0 otherwise.
        /// </summary>
        public int ModelInstance
        {
            get { return m_modelInstance; }
            set { m_modelInstance = value; }
        }

        /// <summary>
        /// Starts equal to the model string, so a caller that needs a distinct instance name must
        /// set it afterwards.
        /// </summary>
        public string InstanceName
        {
            get { return m_instanceName; }
            set { m_instanceName = value; }
        }

        public int PeripheralModuleLinkWidthMax
        {
            get { return m_PeripheralModuleLinkWidthMax; }
            set { m_PeripheralModuleLinkWidthMax = value; }
        }

        public int PeripheralModuleLinkWidthNegotiated
        {
            get { return m_PeripheralModuleLinkWidthNegotiated; }
            set { m_PeripheralModuleLinkWidthNegotiated = value; }
        }

        public int Slot_num
        {
            get { return m_slot_num; }
            set { m_slot_num = value; }
        }

        public int Verified
        {
            get { return m_verified; }
            set { m_verified = value; }
        }

        public ArrayList ModuleDesc
        {
            get { return m_moduleDesc; }
            set { m_moduleDesc = value; }
        }

        public string PpiPath
        {
            get { return m_ppiPath; }
            set { m_ppiPath = value; }
        }

        public int MergeToChassis
        {
            get { return m_mergeToChassis; }
            set { m_mergeToChassis = value; }
        }

        public int SupportedByKtVisa
        {
            get { return m_supportedByKtVisa; }
            set { m_supportedByKtVisa = value; }
        }

        public string OccupiedSlotList
        {
            get { return m_occupiedSlotList; }
            set { m_occupiedSlotList = value; }
        }

        public int SlotOffset
        {
            get { return m_slotOffset; }
            set { m_slotOffset = value; }
        }

        public int NeedStateUpdate
        {
            get { return m_needStateUpdate; }
            set { m_needStateUpdate = value; }
        }

        public int EndpointIndex
        {
            get { return m_endpointIndex; }
            set { m_endpointIndex = value; }
        }

        public int IsReported
        {
            get { return m_isReported; }
            set { m_isReported = value; }
        }

        public int NumOfEndpoints
        {
            get { return m_numOfEndpoints; }
            set { m_numOfEndpoints = value; }
        }

        public int IsPrimary
        {
            get { return m_isPrimary; }
            set { m_isPrimary = value; }
        }

        /// <summary>
        /// Copies identity and location from the device when one is given. Otherwise it fills the
        /// same fields with the placeholders the parameterless constructor uses. Either way, it
        /// then sets every remaining field to a fixed default.
        /// </summary>
        public PXIPeripheralModule(DeviceInfo device)
        {
            if (device != null)
            {
                m_vendor = device.Vendor;
                m_model = device.Model;
                m_modelInstance = 1;
                m_instanceName = device.Model;
                m_bus_um = device.Bus_num;
                m_dev_num = device.Dev_num;
                m_fun_num = device.Fun_num;
                m_intf_num = device.Intf_num;
                // ToString turns Slot_path into the string this class keeps, whatever type
                // DeviceInfo exposes it as.
                m_slot_path = device.Slot_path.ToString();
                m_vendor_ID = device.Vendor_ID;
                m_model_ID = device.Model_ID;
                m_resourceList = device.ResourceList;
                m_driverInstalled = device.DriverInstalled;
                m_slot_num = device.SlotNumber;
                m_isSimulated = device.IsSimulated;
                m_PCIRootBus = device.PCIRootBus;
                // DeviceInfo exposes this as a bool, and here it becomes the int flag 1 or 0.
                // SupportedByKtVisa is converted the same way below.
                m_isKeysightDev = device.IsKeysightDev ? 1 : 0;
                m_ppiPath = device.PpiPath;
                m_supportedByKtVisa = device.SupportedByKtVisa ? 1 : 0;
            }
            else
            {
                m_vendor = string.Empty;
                m_model = string.Empty;
                m_modelInstance = 0;
                m_instanceName = string.Empty;
                m_bus_um = -1;
                m_dev_num = -1;
                m_fun_num = -1;
                m_slot_num = -1;
                m_intf_num = 0;
                m_slot_path = string.Empty;
                m_vendor_ID = 0;
                m_model_ID = 0;
                m_resourceList = new ArrayList();
                m_driverInstalled = 1;
                m_isSimulated = 0;
                m_PCIRootBus = 0;
                m_isKeysightDev = 0;
                m_ppiPath = string.Empty;
                m_supportedByKtVisa = 0;
            }
            // These fields do not depend on the device, so they are set after the branch for both
            // cases. A new field needs a start value either here or in both branches.
            m_PeripheralModuleLinkWidthMax = -1;
            m_PeripheralModuleLinkWidthNegotiated = -1;
            m_isPXIExpress = 0;
            m_chassis_num = -1;
            m_addressInfo = string.Empty;
            m_moduleDesc = new ArrayList();
            // Verified, IsVisible and IsReported all start at 1, so a new module counts as
            // verified, visible and reported until a caller clears them.
            m_verified = 1;
            m_isVisible = 1;
            m_functionList = new ArrayList();
            m_descriptionFile = string.Empty;
            m_isPXI4Module = false;
            m_functionListStr = string.Empty;
            m_mergeToChassis = 0;
            m_occupiedSlotList = string.Empty;
            m_slotOffset = 0;
            m_needStateUpdate = 0;
            m_endpointIndex = 0;
            m_isReported = 1;
            // The endpoint count starts at 1 and the endpoint index at 0.
            m_numOfEndpoints = 1;
            m_isPrimary = 0;
        }

        /// <summary>
        /// Gives every field the placeholder value. Strings become empty, lists become new empty
        /// lists, location numbers become -1, and flags become 0, except DriverInstalled, Verified,
        /// IsVisible and IsReported, which become 1.
        /// </summary>
        public PXIPeripheralModule()
        {
            m_vendor = string.Empty;
            m_model = string.Empty;
            m_modelInstance = 0;
            m_instanceName = string.Empty;
            m_addressInfo = string.Empty;
            m_PeripheralModuleLinkWidthMax = -1;
            m_bus_um = -1;
            m_dev_num = -1;
            m_fun_num = -1;
            m_PeripheralModuleLinkWidthNegotiated = -1;
            m_slot_num = -1;
            m_slot_path = string.Empty;
            m_verified = 1;
            m_moduleDesc = new ArrayList();
            m_vendor_ID = 0;
            m_model_ID = 0;
            m_isPXIExpress = 0;
            m_chassis_num = -1;
            m_resourceList = new ArrayList();
            m_isKeysightDev = 0;
            m_driverInstalled = 1;
            m_isSimulated = 0;
            m_isVisible = 1;
            m_intf_num = 0;
            m_PCIRootBus = 0;
            m_functionList = new ArrayList();
            m_descriptionFile = string.Empty;
            m_isPXI4Module = false;
            m_functionListStr = string.Empty;
            m_ppiPath = string.Empty;
            m_mergeToChassis = 0;
            m_supportedByKtVisa = 0;
            m_occupiedSlotList = string.Empty;
            m_slotOffset = 0;
            m_needStateUpdate = 0;
            m_endpointIndex = 0;
            m_isReported = 1;
            m_numOfEndpoints = 1;
            m_isPrimary = 0;
        }
    }
}

#endregion
