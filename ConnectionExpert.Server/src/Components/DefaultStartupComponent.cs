/*
 * Registers the essential services and three startup actions with the service collection. The
 * actions declare Priority values of 1, 100 and 500 on their own classes. Configure adds nothing
 * to the extension builder.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components
{
    public sealed class DefaultStartupComponent : ServerComponent
    {
        public override void ConfigureServices(IServiceCollection services)
        {
            services.UseEssentialServices();

            //add default startup actions.
            services.TryAddEnumerable<IStartupAction, ProcessArgumentStartupAction>();

            services.TryAddEnumerable<IStartupAction, IoServiceStartupAction>();

            services.TryAddEnumerable<IStartupAction, RunDiscoveryStartupAction>();
        }

        public override void Configure(IExtensionBuilder builder)
        {
        }
    }
}
