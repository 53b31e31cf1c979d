/*
 * Rediscovers the PXI interfaces whenever the PXI resource manager rewrites its report, %windir%\ktPxiCfg.ini
 * (the file HwConfigPxi reads), e.g. after a chassis was renumbered or deleted or hardware changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.PXI.IoAgent
{
    /// <summary>
    /// Runs a long-lived watcher on ktPxiCfg.ini. Each change, creation or rename of that file runs
    /// discovery for every PXI interface in the repository.
    /// </summary>
    internal class BackgroundProcessPxi : DiscoveryBackgroundProcess
    {
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;

        public BackgroundProcessPxi(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mLogger = loggerFactory.CreateLogger<BackgroundProcessPxi>();
        }

        public override string AgentName => IoAgentModulePxi.GetAgentId();

        public override void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // LongRunning gives the watcher its own thread, because WatchPxiConfiguration blocks
            // on the cancellation handle for as long as it runs.
            Task.Factory.StartNew(() => WatchPxiConfiguration(cancellationToken), TaskCreationOptions.LongRunning);
        }

        private void WatchPxiConfiguration(CancellationToken cancellationToken)
        {
            try
            {
                string folder = Environment.GetEnvironmentVariable("windir");
                // Without windir the method returns, and no changes are watched for the rest of
                // the process.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                {
                    mLogger.LogWarning("PXI configuration folder (windir) not found; PXI changes are not watched.");
                    return;
                }
                using (FileSystemWatcher watcher = new FileSystemWatcher(folder, "ktPxiCfg.ini"))
                {
                    // The filter is the exact file name. One save can raise several Changed
                    // events, so discovery may run more than once per update.
                    FileSystemEventHandler changed = (sender, args) => Rediscover();
                    watcher.Changed += changed;
                    watcher.Created += changed;
                    watcher.Renamed += (sender, args) => Rediscover();
                    watcher.EnableRaisingEvents = true;
                    // Blocks until cancellation, then stops events before the watcher is disposed.
                    cancellationToken.WaitHandle.WaitOne();
                    watcher.EnableRaisingEvents = false;
                }
            }
            catch (Exception e)
            {
                mLogger.LogWarning("Watching the PXI configuration failed: " + e.Message);
            }
        }

        private void Rediscover()
        {
            // Events that arrive while paused are dropped, not queued, so a change made during a
            // pause is picked up only at the next file change.
            if (mPausing)
            {
                return;
            }
            try
            {
                IInstrumentDiscoveryEngine engine = mServiceProvider.GetDiscoveryEngine();
                // Interfaces are discovered one after another on the watcher's event thread. An
                // exception is logged and skips the interfaces still left.
                foreach (ModelInterfacePxi pxiInterface in mServiceProvider.GetInstrumentRepository().GetInterfaces().OfType<ModelInterfacePxi>())
                {
                    engine.Discovery(pxiInterface);
                }
            }
            catch (Exception e)
            {
                mLogger.LogWarning("PXI rediscovery failed: " + e.Message);
            }
        }
    }
}
