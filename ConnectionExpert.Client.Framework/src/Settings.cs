/*
 * The client's settings read by its components (IConfiguration), and small task helpers.
 */
using System;
using System.Threading.Tasks;
using ConnectionExpert.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Client.Framework
{
    /// <summary>Settings of the chassis screens (configuration section ChassisSettings).</summary>
    public class ChassisSettings
    {
        public bool ShowTriggerNote { get; set; } = true;
    }

    public static class ClientConfigurationExtensions
    {
        private const string ChassisSettingsKey = "ChassisSettings";
        private const string ReloadViewWhenActiveKey = "ReloadViewWhenActive";

        /// <summary>Whether a screen reloads from the server each time it is shown again (default: no).</summary>
        public static bool ReloadViewWhenActive(this IConfiguration configuration)
        {
            return configuration.GetValue(ReloadViewWhenActiveKey, false);
        }

        public static ChassisSettings GetChassisSettings(this IConfiguration configuration)
        {
            var settings = new ChassisSettings();
            configuration.GetSection(ChassisSettingsKey).Bind(settings);
            return settings;
        }

        public static void UpdateShowTriggerNote(this IConfiguration configuration, bool show)
        {
            configuration.GetSection(ChassisSettingsKey)[nameof(ChassisSettings.ShowTriggerNote)] = show.ToString();
        }
    }

    public static class TaskContinuationExtensions
    {
        /// <summary>Runs the next step after the task has finished.</summary>
        public static async Task Then(this Task task, Func<Task> next)
        {
            await task;
            await next();
        }
    }

    public static class MetadataConvertExtensions
    {
        /// <summary>Converts the metadata to the given type (through its JSON form); throws when it cannot.</summary>
        public static T ConvertTo<T>(this IMetaDictionary metadata)
        {
            return ConnectionExpert.Framework.Internal.ObjectExtensions.ConvertTo<T>(metadata);
        }
    }
}
