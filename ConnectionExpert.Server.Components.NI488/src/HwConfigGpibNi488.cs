/*
 * Discovers GPIB interfaces and devices and checks that configured model elements are still
 * present, as a configuration plug-in behind IConfigDll. Interfaces are listed through a native
 * configuration DLL. Devices are found or probed by opening a session on the parent interface
 * through a remote VISA client obtained from the injected factory. Each discovery and presence
 * check is routed through a replaceable delegate property that defaults to a private method, so
 * VerifyElement and the public Get methods use whatever implementation is currently set.
 * InitializeDll should run before discovery, because it loads the native side and registers this
 * driver's parameter names once in the nonconfig data.
 */
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Components.GPIB;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
namespace ConnectionExpert.Server.Components.NI488
{
	public class HwConfigGpibNi488 : IConfigDll
	{
		/// <summary>
		/// Rejects any null dependency up front, so later members can use the three collaborators
		/// without null checks.
		/// </summary>
		public HwConfigGpibNi488(INonconfigDataStore ncDataManager, IIORemoteClientFactory factory, ILoggerFactory loggerFactory)
		{
			if (ncDataManager == null)
			{
				throw new ArgumentNullException("ncDataManager");
			}
			if (factory == null)
			{
				throw new ArgumentNullException("factory");
			}
			if (loggerFactory == null)
			{
				throw new ArgumentNullException("loggerFactory");
			}
			this._nonconfigDataManager = ncDataManager;
			this._ioRemoteClientFactory = factory;
			this.mLogger = loggerFactory.CreateLogger<HwConfigGpibNi488>();
		}
		/// <summary>
		/// Lazily defaults to FindAvailableInterfaces. Assigning null restores the default on the
		/// next read, because the getter re-creates the delegate whenever the field is null.
		/// </summary>
		public HwConfigGpibNi488.GetAvailableInterfacesDelegate GetAvailableInterfacesProc
		{
			get
			{
				if (this._getAvailableInterfacesProc == null)
				{
					this._getAvailableInterfacesProc = new HwConfigGpibNi488.GetAvailableInterfacesDelegate(this.FindAvailableInterfaces);
				}
				return this._getAvailableInterfacesProc;
			}
			set
			{
				this._getAvailableInterfacesProc = value;
			}
		}
		/// <summary>
		/// Defaults to IsInterfacePresent. As with the other delegate properties, a null assignment
		/// reverts to the default on the next get.
		/// </summary>
		public HwConfigGpibNi488.IsInterfacePresentDelegate IsInterfacePresentProc
		{
			get
			{
				if (this._isInterfacePresentProc == null)
				{
					this._isInterfacePresentProc = new HwConfigGpibNi488.IsInterfacePresentDelegate(this.IsInterfacePresent);
				}
				return this._isInterfacePresentProc;
			}
			set
			{
				this._isInterfacePresentProc = value;
			}
		}
		/// <summary>
		/// Defaults to FindAvailableDevices and backs GetAvailableDevices.
		/// </summary>
		public HwConfigGpibNi488.GetAvailableDevicesDelegate GetAvailableDevicesProc
		{
			get
			{
				if (this._getAvailableDevicesProc == null)
				{
					this._getAvailableDevicesProc = new HwConfigGpibNi488.GetAvailableDevicesDelegate(this.FindAvailableDevices);
				}
				return this._getAvailableDevicesProc;
			}
			set
			{
				this._getAvailableDevicesProc = value;
			}
		}
		/// <summary>
		/// Defaults to IsDevicePresent and is only consulted by VerifyElement for devices whose
		/// parent interface auto-discovers.
		/// </summary>
		public HwConfigGpibNi488.IsDevicePresentDelegate IsDevicePresentProc
		{
			get
			{
				if (this._isDevicePresentProc == null)
				{
					this._isDevicePresentProc = new HwConfigGpibNi488.IsDevicePresentDelegate(this.IsDevicePresent);
				}
				return this._isDevicePresentProc;
			}
			set
			{
				this._isDevicePresentProc = value;
			}
		}
		public string AgentId
		{
			get
			{
				return IoAgentModuleGpibNi488.GetAgentId();
			}
		}
		public string TulipDriverName
		{
			get
			{
				return IoAgentModuleGpibNi488.GetTulipDriverName();
			}
		}
		public int GetAgentVersion()
		{
			return 0;
		}
		/// <summary>
		/// Registers the parameter list at most once per instance, and only when the store returns
		/// data; a null result leaves the flag false so a later call retries. The unmanaged DLL is
		/// initialized on every call, and the method always reports true.
		/// </summary>
		public bool InitializeDll()
		{
			bool result = true;
			if (!this._tulipParmsInitialized && this._nonconfigDataManager != null)
			{
				NonconfigData nonconfigData = this._nonconfigDataManager.GetNonconfigData();
				if (nonconfigData != null)
				{
					this.AddParamsEntry(nonconfigData);
					this._nonconfigDataManager.SaveNonconfigData(nonconfigData);
					this._tulipParmsInitialized = true;
				}
			}
			HwConfigGpibNi488.InitializeUnmanagedDll();
			return result;
		}
		public void UninitializeDll()
		{
			HwConfigGpibNi488.UninitializeUnmanagedDll();
		}
		public IEnumerable<ModelInterface> GetAvailableInterfaces()
		{
			return this.GetAvailableInterfacesProc();
		}
		public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
		{
			return this.GetAvailableDevicesProc(modelInterface);
		}
		/// <summary>
		/// Marks the element Verified and Failed first, so every early return leaves it failed
		/// unless a success branch clears Failed.
		/// </summary>
		public void VerifyElement(ModelElement element)
		{
			string logSource = "Ni488.VerifyElement";
			element.Verified = true;
			element.Failed = true;
			if (element is ModelInterfaceGpibNi488)
			{
				ModelInterfaceGpibNi488 thisInterface = element as ModelInterfaceGpibNi488;
				IEnumerable<ModelInterface> availableInterfaces = this.GetAvailableInterfaces();
				// On success, the hardware entry with the same board number is looked up and its
				// bus address and system-controller flag are copied onto the configured interface.
				// If no entry matches, the element stays not failed and keeps its values.
				if (this.IsInterfacePresentProc(thisInterface, availableInterfaces))
				{
					element.Failed = false;
					ModelInterfaceGpibNi488 foundInterface = (from v in availableInterfaces
					where ((ModelInterfaceGpibNi488)v).NiBoardNumber == thisInterface.NiBoardNumber
					select v).FirstOrDefault<ModelInterface>() as ModelInterfaceGpibNi488;
					if (foundInterface != null)
					{
						thisInterface.NiBoardNumber = foundInterface.NiBoardNumber;
						thisInterface.NiBusAddress = foundInterface.NiBusAddress;
						thisInterface.NiSystemController = foundInterface.NiSystemController;
						return;
					}
				}
				else
				{
					element.FailedReason = "The interface is not present";
				}
				return;
			}
			if (element is ModelDeviceGpib)
			{
				// A device is only verifiable through a parent of this agent's interface type. Any
				// other or missing parent fails with a reason.
				ModelInterfaceGpibNi488 parentInterface = null;
				ModelElement parent = element.Parent;
				if (parent != null)
				{
					parentInterface = (parent as ModelInterfaceGpibNi488);
				}
				if (parentInterface != null)
				{
					// When the interface does not auto-discover devices, the device is accepted
					// without probing the bus.
					if (parentInterface.AutoDiscoverDevices)
					{
						ModelDeviceGpib modelDeviceGpib = element as ModelDeviceGpib;
						int openSessionCount;
						if (this.IsDevicePresentProc(modelDeviceGpib, parentInterface, out openSessionCount))
						{
							element.Failed = false;
							modelDeviceGpib.OpenSessionCount = openSessionCount;
							if (openSessionCount > 0)
							{
								this.mLogger.LogInformation(string.Format("{0}: {1} is assumed present because it has {2} open session(s).", logSource, modelDeviceGpib.VisaName, openSessionCount));
							}
						}
						else
						{
							element.FailedReason = "This device is not present.";
						}
					}
					else
					{
						element.Failed = false;
					}
				}
				else
				{
					this.mLogger.LogInformation(string.Format("{0}: parentInterface is null", logSource));
					element.FailedReason = "The VISA interface for this device was not found.";
				}
				return;
			}
			// Elements that are neither this agent's interface nor a GPIB device end up failed
			// with an explanatory reason.
			this.mLogger.LogInformation(string.Format("{0}: {1} not a valid element", logSource, element.VisaName));
			element.FailedReason = "This is not a valid element for this agent.";
		}
		public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
		{
			return true;
		}
		/// <summary>
		/// The attribute lets the AccessViolationException catch below receive an access violation
		/// raised from the native calls instead of the process being torn down. Either catch
		/// returns whatever interfaces were collected before the failure.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		private IEnumerable<ModelInterface> FindAvailableInterfaces()
		{
			string logSource = "Ni488.FindAvailableInterfaces";
			List<ModelInterface> list = new List<ModelInterface>();
			try
			{
				int interfaceCount = HwConfigGpibNi488.GetInterfaceCount();
				for (int i = 0; i < interfaceCount; i++)
				{
					HwConfigGpibNi488.GpibNi488InterfaceInfo gpibNi488InterfaceInfo = default(HwConfigGpibNi488.GpibNi488InterfaceInfo);
					// A positive return is treated as success. Any other index is logged and
					// skipped, so the result can hold fewer entries than interfaceCount.
					if (HwConfigGpibNi488.GetInterfaceInfo(i, ref gpibNi488InterfaceInfo) > 0)
					{
						list.Add(new ModelInterfaceGpibNi488
						{
							NiBoardNumber = gpibNi488InterfaceInfo.boardNumber,
							NiBusAddress = gpibNi488InterfaceInfo.primaryAddress,
							NiSystemController = (gpibNi488InterfaceInfo.systemController != 0)
						});
					}
					else
					{
						this.mLogger.LogInformation(string.Format("{0} intfc:{1:d} GetInterfaceInfo:", logSource, i));
					}
				}
			}
			catch (AccessViolationException exception)
			{
				exception.Handle(this.mLogger, "");
			}
			catch (Exception ex)
			{
				ex.Handle(this.mLogger, "");
			}
			return list.ToArray();
		}
		/// <summary>
		/// Presence is decided by IsEquivalent against each listed entry of this agent's type. A
		/// null or foreign-type interfaceToCheck gives false, as does an empty list.
		/// </summary>
		private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent)
		{
			bool result = false;
			ModelInterfaceGpibNi488 wantedInterface = interfaceToCheck as ModelInterfaceGpibNi488;
			if (wantedInterface != null)
			{
				foreach (ModelInterface current in interfacesPresent)
				{
					ModelInterfaceGpibNi488 presentInterface = current as ModelInterfaceGpibNi488;
					if (presentInterface != null && presentInterface.IsEquivalent(wantedInterface))
					{
						result = true;
						break;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Returns an empty array when the factory hands back no client. Otherwise the nested
		/// finally blocks close any open session before the client is returned to the factory.
		/// </summary>
		private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
		{
			List<ModelDevice> list = new List<ModelDevice>();
			IIORemoteClient remoteKeysightVisaClient = this._ioRemoteClientFactory.GetRemoteKeysightVisaClient();
			if (remoteKeysightVisaClient != null)
			{
				try
				{
				remoteKeysightVisaClient.SetUseKeysightVisa(true);
				int siclError = 0;
				int sessionId = 0;
				try
				{
				int i = 0;
				int maxTries = 100;
				int retryDelayMs = 100;
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				// Retries the open up to 100 times with a 100 ms sleep between tries, about 10 s
				// worst case plus call time. It stops early on a session id or on any error other
				// than codes 3 and 128, which are the only ones retried.
				while (i < maxTries)
				{
					i++;
					sessionId = remoteKeysightVisaClient.SiclOpen(modelInterface.SiclInterfaceId);
					siclError = remoteKeysightVisaClient.SiclIgeterrno();
					if (sessionId != 0 || (siclError != 3 && siclError != 128))
					{
						break;
					}
					Thread.Sleep(retryDelayMs);
				}
				stopwatch.Stop();
				long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
				if (sessionId == 0)
				{
					this.mLogger.LogInformation(string.Format("{0}: iopen({1}) returned error {2} after {3} milliseconds (tries={4})", new object[]
					{
						"Ni488.FindAvailableDevices",
						modelInterface.SiclInterfaceId,
						siclError,
						elapsedMilliseconds,
						i
					}));
				}
				else
				{
					// Sets a 2000 ms timeout on the session before the bus-status query. Discovery
					// only proceeds when that query returns 0.
					siclError = remoteKeysightVisaClient.SiclItimeout(sessionId, 2000);
					int busStatus = 0;
					siclError = remoteKeysightVisaClient.SiclIgpibbusstatus(sessionId, 1, ref busStatus);
					if (siclError == 0)
					{
						byte[] findBuffer = new byte[256];
						// Byte 1 is derived from the buffer size: 256 / 256 gives 1.
						findBuffer[0] = 31;
						findBuffer[1] = (byte)(findBuffer.Length / 256);
						// This first command, which the log calls IfindCmdOpen, must succeed
						// before the per-device find commands are sent with byte 0 set to 32.
						siclError = remoteKeysightVisaClient.SiclIcmd(sessionId, 32, ref findBuffer);
						if (siclError == 0)
						{
							findBuffer[0] = 32;
							while (true)
							{
								// Each successful call fills the buffer with one device, so the
								// loop adds one device per iteration. Error 20 ends the
								// enumeration normally and sends a command with byte 0 set to 33.
								// Any other error is logged and ends the loop, keeping the devices
								// found so far.
								siclError = remoteKeysightVisaClient.SiclIcmd(sessionId, 32, ref findBuffer);
								if (siclError != 0)
								{
									if (siclError != 20)
									{
										this.mLogger.LogInformation(string.Format("{0}: IfindCmdFind({1}) returned error {2}", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, siclError));
										break;
									}
									findBuffer[0] = 33;
									siclError = remoteKeysightVisaClient.SiclIcmd(sessionId, 32, ref findBuffer);
									break;
								}
								else
								{
									// Byte 3 holds the offset of the address pair. For example, if
									// it is 8, the primary address is read from byte 8 and the
									// secondary from byte 9.
									int addressOffset = findBuffer[3];
									int primaryAddress = findBuffer[addressOffset];
									int secondaryAddress = findBuffer[addressOffset + 1];
									// A secondary value of 255 or more is stored as -1 on the
									// device model.
									if (secondaryAddress >= 255)
									{
										secondaryAddress = -1;
									}
									// The VISA and SICL addresses are built after Parent and the
									// addresses are set, since both builders run on the populated
									// device.
									ModelDeviceGpib modelDeviceGpib = new ModelDeviceGpib(IoAgentModuleGpibNi488.GetAgentId());
									modelDeviceGpib.Parent = modelInterface;
									modelDeviceGpib.ParentId = modelInterface.PersistentId;
									modelDeviceGpib.PrimaryAddress = primaryAddress;
									modelDeviceGpib.SecondaryAddress = secondaryAddress;
									modelDeviceGpib.VisaName = modelDeviceGpib.BuildVisaAddress();
									modelDeviceGpib.SiclAddress = modelDeviceGpib.BuildSiclAddress();
									list.Add(modelDeviceGpib);
								}
							}
						}
						else if (siclError != 20)
						{
							if (siclError != 8)
							{
								HwConfigGpibNi488._DoCmdFindDeviceNotSupported = false;
								this.mLogger.LogInformation(string.Format("{0}: IfindCmdOpen({1}) returned error {2}", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, siclError));
							}
							else if (!HwConfigGpibNi488._DoCmdFindDeviceNotSupported)
							{
								HwConfigGpibNi488._DoCmdFindDeviceNotSupported = true;
								this.mLogger.LogInformation(string.Format("{0}: DOCMD_FIND_DEVICE is not supported on {1} (SICL error {2})", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, siclError));
							}
						}
					}
					else
					{
						this.mLogger.LogInformation(string.Format("{0}: igpibbusstatus({1}) returned error {2}", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, siclError));
					}
				}
				}
				finally
				{
					if (sessionId != 0)
					{
						remoteKeysightVisaClient.SiclClose(sessionId);
					}
				}
				}
				finally
				{
					this._ioRemoteClientFactory.UngetRemoteClient(remoteKeysightVisaClient);
				}
			}
			return list.ToArray();
		}
		/// <summary>
		/// openSessionCount is always left at 0 here. The device counts as present only when the
		/// command with code 40 returns 0 and writes a nonzero value into the first array slot.
		/// </summary>
		private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface, out int openSessionCount)
		{
			bool result = false;
			openSessionCount = 0;
			ModelDeviceGpib modelDeviceGpib = device as ModelDeviceGpib;
			IIORemoteClient remoteKeysightVisaClient = this._ioRemoteClientFactory.GetRemoteKeysightVisaClient();
			if (remoteKeysightVisaClient != null)
			{
				try
				{
				remoteKeysightVisaClient.SetUseKeysightVisa(true);
				// A failed open (session id 0) skips the probe and reports the device absent. The
				// client is still returned by the outer finally.
				int sessionId = remoteKeysightVisaClient.SiclOpen(parentInterface.SiclInterfaceId);
				if (sessionId != 0)
				{
					try
					{
					remoteKeysightVisaClient.SiclItimeout(sessionId, 2000);
					// The array is passed by reference, carrying primary and secondary addresses
					// in and the result back in slot 0.
					int[] array = new int[2];
					array[0] = modelDeviceGpib.PrimaryAddress;
					array[1] = modelDeviceGpib.SecondaryAddress;
					int siclStatus = remoteKeysightVisaClient.SiclIcmd(sessionId, 40, ref array);
					if (siclStatus == 0)
					{
						result = (array[0] != 0);
					}
					}
					finally
					{
						remoteKeysightVisaClient.SiclClose(sessionId);
					}
				}
				}
				finally
				{
					this._ioRemoteClientFactory.UngetRemoteClient(remoteKeysightVisaClient);
				}
			}
			return result;
		}
		/// <summary>
		/// Registers _tulipDriverParams under the driver name reported by the agent module.
		/// </summary>
		private void AddParamsEntry(NonconfigData dataManager)
		{
			dataManager.AddTulipParam(this.TulipDriverName, HwConfigGpibNi488._tulipDriverParams);
		}
		private void AddTulipAliasEntry(NonconfigData dataManager)
		{
		}
		/// <summary>
		/// All native entry points resolve from the same DLL in the intfcfg folder using the Cdecl
		/// calling convention.
		/// </summary>
		[DllImport("intfcfg\\CfgIoGpibNi488.dll", EntryPoint = "initializeDll", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern void InitializeUnmanagedDll();
		[DllImport("intfcfg\\CfgIoGpibNi488.dll", EntryPoint = "uninitializeDll", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern void UninitializeUnmanagedDll();
		[DllImport("intfcfg\\CfgIoGpibNi488.dll", EntryPoint = "getVersion", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern int GetVersion();
		[DllImport("intfcfg\\CfgIoGpibNi488.dll", EntryPoint = "getInterfaceCount", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern int GetInterfaceCount();
		[DllImport("intfcfg\\CfgIoGpibNi488.dll", EntryPoint = "getInterfaceInfo", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		private static extern int GetInterfaceInfo(int index, ref HwConfigGpibNi488.GpibNi488InterfaceInfo info);
		/// <summary>
		/// Comma-separated parameter names registered with the nonconfig data for this driver.
		/// </summary>
		private const string _tulipDriverParams = "LU,Name,Interface,NotUsed,BusAddress,BoardNumber,SystemController,StartWithRENTrue,IopenTimeout,IrqLoopDelay,IcloseDelay";
		private readonly INonconfigDataStore _nonconfigDataManager;
		private readonly IIORemoteClientFactory _ioRemoteClientFactory;
		private readonly ILogger mLogger;
		/// <summary>
		/// Per-instance guard so InitializeDll adds and saves the parameter entry only once.
		/// </summary>
		private bool _tulipParmsInitialized;
		private HwConfigGpibNi488.GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
		private HwConfigGpibNi488.IsInterfacePresentDelegate _isInterfacePresentProc;
		private HwConfigGpibNi488.GetAvailableDevicesDelegate _getAvailableDevicesProc;
		private HwConfigGpibNi488.IsDevicePresentDelegate _isDevicePresentProc;
		/// <summary>
		/// Static, so the suppression of the repeated unsupported-find log is shared across all
		/// instances.
		/// </summary>
		private static bool _DoCmdFindDeviceNotSupported;
		/// <summary>
		/// Filled by getInterfaceInfo through a ref parameter. The field order determines which
		/// native value lands in which field, so reordering changes the mapping.
		/// </summary>
		private struct GpibNi488InterfaceInfo
		{
			public int boardNumber;
			public int primaryAddress;
			public int secondaryAddress;
			public int systemController;
		}
		/// <summary>
		/// Signatures that replacement implementations assigned to the Proc properties must match.
		/// </summary>
		public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();
		public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);
		public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
		public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface, out int openSessionCount);
	}
}
