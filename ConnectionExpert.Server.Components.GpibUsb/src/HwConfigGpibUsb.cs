/*
 * Configures USB-connected GPIB interfaces. It finds interfaces from per-device registry subkeys,
 * finds and checks instruments on an interface through a remote SICL client, and changes an
 * interface's bus address. Discovery and presence checks run through four replaceable delegate
 * properties, and each falls back to the private implementation in this class when unset.
 * VerifyElement combines them: it lists the present interfaces before matching one, and it marks
 * each element verified and failed until a check passes. InitializeDll registers the driver
 * parameters in the nonconfig data. Each remote operation fetches a client from the factory and
 * hands it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;
using System.Diagnostics;

using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.GPIB
{
   public class HwConfigGpibUsb : IConfigDll
   {
      /// <summary>
      /// These are the signatures of the replaceable discovery and presence checks.
      /// IsDevicePresentDelegate also reports, through openSessionCount, how many sessions are open
      /// on the device.
      /// </summary>
      public delegate bool IsInterfacePresentDelegate(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent);

      public delegate IEnumerable<ModelInterface> GetAvailableInterfacesDelegate();

      public delegate IEnumerable<ModelDevice> GetAvailableDevicesDelegate(ModelInterface modelInterface);

      public delegate bool IsDevicePresentDelegate(ModelDevice device, ModelInterface parentInterface, out int openSessionCount);

      /// <summary>
      /// When null, FindAvailableInterfaces skips the registry and returns an empty list.
      /// </summary>
      private readonly IRegistryAccessor mRegistry;
      /// <summary>
      /// When null, InitializeDll saves nothing and returns false.
      /// </summary>
      private readonly INonconfigDataStore mNonconfigDataManager;
      private readonly IIORemoteClientFactory mIoRemoteClientFactory;
      private readonly ILogger mLogger;

      /// <summary>
      /// These stay null until first read. Each property getter below fills its field with the
      /// matching private method, and a setter can replace it. Assigning null brings the default
      /// back on the next read.
      /// </summary>
      private IsInterfacePresentDelegate mIsInterfacePresentProc;
      private GetAvailableInterfacesDelegate mGetAvailableInterfacesProc;
      private GetAvailableDevicesDelegate mGetAvailableDevicesProc;
      private IsDevicePresentDelegate mIsDevicePresentProc;

      /// <summary>
      /// This is set only after the parameter entry has been saved. On success the registration
      /// runs at most once per instance; after a failure every later call tries again.
      /// </summary>
      private bool mTulipParmsInitialized;

      /// <summary>
      /// These comma-separated parameter names are stored as one string under the driver name by
      /// AddParamsEntry.
      /// </summary>
      private const string TulipDriverParams = "LU,Name,Interface,Slot_not_used,BusAddr,PNPvid,PNPmodel,PNPsn,SysCtl,TimeoutFloorMsec,TimeoutUsbFlushMsec,IoBufferSizeKb,TimeoutWrCompleteFlushMsec";

      public HwConfigGpibUsb(IRegistryAccessor registry, INonconfigDataStore ncDataManager, IIORemoteClientFactory factory, ILoggerFactory loggerFactory)
      {
         this.mRegistry = registry;
         this.mNonconfigDataManager = ncDataManager;
         this.mIoRemoteClientFactory = factory;
         // Log entries are categorised under IoAgentModuleGpibUsb rather than under this class.
         this.mLogger = loggerFactory.CreateLogger<IoAgentModuleGpibUsb>();
      }
      public GetAvailableInterfacesDelegate GetAvailableInterfacesProc
      {
         get
         {
            if (this.mGetAvailableInterfacesProc == null)
               this.mGetAvailableInterfacesProc = FindAvailableInterfaces;
            return this.mGetAvailableInterfacesProc;
         }

         set { this.mGetAvailableInterfacesProc = value; }
      }

      public IsInterfacePresentDelegate IsInterfacePresentProc
      {
         get
         {
            if (this.mIsInterfacePresentProc == null)
               this.mIsInterfacePresentProc = IsInterfacePresent;
            return this.mIsInterfacePresentProc;
         }

         set { this.mIsInterfacePresentProc = value; }
      }

      public GetAvailableDevicesDelegate GetAvailableDevicesProc
      {
         get
         {
            if (this.mGetAvailableDevicesProc == null)
               this.mGetAvailableDevicesProc = FindAvailableDevices;
            return this.mGetAvailableDevicesProc;
         }

         set { this.mGetAvailableDevicesProc = value; }
      }

      public IsDevicePresentDelegate IsDevicePresentProc
      {
         get
         {
            if (this.mIsDevicePresentProc == null)
               this.mIsDevicePresentProc = IsDevicePresent;
            return this.mIsDevicePresentProc;
         }

         set { this.mIsDevicePresentProc = value; }
      }

      /// <summary>
      /// Both values come from the agent module's static helpers, so this class reports the same
      /// agent identity and driver name as IoAgentModuleGpibUsb.
      /// </summary>
      public string AgentId { get { return IoAgentModuleGpibUsb.GetAgentId(); } }
      public string TulipDriverName { get { return IoAgentModuleGpibUsb.GetTulipDriverName(); } }

      public int GetAgentVersion() { return 0; }

      /// <summary>
      /// Returns true once the parameter entry is stored. With no data store, or when
      /// GetNonconfigData gives null, nothing is saved and false comes back, and the next call
      /// tries again.
      /// </summary>
      public bool InitializeDll()
      {
         var retVal = false;

         if (!this.mTulipParmsInitialized)
         {
            if (this.mNonconfigDataManager != null)
            {
               var nonconfigData = this.mNonconfigDataManager.GetNonconfigData();
               if (nonconfigData != null)
               {
                  AddParamsEntry(nonconfigData);

                  this.mNonconfigDataManager.SaveNonconfigData(nonconfigData);
                  this.mTulipParmsInitialized = true;
               }
            }

         }

         retVal = this.mTulipParmsInitialized;

         return retVal;
      }

      public void UninitializeDll() { }

      /// <summary>
      /// This goes through the property, so a replaced delegate is used instead of the registry
      /// scan.
      /// </summary>
      public IEnumerable<ModelInterface> GetAvailableInterfaces()
      {
         return GetAvailableInterfacesProc();
      }

      public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
      {
         return GetAvailableDevicesProc(modelInterface);
      }

      /// <summary>
      /// Verified and Failed are both set first, and only a passing check clears Failed. Each path
      /// that does not pass leaves the element failed with a FailedReason.
      /// </summary>
      public void VerifyElement(ModelElement element)
      {
         element.Verified = true;
         element.Failed = true;

         if (element is ModelInterfaceGpibUsb)
         {
            var interfaceGpib = element as ModelInterfaceGpibUsb;
            // The interface list is rebuilt on every verification, so with the default delegate
            // each call scans the registry again.
            var availableInterfaces = GetAvailableInterfaces();

            if (IsInterfacePresentProc(interfaceGpib, availableInterfaces))
            {
               element.Failed = false;
            }
            else
            {
               element.FailedReason = "The interface is not present";
            }
         }
         else if (element is ModelDeviceGpib)
         {
            ModelInterfaceGpibUsb GpibInterface = null;
            var parent = element.Parent;

            if (parent != null)
            {
               GpibInterface = parent as ModelInterfaceGpibUsb;
            }
            if (GpibInterface != null)
            {
               // A device is checked on the hardware only when its interface auto-discovers
               // devices or the device asks for manual verification. Otherwise it passes without
               // any contact with the instrument.
               if (GpibInterface.AutoDiscoverDevices || (element as ModelDeviceGpib).IsManuallyVerify)
               {
                  var gpibDevice = element as ModelDeviceGpib;
                  int openSessionCount;
                  if (IsDevicePresentProc(gpibDevice, GpibInterface, out openSessionCount))
                  {
                     element.Failed = false;
                     // The open-session count is stored only when the device is found.
                     gpibDevice.OpenSessionCount = openSessionCount;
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
               element.FailedReason = "The VISA interface for this device was not found.";
            }
         }
         else
            element.FailedReason = "This is not a valid element for this agent.";
      }

      /// <summary>
      /// Only a changed BusAddress causes hardware work; with equal addresses nothing is sent and
      /// true is returned. Example: model address 21 and updated address 5 run
      /// UpdateHardwareBusAddress with the updated interface and return its result.
      /// </summary>
      public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
      {
         var updateSucceeded = true;
         var updatedGpibInterface = updatedInterface as ModelInterfaceGpibUsb;

         var doUpdateBusAddress =
            (modelInterface as ModelInterfaceGpibUsb).BusAddress != updatedGpibInterface.BusAddress;

         if (doUpdateBusAddress)
            updateSucceeded = UpdateHardwareBusAddress(updatedGpibInterface);

         return updateSucceeded;
      }

      /// <summary>
      /// Each subkey of GpibUsbPnpInfo gives at most one interface, built from its VendorID,
      /// ProductID and SerialNumber values. Any exception is passed to Handle, and the interfaces
      /// found up to that point are returned.
      /// </summary>
      private IEnumerable<ModelInterface> FindAvailableInterfaces()
      {
         var interfaces = new List<ModelInterface>();

         try
         {
            if (this.mRegistry != null)
            {
               using (var gpibKey = this.mRegistry.OpenSubkey("GpibUsbPnpInfo"))
               {
                  if (gpibKey != null)
                  {
                     var gpibUsbSubkeys = gpibKey.GetSubKeyNames();

                     foreach (var subkeyName in gpibUsbSubkeys)
                     {
                        using (var subkey = gpibKey.OpenSubkey(subkeyName))
                        {
                           if (subkey != null)
                           {
                              var newInterfaceFound = false;
                              // The values are read again up to 1000 times, with a 1 ms sleep
                              // between reads, until the IDs are nonzero and the serial number is
                              // non-empty. One incomplete subkey can therefore hold the scan for
                              // about a second or more before it is logged and skipped.
                              int tries = 1000;
                              int tryIndex;
                              int vid = 0, pid = 0;
                              string serialNum = string.Empty;

                              for (tryIndex = 0; tryIndex < tries; ++tryIndex)
                              {
                                 vid = subkey.GetValue("VendorID", 0);
                                 pid = subkey.GetValue("ProductID", 0);
                                 serialNum = subkey.GetValue("SerialNumber", string.Empty);

                                 if ((vid != 0) && (pid != 0) && (serialNum != string.Empty))
                                 {
                                    var newInterface = new ModelInterfaceGpibUsb();
                                    newInterface.PNPvid = vid;
                                    newInterface.PNPmodel = pid;
                                    newInterface.PNPsn = serialNum;
                                    // The PnP serial number also becomes the interface's
                                    // SerialNumber. GetInterfaceModelNumber is called only after
                                    // the PnP fields are set on the new interface.
                                    newInterface.SerialNumber = newInterface.PNPsn;
                                    newInterface.ModelNumber = newInterface.GetInterfaceModelNumber();

                                    interfaces.Add(newInterface);
                                    newInterfaceFound = true;
                                    break;
                                 }

                                 Thread.Sleep(1);
                              }

                              if (!newInterfaceFound)
                                 this.mLogger.LogError(string.Format("{0} {1} '{2}' registry values incomplete", vid, pid, serialNum));
                           }
                           else
                           {
                              this.mLogger.LogError(string.Format("{0} registry key failed to open.", subkeyName));
                           }
                        }
                     }
                  }
               }
            }
         }
         catch (Exception error)
         {
            error.Handle(this.mLogger, "");
         }

         return interfaces;
      }

      /// <summary>
      /// Returns false for a null or non-USB interface. Otherwise it returns true as soon as any
      /// listed USB interface IsEquivalent to it, and it ignores entries of other types.
      /// </summary>
      private bool IsInterfacePresent(ModelInterface interfaceToCheck, IEnumerable<ModelInterface> interfacesPresent)
      {
         var retVal = false;

         var check = interfaceToCheck as ModelInterfaceGpibUsb;
         if (check != null)
         {
            foreach (var present in interfacesPresent)
            {
               var presentGpib = present as ModelInterfaceGpibUsb;
               if ((presentGpib != null) && presentGpib.IsEquivalent(check))
               {
                  retVal = true;
                  break;
               }
            }
         }


         return retVal;
      }

      /// <summary>
      /// Opens a SICL session on the interface and checks the bus status. It then runs a sequence
      /// through SiclIcmd: a first command (logged as IfindCmdOpen), repeated commands that each
      /// yield one device (logged as IfindCmdFind) until status 20, and a final command. Failures
      /// are logged, and the devices collected so far are returned.
      /// </summary>
      private IEnumerable<ModelDevice> FindAvailableDevices(ModelInterface modelInterface)
      {
         var deviceList = new List<ModelDevice>();
         var client = this.mIoRemoteClientFactory.GetRemoteKeysightVisaClient();

         if (client != null)
         {
            int sessionId = 0;
            try
            {
            client.SetUseKeysightVisa(true);

            int ioError = 0;
            int tries = 0;
            // The open is retried only while it returns session 0 with errno 3, for up to 200
            // tries with 10 ms sleeps, roughly 2 s of waiting. A valid session or any other errno
            // stops the loop at once.
            int maxTries = 200;
            int sleepMs = 10;

            Stopwatch sw = new Stopwatch();
            sw.Start();
            while (tries < maxTries)
            {
               ++tries;
               sessionId = client.SiclOpen(modelInterface.SiclInterfaceId);
               ioError = client.SiclIgeterrno();

               if ((sessionId != 0) || (ioError != 3))
                  break;

               Thread.Sleep(sleepMs);
            }
            sw.Stop();
            long elapsedMsec = sw.ElapsedMilliseconds;

            if (sessionId == 0)
            {
               this.mLogger.LogInformation(string.Format("iopen({0}) returned error {1} after {2} milliseconds (tries={3})", modelInterface.SiclInterfaceId, ioError, elapsedMsec, tries));
            }
            else
            {
               ioError = client.SiclItimeout(sessionId, 2000);
               int IfcLineState = 0;           // 0=GPIB low, 1=GPIB high (inactive)
               // Only this call's return code decides whether discovery goes on; IfcLineState is
               // not read afterwards.
               ioError = client.SiclIgpibbusstatus(sessionId, 1, ref IfcLineState);

               if (ioError == 0)
               {
                  // Byte 0 carries the sub-command and byte 1 a value, here 256 / 256 = 1. Each
                  // call reuses and overwrites the same buffer.
                  byte[] cmdBuffer = new byte[256];
                  cmdBuffer[0] = 31;
                  cmdBuffer[1] = (byte)(cmdBuffer.Length / 256);

                  ioError = client.SiclIcmd(sessionId, 32, ref cmdBuffer);
                  if (ioError == 0)
                  {
                     // Each successful query returns one device. The loop stops on 20, the end of
                     // the list, or on any other error, which is logged.
                     cmdBuffer[0] = 32;
                     while (true)
                     {
                        ioError = client.SiclIcmd(sessionId, 32, ref cmdBuffer);
                        if (ioError == 0)
                        {
                           // Byte 3 holds the offset of the address pair. Example: cmdBuffer[3] =
                           // 8, cmdBuffer[8] = 5 and cmdBuffer[9] = 255 give primary address 5.
                           // Because 255 or above means none, the secondary address becomes -1.
                           int index = cmdBuffer[3];
                           int primaryAddress = cmdBuffer[index];
                           int secondaryAddress = cmdBuffer[index + 1];
                           if (secondaryAddress >= 255)
                              secondaryAddress = -1;

                           // VisaName and SiclAddress are built only after both addresses are set
                           // on the device.
                           var device = new ModelDeviceGpib(IoAgentModuleGpibUsb.GetAgentId());
                           device.Parent = modelInterface;
                           device.ParentId = modelInterface.PersistentId;
                           device.PrimaryAddress = primaryAddress;
                           device.SecondaryAddress = secondaryAddress;
                           device.VisaName = device.BuildVisaAddress();
                           device.SiclAddress = device.BuildSiclAddress();
                           deviceList.Add(device);
                        }
                        else if (ioError == 20)
                        {  // no more devices
                           break;
                        }
                        else
                        {
                           this.mLogger.LogInformation(string.Format("{0}: IfindCmdFind({1}) returned error {2}", nameof(FindAvailableDevices), modelInterface.SiclInterfaceId, ioError));
                           break;
                        }
                     }

                     // The final command is sent only when the list ended with 20; its result is
                     // not checked.
                     if (ioError == 20)
                     {
                        cmdBuffer[0] = 33;
                        ioError = client.SiclIcmd(sessionId, 32, ref cmdBuffer);
                     }
                  }
                  else if (ioError != 20)
                  {
                     this.mLogger.LogInformation(string.Format("{0}: IfindCmdOpen({1}) returned error {2}", nameof(FindAvailableDevices), modelInterface.SiclInterfaceId, ioError));
                  }
               }
               else
               {
                  this.mLogger.LogInformation(string.Format("{0}: igpibbusstatus({1}) returned error {2}", nameof(FindAvailableDevices), modelInterface.SiclInterfaceId, ioError));
               }
            }
            }
            finally
            {
               // This runs even if a remote call throws. The session is closed if one was opened,
               // and the client always goes back to the factory.
               if (sessionId != 0)
               {
                  client.SiclClose(sessionId);
               }
               this.mIoRemoteClientFactory.UngetRemoteClient(client);
            }
         }

         return deviceList;
      }

      /// <summary>
      /// Asks command 41 with the device's primary and secondary addresses; a success with nonzero
      /// pri[0] makes that value the open-session count. Otherwise pri is reloaded, because the ref
      /// call may have rewritten it, and command 40 is tried. The device counts as present when the
      /// last call succeeds with pri[0] != 0. Example: pri = {7, -1}, and command 41 returns 0 with
      /// pri[0] = 2, giving count 2 and true.
      /// </summary>
      private bool IsDevicePresent(ModelDevice device, ModelInterface parentInterface, out int openSessionCount)
      {
         var retVal = false;
         openSessionCount = 0;
         var gpibDevice = device as ModelDeviceGpib;
         var client = this.mIoRemoteClientFactory.GetRemoteKeysightVisaClient();

         if (client != null)
         {
            int sessionId = 0;
            try
            {
            client.SetUseKeysightVisa(true);

            int ioError = 0;

            sessionId = client.SiclOpen(parentInterface.SiclInterfaceId);
            if (sessionId != 0)
            {
               ioError = client.SiclItimeout(sessionId, 2000);

               var pri = new int[2];
               pri[0] = gpibDevice.PrimaryAddress;
               pri[1] = gpibDevice.SecondaryAddress;
               ioError = client.SiclIcmd(sessionId, 41, ref pri);

               if (ioError == 0 && pri[0] != 0)
               {
                  openSessionCount = pri[0];
               }
               else
               {
                  pri[0] = gpibDevice.PrimaryAddress;
                  pri[1] = gpibDevice.SecondaryAddress;
                  ioError = client.SiclIcmd(sessionId, 40, ref pri);
               }

               if (ioError == 0)
               {
                  retVal = (pri[0] != 0);
               }
            }
            }
            finally
            {
               if (sessionId != 0)
               {
                  client.SiclClose(sessionId);
               }
               this.mIoRemoteClientFactory.UngetRemoteClient(client);
            }
         }

         return retVal;
      }

      /// <summary>
      /// Adds TulipDriverParams under TulipDriverName in the given data; InitializeDll saves the
      /// data afterwards.
      /// </summary>
      private void AddParamsEntry(NonconfigData dataManager)
      {
         dataManager.AddTulipParam(TulipDriverName, TulipDriverParams);
      }

      private void AddTulipAliasEntry(NonconfigData dataManager)
      {
      }

      /// <summary>
      /// Returns false for a non-USB interface, a failed open, a failed bus-status query or a
      /// failed bus-address command. In every other case it returns true, including when the
      /// factory gives no client.
      /// </summary>
      private bool UpdateHardwareBusAddress(ModelInterface modelInterface)
      {
         var modelGpibInterface = modelInterface as ModelInterfaceGpibUsb;
         if (modelGpibInterface == null) return false;

         bool retVal = true;
         var client = this.mIoRemoteClientFactory.GetRemoteKeysightVisaClient();

         if (client != null)
         {
            client.SetUseKeysightVisa(true);

            int ioError = 0;
            int sessionId = 0;

            sessionId = client.SiclOpen(modelInterface.SiclInterfaceId);
            ioError = client.SiclIgeterrno();

            if (sessionId == 0)
            {
               this.mLogger.LogInformation(string.Format(" iopen({0}) returned error {1}", modelInterface.SiclInterfaceId, ioError));
               retVal = false;
            }
            else
            {
               ioError = client.SiclItimeout(sessionId, 2000);
               int IfcLineState = 0;           // 0=GPIB low, 1=GPIB high (inactive)
               ioError = client.SiclIgpibbusstatus(sessionId, 1, ref IfcLineState);

               if (ioError == 0)
               {
                  // Set address via DOCMD_GPIB_BUSADDR to avoid the conundrum of
                  // going through iconfig when it is in the GPIB USB driver agent
                  var busaddr = new int[1];
                  busaddr[0] = modelGpibInterface.BusAddress;
                  // The single-element int array carries the new address to the driver. A nonzero
                  // status is logged with the SICL error.
                  ioError = client.SiclIcmd(sessionId, 131082, ref busaddr);
                  if (ioError != 0)
                  {
                     retVal = false;
                     this.mLogger.LogInformation(string.Format("DOCMD_GPIB_BUSADDR failed on {0} (SICL error {1})",
                        modelInterface.SiclInterfaceId, ioError));
                  }
               }
               else
               {
                  retVal = false;
                  this.mLogger.LogInformation(string.Format(" igpibbusstatus({0}) returned error {1}", modelInterface.SiclInterfaceId, ioError));
               }

               // The session is closed on every opened path, whether or not the address command
               // worked; the close status is not checked.
               ioError = client.SiclClose(sessionId);
            }

            this.mIoRemoteClientFactory.UngetRemoteClient(client);
         }

         return retVal;
      }
   }
}
