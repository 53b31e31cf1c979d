using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Tests.Shared;
using Xunit;

namespace CustomAgents.Tests
{
    /// <summary>The same plug-ins dropped into the running server's CustomIoAgents/ folder, driven as the client drives it.</summary>
    public class ServerCustomAgentTests
    {
        private const string Agent = "SampleAgent", Meter = "Sample meter instrument METER1";

        [Fact]
        public void RunningServerListsTheLegacyAgentsMeterAndPassesTheEditToIt()
        {
            var ours = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomIoAgents");
            var folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../ConnectionExpert.Server.Host/bin/Debug/CustomIoAgents"));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (var file in Directory.GetFiles(ours, "*.dll"))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
                using (var server = ServerRunner.Start())
                {
                    Assert.True(Eventually(() => Text(server.Call("ACE-DoGetInstruments")).Contains("METER1")), server.Output);
                    var list = Text(server.Call("ACE-DoGetInstruments"));
                    Assert.Contains("AgentName=SampleAgent,Action=Added,Status=Verified,Manufacturer=Sample Instruments", list);
                    // The list shows instruments only: the agent's interface (no LU, so in no interface list) is the meter's parent.
                    Assert.Matches("ParentHashKey=[0-9a-f-]{36},[^{]*VisaAddress=METER1,", list);
                    Assert.Contains("IsSdi=True", list);

                    // The user's edit, as the SDI edit view sends it: the parameters read for the device, changed, sent back.
                    var parameters = EditParameters(server);
                    Assert.Equal("5025", parameters["SDI.Port"]);
                    parameters["SDI.Port"] = "6000";
                    parameters["SDI.DeviceId"] = "METER7";
                    server.Call("Ace-AddOrUpdateDeviceManually", new ArgMap { { "AgentName", Agent }, { "DeviceIdentifier", Meter }, { "DeviceParameters", parameters } }, 30000);

                    // The agent's own list of meters (asked straight through it) now holds the edited one, and the model has it.
                    Assert.True(Eventually(() => Text(server.Call("Ace-GetManuallyEditableDevices")).Contains("[Sample meter instrument METER7,SampleAgent]")), server.Output);
                    Assert.Equal("6000", EditParameters(server, "Sample meter instrument METER7")["SDI.Port"]);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static ArgMap EditParameters(ServerRunner server, string device = Meter)
        {
            return (ArgMap)server.Call("Ace-GetManualEditParameters", new ArgMap { { "AgentName", Agent }, { "DeviceIdentifier", device } })["DeviceParameters"];
        }

        private static bool Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 120; i++, Thread.Sleep(500))
                if (condition())
                    return true;
            return false;
        }

        private static string Text(object value)
        {
            var map = value as IDictionary;
            if (map != null)
                return "{" + string.Join(",", map.Keys.Cast<object>().Select(k => k + "=" + Text(map[k]))) + "}";
            var list = value as IEnumerable;
            return list != null && !(value is string) ? "[" + string.Join(",", list.Cast<object>().Select(Text)) + "]" : Convert.ToString(value);
        }
    }
}
