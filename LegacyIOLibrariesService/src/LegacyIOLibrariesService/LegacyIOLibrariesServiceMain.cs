/*
 * Process entry point that gives one LegacyIOLibrariesService instance to ServiceBase.Run, which
 * then drives its start, stop and custom-command callbacks.
 */
using System.ServiceProcess;

namespace LegacyIOLibrariesService
{
    static class LegacyIOLibrariesServiceMain
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] servicesToRun;

            servicesToRun = new ServiceBase[] { new LegacyIOLibrariesService() };

            ServiceBase.Run(servicesToRun);
        }
    }
}
