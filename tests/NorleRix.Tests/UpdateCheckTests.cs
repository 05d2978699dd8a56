using System.IO;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class UpdateCheckTests
    {
        private static string Check(string data = null, string platform = "excel")
        {
            using (StartServices(data: data))
            {
                // LastCheck is zeroed before each check so state from an earlier test cannot carry
                // over.
                typeof(UpdateIconState).GetProperty("LastCheck").SetValue(null, 0L);
                UpdateIconState.CheckSync(platform);
            }
            return new TableGisRibbon().OnGetLabel(new LicenseTests.Ctl { Id = "btnUpdate" });
        }

        [Fact]
        public void PublishedBuildAboveLocal_LabelsNewVersion()
        {
            Assert.Equal("新版本待更新", Check());
            Assert.Equal(101, UpdateIconState.ServerBuild);
            Assert.NotEqual(0, UpdateIconState.LastCheck);
        }

        [Fact]
        public void PublishedBuildNotAbove_LabelsUpdate_UnpublishedPlatformRetries()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tg_updates_" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Server data in which excel lists builds 99 and 100, so the published build is not
            // above the local one.
            File.WriteAllText(Path.Combine(dir, "updates.json"), "{\"excel\": [99, 100]}");
            Assert.Equal("更新", Check(null, "wps"));
            // A platform with no published builds leaves LastCheck at zero, so the next call
            // checks again.
            Assert.Equal(0, UpdateIconState.LastCheck);
            Assert.Equal("更新", Check(dir));
            Assert.Equal(100, UpdateIconState.ServerBuild);
        }
    }
}
