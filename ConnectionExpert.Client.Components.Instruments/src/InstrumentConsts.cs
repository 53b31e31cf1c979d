/*
 * Shared string and integer constants for instrument interface names, address and ID bounds, and
 * FPGA state codes, all exposed as compile-time constants.
 */
using System;

namespace ConnectionExpert.Client.Components.Instruments
{
    class InstrumentConsts
    {
        /// <summary>
        /// Several interface names come as an uppercase spelling plus a lowercase Sicl-suffixed
        /// variant, with TCPIP pairing with "lan". Pxi, ASRL, COM and GPIB-VXI have no such
        /// variant.
        /// </summary>
        public const string Usb = "USB";
        public const string UsbSicl = "usb";
        public const string TcpIp = "TCPIP";
        public const string TcpIpSicl = "lan";
        public const string Gpib = "GPIB";
        public const string Pxi = "Pxi";
        public const string GpibSicl = "gpib";
        public const string Asrl = "ASRL";
        public const string Com = "COM";
        public const string Vxi = "VXI";
        public const string VxiSicl = "vxi";
        public const string GpibVxi = "GPIB-VXI";

        public const Int32 MinUsbAddressRange = 0;
        /// <summary>
        /// The remote USB lower bound starts at 1, whereas the plain USB bound starts at 0.
        /// </summary>
        public const Int32 MinRemoteUsbAddressRange = 1;
        public const Int32 MaxUsbAddressRange = 255;

        public const Int32 MinVisaIDRange = 0;
        public const Int32 MaxVisaIDCount = 300;

        public const Int32 MinSiclIDRange = 0;
        public const Int32 MaxSiclIDCount = 300;

        public const Int32 MinLURange = 1;
        public const Int32 MaxLUCount = 300;

        public const Int32 MinAserlRange = 0;
        public const Int32 MaxAserlRange = 300;

        public const Int32 MinGpibAddressRange = 0;
        public const Int32 MaxGpibAddressCount = 31;

        public const Int32 MinGpiVxiRange = 0;
        public const Int32 MaxGpibVxiCount = 31;

        /// <summary>
        /// The four FPGA codes are distinct integers from -2 to 1, so callers compare against these
        /// names rather than raw values.
        /// </summary>
        public const int FpgaUnavailableState = -2;
        public const int FpgaFailedUpdateState = -1;
        public const int FpgaNotUpToDateState = 0;
        public const int FpgaUpToDateState = 1;
    }
}
