/*
 * Discovers PXI chassis and modules by parsing an INI file in the Windows directory and exposes
 * them as interfaces and devices to the host framework. The constructor runs discovery once and
 * fills a dictionary that maps each interface number to its list of devices. Later interface
 * queries re-run discovery only when the file's last write time is newer than the stored time.
 * Interface listing, device lookup and verification all read that same dictionary. The three
 * presence checks go through replaceable delegate properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Xml.XPath;
using System.Linq;
using System.Management;
using Connectivity.Common;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.PXI.IoAgent
{
	using ConnectionExpert.Server.Framework;

	public class HwConfigPxi : IConfigDll
	{
		/// <summary>
		/// Comma-separated parameter list registered unchanged under the driver name by
		/// AddParamsEntry.
		/// </summary>
		private const string _tulipDriverParams = "LU,Name,Interface,NotUsed,NotUsed,PxiInterfaceNumber";

		/// <summary>
		/// Source of the nonconfig data that InitializeDll extends. The constructor guarantees it
		/// is non-null.
		/// </summary>
		private INonconfigDataStore _nonconfigDataManager = null;
		private ILogger mLogger;
		/// <summary>
		/// Map from PXI interface number to every chassis and module entry discovered on it.
		/// FindAvailableDevices clears and refills it in place.
		/// </summary>
		private Dictionary<int, List<ModelDevice>> _deviceDictionary = null;
		/// <summary>
		/// Static, so the up-to-60-second wait for a missing INI file happens at most once per
		/// process. The flag is cleared only after a wait has actually run.
		/// </summary>
		private static bool _isBootTime = true;
		/// <summary>
		/// Holds an error raised while static fields initialise, before any logger exists. The next
		/// constructor logs it and then clears it.
		/// </summary>
		private static string pendingStaticError = "";
		/// <summary>
		/// Starts at the system boot time and is replaced by the INI file's write time after each
		/// discovery. FindAvailableInterfaces compares against it to decide whether to re-parse.
		/// </summary>
		private static DateTime _pxiConfigFileUpdateTime = GetLastSystemBootUpTime();
		/// <summary>
		/// Per instance, so InitializeDll writes the parameter entry at most once for each
		/// HwConfigPxi object.
		/// </summary>
		private bool _tulipParmsInitialized = false;
		public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();
		public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);
		public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface);

		private GetAvailableInterfacesDelegate _getAvailableInterfacesProc = null;
		private IsInterfacePresentDelegate _isInterfacePresentProc = null;
		private IsDevicePresentDelegate _isDevicePresentProc = null;

		/// <summary>
		/// When unset, or set to null, the getter falls back to FindAvailableInterfaces. A caller
		/// can assign another source of interfaces.
		/// </summary>
		public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
		{
			get
			{
				if (_getAvailableInterfacesProc == null)
				{
					_getAvailableInterfacesProc = this.FindAvailableInterfaces;
				}

				return _getAvailableInterfacesProc;
			}
			set
			{
				_getAvailableInterfacesProc = value;
			}
		}

		/// <summary>
		/// Defaults lazily to IsInterfacePresent. Assigning null restores the default on the next
		/// read.
		/// </summary>
		public IsInterfacePresentDelegate IsInterfacePresentProc
		{
			get
			{
				if (_isInterfacePresentProc == null)
				{
					_isInterfacePresentProc = this.IsInterfacePresent;
				}

				return _isInterfacePresentProc;
			}
			set
			{
				_isInterfacePresentProc = value;
			}
		}

		/// <summary>
		/// Defaults lazily to IsDevicePresent. VerifyElement calls through this property for both
		/// modules and chassis.
		/// </summary>
		public IsDevicePresentDelegate IsDevicePresentProc
		{
			get
			{
				if (_isDevicePresentProc == null)
				{
					_isDevicePresentProc = this.IsDevicePresent;
				}

				return _isDevicePresentProc;
			}
			set
			{
				_isDevicePresentProc = value;
			}
		}

		/// <summary>
		/// Throws ArgumentNullException for either null argument. It then parses the INI file
		/// immediately, so the dictionary is ready before the first query.
		/// </summary>
		public HwConfigPxi(INonconfigDataStore ncDataManager, ILoggerFactory loggerFactory)
		{
			if (ncDataManager == null)
			{
				throw new ArgumentNullException("ncDataManager");
			}
			if (loggerFactory == null)
			{
				throw new ArgumentNullException("loggerFactory");
			}
			this._nonconfigDataManager = ncDataManager;
			mLogger = loggerFactory.CreateLogger<HwConfigPxi>();
			// Flushes any error captured by GetLastSystemBootUpTime during static initialisation.
			if (pendingStaticError.Length > 0)
			{
				mLogger.LogError(pendingStaticError);
				pendingStaticError = "";
			}

			_deviceDictionary = new Dictionary<int, List<ModelDevice>>();

			FindAvailableDevices();

			// Taken after parsing, so FindAvailableInterfaces re-parses only when the file is
			// written again later.
			_pxiConfigFileUpdateTime = GetPxiConfigFileUpdateTime();
		}

		public string AgentId
		{
			get { return IoAgentModulePxi.GetAgentId(); }
		}

		public string TulipDriverName
		{
			get { return IoAgentModulePxi.GetTulipDriverName(); }
		}

		public Dictionary<int, List<ModelDevice>> DeviceDictionary
		{
			get { return _deviceDictionary; }
			set { _deviceDictionary = value; }
		}

		public int GetAgentVersion()
		{
			return 0;
		}

		/// <summary>
		/// Always returns true, even when no nonconfig data is available and nothing was saved. A
		/// later call retries in that case because the flag stays false.
		/// </summary>
		public bool InitializeDll()
		{
			if ((!_tulipParmsInitialized) && (_nonconfigDataManager != null))
			{
				NonconfigData ncData = _nonconfigDataManager.GetNonconfigData();
				if (ncData != null)
				{
					AddParamsEntry(ncData);
					_nonconfigDataManager.SaveNonconfigData(ncData);
					_tulipParmsInitialized = true;
				}
			}

			return true;
		}

		public void UninitializeDll()
		{
		}

		public IEnumerable<ModelInterface> GetAvailableInterfaces()
		{
			return GetAvailableInterfacesProc();
		}

		/// <summary>
		/// Returns a snapshot array of the stored list for the interface's number. Any non-PXI
		/// interface, or a number with no entry, yields an empty array.
		/// </summary>
		public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
		{
			ModelInterfacePxi pxiInterface = modelInterface as ModelInterfacePxi;

			if ((pxiInterface != null) && (_deviceDictionary != null) && (_deviceDictionary.Count > 0))
			{
				try
				{
					// The key test means the indexer below does not normally throw. The catch
					// handles the case where the key disappears in between.
					if (_deviceDictionary.Keys.ToList().IndexOf(pxiInterface.InterfaceNumber) >= 0)
					{
						// Stamps the parent on the shared stored objects themselves, so later
						// verification of these devices can find their interface through Parent.
						foreach (ModelDevice device in _deviceDictionary[pxiInterface.InterfaceNumber])
						{
							if (device != null)
							{
								device.Parent = pxiInterface;
								device.ParentId = pxiInterface.PersistentId;
							}
						}

						return _deviceDictionary[pxiInterface.InterfaceNumber].ToArray();
					}
				}
				catch (KeyNotFoundException)
				{
					mLogger.LogError(string.Format("PXI interface {0} is not configured.", pxiInterface.InterfaceNumber));
				}
			}

			return new ModelDevice[0];
		}

		/// <summary>
		/// Starts pessimistic with Failed set to true and clears it only on a positive match. Every
		/// path leaves Verified set to true.
		/// </summary>
		public void VerifyElement(ModelElement element)
		{
			element.Verified = true;
			element.Failed = true;

			if (element is ModelInterfacePxi)
			{
				ModelInterfacePxi pxiInterface = element as ModelInterfacePxi;
				// With an empty or null dictionary the interface stays failed and FailedReason is
				// left untouched.
				if ((_deviceDictionary != null) && (_deviceDictionary.Count > 0))
				{
					if (_deviceDictionary.Keys.ToList().IndexOf(pxiInterface.InterfaceNumber) >= 0)
					{
						element.Failed = false;
					}
					else
					{
						element.FailedReason = "Interface is not present";
					}
				}
			}
			else if (element is ModelDevicePxi)
			{
				ModelInterfacePxi parentIntf = null;
				ModelElement parent = element.Parent;
				if (parent != null)
				{
					parentIntf = parent as ModelInterfacePxi;
				}

				if (parentIntf != null)
				{
					ModelDevicePxi device = element as ModelDevicePxi;
					// Presence is decided by the replaceable delegate, which by default matches
					// against the entries stored under the parent's interface number.
					if (IsDevicePresentProc(device, parentIntf))
					{
						element.Failed = false;
					}
					else
					{
						element.FailedReason = "This device is not present.";
					}
				}
				else
				{
					element.FailedReason = "The VISA interface for this device was not found.";
				}
			}
			else if (element is ModelChassis)
			{
				ModelInterfacePxi parentIntf = null;
				ModelElement parent = element.Parent;
				if (parent != null)
				{
					parentIntf = parent as ModelInterfacePxi;
				}

				if (parentIntf != null)
				{
					ModelChassis chassis = element as ModelChassis;
					// A chassis is checked through the same device delegate because chassis
					// entries are stored in the same per-interface device lists.
					if (IsDevicePresentProc(chassis, parentIntf))
					{
						element.Failed = false;
					}
					else
					{
						element.FailedReason = "This chassis is no longer present.";
					}
				}
				else
				{
					element.FailedReason = "The VISA interface for this device was not found.";
				}
			}
			else
			{
				element.FailedReason = "This is not a valid element for this agent.";
			}
		}

		public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
		{
			return true;
		}

		/// <summary>
		/// Re-parses the INI file first if it has been written since the last parse. It then
		/// returns one new PXI interface object per dictionary key, carrying only its interface
		/// number.
		/// </summary>
		private ModelInterface[] FindAvailableInterfaces()
		{
			List<ModelInterface> interfaces = new List<ModelInterface>();

			DateTime pxiConfigUpdateTime = GetPxiConfigFileUpdateTime();
			// When the file is absent, GetPxiConfigFileUpdateTime returns the current time, which
			// is later than the stored time. Every call then re-runs discovery.
			if (pxiConfigUpdateTime > _pxiConfigFileUpdateTime)
			{
				FindAvailableDevices();
				_pxiConfigFileUpdateTime = pxiConfigUpdateTime;
			}

			if ((_deviceDictionary != null) && (_deviceDictionary.Count > 0))
			{
				try
				{
					foreach (int x in _deviceDictionary.Keys)
					{
						ModelInterfacePxi intf = new ModelInterfacePxi();
						intf.InterfaceNumber = x;
						interfaces.Add(intf);
					}
				}
				catch
				{
				}
			}

			return interfaces.ToArray();
		}

		/// <summary>
		/// Performs a linear scan of the dictionary keys for the interface number. The
		/// interfacesPresent argument is not consulted. The result is logged on every call.
		/// </summary>
		private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent)
		{
			bool isFound = false;

			if ((_deviceDictionary != null) && (_deviceDictionary.Count > 0))
			{
				int[] devIds = _deviceDictionary.Keys.ToArray();
				ModelInterfacePxi mi = interfaceToCheck as ModelInterfacePxi;
				foreach (int id in devIds)
				{
					if (mi.InterfaceNumber == id)
					{
						isFound = true;
						break;
					}
				}

			}

			mLogger.LogInformation(string.Format("{0} interface, present = {1}",
										interfaceToCheck.ToString(), isFound.ToString()));
			return isFound;
		}

		/// <summary>
		/// Rebuilds the dictionary from the INI file in two passes: "[ChassisN]" sections first,
		/// then "[PxiDeviceN]" sections. Every exception, including a missing windir variable, is
		/// caught by the outermost handler and logged as a warning. That can leave the dictionary
		/// partly filled.
		/// </summary>
		private void FindAvailableDevices()
		{
			try
			{
				string iniFile = (Path.Combine(Environment.GetEnvironmentVariable("windir"), "ktPxiCfg.ini"));
				if (!File.Exists(iniFile))
				{
					// It is not very unlikely ktPxiCfg.ini is not present immediately after system startup,
					// because DPO might not finish this file generation up to that time.
					// Accordingly, it is recommended to wait for a while.
					Stopwatch sw = new Stopwatch();
					sw.Start();
					// Polls every 100 ms for up to 60 seconds, and only during the first
					// missing-file wait of the process.
					while (_isBootTime && !File.Exists(iniFile) && sw.ElapsedMilliseconds < 60000)
					{
						Thread.Sleep(100);
					}

					if (_isBootTime)
					{
						_isBootTime = false;
					}
				}

				// If the file is still missing, nothing is cleared and the dictionary keeps its
				// previous contents.
				if (File.Exists(iniFile))
				{
					// Get the global mutex to make sure one read and write from/to ktPxiCfg.ini
					Mutex globalMutex = null;
					bool mutexSucceed = false;
					try
					{
						mLogger.LogInformation("Before processing ktPxiCfg.ini, acquiring globally shared mutex in order to access this file exclusively.");
						// Only opens an existing named mutex and never creates one. If it is
						// absent or inaccessible, parsing goes ahead without exclusion.
						globalMutex = Mutex.OpenExisting("Global\\__KeysightPxiMutex");
					}
					catch (WaitHandleCannotBeOpenedException)
					{
						// Mutex does not exist
						mLogger.LogWarning("Trying to open globally shared mutex. But, mutex does not exist.");
					}
					catch (UnauthorizedAccessException e)
					{
						// User doesn't have mutex access right required!
						mLogger.LogWarning("Unauthorized access to the globally shared mutex. Message: " + e.Message);
					}
					catch (Exception e)
					{
						// Exception opening mutex
						mLogger.LogWarning("Open existing mutex raised an exception. Message: " + e.Message);
					}

					if (globalMutex != null)
					{
						try
						{
							// Waits at most 10 seconds. A false result lets parsing continue
							// unsynchronised.
							mutexSucceed = globalMutex.WaitOne(10000);
						}
						catch (AbandonedMutexException)
						{
							// An abandoned mutex is still owned by this thread after the
							// exception, so it must be treated as acquired and released later.
							mutexSucceed = true;
						}
						catch (Exception e)
						{
							// Mutex acquire exception
							mLogger.LogWarning("Wait for globally shared mutex raised an exception. Message: " + e.Message);
						}
					}

					if (mutexSucceed)
					{
						mLogger.LogInformation("Globally shared mutex is acquired successfully.");
					}
					else
					{
						mLogger.LogWarning("Failed to acquire globally shared mutex. But, still continues to do PXI discovery.");
					}

					// The finally block below releases and disposes the mutex even if parsing
					// throws partway through.
					try
					{
					// Tracks which interface numbers already have a list, so each key is added to
					// the dictionary once.
					List<int> intflist = new List<int>();

					if (_deviceDictionary == null)
					{
						_deviceDictionary = new Dictionary<int, List<ModelDevice>>();
					}
					else
					{
						_deviceDictionary.Clear();
					}

					string[] items = File.ReadAllLines(iniFile);
					char[] eqDelimiter = new char[] { '=' };
					char[] semiColonDelimiter = new char[] { ';' };

					// Find Chassis
					int chassisCount = 0;
					// Uses the first line containing "chassiscount" in any case. For example,
					// "ChassisCount=2" yields 2, and sections "[Chassis1]" and "[Chassis2]" are
					// then searched for.
					string chassisCountString = Array.Find<string>(items, item => item.ToLower().IndexOf("chassiscount") >= 0);
					if (!string.IsNullOrEmpty(chassisCountString))
					{
						int.TryParse(chassisCountString.Split(eqDelimiter)[1], out chassisCount);
					}
					mLogger.LogInformation("Chassis count = " + chassisCount.ToString());

					Dictionary<int, string> keysightChassisSNList = new Dictionary<int, string>();

					string chassisToken = string.Empty;
					int chassisTokenIndex = -1;
					if (chassisCount > 0)
					{
						for (int i = 1; i <= chassisCount; i++)
						{
							chassisToken = "[Chassis" + i.ToString() + "]";
							// Section headers must match the whole line exactly, including case. A
							// header on the first line of the file (index 0) is ignored by the
							// test below.
							chassisTokenIndex = Array.IndexOf(items, chassisToken);
							if (chassisTokenIndex > 0)
							{
								mLogger.LogInformation("Processing chassis......");
								ModelChassis chassis = new ModelChassis();

								chassisTokenIndex++; // Move to the next line
								// A section ends at the first empty line or at the end of the
								// file. Without a blank line, the next section's header falls to
								// the default case and its keys overwrite this chassis's values.
								while ((chassisTokenIndex < items.Length) && (items[chassisTokenIndex] != string.Empty))
								{
									// Process chassis: each iteration is every line inside each chassis, such as "ChassisNumber=1"
									string[] chassisParams = items[chassisTokenIndex].Split(eqDelimiter);
									string ciu = chassisParams[0].ToLower();
									switch (ciu)
									{
										case "chassisnumber":
											int chassisNumber = 0;
											int.TryParse(chassisParams[1], out chassisNumber);
											chassis.ChassisNumber = chassisNumber;
											break;
										case "chassistype": 
											int chassisType = 0;
											int.TryParse(chassisParams[1], out chassisType);
											chassis.ChassisType = chassisType;
											break;
										case "modelstring":
											chassis.ModelNumber = chassisParams[1];
											break;
										case "vendorstring":
											chassis.Manufacturer = chassisParams[1];
											break;
										case "serialnumber":
											chassis.SerialNumber = chassisParams[1];
											break;
										case "interfacenumber":
											int intfc = 0;
											int.TryParse(chassisParams[1], out intfc);
											chassis.InterfaceNumber = intfc;
											break;
										case "slotlist":
											chassis.SlotList = chassisParams[1];
											break;
										case "triggerbuslist":
											chassis.TriggerBusList = chassisParams[1];
											break;
										case "triggerslotlist":
											chassis.TriggerSlotList = chassisParams[1];
											break;
										case "pcibussegmentlist":
											chassis.PciBusSegmentList = chassisParams[1];
											break;
										case "pcibusnumberlist":
											chassis.PciBusNumberList = chassisParams[1];
											break;
										case "addressinfo":
											chassis.RawControllerAddress = chassisParams[1].Trim();
											break;
										case "chassisid":
											chassis.ChassisID = chassisParams[1];
											break;
										case "macaddress":
											chassis.MACAddress = chassisParams[1];
											break;
										case "iskeysightchassis":
											int isKa = 0;
											int.TryParse(chassisParams[1], out isKa);
											chassis.IsKeysightChassis = isKa;
											break;
										case "verified":
											int verified = 0;
											int.TryParse(chassisParams[1], out verified);
											chassis.Verified = verified == 1;
											break;
										case "connected":
											int connected = 0;
											int.TryParse(chassisParams[1], out connected);
											chassis.Connected = connected;
											break;
										case "deletable":
											int deletable = 0;
											int.TryParse(chassisParams[1], out deletable);
											chassis.Deletable = deletable;
											break;
										case "parent":
											int parent = 0;
											int.TryParse(chassisParams[1], out parent);
											chassis.ParentNum = parent;
											break;
										default:
											break;
									}

									chassisTokenIndex++;
								}

								// Only chassis with a positive number are kept. A chassis without
								// a serial gets a synthetic one, such as "V:MX" for vendor "V",
								// model "M" and PCI bus list "X".
								if (chassis.ChassisNumber > 0)
								{
									if (chassis.SerialNumber == string.Empty)
									{
										chassis.SerialNumber = chassis.Manufacturer + ":" + chassis.ModelNumber + chassis.PciBusNumberList;
									}

									if (chassis.InterfaceNumber >= 0)
									{
										if (intflist.IndexOf(chassis.InterfaceNumber) < 0)
										{
											_deviceDictionary.Add(chassis.InterfaceNumber, new List<ModelDevice>());
											intflist.Add(chassis.InterfaceNumber);
										}

										_deviceDictionary[chassis.InterfaceNumber].Add(chassis);
										mLogger.LogInformation(string.Format("Added chassis to device list: vendor = {0}, model = {1}, SN = {2}, chassis_id = {3}, VISAName = {4}",
										chassis.Manufacturer, chassis.ModelNumber, chassis.SerialNumber, chassis.ChassisID, chassis.VisaName));
									}

									// Chassis whose model string contains any of the three listed
									// substrings have their serial recorded by chassis number for
									// the module pass. A duplicate chassis number makes Add throw,
									// which ends parsing through the outer catch.
									if (chassis.ModelNumber.ToLower().IndexOf("m9018") >= 0 || chassis.ModelNumber.ToLower().IndexOf("m9019") >= 0
										|| chassis.ModelNumber.ToLower().IndexOf("m9010") >= 0)
									{
										keysightChassisSNList.Add(chassis.ChassisNumber, chassis.SerialNumber);
									}
								}
							}
						}
					}

					int deviceNumber = 0;
					// Modules are numbered from 0 upward without gaps. The loop stops at the first
					// missing number, because IndexOf returns -1.
					int devTokenIndex = Array.IndexOf(items, "[PxiDevice" + deviceNumber.ToString() + "]");
					while (devTokenIndex > 0)
					{
						ModelDevicePxi device = new ModelDevicePxi();

						// Move to the next line
						devTokenIndex++;

						while ((devTokenIndex < items.Length) && (items[devTokenIndex] != string.Empty))
						{
							// Process device: each iteration is every line inside each device, such as "busnumber=1", ...
							string[] deviceParams = items[devTokenIndex].Split(eqDelimiter);
							string paramName = deviceParams[0].ToLower();
							switch (paramName)
							{
								case "busnumber":
									int busN = -1;
									int.TryParse(deviceParams[1], out busN);
									device.Bus = busN;
									break;
								case "devnumber":
									int devN = 0;
									int.TryParse(deviceParams[1], out devN);
									device.Device = devN;
									break;
								case "funcnumber":
									int funcN = 0;
									int.TryParse(deviceParams[1], out funcN);
									device.Function = funcN;
									break;
								case "interfacenumber":
									int intfcN = 0;
									int.TryParse(deviceParams[1], out intfcN);
									device.InterfaceNumber = intfcN;
									break;
								case "chassisnumber":
									int chassisN = 0;
									int.TryParse(deviceParams[1], out chassisN);
									device.ChassisNumber = chassisN;
									break;
								case "slotnumber":
									int slotN = -1;
									int.TryParse(deviceParams[1], out slotN);
									device.SlotNumber = slotN;
									break;
								case "manufname":
									device.Manufacturer = deviceParams[1];
									break;
								case "modelname":
									device.ModelNumber = deviceParams[1];
									device.RawModelName = deviceParams[1];
									break;
								case "addressinfo":
									string[] addresses = deviceParams[1].Split(semiColonDelimiter);
									if (addresses != null)
									{
										foreach (string a in addresses)
										{
											// Keeps only address entries containing "pxi0" or
											// "pxi10" in any case. The separator is ';'.
											if (a.ToLower().IndexOf("pxi0") >= 0 || a.ToLower().IndexOf("pxi10") >= 0)
											{
												device.AddressList.Add(a);
											}
										}
									}
									break;
								case "mergetochassis":
									int mtc = 0;
									int.TryParse(deviceParams[1], out mtc);
									device.MergeToChassis = mtc;
									break;
								case "visible":
									int visible = 1;  // visible by default
									int.TryParse(deviceParams[1], out visible);
									device.Visible = visible;
									break;
								case "endpointindex":
									int epi = 0;
									int.TryParse(deviceParams[1], out epi);
									device.EndpointIndex = epi;
									break;
								case "occupiedslotlist":
									device.OccupiedSlotList = deviceParams[1];
									break;
								case "slotoffset":
									int so = 0;
									int.TryParse(deviceParams[1], out so);
									device.SlotOffset = so;
									break;
								case "maxlwidth":
									device.MaxLinkWidth = deviceParams[1];
									break;
								case "actuallwidth":
									device.ActualLinkWidth = deviceParams[1];
									break;
								default:
									break;
							}

							devTokenIndex++;
						}

						// Reaching the end of the file ends the scan. Otherwise the next
						// sequentially numbered section is looked up.
						if (devTokenIndex == items.Length) // If next token index is the last line, move to beyond index of "items"
						{
							devTokenIndex = -1;
						}
						else
						{
							deviceNumber++;
							devTokenIndex = Array.IndexOf(items, "[PxiDevice" + deviceNumber.ToString() + "]");
						}

						// Modules with a negative bus number are read but not added to any list.
						if (device.Bus >= 0)
						{
							// For M9018 and M9010, treat them as chassis
							if (device.RawModelName.ToLower().IndexOf("m9018") >= 0 || device.RawModelName.ToLower().IndexOf("m9019") >= 0
								|| device.RawModelName.ToLower().IndexOf("m9010") >= 0)
							{
								if (keysightChassisSNList.Count > 0)
								{
									string chassisSN = string.Empty;
									// Gives a module of the listed model families the serial of
									// the chassis with the same chassis number. The serial
									// assignments further down replace it for modules with a
									// non-negative interface number.
									if (keysightChassisSNList.TryGetValue(device.ChassisNumber, out chassisSN))
									{
										device.SerialNumber = chassisSN;
									}
								}
							}

							if (InstrumentIdHelper.IsCompanyDevice(device.Manufacturer))
							{
								// For manufacturers recognised by the helper, the model number
								// becomes the helper's sanitized form of the raw model name. The
								// raw name is kept in RawModelName.
								device.ModelNumber = InstrumentIdHelper.SanitizeModelNumber(device.RawModelName);
							}

							if (device.InterfaceNumber >= 0)
							{
								if (intflist.IndexOf(device.InterfaceNumber) < 0)
								{
									_deviceDictionary.Add(device.InterfaceNumber, new List<ModelDevice>());
									intflist.Add(device.InterfaceNumber);
								}

								// The base entry uses address format 1. Clones below use formats 2
								// and 3, so one module can produce up to three entries.
								device.AddressFormat = 1;
								if ((device.Bus >= 0) && (device.Device >= 0) && (device.Function >= 0))
								{
									// Builds the serial from vendor, model and
									// bus/device/function. For example, vendor "V", model "M", bus
									// 3, device 0, function 1 gives "V:M::3-0.1".
									device.SerialNumber = device.Manufacturer + ":" +
															device.ModelNumber + "::" + device.Bus + "-" + device.Device + "." + device.Function;
								}
								else
								{
									device.SerialNumber = device.Manufacturer + ":"
													+ device.ModelNumber + "::" + device.VisaName;
								}

								_deviceDictionary[device.InterfaceNumber].Add(device);
								mLogger.LogInformation(string.Format("Added module to device list: vendor = {0}, model = {1}, SN = {2}, VISAName = {3}",
											device.Manufacturer, device.ModelNumber, device.SerialNumber, device.VisaName));

								// bus.device.function format, supported by 8/9000 Agents
								// For PXI interface 0~9
								if ((device.InterfaceNumber < 10) && (device.Bus >= 0) && (device.Device >= 0) && (device.Function >= 0))
								{
									// Adds a bus.device.function copy only for interfaces 0 to 9.
									// It gets a fresh PersistentId so it is distinct from the base
									// entry.
									ModelDevicePxi devForBDF = (ModelDevicePxi)device.Clone();
									if (devForBDF != null)
									{
										devForBDF.AddressFormat = 2;
										devForBDF.PersistentId = Guid.NewGuid().ToString();
										_deviceDictionary[device.InterfaceNumber].Add(devForBDF);
									}
								}

								// chassis_number::slot_number format, supported by 8000 Agents of 6 family models.
								if ((device.ChassisNumber > 0) && (device.SlotNumber > 0))
								{
									// Adds a chassis::slot copy when both chassis and slot numbers
									// are positive. It also gets its own PersistentId.
									ModelDevicePxi devForSlot = (ModelDevicePxi)device.Clone();
									if (devForSlot != null)
									{
										devForSlot.AddressFormat = 3;
										devForSlot.PersistentId = Guid.NewGuid().ToString();
										_deviceDictionary[device.InterfaceNumber].Add(devForSlot);
									}
								}
							}
						}
					}

					}
					finally
					{
					// Release mutex
					if (globalMutex != null && mutexSucceed == true)
					{
						try
						{
							globalMutex.ReleaseMutex();
							mLogger.LogInformation("After processing ktPxiCfg.ini, globally shared mutex is successfully released.");
						}
						catch (Exception e)
						{
							mLogger.LogWarning("Releasing globally shared mutex handle raised an exception. Message: " + e.Message);
						}
					}
					if (globalMutex != null)
					{
						globalMutex.Dispose();
					}
					}
				}
				else
				{
					mLogger.LogWarning("ktPxiCfg.ini is not found.");
				}
			}
			catch (Exception hwe)
			{
				mLogger.LogWarning(string.Format("Processing ktPxiCfg.ini raised exception. Exception message: " + hwe.Message, new object[0]));
			}
		}

		/// <summary>
		/// Returns true only when an entry under the parent interface's number reports IsEquivalent
		/// to the given device. Any null argument, non-PXI parent or empty dictionary yields false.
		/// </summary>
		private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface)
		{
			bool isFound = false;

			if (device != null)
			{
				if (parentInterface != null)
				{
					ModelInterfacePxi parentIntf = parentInterface as ModelInterfacePxi;
					if (parentIntf != null)
					{
						if ((_deviceDictionary != null) && (_deviceDictionary.Count > 0))
						{
							try
							{
								KeyValuePair<int, List<ModelDevice>> dev =
									_deviceDictionary.First(item => item.Key == parentIntf.InterfaceNumber);
								foreach (ModelDevice d in dev.Value)
								{
									if (d != null && d.IsEquivalent(device))
									{
										isFound = true;
										break;
									}
								}
							}
							catch
							{
								mLogger?.LogInformation(string.Format("{0} device, SN = {1}, present = {2}", device.VisaName, device.SerialNumber, isFound));
							}
						}
					}
				}
			}

			return isFound;
		}

		/// <summary>
		/// Adds the driver name and the fixed parameter list to the supplied data. The caller is
		/// responsible for saving it.
		/// </summary>
		private void AddParamsEntry(NonconfigData dataManager)
		{
			dataManager.AddTulipParam(TulipDriverName, _tulipDriverParams);
		}

		private void AddTulipAliasEntry(NonconfigData dataManager)
		{
		}

		/// <summary>
		/// Queries WMI for the primary operating system's last boot time and converts the returned
		/// DMTF string. If no object is returned, or the query throws, it returns DateTime.MinValue
		/// and stores the message for the next constructor to log.
		/// </summary>
		private static DateTime GetLastSystemBootUpTime()
		{
			DateTime systemUptime = DateTime.MinValue;

			try
			{
				// ReadOnly IO
				SelectQuery queryObj = new SelectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem WHERE Primary='true'");
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryObj);
				ManagementObjectCollection moCollection = searcher.Get();
				if (moCollection.Count == 0)
				{
					pendingStaticError = string.Format("GetLastSystemBootUpTime return 0 for query.", new object[0]);
					return systemUptime;
				}

				foreach (ManagementObject mo in moCollection) // Place holder loop; there will be only one object
				{
					systemUptime = ManagementDateTimeConverter.ToDateTime(mo.Properties["LastBootUpTime"].Value.ToString());
				}
			}
			catch (Exception e)
			{
				pendingStaticError = string.Format("GetLastSystemBootUpTime raised exception. Exception message: " + e.Message, new object[0]);
			}

			return systemUptime;
		}

		/// <summary>
		/// Reads a CIM timestamp by keeping the text up to the '.' plus three digits. It parses
		/// only when that prefix is 18 characters long: 14 digits for year through second, the dot,
		/// and milliseconds. Any other shape returns DateTime.MinValue, while non-numeric digits
		/// make Convert throw.
		/// </summary>
		private static DateTime ParseCIM(string date_string)
		{
			DateTime parsedTime = DateTime.MinValue;
			if (date_string != null)
			{
				if (date_string.IndexOf('.') != -1)
				{
					string dateStr = date_string.Substring(0, date_string.IndexOf('.') + 4);
					if (dateStr.Length == 18)
					{
						int Year = System.Convert.ToInt32(dateStr.Substring(0, 4));
						int Month = System.Convert.ToInt32(dateStr.Substring(4, 2));
						int Day = System.Convert.ToInt32(dateStr.Substring(6, 2));
						int Hour = System.Convert.ToInt32(dateStr.Substring(8, 2));
						int Minute = System.Convert.ToInt32(dateStr.Substring(10, 2));
						int Second = System.Convert.ToInt32(dateStr.Substring(12, 2));
						int Millisecond = System.Convert.ToInt32(dateStr.Substring(15, 3));
						parsedTime = new DateTime(Year, Month, Day, Hour, Minute, Second, Millisecond);
					}
				}
			}
			return parsedTime;
		}

		/// <summary>
		/// Reports true only when the INI file exists and was last written before the most recent
		/// boot. Any exception yields false.
		/// </summary>
		private static bool StaleAgtPxiCfgFile()
		{
			try
			{
				string iniFile = (Path.Combine(Environment.GetEnvironmentVariable("windir"), "ktPxiCfg.ini"));
				if (File.Exists(iniFile))
				{
					DateTime bootTime = GetLastSystemBootUpTime();
					DateTime iniFileTime = File.GetLastWriteTime(iniFile);
					if (bootTime > iniFileTime)
					{
						return true;
					}
				}

				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Returns the INI file's last write time in local time. If the file is missing or the
		/// lookup throws, it returns the current time instead.
		/// </summary>
		private static DateTime GetPxiConfigFileUpdateTime()
		{
			DateTime fileTime = DateTime.Now;

			try
			{
				string iniFile = (Path.Combine(Environment.GetEnvironmentVariable("windir"), "ktPxiCfg.ini"));
				if (File.Exists(iniFile))
				{
					fileTime = File.GetLastWriteTime(iniFile);
				}
			}
			catch
			{
			}

			return fileTime;
		}
	}

}
