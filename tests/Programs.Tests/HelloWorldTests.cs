/*
 * Runs HelloWorld.exe with no extra environment and checks that it exits 0 and prints Hello world.
 */
using Tests.Shared;
using Xunit;

namespace Programs.Tests
{
    public class HelloWorldTests
    {
        [Fact]
        public void PrintsHelloWorld()
        {
            string output;
            Assert.Equal(0, ProgramRunner.Run(ProgramRunner.Exe("HelloWorld", "HelloWorld.exe"), null, out output));
            Assert.Equal("Hello world", output.Trim());
        }
    }
}
