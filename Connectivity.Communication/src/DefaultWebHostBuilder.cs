/*
 * The default host builder: collects services, builds the service provider after each
 * ConfigureServices call (so Configure can resolve the application builder at once), keeps the
 * settings by key and builds a DefaultWebHost that serves the URLS setting.
 */
using System;
using System.Collections.Generic;
using Connectivity.Common;

namespace Connectivity.Communication
{
    public class DefaultWebHostBuilder : IWebHostBuilder
    {
        private readonly IServiceCollection mServices = new ServiceCollection();

        private readonly Dictionary<string, object> mSettings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private readonly ApplicationBuilder mApplicationBuilder = new ApplicationBuilder();

        public DefaultWebHostBuilder()
        {
            this.mServices.AddSingleton(typeof(IApplicationBuilder), this.mApplicationBuilder);
            this.BuildServices();
        }

        public IServiceProvider ApplicationServices { get; private set; }

        public IWebHost Build()
        {
            return new DefaultWebHost(this.ApplicationServices, this.mApplicationBuilder.Build(), this.GetSetting<IEnumerable<string>>(WebHostConsts.Urls));
        }

        public IWebHostBuilder ConfigureServices(Action<IServiceCollection> configureServices)
        {
            configureServices?.Invoke(this.mServices);
            this.BuildServices();
            return this;
        }

        public IWebHostBuilder UseSetting(string key, object value)
        {
            this.mSettings[key] = value;
            return this;
        }

        public T GetSetting<T>(string key)
        {
            return this.mSettings.TryGetValue(key, out var value) && value is T typed ? typed : default(T);
        }

        private void BuildServices()
        {
            this.ApplicationServices = this.mServices.BuildServiceProvider();
            this.mApplicationBuilder.ApplicationServices = this.ApplicationServices;
        }
    }
}
