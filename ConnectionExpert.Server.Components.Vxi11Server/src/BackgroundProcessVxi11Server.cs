/*
 * Keeps the VXI-11 server driver files in the current drivers folder in step with those in the
 * legacy drivers folder, and triggers auto-configuration of the VXI-11 agent when the current
 * driver is created, deleted or renamed. StartBackgroundProcessing launches two tasks, and each
 * arms one FileSystemWatcher, blocks until the cancellation token fires, then disarms the watcher
 * and detaches its handlers. Events in the legacy folder copy files forward or delete earlier
 * copies, using the legacy driver's recorded last write time to recognize a copied file. Deleting
 * the current driver deletes the legacy files. The handlers share the path fields and recorded
 * write times, and a file operation in one watcher's handler can raise events on the other
 * watcher.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Connectivity.Common;

using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.Vxi11Server
{
    /// <summary>
    /// Class for background process
    /// </summary>
    internal class BackgroundProcessVxi11Server : DiscoveryBackgroundProcess
    {
        private IInstrumentDiscoveryEngine mEngine;
        private IInterfaceAgent _agent;
        private ILogger mLogger;
        /// <summary>
        /// An exact file name rather than a wildcard, used as the current watcher's filter and to
        /// locate the driver in each folder, while _nameSearchPattern matches every file ending in
        /// Lan488Server32.dll.
        /// </summary>
        private string _tulipDriverNamePattern;
        private FileSystemWatcher _IoVxi11ServerTulipDriverWatcher;
        private FileSystemWatcher _IoLegacyVxi11ServerTulipDriverWatcher;
        private string _vxi11ServerPath = string.Empty;
        private string _legacyVxi11ServerPath = string.Empty;
        private string _legacy32bitVxi11ServerPath = string.Empty;
        private string _32bitvxi11ServerPath = string.Empty;
        private string _nameSearchPattern = string.Empty;
        /// <summary>
        /// Last write time of the legacy driver as last seen. A file in the current folder with
        /// exactly this time is treated as a copy of the legacy driver, so only such files are
        /// deleted or replaced on legacy changes. The 32-bit value is set only in the constructor.
        /// </summary>
        private DateTime _legacyVxi11ServerTulipDriverLastWriteDate;
        private DateTime _legacy32bitVxi11ServerTulipDriverLastWriteDate;

        public BackgroundProcessVxi11Server(IServiceProvider serviceProvider)
        {
            mEngine = serviceProvider.GetService<IInstrumentDiscoveryEngine>();
            _agent = serviceProvider.GetService<IInterfaceAgent>(IoAgentModuleVxi11Server.GetAgentId());
            mLogger = serviceProvider.GetService<ILogger>();
            _tulipDriverNamePattern = string.Format("{0}32.dll", "AgilentLan488Server");

            // The current folder is the install directory followed by "drivers\", so the install
            // directory string needs a trailing separator for the path to be well formed.
            _vxi11ServerPath = string.Format("{0}drivers\\", RegistryAccessor.DorbelioInstallDir);
            // The legacy folder is the same install directory with "Keysight" replaced by
            // "Agilent"; if the directory contains no "Keysight", the legacy and current folders
            // are the same.
            _legacyVxi11ServerPath = string.Format("{0}drivers\\", RegistryAccessor.DorbelioInstallDir.Replace("Keysight", "Agilent"));
            _nameSearchPattern = "*Lan488Server32.dll";

            _IoVxi11ServerTulipDriverWatcher = new FileSystemWatcher();
            _IoLegacyVxi11ServerTulipDriverWatcher = new FileSystemWatcher();
            // The baseline is read before any watcher runs, so a later legacy Deleted event is
            // compared against the driver present at startup.
            _legacyVxi11ServerTulipDriverLastWriteDate = File.GetLastWriteTime(Path.Combine(_legacyVxi11ServerPath, _tulipDriverNamePattern));

            // On a 32-bit OS the 32-bit paths stay empty and the 32-bit write time keeps its
            // default; every later use of them sits behind the same Is64BitOperatingSystem check.
            if (Environment.Is64BitOperatingSystem)
            {
                _legacy32bitVxi11ServerPath = string.Format("{0}drivers\\", RegistryAccessor.DorbelioInstallDir32.Replace("Keysight", "Agilent"));
                _32bitvxi11ServerPath = string.Format("{0}drivers\\", RegistryAccessor.DorbelioInstallDir32);
                _legacy32bitVxi11ServerTulipDriverLastWriteDate = File.GetLastWriteTime(Path.Combine(_legacy32bitVxi11ServerPath, _tulipDriverNamePattern));
            }
        }

        /// <summary>
        /// Narrows the current-folder watcher to the single driver file, so other files in that
        /// drivers folder raise no events.
        /// </summary>
        private void SetWatcherFilter()
        {
            string filter = _tulipDriverNamePattern;
            _IoVxi11ServerTulipDriverWatcher.Filter = filter;
        }

        public override string AgentName
        {
            get
            {
                return IoAgentModuleVxi11Server.GetAgentId();
            }
        }

        /// <summary>
        /// Used for automatic configuration of the VXI-11 Server agent
        /// Starts the background tasks that watch the current and legacy driver folders
        /// </summary>
        public override void StartBackgroundProcessing(CancellationToken cancellationToken)
        {
            // Each watcher gets its own task because each task blocks on the cancellation wait
            // handle until shutdown; nothing awaits or observes these tasks.
            Task.Factory.StartNew(() =>
            {
                FileSystemWatcherTask(cancellationToken);
            });

            Task.Factory.StartNew(() =>
            {
                LegacyFileSystemWatcherTask(cancellationToken);
            });
        }

        /// <summary>
        /// Changed is not subscribed here, so overwriting the current driver in place triggers
        /// nothing; only creation, deletion and rename do.
        /// </summary>
        private void FileSystemWatcherTask(CancellationToken cancellationToken)
        {
            try
            {
                string keysightInstallDir = RegistryAccessor.DorbelioInstallDir;
                string driverPath = string.Format("{0}\\drivers\\", keysightInstallDir);
                _IoVxi11ServerTulipDriverWatcher.Path = driverPath;
                SetWatcherFilter();

                _IoVxi11ServerTulipDriverWatcher.Deleted += new FileSystemEventHandler(OnIoVxi11ServerTulipDriverChanged);
                _IoVxi11ServerTulipDriverWatcher.Created += new FileSystemEventHandler(OnIoVxi11ServerTulipDriverChanged);
                _IoVxi11ServerTulipDriverWatcher.Renamed += new RenamedEventHandler(OnIoVxi11ServerTulipDriverChanged);
                _IoVxi11ServerTulipDriverWatcher.EnableRaisingEvents = true;
                if (mLogger != null)
                {
                    mLogger.LogInformation("=== IoAgentModuleVxi11Server setup tulip driver watcher successfully...");
                }

                // Blocks this task's thread until cancellation while events arrive on watcher
                // threads. The watcher is disabled before handlers are detached, and detaching
                // with new delegate instances works because delegates compare equal by target and
                // method.
                cancellationToken.WaitHandle.WaitOne();
                _IoVxi11ServerTulipDriverWatcher.EnableRaisingEvents = false;
                _IoVxi11ServerTulipDriverWatcher.Deleted -= new FileSystemEventHandler(OnIoVxi11ServerTulipDriverChanged);
                _IoVxi11ServerTulipDriverWatcher.Created -= new FileSystemEventHandler(OnIoVxi11ServerTulipDriverChanged);
                _IoVxi11ServerTulipDriverWatcher.Renamed -= new RenamedEventHandler(OnIoVxi11ServerTulipDriverChanged);
            }
            catch (Exception ex)
            {
                // Reached, for example, when the drivers folder does not exist, because setting
                // Path to a missing directory throws; the error is logged and the field is
                // cleared.
                mLogger.LogInformation("=== IoAgentVxi11Server failed to setup tulip driver watcher. Error message: " + ex.Message);
                if (_IoVxi11ServerTulipDriverWatcher != null)
                {
                    _IoVxi11ServerTulipDriverWatcher = null;
                }
            }
        }

        /// <summary>
        /// The 3-second pause lets the file operation settle. Created waits for DeviceIO.config,
        /// Deleted removes the matching files from the legacy folder (and the 32-bit legacy folder
        /// on a 64-bit OS), and Renamed matches no case and goes straight to auto-configuration.
        /// </summary>
        private void OnIoVxi11ServerTulipDriverChanged(object sender, FileSystemEventArgs args)
        {
            try
            {
                Thread.Sleep(3000);
                WatcherChangeTypes fileChangedEvent = args.ChangeType;
                switch (fileChangedEvent)
                {
                    case WatcherChangeTypes.Created:
                        WaitForDeviceIOConfigReady();
                        break;
                    case WatcherChangeTypes.Deleted:
                        foreach (string fileName in Directory.EnumerateFiles(_legacyVxi11ServerPath, _nameSearchPattern))
                        {
                            File.Delete(fileName);
                        }
                        if (Environment.Is64BitOperatingSystem)
                        {
                            foreach (string fileName in Directory.EnumerateFiles(_legacy32bitVxi11ServerPath, _nameSearchPattern))
                            {
                                File.Delete(fileName);
                            }
                        }
                        if (mLogger != null)
                        {
                            mLogger.LogInformation("=== Deleted VXI11 Server files from legacy folder.");
                        }
                        break;
                }

                // Events stay off while AutoConfigure runs, so file changes during it raise no new
                // events on this watcher. The finally block turns them back on whether the handler
                // finishes, throws, or returns from the catch, and exceptions here are dropped
                // without logging.
                _IoVxi11ServerTulipDriverWatcher.EnableRaisingEvents = false;
                mEngine.AutoConfigure(_agent);
                if (mLogger != null)
                {
                    mLogger.LogInformation("=== VXI-11 server auto config thread finished.");
                }
            }
            catch
            {
                return;
            }
            finally
            {
                _IoVxi11ServerTulipDriverWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Polls once a second, up to 10 tries, so the longest wait is about 10 seconds. It returns
        /// the same way whether or not the file appeared, so the caller continues either way.
        /// </summary>
        private void WaitForDeviceIOConfigReady()
        {
            string deviceCfgFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                "Keysight\\Keysight IO Libraries",
                                                "DeviceIO",
                                                "DeviceIO.config");
            for (int retry = 0, maxretry = 10; retry < maxretry; retry++)
            {
                if (File.Exists(deviceCfgFile))
                {
                    break;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Watches every wildcard match in the legacy folder under the 64-bit install directory,
        /// including Changed events. The 32-bit legacy folder is not watched and is only read when
        /// copying or deleting.
        /// </summary>
        private void LegacyFileSystemWatcherTask(CancellationToken cancellationToken)
        {
            try
            {
                _IoLegacyVxi11ServerTulipDriverWatcher.Path = _legacyVxi11ServerPath;
                _IoLegacyVxi11ServerTulipDriverWatcher.Filter = _nameSearchPattern;

                _IoLegacyVxi11ServerTulipDriverWatcher.Deleted += new FileSystemEventHandler(OnIoLegacyVxi11ServerTulipDriverChanged);
                _IoLegacyVxi11ServerTulipDriverWatcher.Created += new FileSystemEventHandler(OnIoLegacyVxi11ServerTulipDriverChanged);
                _IoLegacyVxi11ServerTulipDriverWatcher.Changed += new FileSystemEventHandler(OnIoLegacyVxi11ServerTulipDriverChanged);
                _IoLegacyVxi11ServerTulipDriverWatcher.EnableRaisingEvents = true;
                if (mLogger != null)
                {
                    mLogger.LogInformation("=== IoAgentModuleVxi11Server setup legacy tulip driver watcher successfully...");
                }

                cancellationToken.WaitHandle.WaitOne();
                _IoLegacyVxi11ServerTulipDriverWatcher.EnableRaisingEvents = false;
                _IoLegacyVxi11ServerTulipDriverWatcher.Deleted -= new FileSystemEventHandler(OnIoLegacyVxi11ServerTulipDriverChanged);
                _IoLegacyVxi11ServerTulipDriverWatcher.Created -= new FileSystemEventHandler(OnIoLegacyVxi11ServerTulipDriverChanged);
                _IoLegacyVxi11ServerTulipDriverWatcher.Changed -= new FileSystemEventHandler(OnIoLegacyVxi11ServerTulipDriverChanged);
            }
            catch (Exception ex)
            {
                mLogger.LogInformation("=== IoAgentVxi11Server failed to setup legacy tulip driver watcher. Error message: " + ex.Message);
                if (_IoLegacyVxi11ServerTulipDriverWatcher != null)
                {
                    _IoLegacyVxi11ServerTulipDriverWatcher = null;
                }
            }
        }

        private void OnIoLegacyVxi11ServerTulipDriverChanged(object sender, FileSystemEventArgs args)
        {
            try
            {
                WatcherChangeTypes fileChangedEvent = args.ChangeType;
                switch (fileChangedEvent)
                {
                    case WatcherChangeTypes.Created:
                        // After a 2-second pause the new legacy write time is recorded. Files are
                        // copied forward when the current folder has no match or its first match
                        // is older than the legacy driver: a current file written an hour before
                        // the legacy driver leads to a copy, while one written later is kept.
                        Thread.Sleep(2000);
                        // EnumerateFiles is lazy, so each FirstOrDefault call below enumerates the
                        // folder again, and "first" is whatever order the file system returns.
                        var vxi11ServerFile = Directory.EnumerateFiles(_vxi11ServerPath, _nameSearchPattern);
                        var legacyVxi11ServerTulipDriver = Path.Combine(_legacyVxi11ServerPath, _tulipDriverNamePattern);
                        _legacyVxi11ServerTulipDriverLastWriteDate = File.GetLastWriteTime(legacyVxi11ServerTulipDriver);

                        if (vxi11ServerFile.FirstOrDefault() == null || File.GetLastWriteTime(vxi11ServerFile.FirstOrDefault()) < File.GetLastWriteTime(legacyVxi11ServerTulipDriver))
                        {
                            CopyVxi11ServerTulipDriverFromLegacyPath();
                        }
                        break;

                    case WatcherChangeTypes.Deleted:
                        // The current driver is removed only when its write time equals the
                        // recorded legacy time, meaning it is taken as a copy of the deleted
                        // legacy driver; a separately installed driver with another time stays.
                        if (File.GetLastWriteTime(Path.Combine(_vxi11ServerPath, _tulipDriverNamePattern)) == _legacyVxi11ServerTulipDriverLastWriteDate)
                        {
                            DeleteVxi11ServerTulipDriver();
                        }
                        break;

                    case WatcherChangeTypes.Changed:
                        Thread.Sleep(2000);
                        var currentVxi11ServerFile = Directory.EnumerateFiles(_vxi11ServerPath, _nameSearchPattern);
                        var currentLegacyVxi11ServerTulipDriver = Path.Combine(_legacyVxi11ServerPath, _tulipDriverNamePattern);

                        // Copies only when the current folder has no match or its first match
                        // still carries the recorded legacy time, meaning it mirrors the previous
                        // legacy version. The record then moves to the new legacy time so the next
                        // change compares against it. A current driver with any other time is left
                        // alone.
                        if (currentVxi11ServerFile.FirstOrDefault() == null || _legacyVxi11ServerTulipDriverLastWriteDate == File.GetLastWriteTime(currentVxi11ServerFile.FirstOrDefault()))
                        {
                            CopyVxi11ServerTulipDriverFromLegacyPath();
                            _legacyVxi11ServerTulipDriverLastWriteDate = File.GetLastWriteTime(currentLegacyVxi11ServerTulipDriver);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and dropped, so a copy or delete that throws partway leaves
                // the folders partly updated.
                if (mLogger != null)
                    mLogger.LogInformation(string.Format("Exception is caught: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Copies the legacy folder into the current one, then on a 64-bit OS the 32-bit legacy
        /// folder into the 32-bit current one; an exception in the first copy skips the second.
        /// </summary>
        private void CopyVxi11ServerTulipDriverFromLegacyPath()
        {
            CopyVxi11ServerFiles(_legacyVxi11ServerPath, _vxi11ServerPath);
            if (Environment.Is64BitOperatingSystem)
            {
                CopyVxi11ServerFiles(_legacy32bitVxi11ServerPath, _32bitvxi11ServerPath);
            }

            if (mLogger != null)
            {
                mLogger.LogInformation("=== Copied VXI11 Server files from legacy folder to current folder.");
            }
        }

        /// <summary>
        /// Overwrites existing files. Substring strips the source folder from each enumerated path,
        /// which relies on EnumerateFiles returning paths that begin with sourcePath exactly as
        /// given: with "C:\A\drivers\" and "C:\A\drivers\AgilentLan488Server32.dll",
        /// "AgilentLan488Server32.dll" is appended to destPath.
        /// </summary>
        private void CopyVxi11ServerFiles(string sourcePath, string destPath)
        {
            foreach (string fileName in Directory.EnumerateFiles(sourcePath, _nameSearchPattern))
            {
                File.Copy(fileName, Path.Combine(destPath, fileName.Substring(sourcePath.Length)), true);
            }
        }

        /// <summary>
        /// Each folder is checked against its own recorded legacy write time: the current folder
        /// against the 64-bit value, and the 32-bit current folder against the constructor's 32-bit
        /// value.
        /// </summary>
        private void DeleteVxi11ServerTulipDriver()
        {
            DeleteVxi11ServerFiles(_vxi11ServerPath, _legacyVxi11ServerTulipDriverLastWriteDate);
            if (Environment.Is64BitOperatingSystem)
            {
                DeleteVxi11ServerFiles(_32bitvxi11ServerPath, _legacy32bitVxi11ServerTulipDriverLastWriteDate);
            }

            if (mLogger != null)
            {
                mLogger.LogInformation("=== Deleted VXI11 Server files from current folder.");
            }
        }

        /// <summary>
        /// Only files whose write time exactly equals the given time are deleted, to the tick, so
        /// any matching file with a different time survives.
        /// </summary>
        private void DeleteVxi11ServerFiles(string path, DateTime legacyVxi11ServerLastWriteDate)
        {
            foreach (string fileName in Directory.EnumerateFiles(path, _nameSearchPattern))
            {
                if (File.GetLastWriteTime(fileName) == legacyVxi11ServerLastWriteDate)
                {
                    File.Delete(fileName);
                }
            }
        }
    }
}
