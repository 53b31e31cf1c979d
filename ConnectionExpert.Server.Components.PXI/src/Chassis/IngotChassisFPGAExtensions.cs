/*
 * Refreshes the FPGA fields of a ModelChassis from its ChassisType, using an IngotChassis resolved
 * from the service provider. An Ingot chassis is marked as FPGA and has its FPGA state read by
 * chassis ID. An IngotNet chassis instead starts a remote chassis search and keeps both flags
 * false. Exceptions are logged, not rethrown. WinApi declares kernel32 imports for loading a
 * native library and resolving its exports.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Components.PXI.Chassis;
using System;

namespace ConnectionExpert.Server.Components.PXI.Chassis
{
    internal class WinApi
    {
        [System.Runtime.InteropServices.DllImport("kernel32")]
        public static extern IntPtr LoadLibrary(string lpLibFileName);
        [System.Runtime.InteropServices.DllImport("kernel32")]
        public static extern bool FreeLibrary(IntPtr hLibModule);
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int GetLastError();
    }

    public static class IngotChassisFPGAExtensions
    {
        public static void UpdateChassisInfo(this IServiceProvider serviceProvider, ModelChassis chassis)
        {
            // The logger is created outside the try block, so a failure here reaches the caller
            // instead of being logged.
            ILogger log = serviceProvider.GetService<ILoggerFactory>().CreateLogger("UsbPxiChassis");
            try
            {
                // Both flags are reset first, so any type other than Ingot ends with both false.
                chassis.IsFpgaChassis = false;
                chassis.FpgaChassisState = false;
                if (chassis.ChassisType == (int)Native.ChassisType.Ingot)
                {
                    chassis.IsFpgaChassis = true;
                    IngotChassis ingotChassis = serviceProvider.GetService<IngotChassis>();
                    // With no IngotChassis registered, the chassis stays marked as FPGA with its
                    // state false.
                    if (ingotChassis != null)
                    {
                        bool state = false;
                        ingotChassis.GetIngotChassisFPGAState(chassis.ChassisID, out state);
                        chassis.FpgaChassisState = state;
                    }
                }
                else if (chassis.ChassisType == (int)Native.ChassisType.IngotNet)
                {
                    IngotChassis ingotChassis = serviceProvider.GetService<IngotChassis>();
                    if (ingotChassis != null)
                        ingotChassis.DoSearchRemoteChassis(chassis.ChassisID);
                }
            }
            catch (Exception ex)
            {
                log.LogError("Get Error when update FPGA information: " + ex.Message);
            }
        }
    }

}
