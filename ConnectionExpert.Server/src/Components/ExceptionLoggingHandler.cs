/*
 * Logs exceptions as errors through a logger created once from the factory in the constructor. One
 * overload takes a handling context and logs its exception's detail. The other logs an optional
 * message and then the detail, using the caller's logger or falling back to its own. A missing
 * exception is ignored.
 */
using Connectivity.Common;
using ConnectionExpert.Framework;
using System;

namespace ConnectionExpert.Server.Components
{
    public sealed class ExceptionLoggingHandler : IExceptionLoggingHandler, IExceptionHandler
    {
        readonly ILogger mLogger;

        public ExceptionLoggingHandler(ILoggerFactory factory)
        {
            // A null factory fails at construction, so both handlers can assume the logger is set.
            if (factory == null)
                throw new ArgumentNullException(nameof(factory));

            mLogger = factory.CreateLogger<ExceptionLoggingHandler>();
        }

        /// <summary>
        /// Handles given exception context.
        /// </summary>
        public void Handle(ExceptionHandlingContext context)
        {
            // A null context and a context without an exception both end in a silent return.
            var eh = context?.Exception;

            if(eh == null)
                return;

            // log as error:
            mLogger.LogError(
                eh.GetExceptionDetail());
        }

        /// <summary>
        /// Handles exception with given logger and message.
        /// </summary>
        public void Handle(Exception e, ILogger logger, string message)
        {
            if (e == null)
                return;

            // A null logger falls back to the logger this handler created.
            var log = logger ?? mLogger;

            //log message:
            if (!string.IsNullOrEmpty(message))
                log.LogError(message);

            // log as error:
            log.LogError(e.GetExceptionDetail());
        }
    }
}
