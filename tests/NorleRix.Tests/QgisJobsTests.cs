/*
 * Tests sending points from the selection to QGIS through the fake endpoint on port 19871, the
 * saved settings file, enabling the plugin in the QGIS ini file, and clearing markers. The tests
 * share qgis_settings.json in app data, and each one writes or deletes it before use.
 */
using System;
using System.IO;
using System.Linq;
using NorleRix.Features;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class QgisJobsTests
    {
        private static readonly string Settings = AppData("qgis_settings.json");

        [Fact]
        public void Point_HeaderColumnsOneGotoPerValidPointAfterAutoClear()
        {
            Directory.CreateDirectory(AppData());
            // AutoClear set to true makes a clear request come before the markers.
            File.WriteAllText(Settings, "{\"SvgPath\":\"\",\"AutoClear\":true}");
            // The header row is recognized from its column names. Row B's latitude does not parse,
            // so it is skipped. The nameless row is labelled by its row number.
            Select(Sheet(Row("站名", "纬度", "经度"), Row("A", 39.9, 116.4), Row("B", "39,9x", 116.0), Row(null, 31.2, 121.5)), 1, 1, 4, 3);
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            using (var s = StartServices(19871))
            try
            {
                // A comma-decimal locale still sends points in the query.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                Assert.Contains("成功: 2 个", Run(QgisActions.QgisPointFromSelection).Last());
                Assert.Equal(new[] { "GET /clear_markers -> 200", "marker lng=116.4 lat=39.9 label=A", "marker lng=121.5 lat=31.2 label=点 3" },
                    s.Output.Where(l => l.StartsWith("marker") || l.Contains("clear")));
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void Settings_SavedReadBackAndSentWithValueDetectedPoints()
        {
            File.Delete(Settings);
            // Surrounding spaces in the typed path are trimmed, and AutoClear is saved as false
            // when not set.
            Assert.Contains("设置已保存", Run(QgisActions.QgisShowSettings, @" C:\m\a.svg ")[1]);
            Assert.Equal(@"{""SvgPath"":""C:\\m\\a.svg"",""AutoClear"":false}", File.ReadAllText(Settings));
            // The (string)null cast passes an array holding one null rather than a null array. The
            // first window shows the saved path.
            Assert.Contains(@"C:\m\a.svg", Run(QgisActions.QgisShowSettings, (string)null)[0]);
            // With no header, the columns are recognized from their values, and each label is
            // built from the row number.
            Select(Sheet(Row(39.9, 116.4), Row(31.2, 121.5)), 1, 1, 2, 2);
            using (var s = StartServices(19871))
            {
                Run(QgisActions.QgisPointFromSelection);
                Assert.Contains("marker lng=121.5 lat=31.2 label=点 2", s.Output);
                // The SVG path is URL-encoded, so each backslash appears as %5C.
                Assert.Contains(s.Output, l => l.Contains("&svg_path=C") && l.Contains("%5Cm%5Ca.svg"));
            }
        }

        [Theory]
        [InlineData(false, "[X]", "[X]")]
        [InlineData(true, null, "\n[PythonPlugins]\ntablegis_jump=true\n")]
        [InlineData(true, "[X]\nx=1", "[X]\nx=1\n\n[PythonPlugins]\ntablegis_jump=true\n")]
        [InlineData(true, "[PythonPlugins]\ntablegis_jump=false\n[X]", "[PythonPlugins]\ntablegis_jump=true\n[X]\n")]
        [InlineData(true, "[PythonPlugins]\nother=true\n\n[X]", "[PythonPlugins]\nother=true\n\ntablegis_jump=true\n[X]\n")]
        [InlineData(true, "[PythonPlugins]\ntablegis_jump = true", "[PythonPlugins]\ntablegis_jump = true")]
        public void Point_EnablesPluginInIniThenReportsNotConnected(bool installed, string ini, string expected)
        {
            // Uses the real roaming app-data folder and the QGIS default profile path under it.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string plugin = Path.Combine(appData, @"QGIS\QGIS3\profiles\default\python\plugins\tablegis_jump", "tablegis_jump.py");
            string iniPath = Path.Combine(appData, @"QGIS\QGIS3\profiles\default\QGIS\QGIS3.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(plugin));
            if (installed) File.WriteAllText(plugin, ""); else File.Delete(plugin);
            Directory.CreateDirectory(Path.GetDirectoryName(iniPath));
            if (ini == null) File.Delete(iniPath); else File.WriteAllText(iniPath, ini);
            Select(Sheet(Row(116.4, 39.9)), 1, 1, 1, 2);
            // No fake service runs here, so the action reports not connected after editing the
            // ini.
            Assert.Contains("QGIS 未连接", Run(QgisActions.QgisPointFromSelection).Last());
            Assert.Equal(expected, File.ReadAllText(iniPath));
        }

        [Fact]
        public void Clear_OnlyAfterConfirmation()
        {
            using (var s = StartServices(19871))
            {
                // The answer "No" sends no clear request. "Yes" sends it, and the second window
                // reports the markers cleared.
                Run(QgisActions.QgisClearMarkers, "No");
                Assert.DoesNotContain(s.Output, l => l.Contains("clear"));
                Assert.Contains("已清除", Run(QgisActions.QgisClearMarkers, "Yes")[1]);
                Assert.Contains("GET /clear_markers -> 200", s.Output);
            }
        }
    }
}
