/*
 * A client plug-in: registers its services, then configures itself once every component has
 * registered (the client's counterpart of the server's ServerComponent).
 */
using Connectivity.Common;

namespace ConnectionExpert.Client.Framework
{
    public abstract class ClientComponent : IExtension
    {
        public virtual void ConfigureServices(IServiceCollection services)
        {
        }

        public virtual void Configure(IExtensionBuilder builder)
        {
        }
    }
}
