/*
 * Command-line tool that finds the TCP/IP interface registry key holding a given IP address and
 * sets its TcpAckFrequency value. It checks its two arguments, then searches the subkeys under
 * Tcpip\Parameters\Interfaces, first by DHCP address and then by static address. It writes only
 * when the stored value differs or is missing, and it reports registry errors on the console
 * instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace DelayedACK {
    class Program {
        static void Main(string[] args) {
            if (args.Length != 2) {
                Console.WriteLine("Usage:");
                Console.WriteLine("DelayedACK <InterfaceIPAddress> [On | Off]");
                return;
            }

            string searchIP = args[0];
            // Comparison ignores case, so "on" and "ON" both select On; any word other than On or
            // Off is rejected just below.
            bool onOrOff = string.Equals(args[1], "On", StringComparison.OrdinalIgnoreCase);
            if (!onOrOff && !string.Equals(args[1], "Off", StringComparison.OrdinalIgnoreCase)) {
                Console.WriteLine("Usage:");
                Console.WriteLine("DelayedACK <InterfaceIPAddress> [On | Off]");
                return;
            }
            if (onOrOff) {
                Console.WriteLine("Turning Delayed ACK On for {0}", searchIP);
            } else {
                Console.WriteLine("Turning Delayed ACK Off for {0}", searchIP);
                Console.WriteLine("NOTE: this setting increases ACK traffic on {0} for all TCP applications", searchIP);
            }

            // open the registry key holding the interface settings
            RegistryKey interfaceList = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\TCPIP\\Parameters\\Interfaces");

            // Stays empty when no interface matches; otherwise it holds the matching subkey name.
            string searchInterface = string.Empty;
            // find the interface with this IP
            string[] keyList = interfaceList.GetSubKeyNames();
            foreach (string key in keyList) {
                RegistryKey interfaceKey = interfaceList.OpenSubKey(key);
                // look at DHCP IP settings
                string matchIP = (string)interfaceKey.GetValue("DhcpIPAddress", string.Empty);
                if (matchIP != null) {
                    if (searchIP == matchIP) {
                        searchInterface = key;
                        break;
                    }
                }
                // look at static IP settings
                int dhcpSetting = (int)interfaceKey.GetValue("EnableDHCP", 1);
                string[] ipList = (string[])interfaceKey.GetValue("IPAddress", null);
                if (ipList != null) {
                    // Without an IPAddress value, matchIP keeps the DHCP address read above, which
                    // cannot equal searchIP here because that case already broke out.
                    matchIP = Array.IndexOf(ipList, searchIP) >= 0 ? searchIP : null;
                }
                if (dhcpSetting == 0) {
                    if (matchIP != null && matchIP == searchIP) {
                        searchInterface = key;
                        break;
                    }
                }
            }

            if (searchInterface != string.Empty) {
                try {
                    RegistryKey matchInterface = interfaceList.OpenSubKey(searchInterface, true);
                    // On writes 2 and Off writes 1; for example, Off with a stored value of 1
                    // leaves the registry unchanged.
                    int delayedValue = 2;
                    if (!onOrOff) {
                        delayedValue = 1;
                    }
                    int matchValue = (int)matchInterface.GetValue("TcpAckFrequency", -1);
                    // A missing value reads as -1, and any value of 0 or less is overwritten
                    // without comparing.
                    if (matchValue > 0) {
                        if (delayedValue != matchValue) {
                            matchInterface.SetValue("TcpAckFrequency", delayedValue);
                            Console.WriteLine("Registry changed: reboot required.");
                        } else {
                            Console.WriteLine("Registry entry already in this state. No changes performed.");
                        }
                    } else {
                        matchInterface.SetValue("TcpAckFrequency", delayedValue);
                        Console.WriteLine("Registry changed: reboot required.");
                    }
                } catch (Exception exp) {
                    Console.WriteLine("Unable to update Delayed ACK registry entry");
                    Console.WriteLine("Exception: " + exp.Message);
                    // Only these access-related exception types add the hint about running
                    // elevated.
                    if (exp is AccessViolationException || exp is UnauthorizedAccessException || exp is System.Security.SecurityException) {
                        Console.WriteLine("This utility must be run with Admin priviledges");
                    }
                }
            } else {
                Console.WriteLine("No interface with that IP address found: no changes performed");
            }
        }
    }
}
