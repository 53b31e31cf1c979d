/*
 * Exception handling: a policy passes an exception to the handlers added to it, in order.
 */
using System;
using System.Collections.Generic;

namespace Connectivity.Common
{
    /// <summary>
    /// The same context object goes to every handler in one Handle call, so a change one handler
    /// makes to Exception is seen by the handlers after it.
    /// </summary>
    public class ExceptionHandlingContext
    {
        public Exception Exception { get; set; }
    }

    public interface IExceptionHandler
    {
        void Handle(ExceptionHandlingContext context);
    }

    /// <summary>A handler that can also log the exception with the caller's logger and message.</summary>
    public interface IExceptionLoggingHandler
    {
        /// <summary>
        /// This interface does not derive from IExceptionHandler, so a policy can only hold such a
        /// handler if it also implements IExceptionHandler.
        /// </summary>
        void Handle(Exception exception, ILogger logger, string message);
    }

    public interface IExceptionHandlingPolicy
    {
        IExceptionHandlingPolicy AddHandler(IExceptionHandler handler);

        void Handle(ExceptionHandlingContext context);

        void Handle(Exception exception, ILogger logger, string message);
    }

    /// <summary>Hooks the handling of exceptions nobody caught.</summary>
    public interface IDomainExceptionHook
    {
        void Hook();
    }

    public class ExceptionHandlingPolicy : IExceptionHandlingPolicy
    {
        /// <summary>
        /// Every access locks this list; handlers run in the order they were added.
        /// </summary>
        private readonly List<IExceptionHandler> mHandlers = new List<IExceptionHandler>();

        /// <summary>
        /// A null handler is ignored, and the policy is returned so AddHandler calls can be
        /// chained.
        /// </summary>
        public IExceptionHandlingPolicy AddHandler(IExceptionHandler handler)
        {
            if (handler != null)
            {
                lock (mHandlers)
                {
                    mHandlers.Add(handler);
                }
            }

            return this;
        }

        public void Handle(ExceptionHandlingContext context)
        {
            foreach (var handler in Handlers())
            {
                handler.Handle(context);
            }
        }

        public void Handle(Exception exception, ILogger logger, string message)
        {
            // One context is built per call and shared by all handlers that don't take the logger
            // form.
            var context = new ExceptionHandlingContext { Exception = exception };
            foreach (var handler in Handlers())
            {
                // A handler that implements both interfaces gets the caller's logger and message
                // instead of the context.
                if (handler is IExceptionLoggingHandler loggingHandler)
                {
                    loggingHandler.Handle(exception, logger, message);
                }
                else
                {
                    handler.Handle(context);
                }
            }
        }

        private IExceptionHandler[] Handlers()
        {
            lock (mHandlers)
            {
                // The list is copied under the lock, so a handler added during a Handle call, by a
                // handler or another thread, takes part only from the next call.
                return mHandlers.ToArray();
            }
        }
    }
}
