namespace Calmezo.Connector.InstallUtil.Tests
{
    using System.Diagnostics;
    using System.IO;

    using Xunit;

    public class KillerTests
    {
        [Fact]
        public void KillAllStopsProcessesBelowTheRootButNotIgnoredOrSiblingOnes()
        {
            using (var folder = new TempFolder())
            {
                var killer = new Killer { RootDirectoryPath = Path.Combine(folder.Path, "app") };
                Directory.CreateDirectory(killer.RootDirectoryPath);
                Assert.True(killer.KillAll());

                var target = folder.StartTarget(Path.Combine("app", "bin"));
                var ignored = folder.StartTarget("app");
                var sibling = folder.StartTarget("app2");
                killer.IgnoredProcessIds = new[] { ignored.Id };

                Assert.True(killer.KillAll());
                Assert.True(target.WaitForExit(5000));
                Assert.False(ignored.HasExited);
                Assert.False(sibling.HasExited);
            }
        }

        [Fact]
        public void KillAllLeavesAloneProcessesThatExitWhileItRuns()
        {
            // The shell starts short sleeps, one after another, so processes exit while KillAll
            // lists them and reads their modules.
            using (var folder = new TempFolder())
            using (var churn = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"while :; do sleep 0.1; done\"") { UseShellExecute = false }))
            {
                var killer = new Killer { RootDirectoryPath = folder.Path };
                try
                {
                    for (var i = 0; i < 20; i++)
                    {
                        Assert.True(killer.KillAll());
                    }
                }
                finally
                {
                    churn.Kill();
                    churn.WaitForExit();
                }
            }
        }
    }
}
