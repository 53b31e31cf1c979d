/*
 * Runs DelayedACK.exe against a file-backed Mono registry in a fresh temp folder seeded with
 * TCP/IP interface keys. It checks both the console messages and the TcpAckFrequency value left
 * under each interface. In these tests Off writes 1 and On writes 2. An interface is found by its
 * DHCP address or by any of its static addresses. An unmatched address or a bad mode leaves the
 * values as they were.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tests.Shared;
using Xunit;

namespace Programs.Tests
{
    public class DelayedAckTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty registry
        /// folder.
        /// </summary>
        private readonly string registry = ProgramRunner.TempDir();

        private string Interfaces
        {
            // Mono keeps each registry key as a lower-case folder holding values.xml, so this is
            // the interfaces key under HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters.
            get { return Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "services", "tcpip", "parameters", "interfaces"); }
        }

        private void SeedInterface(string key, string values)
        {
            Directory.CreateDirectory(Path.Combine(Interfaces, key));
            File.WriteAllText(Path.Combine(Interfaces, key, "values.xml"), "<values>" + values + "</values>");
        }

        private string TcpAckFrequency(string key)
        {
            // Returns null when the interface has no TcpAckFrequency value, which the
            // unknown-address test relies on; more than one such value would throw.
            return XDocument.Load(Path.Combine(Interfaces, key, "values.xml")).Root.Elements("value")
                .Where(v => (string)v.Attribute("name") == "TcpAckFrequency").Select(v => v.Value.Trim()).SingleOrDefault();
        }

        private string Run(params string[] args)
        {
            string output;
            var env = new Dictionary<string, string> { { "MONO_REGISTRY_PATH", registry } };
            // The exit code is 0 in every case tested here, including the usage message, so
            // outcomes are told apart only by the output.
            Assert.Equal(0, ProgramRunner.Run(ProgramRunner.Exe("DelayedACK", "DelayedACK.exe"), env, out output, args));
            return output;
        }

        [Fact]
        public void SetsTcpAckFrequencyOnDhcpAndStaticInterfaces()
        {
            SeedInterface("{dhcp}", "<value name=\"DhcpIPAddress\" type=\"string\">10.0.0.5</value><value name=\"EnableDHCP\" type=\"int\">1</value>");
            SeedInterface("{static}", "<value name=\"EnableDHCP\" type=\"int\">0</value><value name=\"IPAddress\" type=\"string-array\"><string>192.168.1.7</string></value>");

            string output = Run("10.0.0.5", "Off");
            Assert.Contains("Turning Delayed ACK Off for 10.0.0.5", output);
            Assert.Contains("NOTE: this setting increases ACK traffic on 10.0.0.5", output);
            Assert.Contains("Registry changed: reboot required.", output);
            Assert.Equal("1", TcpAckFrequency("{dhcp}"));
            // A second identical run finds the value already at 1 and reports that nothing
            // changed.
            Assert.Contains("Registry entry already in this state. No changes performed.", Run("10.0.0.5", "Off"));

            output = Run("192.168.1.7", "On");
            Assert.Contains("Turning Delayed ACK On for 192.168.1.7", output);
            Assert.Contains("Registry changed: reboot required.", output);
            Assert.Equal("2", TcpAckFrequency("{static}"));
            // Changing the static interface leaves the DHCP interface's value untouched.
            Assert.Equal("1", TcpAckFrequency("{dhcp}"));
        }

        [Fact]
        public void FindsStaticInterfaceByItsSecondAddress()
        {
            SeedInterface("{static}", "<value name=\"EnableDHCP\" type=\"int\">0</value><value name=\"IPAddress\" type=\"string-array\"><string>192.168.1.7</string><string>192.168.2.7</string></value>");

            Assert.Contains("Registry changed: reboot required.", Run("192.168.2.7", "On"));
            Assert.Equal("2", TcpAckFrequency("{static}"));
        }

        [Fact]
        public void AcceptsLowerCaseModeAndRejectsOthers()
        {
            SeedInterface("{dhcp}", "<value name=\"DhcpIPAddress\" type=\"string\">10.0.0.5</value><value name=\"EnableDHCP\" type=\"int\">1</value>");

            Assert.Contains("Turning Delayed ACK On for 10.0.0.5", Run("10.0.0.5", "on"));
            Assert.Equal("2", TcpAckFrequency("{dhcp}"));
            // "Of" is neither On nor Off in any letter case, so the usage text is printed and the
            // earlier 2 stays.
            Assert.Contains("Usage:", Run("10.0.0.5", "Of"));
            Assert.Equal("2", TcpAckFrequency("{dhcp}"));
        }

        [Fact]
        public void PrintsUsageOnWrongArgumentCount()
        {
            // Carriage returns are stripped so the comparison holds whether the program ends its
            // lines with \r\n or \n.
            Assert.Equal("Usage:\nDelayedACK <InterfaceIPAddress> [On | Off]", Run("10.0.0.5").Trim().Replace("\r", ""));
        }

        [Fact]
        public void ChangesNothingForUnknownAddress()
        {
            SeedInterface("{dhcp}", "<value name=\"DhcpIPAddress\" type=\"string\">10.0.0.5</value><value name=\"EnableDHCP\" type=\"int\">1</value>");

            Assert.Contains("No interface with that IP address found: no changes performed", Run("10.0.0.9", "On"));
            Assert.Null(TcpAckFrequency("{dhcp}"));
        }
    }
}
