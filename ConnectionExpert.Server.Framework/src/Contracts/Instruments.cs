/*
 * Keeps the instrument list the clients see, together with the services it relies on.
 * RawInstrumentRepository groups device addresses into RawInstrumentModel entries keyed by
 * instrument id, all under one lock, and uses an agent's ICustomInstrumentKeyPolicy when one is
 * registered. The extension methods set the client action text, work out favorite flags from
 * IInstrumentFavoriteService, run package updaters and hand instruments to the public publisher.
 * DefaultInstrumentFavoriteService keeps favorite settings in the non-config store.
 * DefaultVisaAliasRepository loads aliases once into memory, and AliasDataStoreExtensions writes
 * single aliases back. DefaultModelMapper flattens an element into a MetaDictionary that includes
 * its favorite flags and aliases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using Connectivity.Common;
using ModelVisaAlias = ConnectionExpert.Server.Framework.ModelVisaAlias;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// The instruments the clients see: addresses (devices) grouped by instrument key.
    /// </summary>
    public interface IRawInstrumentRepository
    {
        IEnumerable<RawInstrumentModel> GetInstruments();

        /// <summary>Adds or replaces the device's address; instrumentUpdated is true when its instrument already existed.</summary>
        RawInstrumentModel AddOrUpdateAddress(ModelDevice device, out bool instrumentUpdated);

        /// <summary>Removes the device's address; instrumentUpdated is true when its instrument keeps other addresses (else the instrument goes, handed back with its last address, so its key stays the one it was listed under).</summary>
        RawInstrumentModel RemoveOrUpdateAddress(ModelDevice device, out bool instrumentUpdated);
    }

    public class RawInstrumentRepository : IRawInstrumentRepository
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly object mLock = new object();
        /// <summary>
        /// Instruments are keyed by Id ignoring case, so ids differing only in case are one
        /// instrument. Every read and write happens under mLock.
        /// </summary>
        private readonly Dictionary<string, RawInstrumentModel> mInstruments = new Dictionary<string, RawInstrumentModel>(StringComparer.OrdinalIgnoreCase);

        public RawInstrumentRepository(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        public IEnumerable<RawInstrumentModel> GetInstruments()
        {
            lock (mLock)
            {
                var favoriteService = mServiceProvider == null ? null : mServiceProvider.GetService<IInstrumentFavoriteService>();
                var model = mServiceProvider == null ? null : mServiceProvider.GetService<IInstrumentRepository>();
                // Refreshes every instrument's favorite flags before the snapshot, so the flags
                // reflect the current settings at the time of the call.
                mInstruments.Values.ForEach(i => i.UpdateInstrumentFavoriteConnection(model, favoriteService));
                // The list is new, but its entries are the live instrument objects, so later
                // changes made by the repository show through them.
                return mInstruments.Values.ToList();
            }
        }

        public RawInstrumentModel AddOrUpdateAddress(ModelDevice device, out bool instrumentUpdated)
        {
            instrumentUpdated = false;
            if (device == null)
            {
                return null;
            }
            lock (mLock)
            {
                var policy = Policy(device);
                // The agent's policy key wins when the policy returns one; otherwise the device's
                // own key is used. key.Id becomes the dictionary key, so it must not be null.
                var key = (policy == null ? null : policy.CustomInstrumentKey(device, mServiceProvider)) ?? device.GetInstrumentKey();
                var info = policy == null ? null : policy.GetInstrumentInfo(device, mServiceProvider);
                // Removing the address from every other instrument first keeps each device in at
                // most one instrument. An instrument left with no addresses is dropped.
                RemoveAddressElsewhere(device, key.Id);
                RawInstrumentModel instrument;
                // instrumentUpdated is true when an instrument with this id, ignoring case,
                // already existed.
                instrumentUpdated = mInstruments.TryGetValue(key.Id, out instrument);
                if (!instrumentUpdated)
                {
                    instrument = new RawInstrumentModel { Id = key.Id };
                    mInstruments[key.Id] = instrument;
                }
                // The identity fields and Status are overwritten on every call, so the instrument
                // shows the policy information, or else the most recently added or updated device.
                instrument.AgentName = key.AgentName;
                instrument.Manufacturer = info == null ? device.Manufacturer : info.Manufacturer;
                instrument.Model = info == null ? device.ModelNumber : info.ModelNumber;
                instrument.SerialNumber = info == null ? device.SerialNumber : info.SerialNumber;
                instrument.Firmware = info == null ? device.FirmwareRevision : info.FirmwareRevision;
                instrument.Status = StatusOf(device);
                // An address with the same persistent id is replaced, and the new address is
                // placed at the end. Updating A in [A, B] gives [B, A'].
                var addresses = instrument.Addresses.Where(a => a.PersistentId != device.PersistentId).ToList();
                var address = ToAddress(device);
                // The key's parent overrides the device's ParentId that ToAddress set, so
                // addresses carry the parent of their instrument key.
                address.ParentHashKey = key.ParentHashKey;
                addresses.Add(address);
                instrument.UpdateAddresses(addresses);
                return instrument;
            }
        }

        public RawInstrumentModel RemoveOrUpdateAddress(ModelDevice device, out bool instrumentUpdated)
        {
            instrumentUpdated = false;
            if (device == null)
            {
                return null;
            }
            lock (mLock)
            {
                // The first instrument holding this persistent id. AddOrUpdateAddress keeps a
                // device in only one instrument.
                var instrument = mInstruments.Values.FirstOrDefault(i => i.Addresses.Any(a => a.PersistentId == device.PersistentId));
                if (instrument == null)
                {
                    return null;
                }
                var remaining = instrument.Addresses.Where(a => a.PersistentId != device.PersistentId).ToList();
                // Removing A from [A, B] keeps the instrument with [B] and reports true. Removing
                // A from [A] drops the instrument from the dictionary, while the returned object
                // still lists A.
                instrumentUpdated = remaining.Count > 0;
                if (instrumentUpdated)
                {
                    instrument.UpdateAddresses(remaining);
                }
                else
                {
                    mInstruments.Remove(instrument.Id);
                }
                return instrument;
            }
        }

        private ICustomInstrumentKeyPolicy Policy(ModelDevice device)
        {
            // A policy is used only when the device has an agent name and that agent has a policy
            // registered under it. Otherwise null selects the default grouping.
            return mServiceProvider != null && !string.IsNullOrEmpty(device.AgentName) && mServiceProvider.IsRegistered<ICustomInstrumentKeyPolicy>(device.AgentName)
                ? mServiceProvider.GetService<ICustomInstrumentKeyPolicy>(device.AgentName)
                : null;
        }

        /// <summary>An address whose instrument key changed leaves its former instrument.</summary>
        private void RemoveAddressElsewhere(ModelDevice device, string instrumentId)
        {
            // ToList takes a snapshot because the loop may remove entries from mInstruments. The
            // case-insensitive comparison matches the dictionary's comparer.
            foreach (var other in mInstruments.Values.Where(i => !string.Equals(i.Id, instrumentId, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (other.Addresses.Any(a => a.PersistentId == device.PersistentId))
                {
                    other.UpdateAddresses(other.Addresses.Where(a => a.PersistentId != device.PersistentId));
                    // Addresses are read again after the update to decide whether the instrument
                    // is now empty.
                    if (other.Addresses.Count == 0)
                    {
                        mInstruments.Remove(other.Id);
                    }
                }
            }
        }

        internal static string StatusOf(ModelElement element)
        {
            // Failed outranks Warning, Warning outranks Verified, and anything else is Unverified.
            // An element both Failed and Verified reports "Failed".
            return element.Failed ? "Failed" : element.Warning ? "Warning" : element.Verified ? "Verified" : "Unverified";
        }

        private static RawAddressModel ToAddress(ModelDevice device)
        {
            // Id and PersistentId both hold the device's persistent id. VisaAliases starts empty
            // here, and ParentHashKey is replaced by the caller.
            return new RawAddressModel
            {
                Id = device.PersistentId,
                PersistentId = device.PersistentId,
                ParentHashKey = device.ParentId,
                Status = StatusOf(device),
                DisplayState = device.DisplayState.ToString(),
                VisaAddress = device.VisaName,
                SiclAddress = device.SiclAddress,
                Description = device.Description,
                Manufacturer = device.Manufacturer,
                Model = device.ModelNumber,
                SerialNumber = device.SerialNumber,
                Firmware = device.FirmwareRevision,
                Hidden = device.Hidden,
                FavoriteConnection = device.FavoriteConnection,
                VisaAliases = new List<string>(),
            };
        }
    }

    /// <summary>
    /// What the engine does with an instrument before announcing it.
    /// </summary>
    public static class RawInstrumentModelExtensions
    {
        /// <summary>Sets the action text the clients read: the instrument's (Added, Updated, Deleted), its addresses' (New, Updated, Deleted, Removed).</summary>
        public static void SetAction(this RawInstrumentModel instrument, MergeActions action)
        {
            // PublishNew maps to Added, PublishDelete and PublishRemove map to Deleted, and every
            // other action uses its built representation. Addresses always get the built
            // representation, so their text can differ from the instrument's.
            instrument.Action = action == MergeActions.PublishNew ? KnownConstants.Instrument_Added : action == MergeActions.PublishDelete || action == MergeActions.PublishRemove ? KnownConstants.Instrument_Deleted : action.BuildActionRepresentation();
            instrument.Addresses.ForEach(a => a.Action = action.BuildActionRepresentation());
        }

        /// <summary>Sets each address's favorite connection from its model device and the instrument's favorite by its setting, else by its addresses.</summary>
        public static void UpdateInstrumentFavoriteConnection(this RawInstrumentModel instrument, IInstrumentRepository repository, IInstrumentFavoriteService favoriteService)
        {
            // Without a repository the per-address flags keep their previous values, and only the
            // instrument flag is recomputed.
            if (repository != null)
            {
                foreach (var address in instrument.Addresses)
                {
                    var device = repository.FindById(address.PersistentId) as ModelDevice;
                    if (device != null)
                    {
                        address.FavoriteConnection = device.IsFavoriteConnection(favoriteService);
                    }
                }
            }
            // IsFavoriteInstrument is an extension method, so a null favoriteService is accepted
            // and treated as follow-the-connection.
            instrument.IsFavorite = favoriteService.IsFavoriteInstrument(instrument.Id, instrument.Addresses.Any(a => a.FavoriteConnection));
        }

        /// <summary>A connection is a favorite when its device is a favorite connection or its own favorite setting is Always.</summary>
        public static bool IsFavoriteConnection(this ModelDevice device, IInstrumentFavoriteService favoriteService)
        {
            var settingDevice = device as IFavoriteSettingDevice;
            // The device's own FavoriteConnection flag wins. The stored setting is consulted only
            // for devices that implement IFavoriteSettingDevice, and only AlwaysFavorite counts.
            return device.FavoriteConnection || (favoriteService != null && settingDevice != null
                && favoriteService.GetInstrumentFavoriteSettingValue(settingDevice.GetFavoriteSettingKey()) == FavoriteValue.AlwaysFavorite);
        }

        /// <summary>An instrument is a favorite by its own setting (Always, Never), else when any of its connections is one.</summary>
        public static bool IsFavoriteInstrument(this IInstrumentFavoriteService favoriteService, string instrumentKey, bool anyFavoriteConnection)
        {
            var setting = favoriteService == null ? FavoriteValue.UseConnection : favoriteService.GetInstrumentFavoriteSettingValue(instrumentKey);
            // AlwaysFavorite gives true and NeverFavorite gives false. UseConnection and
            // Unavailable follow anyFavoriteConnection, so an instrument with no setting and one
            // favorite address is a favorite.
            return setting == FavoriteValue.AlwaysFavorite || (setting != FavoriteValue.NeverFavorite && anyFavoriteConnection);
        }

        /// <summary>The instrument's key: its agent, its id and the hardware parent of its first address.</summary>
        public static InstrumentKey GetInstrumentKey(this RawInstrumentModel instrument)
        {
            // The parent comes from the first address. An instrument with no addresses gets a null
            // ParentHashKey.
            var first = instrument.Addresses.FirstOrDefault();
            return new InstrumentKey { AgentName = instrument.AgentName, Id = instrument.Id, ParentHashKey = first == null ? null : first.ParentHashKey };
        }

        /// <summary>Lets every data-package updater add its package.</summary>
        public static void UpdatePackages(this RawInstrumentModel instrument, IServiceProvider serviceProvider)
        {
            // A null service list counts as empty. Updaters run in the order the provider returns
            // them.
            foreach (var updater in serviceProvider.GetServices<IInstrumentDataPackageUpdater>() ?? Enumerable.Empty<IInstrumentDataPackageUpdater>())
            {
                updater.Update(instrument);
            }
        }

        /// <summary>Announces a changed instrument on the public API.</summary>
        public static IInstrumentDiscoveryEngine PublishUpdateToPublicApi(this IInstrumentDiscoveryEngine engine, RawInstrumentModel instrument)
        {
            var publisher = engine.ServiceProvider.GetService<IPublicInstrumentNotificationPublisher>();
            // Without a registered publisher, or with a null instrument, nothing is announced, and
            // the engine is still returned for chaining.
            if (publisher != null && instrument != null)
            {
                publisher.InstrumentNotification(instrument);
            }
            return engine;
        }

        /// <summary>Gives every change listener the committed element.</summary>
        public static void TryProcessChange(this IEnumerable<IModelElementChangeListener> listeners, ModelElement element)
        {
            // listeners must not be null; each listener is called in turn and any exception stops
            // the loop.
            foreach (var listener in listeners)
            {
                listener.TryProcess(element);
            }
        }
    }

    public interface IPublicInstrumentNotificationPublisher
    {
        void InstrumentNotification(RawInstrumentModel instrument);
    }

    /// <summary>A device whose favorite setting has a key of its own.</summary>
    public interface IFavoriteSettingDevice
    {
        string GetFavoriteSettingKey();
    }

    /// <summary>Favorite settings of instruments and addresses.</summary>
    public interface IInstrumentFavoriteService
    {
        FavoriteValue GetInstrumentFavoriteSettingValue(string key);
        void SetInstrumentFavoriteSetting(string key, FavoriteValue value);
        void SetInstrumentFavoriteSetting(string key, string value);
    }

    /// <summary>
    /// Keeps favorite settings in the non-config store ("On" is always, "Off" never, anything else follows the connection).
    /// A key never set is Unavailable.
    /// </summary>
    public class DefaultInstrumentFavoriteService : IInstrumentFavoriteService
    {
        private readonly IServiceProvider mServiceProvider;

        public DefaultInstrumentFavoriteService(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        public FavoriteValue GetInstrumentFavoriteSettingValue(string key)
        {
            var store = mServiceProvider.GetService<INonconfigDataStore>();
            // A missing store or an empty key reads as Unavailable rather than failing.
            if (store == null || string.IsNullOrEmpty(key))
            {
                return FavoriteValue.Unavailable;
            }
            var data = store.GetNonconfigData();
            // A key stored under any letter case returns its value, with UseConnection as the
            // fallback. A key never stored returns Unavailable, which tells "no setting" apart
            // from "follow the connection".
            return data.AllInstrumentFavoriteKeys().Contains(key, StringComparer.OrdinalIgnoreCase)
                ? data.GetInstrumentFavorite(key, FavoriteValue.UseConnection)
                : FavoriteValue.Unavailable;
        }

        public void SetInstrumentFavoriteSetting(string key, FavoriteValue value)
        {
            var store = mServiceProvider.GetService<INonconfigDataStore>();
            if (store == null || string.IsNullOrEmpty(key))
            {
                return;
            }
            // The whole non-config data is read, changed and saved back for each single setting.
            var data = store.GetNonconfigData();
            data.AddInstrumentFavorite(key, value);
            store.SaveNonconfigData(data);
        }

        public void SetInstrumentFavoriteSetting(string key, string value)
        {
            FavoriteValue parsed;
            // "On" and "Off" match ignoring case. Otherwise an enum name such as "neverfavorite"
            // is parsed ignoring case, and anything unparsable, such as "maybe" or null, becomes
            // UseConnection.
            if (string.Equals(value, KnownConstants.FavoriteValue_On, StringComparison.OrdinalIgnoreCase))
            {
                parsed = FavoriteValue.AlwaysFavorite;
            }
            else if (string.Equals(value, KnownConstants.FavoriteValue_Off, StringComparison.OrdinalIgnoreCase))
            {
                parsed = FavoriteValue.NeverFavorite;
            }
            else if (!Enum.TryParse(value, true, out parsed))
            {
                parsed = FavoriteValue.UseConnection;
            }
            SetInstrumentFavoriteSetting(key, parsed);
        }
    }

    /// <summary>A VISA alias with its VISA and SICL targets.</summary>
    public class ModelVisaAlias
    {
        public string Name { get; set; }

        public string VisaTarget { get; set; }

        public string SiclTarget { get; set; }
    }

    /// <summary>VISA/SICL aliases.</summary>
    public interface IAliasRepository
    {
        IEnumerable<ModelVisaAlias> GetVisaAliases();
        ModelVisaAlias GetVisaAliasByAliasName(string aliasName);
        List<ModelVisaAlias> GetAliasesByVisaName(string visaName);
        string GetAddressByAlias(string aliasName);
        void AddVisaAlias(ModelVisaAlias alias);
        void DeleteVisaAlias(string aliasName);
        void DeleteVisaAlias(ModelVisaAlias alias);
        bool UpdateVisaAlias(ModelDevice beforeUpdate, ModelDevice afterUpdate, string siclTarget);
        string GenerateUniqueAlias(string seed);
    }

    /// <summary>
    /// The aliases, loaded once from the primary configuration store; writing them back is the callers' job.
    /// </summary>
    public class DefaultVisaAliasRepository : IAliasRepository
    {
        private readonly IServiceProvider mServiceProvider;
        /// <summary>
        /// Null until the first access through Aliases.
        /// </summary>
        private List<ModelVisaAlias> mAliases;

        public DefaultVisaAliasRepository(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        private List<ModelVisaAlias> Aliases
        {
            get
            {
                // Loaded only once. Later changes in the configuration store are not seen, and the
                // public callers load it while holding the lock on this object.
                if (mAliases == null)
                {
                    var store = mServiceProvider.GetPrimaryDataStore();
                    var records = store == null ? Enumerable.Empty<AliasDataRecord>() : store.GetConfigData().AllAliases();
                    mAliases = records.Select(r => new ModelVisaAlias { Name = r.Name, VisaTarget = r.VisaId, SiclTarget = r.SiclId }).ToList();
                }
                return mAliases;
            }
        }

        public IEnumerable<ModelVisaAlias> GetVisaAliases()
        {
            lock (this)
            {
                // The list is copied, but the alias objects are shared, so UpdateVisaAlias changes
                // what earlier callers hold.
                return Aliases.ToList();
            }
        }

        public ModelVisaAlias GetVisaAliasByAliasName(string aliasName)
        {
            lock (this)
            {
                // Alias names match ignoring case. The first match is returned, or null when there
                // is none.
                return Aliases.FirstOrDefault(a => string.Equals(a.Name, aliasName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public List<ModelVisaAlias> GetAliasesByVisaName(string visaName)
        {
            lock (this)
            {
                return Aliases.Where(a => string.Equals(a.VisaTarget, visaName, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        public string GetAddressByAlias(string aliasName)
        {
            var alias = GetVisaAliasByAliasName(aliasName);
            return alias == null ? null : alias.VisaTarget;
        }

        public void AddVisaAlias(ModelVisaAlias alias)
        {
            lock (this)
            {
                // Replacing an alias with the same name, ignoring case, keeps names unique in
                // memory. Nothing is written to the store here.
                Aliases.RemoveAll(a => string.Equals(a.Name, alias.Name, StringComparison.OrdinalIgnoreCase));
                Aliases.Add(alias);
            }
        }

        public void DeleteVisaAlias(string aliasName)
        {
            lock (this)
            {
                Aliases.RemoveAll(a => string.Equals(a.Name, aliasName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public void DeleteVisaAlias(ModelVisaAlias alias)
        {
            if (alias != null)
            {
                DeleteVisaAlias(alias.Name);
            }
        }

        /// <summary>Points the aliases of the device's former address at its new address; true when any changed.</summary>
        public bool UpdateVisaAlias(ModelDevice beforeUpdate, ModelDevice afterUpdate, string siclTarget)
        {
            lock (this)
            {
                var changed = false;
                // Aliases are matched on their old VISA name ignoring case. beforeUpdate and
                // afterUpdate must not be null.
                foreach (var alias in Aliases.Where(a => string.Equals(a.VisaTarget, beforeUpdate.VisaName, StringComparison.OrdinalIgnoreCase)))
                {
                    alias.VisaTarget = afterUpdate.VisaName;
                    // A null siclTarget takes the new device's SICL address instead.
                    alias.SiclTarget = siclTarget ?? afterUpdate.SiclAddress;
                    changed = true;
                }
                return changed;
            }
        }

        /// <summary>The seed itself when free, else the seed with the lowest free number appended.</summary>
        public string GenerateUniqueAlias(string seed)
        {
            if (GetVisaAliasByAliasName(seed) == null)
            {
                return seed;
            }
            // Numbers are tried upward from 1: with "GPIB" and "GPIB1" taken, the result is
            // "GPIB2".
            for (var n = 1; ; n++)
            {
                var candidate = seed + n;
                if (GetVisaAliasByAliasName(candidate) == null)
                {
                    return candidate;
                }
            }
        }
    }

    public static class AliasDataStoreExtensions
    {
        public static void AddVisaAliasToDataStore(this IConfigureDataStore store, ModelVisaAlias alias)
        {
            store.AddConfigData(ToData(alias));
        }

        public static void UpdateVisaAliasInDataStore(this IConfigureDataStore store, ModelVisaAlias alias)
        {
            store.UpdateConfigData(ToData(alias));
        }

        /// <summary>Removes the alias's record from the store.</summary>
        public static void DeleteAlias(this IConfigureDataStore store, ModelVisaAlias alias)
        {
            if (alias != null)
            {
                store.DeleteConfigElement(alias.Name);
            }
        }

        private static ConfigureData ToData(ModelVisaAlias alias)
        {
            var data = new ConfigureData();
            // The record is added under the upper-cased alias name, with a null SICL target stored
            // as empty. alias.Name must not be null.
            data.AddAlias(alias.Name.ToUpperInvariant(), new AliasDataRecord(alias.Name, alias.VisaTarget) { SiclId = alias.SiclTarget ?? string.Empty });
            return data;
        }
    }

    /// <summary>
    /// The client representation of an element (the address model's fields, plus the action).
    /// </summary>
    public class DefaultModelMapper : IModelMapper
    {
        private readonly IAliasRepository mAliasRepository;
        private readonly IInstrumentFavoriteService mFavoriteService;

        public DefaultModelMapper(IAliasRepository aliasRepository, IInstrumentFavoriteService favoriteService)
        {
            mAliasRepository = aliasRepository;
            mFavoriteService = favoriteService;
        }

        public virtual IMetaDictionary Map(ModelElement model, MergeActions action)
        {
            var meta = new MetaDictionary();
            // Id and PersistentId both carry the persistent id, and the keys mirror the
            // RawAddressModel fields the clients read.
            meta["Id"] = model.PersistentId;
            meta["PersistentId"] = model.PersistentId;
            meta["ParentHashKey"] = model.ParentId;
            meta["AgentName"] = model.AgentName;
            meta["Action"] = action.BuildActionRepresentation();
            meta["Status"] = RawInstrumentRepository.StatusOf(model);
            meta["DisplayState"] = model.DisplayState.ToString();
            meta["VisaAddress"] = model.VisaName;
            meta["SiclAddress"] = model.SiclAddress;
            meta["Description"] = model.Description;
            meta["Hidden"] = model.Hidden;
            meta["FailedReason"] = model.FailedReason;
            meta["WarningReason"] = model.WarningReason;
            // The identity and favorite fields are added only for devices; interfaces and other
            // elements omit these keys.
            var device = model as ModelDevice;
            if (device != null)
            {
                meta["Manufacturer"] = device.Manufacturer;
                meta["Model"] = device.ModelNumber;
                meta["SerialNumber"] = device.SerialNumber;
                meta["Firmware"] = device.FirmwareRevision;
                // The connection flag is computed even without a favorite service, in which case
                // only the device's own flag counts.
                var favoriteConnection = device.IsFavoriteConnection(mFavoriteService);
                meta["FavoriteConnection"] = favoriteConnection;
                meta["InstrumentKey"] = device.InstrumentKey;
                // IsFavorite is omitted entirely when there is no favorite service, rather than
                // being set to false.
                if (mFavoriteService != null)
                {
                    meta["IsFavorite"] = mFavoriteService.IsFavoriteInstrument(device.InstrumentKey, favoriteConnection);
                }
            }
            if (mAliasRepository != null)
            {
                var aliases = new MetaList();
                // Lists the names of all aliases whose VISA target matches this element's VISA
                // name, ignoring case.
                mAliasRepository.GetAliasesByVisaName(model.VisaName).ForEach(a => aliases.Add(a.Name));
                meta["VisaAliases"] = aliases;
            }
            return meta;
        }

    }
}
