/*
 * Registers the USB agent as one of the server's IO agents, keyed by its agent id.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.ServerComponents.Usb
{
    /// <summary>Joins the USBTMC agent to the server.</summary>
    public sealed class UsbServerComponent : ServerComponent
    {
        /// <summary>
        /// Adds nothing to the extension builder.
        /// </summary>
        public override void Configure(IExtensionBuilder builder)
        {
        }

        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryAddEnumerable<IIoAgent, IoAgentModuleUsb>(IoAgentModuleUsb.GetAgentId());
        }
    }
}
