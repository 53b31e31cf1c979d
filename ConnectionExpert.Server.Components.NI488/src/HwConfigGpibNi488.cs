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
		public void VerifyElement(ModelElement element)
		{
			string text = "Ni488.VerifyElement";
			element.Verified = true;
			element.Failed = true;
			if (element is ModelInterfaceGpibNi488)
			{
				ModelInterfaceGpibNi488 thisInterface = element as ModelInterfaceGpibNi488;
				IEnumerable<ModelInterface> availableInterfaces = this.GetAvailableInterfaces();
				if (this.IsInterfacePresentProc(thisInterface, availableInterfaces))
				{
					element.Failed = false;
					ModelInterfaceGpibNi488 modelInterfaceGpibNi = (from v in availableInterfaces
					where ((ModelInterfaceGpibNi488)v).NiBoardNumber == thisInterface.NiBoardNumber
					select v).FirstOrDefault<ModelInterface>() as ModelInterfaceGpibNi488;
					if (modelInterfaceGpibNi != null)
					{
						thisInterface.NiBoardNumber = modelInterfaceGpibNi.NiBoardNumber;
						thisInterface.NiBusAddress = modelInterfaceGpibNi.NiBusAddress;
						thisInterface.NiSystemController = modelInterfaceGpibNi.NiSystemController;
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
				ModelInterfaceGpibNi488 modelInterfaceGpibNi2 = null;
				ModelElement parent = element.Parent;
				if (parent != null)
				{
					modelInterfaceGpibNi2 = (parent as ModelInterfaceGpibNi488);
				}
				if (modelInterfaceGpibNi2 != null)
				{
					if (modelInterfaceGpibNi2.AutoDiscoverDevices)
					{
						ModelDeviceGpib modelDeviceGpib = element as ModelDeviceGpib;
						int num;
						if (this.IsDevicePresentProc(modelDeviceGpib, modelInterfaceGpibNi2, out num))
						{
							element.Failed = false;
							modelDeviceGpib.OpenSessionCount = num;
							if (num > 0)
							{
								this.mLogger.LogInformation(string.Format("{0}: {1} is assumed present because it has {2} open session(s).", text, modelDeviceGpib.VisaName, num));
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
					this.mLogger.LogInformation(string.Format("{0}: parentInterface is null", text));
					element.FailedReason = "The VISA interface for this device was not found.";
				}
				return;
			}
			this.mLogger.LogInformation(string.Format("{0}: {1} not a valid element", text, element.VisaName));
			element.FailedReason = "This is not a valid element for this agent.";
		}
		public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
		{
			return true;
		}
		[HandleProcessCorruptedStateExceptions]
		private IEnumerable<ModelInterface> FindAvailableInterfaces()
		{
			string text = "Ni488.FindAvailableInterfaces";
			List<ModelInterface> list = new List<ModelInterface>();
			try
			{
				int interfaceCount = HwConfigGpibNi488.GetInterfaceCount();
				for (int i = 0; i < interfaceCount; i++)
				{
					HwConfigGpibNi488.GpibNi488InterfaceInfo gpibNi488InterfaceInfo = default(HwConfigGpibNi488.GpibNi488InterfaceInfo);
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
						this.mLogger.LogInformation(string.Format("{0} intfc:{1:d} GetInterfaceInfo:", text, i));
					}
				}
			}
			catch (AccessViolationException exception)
			{
				exception.Handle(this.mLogger, "");
			}
			catch (Exception exception2)
			{
				exception2.Handle(this.mLogger, "");
			}
			return list.ToArray();
		}
		private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent)
		{
			bool result = false;
			ModelInterfaceGpibNi488 modelInterfaceGpibNi = interfaceToCheck as ModelInterfaceGpibNi488;
			if (modelInterfaceGpibNi != null)
			{
				foreach (ModelInterface current in interfacesPresent)
				{
					ModelInterfaceGpibNi488 modelInterfaceGpibNi2 = current as ModelInterfaceGpibNi488;
					if (modelInterfaceGpibNi2 != null && modelInterfaceGpibNi2.IsEquivalent(modelInterfaceGpibNi))
					{
						result = true;
						break;
					}
				}
			}
			return result;
		}
		private ModelDevice[] FindAvailableDevices(ModelInterface modelInterface)
		{
			List<ModelDevice> list = new List<ModelDevice>();
			IIORemoteClient remoteKeysightVisaClient = this._ioRemoteClientFactory.GetRemoteKeysightVisaClient();
			if (remoteKeysightVisaClient != null)
			{
				try
				{
				remoteKeysightVisaClient.SetUseKeysightVisa(true);
				int num = 0;
				int num2 = 0;
				try
				{
				int i = 0;
				int num3 = 100;
				int num4 = 100;
				Stopwatch stopwatch = new Stopwatch();
				stopwatch.Start();
				while (i < num3)
				{
					i++;
					num2 = remoteKeysightVisaClient.SiclOpen(modelInterface.SiclInterfaceId);
					num = remoteKeysightVisaClient.SiclIgeterrno();
					if (num2 != 0 || (num != 3 && num != 128))
					{
						break;
					}
					Thread.Sleep(num4);
				}
				stopwatch.Stop();
				long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
				if (num2 == 0)
				{
					this.mLogger.LogInformation(string.Format("{0}: iopen({1}) returned error {2} after {3} milliseconds (tries={4})", new object[]
					{
						"Ni488.FindAvailableDevices",
						modelInterface.SiclInterfaceId,
						num,
						elapsedMilliseconds,
						i
					}));
				}
				else
				{
					num = remoteKeysightVisaClient.SiclItimeout(num2, 2000);
					int num5 = 0;
					num = remoteKeysightVisaClient.SiclIgpibbusstatus(num2, 1, ref num5);
					if (num == 0)
					{
						byte[] array = new byte[256];
						array[0] = 31;
						array[1] = (byte)(array.Length / 256);
						num = remoteKeysightVisaClient.SiclIcmd(num2, 32, ref array);
						if (num == 0)
						{
							array[0] = 32;
							while (true)
							{
								num = remoteKeysightVisaClient.SiclIcmd(num2, 32, ref array);
								if (num != 0)
								{
									if (num != 20)
									{
										this.mLogger.LogInformation(string.Format("{0}: IfindCmdFind({1}) returned error {2}", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, num));
										break;
									}
									array[0] = 33;
									num = remoteKeysightVisaClient.SiclIcmd(num2, 32, ref array);
									break;
								}
								else
								{
									int num6 = (int)array[3];
									int num7 = (int)array[num6];
									int num8 = (int)array[num6 + 1];
									if (num8 >= 255)
									{
										num8 = -1;
									}
									ModelDeviceGpib modelDeviceGpib = new ModelDeviceGpib(IoAgentModuleGpibNi488.GetAgentId());
									modelDeviceGpib.Parent = modelInterface;
									modelDeviceGpib.ParentId = modelInterface.PersistentId;
									modelDeviceGpib.PrimaryAddress = num7;
									modelDeviceGpib.SecondaryAddress = num8;
									modelDeviceGpib.VisaName = modelDeviceGpib.BuildVisaAddress();
									modelDeviceGpib.SiclAddress = modelDeviceGpib.BuildSiclAddress();
									list.Add(modelDeviceGpib);
								}
							}
						}
						else if (num != 20)
						{
							if (num != 8)
							{
								HwConfigGpibNi488._DoCmdFindDeviceNotSupported = false;
								this.mLogger.LogInformation(string.Format("{0}: IfindCmdOpen({1}) returned error {2}", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, num));
							}
							else if (!HwConfigGpibNi488._DoCmdFindDeviceNotSupported)
							{
								HwConfigGpibNi488._DoCmdFindDeviceNotSupported = true;
								this.mLogger.LogInformation(string.Format("{0}: DOCMD_FIND_DEVICE is not supported on {1} (SICL error {2})", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, num));
							}
						}
					}
					else
					{
						this.mLogger.LogInformation(string.Format("{0}: igpibbusstatus({1}) returned error {2}", "Ni488.FindAvailableDevices", modelInterface.SiclInterfaceId, num));
					}
				}
				}
				finally
				{
					if (num2 != 0)
					{
						remoteKeysightVisaClient.SiclClose(num2);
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
				int num = remoteKeysightVisaClient.SiclOpen(parentInterface.SiclInterfaceId);
				if (num != 0)
				{
					try
					{
					remoteKeysightVisaClient.SiclItimeout(num, 2000);
					int[] array = new int[2];
					array[0] = modelDeviceGpib.PrimaryAddress;
					array[1] = modelDeviceGpib.SecondaryAddress;
					int num2 = remoteKeysightVisaClient.SiclIcmd(num, 40, ref array);
					if (num2 == 0)
					{
						result = (array[0] != 0);
					}
					}
					finally
					{
						remoteKeysightVisaClient.SiclClose(num);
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
		private void AddParamsEntry(NonconfigData dataManager)
		{
			dataManager.AddTulipParam(this.TulipDriverName, "LU,Name,Interface,NotUsed,BusAddress,BoardNumber,SystemController,StartWithRENTrue,IopenTimeout,IrqLoopDelay,IcloseDelay");
		}
		private void AddTulipAliasEntry(NonconfigData dataManager)
		{
		}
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
		private const string _tulipDriverParams = "LU,Name,Interface,NotUsed,BusAddress,BoardNumber,SystemController,StartWithRENTrue,IopenTimeout,IrqLoopDelay,IcloseDelay";
		private readonly INonconfigDataStore _nonconfigDataManager;
		private readonly IIORemoteClientFactory _ioRemoteClientFactory;
		private readonly ILogger mLogger;
		private bool _tulipParmsInitialized;
		private HwConfigGpibNi488.GetAvailableInterfacesDelegate _getAvailableInterfacesProc;
		private HwConfigGpibNi488.IsInterfacePresentDelegate _isInterfacePresentProc;
		private HwConfigGpibNi488.GetAvailableDevicesDelegate _getAvailableDevicesProc;
		private HwConfigGpibNi488.IsDevicePresentDelegate _isDevicePresentProc;
		private static bool _DoCmdFindDeviceNotSupported;
		private struct GpibNi488InterfaceInfo
		{
			public int boardNumber;
			public int primaryAddress;
			public int secondaryAddress;
			public int systemController;
		}
		public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();
		public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);
		public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);
		public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface, out int openSessionCount);
	}
}
