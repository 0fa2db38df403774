namespace Calmezo.Connector.InstallUtil.Tests
{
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
    }
}
