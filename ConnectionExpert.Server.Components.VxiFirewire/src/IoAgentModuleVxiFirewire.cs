/*
 * Implements the VXI-over-FireWire IO agent and registers one instance under a single agent id for
 * discovery, verification, interface configuration, manual editing and data-commit notification.
 * It also registers its hardware config and its background watcher. Discovery and verification
 * compare model elements with what the IConfigDll reports, usually between InitializeDll and
 * UninitializeDll calls. Results come back as cloned or newly built elements instead of changes to
 * the model. Interfaces and devices are turned into name/value records and back using matching
 * keys. Manual editing lists interfaces as "VXI-Firewire interface <VISA name>" strings, which the
 * edit and construct methods parse back. Element add and delete notifications reach the hardware
 * config on background tasks.
 */
namespace ConnectionExpert.Server.Components.VxiFirewire
{
	using Connectivity.Common;
	using ConnectionExpert;
	using ConnectionExpert.Framework;
	using ConnectionExpert.Server.Components.IO;
	using ConnectionExpert.Server.Framework;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;

	public class IoAgentModuleVxiFirewire : IoAgentBase, IIoAgent, IDiscoveryStrategy, IVerifyStrategy, IInterfaceAgent, IManuallyAdd, INeedDataCommitNotification, IPreRefresh
	{
		private readonly IServiceCollection mServices;
		private readonly IServiceProvider mServiceProvider;
		private readonly ILogger mLogger;
		private readonly IInstrumentDiscoveryEngine mEngine;
		/// <summary>
		/// These locks are static, so every instance shares them. Verification calls are serialized
		/// with each other, and per-interface discovery calls are serialized with each other, but
		/// the two locks do not block one another.
		/// </summary>
		private static object VxiFirewireDoVerifyLock = new object();
		private static object VxiFirewireDoDiscoveryLock = new object();
		/// <summary>
		/// Type names used as record types. A device record is accepted only if its RecordType
		/// equals _handledDeviceTypeName.
		/// </summary>
		private readonly string _handledInterfaceTypeName = typeof(ModelInterfaceVxiFirewire).Name;
		private readonly string _handledDeviceTypeName = typeof(ModelDeviceVxiFirewire).Name;

		public IoAgentModuleVxiFirewire(IServiceCollection services, IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
		{
			if (services == null)
			{
				throw new ArgumentNullException(nameof(services));
			}

			if (serviceProvider == null)
			{
				throw new ArgumentNullException(nameof(serviceProvider));
			}

			this.mServiceProvider = serviceProvider;
			this.mServices = services;
			this.mLogger = loggerFactory.CreateLogger<IoAgentModuleVxiFirewire>();
			this.SynchronousIoMode = true;
			// Starts in synchronous IO mode with a 10000 ms asynchronous timeout.
			this.AsynchronousIoTimeoutMilliseconds = 10000;
			this.mEngine = serviceProvider.GetService<IInstrumentDiscoveryEngine>();
		}

		public static string GetAgentId()
		{
			return "IoAgentVxiFirewire";
		}

		public static string GetTulipDriverName()
		{
			return "io491i";
		}

		public static string GetVisaIntfTypeString()
		{
			return VisaInfo.GetVisaInterfaceTypeString(VisaInterfaceType.Vxi);
		}

		public static bool GetEnableExportDefault()
		{
			return true;
		}

		public static int GetAutoConfigPriority()
		{
			return 400;
		}

		public bool SynchronousIoMode
		{
			get;
			set;
		}

		public int AsynchronousIoTimeoutMilliseconds
		{
			get;
			set;
		}

		public override string AgentId
		{
			get
			{
				return IoAgentModuleVxiFirewire.GetAgentId();
			}
		}

		public override DiscoveryStage Stage
		{
			get
			{
				return KnownDiscoveryStages.DiscoveryLocal;
			}
		}

		public override void Initialize()
		{
			// Registers the hardware config and this instance under the agent id.
			// BackgroundProcessVxiFirewire resolves its IConfigDll and IInterfaceAgent through
			// exactly these keys, so its construction depends on this running first.
			this.mServices.TryAddEnumerable<IConfigDll, HwConfigVxiFirewire>(this.AgentId);
			this.mServices.TryRegisterInstance<IIoAgent>(this.AgentId, this);
			this.mServices.TryRegisterInstance<IDiscoveryStrategy>(this.AgentId, this);
			this.mServices.TryRegisterInstance<IInterfaceAgent>(this.AgentId, this);
			this.mServices.TryRegisterInstance<IVerifyStrategy>(this.AgentId, this);
			this.mServices.TryRegisterInstance<IManuallyAdd>(this.AgentId, this);
			this.mServices.TryRegisterInstance<INeedDataCommitNotification>(this.AgentId, this);
			this.mServices.TryRegisterInstance<IPreRefresh>(this.AgentId, this);
			this.mServices.TryAddEnumerable<IDiscoveryBackgroundProcess, BackgroundProcessVxiFirewire>(AgentName);
		}

		/// <summary>
		/// A discoveryRoot that is null or not a VXI-FireWire interface means "all model
		/// interfaces". Non-VXI-FireWire ones are skipped inside InterfaceDoDiscovery. Without a
		/// registered config DLL the result is empty.
		/// </summary>
		public IEnumerable<ModelElement> DoDiscovery(ModelElement discoveryRoot, IInstrumentRepository model)
		{
			List<ModelElement> list = new List<ModelElement>();
			ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = discoveryRoot as ModelInterfaceVxiFirewire;
			IConfigDll service = this.mServiceProvider.GetService<IConfigDll>(this.AgentName);
			if (service != null)
			{
				service.InitializeDll();
				IEnumerable<ModelElement> interfaces = model.GetInterfaces();
				if (modelInterfaceVxiFirewire == null)
				{
					foreach (ModelElement current in interfaces)
					{
						this.InterfaceDoDiscovery(service, current, model, list);
					}
				}
				else
				{
					this.InterfaceDoDiscovery(service, modelInterfaceVxiFirewire, model, list);
				}
				service.UninitializeDll();
			}
			return list;
		}

		/// <summary>
		/// A present interface yields its clone plus device updates. An absent one yields a failed
		/// clone, followed by failed clones of every model device that ElementIsMyChild assigns to
		/// it. The original model elements are never modified.
		/// </summary>
		private void InterfaceDoDiscovery(IConfigDll hw, ModelElement modelInterface, IInstrumentRepository model, List<ModelElement> list)
		{
			lock (IoAgentModuleVxiFirewire.VxiFirewireDoDiscoveryLock)
			{
				ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = modelInterface as ModelInterfaceVxiFirewire;
				if (modelInterfaceVxiFirewire != null)
				{
					ModelInterfaceVxiFirewire modelInterfaceVxiFirewire2 = (ModelInterfaceVxiFirewire)modelInterfaceVxiFirewire.Clone();
					if (this.InterfaceIsPresent(hw, modelInterfaceVxiFirewire2))
					{
						list.Add(modelInterfaceVxiFirewire2);
						this.FindAndUpdateDevices(hw, list, modelInterfaceVxiFirewire, model);
					}
					else
					{
						mLogger.LogInformation(string.Format("{0}: {1} interface is not present.", "Vxi.InterfaceDoDiscovery", modelInterfaceVxiFirewire2.VisaName));
						modelInterfaceVxiFirewire2.Failed = true;
						list.Add(modelInterfaceVxiFirewire2);
						foreach (ModelElement current in model.GetDevices())
						{
							if (modelInterfaceVxiFirewire2.ElementIsMyChild(current))
							{
								ModelDeviceVxiFirewire modelDeviceVxiFirewire = (ModelDeviceVxiFirewire)current.Clone();
								modelDeviceVxiFirewire.Failed = true;
								list.Add(modelDeviceVxiFirewire);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Matches the interface's known child devices against the hardware list. Each matched
		/// hardware entry is removed, so it can satisfy only one known device. Example: known A and
		/// B with hardware A' and C gives A refreshed from A', B marked failed, and C reported as
		/// new under this interface.
		/// </summary>
		private void FindAndUpdateDevices(IConfigDll hw, List<ModelElement> list, ModelInterface interfaceElement, IInstrumentRepository model)
		{
			List<ModelDeviceVxiFirewire> knownDevices = new List<ModelDeviceVxiFirewire>();
			foreach (ModelElement current in model.GetChildren(interfaceElement))
			{
				ModelDeviceVxiFirewire modelDeviceVxiFirewire = current as ModelDeviceVxiFirewire;
				if (modelDeviceVxiFirewire != null)
				{
					ModelDeviceVxiFirewire modelDeviceVxiFirewire2 = (ModelDeviceVxiFirewire)modelDeviceVxiFirewire.Clone();
					knownDevices.Add(modelDeviceVxiFirewire2);
				}
			}
			List<ModelDevice> availableDevices = new List<ModelDevice>(hw.GetAvailableDevices(interfaceElement));
			foreach (ModelDeviceVxiFirewire knownDevice in knownDevices)
			{
				ModelDevice matchedDevice = null;
				foreach (ModelDevice availableDevice in availableDevices)
				{
					if (availableDevice.IsEquivalent(knownDevice))
					{
						// The matched device is reset to an unverified, non-failed, non-deleted
						// state. Its VISA name, SICL address and serial number are taken from the
						// hardware entry.
						ModelDeviceVxiFirewire updatedDevice = (ModelDeviceVxiFirewire)knownDevice.Clone();
						updatedDevice.Verified = false;
						updatedDevice.Failed = false;
						updatedDevice.FailedReason = "";
						updatedDevice.Deleted = false;
						updatedDevice.VisaName = availableDevice.VisaName;
						updatedDevice.SiclAddress = availableDevice.SiclAddress;
						updatedDevice.SerialNumber = availableDevice.SerialNumber;
						list.Add(updatedDevice);
						matchedDevice = availableDevice;
						break;
					}
				}
				if (matchedDevice == null)
				{
					ModelDeviceVxiFirewire missingDevice = (ModelDeviceVxiFirewire)knownDevice.Clone();
					missingDevice.Failed = true;
					list.Add(missingDevice);
				}
				else
				{
					availableDevices.Remove(matchedDevice);
				}
			}
			foreach (ModelDevice newDevice in availableDevices)
			{
				// New devices are hardware objects rather than clones. Their parent id, agent name
				// and parent are set here so they attach to this interface.
				newDevice.ParentId = interfaceElement.PersistentId;
				newDevice.AgentName = interfaceElement.AgentName;
				newDevice.Parent = interfaceElement;
				mLogger.LogInformation(string.Format("{0}: {1} is new", "Vxi.FindAndUpdateDevices", newDevice));
				list.Add(newDevice);
			}
		}



		/// <summary>
		/// An interface is present only if some hardware interface has the same agent name and is
		/// equivalent to it.
		/// </summary>
		private bool InterfaceIsPresent(IConfigDll hw, ModelInterface modelInterface)
		{
			bool result = false;
			IEnumerable<ModelInterface> availableInterfaces = hw.GetAvailableInterfaces();
			ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = modelInterface as ModelInterfaceVxiFirewire;
			if (modelInterfaceVxiFirewire == null)
			{
				return false;
			}
			foreach (ModelInterface current in availableInterfaces)
			{
				if (modelInterface.AgentName == current.AgentName)
				{
					ModelInterfaceVxiFirewire modelInterfaceVxiFirewire2 = current as ModelInterfaceVxiFirewire;
					if (modelInterfaceVxiFirewire2 != null && modelInterfaceVxiFirewire2.IsEquivalent(modelInterfaceVxiFirewire))
					{
						result = true;
						break;
					}
				}
			}
			return result;
		}

		public string AgentName
		{
			get
			{
				return IoAgentModuleVxiFirewire.GetAgentId();
			}
		}

		public string VisaIntfaceType
		{
			get
			{
				return IoAgentModuleVxiFirewire.GetVisaIntfTypeString();
			}
		}

		public bool EnableExportDefault
		{
			get
			{
				return IoAgentModuleVxiFirewire.GetEnableExportDefault();
			}
		}

		public int AutoConfigurePriority
		{
			get
			{
				return IoAgentModuleVxiFirewire.GetAutoConfigPriority();
			}
		}

		/// <summary>
		/// An empty AgentName is treated as this agent. Two interface driver names are accepted,
		/// the current one and the alternative "ag491i".
		/// </summary>
		public bool CanReconstitute(InterfaceDataRecord raw)
		{
			string interfaceDriver = raw.GetString("Interface");
			string agentName = raw.GetString("AgentName");
			if (agentName == string.Empty)
			{
				agentName = AgentId;
			}
			bool result = false;
			if (agentName == AgentId && (interfaceDriver == IoAgentModuleVxiFirewire.GetTulipDriverName() || interfaceDriver == "ag491i"))
			{
				result = true;
			}
			return result;
		}

		public bool CanReconstitute(DeviceDataRecord raw)
		{
			string recordType = raw.GetString("RecordType");
			string agentName = raw.GetString("AgentName");
			bool result = false;
			if (agentName == AgentId && recordType == this._handledDeviceTypeName)
			{
				result = true;
			}
			return result;
		}

		public ModelInterface ReconstituteInterface(InterfaceDataRecord raw)
		{
			if (raw == null)
			{
				return null;
			}
			if (!this.CanReconstitute(raw))
			{
				return null;
			}
			// Fields are read back with the same keys CreateInterfaceRepresentation writes. The
			// cage ids are parsed as base 16, and Convert.ToUInt32 accepts the "0x" prefix written
			// there.
			ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = new ModelInterfaceVxiFirewire();
			IoAgentBase.ExtractCommonInterfacePropertiesFromNVPairs(raw, modelInterfaceVxiFirewire);
			modelInterfaceVxiFirewire.TulipDriverName = IoAgentModuleVxiFirewire.GetTulipDriverName();
			string propertyValue = raw.GetString("CageIdHi");
			modelInterfaceVxiFirewire.CageIdHi = Convert.ToUInt32(propertyValue, 16);
			propertyValue = raw.GetString("CageIdLo");
			modelInterfaceVxiFirewire.CageIdLo = Convert.ToUInt32(propertyValue, 16);
			propertyValue = raw.GetString("VmeBusReqLvl");
			modelInterfaceVxiFirewire.VmeBusRequestLevel = Convert.ToInt32(propertyValue);
			propertyValue = raw.GetString("RsrcMngrDelay");
			modelInterfaceVxiFirewire.ResourceManagerDelay = Convert.ToInt32(propertyValue);
			propertyValue = raw.GetString("ExtClockEnable");
			modelInterfaceVxiFirewire.EnableExternalClock = Convert.ToBoolean(propertyValue);
			propertyValue = raw.GetString("UseAllExtendedMem");
			modelInterfaceVxiFirewire.UseAllOfA24A32 = Convert.ToBoolean(propertyValue);
			propertyValue = raw.GetString("ExtTrigInLevel");
			modelInterfaceVxiFirewire.ExternalTrigInLevel = (float)Convert.ToDouble(propertyValue);
			modelInterfaceVxiFirewire.VmeBusTimeout = raw.GetString("VmeBto");
			modelInterfaceVxiFirewire.ExternalTrigInLogicFamily = raw.GetString("ExtTrigInLogicFamily");
			modelInterfaceVxiFirewire.TriggerOutPolarity = raw.GetString("ExtTrigOutPolarity");
			modelInterfaceVxiFirewire.TriggerInPolarity = raw.GetString("ExtTrigInPolarity");
			// Cleared so a freshly loaded interface does not count as changed.
			modelInterfaceVxiFirewire.Dirty = false;
			return modelInterfaceVxiFirewire;
		}

		public ModelDevice ReconstituteDevice(DeviceDataRecord raw)
		{
			if (!this.CanReconstitute(raw))
			{
				return null;
			}
			ModelDeviceVxiFirewire modelDeviceVxiFirewire = new ModelDeviceVxiFirewire();
			IoAgentBase.ExtractCommonDevicePropertiesFromNVPairs(raw, modelDeviceVxiFirewire);
			modelDeviceVxiFirewire.ModelNumber = raw.GetString("Model");
			modelDeviceVxiFirewire.SerialNumber = raw.GetString("SerialNumber");
			modelDeviceVxiFirewire.Manufacturer = raw.GetString("Manufacturer");
			modelDeviceVxiFirewire.VxiSlotNumber = raw.GetInt("SlotNumber");
			modelDeviceVxiFirewire.VxiSymName = raw.GetString("VxiSymName");
			modelDeviceVxiFirewire.VxiBus = raw.GetString("VxiBus");
			modelDeviceVxiFirewire.VxiCage = raw.GetString("VxiCage");
			modelDeviceVxiFirewire.VxiLogicalAddress = raw.GetString("LU");
			return modelDeviceVxiFirewire;
		}



		public InterfaceDataRecord CreateInterfaceRepresentation(ModelInterface intfc)
		{
			if (intfc == null)
			{
				return null;
			}
			// The record is keyed by the interface's persistent id.
			InterfaceDataRecord interfaceDataRecord = new InterfaceDataRecord(intfc.PersistentId);
			if (intfc != null)
			{
				IoAgentBase.AddCommonInterfacePropertiesAsNVPairs(intfc, interfaceDataRecord);
				interfaceDataRecord.AddProperty("AgentName", AgentId);
				interfaceDataRecord.AddProperty("VisaIntfType", VisaIntfaceType);
			}
			ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = intfc as ModelInterfaceVxiFirewire;
			if (modelInterfaceVxiFirewire != null)
			{
				// Cage ids are written as "0x" plus eight lowercase hex digits. For example, 0x1A
				// is stored as "0x0000001a".
				interfaceDataRecord.AddProperty("CageIdHi", string.Format("0x{0:x8}", modelInterfaceVxiFirewire.CageIdHi));
				interfaceDataRecord.AddProperty("CageIdLo", string.Format("0x{0:x8}", modelInterfaceVxiFirewire.CageIdLo));
				interfaceDataRecord.AddProperty("ExtClockEnable", modelInterfaceVxiFirewire.EnableExternalClock.ToString());
				interfaceDataRecord.AddProperty("RsrcMngrDelay", modelInterfaceVxiFirewire.ResourceManagerDelay.ToString());
				interfaceDataRecord.AddProperty("UseAllExtendedMem", modelInterfaceVxiFirewire.UseAllOfA24A32.ToString());
				interfaceDataRecord.AddProperty("VmeBto", modelInterfaceVxiFirewire.VmeBusTimeout);
				interfaceDataRecord.AddProperty("ExtTrigOutPolarity", modelInterfaceVxiFirewire.TriggerOutPolarity.ToString());
				interfaceDataRecord.AddProperty("ExtTrigInPolarity", modelInterfaceVxiFirewire.TriggerInPolarity.ToString());
				interfaceDataRecord.AddProperty("VmeBusReqLvl", modelInterfaceVxiFirewire.VmeBusRequestLevel.ToString());
				interfaceDataRecord.AddProperty("ExtTrigInLevel", modelInterfaceVxiFirewire.ExternalTrigInLevel.ToString());
				interfaceDataRecord.AddProperty("ExtTrigInLogicFamily", modelInterfaceVxiFirewire.ExternalTrigInLogicFamily.ToString());
				// Backplane and memacc support are always recorded as "True" for this interface
				// type.
				interfaceDataRecord.AddProperty("SupportsBackplane", true.ToString());
				interfaceDataRecord.AddProperty("SupportsMemacc", true.ToString());
			}
			return interfaceDataRecord;
		}

		public DeviceDataRecord CreateDeviceRepresentation(ModelDevice device)
		{
			if (device == null)
			{
				return null;
			}
			// The record is keyed by the parent id. A device of another type gets an empty record
			// with only that id.
			DeviceDataRecord deviceDataRecord = new DeviceDataRecord(device.ParentId);
			if (device is ModelDeviceVxiFirewire)
			{
				IoAgentBase.AddCommonDevicePropertiesAsNVPairs(device, deviceDataRecord);
				deviceDataRecord.AddProperty("AgentName", AgentId);
				ModelDeviceVxiFirewire modelDeviceVxiFirewire = device as ModelDeviceVxiFirewire;
				if (modelDeviceVxiFirewire != null)
				{
					deviceDataRecord.AddProperty("Model", modelDeviceVxiFirewire.ModelNumber);
					deviceDataRecord.AddProperty("Manufacturer", modelDeviceVxiFirewire.Manufacturer);
					deviceDataRecord.AddProperty("SerialNumber", modelDeviceVxiFirewire.SerialNumber);
					deviceDataRecord.AddProperty("SlotNumber", modelDeviceVxiFirewire.VxiSlotNumber.ToString());
					deviceDataRecord.AddProperty("VxiSymName", modelDeviceVxiFirewire.VxiSymName);
					deviceDataRecord.AddProperty("LU", modelDeviceVxiFirewire.VxiLogicalAddress.ToString());
					deviceDataRecord.AddProperty("VxiBus", modelDeviceVxiFirewire.VxiBus);
					deviceDataRecord.AddProperty("VxiCage", modelDeviceVxiFirewire.VxiCage);
				}
			}
			return deviceDataRecord;
		}

		/// <summary>
		/// Gives a logical unit its own etc\vxi&lt;lu&gt; folder, for example etc\vxi16. Each
		/// default .cf file that is not already there is copied in. If the folder cannot be created
		/// nothing is copied, and the first failed copy stops the remaining ones.
		/// </summary>
		private void CopyCfFiles(int lu)
		{
			string logSource = "Vxi.CopyCfFiles";
			string path = System.IO.Path.Combine(new string[]
			{
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"Keysight\\Keysight IO Libraries",
				"VXI"
			});
			string etcDir = string.Format("{0}\\etc\\vxi{1:d}", path, lu);
			string defaultsDir = string.Format("{0}\\defaults", path);
			string[] cfFileNames = new string[]
			{
				"cmdrsrvt.cf",
				"dynamic.cf",
				"irq.cf",
				"names.cf",
				"oride.cf",
				"ttltrig.cf",
				"vmedev.cf"
			};
			if (!Directory.Exists(etcDir))
			{
				try
				{
					Directory.CreateDirectory(etcDir);
				}
				catch (Exception ex)
				{
					mLogger.LogInformation(string.Format("{0} CreateDir {1} failed {2}", logSource, etcDir, ex.Message));
					return;
				}
			}
			for (int i = 0; i < cfFileNames.Length; i++)
			{
				string sourceFile = defaultsDir + "\\" + cfFileNames[i];
				string targetFile = string.Format("{0}\\{1}", etcDir, cfFileNames[i]);
				if (!File.Exists(targetFile))
				{
					try
					{
						File.Copy(sourceFile, targetFile);
						continue;
					}
					catch (Exception ex2)
					{
						mLogger.LogInformation(string.Format("{0} File.Copy {1} {2} failed {3}", new object[]
						{
							logSource,
							sourceFile,
							targetFile,
							ex2.Message
						}));
						break;
					}
				}
			}
		}

		/// <summary>
		/// Numbering restarts on every call. The first unconfigured interface gets logical unit 16
		/// (0x10), VISA id VXI0 and SICL id vxi0, the next gets 17, VXI1 and vxi1, and so on. Each
		/// is marked dirty so it will be committed.
		/// </summary>
		public IEnumerable<ModelInterface> AutoConfigure(IInstrumentRepository model)
		{
			string logSource = "Vxi.AutoConfigure";
			List<ModelInterface> list = new List<ModelInterface>();
			int logicalUnit = 0x10;
			int index = 0;
			foreach (ModelInterface current in this.GetUnconfiguredInterfaces(model))
			{
				current.Dirty = true;
				current.LogicalUnit = logicalUnit.ToString();
				current.VisaInterfaceId = "VXI" + index;
				current.SiclInterfaceId = "vxi" + index;
				logicalUnit++;
				index++;
				mLogger.LogInformation(string.Format("add unconfig intfc lu:{0} visa:{1} sicl:{2}", current.LogicalUnit, current.VisaInterfaceId, current.SiclInterfaceId), new object[]
				{
					logSource
				});
				list.Add(current);
				ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = current as ModelInterfaceVxiFirewire;
				if (modelInterfaceVxiFirewire != null)
				{
					mLogger.LogInformation(string.Format("adding {0} (CageIdLo={1:d})", modelInterfaceVxiFirewire, modelInterfaceVxiFirewire.CageIdLo), new object[]
					{
						logSource
					});
				}
			}
			mLogger.LogInformation(string.Format("returned count = {0}", list.Count), new object[]
			{
				logSource
			});
			if (list.Count > 0)
			{
				foreach (ModelInterface current2 in list)
				{
					mLogger.LogInformation(string.Format("interface {0}", current2), new object[]
					{
						logSource
					});
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Returns the hardware interfaces that match no model interface, where a match means the
		/// same agent name and IsEquivalent. No config DLL or a null model gives an empty array.
		/// </summary>
		private IEnumerable<ModelInterface> GetUnconfiguredInterfaces(IInstrumentRepository model)
		{
			string logSource = "Vxi.GetUnconfiguredInterfaces";
			List<ModelInterface> list = new List<ModelInterface>();
			IConfigDll service = this.mServiceProvider.GetService<IConfigDll>(this.AgentName);
			if (service != null && model != null)
			{
				service.InitializeDll();
				IEnumerable<ModelElement> interfaces = model.GetInterfaces();
				IEnumerable<ModelInterface> availableInterfaces = service.GetAvailableInterfaces();
				mLogger.LogInformation(string.Format("available VxiFirewire:{0:d}", availableInterfaces.Count<ModelInterface>()), new object[]
				{
					logSource
				});
				foreach (ModelInterface current in availableInterfaces)
				{
					ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = current as ModelInterfaceVxiFirewire;
					bool alreadyInModel = false;
					mLogger.LogInformation(string.Format("av intfc cageidhi:{0:x} {1:x} ", modelInterfaceVxiFirewire.CageIdHi, modelInterfaceVxiFirewire.CageIdLo), new object[]
					{
						logSource
					});
					foreach (ModelElement current2 in interfaces)
					{
						ModelInterfaceVxiFirewire modelInterfaceVxiFirewire2 = current2 as ModelInterfaceVxiFirewire;
						if (modelInterfaceVxiFirewire2 != null && modelInterfaceVxiFirewire2.AgentName == modelInterfaceVxiFirewire.AgentName && modelInterfaceVxiFirewire2.IsEquivalent(modelInterfaceVxiFirewire))
						{
							mLogger.LogInformation(string.Format("visa:{0} lu:{1} already in model", modelInterfaceVxiFirewire.VisaName, modelInterfaceVxiFirewire.LogicalUnit), new object[]
							{
								logSource
							});
							alreadyInModel = true;
							break;
						}
					}
					if (!alreadyInModel)
					{
						mLogger.LogInformation(string.Format("adding visa:{0} lu{1}", modelInterfaceVxiFirewire.VisaName, modelInterfaceVxiFirewire.LogicalUnit), new object[]
						{
							logSource
						});
						list.Add(current);
					}
				}
				service.UninitializeDll();
			}
			return list.ToArray();
		}

		public ModelElement DoVerify(ModelElement element, IInstrumentRepository model)
		{
			// The clone starts as verified and failed. It stays failed when no config DLL is
			// registered, or when VerifyElement leaves Failed set.
			ModelElement modelElement = element.Clone();
			modelElement.Verified = true;
			modelElement.Failed = true;
			lock (IoAgentModuleVxiFirewire.VxiFirewireDoVerifyLock)
			{
				string logSource = "Vxi.DoVerify";
				mLogger.LogInformation(string.Format("{0} element VisaName:{1}, enter lock", logSource, element.VisaName));
				IConfigDll service = this.mServiceProvider.GetService<IConfigDll>(this.AgentName);
				if (service != null)
				{
					service.InitializeDll();
					service.VerifyElement(modelElement);
					service.UninitializeDll();
				}
				if (modelElement.Failed)
				{
					mLogger.LogInformation(string.Format("{0}: {1} is no longer present.", logSource, modelElement.VisaName));
					// A failed device is marked for deletion only when its VISA name does not
					// contain its parent's VISA name.
					if (modelElement is ModelDeviceVxiFirewire && !modelElement.VisaName.Contains(modelElement.Parent.VisaName))
					{
						modelElement.Deleted = true;
					}
				}
				else if (modelElement is ModelInterfaceVxiFirewire)
				{
					modelElement.Failed = false;
				}
				else if (modelElement is ModelDeviceVxiFirewire)
				{
					ModelDeviceVxiFirewire modelDeviceVxiFirewire = modelElement as ModelDeviceVxiFirewire;
					ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = null;
					// The parent is looked up from the model using the original element, not the
					// clone.
					ModelElement parent = model.GetParent(element);
					if (parent != null)
					{
						modelInterfaceVxiFirewire = (parent as ModelInterfaceVxiFirewire);
					}
					if (modelInterfaceVxiFirewire != null)
					{
						DeviceIdentifyingData deviceIdentifyingData = new DeviceIdentifyingData();
						this.GetDeviceAttributes(modelInterfaceVxiFirewire, modelDeviceVxiFirewire.VisaName, deviceIdentifyingData);
						modelDeviceVxiFirewire.Manufacturer = deviceIdentifyingData.Manufacturer;
						modelDeviceVxiFirewire.ModelNumber = deviceIdentifyingData.ModelNumber;
						modelDeviceVxiFirewire.SerialNumber = deviceIdentifyingData.SerialNumber;
						modelDeviceVxiFirewire.FirmwareRevision = deviceIdentifyingData.FirmwareRevision;
						modelDeviceVxiFirewire.FailedReason = deviceIdentifyingData.FailedReason;
						modelDeviceVxiFirewire.WarningReason = deviceIdentifyingData.WarningReason;
						// Failed and Warning follow only from whether the reason strings left in
						// deviceIdentifyingData are non-empty.
						modelDeviceVxiFirewire.Failed = !string.IsNullOrEmpty(deviceIdentifyingData.FailedReason);
						modelDeviceVxiFirewire.Warning = !string.IsNullOrEmpty(deviceIdentifyingData.WarningReason);
					}
					else
					{
						modelDeviceVxiFirewire.Failed = true;
						modelDeviceVxiFirewire.FailedReason = "No parent interface for this device was found.";
					}
				}
				else
				{
					modelElement.FailedReason = string.Format("{0} not a valid element type.", element.GetType().Name);
					mLogger.LogError(modelElement.FailedReason, new object[]
					{
						logSource
					});
				}
				mLogger.LogInformation(string.Format("{0}: {1} Verified = {2}, Failed = {3}, exit lock", new object[]
				{
					logSource,
					modelElement,
					modelElement.Verified,
					modelElement.Failed
				}));
			}
			return modelElement;
		}

		private void GetDeviceAttributes(ModelInterfaceVxiFirewire intfc, string visaAddress, DeviceIdentifyingData deviceData)
		{
			// Searches the hardware device list for an exact VISA name match. The firmware
			// revision is reported as unknown, and the serial number is built from the interface
			// and the device. With no match, deviceData is left as it was.
			HwConfigVxiFirewire hwConfigVxiFirewire = this.mServiceProvider.GetService<IConfigDll>(this.AgentName) as HwConfigVxiFirewire;
			foreach (ModelDevice current in hwConfigVxiFirewire.GetAvailableDevices(intfc))
			{
				ModelDeviceVxiFirewire modelDeviceVxiFirewire = current as ModelDeviceVxiFirewire;
				if (modelDeviceVxiFirewire != null && modelDeviceVxiFirewire.VisaName == visaAddress)
				{
					deviceData.FirmwareRevision = "<Unknown Revision>";
					deviceData.Manufacturer = modelDeviceVxiFirewire.Manufacturer;
					deviceData.SerialNumber = modelDeviceVxiFirewire.CreateSerialNumber(intfc, modelDeviceVxiFirewire);
					deviceData.ModelNumber = modelDeviceVxiFirewire.ModelNumber;
					break;
				}
			}
		}

		public IEnumerable<string> GetManuallyAddableDevices(IInstrumentRepository model)
		{
			return new List<string>();
		}

		/// <summary>
		/// Interfaces are represented by their persisted record properties. Any other element gets
		/// an empty case-insensitive dictionary.
		/// </summary>
		private IMetaDictionary GetElementRepresentation(ModelElement element)
		{
			ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = element as ModelInterfaceVxiFirewire;
			Dictionary<string, string> dictionary = null;
			if (modelInterfaceVxiFirewire != null)
			{
				dictionary = this.CreateInterfaceRepresentation(modelInterfaceVxiFirewire).Properties;
			}
			else
			{
				dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			}
			return new MetaDictionary(dictionary);
		}

		/// <summary>
		/// Names must contain "VXI-Firewire interface". The text from the last "VXI" onward is
		/// taken as the VISA name, so "VXI-Firewire interface VXI0" gives "VXI0", which must equal
		/// an interface's VISA name exactly. A name without the marker returns null, and an
		/// unmatched VISA name returns an empty dictionary.
		/// </summary>
		public IMetaDictionary GetManualAddParameters(string deviceName, IInstrumentRepository model)
		{
			string str = "Vxi.GetManualAddParameters";
			mLogger.LogInformation("++" + str + " deviceName:" + deviceName);
			ModelElement modelElement = null;
			if (!deviceName.Contains("VXI-Firewire interface"))
			{
				return null;
			}
			int vxiIndex = deviceName.LastIndexOf("VXI");
			string interfaceVisaName = deviceName.Substring(vxiIndex);
			List<ModelElement> list = (from e in model.GetInterfaces()
			where e is ModelInterfaceVxiFirewire
			select e).ToList<ModelElement>();
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].VisaName == interfaceVisaName)
				{
					modelElement = list[i];
					break;
				}
			}
			if (modelElement != null)
			{
				return this.GetElementRepresentation(modelElement);
			}
			return new MetaDictionary();
		}

		/// <summary>
		/// Always reports an edit. The interface VISA name is the text from the last "VXI" onward,
		/// and the device name is left empty.
		/// </summary>
		private void ParseName(string name, ref bool isEdit, ref bool isAdd, ref string visaIntfName, ref string visaDevName)
		{
			isEdit = true;
			isAdd = false;
			visaIntfName = string.Empty;
			visaDevName = string.Empty;
			int vxiIndex = name.LastIndexOf("VXI");
			visaIntfName = name.Substring(vxiIndex);
		}

		/// <summary>
		/// Rebuilds the interface from the supplied parameters. The first model interface whose
		/// VISA name occurs within the parsed name is used. Its persistent id, agent name and cage
		/// ids are then copied over, so edited parameters cannot change the interface's identity.
		/// With no matching interface the result is null.
		/// </summary>
		public ModelElement ConstructElement(string name, IMetaDictionary parameters, IInstrumentRepository model)
		{
			Dictionary<string, string> dictionary = parameters.ToPropertyDictionary();
			bool isEdit = false;
			bool isAdd = false;
			string interfaceVisaName = string.Empty;
			string deviceName = string.Empty;
			this.ParseName(name, ref isEdit, ref isAdd, ref interfaceVisaName, ref deviceName);
			List<ModelElement> list = (from e in model.GetInterfaces()
			where e is ModelInterfaceVxiFirewire
			select e).ToList<ModelElement>();
			ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = null;
			for (int i = 0; i < list.Count; i++)
			{
				if (interfaceVisaName.Contains(list[i].VisaName))
				{
					modelInterfaceVxiFirewire = (list[i] as ModelInterfaceVxiFirewire);
					break;
				}
			}
			if (modelInterfaceVxiFirewire == null)
			{
				return null;
			}
			InterfaceDataRecord interfaceDataRecord = new InterfaceDataRecord(modelInterfaceVxiFirewire.PersistentId);
			interfaceDataRecord.Properties = dictionary;
			if (!interfaceDataRecord.Properties.ContainsKey("RecordType"))
			{
				interfaceDataRecord.Properties.Add("RecordType", modelInterfaceVxiFirewire.GetType().Name);
			}
			ModelElement modelElement = this.ReconstituteInterface(interfaceDataRecord);
			modelElement.PersistentId = modelInterfaceVxiFirewire.PersistentId;
			modelElement.AgentName = modelInterfaceVxiFirewire.AgentName;
			ModelInterfaceVxiFirewire modelInterfaceVxiFirewire2 = modelElement as ModelInterfaceVxiFirewire;
			modelInterfaceVxiFirewire2.CageIdHi = modelInterfaceVxiFirewire.CageIdHi;
			modelInterfaceVxiFirewire2.CageIdLo = modelInterfaceVxiFirewire.CageIdLo;
			return modelElement;
		}

		/// <summary>
		/// Produces the "VXI-Firewire interface &lt;VISA name&gt;" strings that
		/// GetEditableParameters and GetManualAddParameters parse back.
		/// </summary>
		public IEnumerable<string> GetManuallyEditableDevices(IInstrumentRepository model)
		{
			List<string> list = new List<string>();
			List<ModelElement> list2 = (from e in model.GetInterfaces()
			where e is ModelInterfaceVxiFirewire
			select e).ToList<ModelElement>();
			for (int i = 0; i < list2.Count; i++)
			{
				string item = string.Format("{0} {1}", "VXI-Firewire interface", list2[i].VisaName);
				list.Add(item);
			}
			return list;
		}

		public IMetaDictionary GetEditableParameters(string editName, IInstrumentRepository model)
		{
			IMetaDictionary metaDictionary = new MetaDictionary();
			string visaName = string.Empty;
			// Accepts names that start with the prefix, ignoring case, or that contain "8491". The
			// prefix is then removed and the rest trimmed to get the VISA name.
			if (!editName.StartsWith("VXI-Firewire interface", StringComparison.InvariantCultureIgnoreCase) && !editName.Contains("8491"))
			{
				return metaDictionary;
			}
			visaName = editName.Replace("VXI-Firewire interface", string.Empty).Trim();
			ModelElement modelElement = model.FindByVisaName(visaName);
			if (modelElement == null)
			{
				return metaDictionary;
			}
			return ApiRepresentationVxiFirewire.MakeInterfaceParameters(this, (ModelInterfaceVxiFirewire)modelElement);
		}

		public IEnumerable<ModelElement> DeleteDevice(string name, IInstrumentRepository model)
		{
			return model.DefaultDeleteDevice(name);
		}

		/// <summary>
		/// Asks the engine to auto-configure this agent before a refresh, which adds any newly
		/// connected interfaces first.
		/// </summary>
		public void DoPreRefresh(IInstrumentRepository model)
		{
			if (this.mServices != null)
			{
				this.mServiceProvider.GetService<IInstrumentDiscoveryEngine>().AutoConfigure(this);
			}
		}

		public void ElementDeleted(ModelElement element)
		{
			// lu is captured by the task. It is parsed from the deleted interface's logical unit,
			// so "16" gives 16, and any unparsable value is sent as -1 together with the cage ids.
			int lu = 0;
			Task.Factory.StartNew(delegate
			{
				this.mLogger.LogInformation(string.Format("element deleted:{0}", element));
				IConfigDll service = this.mServiceProvider.GetService<IConfigDll>(this.AgentName);
				if (service != null)
				{
					service.InitializeDll();
					ModelInterfaceVxiFirewire modelInterfaceVxiFirewire = element as ModelInterfaceVxiFirewire;
					if (modelInterfaceVxiFirewire != null)
					{
						try
						{
							lu = int.Parse(modelInterfaceVxiFirewire.LogicalUnit);
						}
						catch
						{
							lu = -1;
							mLogger.LogInformation(string.Format("LogicalUnit integer conversion failed, LU: {0}", modelInterfaceVxiFirewire.LogicalUnit));
						}
						HwConfigVxiFirewire.NotifyInterfaceDeleted(lu, modelInterfaceVxiFirewire.CageIdLo, modelInterfaceVxiFirewire.CageIdHi);
					}
					service.UninitializeDll();
				}
			});
		}

		public void ElementAdded(ModelElement element)
		{
			Task.Factory.StartNew(delegate
			{
				this.mLogger.LogInformation(string.Format("element added:{0}", element));
				IConfigDll service = this.mServiceProvider.GetService<IConfigDll>(this.AgentName);
				if (service != null)
				{
					service.InitializeDll();
					// Only interface additions are forwarded. Added devices just open and close
					// the config DLL.
					if (element is ModelInterfaceVxiFirewire)
					{
						HwConfigVxiFirewire.NotifyInterfaceAdded();
					}
					service.UninitializeDll();
				}
			});

		}

		public void ElementUpdated(ModelElement element)
		{
		}
	}
}
