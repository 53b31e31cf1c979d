/*
 * Runs the launcher with CONNECTION_EXPERT_CLIENT naming the program to start, then checks its
 * exit code: 0 when the named program starts, and 1 when the path does not exist or is empty.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Tests.Shared;
using Xunit;

namespace Programs.Tests
{
    public class LegacyConnectionExpertLauncherTests
    {
        private static int Run(string client)
        {
            string output;
            var env = new Dictionary<string, string> { { "CONNECTION_EXPERT_CLIENT", client } };
            return ProgramRunner.Run(ProgramRunner.Exe("LegacyConnectionExpertLauncher", "LegacyConnectionExpertLauncher.exe"), env, out output);
        }

        [Fact]
        public void StartsTheClientProgramAndExitsZero()
        {
            string dir = ProgramRunner.TempDir();
            string client = Path.Combine(dir, "ConnectionExpert");
            string marker = Path.Combine(dir, "started");
            // The client is a shell script that only writes a marker file, so the test can see
            // that it ran.
            File.WriteAllText(client, "#!/bin/sh\necho started > '" + marker + "'\n");
            Process.Start("chmod", "+x \"" + client + "\"").WaitForExit();

            Assert.Equal(0, Run(client));
            // The launcher may exit before the client has run, so the marker is polled up to 100
            // times at 100 ms, about 10 seconds in all.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void ExitsOneWhenTheClientCannotStart()
        {
            Assert.Equal(1, Run(Path.Combine(ProgramRunner.TempDir(), "ConnectionExpert")));
            Assert.Equal(1, Run(""));
        }
    }
}
