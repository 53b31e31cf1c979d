/*
 * Holds one entry of an install list: its type text, vendor and model names and IDs, VISA
 * registration text, PCI root bus, bus and device numbers and slot path, plus the devices it
 * covers both as an ArrayList and as a string. IsDevice classifies the entry by whether its type
 * text contains "device".
 */
using System; 
using System.Collections;
using System.Collections.Generic; 

namespace Dorbelio.GartaLin.Connectivity
{
    /// <summary>
    /// Represents a Function in the Install List
    /// </summary>
	public class Function
	{
		#region Variables
		private string m_type;
		private int m_model_ID;
		private int m_vendor_ID;
		private string m_VISARegistration;
		private ArrayList m_deviceList;
		private int m_functionID;
		private string m_slot_path;
		private int m_PCIRootBus;
		private int m_bus_num;
		private int m_dev_num;
		private string m_vendor;
		private string m_model;
		private string m_deviceListStr;

		#endregion Variables

        #region Properties

        public string DeviceListStr
		{
			get{ return m_deviceListStr; }
			set{ m_deviceListStr = value;}
		}

		public string Model
		{
			get{ return m_model; }
			set{ m_model = value;}
		}

		public string Vendor
		{
			get{ return m_vendor; }
			set{ m_vendor = value;}
		}

		public int Dev_num
		{
			get{ return m_dev_num; }
			set{ m_dev_num = value;}
		}

		public int Bus_num
		{
			get{ return m_bus_num; }
			set{ m_bus_num = value;}
		}

		public int PCIRootBus
		{
			get{ return m_PCIRootBus; }
			set{ m_PCIRootBus = value;}
		}

		public string Slot_path
		{
			get{ return m_slot_path; }
			set{ m_slot_path = value;}
		}

		/// <summary>
		/// Backed by m_functionID, which the constructor sets to -1.
		/// </summary>
		public int SpecialFunctionID
		{
			get{ return m_functionID; }
			set{ m_functionID = value;}
		}

		public string Type
		{
			get{ return m_type; }
			set{ m_type = value;}
		}

		public int Model_ID
		{
			get{ return m_model_ID; }
			set{ m_model_ID = value;}
		}

		public int Vendor_ID
		{
			get{ return m_vendor_ID; }
			set{ m_vendor_ID = value;}
		}

		public string VISARegistration
		{
			get{ return m_VISARegistration; }
			set{ m_VISARegistration = value;}
		}

		public ArrayList DeviceList
		{
			get{ return m_deviceList; }
			set{ m_deviceList = value;}
		}

		#endregion Properties

		#region Constructers

		public Function()
		{
			m_type = String.Empty;
			m_model_ID = 0; 
			m_vendor_ID = 0;
			m_vendor = String.Empty;
			m_model = String.Empty;
			m_VISARegistration = String.Empty;
			// DeviceList starts null, unlike Device.FunctionList, so callers must assign a list
			// before adding to it.
			m_deviceList = null;
			m_functionID = -1;
			m_slot_path = String.Empty;
			m_PCIRootBus = 0;
			m_bus_num = -1;
			m_dev_num = -1;
			m_deviceListStr = String.Empty;
		}

        #endregion Constructers

		/// <summary>
		/// Lowercases Type and looks for "device" anywhere in it, so "PCI Device" and "devices"
		/// both give true and the constructor's empty Type gives false; Type must not be null.
		/// </summary>
		public bool IsDevice()
		{
			return m_type.ToLower().IndexOf("device") >= 0;
		}
	}
}
