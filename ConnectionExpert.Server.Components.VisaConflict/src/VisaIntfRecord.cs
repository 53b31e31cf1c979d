/*
 * Pairs a VISA interface type code with an interface number. It builds a display name from the two
 * through VCMUtility and orders records by the type's text name.
 */
using System;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public class VisaIntfRecord : IComparable
    {
        #region Private Fields

        private short _intfType;
        private short _intfNumber;

        #endregion

        #region Constructor

        /// <summary>
        /// Private so instances come only from CreateInstance.
        /// </summary>
        private VisaIntfRecord()
        {
            _intfType = 0;
            _intfNumber = 0;
        }

        #endregion

        #region Public Methods

        public static VisaIntfRecord CreateInstance(short intfType, short intfNum)
        {
            var instance = new VisaIntfRecord();

            if (instance != null)
            {
                instance._intfType = intfType;
                instance._intfNumber = intfNum;
            }

            return instance;
        }
        
        #endregion

        #region Public Properties

        public short IntfType
        {
            get { return _intfType; }
            set { _intfType = value; }
        }

        public short IntfNumber
        {
            get { return _intfNumber; }
            set { _intfNumber = value; }
        }

         /// <summary>
         /// Example: a Gpib type code with number 3 gives "GPIB3", and an unknown code 42 with
         /// number 0 gives "Unknown42?0".
         /// </summary>
         public string InterfaceName
        {
            get { return string.Format("{0}{1}", VCMUtility.GetInterfaceTypeString(IntfType), IntfNumber); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Compares only the uppercased type names, so two records of the same type but different
        /// numbers compare as equal. A null or non-VisaIntfRecord argument throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            var visaDevRec = (obj as VisaIntfRecord);

            if (visaDevRec != null)
            {
                return (VCMUtility.GetInterfaceTypeString(IntfType).ToUpperInvariant().CompareTo(VCMUtility.GetInterfaceTypeString(visaDevRec.IntfType).ToUpperInvariant()));
            }

            throw new ArgumentException("object is not a VisaDeviceRecord");
        }

        #endregion
    }
}
