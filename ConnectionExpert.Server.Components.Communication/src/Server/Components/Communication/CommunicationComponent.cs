/*
 * Plugs the communication server into the host. Configure writes the discovery service name,
 * manufacturer and description into configuration, and ConfigureServices registers the server as
 * an ICommunicationServer implementation.
 */
using System.Net.Mime;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.Communication
{
    /// <summary>
    /// An extension module that enables communication between ConnectionExpert server and client.
    /// </summary>
    public sealed class CommunicationComponent : ServerComponent
    {
        /// <summary>
        /// Configure the ICommunicationServer.
        /// </summary>
        public override void Configure(IExtensionBuilder builder)
        {
            var configuration = builder.ServiceProvider.GetService<IConfiguration>();

            // These assignments overwrite any existing values, and they are the values Start reads
            // when it registers the service. They match the defaults in ConfigurationExtensions.
            configuration[ConfigurationNames.DiscoveryServiceName] = "Connectivity.InstrumentDiscoveryService";
            configuration[ConfigurationNames.DiscoveryServiceManufacturer] = "Fabrikam";
            configuration[ConfigurationNames.DiscoveryServiceDescription] = "The Fabrikam instrument discovery service";
        }

        /// <inheritdoc />
        public override void ConfigureServices(IServiceCollection services)
        {
            // Adds the server to the enumerable set of ICommunicationServer registrations rather
            // than replacing other implementations.
            services.TryAddEnumerable<ICommunicationServer, KingfisherCommunicationServer>();
        }
    }
}
