/*
 * Wires the VISA conflict feature into the server. ConfigureServices registers the data class, the
 * representation and the API provider under a fixed key. Configure then resolves that keyed
 * provider and registers its request handlers on the API repository.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public sealed class VisaConflictComponent : ServerComponent
    {
        /// <summary>
        /// The same key is used for registration and for lookup, so both uses must stay in step.
        /// </summary>
        private const string ConflictManagerApiProvider = "ConflictManagerApiProvider";

        public override void Configure(IExtensionBuilder builder)
        {
            var apiRepository = builder.ServiceProvider.GetApiRepository();
            var conflictMgrApiProvider = builder.ServiceProvider.GetService<IApiProvider>(ConflictManagerApiProvider);
            conflictMgrApiProvider.Register(apiRepository);
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IVisaConflictMgrData, VisaConflictMgrData>();
            services.TryRegisterType<VisaConflictManagerRepresentation>();

            services.TryAddEnumerable<IApiProvider, ConflictManagerAPIs>(ConflictManagerApiProvider);
        }
    }
}
