using System.Linq;
using Connectivity.Common;
namespace ConnectionExpert.Server.Components.PXI
{
    using System;
    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// Provides a implementation relevant for determining the instrument key, instrument information and product
    /// information from a model instrument.
    /// </summary>
    /// <seealso cref="ConnectionExpert.Server.Framework.ICustomInstrumentKeyPolicy" />
    public class PxieDeviceInstrumentKeyPolicy : ICustomInstrumentKeyPolicy
    {
        /// <summary>
        /// Generate a custom instrument key for the supplied model element. Not all instrument models require custom keys.
        /// By default the instrument key of the model element is passed through, unless this policy decides a custom key
        /// is needed.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="provider">The service provider.</param>
        /// <returns>
        /// A pipc instrument representing the supplied element.
        /// </returns>
        public InstrumentKey CustomInstrumentKey(ModelDevice device, IServiceProvider provider)
        {
            IInstrumentRepository repo = provider.GetService<IInstrumentRepository>();
            ModelDevicePxi pxidevice = device as ModelDevicePxi;
            string instrumentKeys = device.InstrumentKey;
            if (pxidevice != null)
            {
                if (pxidevice.MergeToChassis > 0)
                {
                    ModelChassis chassis = GetTargetChassis(repo, pxidevice);
                    if (chassis != null)
                    {
                        instrumentKeys = chassis.InstrumentKey;
                    }
                }
            }
            return new InstrumentKey
            {
                Id = instrumentKeys,
                ParentHashKey = device.ParentId,
                AgentName = device.AgentName
            };
        }

        /// <summary>
        /// Provides the instrument information for the device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="provider">The service provider.</param>
        /// <returns>
        /// A model that describes instrument information suitable for the device.
        /// </returns>
        public InstrumentInforModel GetInstrumentInfo(ModelDevice device, IServiceProvider provider)
        {
            IInstrumentRepository repo = provider.GetService<IInstrumentRepository>();
            ModelDevicePxi pxidevice = device as ModelDevicePxi;
            InstrumentInforModel result = new InstrumentInforModel
            {
                ModelNumber = device.ModelNumber,
                Manufacturer = device.Manufacturer,
                SerialNumber = device.SerialNumber,
                FirmwareRevision = device.FirmwareRevision
            };
            if (pxidevice != null)
            {
                if (pxidevice.MergeToChassis > 0)
                {
                    ModelChassis chassis = GetTargetChassis(repo, pxidevice);
                    if (chassis != null)
                    {
                        result = new InstrumentInforModel
                        {
                            ModelNumber = chassis.ModelNumber,
                            Manufacturer = chassis.Manufacturer,
                            SerialNumber = chassis.SerialNumber,
                            FirmwareRevision = chassis.FirmwareRevision
                        };
                    }
                }
            }
            return result;
        }

        private static ModelChassis GetTargetChassis(IInstrumentRepository instrumentRepository, ModelDevicePxi pxidevice)
        {
            int targetChassis = pxidevice.ChassisNumber;
            return instrumentRepository.GetChassis().Select(x => x as ModelChassis).Where(c => c.ChassisNumber == targetChassis).FirstOrDefault();
        }
    }
}
