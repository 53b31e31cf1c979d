/*
 * Presents a Kt device as an origin-side device. This is the reverse of WrapperDevice, so devices
 * found through the Kt model access can be handed to the origin agent. Every property and MakeCopy
 * forward to the wrapped device, and RawProperties reads and writes go straight through to it.
 */
using System;
using System.Collections.Generic;
using Agilent.ACE2.Public;
using Kt = Keysight.ConnectionExpert.Public;

namespace Agilent.CustomIoAgentTranslation
{
    internal class MappingCustomDevice : ICustomDevice
    {
        /// <summary>
        /// Never null after construction. Every member reads from this object or writes through to
        /// it.
        /// </summary>
        private Kt.ICustomDevice _current;

        public MappingCustomDevice(Kt.ICustomDevice current)
        {
            if (current == null)
            {
                throw new ArgumentNullException();
            }
            _current = current;
        }

        public string DeviceId
        {
            get
            {
                return _current.DeviceId;
            }
        }

        public string ViewName
        {
            get
            {
                return _current.ViewName;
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

        public string FirmwareRevision
        {
            get
            {
                return _current.FirmwareRevision;
            }
        }

        public string SoftFrontPanelPath
        {
            get
            {
                return _current.SoftFrontPanelPath;
            }
        }

        public string SoftFrontPanelArguments
        {
            get
            {
                return _current.SoftFrontPanelArguments;
            }
        }

        public Dictionary<string, string> RawProperties
        {
            get
            {
                return _current.RawProperties;
            }
            set
            {
                _current.RawProperties = value;
            }
        }

        public ICustomDevice MakeCopy()
        {
            // The wrapped device makes the copy, which is wrapped again so the result is still a
            // MappingCustomDevice.
            return new MappingCustomDevice(_current.MakeCopy());
        }

        public bool IsEquivalent(ICustomDevice device)
        {
            // Equivalence rests only on DeviceId, compared as an ordinal string. Two devices with
            // the same id but different other properties count as equivalent.
            return device != null && DeviceId == device.DeviceId;
        }

        public bool ISameState(ICustomDevice device)
        {
            bool result = false;
            // The other device is unwrapped, so state can only be compared with another
            // MappingCustomDevice. Any other implementation, or null, yields false.
            if ((device) is MappingCustomDevice)
            {
                MappingCustomDevice mcd = (device) as MappingCustomDevice;
                result = _current.ISameState(mcd._current);
            }
            return result;
        }
    }
}
