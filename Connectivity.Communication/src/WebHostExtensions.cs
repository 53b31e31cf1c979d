/*
 * Fluent builder helpers: one configures the registered application builder, the other stores the
 * addresses to serve under the URLS setting key.
 */
using Connectivity.Common;
using System;
using System.Collections.Generic;

namespace Connectivity.Communication
{
    public static class WebHostExtensions
    {
        public static IWebHostBuilder Configure(this IWebHostBuilder app, Action<IApplicationBuilder> configure)
        {
            var applicationBuilder = app.ApplicationServices.GetService<IApplicationBuilder>();
            // Does nothing, without error, if no application builder is registered or the callback
            // is null.
            if (applicationBuilder != null && configure != null)
            {
                configure(applicationBuilder);
            }
            return app;
        }

        public static IWebHostBuilder UseUrls(this IWebHostBuilder app, IEnumerable<string> urls)
        {
            app.UseSetting(WebHostConsts.Urls, urls);

            return app;
        }
    }
}
