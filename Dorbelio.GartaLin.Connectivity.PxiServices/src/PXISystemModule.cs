/*
 * Describes one module found in a PXI system: its vendor and model, PCI location (interface, bus,
 * device, function, slot), the chassis it sits in, up to four PCI Express links and several 0/1
 * status flags. An instance is either built blank or filled from a DeviceInfo, whose location,
 * IDs, resource list and path are copied while link and chassis data start unset. Equals decides
 * whether two instances name the same module in the same chassis, and IsChildOf decides whether
 * one of this module's bus ranges lies within another module's links on the same interface. Parent
 * and ParentList are only stored here; nothing in this class assigns them beyond their starting
 * values.
 */
using System;
using System.Collections;

namespace Dorbelio.GartaLin.Connectivity{

    /// <summary>
    /// Represents a PXI device on the bus
    /// </summary>
	public class PXISystemModule
    {
        #region Variables
        private String m_vendor;
		private String m_model;
		private int m_modelInstance;
		private String m_instanceName;
		private String m_addressInfo;
		private int m_ControllerModuleLinkWidth1;//The link width of PCI Express link 1
        private int m_ControllerModuleLinkWidth2;//that of link 2
        private int m_ControllerModuleLinkWidth3;//that of link 3
        private int m_ControllerModuleLinkWidth4;//that of link 4
        private int m_NumberOfValidLinks;//The numbers of PCIE link
        /// <summary>
        /// Link bus numbers and subordinate values start at -1 in both constructors; IsChildOf
        /// treats a link of this module as present only when both its bus number and its
        /// subordinate value are zero or more.
        /// </summary>
        private int m_PCIBusNumberOfLink1;//The bus number of link1
        private int m_PCIBusNumberOfLink2;//that of link2
        private int m_PCIBusNumberOfLink3;//that of link3
        private int m_PCIBusNumberOfLink4;//that of link4
        private int m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1;//the number of subordinate buses for the PCI Express bridge for the parent bus
        private int m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2;//that of link2
        private int m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3;//that of link3
        private int m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4;//that of link4
        /// <summary>
        /// Starts as an empty array rather than null, so ChassisEEPROM.Length reads 0 before any
        /// data is stored.
        /// </summary>
        private byte[] m_chassisEEPROM;
		private String m_slot_type;
		private int m_systemSlotLinkWidth1;//The link width assigned to this slot for PCI Express link1
        private int m_systemSlotLinkWidth2;//that of link2
        private int m_systemSlotLinkWidth3;//that of link3
        private int m_systemSlotLinkWidth4;//that of link4
        private int m_bus_num;
		private int m_dev_num;
		private int m_fun_num;
		private int m_intf_num;
		private int m_slot_num;
		private String m_slot_path;
		private int m_vendor_ID;
		private int m_model_ID;
		private int m_chassis_num;
		private ArrayList m_resourceList; // ArrayList containing VISA Resource Strings
		/// <summary>
		/// These flags are ints holding 0 or 1; both constructors start DriverInstalled (unless
		/// copied), Verified and Connected at 1 and IsKeysightDev, AddedToChassis and IsDuplicate
		/// at 0.
		/// </summary>
		private int m_isKeysightDev;
		private int m_driverInstalled;
		private int m_verified;
		private int m_addedToChassis;
		private int m_isDuplicate;
        private int m_connected;

        // For RunTime cases
        private PXISystemModule m_parent;
		/// <summary>
		/// Starts as an empty list in both constructors, while m_parent starts null; setting one
		/// never updates the other.
		/// </summary>
		private ArrayList m_parentList;
		private string m_ppiPath; 
		private int m_mergeToChassis;
        /// <summary>
        /// Stored as 1 or 0; the DeviceInfo constructor converts that class's bool into this form.
        /// </summary>
        private int m_supportedByKtVisa;
        /// <summary>
        /// Equals compares these three after lowercasing and trimming, and IsChildOf needs the
        /// serial number to be non-null.
        /// </summary>
        private string m_chassisVendor;
        private string m_chassisModel;
        private string m_chassisSerialNumber;

        #endregion Variables

        #region Properties

        public int Intf_num
        {
            get { return m_intf_num; }
            set { m_intf_num = value; }
        }

        public ArrayList ParentList
        {
            get { return m_parentList; }
            set { m_parentList = value; }
        }

        /// <summary>
        /// A single parent reference, null after construction; ParentList is a separate collection
        /// that this property does not touch.
        /// </summary>
        public PXISystemModule Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public int IsDuplicate
        {
            get { return m_isDuplicate; }
            set { m_isDuplicate = value; }
        }

        public int AddedToChassis
        {
            get { return m_addedToChassis; }
            set { m_addedToChassis = value; }
        }

        public int Verified
        {
            get { return m_verified; }
            set { m_verified = value; }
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

        public ArrayList ResourceList
        {
            get { return m_resourceList; }
            set { m_resourceList = value; }
        }

        public String ChassisSerialNumber
        {
            get { return m_chassisSerialNumber; }
            set { m_chassisSerialNumber = value; }
        }

        public String ChassisModel
        {
            get { return m_chassisModel; }
            set { m_chassisModel = value; }
        }

        public String ChassisVendor
        {
            get { return m_chassisVendor; }
            set { m_chassisVendor = value; }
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
        /// Reads -1 after the blank constructors and 1 after construction from a DeviceInfo,
        /// whatever that device's own SlotNumber is.
        /// </summary>
        public int Slot_num
        {
            get { return m_slot_num; }
            set { m_slot_num = value; }
        }

        /// <summary>
        /// A plain string here, unlike DeviceInfo.Slot_path, which is a StringBuilder.
        /// </summary>
        public String Slot_path
        {
            get { return m_slot_path; }
            set { m_slot_path = value; }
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

        public int Chassis_num
        {
            get { return m_chassis_num; }
            set { m_chassis_num = value; }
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

        public int ModelInstance
        {
            get { return m_modelInstance; }
            set { m_modelInstance = value; }
        }

        public String InstanceName
        {
            get { return m_instanceName; }
            set { m_instanceName = value; }
        }

        public String AddressInfo
        {
            get { return m_addressInfo; }
            set { m_addressInfo = value; }
        }

        public int ControllerModuleLinkWidth1
        {
            get { return m_ControllerModuleLinkWidth1; }
            set { m_ControllerModuleLinkWidth1 = value; }
        }

        public int ControllerModuleLinkWidth2
        {
            get { return m_ControllerModuleLinkWidth2; }
            set { m_ControllerModuleLinkWidth2 = value; }
        }

        public int ControllerModuleLinkWidth3
        {
            get { return m_ControllerModuleLinkWidth3; }
            set { m_ControllerModuleLinkWidth3 = value; }
        }

        public int ControllerModuleLinkWidth4
        {
            get { return m_ControllerModuleLinkWidth4; }
            set { m_ControllerModuleLinkWidth4 = value; }
        }

        /// <summary>
        /// Stored on its own; IsChildOf never reads it and checks all four links itself, so it need
        /// not agree with how many links hold bus numbers.
        /// </summary>
        public int NumberOfValidLinks
        {
            get { return m_NumberOfValidLinks; }
            set { m_NumberOfValidLinks = value; }
        }

        public int PCIBusNumberOfLink1
        {
            get { return m_PCIBusNumberOfLink1; }
            set { m_PCIBusNumberOfLink1 = value; }
        }

        public int PCIBusNumberOfLink2
        {
            get { return m_PCIBusNumberOfLink2; }
            set { m_PCIBusNumberOfLink2 = value; }
        }

        public int PCIBusNumberOfLink3
        {
            get { return m_PCIBusNumberOfLink3; }
            set { m_PCIBusNumberOfLink3 = value; }
        }

        public int PCIBusNumberOfLink4
        {
            get { return m_PCIBusNumberOfLink4; }
            set { m_PCIBusNumberOfLink4 = value; }
        }

        public int SubPCIBusNumberForParentBridgeOfTheBusOfLink1
        {
            get { return m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1; }
            set { m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 = value; }
        }

        public int SubPCIBusNumberForParentBridgeOfTheBusOfLink2
        {
            get { return m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2; }
            set { m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 = value; }
        }

        public int SubPCIBusNumberForParentBridgeOfTheBusOfLink3
        {
            get { return m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3; }
            set { m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 = value; }
        }

        public int SubPCIBusNumberForParentBridgeOfTheBusOfLink4
        {
            get { return m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4; }
            set { m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 = value; }
        }

        /// <summary>
        /// Returns the stored array itself, so a caller writing into its bytes changes this
        /// module's data; assigning null replaces the empty default.
        /// </summary>
        public byte[] ChassisEEPROM
        {
            get { return m_chassisEEPROM; }
            set { m_chassisEEPROM = value; }
        }

        public String Slot_type
        {
            get { return m_slot_type; }
            set { m_slot_type = value; }
        }

        public int SystemSlotLinkWidth1
        {
            get { return m_systemSlotLinkWidth1; }
            set { m_systemSlotLinkWidth1 = value; }
        }

        public int SystemSlotLinkWidth2
        {
            get { return m_systemSlotLinkWidth2; }
            set { m_systemSlotLinkWidth2 = value; }
        }

        public int SystemSlotLinkWidth3
        {
            get { return m_systemSlotLinkWidth3; }
            set { m_systemSlotLinkWidth3 = value; }
        }

        public int SystemSlotLinkWidth4
        {
            get { return m_systemSlotLinkWidth4; }
            set { m_systemSlotLinkWidth4 = value; }
        }

        public int Connected
        {
            get { return m_connected; }
            set { m_connected = value; }
        }

        #region RunTime

        /// <summary>
        /// Set to 0 by both constructors and not read anywhere in this class.
        /// </summary>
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

        public string PpiPath
        {
            get { return m_ppiPath; }
            set { m_ppiPath = value; }
        }

        #endregion RunTime

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Blank module: every string empty, PCI location and link bus values -1, link widths and
        /// link count 0, and the EEPROM an empty array, so Equals can call ToLower on each of its
        /// string fields.
        /// </summary>
        public PXISystemModule()
        {
            m_vendor = String.Empty;
            m_model = String.Empty;
            m_modelInstance = 0;
            m_instanceName = String.Empty;
            m_addressInfo = String.Empty;
            m_ControllerModuleLinkWidth1 = 0;
            m_ControllerModuleLinkWidth2 = 0;
            m_ControllerModuleLinkWidth3 = 0;
            m_ControllerModuleLinkWidth4 = 0;
            m_NumberOfValidLinks = 0;
            m_PCIBusNumberOfLink1 = -1;
            m_PCIBusNumberOfLink2 = -1;
            m_PCIBusNumberOfLink3 = -1;
            m_PCIBusNumberOfLink4 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 = -1;
            m_chassisEEPROM = new byte[0];
            m_slot_type = String.Empty;
            m_systemSlotLinkWidth1 = 0;
            m_systemSlotLinkWidth2 = 0;
            m_systemSlotLinkWidth3 = 0;
            m_systemSlotLinkWidth4 = 0;
            m_chassisVendor = String.Empty;
            m_chassisModel = String.Empty;
            m_chassisSerialNumber = String.Empty;
            m_bus_num = -1;
            m_dev_num = -1;
            m_fun_num = -1;
            m_slot_num = -1;
            m_slot_path = string.Empty;
            m_vendor_ID = 0;
            m_model_ID = 0;
            m_chassis_num = 0;
            m_resourceList = new ArrayList();
            m_isKeysightDev = 0;
            // DriverInstalled starts at 1 here, whereas a DeviceInfo starts it at 0; the
            // DeviceInfo constructor below copies that value instead of using 1.
            m_driverInstalled = 1;
            m_verified = 1;
            m_addedToChassis = 0;
            m_isDuplicate = 0;
            m_parent = null;
            m_parentList = new ArrayList();
            m_intf_num = 0;
            m_connected = 1;

            // RunTime
            m_ppiPath = String.Empty;
            m_mergeToChassis = 0;
            m_supportedByKtVisa = 0;

        }

        /// <summary>
        /// Builds a module from a discovered device, or a blank one when device is null. Both
        /// branches then fall through to shared code that sets link, chassis and flag fields, so
        /// those never come from the device.
        /// </summary>
        public PXISystemModule(DeviceInfo device)
        {
            if (device != null)
            {
                // Vendor and Model are copied as given; Equals calls ToLower on them, so the
                // DeviceInfo must hold non-null values for both.
                m_vendor = device.Vendor;
                m_model = device.Model;
                // ModelInstance starts at 1 and InstanceName takes the model text, so two devices
                // of the same model get the same instance name until a caller changes it.
                m_modelInstance = 1; // default
                m_instanceName = device.Model;
                m_addressInfo = String.Empty;
                m_bus_num = device.Bus_num;
                m_dev_num = device.Dev_num;
                m_fun_num = device.Fun_num;
                // Slot number is fixed at 1 rather than taken from device.SlotNumber;
                // device.IsSimulated, PCIRootBus and IsKeysightDev are not copied either.
                m_slot_num = 1;
                // ToString takes a snapshot of the StringBuilder, so later edits to the device's
                // slot path do not reach this module; device.Slot_path must not be null here.
                m_slot_path = device.Slot_path.ToString();
                m_vendor_ID = device.Vendor_ID;
                m_model_ID = device.Model_ID;
                m_chassis_num = 0;
                // Assigns the same ArrayList instance, not a copy, so a resource added through
                // either object shows up in both.
                m_resourceList = device.ResourceList;
                m_driverInstalled = device.DriverInstalled;
                // Copied because IsChildOf requires equal Intf_num values on both modules.
                m_intf_num = device.Intf_num;

                // RunTime                
                m_ppiPath = device.PpiPath;
                // Turns the bool into this class's 0/1 form, so true becomes 1.
                m_supportedByKtVisa = (device.SupportedByKtVisa ? 1 : 0);
            }
            else
            {
                // Null device: the fields this branch covers get the same values as in the
                // parameterless constructor.
                m_vendor = String.Empty;
                m_model = String.Empty;
                m_modelInstance = 0;
                m_instanceName = String.Empty;
                m_addressInfo = String.Empty;
                m_bus_num = -1;
                m_dev_num = -1;
                m_fun_num = -1;
                m_slot_num = -1;
                m_slot_path = string.Empty;
                m_vendor_ID = 0;
                m_model_ID = 0;
                m_chassis_num = 0;
                m_resourceList = new ArrayList();
                m_driverInstalled = 1;
                m_intf_num = 0;

                // RunTime
                m_ppiPath = String.Empty;
                m_supportedByKtVisa = 0;
            }

            // Shared tail: m_addressInfo is written again, and every link bus and subordinate
            // value becomes -1, so a module built from a DeviceInfo has no links until a caller
            // sets them and IsChildOf returns false when called on it.
            m_addressInfo = string.Empty;
            m_ControllerModuleLinkWidth1 = 0;
            m_ControllerModuleLinkWidth2 = 0;
            m_ControllerModuleLinkWidth3 = 0;
            m_ControllerModuleLinkWidth4 = 0;
            m_NumberOfValidLinks = 0;
            m_PCIBusNumberOfLink1 = -1;
            m_PCIBusNumberOfLink2 = -1;
            m_PCIBusNumberOfLink3 = -1;
            m_PCIBusNumberOfLink4 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 = -1;
            m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 = -1;
            // Empty array, not null, for the same reason as in the parameterless constructor.
            m_chassisEEPROM = new byte[0];
            m_slot_type = string.Empty;
            m_systemSlotLinkWidth1 = 0;
            m_systemSlotLinkWidth2 = 0;
            m_systemSlotLinkWidth3 = 0;
            m_systemSlotLinkWidth4 = 0;
            m_chassisVendor = String.Empty;
            m_chassisModel = String.Empty;
            m_chassisSerialNumber = String.Empty;
            m_isKeysightDev = 0;
            m_verified = 1;
            m_addedToChassis = 0;
            m_isDuplicate = 0;
            m_parent = null;
            m_parentList = new ArrayList();
            m_connected = 1; //Init the value

            // RunTime
            m_mergeToChassis = 0;

        }
        #endregion Constructors

        #region Methods

		/// <summary>
		/// Returns true only when sysModule_obj is non-null, its chassis vendor, chassis model,
		/// chassis serial number, vendor and model all match this one's after lowercasing and
		/// trimming, and the bus numbers are equal. Device, function, slot and interface numbers
		/// are not compared. This overload takes a PXISystemModule and does not override
		/// Object.Equals, so ArrayList.Contains or IndexOf, which call Object.Equals, still compare
		/// references.
		/// </summary>
		public bool Equals(PXISystemModule sysModule_obj)
		{
			if(sysModule_obj != null)
			{
				// Trim removes spaces and '\0' characters from both ends only, so "Vendor X \0"
				// and "vendor x" both become "vendor x" and match, while "vendor  x" with two
				// inner spaces does not. Every one of these string properties on both objects must
				// be non-null, since ToLower is called on each directly.
				if ( String.Equals(this.ChassisVendor.ToLower().Trim(new char[] {' ', '\0' }), sysModule_obj.ChassisVendor.ToLower().Trim(new char[] {' ', '\0' })) &&							
                     String.Equals(this.ChassisModel.ToLower().Trim(new char[] { ' ', '\0' }), sysModule_obj.ChassisModel.ToLower().Trim(new char[] { ' ', '\0' })) &&
					 String.Equals(this.ChassisSerialNumber.ToLower().Trim(new char[] { ' ', '\0' }), sysModule_obj.ChassisSerialNumber.ToLower().Trim(new char[] {' ', '\0' })) &&
		             String.Equals(this.Vendor.ToLower().Trim(new char[] { ' ', '\0' }), sysModule_obj.Vendor.ToLower().Trim(new char[] {' ', '\0' })) &&
		             String.Equals(this.Model.ToLower().Trim(new char[] { ' ', '\0' }), sysModule_obj.Model.ToLower().Trim(new char[] {' ', '\0' })) &&		             
		             ( this.Bus_num == sysModule_obj.Bus_num ) )
				{
					return true;
				}
			}

			// Reached for a null argument or for any mismatch in the five strings or the bus
			// number.
			return false;
		}

		/// <summary>
		/// First test: any link of this module whose bus number and subordinate value are both zero
		/// or more must lie within any of sysModuleObj's four links, meaning own bus &gt;= their
		/// bus and own subordinate &lt;= their subordinate. A link of sysModuleObj with subordinate
		/// -1 never matches, because an own subordinate of zero or more is never &lt;= -1. For
		/// example, own link 1 with bus 5 and subordinate 7 lies within their link 2 with bus 4 and
		/// subordinate 10, since 5 &gt;= 4 and 7 &lt;= 10. sysModuleObj must be non-null.
		/// </summary>
		public bool IsChildOf(PXISystemModule sysModuleObj)
		{
			// For each link of this module (skipping "-1" values), check whether its range between
			// PCIBusNumberOfLink and SubPCIBusNumberForParentBridgeOfTheBusOfLink lies within
			// the range of any link of sysModuleObj.

			if( ( m_PCIBusNumberOfLink1 >= 0 &&
				    m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 >= 0 &&

					( ( m_PCIBusNumberOfLink1 >= sysModuleObj.PCIBusNumberOfLink1 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink1
						) || 
					  ( m_PCIBusNumberOfLink1 >= sysModuleObj.PCIBusNumberOfLink2 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink2
						) || 
					  ( m_PCIBusNumberOfLink1 >= sysModuleObj.PCIBusNumberOfLink3 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink3
						) ||
					  ( m_PCIBusNumberOfLink1 >= sysModuleObj.PCIBusNumberOfLink4 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink1 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink4
						)
					)						
				) || 		
				( m_PCIBusNumberOfLink2 >= 0 &&
					m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 >= 0 &&

					( ( m_PCIBusNumberOfLink2 >= sysModuleObj.PCIBusNumberOfLink1 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink1
						) || 
					  ( m_PCIBusNumberOfLink2 >= sysModuleObj.PCIBusNumberOfLink2 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink2
						) || 
					  ( m_PCIBusNumberOfLink2 >= sysModuleObj.PCIBusNumberOfLink3 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink3
						) || 	
					  ( m_PCIBusNumberOfLink2 >= sysModuleObj.PCIBusNumberOfLink4 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink2 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink4
						)
					)
				) || 
				( m_PCIBusNumberOfLink3 >= 0 &&
					m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 >= 0 &&

					( ( m_PCIBusNumberOfLink3 >= sysModuleObj.PCIBusNumberOfLink1 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink1
						) || 
					  ( m_PCIBusNumberOfLink3 >= sysModuleObj.PCIBusNumberOfLink2 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink2
						) || 
					  ( m_PCIBusNumberOfLink3 >= sysModuleObj.PCIBusNumberOfLink3 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink3
						) || 	
					  ( m_PCIBusNumberOfLink3 >= sysModuleObj.PCIBusNumberOfLink4 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink3 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink4
						)
					)
				) || 
				( m_PCIBusNumberOfLink4 >= 0 &&
					m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 >= 0&&
					( ( m_PCIBusNumberOfLink4 >= sysModuleObj.PCIBusNumberOfLink1 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink1
						) || 
					  ( m_PCIBusNumberOfLink4 >= sysModuleObj.PCIBusNumberOfLink2 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink2
						) || 
					  ( m_PCIBusNumberOfLink4 >= sysModuleObj.PCIBusNumberOfLink3 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink3
						) || 
					  ( m_PCIBusNumberOfLink4 >= sysModuleObj.PCIBusNumberOfLink4 &&
						m_SubPCIBusNumberForParentBridgeOfTheBusOfLink4 <= sysModuleObj.SubPCIBusNumberForParentBridgeOfTheBusOfLink4
						)
					 )
				)
			  ) // query bus number belongs to a range of bridge bus.
			{
				// The range test alone does not decide the result: it is true only when both
				// chassis serial numbers are non-null, differ from each other ignoring case under
				// the current culture, and both modules have the same Intf_num. Serials "ab12" and
				// "AB12" count as equal, so nested ranges with those serials still give false.
				if( this.ChassisSerialNumber != null && 
					sysModuleObj.ChassisSerialNumber != null &&
					!String.Equals(this.ChassisSerialNumber, sysModuleObj.ChassisSerialNumber, System.StringComparison.CurrentCultureIgnoreCase) &&
					this.Intf_num == sysModuleObj.Intf_num
					)
				{
					return true;
				}
			}

			// Reached when no own link lies within a link of sysModuleObj, or when the serial
			// number or interface condition fails.
			return false;

		}

        #endregion Methods
    }
}
