/*
 * Sends exceptions to a handling policy obtained from the service locator, and formats an
 * exception chain as one framed text block for logging. Handle does nothing for a null exception.
 */
using System;
using System.Text;
using Connectivity.Common;

namespace ConnectionExpert.Framework
{
    public static class ExceptionHandlingExtensions
    {
        public static void Handle(this Exception exception, ILogger logger, String message = "" )
        {
            if (exception == null)
                return;

            // The policy is looked up by name on every call. If the lookup gives null, the
            // exception is dropped without being logged here.
            var exceptionHandlingPolicy = ServiceLocator.Current.GetService<IExceptionHandlingPolicy>("DefaultExceptionPolicy");
            if (exceptionHandlingPolicy != null)
            {
                exceptionHandlingPolicy.Handle(exception, logger, message);
            }
        }

        /// <summary>
        /// Get the exception detail message, traverse all inner exception to get detail information
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <returns>string.</returns>
        public static string GetExceptionDetail(this Exception exception)
        {
            StringBuilder localStringBuilder = new StringBuilder();
            localStringBuilder.AppendLine();
            localStringBuilder.AppendLine(new string('*', 50));
            localStringBuilder.AppendLine(exception.Message);
            for (var tempException = exception.InnerException;
                tempException != null;
                tempException = tempException.InnerException)
            {
                localStringBuilder.AppendLine(tempException.Message);
            }
            // Only the outermost stack trace is added. An exception with one inner exception
            // yields a blank line, 50 stars, the outer message, the inner message, the outer stack
            // trace, 50 stars and a blank line.
            localStringBuilder.AppendLine(exception.StackTrace);
            localStringBuilder.AppendLine(new string('*', 50));
            localStringBuilder.AppendLine();
            return localStringBuilder.ToString();
        }
    }
}
