/*
 * Groups the chassis models found for one vendor; MainViewModel fills ModelList while scanning
 * description files and splits each entry back apart when a vendor is selected.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    using System.Collections.Generic;
    public class ChassisVendor
    {
        #region Private Data Members
        /// <summary>
        /// Each entry holds a model name and the path of its description file joined by a comma,
        /// e.g. "ModelX,C:\Desc\x.ini".
        /// </summary>
        private List<string> m_modelList;
        private string m_vendorName;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets ModelList.
        /// </summary>
        public List<string> ModelList
        {
            get { return m_modelList; }
            set { m_modelList = value; }
        }

        /// <summary>
        /// Gets or sets VendorName.
        /// </summary>
        public string VendorName
        {
            get { return m_vendorName; }
            set { m_vendorName = value; }
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Constructor of Chassis Vedor
        /// </summary>
        public ChassisVendor()
        {
            m_vendorName = string.Empty;
            m_modelList = new List<string>();
        }

        #endregion
    }
}
