/*
 * The client's caches of the server's model (instruments, addresses, interfaces, drivers) that the
 * components share, and helpers on the models they hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Client.Framework
{
    /// <summary>Which instrument the client files models under: agent, instrument id and hardware parent.</summary>
    public class InstrumentKey : IEquatable<InstrumentKey>
    {
        public string AgentName { get; set; }

        public string Id { get; set; }

        public string ParentHashKey { get; set; }

        /// <summary>
        /// All three parts are compared ordinally, and null matches only null. A different
        /// ParentHashKey alone therefore makes a different key for the same agent and id.
        /// </summary>
        public bool Equals(InstrumentKey other)
        {
            return other != null && AgentName == other.AgentName && Id == other.Id && ParentHashKey == other.ParentHashKey;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as InstrumentKey);
        }

        public override int GetHashCode()
        {
            // Equal keys join to equal strings, so hashing stays consistent with Equals. For
            // example, ("a", "b", null) joins to "a|b|".
            return (AgentName + "|" + Id + "|" + ParentHashKey).GetHashCode();
        }

        public override string ToString()
        {
            // Shows only Id, so keys that differ by agent or parent print the same.
            return Id;
        }
    }

    public interface IRawInstrumentRepository
    {
        /// <summary>
        /// Lookups rely on InstrumentKey's Equals and GetHashCode, so a model must be filed under
        /// the key GetInstrumentKey builds for it.
        /// </summary>
        IDictionary<InstrumentKey, RawInstrumentModel> Instruments { get; }
    }

    public interface IAddressRepository
    {
        void Initialize(IEnumerable<RawAddressModel> addresses);

        IEnumerable<RawAddressModel> GetAddresses();

        bool TryGetAddress(string persistentId, out RawAddressModel address);

        void Clear();
    }

    public interface IInterfaceRepository
    {
        void Initialize(IEnumerable<RawInterfaceModel> interfaces);

        IEnumerable<RawInterfaceModel> GetInterfaces();

        bool TryGetInterface(string persistentId, out RawInterfaceModel intfc);

        bool RemoveInterface(string persistentId);
    }

    public interface IDriversRepository
    {
        bool Initialized { get; }

        IEnumerable<RawDriverModel> GetDrivers();

        void Initialize();
    }

    public static class RepositoryExtensions
    {
        public static IEnumerable<RawInstrumentModel> GetInstruments(this IRawInstrumentRepository repository)
        {
            // ToList copies the values, so callers can enumerate while the dictionary changes.
            return repository.Instruments.Values.ToList();
        }
    }

    public static class ModelExtensions
    {
        /// <summary>The key the client files the instrument under.</summary>
        public static InstrumentKey GetInstrumentKey(this RawInstrumentModel instrument)
        {
            // The parent comes from the first address only; an instrument without addresses gets a
            // null ParentHashKey.
            return new InstrumentKey
            {
                AgentName = instrument.AgentName,
                Id = instrument.Id,
                ParentHashKey = instrument.Addresses?.FirstOrDefault()?.ParentHashKey
            };
        }

        /// <summary>The name the instrument editor of an io-agent is registered under.</summary>
        public static string GetInstrumentEditorKey(this string agentName)
        {
            // For example, "IoAgentTcpip" becomes "IoAgentTcpip_Instrument".
            return agentName + "_Instrument";
        }

        /// <summary>Sets the PXI address-format flags from the address's format number.</summary>
        public static void UpdateFormat(this RawAddressModel address)
        {
            // All three flags are recomputed, so a flag left from an earlier format is cleared
            // when the format number changes.
            address.IsIBDFFormat = address.AddressFormat == KnownConstants.PxiIBDFAddressFormat;
            address.IsBDFFormat = address.AddressFormat == KnownConstants.PxiBDFAddressFormat;
            address.IsCSFFormat = address.AddressFormat == KnownConstants.PxiCSFAddressFormat;
        }

        public static void UpdateStatus(this RawAddressModel address, string status)
        {
            address.Status = status;
        }
    }
}
