/*
 * Checks two start-up guards: a run with InstallType unset fails and names the accepted values,
 * and a run while the named mutex is already held fails early.
 */
using System.Threading;
using Xunit;

namespace ExportDoorDash.Tests
{
    public class StartTests
    {
        [Fact]
        public void UnsetInstallTypeStopsTheExport()
        {
            using (var job = new Job().Set("InstallType", null))
            {
                Assert.Equal(Job.Failed, job.Run());
                Assert.Contains("ExportDoorDash only works for InstallType 'SS' or 'HQ'", job.Output);
            }
        }

        [Fact]
        public void SecondRunningCopyStops()
        {
            using (var job = new Job())
            using (var running = new Mutex(true, "Global\\ExportDoorDash"))
            {
                Assert.Equal(Job.Failed, job.Run());
                Assert.DoesNotContain("departments excluded", job.Output);
                running.ReleaseMutex();
            }
        }
    }
}
