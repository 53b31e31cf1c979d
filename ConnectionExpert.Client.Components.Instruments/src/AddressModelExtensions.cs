/*
 * Extension helpers that connect address models to metadata and aliases: AddBasicInfo fills a
 * string-keyed metadata dictionary from a raw address, IsSticky reports stickiness, and
 * UpdateAliases pulls alias names from a repository keyed by VISA address. Every method rejects
 * null arguments with ArgumentNullException before doing any work.
 */
using System;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Client.Components.Instruments
{
    public static class AddressModelExtensions
    {
        /// <summary>
        /// Agent name written into every metadata dictionary built here, whatever the address's own
        /// properties are.
        /// </summary>
        private const string IoAgentTcpipAgent = "IoAgentTcpip";

        public static void AddBasicInfo(this RawAddressModel rawAddress, IMetaDictionary metaDictionary)
        {
            if (rawAddress == null)
                throw new ArgumentNullException("rawAddress");

            if (metaDictionary == null)
                throw new ArgumentNullException("metaDictionary");

            metaDictionary["AgentName"] = IoAgentTcpipAgent;
            metaDictionary["PersistentId"] = rawAddress.PersistentId;
            metaDictionary["ParentHashKey"] = rawAddress.ParentHashKey;
            // Booleans are stored as text via bool.ToString, so a hidden address yields "True".
            // Discoverable, StaticallyDefined and AutoIdentify are always "True" and Disabled is
            // always "False", regardless of the address.
            metaDictionary["Hidden"] = rawAddress.Hidden.ToString();
            metaDictionary["Discoverable"] = true.ToString();
            metaDictionary["Disabled"] = false.ToString();
            metaDictionary["Description"] = rawAddress.Description;
            metaDictionary["StaticallyDefined"] = true.ToString(); 
            metaDictionary["VisaAddress"] = rawAddress.VisaAddress;
            metaDictionary["SiclAddress"] = rawAddress.SiclAddress;
            metaDictionary["VisaInterfaceId"] = rawAddress.GetParentVisaName();
            metaDictionary["Manufacturer"] = rawAddress.Manufacturer;
            metaDictionary["Model"] = rawAddress.Model;
            metaDictionary["SerialNumber"] = rawAddress.SerialNumber;
            metaDictionary["Firmware"] = rawAddress.Firmware;
            metaDictionary["AutoIdentify"] = true.ToString();
            metaDictionary["InstrumentKey"] = rawAddress.Id;
            metaDictionary["FavoriteConnection"] = rawAddress.FavoriteConnection;
        }

        public static bool IsSticky(this RawAddressModel rawAddress)
        {
            if (rawAddress == null)
                throw new ArgumentNullException("rawAddress");

            // Any non-null address is reported sticky; only a null argument changes the outcome,
            // and it throws.
            return true;
        }

        public static void UpdateAliases(this AddressViewModel address, IAliasRepository aliasRepository)
        {
            if (address == null)
                throw new ArgumentNullException("address");

            if (aliasRepository == null)
                throw new ArgumentNullException("aliasRepository");

            var aliases = aliasRepository.GetAliases(address.VisaAddress);
            // Select is deferred, so Aliases holds a query that projects names from the fetched
            // alias collection each time it is enumerated.
            address.Aliases = aliases.Select(alias => alias.Name);
        }
    }
}
