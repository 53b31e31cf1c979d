/*
 * Registers the repository and handler as singletons, so one ApiHandler and its cached pipeline
 * serve every request.
 */
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
    public static class ApiServiceCollectionExtensions
    {
        public static IServiceCollection UseDefaultApiHandling(this IServiceCollection services)
        {
            services.AddSingleton<IApiRepository, ApiRepository>();
            services.AddSingleton<IApiHandler, ApiHandler>();
            return services;
        }
    }
}
