/*
 * Registers with the client shell the services this assembly holds: the resource provider over the
 * components' resources, the clipboard copy service and the about view model.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.IoControlAbout;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components
{
    public sealed class AboutComponent : ClientComponent
    {
        public override void ConfigureServices(IServiceCollection services)
        {
            base.ConfigureServices(services);
            services.TryAddSingleton<IResourceProvider, DefaultResourceProvider>();
            services.TryAddSingleton<ICopyService, CopyService>();
            services.TryAddTransient<AboutViewModel>();
        }
    }
}
