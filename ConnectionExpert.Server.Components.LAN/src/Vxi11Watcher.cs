using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.LAN {
	/// <summary>
	/// Monitors VXI-11 to find and manage instruments for VXI-11 lxi models.
	/// </summary>
	public class Vxi11Watcher : IDisposable {
		private static object s_eventLockObject = new object();
		protected static bool s_monitoring = false;
		int mDiscoveryTimeMs = -1;
		IInstrumentDiscoveryEngine mEngine;
		ILogger mLogger;
		IInstrumentRepository mRepository;
		IConfigDll mConfig;
		Timer mWatchTimer;

		Dictionary<string, ModelDeviceTcpip> _nonVxiPmapResponders = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
		private readonly object _nonVxiPmapRespondersLock = new object();

		public Vxi11Watcher(IServiceProvider serviceProvider, IInstrumentRepository model, IInstrumentDiscoveryEngine engine, ILoggerFactory loggerFactory) {
			if (model == null) {
				throw new ArgumentNullException(nameof(model));
			}
			if (engine == null) {
				throw new ArgumentNullException(nameof(engine));
			}
			if (loggerFactory == null) {
				throw new ArgumentNullException(nameof(loggerFactory));
			}
			this.mRepository = model;
			this.mEngine = engine;
			this.mConfig = serviceProvider.GetService<IConfigDll>(IoAgentModuleTcpip.GetAgentId());
			mLogger = loggerFactory.CreateLogger<Vxi11Watcher>();
			this.mWatchTimer = new Timer(PollVxi11);
		}

		#region public
		public bool IsMonitoring {
			get {
				return Vxi11Watcher.s_monitoring;
			}
		}

		/// <summary>
		/// Milliseconds to wait after last broadcast before running discovery engine
		/// </summary>
		public int DiscoveryTimeMs {
			get {
				return mDiscoveryTimeMs;
			}
			set {
				if (value != mDiscoveryTimeMs) {
					lock (s_eventLockObject) {
						if (value <= 0) {
							mDiscoveryTimeMs = -1;
						}
						else {
							mDiscoveryTimeMs = value;
						}
						// change monitor schedule
						if (s_monitoring) {
							mWatchTimer.Change(mDiscoveryTimeMs, Timeout.Infinite);
						}
					}
				}
			}
		}

		/// <summary>
		/// Begin injecting records from VXI-11, and discoveras necessary
		/// </summary>
		public virtual void StartMonitoringVxi11(int discoveryTimeMs) {

			ModelInterfaceTcpip tcpipIntf = GetDefaultInterface();
			if (tcpipIntf != null) {
				mLogger.LogInformation(string.Format("AutoPollForDevices {0} (controls VXI-11 polling).", tcpipIntf.AutoPollForDevices));
			}

			lock (s_eventLockObject) {
				if (Vxi11Watcher.s_monitoring) {
					return;
				}
				Vxi11Watcher.s_monitoring = true;
				DiscoveryTimeMs = discoveryTimeMs;
				mWatchTimer.Change(0, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Stop injecting records, and stop calling discovery engine due to elapsed time.
		/// </summary>
		public virtual void StopMonitoringVxi11() {
			lock (s_eventLockObject) {
				Vxi11Watcher.s_monitoring = false;
				mWatchTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Adds any VXI-11 instruments on the default TCPIP interface that are not currently in the model; updates 'deleted' and 'failed' state of those that are in the model.
		/// </summary>
		/// <param name="defaultTcpipIntf">Default TCPIP interface whose VXI-11 devices are checked</param>
		/// <param name="verifyNonResponders">Currently unused</param>
		void AddUpdateVxi11Devices(ModelInterfaceTcpip defaultTcpipIntf, bool verifyNonResponders) {

			if (defaultTcpipIntf == null) {
				return;
			}

			ModelDeviceTcpip[] pmapResponders = FindPmapResponders(defaultTcpipIntf, mConfig, mRepository);
			var vxi11 = GetVxi11InstrSet(pmapResponders);

			foreach (ModelDeviceTcpip instr in vxi11.RespondersNotInModel) {
				if (!instr.Deleted && !instr.Failed) {
					mEngine.Verify(instr);
					mLogger.LogInformation(string.Format("{0}: New VXI-11 probe response from {1}.", "Lan.AddUpdateVxi11Devices", instr));
				}
			}
			foreach (ModelDeviceTcpip instr in vxi11.InModelNotInResponder) {
				if (!instr.IsMdnsVerified) {
					ModelElement clone = instr.Clone();
					mEngine.Verify(clone);
					mLogger.LogInformation(string.Format("{0}: {1} did not respond to VXI-11 probe.", "Lan.AddUpdateVxi11Devices", instr));
				}
			}
		}

		/// <summary>
		/// Report/get the set of lxi instruments on intf that are listeners to the interface,
		/// but not in the model.
		/// Currently implemented only for the default TCPIP interface.
		/// </summary>
		/// <param name="intf"></param>
		/// <returns></returns>
		public IEnumerable<ModelElement> GetNewResponderInstruments(ModelInterface intf) {

			var ret = new List<ModelElement>();
			ModelInterfaceTcpip defaultIntf = GetDefaultInterface();
			if (defaultIntf != null && defaultIntf.IsEquivalent(intf)) {
				
				var responders = FindPmapResponders(defaultIntf, mConfig, mRepository);
				if (responders != null) {
					var vxi11 = GetVxi11InstrSet(responders);
					ret.AddRange(vxi11.RespondersNotInModel);
				}
			}
			return ret;
		}

		public void Dispose() {
			mWatchTimer.Dispose();
		}
		#endregion

		#region event methods
		/// <summary>
		/// Retrieves VXI-11 instruments on the TCPIP0 interface, and sends them to engine; continues monitoring
		/// VXI-11, separated by DiscoveryTimeMs, if monitoring is enabled.
		/// </summary>
		/// <param name="unusedContext"></param>
		void PollVxi11(object unusedContext) {

			ModelInterfaceTcpip defaultTcpipIntf = GetDefaultInterface();
			if (defaultTcpipIntf != null && defaultTcpipIntf.AutoPollForDevices) {
				AddUpdateVxi11Devices(defaultTcpipIntf, true);
			}
			lock (s_eventLockObject) {
				if (Vxi11Watcher.s_monitoring) {
					mWatchTimer.Change(DiscoveryTimeMs, Timeout.Infinite);
				}
			}
		}

		/// <summary>
		/// Marks devices as verified when a matching VXI-11 device is already in the model.
		/// </summary>
		/// <param name="devices"></param>
		void MarkInModelDevices(IEnumerable<ModelDevice> devices, IInstrumentRepository model) {

			var pmapResponders = model.GetDevices()
				.Where(i => i is ModelDeviceTcpip && ((ModelDeviceTcpip)i).Protocol == Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.Vxi11.ToString())
				.Select(i => i as ModelDeviceTcpip)
				.ToArray();

			Dictionary<string, ModelDeviceTcpip> pmapTable = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
			foreach (ModelDeviceTcpip modelPmap in pmapResponders) {
				if (!modelPmap.Failed && !modelPmap.Deleted) {
					if (!pmapTable.ContainsKey(modelPmap.IpAddressString)) {
						pmapTable.Add(modelPmap.IpAddressString, modelPmap);
					}
				}
			}

			// find matching instruments in model and mark them
			foreach (ModelDevice device in devices) {
				ModelDeviceTcpip lanDevice = device as ModelDeviceTcpip;
				if (lanDevice != null) {
					if (pmapTable.ContainsKey(lanDevice.IpAddressString)) {
						device.Verified = true;
					}
				}
			}
		}

		void PruneNonresponders(IEnumerable<ModelDevice> pmapResponders) {
			Dictionary<string, ModelDeviceTcpip> respMap = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
			foreach (ModelDevice dev in pmapResponders) {
				ModelDeviceTcpip intf = dev as ModelDeviceTcpip;
				if (intf != null && _nonVxiPmapResponders.ContainsKey(intf.IpAddressString) && !respMap.ContainsKey(intf.IpAddressString)) {
					respMap.Add(intf.IpAddressString, intf);
				}
			}

			// these were not in the response list, so forget about them
			_nonVxiPmapResponders.Clear();
			
			// remember these, since they were not responsive; default to failed
			_nonVxiPmapResponders = respMap;
		}

		/// <summary>
		/// Calls through to instrument configuration layer to find the VXI-11 portmap responders on the interface.
		/// </summary>
		/// <param name="intf"></param>
		/// <param name="hw"></param>
		/// <param name="model"></param>
		/// <returns></returns>
		protected virtual ModelDeviceTcpip[] FindPmapResponders(ModelInterface intf, IConfigDll hw, IInstrumentRepository model) {

			List<ModelDeviceTcpip> pmapResponders = new List<ModelDeviceTcpip>();
			if (hw == null) {
				return pmapResponders.ToArray();
			}

			hw.InitializeDll();

			// discovers VXI-11 devices on the given interface
			IEnumerable<ModelDevice> devices = hw.GetAvailableDevices(intf);
			
			if (devices == null) {
				hw.UninitializeDll();
				return pmapResponders.ToArray();
			}

			lock (_nonVxiPmapRespondersLock) {
				MarkInModelDevices(devices, model);
				PruneNonresponders(devices);

				foreach (var dev in devices) {
					ModelDeviceTcpip tcpipDevice = dev as ModelDeviceTcpip;
					// these did not respond before, so mark them as failed
					if (_nonVxiPmapResponders.ContainsKey(tcpipDevice.IpAddressString)) {
						tcpipDevice.Failed = true;
						tcpipDevice.FailedReason = "No VXI-11 probe response from Pmap Candidate.";
					}
				}

				hw.UninitializeDll();

				foreach (ModelDeviceTcpip dev in devices) {
					if (!dev.Failed) {
						pmapResponders.Add(dev);
					}
					else if (!_nonVxiPmapResponders.ContainsKey(dev.IpAddressString)) {
						_nonVxiPmapResponders.Add(dev.IpAddressString, dev);
					}
				}
			}

			return pmapResponders.ToArray();
		}

		/// <summary>
		/// Sends new responders to the discovery engine and, if specified by caller, sends non-responders
		/// still listed in the model with a failure state.
		/// </summary>
		/// <param name="responders"></param>
		/// <param name="model"></param>
		/// <param name="engine"></param>
		/// <param name="verifyNonResponders"></param>
		void RequestModelUpdates(ModelDeviceTcpip[] responders, IInstrumentRepository model, IInstrumentDiscoveryEngine engine, bool verifyNonResponders) {

			if (responders == null) {
				return;
			}

			// get only Tcpip/vxi-11
			var modelResponders = model.GetDevices()
				.Where(i => i is ModelDeviceTcpip && ((ModelDeviceTcpip)i).Protocol == Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.Vxi11.ToString())
				.Select(i => i as ModelDeviceTcpip)
				.ToArray();

			// take only enabled responders
			Dictionary<string, ModelDeviceTcpip> enabledResponders = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
			foreach (ModelDeviceTcpip foundDevice in responders) {
				if (!foundDevice.Failed && !foundDevice.Deleted) {
					if (!enabledResponders.ContainsKey(foundDevice.IpAddressString)) {
						enabledResponders.Add(foundDevice.IpAddressString, foundDevice);
					}
				}
			}

			// Mark enabled responders that are already in the model as "deleted"
			foreach (ModelDeviceTcpip modelDevice in modelResponders) {
				if (enabledResponders.ContainsKey(modelDevice.IpAddressString)) {
					enabledResponders[modelDevice.IpAddressString].Deleted = true;
				}
			}

			// Send all found, non-deleted devices to the discovery engine
			foreach (ModelDeviceTcpip foundDevice in responders) {
				if (!foundDevice.Deleted && !foundDevice.Failed) {
					engine.Verify(foundDevice);
					mLogger.LogInformation(string.Format("{0}: New VXI-11 probe response from {1}.", "Lan.RequestModelUpdates", foundDevice));
				}
			}

			// Send all enabled nonresponders to the discovery engine with verification failure conditions added
			if (verifyNonResponders) {
				foreach (ModelDeviceTcpip modelDevice in modelResponders) {
					if (!enabledResponders.ContainsKey(modelDevice.IpAddressString) && !modelDevice.IsMdnsVerified) {
						ModelElement clone = modelDevice.Clone() as ModelElement;
						clone.Failed = true;
						clone.FailedReason = "Device did not respond to VXI-11 probe.";
						engine.Verify(clone);
						mLogger.LogInformation(string.Format("{0}: {1} did not respond to VXI-11 probe.", "Lan.RequestModelUpdates", modelDevice));
					}
				}
			}
		}

		ModelInterfaceTcpip GetDefaultInterface() {
			// network instrument should be (usually for sure) associated with TCPIP0 interface
			// so the following call will look for instruments on the network and associate them
			// with TCPIP0
			ModelInterfaceTcpip defaultTcpipIntf = mRepository.GetInterfaces().Where((i) => i.VisaNameMatches("TCPIP0")).ToArray().FirstOrDefault() as ModelInterfaceTcpip;
			// if there is no TCPIP0, we choose the first TCPIP interface
			if (defaultTcpipIntf == null) {
				defaultTcpipIntf = mRepository.GetInterfaces().Where((i) => i.VisaName.StartsWith("TCPIP", StringComparison.InvariantCultureIgnoreCase)).ToArray().FirstOrDefault() as ModelInterfaceTcpip;
			}
			return defaultTcpipIntf;
		}

		private Vxi11InstrumentsSet GetVxi11InstrSet(ModelDeviceTcpip[] pmapResponders) {

			Vxi11InstrumentsSet ret = new Vxi11InstrumentsSet();

			if (pmapResponders != null) {
				// get only Tcpip/vxi-11 model elements in the model
				var modelDevices = mRepository.GetDevices()
					.Where(i => i is ModelDeviceTcpip && ((ModelDeviceTcpip)i).Protocol == Keysight.GartaLin.Connectivity.MdnsBrowser.LxiMdnsServiceType.Vxi11.ToString())
					.Select(i => i as ModelDeviceTcpip)
					.ToArray();

				var enabledResponders = new Dictionary<string, ModelDeviceTcpip>(StringComparer.OrdinalIgnoreCase);
				foreach (ModelDeviceTcpip foundDevice in pmapResponders) {
					if (!foundDevice.Failed && !foundDevice.Deleted && !enabledResponders.ContainsKey(foundDevice.IpAddressString)) {
						enabledResponders.Add(foundDevice.IpAddressString, foundDevice);
					}
				}

				// Responders in the model (mark deleted and add to in-model / responder list)
				// In-model but not a responder, add to in-model / not-responder list
				foreach (ModelDeviceTcpip modelDevice in modelDevices) {
					if (enabledResponders.ContainsKey(modelDevice.IpAddressString)) {
						ModelDeviceTcpip foundInstr = enabledResponders[modelDevice.IpAddressString];
						foundInstr.Deleted = true;
						ret.AddRespondersInModel(foundInstr);
					}
					else {
						ret.AddInModelNotInResponder(modelDevice);
					}
				}
				// Check the responder list for instruments not in the model
				foreach (ModelDeviceTcpip foundDevice in pmapResponders) {
					if (!foundDevice.Deleted && !foundDevice.Failed) {
						ret.AddRespondersNotInModel(foundDevice);
					}
				}
			}
			return ret;
		}
		#endregion

		#region helper classes
		class Vxi11InstrumentsSet {
			List<ModelDeviceTcpip> _responderNotInModel = new List<ModelDeviceTcpip>();
			List<ModelDeviceTcpip> _inModelNotInResponder = new List<ModelDeviceTcpip>();
			List<ModelDeviceTcpip> _respondersInModel = new List<ModelDeviceTcpip>();

			public IEnumerable<ModelDeviceTcpip> RespondersNotInModel {
				get {
					return _responderNotInModel;
				}
			}
			public IEnumerable<ModelDeviceTcpip> InModelNotInResponder {
				get {
					return _inModelNotInResponder;
				}
			}
			public IEnumerable<ModelDeviceTcpip> RespondersInModel {
				get {
					return _respondersInModel;
				}
			}

			public void AddRespondersNotInModel(ModelDeviceTcpip instr) {
				if (instr != null) {
					_responderNotInModel.Add(instr);
				}
			}
			public void AddInModelNotInResponder(ModelDeviceTcpip instr) {
				if (instr != null) {
					_inModelNotInResponder.Add(instr);
				}
			}
			public void AddRespondersInModel(ModelDeviceTcpip instr) {
				if (instr != null) {
					_respondersInModel.Add(instr);
				}
			}
		}
		#endregion
	}
}
