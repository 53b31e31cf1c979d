/*
 * Wraps an origin-side device as a Kt device; it is the counterpart of MappingCustomDevice.
 * Property reads, RawProperties writes and MakeCopy forward to the wrapped device. Origin exposes
 * that device so WrapperConfig and WrapperAgent can unwrap it before passing it back to the origin
 * side.
 */
using System;
using System.Collections.Generic;
using Agilent.ACE2.Public;
using Kt = Keysight.ConnectionExpert.Public;

namespace Agilent.CustomIoAgentTranslation
{
    internal class WrapperDevice : Kt.ICustomDevice
    {
        private ICustomDevice _origin;

        public WrapperDevice(ICustomDevice origin)
        {
            if (origin == null)
            {
                throw new ArgumentNullException();
            }
            _origin = origin;
        }

        /// <summary>
        /// The unwrapping point used whenever a Kt device must be handed back to origin-side code.
        /// </summary>
        public ICustomDevice Origin
        {
            get
            {
                return _origin;
            }
        }

        public string DeviceId
        {
            get
            {
                return _origin.DeviceId;
            }
        }

        public string ViewName
        {
            get
            {
                return _origin.ViewName;
            }
        }

        public string Manufacturer
        {
            get
            {
                return _origin.Manufacturer;
            }
        }

        public string ModelNumber
        {
            get
            {
                return _origin.ModelNumber;
            }
        }

        public string FirmwareRevision
        {
            get
            {
                return _origin.FirmwareRevision;
            }
        }

        public string SoftFrontPanelPath
        {
            get
            {
                return _origin.SoftFrontPanelPath;
            }
        }

        public string SoftFrontPanelArguments
        {
            get
            {
                return _origin.SoftFrontPanelArguments;
            }
        }

        public Dictionary<string, string> RawProperties
        {
            get
            {
                return _origin.RawProperties;
            }
            set
            {
                _origin.RawProperties = value;
            }
        }

        public Kt.ICustomDevice MakeCopy()
        {
            // The origin device makes the copy, which is wrapped again so callers keep working
            // with a Kt device.
            return new WrapperDevice(_origin.MakeCopy());
        }

        public bool IsEquivalent(Kt.ICustomDevice device)
        {
            // Devices count as equivalent when their DeviceId strings are equal by ordinal
            // comparison, whatever their other properties.
            return device != null && DeviceId == device.DeviceId;
        }

        public bool ISameState(Kt.ICustomDevice device)
        {
            bool result = false;
            // The other device's origin object is needed, so only another WrapperDevice can be
            // compared. Any other implementation, or null, gives false.
            if ((device) is WrapperDevice)
            {
                WrapperDevice wd = (device) as WrapperDevice;
                result = _origin.ISameState(wd._origin);
            }
            return result;
        }
    }
}
