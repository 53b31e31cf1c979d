/*
 * Keeps the discovery engine's USB devices in step with plug and unplug events. Starting the
 * process launches a task that subscribes to a registry watcher on the configured USB path and
 * blocks until the token is cancelled, then stops the watcher and unsubscribes. Each watcher event
 * runs on its own task. That task reads the USB interface and devices from the engine's repository
 * and asks the config DLL which devices the registry lists. It then re-verifies every model device
 * and verifies each registry device the model lacks. Events can overlap, so several of these tasks
 * may run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using Microsoft.Win32;

namespace ConnectionExpert.ServerComponents.Usb
{
    internal class DiscoveryBackgroudProcessUsb : DiscoveryBackgroundProcess
    {
        private readonly IInstrumentDiscoveryEngine mEngine = null; 
        private readonly IRegistryWatcher mWatcher = null;
        private readonly IConfigDll mConfigDll = null;
        private readonly ILogger mLogger;

        public DiscoveryBackgroudProcessUsb(IServiceProvider serviceProvider, IConfiguration configuration, ILoggerFactory loggerFactory)
        {
          if (serviceProvider == null)
            throw new ArgumentNullException("serviceProvider");
          if (configuration == null)
            throw new ArgumentNullException("configuration");
          if (loggerFactory == null)
            throw new ArgumentNullException("loggerFactory");

          // All services are resolved here, so the watcher's Path is already set when
          // StartBackgroundProcessing starts it; the config DLL is looked up by the USB agent id.
          mEngine = serviceProvider.GetService<IInstrumentDiscoveryEngine>();
          mWatcher = serviceProvider.GetService<IRegistryWatcher>();
          mWatcher.Path = configuration.UsbRegistryPath();
          mConfigDll = serviceProvider.GetService<IConfigDll>(IoAgentModuleUsb.GetAgentId());
          mLogger = loggerFactory.CreateLogger<DiscoveryBackgroudProcessUsb>();
        }

        public override string AgentName
        {
            get { return IoAgentModuleUsb.GetAgentId(); }
        }

        public override void StartBackgroundProcessing(CancellationToken token)
        {
            Task.Factory.StartNew(() => UsbPlugEventWatcher(token));
        }

        private void UsbPlugEventWatcher(CancellationToken token)
        {
            mWatcher.WatcherEvent += Watcher_WatcherEvent;
            mWatcher.Start();
            // Blocks this pool thread until the token is cancelled; only then is the watcher
            // stopped and the handler detached.
            token.WaitHandle.WaitOne();
            mWatcher.Stop();
            mWatcher.WatcherEvent -= Watcher_WatcherEvent;
        }

        private void Watcher_WatcherEvent(object sender, EventArgs e)
        {
          Task.Factory.StartNew(() =>
          {
            try
            {
              ModelInterface usbTmcInterface;
              ModelDevice[] devicesInModel;
              GetElementsFromModel(out usbTmcInterface, out devicesInModel);

              // If the repository has no USB interface, or no config DLL was resolved, the event
              // is ignored.
              if (usbTmcInterface != null && mConfigDll != null)
              {
                Thread.Sleep(100);
                var devicesInRegistry = mConfigDll.GetAvailableDevices(usbTmcInterface);
                ProcessDeviceChanges(devicesInModel, devicesInRegistry);
              }
            }
            catch (NullReferenceException ex)
            {
              ex.Handle(mLogger, String.Format("{0} threw an exception: ", "Watcher_WatcherEvent"));
            }
          });
        }

        private void GetElementsFromModel(out ModelInterface interfaceElement, out ModelDevice[] devicesInModel)
        {
            // Keeps the first ModelInterfaceUsb found, or null if there is none, and every
            // ModelDeviceUsb in repository order; the element list is walked twice.
            var elements = mEngine.RequestRepository().GetElementsForAgent(IoAgentModuleUsb.GetAgentId());

            interfaceElement = null;
            foreach (var element in elements)
            {
                interfaceElement = element as ModelInterfaceUsb;
                if (interfaceElement != null) { break; }
            }

            var devices = new List<ModelDeviceUsb>();
            foreach (var element in elements)
            {
                var tmp = element as ModelDeviceUsb;
                if (tmp != null)
                {
                    devices.Add(tmp);
                }
            }

            devicesInModel = devices.ToArray();
        }

        private void ProcessDeviceChanges(IEnumerable<ModelDevice> devicesInModel, IEnumerable<ModelDevice> devicesInRegistry)
        {
            // Every device already in the model is re-verified, whether or not the registry still
            // lists it.
            foreach (var tmc in devicesInModel)
            {
                mLogger.LogInformation(String.Format("### {0} Model: RequestVerify {1}.", "ProcessDeviceChanges", tmc));
                mEngine.Verify(tmc as ModelElement);
            }

            foreach (var tmc in devicesInRegistry)
            {
                // Registry devices with no match in the model are verified one at a time after a
                // 1000 ms sleep each, so with three new devices the last one is verified about 3 s
                // later.
                if (!DevicePresent(tmc, devicesInModel))
                {
                    int delay = 1000;
                    Thread.Sleep(delay);
                    mLogger.LogInformation(String.Format("### {0} Registry: RequestVerify {1} after {2} millisceond delay.", "ProcessDeviceChanges", tmc, delay));
                    mEngine.Verify(tmc as ModelElement);
                }
            }
        }

        private bool DevicePresent(ModelDevice deviceToCheck, IEnumerable<ModelDevice> devices)
        {
            bool present = false;
            foreach (var device in devices) 
            { 
                var usbDevice = deviceToCheck as ModelDeviceUsb;
                var usbDeviceInTree = device as ModelDeviceUsb;
                // A match needs both sides to be ModelDeviceUsb and IsSameState to hold; a device
                // to check that is not ModelDeviceUsb never matches, so it counts as absent.
                if (usbDevice != null && usbDeviceInTree != null && usbDevice.IsSameState(usbDeviceInTree))
                {
                    present = true;
                    break;
                }
            }

            return present;
        }
    }
}
