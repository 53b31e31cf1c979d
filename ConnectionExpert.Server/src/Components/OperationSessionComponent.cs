/*
 * Registers the in-memory operation session repository as a singleton and the session API provider
 * under the SessionApiProvider name. In Configure it resolves that named provider and lets it add
 * its request handler to the shared API repository. Configure depends on the registrations made in
 * ConfigureServices.
 */
namespace ConnectionExpert.Server.Components
{
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// ServerComponet for OperationSession.
    /// </summary>
    public sealed class OperationSessionComponent : ServerComponent
    {
        /// <summary>
        /// Api providr name for register.
        /// </summary>
        private const string SessionApiProvider = "SessionApiProvider";

        /// <inheritdoc/>
        public override void Configure(IExtensionBuilder builder)
        {
            IApiRepository apiRepository = builder.ServiceProvider.GetApiRepository();

            var apiProvider = builder.ServiceProvider.GetService<IApiProvider>(SessionApiProvider);

            apiProvider.Register(apiRepository);
        }

        /// <inheritdoc/>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IOperationSessionRepository, DefaultOperationSessionRepository>();

            services.TryAddEnumerable<IApiProvider, OperationSessionApiProvider>(SessionApiProvider);
        }
    }
}
