/*
 * Gives the origin agent its view of the model by wrapping a Kt model access object;
 * WrapperAgent.InitializeModelAccess builds one and passes it on. Lookups run on the Kt side.
 * Every record or device they return is wrapped in MappingCustomModelDataRecord or
 * MappingCustomDevice before it is handed back.
 */
using System;
using System.Linq;
using Agilent.ACE2.Public;
using Kt = Keysight.ConnectionExpert.Public;

namespace Agilent.CustomIoAgentTranslation
{
    internal class MappingCustomRestrictedModelAccess : ICustomRestrictedModelAccess
    {
        private Kt.ICustomRestrictedModelAccess _current;

        public MappingCustomRestrictedModelAccess(Kt.ICustomRestrictedModelAccess current)
        {
            if (current == null)
            {
                throw new ArgumentNullException();
            }
            _current = current;
        }

        public ICustomModelDataRecord[] GetDevices()
        {
            // ToArray materializes the projection, so each call makes a fresh wrapper for every
            // record. An empty result gives an empty array.
            return _current.GetDevices().Select(r => { return new MappingCustomModelDataRecord(r); }).ToArray();
        }

        public ICustomModelDataRecord FindDataRecordById(string id)
        {
            Kt.ICustomModelDataRecord record = _current.FindDataRecordById(id);
            // A null from the lookup is returned as null and is not wrapped, since the wrapper
            // constructors reject null.
            if (record != null)
            {
                return new MappingCustomModelDataRecord(record);
            }
            return null;
        }

        public ICustomModelDataRecord FindDataRecordByVisaName(string visaName)
        {
            Kt.ICustomModelDataRecord record = _current.FindDataRecordByVisaName(visaName);
            if (record != null)
            {
                return new MappingCustomModelDataRecord(record);
            }
            return null;
        }

        public ICustomDevice FindCustomDeviceByDeviceId(string deviceId)
        {
            Kt.ICustomDevice device = _current.FindCustomDeviceByDeviceId(deviceId);
            if (device != null)
            {
                return new MappingCustomDevice(device);
            }
            return null;
        }

        public string GetVisaAddressByAliasName(string alias)
        {
            return _current.GetVisaAddressByAliasName(alias);
        }
    }
}
