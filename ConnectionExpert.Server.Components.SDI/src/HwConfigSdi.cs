namespace ConnectionExpert.Server.Components.SDI
{
    using Connectivity.Common;
    using ConnectionExpert.Server.Framework;
    using Dorbelio.ConnectionExpert.CustomIoAgentTranslation;
    using Keysight.ConnectionExpert.Public;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The private Model and Configuration for this agent. The ConnectionExpert.Server.Framework.IioAgent.HwConfig
    /// property contains a reference to this object.  As part of the initialize process,
    /// the ConnectionExpert.Server.Framework will call the InitializeDLL method. As part of the close down, the UninitializeDLL
    /// method will get called.
    /// </summary>
    public class HwConfigSdi : IConfigDll
    {
        /// <summary>
        /// Delegate for getting available devices.
        /// </summary>
        public delegate ModelDevice[] GetAvailableDevicesDelegate(ModelInterface modelInterface);

        #region Private fields

        private readonly ILogger mLogger;
        private ICustomConfig _customConfig;
        private ICustomRestrictedModelAccess _model;
        private string _agentId = string.Empty;
        private GetAvailableDevicesDelegate _getAvailableDevicesProc;

        #endregion

        #region Public properties

        /// <summary>
        /// Procedure used to get the available devices of an interface.
        /// </summary>
        public GetAvailableDevicesDelegate GetAvailableDevicesProc
        {
            get
            {
                if (_getAvailableDevicesProc == null)
                {
                    _getAvailableDevicesProc = GetConfiguredSdiDevices;
                }
                return _getAvailableDevicesProc;
            }

            set
            {
                _getAvailableDevicesProc = value;
            }
        }

        /// <summary>
        /// unique agent ID
        /// </summary>
        public string AgentId
        {
            get
            {
                return string.IsNullOrEmpty(_agentId) ? IoAgentModuleSdi.GetAgentId() : _agentId;
            }
        }

        /// <summary>
        /// Name of the agent DLL.
        /// </summary>
        public string TulipDriverName
        {
            get
            {
                return IoAgentModuleSdi.GetTulipDriverName();
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the HwConfigSdi class.
        /// </summary>
        /// <param name="loggerFactory">The Logger Factory</param>
        public HwConfigSdi(ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            mLogger = loggerFactory.CreateLogger<HwConfigSdi>();
        }

        /// <summary>
        /// Get the agent version. This will be used by the agent catalog to
        /// determine which version is the newest. The newer version or agents will
        /// be used over older versions.
        /// </summary>
        /// <returns>version number</returns>
        public int GetAgentVersion()
        {
            return 0;
        }

        /// <summary>
        /// Initializes the DLL.
        /// </summary>
        /// <returns>truw if successful, false otherwise</returns>
        public bool InitializeDll()
        {
            bool result = false;
            if (_customConfig != null)
            {
                try
                {
                    string message = _customConfig.Initialize();
                    result = string.IsNullOrEmpty(message);
                    if (!result && mLogger != null)
                    {
                        mLogger.LogError(message, "HwConfigSDI.InitializeDll");
                    }
                }
                catch (Exception e)
                {
                    mLogger.LogError($"Custom agent threw {e.GetType().Name}, error {e.Message}");
                }
            }
            return result;
        }

        /// <summary>
        /// Uninitialize the DLLs resources.
        /// </summary>
        public void UninitializeDll()
        {
            if (_customConfig != null)
            {
                try
                {
                    _customConfig.Uninitialize();
                }
                catch (Exception e)
                {
                    mLogger.LogError($"Custom agent threw {e.GetType().Name}, error {e.Message}");
                }
            }
        }

        /// <summary>
        /// Returns a list of Interfaces. This list will be maintained in the configuration and status display.
        /// </summary>
        /// <returns>returns the list of interfaces</returns>
        public IEnumerable<ModelInterface> GetAvailableInterfaces()
        {
            ModelInterfaceSdi modelInterface = new ModelInterfaceSdi();
            modelInterface.AgentName = AgentId;
            return new[] { modelInterface };
        }

        /// <summary>
        /// Returns a list of devices of the appropriate interface type.
        /// </summary>
        /// <param name="modelInterface">The interface to get devices for</param>
        /// <returns>available devices</returns>
        public IEnumerable<ModelDevice> GetAvailableDevices(ModelInterface modelInterface)
        {
            return GetAvailableDevicesProc(modelInterface);
        }

        /// <summary>
        /// Verifies a Modell element with what is currently available on the server.
        /// </summary>
        /// <param name="element">Element to verify.</param>
        public void VerifyElement(ModelElement element)
        {
            element.Verified = true;
            element.Failed = true;

            // Need to find the interface in the parameter list.
            if (element is ModelInterfaceSdi)
            {
                ModelInterfaceSdi myInterface = element as ModelInterfaceSdi;

                foreach (ModelInterface currentInterface in GetAvailableInterfaces())
                {
                    if (myInterface.AgentName == currentInterface.AgentName)
                    {
                        myInterface.Failed = false;
                        break;
                    }
                }

                if (myInterface.Failed)
                {
                    myInterface.FailedReason = "Interface is not present";
                }
            }
            else if (element is ModelDeviceSdi)
            {
                ModelDeviceSdi myElement = element as ModelDeviceSdi;

                mLogger.LogInformation("No custom config or no custom device. Verify model presence only.");

                // First check if a VISA interface was found
                ModelInterfaceSdi parentInterface = null;
                ModelElement parent = element.Parent;
                if (parent != null)
                {
                    parentInterface = parent as ModelInterfaceSdi;
                }

                if (parentInterface != null)
                {
                    ModelDevice[] availableDevices = GetAvailableDevices(parentInterface).ToArray();
                    myElement.Failed = availableDevices.Length > 0;
                    foreach (ModelDevice currentElement in availableDevices)
                    {
                        ModelDeviceSdi visaSdiDevice = currentElement as ModelDeviceSdi;
                        if (visaSdiDevice != null)
                        {
                            if (myElement.IsEquivalent(visaSdiDevice))
                            {
                                myElement.Failed = false;
                                break;
                            }
                        }
                    }

                    if (myElement.Failed)
                    {
                        myElement.FailedReason = "This device is not present.";
                    }
                }
                else
                {
                    myElement.FailedReason = "The VISA interface for this device was not found.";
                }
            }
            else
            {
                element.FailedReason = "This is not a valid element for this agent.";
            }

        }

        /// <summary>
        /// Do any updating that's necessary on the hardware. For instance, if the hardware has to do
        /// something when a "Reset" is pressed, this is where that message would originate or end from.
        /// </summary>
        /// <param name="modelInterface">The interface initiating the update</param>
        /// <param name="updatedInterface">The interface that was updated by the client</param>
        /// <returns>true if sucessful</returns>
        public bool UpdateHardwareParameters(ModelElement modelInterface, ModelElement updatedInterface)
        {
            // Do any updating that's necessary on the hardware.
            // For instance, if the hardware has to do something when a "Reset" is pressed, this is where that message
            // would originate or end from.

            return true;
        }

        /// <summary>
        /// Allows the custom agent implementation to modify the configuration. This includes
        /// replacing the modelInterface object in the parent programmer. NOTE: custom code can handle
        /// devices in one of two ways:
        /// 1) Handle all the devices in-code. If only this method is implemented, then the GetAvailableDevices method
        /// will NOT be called by the framework. It's up to your code to implement all necessary functionality
        /// for working with devices.
        /// 2) Only handle interfaces in-code and use the SDI's default device GetAvailableDevices implementation.
        /// NOTE: if custom code returns no devices from the GetAvailableDevices call, then the device will always be
        /// assumed to be available.
        /// </summary>
        /// <param name="customConfig">the custom agent configuration</param>
        /// <param name="agentId">the agent identifier</param>
        /// <param name="model">reference to the model</param>
        public void Customize(ICustomConfig customConfig, string agentId, ICustomRestrictedModelAccess model)
        {
            _customConfig = customConfig;
            _agentId = agentId;
            _model = model;
        }

        private ModelDevice[] GetConfiguredSdiDevices(ModelInterface modelInterface)
        {
            List<ModelDevice> deviceList = new List<ModelDevice>();
            ModelInterfaceSdi myInterface = modelInterface as ModelInterfaceSdi;

            if ((myInterface != null) && (_customConfig != null))
            {
                try
                {
                    foreach (ICustomDevice ioModel in _customConfig.GetAvailableDevices())
                    {
                        ModelDeviceSdi visaSdiDevice = new ModelDeviceSdi();
                        visaSdiDevice.Customize(ioModel, AgentId);
                        visaSdiDevice.Parent = myInterface;
                        visaSdiDevice.ParentId = myInterface.PersistentId;
                        visaSdiDevice.StaticallyDefined = true;
                        deviceList.Add(visaSdiDevice);

                        string message = string.Format("SDI Device {0} found.", ioModel.DeviceId);
                        mLogger.LogInformation(message);
                    }
                }
                catch (Exception e)
                {
                    mLogger.LogError($"Custom agent threw {e.GetType().Name}, error {e.Message}");
                }
            }

            return deviceList.ToArray();
        }
    }
}
