/*
 * Application settings: key/value pairs (sections joined with ':') read from JSON files through
 * Microsoft.Extensions.Configuration, plus values set at run time and a bag of objects (Properties).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Configuration;
using MsConfiguration = Microsoft.Extensions.Configuration.IConfiguration;

namespace Connectivity.Common
{
    public interface IConfiguration
    {
        string this[string key] { get; set; }

        IDictionary<string, object> Properties { get; }

        IConfiguration GetSection(string key);
    }

    public class ConfigurationBuilder
    {
        private readonly Microsoft.Extensions.Configuration.ConfigurationBuilder mBuilder = new Microsoft.Extensions.Configuration.ConfigurationBuilder();
        private string mBasePath = AppDomain.CurrentDomain.BaseDirectory;

        public ConfigurationBuilder SetBasePath(string basePath)
        {
            mBasePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
            return this;
        }

        /// <summary>Adds a JSON file, relative to the base path; an optional file that is absent is skipped.</summary>
        public ConfigurationBuilder AddJsonFile(string path, bool optional = false)
        {
            var fullPath = Path.GetFullPath(Path.Combine(mBasePath, path));
            if (!optional || File.Exists(fullPath))
            {
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException("The configuration file was not found.", fullPath);
                }

                mBuilder.AddJsonFile(fullPath, optional, false);
            }

            return this;
        }

        public IConfiguration Build()
        {
            // The in-memory source comes last, so values set at run time are kept and read first.
            mBuilder.AddInMemoryCollection();
            return new Configuration(mBuilder.Build(), new Dictionary<string, object>());
        }
    }

    internal sealed class Configuration : IConfiguration
    {
        public Configuration(MsConfiguration inner, IDictionary<string, object> properties)
        {
            Inner = inner;
            Properties = properties;
        }

        internal MsConfiguration Inner { get; }

        public IDictionary<string, object> Properties { get; }

        public string this[string key]
        {
            get { return Inner[key]; }
            set { Inner[key] = value; }
        }

        public IConfiguration GetSection(string key)
        {
            return new Configuration(Inner.GetSection(key), Properties);
        }
    }

    public static class ConfigurationValueExtensions
    {
        public static T GetValue<T>(this IConfiguration configuration, string key)
        {
            return configuration.GetValue(key, default(T));
        }

        public static T GetValue<T>(this IConfiguration configuration, string key, T defaultValue)
        {
            return ConfigurationBinder.GetValue(Inner(configuration), key, defaultValue);
        }

        /// <summary>Sets the public properties of the instance from the values of the section.</summary>
        public static void Bind(this IConfiguration configuration, object instance)
        {
            ConfigurationBinder.Bind(Inner(configuration), instance);
        }

        private static MsConfiguration Inner(IConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            return ((Configuration)configuration).Inner;
        }
    }
}
