using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbelioUpdateDeviceIoConfig
{
    public enum DorbelioStatus
    {
        Success = 0,
        Failure = 1
    }

    public enum DorbelioReturnCode
    {
        False_return = 2,
        True_return = 3
    }

    public class Program
    {
        /// <summary>
        /// The number of arguments passed in from Tcl initially
        /// </summary>
        private const int numberOfInitialArgs = 1;

        /// <summary>
        /// The number of arguments passed in from Tcl for the
        /// SetAttribute method
        /// </summary>
        private const int numberOfSetAttributeArgs = 4;

        /// <summary>
        /// The number of arguments passed in from Tcl for the
        /// GetAttribute method
        /// </summary>
        private const int numberOfGetAttributeArgs = 3;

        /// <summary>
        /// Main entry point called by Tcl.
        /// </summary>
        /// <param name="args">
        /// The command-line arguments passed from Tcl.
        /// </param>
        private static void Main(string[] args)
        {
            string methodName;

            // It is unclear what method is being requested. Make sure there is at 
            // least one argument, and take it to be the method name.
            if (args.Length < numberOfInitialArgs)
            {
                // No arguments at all are bad. 
                Environment.Exit((int)DorbelioStatus.Failure);
            }

            // Get the method name that was passed
            methodName = args[0];

            UpdateDeviceIoConfig updateConfig = new UpdateDeviceIoConfig();

            bool value = false;

            // Next, we need to decide which method was indicated
            switch (methodName)
            {
                // Should we call SetAttribute()?
                case "1":
                    if (args.Length < numberOfSetAttributeArgs)
                    {
                        // Can't call SetAttribute without a VISA name, attribute name and value
                        Environment.Exit((int)DorbelioStatus.Failure);
                    }

                    if (updateConfig.SetAttribute(args[1], args[2], args[3]) == DorbelioStatus.Success)
                    {
                        Environment.Exit((int)DorbelioStatus.Success);
                    }

                    Environment.Exit((int)DorbelioStatus.Failure);
                    break;
                // Should we call GetAttribute()?
                case "2":
                    if (args.Length < numberOfGetAttributeArgs)
                    {
                        // Can't call GetAttribute without a VISA name and attribute name
                        Environment.Exit((int)DorbelioStatus.Failure);
                    }

                    if (updateConfig.GetAttribute(args[1], args[2], out value) == DorbelioStatus.Success)
                    {
                        if (value)
                        {
                            Environment.Exit((int)DorbelioReturnCode.True_return);
                        }
                        Environment.Exit((int)DorbelioReturnCode.False_return);
                    }

                    Environment.Exit((int)DorbelioStatus.Failure);
                    break;
                default:
                    Environment.Exit((int)DorbelioStatus.Failure);
                    break;
            }
        }

        public class UpdateDeviceIoConfig
        {
            private IServiceCollection _services;
            private IDeviceIoConfig _config;
            private IServiceProvider _provider;

            public UpdateDeviceIoConfig()
            {
                _services = new ServiceCollection();
                _services.TryRegisterType<IDeviceIoConfig, ConnectionExpert.Server.Components.DeviceIoConfig.DefaultDeviceIoConfig>();
                _provider = _services.BuildServiceProvider();
                _services.TryRegisterInstance<IServiceProvider>(_provider);
                _services.TryAdd(ServiceDescriptor.Singleton<ILoggerFactory, LoggerFactory>());
                _services.TryRegisterInstance<ILogger>(new DebugLogger("UpdateDeviceIoConfigLogger"));
                _config = _provider.GetService<IDeviceIoConfig>();
            }

            public DorbelioStatus SetAttribute(string visaName, string attributeName, string value)
            {
                if (_config == null)
                {
                    return DorbelioStatus.Failure;
                }

                if (!_config.SetAttribute(visaName, attributeName, value))
                {
                    return DorbelioStatus.Failure;
                }

                return DorbelioStatus.Success;
            }

            public DorbelioStatus GetAttribute(string visaName, string attributeName, out bool value)
            {
                value = false;

                if (_config == null)
                {
                    value = false;
                    return DorbelioStatus.Failure;
                }

                string result;

                if (!_config.GetAttribute(visaName, attributeName, out result))
                {
                    value = false;
                    return DorbelioStatus.Failure;
                }

                if (result.ToLower() == "true" || result == "1")
                {
                    value = true;
                }
                else if (result.ToLower() == "false" || result == "0")
                {
                    value = false;
                }
                else
                {
                    return DorbelioStatus.Failure;
                }
                return DorbelioStatus.Success;
            }
        }
    }
}
