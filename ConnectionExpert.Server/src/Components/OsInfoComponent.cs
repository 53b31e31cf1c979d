/*
 * Registers the OS information API provider under a fixed name. At configure time it resolves the
 * provider by that same name and has it register its request handler with the shared API
 * repository. The one name constant keeps the registration and the lookup in step.
 */
namespace ConnectionExpert.Server.Components
{
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// Os information component.
    /// </summary>
    public sealed class OsInfoComponent : ServerComponent
    {
        /// <summary>
        /// Api provider name.
        /// </summary>
        private const string ApiProviderName = "OsInfoApiProviderName";

        /// <inheritdoc/>
        public override void Configure(IExtensionBuilder builder)
        {
            IApiRepository apiRepository = builder.ServiceProvider.GetApiRepository();

            var apiProvider = builder.ServiceProvider.GetService<IApiProvider>(ApiProviderName);
            
            apiProvider.Register(apiRepository);
        }

        /// <inheritdoc/>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IApiProvider, OsInfoApiProvider>(ApiProviderName);
        }
    }
}
