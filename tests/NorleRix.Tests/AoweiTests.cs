/*
 * Drives the Aowei (omap) actions through Host.Run and ToolLog, checking the path setting, the KML
 * each shape job hands to omap, the bare launch and the temp cleanup. The path is kept in
 * aowei_settings.json under AppData, so each test that launches omap first saves Omap with
 * AoweiShowSettings.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NorleRix.Features;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class AoweiTests
    {
        /// <summary>The omap.exe stand-in the build lays out beside the add-in.</summary>
        static readonly string Omap = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aowei", "omap.exe");

        [Fact]
        public void Settings_AskedWhenUnset_SavedReloaded_MissingRefused()
        {
            // With the saved settings deleted, the jump asks for the path: its first message
            // reports it unset, and the answer Omap is then saved.
            File.Delete(AppData("aowei_settings.json"));
            var seen = Run(AoweiActions.AoweiOmapJump, Omap);
            Assert.Contains("尚未设置", seen[0]);
            Assert.Contains("已保存", seen.Last());
            Assert.Contains(Run(AoweiActions.AoweiShowSettings, "/no/such/omap.exe"), s => s.Contains("文件不存在"));
            // A null answer changes nothing, so the single message shows the path saved above,
            // read back from the settings file.
            Assert.Contains(Omap, Run(AoweiActions.AoweiShowSettings, (string)null).Single());
        }

        [Fact]
        public void PointSectorCircle_HandTheKmlToOmap()
        {
            Run(AoweiActions.AoweiShowSettings, Omap);
            KmlJobsTests.Sites();
            foreach (var (job, shape) in new (Action, string)[] { (AoweiActions.AoweiPointFromSelection, "Point"),
                (AoweiActions.AoweiSectorFromSelection, "Polygon"), (AoweiActions.AoweiCircleFromSelection, "Polygon") })
            {
                var (seen, lines) = ToolLog.Run(job, "800");
                // The one launch line is "<omap path> <kml path>", so the text after the exe is
                // the KML file. Sites has three rows, one with a bad longitude, so each KML holds
                // two shapes.
                string kml = lines.Single().Split(new[] { "/aowei/omap.exe " }, StringSplitOptions.None)[1];
                Assert.Equal(2, XDocument.Load(kml).Descendants(KmlJobsTests.K + shape).Count());
                if (shape == "Polygon") Assert.Contains(seen, s => s.Contains("在 奥维互动地图 中打开"));
            }
        }

        [Fact]
        public void Open_StartsOmapWithoutFile()
        {
            Run(AoweiActions.AoweiShowSettings, Omap);
            // The line ends with the exe path, so omap is started with no KML argument.
            Assert.EndsWith("/aowei/omap.exe", ToolLog.Line(AoweiActions.AoweiOmapJump));
        }

        [Fact]
        public void Clear_DeletesTempKmlAndCounts()
        {
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "TableGIS_clear.kml"), "<kml/>");
            // n counts the file written above plus any TableGIS KML that other tests left behind,
            // so it is at least 1 and must equal the reported count.
            int n = Directory.GetFiles(Path.GetTempPath(), "TableGIS_*.kml").Length;
            Assert.Contains($"已清理 {n} 个", Run(AoweiActions.AoweiClearTemp).Single());
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "TableGIS_*.kml"));
        }
    }
}
