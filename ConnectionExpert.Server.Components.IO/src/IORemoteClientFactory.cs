/*
 * Hands out IO clients (IIORemoteClientFactory), and the component that registers the factory. The io-agents resolve it
 * as IIORemoteClientFactory; ConnectionExpert.Server.Components.VisaConflict creates it as new IORemoteClientFactory(IServiceProvider).
 */
using System;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IO
{
    /// <summary>
    /// Creates an initialized IO client per request (using the vendor VISA or the primary VISA): an IORemoteClient, or
    /// under Mono an IOLocalClient; a client given back is disposed, which stops a helper process.
    /// </summary>
    public class IORemoteClientFactory : IIORemoteClientFactory
    {
        private readonly IServiceProvider mServices;

        public IORemoteClientFactory(IServiceProvider services)
        {
            mServices = services ?? throw new ArgumentNullException(nameof(services));
        }

        public IIORemoteClient GetRemoteKeysightVisaClient()
        {
            return Create(true);
        }

        public IIORemoteClient GetRemoteVisaClient()
        {
            return Create(false);
        }

        public void UngetRemoteClient(IIORemoteClient client)
        {
            if (client != null)
            {
                client.Dispose();
            }
        }

        private IIORemoteClient Create(bool useKeysightVisa)
        {
            // Mono's Process.WaitForInputIdle is always false, so IORemoteClient would stop its helper: IO runs in-process there.
            IIORemoteClient client = Type.GetType("Mono.Runtime") != null
                ? new IOLocalClient()
                : new IORemoteClient(mServices.GetService<ILoggerFactory>());
            client.UseKeysightVisa = useKeysightVisa;
            client.Initialize();
            return client;
        }
    }

    /// <summary>
    /// Registers the IO client factory.
    /// </summary>
    public class IoClientComponent : ServerComponent
    {
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IIORemoteClientFactory, IORemoteClientFactory>();
        }
    }
}
