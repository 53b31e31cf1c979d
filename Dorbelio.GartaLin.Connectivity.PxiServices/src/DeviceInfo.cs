/*
 * Holds what is known about one PCI device found during discovery: vendor and model names and IDs,
 * PCI interface, bus, device and function numbers, slot path and slot number, VISA resource
 * strings, device-instance IDs for itself and its parent, and a list of children. Every member is
 * a plain get/set pair except deviceId, which packs interface, bus, device and function into one
 * 64-bit value and unpacks it again. The PXISystemModule constructor that takes a DeviceInfo
 * copies the location, IDs, resource list, slot path, driver flag, path and VISA support flag from
 * it.
 */
using System;
using System.Text;
using System.Collections;

namespace Dorbelio.GartaLin.Connectivity
{
    public class DeviceInfo
    {
        #region Variables
        private string m_vendor;
        private string m_model;
        private int m_vendor_ID;
        private int m_model_ID;
        /// <summary>
        /// A StringBuilder, so Slot_path hands out this same instance and edits made through the
        /// getter change this object; PXISystemModule takes a string copy with ToString.
        /// </summary>
        private StringBuilder m_slot_path;
        private int m_intf_num;
        private int m_bus_num;
        private int m_dev_num;
        private int m_fun_num;
        private bool m_isKeysightDev;
        /// <summary>
        /// DriverInstalled and IsSimulated are ints while IsKeysightDev and SupportedByKtVisa are
        /// bools; PXISystemModule stores SupportedByKtVisa as 1 or 0.
        /// </summary>
        private int m_driverInstalled;
        private ArrayList m_resourceList;   //VISA resources
        private bool m_useTranslationDll;
        private int m_isSimulated;
        private int m_slotNumber;
        private int m_PCIRootBus;
        private uint m_devInstID;
        private uint m_parentDevInstID;
        private ArrayList m_childrenList;
        private string m_ppiPath;
        private bool m_supportedByKtVisa;

        #endregion Variables

        #region Properties

        public ArrayList ChildrenList
        {
            get { return m_childrenList; }
            set { m_childrenList = value; }
        }

        public UInt32 DevInstID
        {
            get { return m_devInstID; }
            set { m_devInstID = value; }
        }

        public UInt32 ParentDevInstID
        {
            get { return m_parentDevInstID; }
            set { m_parentDevInstID = value; }
        }

        public int PCIRootBus
        {
            get { return m_PCIRootBus; }
            set { m_PCIRootBus = value; }
        }

        public int SlotNumber
        {
            get { return m_slotNumber; }
            set { m_slotNumber = value; }
        }

        public int IsSimulated
        {
            get { return m_isSimulated; }
            set { m_isSimulated = value; }
        }

        public bool UseTranslationDll
        {
            get { return m_useTranslationDll; }
            set { m_useTranslationDll = value; }
        }

        public int DriverInstalled
        {
            get { return m_driverInstalled; }
            set { m_driverInstalled = value; }
        }

        public bool IsKeysightDev
        {
            get { return m_isKeysightDev; }
            set { m_isKeysightDev = value; }
        }

        public ArrayList ResourceList
        {
            get { return m_resourceList; }
            set { m_resourceList = value; }
        }

        public String Vendor
        {
            get { return m_vendor; }
            set { m_vendor = value; }
        }

        public String Model
        {
            get { return m_model; }
            set { m_model = value; }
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

        public StringBuilder Slot_path
        {
            get { return m_slot_path; }
            set { m_slot_path = value; }
        }

        public int Intf_num
        {
            get { return m_intf_num; }
            set { m_intf_num = value; }
        }

        public int Bus_num
        {
            get { return m_bus_num; }
            set { m_bus_num = value; }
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

        public UInt64 deviceId
        {
            get
            {
                // Each part is masked to its low 16 bits and shifted into its own quarter:
                // interface in bits 48-63, bus in 32-47, device in 16-31, function in 0-15, so the
                // additions never carry into each other. For example, interface 0, bus 3, device
                // 0, function 1 gives 0x0000000300000001; the constructor's -1 for bus, device and
                // function becomes 0xFFFF each, giving 0x0000FFFFFFFFFFFF.
                Int64 intf_num = ((Int64)(m_intf_num & 0xFFFF) << 48);
                UInt64 bus_num = ((UInt64)(m_bus_num & 0xFFFF) << 32);
                UInt64 dev_num = ((UInt64)(m_dev_num & 0xFFFF) << 16);
                UInt64 fun_num = (UInt64)(m_fun_num & 0xFFFF);
                return (UInt64)intf_num + bus_num + dev_num + fun_num;
            }
            set
            {
                // Unpacks the same layout; each part comes back between 0 and 65535, so a -1
                // stored before packing returns as 65535, and only values in that range survive a
                // get followed by a set.
                m_intf_num = (int)((value >> 48) & 0xFFFF);
                m_bus_num = (int)((value >> 32) & 0xFFFF);
                m_dev_num = (int)((value >> 16) & 0xFFFF);
                m_fun_num = (int)(value & 0xFFFF);
            }
        }

        public string PpiPath
        {
            get { return m_ppiPath; }
            set { m_ppiPath = value; }
        }

        public bool SupportedByKtVisa
        {
            get { return m_supportedByKtVisa; }
            set { m_supportedByKtVisa = value; }
        }

        #endregion Properties

        #region Constructers

        /// <summary>
        /// Starts IDs, bus, device, function and slot number at -1, interface, root bus and
        /// instance IDs at 0, strings empty and both lists empty, so no string, list or slot path
        /// property is null on a new object.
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
            m_supportedByKtVisa = false;

        }

        #endregion Constructers
    }
}
