namespace ConnectionExpert.Client.Components.Instruments
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using ConnectionExpert.Client.Framework;
    using ConnectionExpert.Client.InstrumentShared;
    using ConnectionExpert.DataContracts;

    using Connectivity.Common;
    using Connectivity.Common.Globalization;

    /// <summary>
    /// A holder class that provides extention methods to all InstrumentEditViewModel.
    /// </summary>
    public static class InstrumentEditViewModelExtensions
    {
        private const string Connector = " ";
        private const string LeftConnector = " (";
        private const string RightConnector = ")";
        private static readonly IDictionary<string, string> mNameMapping;

        /// <summary>
        /// initializes the <see cref="InstrumentEditViewModelExtensions"/> class.
        /// </summary>
        static InstrumentEditViewModelExtensions()
        {
            mNameMapping = new Dictionary<string, string>();
            mNameMapping["IoAgentGpibPci"] = "GPIB";
            mNameMapping["IoAgentGpibUsb"] = "USB GPIB";
            mNameMapping["IoAgentGpibRemote"] = "Remote GPIB";
            mNameMapping["IoAgentTcpip"] = "LAN";
        }

        /// <summary>
        /// Sets the name of the device.
        /// </summary>
        /// <param name="vm">The <see cref="InstrumentEditViewModel"/></param>
        /// <param name="visaName">The visa name.</param>
        /// <exception cref="ArgumentNullException">Occurs when viewmodel is null.</exception>
        public static void SetDeviceName(this InstrumentEditViewModel vm, string visaName)
        {
            if (null == vm)
            {
                throw new ArgumentNullException("vm");
            }

            if (string.IsNullOrEmpty(visaName))
            {
                return;
            }

            StringBuilder sb = new StringBuilder();

            if (!string.IsNullOrEmpty(vm.DeviceName) && !string.IsNullOrEmpty(visaName))
            {
                sb.Append(vm.DeviceName).Append(Connector).Append(visaName);

                vm.DeviceName = sb.ToString();
            }
        }

        /// <summary>
        /// Bind the instrument name to the edit view model.
        /// </summary>
        /// <param name="vm">The edit viewmodel.</param>
        /// <param name="instrument">The instrument view model.</param>
        /// <exception cref="ArgumentNullException">Occurs when the instrument has no favorite address.</exception>
        public static void Bind(this InstrumentEditViewModel vm, InstrumentViewModel instrument)
        {
            var defaultAddress =
                instrument.Addresses.Where(i => i.FavoriteConnection).FirstOrDefault();
            if (null == defaultAddress)
            {
                throw new ArgumentNullException("defaultAddress");
            }

            if (!string.IsNullOrEmpty(defaultAddress.VisaAddress))
            {
                vm.SetDeviceName(defaultAddress.VisaAddress);
            }

            if (vm.AgentName == "IoAgentTcpip")
            {
                LanInstrumentEditViewModel lanvm = vm.As<LanInstrumentEditViewModel>();
                if (null != lanvm)
                {
                    lanvm.SetEditingInstrument(instrument);
                }
            }
        }

        /// <summary>
        /// Sets the header of the edit view model.
        /// </summary>
        /// <param name="vm">The <see cref="InstrumentEditViewModel"/></param>
        /// <param name="visaName">The visa name.</param>
        /// <exception cref="ArgumentNullException">Occurs when arguments are null.</exception>
        public static void SetHeader(this InstrumentEditViewModel vm, string visaName)
        {
            if (null == vm)
            {
                throw new ArgumentNullException("vm");
            }

            if (string.IsNullOrEmpty(visaName))
            {
                throw new ArgumentNullException("visaName");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(SR.GetString(SR.LabelHeaderDetailFor)).Append(Connector).Append(visaName);
            vm.Header = sb.ToString();
        }

        /// <summary>
        /// Gets the auto discovery option header with format TYPE (InterfaceID).
        /// </summary>
        /// <param name="intfc">The discovered interface.</param>
        /// <returns>the formatted header.</returns>
        public static string GetAutoDiscoveryOptionHeader(this InstrumentEditViewModel intfc)
        {
            string optionHeader = string.Empty;
            string name;
            if (mNameMapping.TryGetValue(intfc.AgentName, out name))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(name).Append(LeftConnector).Append(intfc.VisaInterfaceId).Append(RightConnector);
                optionHeader = sb.ToString();
            }

            return optionHeader;
        }
    }
}
