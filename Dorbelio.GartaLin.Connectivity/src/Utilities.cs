/*
 * Provides plain data holders and command helpers for the connectivity code. RawChassisFromFile
 * records the vendor, model and configuration file name of a chassis. DeviceInfo carries one
 * device's identity, PCI location, resources and parent-child links, and packs its interface, bus,
 * device and function numbers into one 64-bit deviceId. The two RelayCommand classes adapt
 * delegates to ICommand: one passes the command parameter cast to T and the other ignores it. Both
 * tie CanExecuteChanged to CommandManager.RequerySuggested only when a predicate is supplied.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Windows.Input;

//Common utilities for TM Framework Connectivity
namespace Dorbelio.GartaLin.Connectivity
{
    // Helper class describing a chassis defined by a configuration file
    public class RawChassisFromFile
    {
        private string m_vendor;
        private string m_model;
        private string m_chassisIniFile;

        public string Vendor
        {
            get { return m_vendor; }
            set { m_vendor = value; }
        }

        public string Model
        {
            get { return m_model; }
            set { m_model = value; }
        }

        public string ChassisIniFile
        {
            get { return m_chassisIniFile; }
            set { m_chassisIniFile = value; }
        }

        /// <summary>
        /// All three strings start empty rather than null, so readers get an empty string until a
        /// value is assigned.
        /// </summary>
        public RawChassisFromFile()
        {
            m_vendor = string.Empty;
            m_model = string.Empty;
            m_chassisIniFile = string.Empty;
        }
    }

    // Helper class that implements ICommand with a typed argument
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> mAction;
        private readonly Predicate<T> mCanExecute;

        public RelayCommand(Action<T> action)
            : this(action, null)
        { }
        /// <summary>
        /// A null action is rejected at construction. A null predicate is allowed and means the
        /// command can always run.
        /// </summary>
        public RelayCommand(Action<T> action, Predicate<T> canExecute)
        {
            if (action == null)
            { throw new ArgumentNullException("action"); }
            mAction = action;
            mCanExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // The parameter is cast to T before the predicate sees it, so a binding must supply a
            // value of type T, or null when T is a reference type.
            return (mCanExecute == null) ? true : mCanExecute((T)parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Subscribers are forwarded to CommandManager.RequerySuggested only when a predicate
            // exists. Without a predicate the answer never changes, so nothing is hooked.
            add { if (mCanExecute != null) CommandManager.RequerySuggested += value; }
            remove { if (mCanExecute != null) CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // Uses the same cast as CanExecute, so the action receives the parameter as T.
            mAction((T)parameter);
        }
    }

    // Helper class that implements ICommand 
    public class RelayCommand : ICommand
    {
        private readonly Action mAction;
        private readonly Func<bool> mCanExecute;

        public RelayCommand(Action execute)
            : this(execute, null)
        { }
        /// <summary>
        /// Follows the same rule as the typed version: execute must not be null, but canExecute may
        /// be.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            if (execute == null)
            { throw new ArgumentNullException("execute"); }
            mAction = execute;
            mCanExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // The command parameter is ignored because the predicate takes no arguments.
            return (mCanExecute == null) ? true : mCanExecute();
        }

        public event EventHandler CanExecuteChanged
        {
            add { if (mCanExecute != null) CommandManager.RequerySuggested += value; }
            remove { if (mCanExecute != null) CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // The parameter is discarded and the action runs with no input.
            mAction();
        }
    }

    /// <summary>
    /// Mutable record for one device: names and numeric IDs, PCI interface, bus, device and
    /// function numbers, slot data, resources, device-instance parentage and tree-view bookkeeping.
    /// </summary>
    public class DeviceInfo
    {
        private string m_vendor;
        private string m_model;
        private int m_vendor_ID;
        private int m_model_ID;
        /// <summary>
        /// Held as a StringBuilder, so a caller can fill the path in place.
        /// </summary>
        private StringBuilder m_slot_path;
        private int m_intf_num;
        private int m_bus_num;
        private int m_dev_num;
        private int m_fun_num;
        private bool m_isKeysightDev;
        private int m_driverInstalled;                // 1 if a Vendor driver is installed for the device, 0 --> otherwise. Windows generic driver does not count.
        private ArrayList m_resourceList;

        private bool m_useTranslationDll;     // Specific to VISA devices, if translation dlls are associated with the VISAResource, this variable is set to true.
        private int m_isSimulated;
        private int m_slotNumber;

        private int m_PCIRootBus;
        private uint m_devInstID;             // devInst ID of the complete device. 
        private uint m_parentDevInstID;       // For a multifunction device this variable indicates the parent. If device is not multifunction this variable is set to 0.
        /// <summary>
        /// Untyped list, so this class does not fix the type of its elements.
        /// </summary>
        private ArrayList m_childrenList;
        private bool m_addedToTreeView;
        private bool m_isSystemDevice;
        public bool IsSystemDevice
        {
            get { return m_isSystemDevice; }
            set { m_isSystemDevice = value; }
        }
        public bool AddedToTreeView
        {
            get { return m_addedToTreeView; }
            set { m_addedToTreeView = value; }
        }
        public ArrayList ChildrenList
        {
            get { return m_childrenList; }
            set { m_childrenList = value; }
        }
        public uint DevInstID
        {
            get { return m_devInstID; }
            set { m_devInstID = value; }
        }
        public uint ParentDevInstID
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

        public string Vendor
        {
            get { return m_vendor; }
            set { m_vendor = value; }
        }

        public string Model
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

        /// <summary>
        /// Packs four 16-bit fields into one value: interface in bits 48 to 63, bus in 32 to 47,
        /// device in 16 to 31 and function in 0 to 15.
        /// </summary>
        public UInt64 deviceId
        {
            get
            {
                // Shifted as a signed Int64. For interface values of 0x8000 and above the result
                // is negative, but the cast to UInt64 below keeps the same bits, so the top 16
                // bits still hold the interface number.
                Int64 intf = ((Int64)(m_intf_num & 0xffff) << 48);
                UInt64 bus = (UInt64)(m_bus_num & 0xffff) << 32;
                UInt64 dev = (UInt64)(m_dev_num & 0xffff) << 16;
                UInt64 fun = (UInt64)(m_fun_num & 0xffff);
                // The four fields occupy separate bit ranges, so adding them equals a bitwise OR.
                // Example: interface 1, bus 3, device 0 and function 2 give 0x0001000300000002.
                return (UInt64)intf + bus + dev + fun;
            }

            // Unpacks into four values from 0 to 65535. A field that held -1 before packing comes
            // back as 65535, so a get followed by a set does not restore negative defaults.
            set
            {
                m_intf_num = (int)((value >> 48) & 0xffff);
                m_bus_num = (int)((value >> 32) & 0xffff);
                m_dev_num = (int)((value >> 16) & 0xffff);
                m_fun_num = (int)((value) & 0xffff);
            }

        }

        /// <summary>
        /// Unknown IDs, bus, device, function and slot start at -1, while interface and root bus
        /// start at 0, and both lists are created empty so callers can add to them without null
        /// checks. A fresh instance's deviceId therefore packs 0 for the interface and 0xffff for
        /// each of bus, device and function.
        /// </summary>
        public DeviceInfo()
        {
            m_vendor = string.Empty;
            m_model = string.Empty;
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
            m_addedToTreeView = false;
            m_isSystemDevice = false;
        }
    }
}
