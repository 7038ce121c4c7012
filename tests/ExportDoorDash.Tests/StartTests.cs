using System.Threading;
using Xunit;

namespace ExportDoorDash.Tests
{
    public class StartTests
    {
        // exit code -1, as the process reports it
        const int Failed = 255;

        [Fact]
        public void UnsetInstallTypeStopsTheExport()
        {
            using (var job = new Job().Set("InstallType", null))
            {
                Assert.Equal(Failed, job.Run());
                Assert.Contains("ExportDoorDash only works for InstallType 'SS' or 'HQ'", job.Output);
            }
        }

        [Fact]
        public void SecondRunningCopyStops()
        {
            using (var job = new Job())
            using (var running = new Mutex(true, "Global\\ExportDoorDash"))
            {
                Assert.Equal(Failed, job.Run());
                Assert.DoesNotContain("departments excluded", job.Output);
                running.ReleaseMutex();
            }
        }
    }
}
