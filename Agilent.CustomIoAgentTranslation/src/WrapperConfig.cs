/*
 * Presents an origin-side configuration accessor as a Kt configuration. Lifecycle calls pass
 * straight through. Devices coming out are wrapped as WrapperDevice, and devices going in are
 * unwrapped back to their origin objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ACE2.Public;
using Kt = Keysight.ConnectionExpert.Public;
using Kr = Keysight.ConnectionExpert.Public;

namespace Agilent.CustomIoAgentTranslation
{
    internal class WrapperConfig : Kt.ICustomConfig
    {
        private ICustomConfig _origin = null;

        public WrapperConfig(ACE2.Public.ICustomConfig origin)
        {
            if (origin == null)
            {
                throw new ArgumentNullException();
            }
            _origin = origin;
        }

        public string Initialize()
        {
            return _origin.Initialize();
        }

        public void Uninitialize()
        {
            _origin.Uninitialize();
        }

        public List<Kt.ICustomDevice> GetAvailableDevices()
        {
            // Each call builds new wrappers, so results from two calls are never the same
            // references even for the same device. Use IsEquivalent to match them.
            IEnumerable<WrapperDevice> availableDevices = _origin.GetAvailableDevices().Select(d =>
            {
                return new WrapperDevice(d);
            });

            List<Kr.ICustomDevice> ret = new List<Kr.ICustomDevice>();
            ret.AddRange(availableDevices);
            
            return ret;
        }

        public bool NeedSynchronization
        {
            get
            {
                return _origin.NeedSynchronization;
            }
        }

        public void AddOrUpdateDevice(Kt.ICustomDevice device)
        {
            WrapperDevice swdevice = device as WrapperDevice;
            // Only WrapperDevice instances carry an origin object. Any other Kt device, or null,
            // is silently ignored here and in DeleteDevice.
            if (swdevice != null)
            {
                _origin.AddOrUpdateDevice(swdevice.Origin);
            }
        }

        public void DeleteDevice(Kt.ICustomDevice device)
        {
            WrapperDevice swdevice = device as WrapperDevice;
            if (swdevice != null)
            {
                _origin.DeleteDevice(swdevice.Origin);
            }
        }
    }
}
