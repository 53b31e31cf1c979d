/*
 * Holds a PCI device number with its functions, kept both as an ArrayList and as a separate string
 * that nothing in this class keeps in step with the list.
 */
using System.Collections;

namespace Dorbelio.GartaLin.Connectivity{
    /// <summary>
    /// Represents a PCI device on the bus
    /// </summary>
	public class Device
	{
		#region Variables
		private int m_deviceID;
        private ArrayList m_functionList;
        private string m_functionListStr;
		
		#endregion Variables

        #region Properties

        public string FunctionListStr
        {
            get{ return m_functionListStr; }
            set{ m_functionListStr = value; }
        }

        public int DeviceID
        {
            get {return m_deviceID; }
            set{ m_deviceID = value; }
        }

        public ArrayList FunctionList
        {
            get{ return m_functionList; }
            set{ m_functionList = value; }
        }

        #endregion Properties

        #region Constructers

		/// <summary>
		/// A new Device has device ID -1, an empty function list and the function string "0" until
		/// callers assign them.
		/// </summary>
		public Device()
		{
            m_deviceID = -1;
            m_functionList = new ArrayList();
            m_functionListStr = "0";
		}

		#endregion Constructers
	}
}
