/*
 * Holds what is known about one chassis slot: bus, device and function numbers, slot number, path
 * and type text, left and right local bus names, trigger bus and star trigger numbers, link origin
 * and width values, and a PXIe flag. The default constructor gives every field a fixed default.
 * The copy constructor builds a separate slot from another one, copying most values but resetting
 * the bus number and the PXIe flag. PXIChassis uses this copy constructor to clone each entry of
 * its Slots and Pxi1Slots arrays.
 */
using System;
using System.Text;


namespace Dorbelio.GartaLin.Connectivity  
{
    public class ChassisSlotInfo : Object
    {
        int m_bus_num;
        int m_dev_num;
        int m_fun_num;
        /// <summary>
        /// Path, type and backplane interface are StringBuilder objects returned by reference, so a
        /// caller can change their text in place through the getter without calling the setter.
        /// </summary>
        StringBuilder m_slot_path;
        StringBuilder m_slot_type;
        StringBuilder m_externalBackplaneInterface; //PXIe x16
        int m_slot_num;
        string m_localBusLeft;
        string m_localBusRight;
        int m_trigBus;
        int m_starTrigBus;
        int m_starTriggerLine;
        int m_systemSlotLinkOrigin1;
        int m_systemSlotLinkOrigin2;
        int m_peripheralSlotLinkWidth1;
        int m_peripheralSlotLinkWidth2;
        /// <summary>
        /// This is an integer flag, not a bool. Both constructors start it at 1, and only the
        /// setter can change it afterwards.
        /// </summary>
        int m_isPxieSlot;

        public StringBuilder ExternalBackplaneInterface
        {
            get { return m_externalBackplaneInterface; }
            set { m_externalBackplaneInterface = value; }
        }

        public int IsPxieSlot
        {
            get { return m_isPxieSlot; }
            set { m_isPxieSlot = value; }
        }

        public int Slot_num
        {
            get { return m_slot_num; }
            set { m_slot_num = value; }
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

        public StringBuilder Slot_path
        {
            get { return m_slot_path; }
            set { m_slot_path = value; }
        }

        public StringBuilder Slot_type
        {
            get { return m_slot_type; }
            set { m_slot_type = value; }
        }

        public string LocalBusLeft
        {
            get { return m_localBusLeft; }
            set { m_localBusLeft = value; }
        }
        public string LocalBusRight
        {
            get { return m_localBusRight; }
            set { m_localBusRight = value; }
        }
        public int TrigBus
        {
            get { return m_trigBus; }
            set { m_trigBus = value; }
        }
        public int StarTrigBus
        {
            get { return m_starTrigBus; }
            set { m_starTrigBus = value; }
        }
        public int StarTriggerLine
        {
            get { return m_starTriggerLine; }
            set { m_starTriggerLine = value; }
        }
        public int SystemSlotLinkOrigin1
        {
            get { return m_systemSlotLinkOrigin1; }
            set { m_systemSlotLinkOrigin1 = value; }
        }
        public int SystemSlotLinkOrigin2
        {
            get { return m_systemSlotLinkOrigin2; }
            set { m_systemSlotLinkOrigin2 = value; }
        }
        public int PeripheralSlotLinkWidth1
        {
            get { return m_peripheralSlotLinkWidth1; }
            set { m_peripheralSlotLinkWidth1 = value; }
        }
        public int PeripheralSlotLinkWidth2
        {
            get { return m_peripheralSlotLinkWidth2; }
            set { m_peripheralSlotLinkWidth2 = value; }
        }
        /// <summary>
        /// Numbering fields start at -1, and link origin and width fields start at 0. Text fields
        /// start empty, with the backplane interface set to "None", so no getter on a fresh slot
        /// returns null.
        /// </summary>
        public ChassisSlotInfo()
        {
            m_bus_num = -1;
            m_dev_num = -1;
            m_fun_num = -1;
            m_slot_path = new StringBuilder("");
            m_slot_type = new StringBuilder("");
            m_externalBackplaneInterface = new StringBuilder("None"); //PXIe x16
            m_slot_num = -1;
            m_localBusLeft = string.Empty;
            m_localBusRight = string.Empty;
            m_trigBus = -1;
            m_starTrigBus = -1;
            m_starTriggerLine = -1;
            m_systemSlotLinkOrigin1 = 0;
            m_systemSlotLinkOrigin2 = 0;
            m_peripheralSlotLinkWidth1 = 0;
            m_peripheralSlotLinkWidth2 = 0;
            m_isPxieSlot = 1;//first set it to PXIe
        }

        /// <summary>
        /// Each StringBuilder is rebuilt from the source text, so later edits to one slot's path,
        /// type or interface never show in the other. The two local bus strings are shared as they
        /// are, which needs no copy because strings are immutable. baseSlotInfo and its three
        /// StringBuilder properties must be non-null, because ToString is called on each of them.
        /// </summary>
        public ChassisSlotInfo(ChassisSlotInfo baseSlotInfo)
        {
            // The bus number is reset to -1 rather than copied, while device and function numbers
            // are copied. For example, a source slot with bus 5, device 3, function 0 gives a copy
            // with bus -1, device 3, function 0.
            m_bus_num = -1;
            m_dev_num = baseSlotInfo.Dev_num;
            m_fun_num = baseSlotInfo.Fun_num;
            m_slot_path = new StringBuilder(baseSlotInfo.Slot_path.ToString());
            m_slot_type = new StringBuilder(baseSlotInfo.Slot_type.ToString());
            m_externalBackplaneInterface = new StringBuilder(baseSlotInfo.ExternalBackplaneInterface.ToString()); //PXIe x16
            m_slot_num = baseSlotInfo.Slot_num;
            m_localBusLeft = baseSlotInfo.LocalBusLeft;
            m_localBusRight = baseSlotInfo.LocalBusRight;
            m_trigBus = baseSlotInfo.TrigBus;
            m_starTrigBus = baseSlotInfo.StarTrigBus;
            m_starTriggerLine = baseSlotInfo.StarTriggerLine;
            m_systemSlotLinkOrigin1 = baseSlotInfo.SystemSlotLinkOrigin1;
            m_systemSlotLinkOrigin2 = baseSlotInfo.SystemSlotLinkOrigin2;
            m_peripheralSlotLinkWidth1 = baseSlotInfo.PeripheralSlotLinkWidth1;
            m_peripheralSlotLinkWidth2 = baseSlotInfo.PeripheralSlotLinkWidth2;
            // The PXIe flag is not copied either: the copy holds 1 even when the source holds 0.
            m_isPxieSlot = 1;//first set it to PXIe
         }
    }
}
