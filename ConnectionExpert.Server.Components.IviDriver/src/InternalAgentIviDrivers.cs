/*
 * Keeps the IVI driver list and two SFP lists, merges them on request, and republishes them when
 * the IVI configuration store file changes. GetAllIviDrivers and GetAllSfpDrivers discover lazily,
 * under locks on the provider objects. DriverUpdateRequest clears all three caches, rediscovers,
 * and passes the results to DriverUpdateAction, which logs them and publishes a driver
 * notification. StartBackgroundProcessing runs MonitorIviConfig on a task until the token is
 * cancelled. The monitor polls the store file's last-write time every WaitTimeMilliseconds and
 * calls DriverUpdateRequest once the writes have settled.
 */
using System;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.DataContracts;
using System.Collections.Generic;
using System.Threading;
using Connectivity.Common;
using System.IO;
using System.Threading.Tasks;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public sealed class InternalAgentIviDrivers : IInternalAgent
    {
        readonly IInstalledIviDrivers<RawDriverModel> mIviDrivers;
        /// <summary>
        /// The original provider contributes entries only when it is an InstalledSfpDrivers; see
        /// GetAllSfpDrivers.
        /// </summary>
        readonly IInstalledIviDrivers<RawSfpModel> mOriginalSfpDrivers;
        readonly IInstalledIviDrivers<RawSfpModel> mNewSfpDrivers;

        private readonly ILogger mLogger;
        private readonly INotificationPublisher mPublisher;

        private readonly IServiceProvider mServiceProvider;

        public InternalAgentIviDrivers(IInstalledIviDrivers<RawDriverModel> iviDiscover,
            IServiceProvider serviceProvider,
            IServiceCollection services,
            ILoggerFactory loggerFactory,
            INotificationPublisher publisher)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (iviDiscover == null)
            {
                throw new ArgumentNullException("InternalAgentIviDrivers constructor requires nonnull parameters");
            }

            mServiceProvider = serviceProvider;

            mIviDrivers = iviDiscover;
            // These names must match the ones used in IviDriverComponent.ConfigureServices; if
            // either lookup returns null, the constructor throws.
            mOriginalSfpDrivers = serviceProvider.GetService<IInstalledIviDrivers<RawSfpModel>>("originalSfpDefinition");
            mNewSfpDrivers = serviceProvider.GetService<IInstalledIviDrivers<RawSfpModel>>("secondSfpDefinition");

            if (mOriginalSfpDrivers == null || mNewSfpDrivers == null)
            {
                throw new ArgumentNullException("SFP discovery providers not found.");
            }

            mLogger = loggerFactory.CreateLogger<InternalAgentIviDrivers>();
            mPublisher = publisher;

            // Poll interval of the config store monitor: 15 * 1000 = 15000 ms, so a change is
            // noticed within about 15 seconds plus the settle time.
            WaitTimeMilliseconds = 15 * 1000;

            // Logs each driver and SFP at debug level, then publishes both lists;
            // PublishIviDriverNotification does nothing if either list is null.
            DriverUpdateAction = (iviDrivers, sfpDrivers) =>
            {
                mLogger.LogDebug("Prepare to publish drivers. ");

                mLogger.LogDebug("Found ivi drivers.");
                iviDrivers.ForEach(x =>
                {
                    mLogger.LogDebug($"\t{x.ProgId} {x.Version} {x.ModelNumber} {x.Path} {x.Is64Bit}");
                });

                mLogger.LogDebug("Found ivi drivers.");
                sfpDrivers.ForEach(x =>
                {
                    mLogger.LogDebug($"\t{x.ProgId} {x.ModelNumber} {x.Manufacturer} {x.Path} {x.ShowInCE} {x.Version} {x.Description} {x.Address} {x.ExecutableName} {x.InvocationParametersTemplate} {x.IsSfp} {x.ToolTip} {x.Label}");
                });

                mPublisher.PublishIviDriverNotification(iviDrivers, sfpDrivers);    
            };
        }

        #region IInternalAgent

        public List<RawDriverModel> GetAllIviDrivers()
        {
            // Locking on the provider keeps two callers from running discovery at the same time.
            lock (mIviDrivers)
            {
                if (mIviDrivers.NeedToDiscover)
                {
                    mIviDrivers.DiscoverInstalledDrivers();
                }

                return mIviDrivers.Drivers;
            }
        }

        public List<RawSfpModel> GetAllSfpDrivers()
        {
            lock (mOriginalSfpDrivers)
            {
                // A fresh list is built on each call, so merged copies never enter either
                // provider's own cache.
                var sfpDrivers = new List<RawSfpModel>();

                lock(mNewSfpDrivers)
                {
                    if (mNewSfpDrivers.NeedToDiscover)
                    {
                        mNewSfpDrivers.DiscoverInstalledDrivers();
                    }

                    // Entries from the second provider come first in the result.
                    sfpDrivers.AddRange(mNewSfpDrivers.Drivers);
                }

                // Locking mOriginalSfpDrivers again is allowed, because C# monitors are reentrant
                // for the thread that already holds them.
                lock (mOriginalSfpDrivers)
                {
                    if (mOriginalSfpDrivers.NeedToDiscover)
                    {
                        mOriginalSfpDrivers.DiscoverInstalledDrivers();
                    }

                    // The per-ProgId lookup exists only on the concrete InstalledSfpDrivers type.
                    // Any other provider type, or an empty list, adds nothing.
                    var regDriver = mOriginalSfpDrivers as InstalledSfpDrivers;
                    if (regDriver == null || regDriver.Drivers.Count == 0)
                    {
                        return sfpDrivers;
                    }

                    // Takes the mIviDrivers lock while mOriginalSfpDrivers is still held.
                    var iviModels = GetAllIviDrivers();
                    foreach (var model in iviModels)
                    {
                        // Each SFP tied to a driver's ProgId is copied with that driver's
                        // ModelNumber. Two drivers with models M1 and M2 that share ProgId P give
                        // two copies of each of P's SFPs.
                        var sfps = regDriver.GetSfpInfosForProgId(model.ProgId);
                        foreach (var sfp in sfps)
                        {
                            var newSfp = new RawSfpModel();

                            newSfp.Description = sfp.Description;
                            newSfp.ExecutableName = sfp.ExecutableName;
                            newSfp.Path = sfp.Path;
                            newSfp.ProgId = sfp.ProgId;
                            newSfp.Version = sfp.Version;
                            newSfp.ModelNumber = model.ModelNumber;
                            newSfp.Label = sfp.Label;
                            newSfp.Manufacturer = sfp.Manufacturer;
                            newSfp.InvocationParametersTemplate = sfp.InvocationParametersTemplate;
                            newSfp.ToolTip = sfp.ToolTip;
                            newSfp.IsSfp = sfp.IsSfp;
                            newSfp.ShowInCE = sfp.ShowInCE;

                            // Skips a copy that is already present, using List.Contains, which
                            // compares entries with RawSfpModel's Equals.
                            if (!sfpDrivers.Contains(newSfp))
                            {
                                sfpDrivers.Add(newSfp);
                            }
                        }
                    }
                }

                return sfpDrivers;
            }
        }
        #endregion

        public void DriverUpdateRequest()
        {
            if (DriverUpdateAction == null)
            {
                return;
            }

            // Clearing sets NeedToDiscover on each provider, so the two getters below rescan
            // instead of returning cached lists.
            mIviDrivers.Clear();
            mOriginalSfpDrivers.Clear();
            mNewSfpDrivers.Clear();

            // IVI drivers are rediscovered first, and GetAllSfpDrivers then uses that fresh list
            // when it matches SFPs by ProgId.
            var drivers = GetAllIviDrivers();
            var sfps = GetAllSfpDrivers();

            DriverUpdateAction(drivers, sfps);
        }

        private Action<IEnumerable<RawDriverModel>, IEnumerable<RawSfpModel>> DriverUpdateAction { get; set; }

        public int WaitTimeMilliseconds { get; set; }

        /// <summary>
        /// When this is empty, MonitorIviConfig asks the IVI configuration store COM object for its
        /// master location instead.
        /// </summary>
        public string ConfigStorePath { get; set; }

        public void Initialize()
        {
        }


        public void StartBackgroundProcessing(CancellationToken token)
        {
            // Returns at once; the monitor runs on a task and stops when the token is cancelled.
            Task.Factory.StartNew(() => MonitorIviConfig(token), token);
        }

        private void MonitorIviConfig(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var configFilePath = ConfigStorePath;
                    if (string.IsNullOrEmpty(configFilePath))
                    {
                        var coStore = new Ivi.ConfigServer.Interop.IviConfigStore(); // the store class EBC90D48-10D2-4E40-AE35-C993E127B815 (a COM activation by CLSID aborts Mono)
                        configFilePath = coStore.MasterLocation;
                    }

                    var directory = Path.GetDirectoryName(configFilePath);
                    var file = Path.GetFileName(configFilePath);
                    var fullPath = Path.Combine(directory, file);

                    // Starting far in the past makes the first poll that finds the file trigger an
                    // update. A missing file reports a time in 1601, which is not later, so
                    // nothing happens until the file exists.
                    var previousWriteTime = new DateTime(2000, 1, 1);

                    // WaitOne returns true when the token is cancelled, which ends this loop.
                    // Otherwise it times out after WaitTimeMilliseconds and the file is checked.
                    while (!token.WaitHandle.WaitOne(WaitTimeMilliseconds))
                    {
                        try
                        {
                            var dateModified = File.GetLastWriteTime(fullPath);

                            if (dateModified <= previousWriteTime)
                            {
                                continue;
                            }

                            // if file has been written recently, wait one second and check again
                            while (dateModified > previousWriteTime)
                            {
                                // Waits until two reads one second apart agree, so a store still
                                // being written is not parsed mid-write. A file last written at t
                                // reads t, then t again a second later, and the update runs.
                                Thread.Sleep(1000);
                                previousWriteTime = dateModified;

                                dateModified = File.GetLastWriteTime(fullPath);
                            }

                            // Runs on the monitor task, so discovery and publishing happen off the
                            // caller's thread.
                            DriverUpdateRequest();
                        }
                        catch (Exception ex)
                        {
                            if (mLogger != null)
                            {
                                mLogger.LogError("Exception during parse of IVI config store: ", ex);
                            }

                            // Backs off for five seconds after a failed update.
                            Thread.Sleep(5000);

                            if (previousWriteTime != DateTime.MinValue)
                            {
                                // Moving the remembered time back one second makes the next poll
                                // see the file as newer and retry the update.
                                previousWriteTime = previousWriteTime.AddSeconds(-1);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (mLogger != null)
                    {
                        mLogger.LogError("Exception during handling of IVI config store: ", ex);
                    }
                    // A failure while resolving the path restarts the outer loop after five
                    // seconds, with the remembered write time reset.
                    Thread.Sleep(5000);
                }
            }
        }
    }
}
