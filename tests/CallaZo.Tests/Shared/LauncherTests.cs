/*
 * Launches NxHost.exe under Mono with each add-in's DLL name, and expects exit code 1 plus a
 * not-responding message in the combined output.
 */
using CallaZo.Tests.Support;
using Xunit;

namespace CallaZo.Tests.Shared
{
    public class LauncherTests
    {
        [Theory]
        [InlineData("PartReplacement")]
        [InlineData("AssemblyInspection")]
        public void Launcher_reports_a_missing_add_in(string command)
        {
            var offline = Processes.Run("NxHost.exe", command + ".dll");
            Assert.Equal(1, offline.ExitCode);
            Assert.Contains("CallaZo is not responding", offline.Output);
        }
    }
}
