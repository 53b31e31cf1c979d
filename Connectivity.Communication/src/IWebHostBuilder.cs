/*
 * Contract for building a host: register services, store settings by key and read them back as a
 * given type, then build the host.
 */
using System;
using Connectivity.Common;

namespace Connectivity.Communication
{
    public interface IWebHostBuilder
    {
        IServiceProvider ApplicationServices { get; }
        IWebHost Build();
        IWebHostBuilder ConfigureServices(Action<IServiceCollection> configureServices);
        IWebHostBuilder UseSetting(string key, object value);
        T GetSetting<T>(string key);
    }
}
