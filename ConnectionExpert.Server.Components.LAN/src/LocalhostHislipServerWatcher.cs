/*
 * Periodically finds HiSLIP servers reachable on the local machine and hands each one to the
 * discovery engine for verification. Each pass runs on a background task until the cancellation
 * token fires. A pass first snapshots the repository's local-HiSLIP devices and empties the
 * pending list. It then adds candidates from PXI devices in the repository and from the native
 * registration and running-instance queries. Finally it marks snapshot entries that were not found
 * again as deleted and sends everything pending to Verify. mLastHislipServerList and
 * mCurrentHislipServerList carry state between these steps, so the four calls in the loop must
 * keep their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Newtonsoft.Json;

namespace ConnectionExpert.Server.Components.LAN
{
    public class LocalhostHislipServerWatcher: IDisposable
    {
        private readonly ConnectionExpert.Server.Framework.IInstrumentRepository mModel;
        private readonly Connectivity.Common.ILogger mLogger;
        private readonly System.IServiceProvider mServiceProvider;
        /// <summary>
        /// Replaced from configuration when discovery starts; the value -1 there means waiting
        /// without a time limit between passes.
        /// </summary>
        private int mDiscoveryInterval = 15000;

        /// <summary>
        /// Local-HiSLIP devices already in the repository at the start of the current pass; entries
        /// not rediscovered in that pass are later marked deleted.
        /// </summary>
        private List<ModelDeviceTcpip> mLastHislipServerList = new List<ModelDeviceTcpip>();
        /// <summary>
        /// Models found during the current pass, plus clones of those found to be gone; every entry
        /// is sent to Verify at the end of the pass.
        /// </summary>
        private List<ModelDeviceTcpip> mCurrentHislipServerList = new List<ModelDeviceTcpip>();

        [System.Runtime.InteropServices.DllImport(mZEDLibraryName, EntryPoint = "#45", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int GetHislipServerRegistration(StringBuilder sb, UIntPtr sbSize, ref UIntPtr retCount);
        [System.Runtime.InteropServices.DllImport(mZEDLibraryName, EntryPoint = "#47", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int GetRunningHislipServerInstances(StringBuilder sb, UIntPtr sbSize, ref UIntPtr retCount);
        [System.Runtime.InteropServices.DllImport(mZEDLibraryName, EntryPoint = "#50", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int IsLocalHislipServerAlive(string deviceName, int port);
        [System.Runtime.InteropServices.DllImport(mZEDLibraryName, EntryPoint = "#55", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern void SearchHislipServerRegistration();
        [System.Runtime.InteropServices.DllImport(mZEDLibraryName, EntryPoint = "#49", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int IsExistPotentialHardwareHislipServer(string deviceName);
        private const string mZEDLibraryName = "HislipZEDCommon.dll";
        /// <summary>
        /// Prefix of every generated remote name; running instances whose device name lacks it are
        /// ignored.
        /// </summary>
        private const string mHislipAddressPrefix = "hislip_";
        private const string mPxiVisaAddressSeparator = "::";
        private const string mPxiSeparatorReplacement = "_";
        private const string mPxiAddressSuffix = "_INSTR";

        private bool disposedValue;

        /// <summary>
        /// Each dependency is required, and a null argument throws before any field is set.
        /// </summary>
        public LocalhostHislipServerWatcher(System.IServiceProvider serviceProvider, ConnectionExpert.Server.Framework.IInstrumentRepository model, ILoggerFactory loggerFactory)
        {
            
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }
            mServiceProvider = serviceProvider;
            mModel = model;
            this.mLogger = loggerFactory.CreateLogger<LocalhostHislipServerWatcher>();
        }

        /// <summary>
        /// Returns at once and does not keep the task, so the caller can stop discovery only by
        /// cancelling the token; a token already cancelled keeps the task from running at all.
        /// </summary>
        public void StartDiscoveringLocalhostHislipServer(CancellationToken cancelToken)
        {
            var task = Task.Factory.StartNew(() =>
            {
                var myconfig = mServiceProvider.GetService<IConfiguration>();
                mDiscoveryInterval = myconfig.TimedDiscoveryLocalHislipMs();
                // Zero or negative means one pass followed by an endless wait, since WaitOne(-1)
                // blocks until the token is cancelled.
                if (mDiscoveryInterval <= 0)
                {
                    mDiscoveryInterval = -1;
                }
                // Positive values below ten seconds are raised: 4000 becomes 10000, while 25000 is
                // kept as is.
                int kMinDiscoveryInterval = 10000;
                if (mDiscoveryInterval > 0)
                {
                    if (mDiscoveryInterval < kMinDiscoveryInterval)
                        mDiscoveryInterval = kMinDiscoveryInterval;
                }

                WaitHandle cancel = cancelToken.WaitHandle;
                mLogger.LogInformation("start to discover localhost hislip server instruments");
                // The body runs before the first wait, so a pass happens immediately; WaitOne
                // returns true once the token is cancelled, which ends the loop.
                do
                {
                    try
                    {
                        InitLocalHislipDiscovery();
                        //Discover the hardware hislip server
                        DiscoverHardwareServer();
                        //Discover the software hislip server
                        DiscoverSoftwareServer();
                        //Process the discovery list
                        ProcessServerList();
                    }
                    catch (Exception e)
                    {
                        // A failure in any step is logged and abandons the rest of that pass,
                        // including ProcessServerList; the next pass starts again from a fresh
                        // snapshot.
                        e.Handle(mLogger, "");
                    }
                    
                } while (!cancel.WaitOne(mDiscoveryInterval));
                return;
            }, cancelToken);
        }

        private void InitLocalHislipDiscovery()
        {
            // Rebuilt from the repository each pass rather than carried over, and the pending list
            // is emptied so candidates from the previous pass are not verified again.
            mLastHislipServerList = mModel.GetDevices().Where(i => i is ModelDeviceTcpip && (i as ModelDeviceTcpip).DetailsSource.Equals(ModelDeviceTcpip.DetailsSourceLocalHislip)).
                Select(i => i as ModelDeviceTcpip).ToList();
            mCurrentHislipServerList.Clear();
        }

        private void ProcessServerList()
        {
            // Matching is by RemoteName only. Example: the snapshot holds hislip_A and hislip_B,
            // and this pass found only hislip_A; hislip_B is marked deleted, a clone is appended,
            // and Verify receives both.
            List<ModelDeviceTcpip> toDelete = mLastHislipServerList.Where(s => !mCurrentHislipServerList.Any(c => c.RemoteName == s.RemoteName)).ToList();
            for(var index = 0; index < toDelete.Count; index++)
            {
                // The flag is set on the object held by the repository, and the clone taken after
                // it is what gets verified.
                toDelete[index].Deleted = true;
                mCurrentHislipServerList.Add(toDelete[index].Clone() as ModelDeviceTcpip);
            }

            //Send to verify server list
            IInstrumentDiscoveryEngine de = mServiceProvider.GetService<IInstrumentDiscoveryEngine>();
            foreach (ModelDeviceTcpip hislipModel in mCurrentHislipServerList)
            {
                // Verify is called once per entry, including deleted clones and any duplicates
                // queued by several regex matches.
                de.Verify(hislipModel);
            }
        }

        /// <summary>
        /// Example: PXI0::5-0.0::INSTR becomes PXI0_5-0.0_INSTR after the separator replacement and
        /// PXI0_5-0.0 once the suffix is dropped; an address without the suffix only gets the
        /// replacement.
        /// </summary>
        private string ConvertPxiAddressToHislipSubAddress(string pxiAddress)
        {
            //convert 1.1.1::INSTR -->1.1.1
            string address = pxiAddress.Replace(mPxiVisaAddressSeparator, mPxiSeparatorReplacement);
            if (address.EndsWith(mPxiAddressSuffix))
            {
                return address.Substring(0, address.Length - mPxiAddressSuffix.Length);
            }
            else
            {
                return address;
            }
        }
        private void DiscoverHardwareServer()
        {
            // Only PXI devices are candidates here; other repository devices never become hardware
            // HiSLIP models.
            var devicelist = mModel.GetDevices().Where(d => d.IsPxi()).ToArray().Select(x => x as ModelDevice);
            bool bInit = false;
            foreach(ModelDevice device in devicelist)
            {

                string modelnumber = "";
                string visaaddress = "";
                string manufacturer = "";
                if(device.HasProperty("ModelNumber"))
                    modelnumber = device.Properties["ModelNumber"]?.ToString();
                if(device.HasProperty("Manufacturer"))
                    manufacturer = device.Properties["Manufacturer"]?.ToString();
                visaaddress = device.VisaName;
                // Devices without a model number or VISA name are skipped. A device with an
                // AddressFormat property is skipped unless its text is exactly 3, while a device
                // without that property goes on.
                if (!string.IsNullOrEmpty(modelnumber) && !string.IsNullOrEmpty(visaaddress))
                {
                    if (device.HasProperty("AddressFormat"))
                    {
                        if (device.Properties["AddressFormat"].ToString() != "3")
                        {
                            continue;
                        }
                    }

                    string hislipaddress = mHislipAddressPrefix + ConvertPxiAddressToHislipSubAddress(visaaddress);
                    // The native search is started lazily, at most once per pass, only when some
                    // device reaches this point, and always before the first existence check.
                    if (!bInit)
                    {
                        InitSearchingHardwareServer();
                        bInit = true;
                    }
                    if (HasPotentialHardwareHislipServer(hislipaddress))
                    {
                        // ServerID stays empty for hardware servers; the PXI device's key and
                        // parent tie the model to the hardware it came from.
                        ModelDeviceTcpip hislipModel = GenerateLocalHislipModel(hislipaddress, manufacturer, modelnumber);
                        hislipModel.ServerID = string.Empty;
                        hislipModel.HardwareServerKey = device.InstrumentKey;
                        hislipModel.HardwareParentHashKey = device.ParentId;
                        SendToVerifyList(hislipModel);
                    }
                }
            }
        }

        private void DiscoverSoftwareServer()
        {
            HislipServerListFromJson serverList = GetRegisteredHislipServerList();
            // Returning here also skips running-instance matching, because that matching needs the
            // registered server list.
            if (serverList == null || serverList.HislipServerList == null)
            {
                return;
            }

            //Servers advertised under a fixed device name
            foreach (HislipServerInfo server in serverList.HislipServerList)
            {
                // Advertised servers are queued by name alone, without checking that an instance
                // is running.
                if (server.IsSoftwareServer && !string.IsNullOrEmpty(server.AdvertiseAs))
                {
                    ModelDeviceTcpip hislipModel = GenerateLocalHislipModel(mHislipAddressPrefix + server.AdvertiseAs, server.Manufacturer, server.Model);
                    hislipModel.ServerID = server.ServerID;
                    hislipModel.IsAdvertiseAsDevice4HislipSoftware = true;
                    SendToVerifyList(hislipModel);
                }
            }

            //Running instances matched against the registered servers
            RunningHislipInstanceListFromJson runningList = GetRunningHislipList();
            if (runningList == null || runningList.RunningHislipInstanceList == null)
            {
                return;
            }

            foreach (RunningHislipInstance instance in runningList.RunningHislipInstanceList)
            {
                string deviceName = instance.DeviceName;
                // Example: instance hislip_ABC12 gives subName ABC12, and a server whose
                // ModelRegEx is ABC\d+ matches it through the anchored pattern ^ABC\d+$, so
                // partial matches do not count.
                if (!string.IsNullOrEmpty(deviceName) && deviceName.StartsWith(mHislipAddressPrefix))
                {
                    string subName = deviceName.Substring(mHislipAddressPrefix.Length);
                    foreach (HislipServerInfo server in serverList.HislipServerList)
                    {
                        // Every matching server queues its own model, so one instance can be
                        // queued more than once. An invalid ModelRegEx throws, which ends the pass
                        // in the loop's catch.
                        if (server.IsSoftwareServer && !string.IsNullOrEmpty(server.ModelRegEx)
                            && new Regex("^" + server.ModelRegEx + "$").IsMatch(subName))
                        {
                            ModelDeviceTcpip hislipModel = GenerateLocalHislipModel(deviceName, server.Manufacturer, server.Model);
                            hislipModel.ServerID = server.ServerID;
                            hislipModel.IsAdvertiseAsDevice4HislipSoftware = false;
                            SendToVerifyList(hislipModel);
                        }
                    }
                }
            }
        }

        private HislipServerListFromJson GetRegisteredHislipServerList()
        {
            UIntPtr requiredSize = UIntPtr.Zero;
            // The first call passes no buffer in order to learn the required size; a nonzero
            // result or a zero size yields null. Example: a reported size of 200 gives a
            // 201-character buffer for the second call.
            if (GetHislipServerRegistration(null, UIntPtr.Zero, ref requiredSize) == 0 && requiredSize.ToUInt32() > 0)
            {
                int bufferSize = (int)requiredSize.ToUInt32() + 1;
                StringBuilder sb = new StringBuilder(bufferSize);
                UIntPtr retCount = UIntPtr.Zero;
                GetHislipServerRegistration(sb, new UIntPtr((uint)bufferSize), ref retCount);
                return JsonConvert.DeserializeObject<HislipServerListFromJson>(sb.ToString());
            }
            return null;
        }

        private RunningHislipInstanceListFromJson GetRunningHislipList()
        {
            UIntPtr requiredSize = UIntPtr.Zero;
            // Uses the same two-call sizing as GetRegisteredHislipServerList, then deserializes
            // the text into the running-instance list.
            if (GetRunningHislipServerInstances(null, UIntPtr.Zero, ref requiredSize) == 0 && requiredSize.ToUInt32() > 0)
            {
                int bufferSize = (int)requiredSize.ToUInt32() + 1;
                StringBuilder sb = new StringBuilder(bufferSize);
                UIntPtr retCount = UIntPtr.Zero;
                GetRunningHislipServerInstances(sb, new UIntPtr((uint)bufferSize), ref retCount);
                return JsonConvert.DeserializeObject<RunningHislipInstanceListFromJson>(sb.ToString());
            }
            return null;
        }

        private void SendToVerifyList(ModelDeviceTcpip element)
        {
            // Only queues the model; nothing reaches the discovery engine until ProcessServerList
            // runs.
            mCurrentHislipServerList.Add(element);
        }

        private ModelDeviceTcpip GenerateLocalHislipModel(string hislipAddress, string manufacturer = "", string model = "")
        {
            ModelDeviceTcpip hislipModel = new ModelDeviceTcpip();
            hislipModel.HostName = "localhost";
            hislipModel.IpAddressString = "127.0.0.1";
            // An empty manufacturer or model leaves the ModelDeviceTcpip defaults untouched.
            if (!string.IsNullOrEmpty(manufacturer))
            {
                hislipModel.Manufacturer = manufacturer;
            }
            if (!string.IsNullOrEmpty(model))
            {
                hislipModel.ModelNumber = model;
            }
            hislipModel.IsMdnsVerified = false;
            hislipModel.AgentName = IoAgentModuleTcpip.GetAgentId();
            hislipModel.Description = "";
            hislipModel.DetailsSource = ModelDeviceTcpip.DetailsSourceLocalHislip;
            hislipModel.Protocol = "HISlip";
            hislipModel.StaticallyDefined = true;
            hislipModel.FavoriteConnection = true;
            hislipModel.Port = 4880;
            hislipModel.RemoteName = hislipAddress;
            hislipModel.Deleted = false;
            hislipModel.Failed = false;

            // The first interface whose VISA name matches TCPIP0 becomes the parent; if there is
            // none, Parent is null and ParentId is empty.
            ModelInterfaceTcpip tcpipInterface = mModel.GetInterfaces().Where(i => i.VisaNameMatches("TCPIP0")).ToArray().FirstOrDefault() as ModelInterfaceTcpip;
            hislipModel.Parent = tcpipInterface;
            hislipModel.ParentId = tcpipInterface == null ? string.Empty : tcpipInterface.PersistentId;
            return hislipModel;
        }

        #region IDisposable Support
        /// <summary>
        /// Only records that disposal happened; no task or native resources are released here, and
        /// the discovery loop stops only through its cancellation token.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true); 
        }
        #endregion
        public static bool IsLocalhostHislipServerAlive(string deviceName)
        {
            // Any nonzero native result counts as alive; the port is fixed at 4880, matching the
            // generated models.
            return IsLocalHislipServerAlive(deviceName, 4880) == 0 ? false : true;
        }
       
        public static bool HasPotentialHardwareHislipServer(string deviceName)
        {
            // Any nonzero native result means a server may exist under this name.
            return IsExistPotentialHardwareHislipServer(deviceName) == 0 ? false : true;
        }

        public static void InitSearchingHardwareServer()
        {
            SearchHislipServerRegistration();
        }
            
    }
}
