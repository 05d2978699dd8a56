/*
 * Installs and runs market features through DynFeatureLoader against the market that StartServices
 * serves. It checks the files and registry an install leaves under AppData, the hash check on a
 * downloaded host program, the ribbon callbacks that run added features, and pruning. xUnit builds
 * a new instance for each test, so the constructor and Dispose reset the loader's private static
 * fields and delete AppData features around every test, keeping one test's installs out of the
 * next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Interop.Excel;
using NorleRix.Features;
using NorleRix.Market;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class DynFeatureTests : IDisposable
    {
        /// <summary>
        /// Feature ids in the market index: row_count ships a DLL, and dup_files runs the shared
        /// filetools host program.
        /// </summary>
        const string Dll = "row_count", Exe = "dup_files";
        readonly Host.Services _svc = StartServices();
        readonly string _host = AppData("features", "_hosts", "filetools", "1", "SytavioFileTools.exe");

        public DynFeatureTests()
        {
            // The loader reads Base once per process and keeps its registry in memory: point Base at
            // this run's Services and start with nothing installed.
            Set("Base", ServiceUrl.Resolve("https://market.example/lanhanup/market/features/"));
            Set("_installed", null);
            Set("_hosts", null);
            if (Directory.Exists(AppData("features"))) Directory.Delete(AppData("features"), true);
            // Loads the index while the served files are unchanged; the hash test relies on this
            // copy keeping the old sha256.
            Assert.True(DynFeatureLoader.RefreshIndex());
        }

        public void Dispose()
        {
            _svc.Dispose();
            Set("_installed", null);
            Set("_hosts", null);
            if (Directory.Exists(AppData("features"))) Directory.Delete(AppData("features"), true);
        }

        /// <summary>
        /// Throws NullReferenceException if the loader field is renamed, since GetField then
        /// returns null.
        /// </summary>
        static void Set(string field, object value) { typeof(DynFeatureLoader).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value); }

        static bool Ok(Dictionary<string, object> r) { return (bool)r["ok"]; }

        /// <summary>
        /// A bare IRibbonControl so tests can hand a control id to the ribbon callbacks.
        /// </summary>
        class Ctl : IRibbonControl { public string Id { get; set; } public string Tag { get; set; } public object Context { get; set; } }

        [Fact]
        public void Install_Dll_StoresPackageAndRegistersIt()
        {
            Assert.True(Ok(DynFeatureLoader.Install(Dll)));
            foreach (var f in new[] { "SampleFeature.dll", "icon.png", "manifest.json" })
                Assert.True(File.Exists(AppData("features", Dll, "1", f)), f);
            Assert.Contains("\"row_count\"", File.ReadAllText(AppData("features", "installed_excel.json")));
        }

        [Fact]
        public void Install_Exe_DownloadsTheHostThatFileToolsThenUse()
        {
            // No host resolves until a feature that needs it is installed.
            Assert.Null(DynFeatureLoader.ResolveHostExe("filetools"));
            Assert.True(Ok(DynFeatureLoader.Install(Exe)));
            Assert.True(File.Exists(_host));
            Assert.Equal(_host, DynFeatureLoader.ResolveHostExe("filetools"));
            // ToolLog lines use forward slashes, so the expected path is converted. The feature
            // and the built-in xlsx2csv action both launch the same downloaded host, each with its
            // own verb.
            Assert.Equal(_host.Replace('\\', '/') + " dupfind", ToolLog.Line(() => Assert.True(Ok(DynFeatureLoader.Run(Exe)))));
            Assert.Equal(_host.Replace('\\', '/') + " xlsx2csv", ToolLog.Line(ExternalToolActions.LaunchXlsx2Csv));
        }

        [Fact]
        public void Install_HostNotMatchingItsSha256_IsRefused()
        {
            // The served program changes after the index was read.
            string served = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "Services", "bin", "Debug", "net48", "data", "market", "SytavioFileTools.exe"));
            byte[] bytes = File.ReadAllBytes(served);
            // The finally block restores the original bytes even when an assert fails, so later
            // tests get a matching file.
            try
            {
                // One extra byte changes the size and sha256 of what the market now serves, while
                // the loader still holds the index read in the constructor.
                File.WriteAllBytes(served, bytes.Concat(new byte[] { 0 }).ToArray());
                var r = DynFeatureLoader.Install(Exe);
                Assert.False(Ok(r));
                Assert.Contains("校验失败", (string)r["msg"]);
                // A refused download leaves neither the host file nor a registry entry.
                Assert.False(File.Exists(_host));
                Assert.False(DynFeatureLoader.HasFeature(Exe));
            }
            finally { File.WriteAllBytes(served, bytes); }
        }

        [Fact]
        public void ClickDyn_RunsTheFeatureOnTheSelection()
        {
            var ws = Sheet(Row("a"), Row("b"), Row("c"));
            Select(ws, 1, 1, 3, 1);
            var ribbon = new TableGisRibbon();
            // Before the install, the click only reports 功能未安装. After it, the click shows no
            // message and writes the selection's row count, 3, into B1 and the status bar.
            Assert.Contains(Run(() => ribbon.OnAction(new Ctl { Id = "dyn_" + Dll })), s => s.Contains("功能未安装"));
            Assert.True(Ok(DynFeatureLoader.Install(Dll)));
            Assert.Empty(Run(() => ribbon.OnAction(new Ctl { Id = "dyn_" + Dll })));
            Assert.Equal(3, Convert.ToInt32(((Range)ws.Cells[1, 2]).Value2));
            Assert.Equal("选区共 3 行", App.StatusBar);
        }

        [Fact]
        public void PruneOrphans_RemovesIdsTheIndexNoLongerLists()
        {
            foreach (var id in new[] { Dll, "gone_tool" }) Directory.CreateDirectory(AppData("features", id, "1"));
            // The registry lists gone_tool, which the market index lacks, next to row_count, which
            // the index lists.
            File.WriteAllText(AppData("features", "installed_excel.json"), "{\"items\":{\"gone_tool\":{\"Id\":\"gone_tool\",\"Ver\":\"1\"},\"row_count\":{\"Id\":\"row_count\",\"Ver\":\"1\"}}}");
            DynFeatureLoader.PruneOrphans();
            Assert.Equal(new[] { Dll }, DynFeatureLoader.Items().Select(i => i.Id));
            Assert.False(Directory.Exists(AppData("features", "gone_tool")));
            Assert.True(Directory.Exists(AppData("features", Dll)));
        }

        [Fact]
        public void DynSlots_OneGroupPerCategoryOfAddedFeatures()
        {
            Assert.True(Ok(DynFeatureLoader.Install(Dll)));
            Assert.True(Ok(DynFeatureLoader.Install(Exe)));
            var ribbon = new TableGisRibbon();
            Func<string, Ctl> c = id => new Ctl { Id = id };
            // The finally block removes both ids from MarketConfig even on failure, so later tests
            // don't start with them added.
            try
            {
                MarketConfig.Add(Dll);
                // With only row_count added there is one category, so only the first slot is
                // visible.
                Assert.True(ribbon.OnDynGroupVisible(c("grpDyn1")));
                Assert.False(ribbon.OnDynGroupVisible(c("grpDyn2")));
                MarketConfig.Add(Exe);
                // Slots follow the installed features by id: dup_files (file), then row_count (data).
                Assert.Equal(MarketCatalog.CatLabelOf("file") ?? "file", ribbon.OnDynGroupLabel(c("grpDyn1")));
                Assert.Equal(MarketCatalog.CatLabelOf("data") ?? "data", ribbon.OnDynGroupLabel(c("grpDyn2")));
                string menu = ribbon.OnDynContent(c("menuDyn2"));
                Assert.Contains("id='dyn_row_count'", menu);
                Assert.DoesNotContain("dyn_dup_files", menu);
                // Two categories fill two slots, so the third stays hidden.
                Assert.False(ribbon.OnDynGroupVisible(c("grpDyn3")));
            }
            finally { MarketConfig.Remove(Dll); MarketConfig.Remove(Exe); }
        }
    }
}
