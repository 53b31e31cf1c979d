/*
 * Holds the description of one PCI/PXI device as a set of mutable properties, which are filled in
 * by the enumeration code and then read back when the XML is written. The constructor sets
 * sentinel defaults, -1 for the IDs, bus, device, function and slot, so a caller can tell which
 * fields a failed driver query left unset. deviceId packs the interface, bus, device and function
 * numbers into one 64-bit value and unpacks them again. That layout matches the packing of the raw
 * IDs that the driver library returns.
 */
using System;
using System.Collections;
using System.Text;

namespace Dorbelio.GartaLin.Connectivity
{
    public class DeviceInfo
    {
        private string m_vendor;
        private string m_model;
        private int m_vendor_ID;
        private int m_model_ID;
        /// <summary>
        /// The enumeration code stores here the StringBuilder buffer it passed to the driver, not a
        /// copy. AddDeviceElement does not write this value to the XML.
        /// </summary>
        private StringBuilder m_slot_path;
        private int m_intf_num;
        private int m_bus_num;
        private int m_dev_num;
        private int m_fun_num;

        private bool m_isKeysightDev;
        private int m_driverInstalled;
        /// <summary>
        /// Holds boxed DeviceResource values. AddDeviceElement casts every item back to
        /// DeviceResource, so an item of any other type makes that loop throw.
        /// </summary>
        private ArrayList m_resourceList;

        private bool m_useTranslationDll;
        /// <summary>
        /// Stored as an int, so it takes the unsigned 16-bit attribute value read from the driver.
        /// 0 is both the default and the value written when the attribute read fails.
        /// </summary>
        private int m_isSimulated;
        /// <summary>
        /// Stays -1 unless the slot attribute read succeeds.
        /// </summary>
        private int m_slotNumber;
        private int m_PCIRootBus;
        private UInt32 m_devInstID;
        private UInt32 m_parentDevInstID;

        private ArrayList m_childrenList; 	// for parent pci-device node
        private string m_ppiPath; // for KT-PXI device

        public ArrayList ChildrenList
        {
            get { return m_childrenList; }
            set { m_childrenList = value; }
        }
        public UInt32 DevInstID
        {
            get
            {
                return m_devInstID;
            }
            set
            {
                m_devInstID = value;
            }
        }
        public UInt32 ParentDevInstID
        {
            get
            {
                return m_parentDevInstID;
            }
            set
            {
                m_parentDevInstID = value;
            }
        }
        public int PCIRootBus
        {
            get
            {
                return m_PCIRootBus;
            }
            set
            {
                m_PCIRootBus = value;
            }
        }
        public int SlotNumber
        {
            get
            {
                return m_slotNumber;
            }
            set
            {
                m_slotNumber = value;
            }
        }
        public int IsSimulated
        {
            get
            {
                return m_isSimulated;
            }
            set
            {
                m_isSimulated = value;
            }
        }
        public bool UseTranslationDll
        {
            get
            {
                return m_useTranslationDll;
            }
            set
            {
                m_useTranslationDll = value;
            }
        }
        public int DriverInstalled
        {
            get
            {
                return m_driverInstalled;
            }
            set
            {
                m_driverInstalled = value;
            }
        }
        public bool IsKeysightDev
        {
            get
            {
                return m_isKeysightDev;
            }
            set
            {
                m_isKeysightDev = value;
            }
        }
        public ArrayList ResourceList
        {
            get
            {
                return m_resourceList;
            }
            set
            {
                m_resourceList = value;
            }
        }
        public string Vendor
        {
            get
            {
                return m_vendor;
            }
            set
            {
                m_vendor = value;
            }
        }
        public string Model
        {
            get
            {
                return m_model;
            }
            set
            {
                m_model = value;
            }
        }
        public int Vendor_ID
        {
            get
            {
                return m_vendor_ID;
            }
            set
            {
                m_vendor_ID = value;
            }
        }
        public int Model_ID
        {
            get
            {
                return m_model_ID;
            }
            set
            {
                m_model_ID = value;
            }
        }
        public StringBuilder Slot_path
        {
            get
            {
                return m_slot_path;
            }
            set
            {
                m_slot_path = value;
            }
        }
        public int Intf_num
        {
            get
            {
                return m_intf_num;
            }
            set
            {
                m_intf_num = value;
            }
        }
        public int Bus_num
        {
            get
            {
                return m_bus_num;
            }
            set
            {
                m_bus_num = value;
            }
        }
        public int Dev_num
        {
            get
            {
                return m_dev_num;
            }
            set
            {
                m_dev_num = value;
            }
        }
        public int Fun_num
        {
            get
            {
                return m_fun_num;
            }
            set
            {
                m_fun_num = value;
            }
        }
        // bits  0..15: 0..65535 func number
        // bits 16..31: 0..65535 dev number
        // bits 32..47: 0..65535 bus number
        // bits 48..63: 0..65535 intf number
        public UInt64 deviceId
        {
            // Each field is masked to 16 bits before shifting. For example, intf 1, bus 2, dev 3
            // and func 0 give 0x0001000200030000. Because of the mask, a sentinel of -1 is stored
            // as 0xFFFF in its field.
            get
            {
                UInt64 intf = (UInt64)(m_intf_num & 0xffff) << 48;
                UInt64 bus = (UInt64)(m_bus_num & 0xffff) << 32;
                UInt64 dev = (UInt64)(m_dev_num & 0xffff) << 16;
                UInt64 func = (UInt64)(m_fun_num & 0xffff);

                // The masked fields cover disjoint bit ranges, so addition gives the same result
                // as a bitwise OR.
                UInt64 deviceId = intf + bus + dev + func;

                return deviceId;
            }
            set
            {
                // Every field comes back in the range 0..65535, so a round trip through this
                // property turns a -1 sentinel into 65535.
                m_intf_num = (int)((value >> 48) & 0xffff);
                m_bus_num = (int)((value >> 32) & 0xffff);
                m_dev_num = (int)((value >> 16) & 0xffff);
                m_fun_num = (int)((value >> 0) & 0xffff);
            }
        }
        public string PpiPath
        {
            get { return m_ppiPath; }
            set { m_ppiPath = value; }
        }
        /// <summary>
        /// Interface and root bus default to 0, while bus, device, function, IDs and slot default
        /// to -1. Strings start empty rather than null, and both lists start empty, so readers can
        /// call ToLower and foreach on a fresh instance without null checks.
        /// </summary>
        public DeviceInfo()
        {
            m_vendor = String.Empty;
            m_model = String.Empty;
            m_vendor_ID = -1;
            m_model_ID = -1;
            m_slot_path = new StringBuilder("");
            m_intf_num = 0;
            m_bus_num = -1;
            m_dev_num = -1;
            m_fun_num = -1;
            m_resourceList = new ArrayList();
            m_isKeysightDev = false;
            m_driverInstalled = 0;
            m_useTranslationDll = false;
            m_isSimulated = 0;
            m_slotNumber = -1;
            m_PCIRootBus = 0;
            m_devInstID = 0;
            m_parentDevInstID = 0;
            m_childrenList = new ArrayList();
            m_ppiPath = String.Empty;
        }
    }
}
