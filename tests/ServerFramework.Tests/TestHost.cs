using System;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ServerFramework.Tests
{
    /// <summary>A live container as the server's bootstrapper builds it (services, provider, configuration, logging).</summary>
    internal sealed class TestHost
    {
        public TestHost()
        {
            Services = new ServiceCollection();
            Provider = Services.BuildServiceProvider();
            Configuration = new ConfigurationBuilder().Build();
            Services.TryRegisterInstance<IConfiguration>(Configuration);
            Services.AddLogging();
            ServiceLocator.SetLocatorProvider(() => new DefaultServiceLocator(Provider));
        }

        public IServiceCollection Services { get; }

        public IServiceProvider Provider { get; }

        public IConfiguration Configuration { get; }

        /// <summary>Runs a component's two phases as the bootstrapper does.</summary>
        public void Load(ServerComponent component)
        {
            component.ConfigureServices(Services);
            component.Configure(new AppBuilder(Services, Provider));
        }
    }
}
