/*
 * Exposes a Kt model data record through the origin-side record interface, so the origin agent can
 * read identity fields and typed named values. Each property and getter forwards directly to the
 * wrapped record, with no caching or conversion. Results, missing-name behaviour and exceptions
 * are therefore whatever the wrapped record gives.
 */
using System;
using Agilent.ACE2.Public;
using Kt = Keysight.ConnectionExpert.Public;

namespace Agilent.CustomIoAgentTranslation
{
    internal class MappingCustomModelDataRecord : ICustomModelDataRecord
    {
        /// <summary>
        /// Set once in the constructor and never null. Every member delegates to it.
        /// </summary>
        private Kt.ICustomModelDataRecord _current;

        public MappingCustomModelDataRecord(Kt.ICustomModelDataRecord current)
        {
            if (current == null)
            {
                throw new ArgumentNullException();
            }
            _current = current;
        }


        public string Key
        {
            get
            {
                return _current.Key;
            }
        }

        public string AgentName
        {
            get
            {
                return _current.AgentName;
            }
        }

        public string Manufacturer
        {
            get
            {
                return _current.Manufacturer;
            }
        }

        public string ModelNumber
        {
            get
            {
                return _current.ModelNumber;
            }
        }

        public string SerialNumber
        {
            get
            {
                return _current.SerialNumber;
            }
        }

        public string GetString(string name)
        {
            return _current.GetString(name);
        }

        public int GetInt(string name)
        {
            return _current.GetInt(name);
        }

        public double GetDouble(string name)
        {
            return _current.GetDouble(name);
        }

        public bool GetBool(string name)
        {
            return _current.GetBool(name);
        }

        /// <summary>
        /// Lets callers test for a name before calling the typed getters. How those getters handle
        /// an absent name is left to the wrapped record.
        /// </summary>
        public bool Contains(string name)
        {
            return _current.Contains(name);
        }

        public string[] GetNames()
        {
            return _current.GetNames();
        }
    }
}
