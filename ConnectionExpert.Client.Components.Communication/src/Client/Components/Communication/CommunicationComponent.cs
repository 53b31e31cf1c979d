/*
 * Registers the communication client used by this client component: KingfisherCommunicationClient
 * becomes the single shared ICommunicationClient unless one is already registered.
 */
using Connectivity.Common;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Client.Components.Communication
{
    /// <summary>
    /// 通讯组件
    /// </summary>
    public class CommunicationComponent : ClientComponent
    {
        public override void ConfigureServices(IServiceCollection services)
        {
            // TryAddSingleton adds nothing if an ICommunicationClient is already registered, so an
            // earlier registration keeps priority.
            services.TryAddSingleton<ICommunicationClient, KingfisherCommunicationClient>();
        }
    }
}
