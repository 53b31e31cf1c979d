/*
 * Declares the contracts that group devices into instruments and add per-agent data to them.
 * Policies and converters are resolved from the service provider by the device's agent name.
 * DefaultInstrumentExtensionMapperRepository walks an instrument's addresses and asks each agent's
 * converter for a package, keeping the first package of each runtime type. GenerateInstrumentModel
 * copies an instrument and merges those packages into the copy. The file also declares the
 * mitigation, instrument information and device IO configuration contracts used elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>Which instrument an address belongs to: the agent, the instrument id and the hardware parent.</summary>
    public class InstrumentKey
    {
        public string AgentName { get; set; }

        public string Id { get; set; }

        public string ParentHashKey { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as InstrumentKey;
            // All three parts are compared with ordinal string equality, so keys that differ only
            // in letter case are unequal.
            return other != null && AgentName == other.AgentName && Id == other.Id && ParentHashKey == other.ParentHashKey;
        }

        public override int GetHashCode()
        {
            // Equal keys always build the same joined string, so the hash agrees with Equals. A
            // null part joins as empty, so null and "" hash alike while Equals still tells them
            // apart.
            return (AgentName + "|" + Id + "|" + ParentHashKey).GetHashCode();
        }
    }

    /// <summary>The identity an instrument is shown with.</summary>
    public class InstrumentInforModel
    {
        public string Manufacturer { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareRevision { get; set; }
    }

    /// <summary>An agent's own grouping of its devices into instruments (registered under the agent's name).</summary>
    public interface ICustomInstrumentKeyPolicy
    {
        /// <summary>
        /// A null result makes RawInstrumentRepository fall back to the device's own instrument
        /// key.
        /// </summary>
        InstrumentKey CustomInstrumentKey(ModelDevice device, IServiceProvider provider);
        /// <summary>
        /// A null result makes RawInstrumentRepository take the identity fields from the device
        /// itself.
        /// </summary>
        InstrumentInforModel GetInstrumentInfo(ModelDevice device, IServiceProvider provider);
    }

    /// <summary>Makes an agent's extension data package of a device (registered under the agent's name).</summary>
    public interface IInstrumentExtensionConverter
    {
        InstrumentDataPackage Convert(ModelDevice device);
    }

    /// <summary>The extension data packages of an instrument, made by its devices' agents.</summary>
    public interface IInstrumentExtensionMapperRepository
    {
        IEnumerable<InstrumentDataPackage> GetPackages(RawInstrumentModel instrument);
    }

    public class DefaultInstrumentExtensionMapperRepository : IInstrumentExtensionMapperRepository
    {
        private readonly IServiceProvider mServiceProvider;

        public DefaultInstrumentExtensionMapperRepository(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        public IEnumerable<InstrumentDataPackage> GetPackages(RawInstrumentModel instrument)
        {
            var result = new List<InstrumentDataPackage>();
            var repository = mServiceProvider.GetService<IInstrumentRepository>();
            // A null instrument, or no IInstrumentRepository service, yields an empty list instead
            // of an exception.
            if (instrument == null || repository == null)
            {
                return result;
            }
            foreach (var address in instrument.Addresses)
            {
                var device = repository.FindById(address.PersistentId) as ModelDevice;
                // Skips addresses that do not resolve to a ModelDevice, devices without an agent
                // name, and agents with no converter registered under their name.
                if (device == null || string.IsNullOrEmpty(device.AgentName) || !mServiceProvider.IsRegistered<IInstrumentExtensionConverter>(device.AgentName))
                {
                    continue;
                }
                var package = mServiceProvider.GetService<IInstrumentExtensionConverter>(device.AgentName).Convert(device);
                // Only the first package of each runtime type is kept, in the order of the
                // instrument's addresses. A same-type package from a later address is dropped.
                if (package != null && !result.Any(p => p.GetType() == package.GetType()))
                {
                    result.Add(package);
                }
            }
            return result;
        }
    }

    public static class InstrumentExtensionMapperExtensions
    {
        /// <summary>A copy of the instrument that carries its agents' extension packages.</summary>
        public static RawInstrumentModel GenerateInstrumentModel(this RawInstrumentModel instrument, IInstrumentExtensionMapperRepository mapperRepository)
        {
            if (instrument == null)
            {
                return null;
            }
            // The copy gets new Addresses and Packages lists, so adding or removing entries does
            // not touch the original. The address and package objects themselves are shared.
            var copy = new RawInstrumentModel
            {
                Id = instrument.Id,
                AgentName = instrument.AgentName,
                Action = instrument.Action,
                Status = instrument.Status,
                Manufacturer = instrument.Manufacturer,
                Model = instrument.Model,
                SerialNumber = instrument.SerialNumber,
                Firmware = instrument.Firmware,
                InstrumentType = instrument.InstrumentType,
                FullImageUrl = instrument.FullImageUrl,
                ImageTimeStamp = instrument.ImageTimeStamp,
                ImageWidth = instrument.ImageWidth,
                WebPageUrl = instrument.WebPageUrl,
                IsFavorite = instrument.IsFavorite,
                Addresses = instrument.Addresses.ToList(),
                Packages = instrument.Packages.ToList(),
            };
            if (mapperRepository != null)
            {
                foreach (var package in mapperRepository.GetPackages(instrument))
                {
                    // A package from the mapper replaces any package of the same runtime type
                    // already on the copy, so the newer one wins.
                    copy.Packages.RemoveAll(p => p.GetType() == package.GetType());
                    copy.Packages.Add(package);
                }
            }
            return copy;
        }
    }

    /// <summary>Mitigations (user messages) the instrument information asks for.</summary>
    public interface IMitigationAdapter
    {
        bool IsMitigationRequired(ModelInterface intfc, string mitigationName);
        void SendMitigationMessages(ModelInterface intfc, string mitigationName);
        void SendMitigationRevokeMessage(ModelInterface intfc, string mitigationName);
        void ApplyMitigations(ModelDevice device);
    }

    public static class MitigationAdapterExtensions
    {
        /// <summary>The call form for an element that may be an interface.</summary>
        public static bool IsMitigationRequired(this IMitigationAdapter adapter, ModelElement element, string mitigationName)
        {
            var intfc = element as ModelInterface;
            // An element that is not a ModelInterface yields false without calling the adapter.
            return intfc != null && adapter.IsMitigationRequired(intfc, mitigationName);
        }
    }

    /// <summary>Mitigation ids the agents name.</summary>
    public static class EnumMitigationIds
    {
        public const string Mitigation_GpibAutoScanDisabled_Id = "Mitigation_GpibAutoScanDisabled_Id";
    }

    /// <summary>Instrument information by model number.</summary>
    public interface IInstrumentInfoService
    {
        InstrumentDescriptor GetInstrumentDescriptor(string model);
    }

    /// <summary>The interfaces and devices defined in the device IO configuration file (ConnectionExpert.Server.Components.DeviceIoConfig implements it).</summary>
    public interface IDeviceIoConfig
    {
        bool ConfigFileExists { get; }
        bool SuppressVersionUpdateChecks { get; }
        string GetVxi11DriverName();
        List<ModelInterface> GetVxi11Interfaces();
        List<ModelInterface> GetGpibPciInterfaces();
        List<ModelDevice> GetLocalhostDevices();
        bool SetAttribute(string visaName, string attributeName, string value);
        bool GetAttribute(string visaName, string attributeName, out string value);
    }
}
