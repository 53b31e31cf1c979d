/*
 * Pipeline helpers: UseWebSockets lets later middleware accept WebSocket upgrades, Map runs a
 * branch for requests under a path, and MapWebSocketManager serves one WebSocketHandler at a path
 * and records it in the handler store, where WebSocketServer.Publish finds it.
 */
using System;
using System.Threading.Tasks;
using Connectivity.Common;

namespace Connectivity.Communication
{
    public static class ApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseWebSockets(this IApplicationBuilder app)
        {
            // This step runs before every middleware added after UseWebSockets, so only those
            // later steps find context.WebSockets set.
            return app.Use(next => context =>
            {
                context.WebSockets = new HandshakeWebSocketManager(context);
                return next(context);
            });
        }

        public static IApplicationBuilder Map(this IApplicationBuilder app, PathString pathMatch, Action<IApplicationBuilder> configuration)
        {
            // New copies ApplicationServices, so the branch resolves services from the same
            // provider as the outer pipeline.
            var branchBuilder = app.New();
            configuration(branchBuilder);
            // The branch is built once, when Map is called. Anything added to branchBuilder
            // afterwards never runs.
            var options = new MapOptions { PathMatch = pathMatch, Branch = branchBuilder.Build() };
            return app.Use(next => async context =>
            {
                // With pathMatch "/calc", the path "/calc/add" matches and leaves "/add", while
                // "/calculator" does not match.
                if (context.Path.StartsWithSegments(options.PathMatch, out var remaining))
                {
                    var path = context.Path;
                    // The branch sees only the rest of the path. The finally block puts the full
                    // path back even if the branch throws.
                    context.Path = remaining;
                    try
                    {
                        await options.Branch(context);
                    }
                    finally
                    {
                        context.Path = path;
                    }
                    // A matched request never reaches next, even when the branch handled nothing.
                    return;
                }
                await next(context);
            });
        }

        public static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString path, WebSocketHandler handler)
        {
            // Because of ?., a missing handler store only skips the recording. The handler is
            // still served at the path.
            app.ApplicationServices.GetService<IWebSocketHandlerStore>()?.Add(path.Value, handler);
            return app.Map(path, branch => branch.Use(next => new WebSocketManagerMiddleware(next, handler).Invoke));
        }
    }
}
