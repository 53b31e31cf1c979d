/*
 * Converts between VISA hardware interface type codes and their text names, and splits interface
 * names such as "GPIB0" into a type prefix and a number. The mapping uses the Ivi.Visa
 * HardwareInterfaceType values plus one extra constant, which maps to "RSIB" in both directions.
 * The code-to-text and text-to-code methods mirror each other for the eight known names, so a new
 * interface type has to be added to both switches.
 */
using System;
using System.Linq;
using System.Text;
using Ivi.Visa;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public class VCMUtility
    {
        #region Public Methods

        /// <summary>
        /// Example: HardwareInterfaceType.Tcp gives "TCPIP", while a code outside the known set,
        /// say 42, gives "Unknown42?".
        /// </summary>
        public static string GetInterfaceTypeString(int interfaceType)
        {
            const int VI_INTF_RSVD11 = (unchecked((int) 0xFFFF800E));

            var intfTypeString = "Unknown";
            if (interfaceType == VI_INTF_RSVD11)
            {
                intfTypeString = "RSIB";
            }
            else switch (interfaceType)
            {
                case (int) HardwareInterfaceType.Gpib:
                    intfTypeString = "GPIB";
                    break;
                case (int) HardwareInterfaceType.Vxi:
                    intfTypeString = "VXI";
                    break;
                case (int) HardwareInterfaceType.GpibVxi:
                    intfTypeString = "GPIB-VXI";
                    break;
                case (int) HardwareInterfaceType.Serial:
                    intfTypeString = "ASRL";
                    break;
                case (int) HardwareInterfaceType.Pxi:
                    intfTypeString = "PXI";
                    break;
                case (int) HardwareInterfaceType.Tcp:
                    intfTypeString = "TCPIP";
                    break;
                case (int) HardwareInterfaceType.Usb:
                    intfTypeString = "USB";
                    break;
                default:
                    intfTypeString = string.Format("Unknown{0}?", interfaceType);
                    break;
            }

            return intfTypeString;
        }


        /// <summary>
        /// Matching ignores case, so "tcpip" also gives the Tcp code. Unknown names give 0, and a
        /// null string throws before the switch is reached.
        /// </summary>
        public static short GetInterfaceTypeNumberFromString(string interfaceTypeString)
        {
            // This is the low 16 bits of the RSIB constant in GetInterfaceTypeString. As a short
            // it is -32754, and widened back to int it becomes 0xFFFF800E again, so the two
            // methods agree on it.
            const int VI_INTF_RSVD11 = (unchecked ((short)0x800E));
            short interfaceType;
            switch (interfaceTypeString.ToUpperInvariant())
            {
                case "GPIB":
                    interfaceType = (int)HardwareInterfaceType.Gpib;
                    break;
                case "VXI":
                    interfaceType = (int)HardwareInterfaceType.Vxi;
                    break;
                case "GPIB-VXI":
                    interfaceType = (int)HardwareInterfaceType.GpibVxi;
                    break;
                case "ASRL":
                    interfaceType = (short)HardwareInterfaceType.Serial;
                    break;
                case "PXI":
                    interfaceType = (int)HardwareInterfaceType.Pxi;
                    break;
                case "TCPIP":
                    interfaceType = (short)HardwareInterfaceType.Tcp;
                    break;
                case "USB":
                    interfaceType = (short)HardwareInterfaceType.Usb;
                    break;
                case "RSIB":
                    interfaceType = VI_INTF_RSVD11;
                    break;
                default:
                    interfaceType = 0;
                    break;
            }

            return interfaceType;
        }

        /// <summary>
        /// Any other enum value gives an empty string.
        /// </summary>
        public static string ApiTypeToString(Ivi.Visa.ConflictManager.ApiType type)
        {
            var dispString = "";

            switch (type)
            {
                case Ivi.Visa.ConflictManager.ApiType.CAndCom:
                    dispString = "CAndCom";
                    break;
                case Ivi.Visa.ConflictManager.ApiType.DotNet:
                    dispString = "DotNet";
                    break;
            }

            return dispString;
        }

        /// <summary>
        /// Reads the first run of digits as the interface number and everything before it as the
        /// type text. For example, "GPIB12" gives "GPIB" and 12, and "ASRL" gives "ASRL" and -1. A
        /// null or empty name gives an empty builder and -1.
        /// </summary>
        public static void ParseInterfaceName(string interfaceName, out StringBuilder interfaceTypeString, out short interfaceNumber)
        {
            interfaceTypeString = new StringBuilder();
            interfaceNumber = -1;
            if (interfaceName != null && interfaceName.Length > 0)
            {
                var res = interfaceName.SkipWhile(c => !Char.IsDigit(c)).TakeWhile(c => Char.IsDigit(c) && c >= '0' && c <= '9').ToArray();
                if (res.Length > 0)
                {
                    // If the digits do not fit in a short, as in "GPIB40000", TryParse fails and
                    // sets the number to 0, while the prefix is still taken.
                    Int16.TryParse(new string(res), out interfaceNumber);
                    // The first digit taken is the first digit character in the string, so IndexOf
                    // finds exactly where the prefix ends.
                    interfaceTypeString.Append(interfaceName.Substring(0, interfaceName.IndexOf(res[0])));
                }
                else
                {
                    interfaceTypeString.Append(interfaceName);
                }
            }
        }

        #endregion
    }
}
