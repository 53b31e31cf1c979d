using System;
using Connectivity.Common;
using ConnectionExpert.Framework;
using System.IO;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides crash report exception handler.
    /// </summary>
    public class CrashReportExceptionHandler : IExceptionHandler
    {

        readonly ICrashReporter mReporter;
        /// <summary>
        /// Initializes a new instance of the <see cref="CrashReportExceptionHandler"/> class.
        /// </summary>
        /// <param name="reporter">Crash reporter.</param>
        public CrashReportExceptionHandler(ICrashReporter reporter)
        {
            if(reporter == null)
            {
                throw new ArgumentNullException("reporter");
            }

            this.mReporter = reporter;
            
        }

        /// <summary>
        /// Handle exception using Crash Report Exception Handler.
        /// </summary>
        /// <param name="context">The exception handling context.</param>
        public void Handle(ExceptionHandlingContext context)
        {
            if (context == null || context.Exception == null)
            {
                return;
            }

            Exception exc = context.Exception;
            string report = mReporter.CreateReport(exc);

            string crashReportLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "CrashReports");
            Directory.CreateDirectory(crashReportLocation);
            string timeStamp = DateTime.Now.ToString("yyyy-MM-dd.HH-mm-ss.fffffff", System.Globalization.CultureInfo.InvariantCulture);
            string crashReportName = "ServiceCrash." + timeStamp + ".dmp";
            File.WriteAllText(Path.Combine(crashReportLocation, crashReportName), report);
        }
    }
}
