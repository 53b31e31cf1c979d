/*
 * Adds the IO settings API to the server. ConfigureServices registers three option types and an
 * IoSettingApiProvider as an IApiProvider under the key IoSettingApiName. Configure later resolves
 * that provider by the same key and registers its handlers with the API repository.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.IoSettingComponent
{
    public class IoSettingComponent: ServerComponent
    {
        private const string IoSettingApiName = "IoSettingApiName";

        public override void Configure(IExtensionBuilder builder)
        {
            var apiRepository = builder.ServiceProvider.GetApiRepository();
            // The lookup key must match the one used in ConfigureServices, so the registration
            // there has to have happened before this resolve.
            var ioSettingsApi = builder.ServiceProvider.GetService<IApiProvider>(IoSettingApiName);

            ioSettingsApi.Register(apiRepository);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<VisaOptions>();
            services.TryRegisterType<Keysight488Options>();
            services.TryRegisterType<KeysightAsrlOptions>();

            services.TryAddEnumerable<IApiProvider, IoSettingApiProvider>(IoSettingApiName);
        }
    }
}
