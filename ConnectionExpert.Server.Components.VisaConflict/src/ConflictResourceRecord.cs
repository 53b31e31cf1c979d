/*
 * Holds one interface name with two name-to-number maps, VisaCRecords and VisaNetRecords, and
 * orders records by interface name. Both map setters store a copy of what they are given, so a
 * caller never shares a dictionary with the record, and assigning null leaves an empty map.
 */
using System;
using System.Collections.Generic;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public class ConflictResourceRecord : IComparable
    {
        #region Private Fields

        private string _interfaceName;
        private Dictionary<string, int> _visaCRecords;
        private Dictionary<string, int> _visaNetRecords;

        #endregion

        #region Public Properties

        public string InterfaceName
        {
            get { return _interfaceName; }
            set { _interfaceName = value; }
        }

        public Dictionary<string, int> VisaCRecords
        {
            get { return _visaCRecords; }
            set { _visaCRecords = (value != null) ? new Dictionary<string, int>(value) : new Dictionary<string, int>(); }
        }

        public Dictionary<string, int> VisaNetRecords
        {
            get { return _visaNetRecords; }
            set { _visaNetRecords = (value != null) ? new Dictionary<string, int>(value) : new Dictionary<string, int>(); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Private so records are built only through CreateInstance or MakeCopy, both of which
        /// start from an empty name and empty maps.
        /// </summary>
        private ConflictResourceRecord()
        {
            _interfaceName = string.Empty;
            _visaCRecords = new Dictionary<string, int>();
            _visaNetRecords = new Dictionary<string, int>();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Copies both input dictionaries, and the setters then copy them again. A null cHandlers
        /// or netHandlers throws ArgumentNullException from the Dictionary constructor before the
        /// setter's null check is reached.
        /// </summary>
        public static ConflictResourceRecord CreateInstance(string intfName, Dictionary<string, int> cHandlers, Dictionary<string, int> netHandlers)
        {
            var instance = new ConflictResourceRecord();

            if (instance != null)
            {
                instance.InterfaceName = intfName;
                instance.VisaCRecords = new Dictionary<string, int>(cHandlers);
                instance.VisaNetRecords = new Dictionary<string, int>(netHandlers);
            }

            return instance;
        }

        /// <summary>
        /// Uses string.CompareTo on InterfaceName, so sorting a list of records orders them by
        /// name. Comparing with anything that is not a ConflictResourceRecord, including null,
        /// throws ArgumentException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            var visaDevRec = (obj as ConflictResourceRecord);
            if (visaDevRec != null)
            {
                return (InterfaceName.CompareTo(visaDevRec.InterfaceName));
            }

            throw new ArgumentException("object is not a ConflictResourceRecord");
        }

        /// <summary>
        /// The maps hold int values, so copying the dictionaries gives a copy that is fully
        /// independent of the original.
        /// </summary>
        public ConflictResourceRecord MakeCopy()
        {
            return new ConflictResourceRecord()
            {
                InterfaceName = InterfaceName,
                VisaCRecords = new Dictionary<string, int>(VisaCRecords),
                VisaNetRecords = new Dictionary<string, int>(VisaNetRecords)
            };
        }

        #endregion
    }
}
