using System;

using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.DeviceIoConfig
{
    /// <summary>
    /// Component that is responsible for managing the DeviceIO config (DeviceIO.config) file. This file contains device and interface information that
    /// is used, for example, by the automatic VXI-11 discovery.
    /// </summary>
    public sealed class DeviceIoConfigComponent : ServerComponent
    {
        /// <summary>
        /// Register the implementing type for IDeviceIoConfig with the IOC container.
        /// </summary>
        /// <param name="services">The container</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IDeviceIoConfig,DefaultDeviceIoConfig>();

        }

        /// <summary>
        /// Configure some default configurations such as logging, tracing.
        /// </summary>
        /// <param name="builder">Object used to configure default configurations</param>
        public override void Configure(IExtensionBuilder builder)
        {
            // This method is currently empty, as there is not much that needs to be done. This method for now is of low priority.
        }
    }
}
