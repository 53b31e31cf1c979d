using System;
using Connectivity.Common;
using System.Runtime.ExceptionServices;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides an exception hook for the library unhandled exceptions.
    /// </summary>
    public sealed class DomainExceptionHook : IDomainExceptionHook
    {
        readonly IServiceProvider mServiceProvider;
        readonly ILogger mLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="DomainExceptionHook"/> class.
        /// </summary>
        /// <param name="serviceProvider">Provides services to the hook.</param>
        public DomainExceptionHook(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            this.mServiceProvider = serviceProvider;
            ILoggerFactory loggerFactory = serviceProvider.GetService<ILoggerFactory>();
            this.mLogger = loggerFactory.CreateLogger("Domain Exception Handler");
        }

        /// <summary>
        /// Hooks exception processing.
        /// </summary>
        public void Hook()
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        [HandleProcessCorruptedStateExceptions]
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            /**
            * This is the unhandled exception handler for any exceptions that we may have missed.
            **/
            Action<Exception> processing = (exception) =>
            {
                try
                {
                    IExceptionHandlingPolicy policy = mServiceProvider.GetService<IExceptionHandlingPolicy>("DomainExceptionPolicy");

                    if(policy == null)
                        return;

                    ExceptionHandlingContext context = new ExceptionHandlingContext();
                    context.Exception = exception;

                    policy.Handle(context);
                }
                catch (Exception exc)
                {
                    mLogger.LogError(exc.Message);
                    return;
                }
            };

            //Log a special message for the terminating exception
            if (e.IsTerminating)
            {
                processing(e.ExceptionObject as Exception);
                mLogger.LogCritical("Unhandled exception is terminating CLR runtime");
            }
            else
            {
                //Note that the runtime reports thread abort exceptions
                if (!(e.ExceptionObject is System.Threading.ThreadAbortException))
                {
                    processing(e.ExceptionObject as Exception);
                }
            }
        }

    }
}
