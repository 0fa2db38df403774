namespace Calmezo.Connector.InstallUtil.Tests
{
    using System;
    using System.IO;

    using Xunit;

    public class InstallHelperTests
    {
        [Theory]
        [InlineData(-10, true)]
        [InlineData(-200, false)]
        [InlineData(60, false)]
        public void FlagIsOnOnlyForAPastTimeUnder100Seconds(int offsetSeconds, bool expected)
        {
            Assert.Equal(expected, InstallHelper.IsInstallingFlagOn(DateTime.Now.AddSeconds(offsetSeconds)));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("  \n12/13/2026 12:48:18")]
        [InlineData("not a date")]
        public void FlagReadsNullWhenMissingBlankOrNotADate(string content)
        {
            using (var folder = new TempFolder())
            {
                if (content != null)
                {
                    File.WriteAllText(InstallHelper.GetTemporaryInstallFlagFilePath(folder.Path), content);
                }

                Assert.Null(InstallHelper.GetInstallingFlag(folder.Path));
            }
        }
    }
}
