/*
 * Contract for chaining middleware, each wrapping the next request delegate, into one pipeline
 * that Build returns.
 */
using System;

namespace Connectivity.Communication
{
    public interface IApplicationBuilder
    {
        IServiceProvider ApplicationServices { get; set; }
        IApplicationBuilder Use(Func<RequestDelegate, RequestDelegate> middleware);
        RequestDelegate Build();
        IApplicationBuilder New();
    }
}
