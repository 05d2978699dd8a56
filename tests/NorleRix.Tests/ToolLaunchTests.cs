using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ExcelDna.Integration.CustomUI;
using NorleRix.Features;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    /// <summary>The lines the helper-program stand-in appends to %TEMP%\tablegis_tools.log.</summary>
    internal static class ToolLog
    {
        /// <summary>
        /// Shared by every test in the run, so each read starts from the length seen before its own
        /// job rather than from the start of the file.
        /// </summary>
        static readonly string File_ = Path.Combine(Path.GetTempPath(), "tablegis_tools.log");

        /// <summary>Runs the job, answering its dialogs, and returns what it showed and the lines logged meanwhile (waits for one).</summary>
        public static (List<string> seen, string[] lines) Run(Action job, params string[] answers)
        {
            // Offset of the first new byte; zero when no log exists yet, because the launched
            // program creates it.
            long from = File.Exists(File_) ? new FileInfo(File_).Length : 0;
            var seen = Host.Run(job, answers);
            var lines = new string[0];
            // Polls up to 200 times at 50 ms, about ten seconds, and stops at the first read that
            // yields any line; on timeout, lines stays empty.
            for (int i = 0; i < 200 && lines.Length == 0; i++)
            {
                Thread.Sleep(50);
                // OpenOrCreate with ReadWrite sharing lets the read succeed before the file exists
                // or while the launched program still holds it open.
                using (var s = new FileStream(File_, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                {
                    s.Position = from;
                    // Backslashes become forward slashes so assertions can match paths written
                    // with slashes; empty entries are dropped, so a trailing newline adds no line.
                    lines = new StreamReader(s).ReadToEnd().Replace('\\', '/').Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            return (seen, lines);
        }

        /// <summary>
        /// Single throws unless exactly one line was logged, so a second launch or a timeout fails
        /// the test.
        /// </summary>
        public static string Line(Action job) { return Run(job).lines.Single(); }
    }

    public class ToolLaunchTests
    {
        static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// Minimal ribbon control, so OnAction can be called with only an Id.
        /// </summary>
        class Ctl : IRibbonControl { public string Id { get; set; } public string Tag { get; set; } public object Context { get; set; } }

        [Fact]
        public void GeoPage_PassesPage()
        {
            Assert.EndsWith("/geotools/SytavioTools.exe near1", ToolLog.Line(() => ExternalToolActions.LaunchGeoToolPage("near1")));
        }

        [Fact]
        public void FilePage_BundledExeWithoutDownloadedHost()
        {
            // With no host downloaded, the bundled program opens the page (DynFeatureTests covers the downloaded one).
            Assert.EndsWith("/filetools/SytavioFileTools.exe rename", ToolLog.Line(() => ExternalToolActions.LaunchFileToolPage("rename")));
        }

        [Fact]
        public void Aoi_TokenFromServiceElseHashAndPlatform()
        {
            string[] a;
            using (var s = StartServices())
            {
                // The logged line is the program path followed by space-separated arguments, so
                // Skip(1) keeps only the arguments.
                string line = ToolLog.Line(ExternalToolActions.LaunchAoiTools);
                Assert.Contains("/aoitools/tablegis.exe ", line);
                a = line.Split(' ').Skip(1).ToArray();
                Assert.Contains(s.Output, l => l.Contains("aoi_token.php") && l.Contains(a[0]));
            }
            Assert.Equal(5, a.Length);
            Assert.StartsWith("hw_", a[0]);
            Assert.Equal("excel", a[1]);
            Assert.Matches("^[0-9a-f]{32}$", a[2]);
            // The fourth argument is a Unix time 3500 to 3600 seconds after now, roughly one hour
            // ahead.
            Assert.InRange(long.Parse(a[3]) - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3500, 3600);
            Assert.NotEmpty(a[4]);
            // With the service base at port 1 the request fails, and the launch passes only the
            // hw_ value and the platform; finally clears the variable so later tests use the
            // default.
            Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", "http://127.0.0.1:1");
            try { Assert.EndsWith("/aoitools/tablegis.exe " + a[0] + " excel", ToolLog.Line(ExternalToolActions.LaunchAoiTools)); }
            finally { Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", null); }
        }

        [Fact]
        public void MissingExe_Messages()
        {
            Away(Path.Combine(Dir, "telecom", "TelecomTools.exe"), () =>
                Assert.Contains(Run(ExternalToolActions.LaunchTelecomTools), s => s.Contains("找不到 通信工具 程序")));
            Away(Path.Combine(Dir, "str2lonlat", "str2lonlat.exe"), () =>
                Assert.Contains(Run(ExternalToolActions.LaunchStr2LonLat), s => s.Contains("预期路径：" + AppData("str2lonlat", "str2lonlat.exe"))));
            Away(Path.Combine(Dir, "tablegis_updater.exe"), () =>
                Assert.Contains(Run(() => new TableGisRibbon().OnAction(new Ctl { Id = "btnUpdate" })), s => s.Contains("未找到 tablegis_updater.exe")));
        }

        static void Away(string file, Action a)
        {
            // The file is renamed rather than deleted, so finally can restore it even when the
            // assertion fails.
            File.Move(file, file + ".away");
            try { a(); } finally { File.Move(file + ".away", file); }
        }
    }
}
