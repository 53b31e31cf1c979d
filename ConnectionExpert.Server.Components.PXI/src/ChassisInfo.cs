namespace ConnectionExpert.Server.Components.PXI
{
    using System.Collections.Generic;

    /// <summary>
    /// Provides metadata describing a PXI chassis.
    /// </summary>
    public class ChassisInfo
    {
        private int m_chassisNum;
        private string m_vendor;
        private string m_model;
        private string m_sN;
        private int m_pCIBus1;
        private List<TriggerBus> m_trigBusList;

        /// <summary>
        /// Gets or sets the vendor.
        /// </summary>
        /// <value>
        /// The vendor.
        /// </value>
        public string Vendor
        {
            get { return m_vendor; }
            set { m_vendor = value; } 
        }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>
        /// The model.
        /// </value>
        public string Model
        {
            get { return m_model; }
            set { m_model = value; }
        }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        public string SN
        {
            get { return m_sN; }
            set { m_sN = value; }
        }

        /// <summary>
        /// Gets or sets the PCI bus1.
        /// </summary>
        /// <value>
        /// The PCI bus1.
        /// </value>
        public int PCIBus1
        {
            get { return m_pCIBus1; }
            set { m_pCIBus1 = value; }
        }

        /// <summary>
        /// Gets or sets the trigger bus list.
        /// </summary>
        /// <value>
        /// The trigger bus list.
        /// </value>
        public List<TriggerBus> TrigBusList
        {
            get { return m_trigBusList; }
            set { m_trigBusList = value; }
        }

        /// <summary>
        /// Gets or sets the chassis number.
        /// </summary>
        /// <value>
        /// The chassis number.
        /// </value>
        public int ChassisNum
        {
            get { return m_chassisNum; }
            set { m_chassisNum = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ChassisInfo"/> class.
        /// </summary>
        public ChassisInfo()
        {
            m_chassisNum = 0;
            m_vendor = string.Empty;
            m_model = string.Empty;
            m_sN = string.Empty;
            m_pCIBus1 = -1;
            m_trigBusList = new List<TriggerBus>();
        }

        /// <summary>
        /// Makes a shallow copy instance of chassis info
        /// </summary>
        /// <returns>A copy of the chassis information.</returns>
        public ChassisInfo MakeCopy()
        {
            return new ChassisInfo
            {
                ChassisNum = this.ChassisNum,
                Vendor = this.Vendor,
                Model = this.Model,
                SN = this.SN,
                PCIBus1 = this.PCIBus1,
                TrigBusList = new List<TriggerBus>(this.TrigBusList)
            };
        }
    }
}
