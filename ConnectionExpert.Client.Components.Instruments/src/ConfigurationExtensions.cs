/*
 * Extension methods on IConfiguration that keep one instrument-list settings object cached in the
 * configuration's Properties bag and write it back into the configuration section.
 * GetInstrumentListSettings builds the object once by binding the section, then stores it, so
 * later reads and the show-notes and show-filter setters all work on that same instance.
 * GetInterfaceSectionSetting and UpdateInterfaceSectionSettings add missing per-interface entries
 * to it, and the latter then flattens the whole object into indexed section keys. The two show
 * setters read the cached object directly, so GetInstrumentListSettings must already have run on
 * that configuration.
 */
using System;
using System.Linq;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.DataContracts;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// The same key names both the Properties cache entry and the configuration section that is
        /// bound and written.
        /// </summary>
        private const string InstrumentListSettingKey = "InstrumentListSetting";

        internal static InterfaceSectionSetting GetInterfaceSectionSetting(this IConfiguration configuration, string name)
        {
            var section = configuration.GetInstrumentListSettings();
            // Lookup order is the stored entry, then a default entry with the same name, then a
            // new blank entry. A fallback result is appended to the cached list, so the next call
            // for that name finds it directly.
            var result = section.InterfaceSettings.FirstOrDefault(x => x.Name == name);
            if (result == null)
            {
                result = IntrumentListSettings.DefaultInterfaceSettings().FirstOrDefault(x => x.Name == name);
                if (result == null)
                {
                    result = new InterfaceSectionSetting() { Name = name };
                }
                section.InterfaceSettings.Add(result);
            }
            return result;
        }

        internal static void UpdateInterfaceSectionSettings(this IConfiguration configuration, System.Collections.Generic.IEnumerable<InterfaceViewModel> interfaceSections)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            if (interfaceSections == null)
                throw new ArgumentNullException("interfaceSections");

            var section = configuration.GetInstrumentListSettings();

            // Each view model's expanded state is copied onto the entry whose Name equals its
            // AgentName, and an entry is created when none exists.
            foreach (var item in interfaceSections)
            {
                var setting = section.InterfaceSettings.FirstOrDefault(x => x.Name == item.AgentName);
                if (setting == null)
                {
                    setting = new InterfaceSectionSetting() { Name = item.AgentName };
                    section.InterfaceSettings.Add(setting);
                }
                setting.IsExpended = item.IsExpended;
            }

            var cfsec = configuration.GetSection(InstrumentListSettingKey);
            cfsec["ShowFilter"] = section.ShowFilter.ToString();
            cfsec["ShowNotes"] = section.ShowNotes.ToString();

            // Entries are written by their position in the list. With two entries, the keys run
            // from InterfaceSettings:0:Name to InterfaceSettings:1:Position.
            int i = 0;
            foreach (var item in section.InterfaceSettings)
            {
                cfsec[string.Format("InterfaceSettings:{0}:Name", i)] = item.Name;
                cfsec[string.Format("InterfaceSettings:{0}:IsExpended", i)] = item.IsExpended.ToString();
                cfsec[string.Format("InterfaceSettings:{0}:Position", i)] = item.Position.ToString();
                i++;
            }
        }

        internal static IntrumentListSettings GetInstrumentListSettings(this IConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            IntrumentListSettings result = null;
            // The cached object is reused. If it is absent, or not of the settings type, a new one
            // is built below.
            if (configuration.Properties.ContainsKey(InstrumentListSettingKey))
            {
                result = configuration.Properties[InstrumentListSettingKey] as IntrumentListSettings;
            }

            if (result == null)
            {
                result = new IntrumentListSettings();
                // The object is stored before defaults are applied. Because the same reference is
                // stored, replacing its interface list below also changes the cached copy.
                configuration.GetSection(InstrumentListSettingKey).Bind(result);
                configuration.Properties[InstrumentListSettingKey] = result;
                if (!result.InterfaceSettings.Any())
                {
                    result.InterfaceSettings = IntrumentListSettings.DefaultInterfaceSettings();
                }
            }

            return result;
        }

        internal static void UpdateShowInstrumentListNote(this IConfiguration configuration, bool showNotes)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            var setting = configuration.Properties[InstrumentListSettingKey] as IntrumentListSettings;
            setting.ShowNotes = showNotes;
        }

        internal static void UpdateShowInstrumentListFilter(this IConfiguration configuration, bool show)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            var setting = configuration.Properties[InstrumentListSettingKey] as IntrumentListSettings;
            setting.ShowFilter = show;
        }

        /// <summary>
        /// The result is always 5, whatever the configuration contains.
        /// </summary>
        public static int GetConnectionRetryTimes(this IConfiguration configuration)
        {
            return 5;
        }
    }
}
