/*
 * Chains middleware in the order added; the last step of the built pipeline handles nothing, so
 * the host answers a request nobody took with 404.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Connectivity.Communication
{
    public class ApplicationBuilder : IApplicationBuilder
    {
        private readonly List<Func<RequestDelegate, RequestDelegate>> mComponents = new List<Func<RequestDelegate, RequestDelegate>>();

        public IServiceProvider ApplicationServices { get; set; }

        public IApplicationBuilder Use(Func<RequestDelegate, RequestDelegate> middleware)
        {
            this.mComponents.Add(middleware);
            return this;
        }

        public RequestDelegate Build()
        {
            RequestDelegate app = context => Task.CompletedTask;
            for (var i = this.mComponents.Count - 1; i >= 0; i--)
            {
                app = this.mComponents[i](app);
            }
            return app;
        }

        public IApplicationBuilder New()
        {
            return new ApplicationBuilder { ApplicationServices = this.ApplicationServices };
        }
    }
}
