/*
 * Watches two folders under the common application data IO libraries VXI directory and turns file
 * changes there into discovery requests for this agent's VXI-FireWire interfaces.
 * StartBackgroundProcessing starts one task per watcher. Each task sets up its watcher, blocks
 * until the token is cancelled, then detaches its handlers. A create, delete or rename of the
 * resource manager output file rediscovers every model interface. A file created or deleted in the
 * PnP folder is named after a cage id and only triggers discovery of the matching interface,
 * auto-configuring first if that cage is new. The engine, config DLL and interface agent are
 * resolved by agent id, so they exist only after IoAgentModuleVxiFirewire.Initialize has
 * registered them.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    internal class BackgroundProcessVxiFirewire : DiscoveryBackgroundProcess
    {
        /// <summary>
        /// Discovery engine shared by both watchers. Every change is turned into Discovery or
        /// AutoConfigure calls on it.
        /// </summary>
        private readonly IInstrumentDiscoveryEngine mEngine;
        /// <summary>
        /// Config DLL and interface agent are looked up under this agent's id. mAgent is what
        /// AutoConfigure is asked to configure when an unknown cage appears.
        /// </summary>
        private readonly IConfigDll mConfigDll;
        private readonly IInterfaceAgent mAgent;
        private readonly ILogger mLogger;

        /// <summary>
        /// Folder paths are filled in by the watcher tasks, not the constructor, so they stay null
        /// until those tasks run.
        /// </summary>
        private string mRsrcMgrOutFilePath;
        private string mPnPFilePath;
        /// <summary>
        /// Both watchers are built in the constructor but only configured and enabled inside their
        /// tasks.
        /// </summary>
        private FileSystemWatcher mVxiFirewireResourceManagerFileWatcher;
        private FileSystemWatcher mVxiFirewirePnpFileWatcher;

        public BackgroundProcessVxiFirewire(
                IServiceProvider serviceProvider,
                IConfiguration configuration,
                ILoggerFactory loggerFactory)
        {
            mEngine = serviceProvider.GetService<IInstrumentDiscoveryEngine>();
            mConfigDll = serviceProvider.GetService<IConfigDll>(IoAgentModuleVxiFirewire.GetAgentId());
            mAgent = serviceProvider.GetService<IInterfaceAgent>(IoAgentModuleVxiFirewire.GetAgentId());
            // The logger is created under the module's category, so these messages appear
            // alongside the agent's own.
            mLogger = loggerFactory.CreateLogger<IoAgentModuleVxiFirewire>();
            mVxiFirewireResourceManagerFileWatcher = new FileSystemWatcher();
            mVxiFirewirePnpFileWatcher = new FileSystemWatcher();
        }

        public override string AgentName => IoAgentModuleVxiFirewire.GetAgentId();

        /// <summary>
        /// Returns at once. Each of the two tasks holds a pool thread blocked on the token's wait
        /// handle until cancellation.
        /// </summary>
        public override void StartBackgroundProcessing(
            CancellationToken cancellationToken)
        {
            Task.Factory.StartNew(() =>
            {
                PnP_FileSystemWatcherTask(cancellationToken);
            });

            Task.Factory.StartNew(() =>
            {
                RM_FileSystemWatcherTask(cancellationToken);
            });
        }


        private void RM_FileSystemWatcherTask(
            CancellationToken cancellationToken)
        {
            try
            {
                // Resource manager output lives in the etc subfolder of the VXI folder. Its
                // subtree is watched because IncludeSubdirectories is set below.
                mRsrcMgrOutFilePath = Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.CommonApplicationData),
                            @"Keysight\Keysight IO Libraries", @"VXI\etc");
                // If the folder is missing the task just ends, and no resource manager changes are
                // watched for the rest of the run.
                if (!Directory.Exists(mRsrcMgrOutFilePath))
                {
                    return;
                }
                mVxiFirewireResourceManagerFileWatcher.Path = mRsrcMgrOutFilePath;
                mVxiFirewireResourceManagerFileWatcher.IncludeSubdirectories = true;
                // The filter limits events to the rsrcmgr.out file name, in any watched
                // subdirectory.
                mVxiFirewireResourceManagerFileWatcher.Filter = "rsrcmgr.out";
                mVxiFirewireResourceManagerFileWatcher.Deleted += OnIoVxiFirewireResourceManagerFileChanged;
                mVxiFirewireResourceManagerFileWatcher.Created += OnIoVxiFirewireResourceManagerFileChanged;
                mVxiFirewireResourceManagerFileWatcher.Renamed += OnIoVxiFirewireResourceManagerFileChanged;
                mVxiFirewireResourceManagerFileWatcher.EnableRaisingEvents = true;
                mLogger?.LogInformation("=== IoAgentModuleVxiFirewire setup resource manager output file watcher successfully...");
                // Blocks here until cancellation. Events keep arriving on watcher threads in the
                // meantime, and afterwards raising is turned off before the handlers are removed.
                cancellationToken.WaitHandle.WaitOne();
                mVxiFirewireResourceManagerFileWatcher.EnableRaisingEvents = false;
                mVxiFirewireResourceManagerFileWatcher.Deleted -= OnIoVxiFirewireResourceManagerFileChanged;
                mVxiFirewireResourceManagerFileWatcher.Created -= OnIoVxiFirewireResourceManagerFileChanged;
                mVxiFirewireResourceManagerFileWatcher.Renamed -= OnIoVxiFirewireResourceManagerFileChanged;
            }
            catch (Exception e)
            {
                // A setup failure is only logged, and the watcher field is cleared.
                mLogger.LogInformation("=== IoAgentModuleVxiFirewire failed to setup resource manager output watcher. Error message: " + e.Message);
                if (mVxiFirewireResourceManagerFileWatcher != null)
                {
                    mVxiFirewireResourceManagerFileWatcher = null;
                }
            }
        }

        private void OnIoVxiFirewireResourceManagerFileChanged(object sender,
            FileSystemEventArgs args)
        {
            try
            {
                // Raising is paused while discovery runs, so file events that occur in that window
                // are not delivered. The finally block turns raising back on even when discovery
                // throws.
                mVxiFirewireResourceManagerFileWatcher.EnableRaisingEvents = false;
                // Not filtered by the changed file: every VXI-FireWire interface in the model is
                // rediscovered.
                var requestedInterfaces = GetRelevantInterfacesFromModel();
                foreach (var intfc in requestedInterfaces)
                {
                    mEngine.Discovery(intfc);
                }
            }
            catch (Exception ex)
            {
                mLogger.LogInformation($"OnIoVxiFirewireResourceManagerFileChanged threw an exception: {ex.ToString()}.");
                return;
            }
            finally
            {
                mVxiFirewireResourceManagerFileWatcher.EnableRaisingEvents = true;
            }

        }

        private void PnP_FileSystemWatcherTask(
            CancellationToken cancellationToken)
        {
            try
            {
                // The PnP folder is the VXI folder itself. No filter is set and subdirectories are
                // excluded, so every file created or deleted directly in it raises an event.
                mPnPFilePath = Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.CommonApplicationData),
                            @"Keysight\Keysight IO Libraries", "VXI");
                if (!Directory.Exists(mPnPFilePath))
                {
                    return;
                }
                mVxiFirewirePnpFileWatcher.Path = mPnPFilePath;
                mVxiFirewirePnpFileWatcher.IncludeSubdirectories = false;
                mVxiFirewirePnpFileWatcher.Deleted += OnIoVxiFirewirePnpFileChanged;
                mVxiFirewirePnpFileWatcher.Created += OnIoVxiFirewirePnpFileChanged;
                mVxiFirewirePnpFileWatcher.EnableRaisingEvents = true;
                mLogger?.LogInformation("=== IoAgentModuleVxiFirewire setup PnP file watcher successfully...");
                cancellationToken.WaitHandle.WaitOne();
                mVxiFirewirePnpFileWatcher.EnableRaisingEvents = false;
                mVxiFirewirePnpFileWatcher.Deleted -= OnIoVxiFirewirePnpFileChanged;
                mVxiFirewirePnpFileWatcher.Created -= OnIoVxiFirewirePnpFileChanged;
            }
            catch (Exception e)
            {
                mLogger.LogInformation("=== IoAgentModuleVxiFirewire failed to setup setup PnP file watcher watcher. Error message: " + e.Message);
                if (mVxiFirewirePnpFileWatcher != null)
                {
                    mVxiFirewirePnpFileWatcher = null;
                }
            }
        }

        /// <summary>
        /// Swap a 32 bit unsigned quantity.
        /// </summary>
        /// <param name="source">The source 32 bit unsigned integer.</param>
        /// <returns>The swapped 32 bit unsigned integer.</returns>
        public static UInt32 SwapUnsignedInt(UInt32 source)
        {
            // Reverses the four bytes. For example, 0x11223344 becomes 0x44332211.
            return (source & 0x000000FF) << 24
                | (source & 0x0000FF00) << 8
                | (source & 0x00FF0000) >> 8
                | (source & 0xFF000000) >> 24;
        }

        private void OnIoVxiFirewirePnpFileChanged(object sender,
            FileSystemEventArgs args)
        {
            // The work is moved onto a task so the watcher's event thread is not held by discovery
            // or the 500 ms sleep below.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The file name is read as hex: the last 8 characters give the high cage id
                    // and everything before them gives the low one. For example,
                    // "0A0B0C0D11223344" gives clHi 0x11223344 and clLow 0x0A0B0C0D. Names shorter
                    // than 8 characters or containing non-hex characters throw, and the catch
                    // below logs them.
                    UInt32 clHi = Convert.ToUInt32(args.Name.Substring(args.Name.Length - 8), 16);
                    UInt32 clLow = Convert.ToUInt32(args.Name.Substring(0, args.Name.Length - 8), 16);
                    // swap the bytes
                    clHi = SwapUnsignedInt(clHi);
                    // Both halves are byte-swapped before being compared with model interfaces. In
                    // the example, clLow becomes 0x0D0C0B0A and clHi becomes 0x44332211.
                    clLow = SwapUnsignedInt(clLow);
                    var tempInterface = new ModelInterfaceVxiFirewire();
                    tempInterface.CageIdLo = clLow;
                    tempInterface.CageIdHi = clHi;
                    var requestedInterfaces = GetRelevantInterfacesFromModel();
                    // On delete, only model interfaces equivalent to the parsed cage are
                    // rediscovered, so discovery can record that the interface is gone.
                    if (args.ChangeType == WatcherChangeTypes.Deleted)
                    {
                        foreach (var intfc in requestedInterfaces)
                        {
                            if (intfc is ModelInterfaceVxiFirewire && tempInterface != null &&
                                ((ModelInterfaceVxiFirewire)intfc).IsEquivalent(tempInterface))
                            {
                                mEngine.Discovery(intfc);
                            }
                        }
                    }
                    else if (args.ChangeType == WatcherChangeTypes.Created)
                    {
                        // On create, an unknown cage first triggers auto-configuration. After a
                        // 500 ms pause the model is reread, so the newly added interface can be
                        // matched and discovered in the loop below.
                        if (!InterfacePresent(tempInterface, requestedInterfaces))
                        {
                            mEngine.AutoConfigure(mAgent);
                            Thread.Sleep(500);
                            requestedInterfaces = GetRelevantInterfacesFromModel();
                        }
                        foreach (var intfc in requestedInterfaces)
                        {
                            if (intfc is ModelInterfaceVxiFirewire && tempInterface != null &&
                                ((ModelInterfaceVxiFirewire)intfc).IsEquivalent(tempInterface))
                            {
                                mEngine.Discovery(intfc);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    mLogger.LogInformation($"OnIoVxiFirewirePnpFileChanged threw an exception: {ex.ToString()}.");
                }
            });
        }

        /// <summary>
        /// Discovers every model interface. Then, for each registry interface with no equivalent in
        /// the model, it auto-configures, reloads the model list and rediscovers all of it, which
        /// can repeat once per missing interface.
        /// </summary>
        private void ProcessDeviceChanges(
                IEnumerable<ModelInterface> interfacesInModel,
                IEnumerable<ModelInterface> interfacesInRegistry)
        {
            foreach (var intfc in interfacesInModel)
            {
                mLogger.LogInformation($"### Model: RequestDiscovery {intfc}.");
                mEngine.Discovery(intfc);
            }
            foreach (var intfc in interfacesInRegistry)
            {
                if (!InterfacePresent(intfc, interfacesInModel))
                {
                    mEngine.AutoConfigure(mAgent);
                    interfacesInModel = GetRelevantInterfacesFromModel();
                    foreach (var tintfc in interfacesInModel)
                    {
                        mEngine.Discovery(tintfc);
                    }

                }
            }
        }

        /// <summary>
        /// Linear search with IsEquivalent. Returns false for an empty list, and whenever either
        /// side is not a VXI-FireWire interface.
        /// </summary>
        private bool InterfacePresent(
                ModelInterface interfaceToCheck,
                IEnumerable<ModelInterface> interfaces)
        {
            bool isPresent = false;
            foreach (var intfc in interfaces)
            {
                var modelVxiFirewireInterfaceA = interfaceToCheck as ModelInterfaceVxiFirewire;
                var modelVxiFirewireInterfaceB = intfc as ModelInterfaceVxiFirewire;
                if (modelVxiFirewireInterfaceA != null && modelVxiFirewireInterfaceB != null &&
                    modelVxiFirewireInterfaceA.IsEquivalent(modelVxiFirewireInterfaceB))
                {
                    isPresent = true;
                    break;
                }
            }
            return isPresent;
        }

        /// <summary>
        /// Takes a snapshot of the repository elements owned by this agent, keeping only
        /// VXI-FireWire interfaces. Devices and other element types are dropped.
        /// </summary>
        private ModelInterface[] GetRelevantInterfacesFromModel()
        {
            var allElements = mEngine.RequestRepository().GetElementsForAgent(
                            IoAgentModuleVxiFirewire.GetAgentId());

            var modelVxiFirewireInterfaces = new List<ModelInterfaceVxiFirewire>();
            foreach (var elem in allElements)
            {
                var thisIntfc = elem as ModelInterfaceVxiFirewire;
                if (thisIntfc != null)
                {
                    modelVxiFirewireInterfaces.Add(thisIntfc);
                }
            }
            return modelVxiFirewireInterfaces.ToArray();
        }
    }
}
