/*
 * Models one chassis and everything recorded about it: identity text, slot arrays, trigger,
 * timing, bus segment, bridge and line mapping data, the system and peripheral modules, and links
 * to a parent and to child chassis. Most trigger-related data is stored three ways: as a list
 * string, as an int array, and as an untyped ArrayList of detail objects. The class only stores
 * these and keeps no link between the forms, so setting one never updates another. The copy
 * constructor builds a new chassis with the same layout that shares the description data with its
 * source but has its own slots and a reset identity.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Collections;


namespace Dorbelio.GartaLin.Connectivity   
{
    public class PXIChassis : Object
    {
        private string m_vendor;
        private string m_model;
        private string m_serial_num;
        /// <summary>
        /// The copy constructor shares this array with its source instead of copying it, so
        /// changing an element through one chassis changes it for the other too.
        /// </summary>
        private string[] m_chassisDesc;       
        private List<PXIPeripheralModule> m_peripheralModules;
        private PXISystemModule m_sModule;
        /// <summary>
        /// Both constructors leave this non-null. The copy constructor reads the Length of this
        /// array and of Pxi1Slots on its source, so a chassis that will be copied must not have
        /// either one set to null.
        /// </summary>
        private ChassisSlotInfo[] m_slots;
        private ChassisSlotInfo[] m_pxi1Slots;
        private int m_chassis_num;
        private int m_old_chassis_num;
        private int m_chassisType;
        private int m_SMBus_num;
        private int m_SMDev_num;
        private int m_SMFun_num;
        /// <summary>
        /// Apart from the two slot lists, each list string here has an int array counterpart below.
        /// The counterpart is set separately and is not derived from the string.
        /// </summary>
        private string m_slotList;
        private string m_pxi1SlotList;
        private string m_triggerBusList;
        private string m_starTriggerList;
        private string m_starSystemTimingSetList;
        private string m_pXI1BusSegmentList;
        private string m_pXI1BusNumberList;
        private string m_triggerBridgeList;
        private string m_lineMappingSpecList;
        private string m_triggerManager; //trigger manager config file
        private string m_descriptionFile; // INF
        /// <summary>
        /// A fresh chassis holds zero-length arrays here, not null. The copy constructor takes the
        /// source's arrays as they are.
        /// </summary>
        private int[] m_triggerBusListArray;
        private int[] m_starTriggerListArray;
        private int[] m_starSystemTimingSetListArray;
        private int[] m_pXI1BusSegmentListArray;
        private int[] m_pXI1BusNumbers;
        private int[] m_triggerBridgeListArray;
        private int[] m_lineMappingSpecListArray;
        /// <summary>
        /// These ArrayLists hold untyped entries, so items read from them must be cast. The
        /// properties return them by reference, so adding through a getter changes this chassis.
        /// </summary>
        private ArrayList m_triggerBuses;
        private ArrayList m_pxi1TriggerBuses;
        private ArrayList m_starTriggers;
        private ArrayList m_pxi1StarTriggers;
        private ArrayList m_starSystemTimingSets;
        private ArrayList m_pxi1BusSegments;
        private ArrayList m_otherPropertyList;
        private ArrayList m_otherTags;
        private ArrayList m_triggerBridges;
        private ArrayList m_lineMappingSpecs;
        private string m_chassisDriverPath;
        private int m_parentNumber;
        private int m_childNumber;
        private int m_supportIdentify;
        private int m_isKeysightChassis;
        /// <summary>
        /// This is a jagged array, so each inner array may have its own length. A fresh chassis
        /// holds an outer array of length 0.
        /// </summary>
        private int[][] m_pXI1BusSegArray;
        private int m_isVerified;
        private int m_deletable;
        private int m_numOfTrigLines;
        /// <summary>
        /// Parent and Children are separate fields. Setting one side never updates the other
        /// object, so a two-way link exists only if callers set both.
        /// </summary>
        private PXIChassis m_parent;
        private ArrayList m_children;
        private string m_addressInfo;
        private string m_mACAddress;
        private int m_PCIRootBus;
        private int m_intf_num;
        private int m_connected;
        private string m_chassisDeviceID;
        private int m_chassisEndpointAPISupported;

        /*Attribute to store Old chassis number of chassis assigned through ASC.
         * 
         * */
        public int Old_chassis_num
        {
            get { return m_old_chassis_num; }
            set { m_old_chassis_num = value; }
        }

        /// <summary>
        /// Starts at 8 in a fresh chassis, and the copy constructor carries the source's value
        /// over.
        /// </summary>
        public int NumOfTrigLines
        {
            get { return m_numOfTrigLines; }
            set { m_numOfTrigLines = value; }
        }

        /*Property to get Root Bus from where the Chassis is connected.
         * Used for identifying remote chassis
         * PCI Root Bus = 0 --> Local Chassis
         * PCI Root Bus <> 0 --> Remote Chassis
         * */
        public int PCIRootBus
        {
            get { return m_PCIRootBus; }
            set { m_PCIRootBus = value; }
        }
        
        /*Property returning the deletable value of the chassis
         * A chassis is deletable if HW Deletable is TRUE and Calsetup is for a 
         * Reservation which is not in Active State
         * */
        public int Deletable
        {
            get { return m_deletable; }
            set { m_deletable = value; }
        }

        /*Property returning the Trigger Bridge List
         */
        public string TriggerBridgeList
        {
            get { return m_triggerBridgeList; }
            set { m_triggerBridgeList = value; }
        }

        /*Property returning the Line Mapping Spec List
         */
        public string LineMappingSpecList
        {
            get { return m_lineMappingSpecList; }
            set { m_lineMappingSpecList = value; }
        }

        /*Property returning the Trigger Manager File Path
         */
        public string TriggerManager
        {
            get { return m_triggerManager; }
            set { m_triggerManager = value; }
        }
        /// <summary>
        /// Holds path text only; nothing in this class opens or reads the file.
        /// </summary>
        public string  DescriptionFile
        {
            get { return m_descriptionFile; }
            set { m_descriptionFile = value; }
        }

        /*Property returning the Trigger Bridge Array
         * */
        public ArrayList TriggerBridges
        {
            get { return m_triggerBridges; }
            set { m_triggerBridges = value; }
        }


        /*Property returning the Line Mapping Specs Array
         * */
        public ArrayList LineMappingSpecs
        {
            get { return m_lineMappingSpecs; }
            set { m_lineMappingSpecs = value; }
        }

        /*Property returning the PXI-1 Trigger Bus
         * */
        public ArrayList Pxi1TriggerBuses
        {
            get { return m_pxi1TriggerBuses; }
            set { m_pxi1TriggerBuses = value; }
        }

        /*Property returning the PXI-1 Star Triggers
         * */
        public ArrayList Pxi1StarTriggers
        {
            get { return m_pxi1StarTriggers; }
            set { m_pxi1StarTriggers = value; }
        }

        /// <summary>
        /// Untyped list of tag objects. It is shared by reference with any chassis copied from this
        /// one, so entries added through either chassis appear in both.
        /// </summary>
        public ArrayList OtherTags
        {
            get { return m_otherTags; }
            set { m_otherTags = value; }
        }

        /// <summary>
        /// The copy constructor shares this list by reference as well, so new entries show in both
        /// source and copy.
        /// </summary>
        public ArrayList OtherPropertyList
        {
            get { return m_otherPropertyList; }
            set { m_otherPropertyList = value; }
        }

        public string AddressInfo
        {
            get { return m_addressInfo; ; }
            set { m_addressInfo = value; }
        }

        public string MACAddress
        {
            get { return m_mACAddress; }
            set { m_mACAddress = value; }
        }

        /*Property to return all the child chassies for the chassis
         * */        
        public ArrayList Children
        {
            get { return m_children; }
            set { m_children = value; }
        }
        /*Property to return the parent chassis
         * */
        public PXIChassis Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }
        
        /*PXI1 slot list String
         * */
        public string Pxi1SlotList
        {
            get { return m_pxi1SlotList; }
            set { m_pxi1SlotList = value; }
        }


        /* Property to get the Trigger Buses array
          * */
        public ArrayList TriggerBuses
        {
            get { return m_triggerBuses; }
            set { m_triggerBuses = value; }
        }

        /* Property to get the Star Triggers array
         * */
        public ArrayList StarTriggers
        {
            get { return m_starTriggers; }
            set { m_starTriggers = value; }
        }

        /* Property to get the StarSystem Timings array
         * */
        public ArrayList StarSystemTimingSets
        {
            get { return m_starSystemTimingSets; }
            set { m_starSystemTimingSets = value; }
        }

        /* Property to get the Pxi1 Bus Segments array
         * */        
        public ArrayList Pxi1BusSegments
        {
            get { return m_pxi1BusSegments; }
            set { m_pxi1BusSegments = value; }
        }

        /* property indicates if the chassis is verified
         * */
        public int Verified 
        {
            get { return m_isVerified; }
            set { m_isVerified = value; }
        }

      

        /* Property to get 2d array of PXI-1 bus segment ported */
        public int[][] PXI1BusSegArray
        {
            get { return m_pXI1BusSegArray; }
            set { m_pXI1BusSegArray = value; }
        }

        /* Attribute to indicat that the chassis is a Keysight Chassis */
        public int IsKeysightChassis
        {
            get { return m_isKeysightChassis; }
            set { m_isKeysightChassis = value; }
        }

        /* Attribute to indicate that tester provided algorithm is used 
         * for obtaining serial number*/
        public int SupportIdentify
        {
            get { return m_supportIdentify; }
            set { m_supportIdentify = value; }
        }

        /* array of declared PXI-1BusSegment */
        public int[] PXI1BusSegmentListArray
        {
            get { return m_pXI1BusSegmentListArray; }
            set { m_pXI1BusSegmentListArray = value; }
        }


        /* array of PXI bus numbers the chassis is connected to */
        public int[] PXI1BusNumbers
        {
            get { return m_pXI1BusNumbers; }
            set { m_pXI1BusNumbers = value; }
        }

        /* Attribute to get Parent Instance Number */
        public int ParentNumber
        {
            get { return m_parentNumber; }
            set { m_parentNumber= value; }
        }

        /* Attribute to get Children Instance number */
        public int ChildNumber
        {
            get { return m_childNumber; }
            set { m_childNumber= value; }
        }

        

        public string ChassisDriverPath
        {
            get { return m_chassisDriverPath; }
            set { m_chassisDriverPath = value; }
        }

        /* Property for PXI bus segments */
        public string PXI1BusSegmentList
        {
            get { return m_pXI1BusSegmentList; }
            set { m_pXI1BusSegmentList = value; }
        }

        /// <summary>
        /// Copied unchanged by the copy constructor. By contrast, PXI1BusNumbers is replaced in a
        /// copy by a zero-filled array of the same length.
        /// </summary>
        public string PXI1BusNumberList
        {
            get { return m_pXI1BusNumberList; }
            set { m_pXI1BusNumberList = value; }
        }

        /* Property for StarSystem Timings */
        public string StarSystemTimingSetList
        {
            get { return m_starSystemTimingSetList; }
            set { m_starSystemTimingSetList = value; }
        }
     
        /* Property to Get/Set Star Triggers list string */
        public string StarTriggerList
        {
            get { return m_starTriggerList; }
            set { m_starTriggerList = value; }
        }

        /* Property to Get/Set trigger bus list string */
        public string TriggerBusList 
        {
            get { return m_triggerBusList; }
            set { m_triggerBusList = value; }
        }

        /* index of slots */
        public string SlotList
        {
            get { return m_slotList; }
            set { m_slotList = value; }
        }

        /*Slot Manager SMBD Device*/
        public int SMDev_num
        {
            get { return m_SMDev_num; }
            set { m_SMDev_num = value; }
        }

        /*Slot Manager SMBD Function*/
        public int SMFun_num
        {
            get { return m_SMFun_num; }
            set { m_SMFun_num = value; }
        }
       
        /* bus number for SMBus */
        public int SMBus_num
        {
            get { return m_SMBus_num; }
            set { m_SMBus_num = value; }
        }

        /* chassis type */
        public int ChassisType
        {
            get { return m_chassisType; }
            set { m_chassisType = value; }
        }

        /* property for PXI1 */
        public ChassisSlotInfo[] Pxi1Slots
        {
            get { return m_pxi1Slots; }
            set { m_pxi1Slots = value; }
        }
      
        /*property of chassis number*/
        public int Chassis_num
        {
            get { return m_chassis_num; }
            set { m_chassis_num = value; }
        }

        /* Array of slots in the PXI chassis */
        public ChassisSlotInfo[] Slots
        {
            get { return m_slots; }
            set { m_slots = value; }
        }

        /* Chassis vendor info */
        public string Vendor
        {
            get { return m_vendor; }
            set { m_vendor = value; }
        }

        /* chassis model */
        public string Model
        {
            get { return m_model; }
            set { m_model = value;}
        }

        /* serial number of the chassis */
        public string Serial_num
        {
            get { return m_serial_num; }
            set { m_serial_num = value; }
        }

        /* PXI description */
        public string[] ChassisDesc
        {
            get { return m_chassisDesc; }
            set { m_chassisDesc = value; }
        }

        /// <summary>
        /// Starts as an empty list. A copied chassis gets its own new empty list rather than the
        /// source's modules, so modules must be added again for each copy.
        /// </summary>
        public List<PXIPeripheralModule> PeripheralModules
        {
            get
            {
                return m_peripheralModules;
            }
            set
            {
                m_peripheralModules = value;
            }
        }

        /// <summary>
        /// Along with Parent, this is one of the two references that both constructors leave null,
        /// so callers must check it before use.
        /// </summary>
        public PXISystemModule SModule
        {
            get
            {
                return m_sModule;
            }
            set { m_sModule = value; }
        }

        /// <summary>
        /// Copied from the source by the copy constructor, unlike the chassis number, which starts
        /// at 0 in a copy.
        /// </summary>
        public int Intf_num
        {
            get { return m_intf_num; }
            set { m_intf_num = value; }
        }

        public int Connected
        {
            get { return m_connected; }
            set { m_connected = value; }
        }

        /// <summary>
        /// Starts empty in a fresh chassis. The copy constructor takes the source's value, so a
        /// copy reports the same device ID until it is set.
        /// </summary>
        public string ChassisDeviceID
        {
            get { return m_chassisDeviceID; }
            set { m_chassisDeviceID = value; }
        }

        /// <summary>
        /// Starts at 0 in both constructors, so a copy does not inherit the source's value.
        /// </summary>
        public int ChassisEndpointAPISupported
        {
            get { return m_chassisEndpointAPISupported; }
            set { m_chassisEndpointAPISupported = value; }
        }

        /// <summary>
        /// The setters in this group store the given array itself without copying it, and the copy
        /// constructor shares these arrays with its source.
        /// </summary>
        public int[] TriggerBusListArray
        {
            get { return m_triggerBusListArray; }
            set { m_triggerBusListArray = value; }
        }

        public int[] StarTriggerListArray
        {
            get { return m_starTriggerListArray; }
            set { m_starTriggerListArray = value; }
        }

        public int[] StarSystemTimingSetListArray
        {
            get { return m_starSystemTimingSetListArray; }
            set { m_starSystemTimingSetListArray = value; }
        }

        public int[] TriggerBridgeListArray
        {
            get { return m_triggerBridgeListArray; }
            set { m_triggerBridgeListArray = value; }
        }

        public int[] LineMappingSpecListArray
        {
            get { return m_lineMappingSpecListArray; }
            set { m_lineMappingSpecListArray = value; }
        }

        /// <summary>
        /// Gives every collection and array an empty or zero-length instance and every string an
        /// empty value, so only SModule and Parent read as null on a fresh chassis. Slot manager
        /// numbers and the parent and child numbers start at -1. The chassis number starts at 0,
        /// the chassis type at 1 and the trigger line count at 8.
        /// </summary>
        public PXIChassis()
        {
            m_vendor = string.Empty;
            m_model = string.Empty;
            m_serial_num = string.Empty;
            m_chassisDesc = new string[0];
            m_slots = new ChassisSlotInfo[0];
            m_pxi1Slots = new ChassisSlotInfo[0];
            m_sModule = null;
            m_peripheralModules = new List<PXIPeripheralModule>();
            m_chassis_num = 0;
            m_old_chassis_num = 0;
            m_chassisType = 1; //default values
            m_SMBus_num = -1;
            m_SMDev_num = -1;
            m_SMFun_num = -1;
            m_slotList = string.Empty;
            m_pxi1SlotList = string.Empty;
            m_triggerBusList = string.Empty;
            m_starTriggerList = string.Empty;
            m_starSystemTimingSetList = string.Empty;
            m_pXI1BusSegmentList = string.Empty;
            m_pXI1BusNumberList = string.Empty;
            m_triggerBridgeList = string.Empty;
            m_lineMappingSpecList = string.Empty;
            m_triggerManager = string.Empty;
            m_descriptionFile = string.Empty;
            m_triggerBusListArray = new int[0];
            m_starTriggerListArray = new int[0];
            m_starSystemTimingSetListArray = new int[0];
            m_triggerBridgeListArray = new int[0];
            m_lineMappingSpecListArray = new int[0];
            m_pXI1BusSegmentListArray = new int[0];
            m_pXI1BusNumbers = new int[0];
            m_pXI1BusSegArray = new int[0][];
            m_chassisDriverPath = string.Empty;
            m_parentNumber = -1;
            m_childNumber = -1;
            m_supportIdentify = 0;
            m_isKeysightChassis = 0;
            m_isVerified = 1;
            m_deletable = 0;
            m_triggerBuses = new ArrayList();
            m_starTriggers = new ArrayList();
            m_pxi1StarTriggers = new ArrayList();
            m_pxi1TriggerBuses = new ArrayList();
            m_starSystemTimingSets = new ArrayList();
            m_pxi1BusSegments = new ArrayList();
            m_otherPropertyList = new ArrayList();
            m_otherTags = new ArrayList();
            m_triggerBridges = new ArrayList();
            m_lineMappingSpecs = new ArrayList();
            m_parent = null;
            m_children = new ArrayList();
            m_addressInfo = string.Empty;
            m_mACAddress = string.Empty;
            m_PCIRootBus = 0;
            m_numOfTrigLines = 8;
            m_intf_num = 0;
            m_connected = 1;
            m_chassisDeviceID = string.Empty;
            m_chassisEndpointAPISupported = 0;
        }

        /// <summary>
        /// Builds a chassis with the same layout as chassisBaseInstance. The description strings,
        /// the ChassisDesc array, the int list arrays and the detail ArrayLists are taken by
        /// reference, so later changes to their contents show in both chassis. Slots are cloned one
        /// by one, and identity fields are reset. chassisBaseInstance must be non-null, as must its
        /// Slots, Pxi1Slots and PXI1BusNumbers, whose lengths are read.
        /// </summary>
        public PXIChassis(PXIChassis chassisBaseInstance)
        {            
            m_vendor = chassisBaseInstance.Vendor;
            m_model = chassisBaseInstance.Model;
            m_chassisDesc = chassisBaseInstance.ChassisDesc;
            m_slotList = chassisBaseInstance.SlotList;
            m_pxi1SlotList = chassisBaseInstance.Pxi1SlotList;
            m_pXI1BusSegmentList = chassisBaseInstance.PXI1BusSegmentList;
            m_pXI1BusNumberList = chassisBaseInstance.PXI1BusNumberList;
            m_pXI1BusSegmentListArray = chassisBaseInstance.PXI1BusSegmentListArray;
            // Reads the source's field directly rather than through the property. The jagged array
            // is shared, not copied.
            m_pXI1BusSegArray = chassisBaseInstance.m_pXI1BusSegArray;
            m_chassisDriverPath = chassisBaseInstance.ChassisDriverPath;
            m_triggerBuses = chassisBaseInstance.TriggerBuses;
            m_pxi1TriggerBuses = chassisBaseInstance.Pxi1TriggerBuses;
            m_starTriggers = chassisBaseInstance.StarTriggers;
            m_pxi1StarTriggers = chassisBaseInstance.Pxi1StarTriggers;
            m_starSystemTimingSets = chassisBaseInstance.StarSystemTimingSets;
            m_pxi1BusSegments = chassisBaseInstance.Pxi1BusSegments;
            m_otherPropertyList = chassisBaseInstance.OtherPropertyList;
            m_otherTags = chassisBaseInstance.OtherTags;            
            m_triggerBusList = chassisBaseInstance.TriggerBusList;
            m_starTriggerList = chassisBaseInstance.StarTriggerList;
            m_starSystemTimingSetList = chassisBaseInstance.StarSystemTimingSetList;
            m_triggerBridgeList = chassisBaseInstance.TriggerBridgeList;
            m_lineMappingSpecList = chassisBaseInstance.LineMappingSpecList;
            m_triggerBusListArray = chassisBaseInstance.TriggerBusListArray;
            m_starTriggerListArray = chassisBaseInstance.StarTriggerListArray;
            m_starSystemTimingSetListArray = chassisBaseInstance.StarSystemTimingSetListArray;
            m_triggerBridgeListArray = chassisBaseInstance.TriggerBridgeListArray;
            m_lineMappingSpecListArray = chassisBaseInstance.LineMappingSpecListArray;
            m_triggerManager = chassisBaseInstance.TriggerManager;
            m_descriptionFile = chassisBaseInstance.DescriptionFile;
            m_triggerBridges= chassisBaseInstance.TriggerBridges;
            m_lineMappingSpecs = chassisBaseInstance.LineMappingSpecs;
            // Each slot is cloned through the ChassisSlotInfo copy constructor, so a copy's slots
            // can be edited without touching the source's. For example, a source with 3 slots
            // gives a new array of 3 fresh objects, each with bus number -1 as that constructor
            // sets.
            m_slots = new ChassisSlotInfo[chassisBaseInstance.Slots.Length];
            for (int slotIndex = 0; slotIndex < chassisBaseInstance.Slots.Length; slotIndex++)
            {
                m_slots[slotIndex] = new ChassisSlotInfo(chassisBaseInstance.Slots[slotIndex]);
            }
            // The PXI-1 slot array is cloned slot by slot in the same way, and a zero-length
            // source array gives a zero-length copy.
            m_pxi1Slots = new ChassisSlotInfo[chassisBaseInstance.Pxi1Slots.Length];
            for (int slotIndex = 0; slotIndex < chassisBaseInstance.Pxi1Slots.Length; slotIndex++)
            {
                m_pxi1Slots[slotIndex] = new ChassisSlotInfo(chassisBaseInstance.Pxi1Slots[slotIndex]);
            }
            // From here, identity and module fields take the same defaults as in the parameterless
            // constructor. The copy has no system module, an empty peripheral list, chassis number
            // 0, an empty serial number and slot manager numbers of -1. The chassis type goes back
            // to 1 even if the source holds another type.
            m_sModule = null;
            m_peripheralModules = new List<PXIPeripheralModule>();
            m_chassis_num = 0;
            m_old_chassis_num = 0;
            m_chassisType = 1;
            m_SMBus_num = -1;
            m_SMDev_num = -1;
            m_SMFun_num = -1;
            m_serial_num = string.Empty;
            m_parentNumber = -1;
            m_childNumber = -1;
            m_supportIdentify = 0;
            m_isKeysightChassis = 0;
            m_isVerified = 1;
            m_deletable = 0;
            // Only the length is taken from the source, not the values. A source holding bus
            // numbers {4, 7} gives a copy holding {0, 0}.
            m_pXI1BusNumbers = new int[chassisBaseInstance.PXI1BusNumbers.Length];
            // The copy starts with no parent and a new, empty children list, so it is not linked
            // into the source's hierarchy.
            m_parent = null;
            m_children = new ArrayList();
            m_addressInfo = string.Empty; ;
            m_mACAddress = string.Empty;
            // Root bus, trigger line count, interface number and device ID are copied from the
            // source, unlike the identity fields reset above.
            m_PCIRootBus = chassisBaseInstance.PCIRootBus;
            m_numOfTrigLines = chassisBaseInstance.NumOfTrigLines;
            m_intf_num = chassisBaseInstance.Intf_num;
            // Connected is set to 1 whatever the source holds, and the endpoint flag below is
            // likewise set to 0.
            m_connected = 1;
            m_chassisDeviceID = chassisBaseInstance.ChassisDeviceID;
            m_chassisEndpointAPISupported = 0;
        }
    }
}
