/*
 * Holds a small chassis record made of vendor, model, serial number, chassis number and one PCI
 * bus number, with plain get and set properties and no other logic.
 */
using System.Management;

namespace Dorbelio.GartaLin.Connectivity
{
    public class SimpleChassis
    {
        string m_vendor;
        string m_model;
        string m_serialNum;
        int m_chassis_num;
        int m_PCIBus1;

        public int PCIBus1
        {
            get { return m_PCIBus1; }
            set { m_PCIBus1 = value; }
        }

        public int Chassis_num
        {
            get { return m_chassis_num; }
            set { m_chassis_num = value; }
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

        public string SerialNum
        {
            get { return m_serialNum; }
            set { m_serialNum = value; }
        }

        /// <summary>
        /// PCIBus1 starts at -1 but Chassis_num starts at 0, so the two numbers begin from
        /// different values. The three text fields start empty rather than null.
        /// </summary>
        public SimpleChassis()
        {            
            m_vendor = string.Empty;
            m_model = string.Empty;
            m_serialNum = string.Empty;
            m_PCIBus1 = -1;
            m_chassis_num = 0;
        }
    }
}
