using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Represents a Connected Services component.
    /// </summary>
    public sealed class ApiHandlingComponent : ServerComponent
    {
        private const string ApiHandlerName = "DefaultApiRequestHandler";
        private readonly ILogger mLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiHandlingComponent"/> class.
        /// </summary>
        /// <param name="factory">The <see cref="ILoggerFactory"/> to use for logging.</param>
        public ApiHandlingComponent(ILoggerFactory factory)
        {
            this.mLogger = factory.CreateLogger("ApiHandlingComponent");
        }

        /// <summary>
        /// Configures the component and the application.
        /// </summary>
        /// <param name="builder">The <see cref="IExtensionBuilder"/> instance to use when configuring the application.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            ICommunicationCoordinator comm = builder.ServiceProvider.GetService<ICommunicationCoordinator>();
            IApiHandler apiHandler = builder.ServiceProvider.GetService<IApiHandler>();

            apiHandler.ConfigureWithDefault();

            if (comm != null)
            {
                comm.Run((server) => { server.RegisterRequestHandler(ApiHandlerName, apiHandler.Invoke); });
            }
            else
            {
                mLogger.LogWarning("Communication server is not found.");
            }
        }

        /// <summary>
        /// Configures component services.
        /// </summary>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.UseDefaultApiHandling();
        }
    }
}
