/*
 * The IO options the IoSetting API reads and updates: the VISA options,
 * the Keysight 488 option and the serial (ASRL) options. Each is kept in the VISA settings of the non-configuration
 * data store (INonconfigDataStore, ConnectionExpert.Server.Components.DataStore), read afresh on every call and saved on every update.
 */
using System;
using System.Globalization;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IoSettingComponent
{
    public abstract class IoOptionsBase
    {
        /// <summary>
        /// Only the provider is kept, and the data store is looked up through it each time.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        protected IoOptionsBase(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        /// <summary>
        /// Each access resolves the store again, so every Read and Save looks it up afresh rather
        /// than reusing a cached instance.
        /// </summary>
        protected INonconfigDataStore Store
        {
            get { return mServiceProvider.GetService<INonconfigDataStore>(); }
        }

        protected NonconfigData Read()
        {
            // When the store has no data yet, an empty NonconfigData stands in, so readers get
            // their defaults instead of a null.
            return Store.GetNonconfigData() ?? new NonconfigData();
        }

        /// <summary>
        /// Save reads the current data, applies the change, and writes the whole object back, so
        /// settings the change does not touch are saved as they were read.
        /// </summary>
        protected void Save(Action<NonconfigData> change)
        {
            var data = Read();
            change(data);
            Store.SaveNonconfigData(data);
        }
    }

    public class VisaOptions : IoOptionsBase
    {
        public const string UseLegacyPxiFormatName = "UseLegacyPxiFormat";

        public VisaOptions(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        /// <summary>Every VISA setting, by name (the legacy answer).</summary>
        public IMetaDictionary GetVisaOptions()
        {
            var data = Read();
            // The PXI format entry is added first and read with a default of 0, so it is present
            // even when it was never stored.
            var result = new MetaDictionary { { UseLegacyPxiFormatName, data.GetVisaInfo(UseLegacyPxiFormatName, 0) } };
            foreach (var key in data.AllVisaInfoKeys())
            {
                // Skipping keys already present keeps the first entry from being replaced by its
                // stored string form.
                if (!result.ContainsKey(key))
                {
                    // Every other stored key is returned as a string, with an empty string when it
                    // has no value.
                    result[key] = data.GetVisaInfo(key, string.Empty);
                }
            }

            return result;
        }

        public VisaOptionModel GetVisaOptionModel()
        {
            return new VisaOptionModel { UseLegacyPxiFormat = Read().GetVisaInfo(UseLegacyPxiFormatName, 0) };
        }

        public void UpdateVisaOption(VisaOptionModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // The invariant culture keeps the stored text the same whatever the server's regional
            // settings are.
            Save(data => data.AddVisaInfo(UseLegacyPxiFormatName, model.UseLegacyPxiFormat.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public class Keysight488Options : IoOptionsBase
    {
        public const string Keysight488EnabledName = "Keysight488Enabled";

        public Keysight488Options(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        /// <summary>The option as last read by IsKeysight488Enabled.</summary>
        public bool Keysight488Enabled { get; private set; }

        /// <summary>Why the option could not be read or saved; null when it could.</summary>
        public string WarningMessage { get; private set; }

        /// <summary>
        /// A failed read is not thrown: the warning is set and the value from the last successful
        /// read is returned, which is false before any read has succeeded.
        /// </summary>
        public bool IsKeysight488Enabled()
        {
            try
            {
                Keysight488Enabled = Read().GetVisaInfo(Keysight488EnabledName, false);
                WarningMessage = null;
            }
            catch (Exception ex)
            {
                WarningMessage = string.Format("Unable to read the Keysight 488 option: {0}", ex.Message);
            }

            return Keysight488Enabled;
        }

        public IMetaDictionary GetKeysight488ArgMap()
        {
            // Going through IsKeysight488Enabled also refreshes Keysight488Enabled and
            // WarningMessage as a side effect.
            return new MetaDictionary { { Keysight488EnabledName, IsKeysight488Enabled() } };
        }

        /// <summary>Saves the option; returns null when saved, else the reason it was not.</summary>
        public string UpdateKeysight488Properties(bool enabled)
        {
            try
            {
                Save(data => data.AddVisaInfo(Keysight488EnabledName, enabled.ToString()));
                // The cached value changes only after the save has returned, so a failed save
                // leaves it at the last known value.
                Keysight488Enabled = enabled;
                WarningMessage = null;
            }
            catch (Exception ex)
            {
                WarningMessage = string.Format("Unable to save the Keysight 488 option: {0}", ex.Message);
            }

            return WarningMessage;
        }
    }

    public class KeysightAsrlOptions : IoOptionsBase
    {
        public const string BackgroundProcessEnabledName = "AsrlBackgroundProcessEnabled";
        public const string StickyName = "AsrlSticky";

        public KeysightAsrlOptions(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        public bool IsBackgroundProcessEnabled
        {
            // When nothing is stored, the background process counts as enabled, while IsSticky
            // defaults to false.
            get { return Read().GetVisaInfo(BackgroundProcessEnabledName, true); }
        }

        public bool IsSticky
        {
            get { return Read().GetVisaInfo(StickyName, false); }
        }

        /// <summary>Why the last update failed; null when it did not.</summary>
        public string WarningMessage { get; private set; }

        public void UpdateProperties(OptionAsrlModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            try
            {
                // Both values are written in one Save, so they go to the store in a single write.
                Save(data =>
                {
                    data.AddVisaInfo(BackgroundProcessEnabledName, model.IsBackgroundProcessEnabled.ToString());
                    data.AddVisaInfo(StickyName, model.IsSticky.ToString());
                });
                WarningMessage = null;
            }
            catch (Exception ex)
            {
                WarningMessage = string.Format("Unable to save the serial options: {0}", ex.Message);
                // Unlike the Keysight 488 update, a failure here sets the warning and is then
                // rethrown, so callers must handle the exception as well.
                throw;
            }
        }
    }
}
