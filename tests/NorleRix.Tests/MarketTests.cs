/*
 * Tests the feature catalog, the user's workbench configuration in MarketConfig, and how the
 * ribbon and the market window reflect that configuration. Fresh points MarketConfig at a new
 * temporary JSON file through an environment variable, and Reload clears its static loaded state
 * by reflection. Each test therefore sees either first-run seeding or exactly the JSON it wrote.
 * Ribbon visibility is read through OnGetVisible with a stub control. The market-window test
 * drives the real form from a timer, because the form is shown from inside the ShowMarketForm
 * call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ExcelDna.Integration.CustomUI;
using NorleRix.Market;
using Xunit;

namespace NorleRix.Tests
{
    public class MarketTests
    {
        private class Ctl : IRibbonControl
        {
            public string Id { get; set; }
            public string Tag { get { return null; } }
            public object Context { get { return null; } }
        }

        /// <summary>
        /// Counts Invalidate calls, so a test can tell the ribbon was asked to redraw after a
        /// feature was added.
        /// </summary>
        private class Ui : IRibbonUI
        {
            public int Invalidated;
            public void Invalidate() { Invalidated++; }
            public void InvalidateControl(string id) { }
        }

        /// <summary>Points MarketConfig at a new settings file (with the given content) and drops its loaded state.</summary>
        private static string Fresh(string json = null)
        {
            // A unique name per call means tests never share a settings file. With no json, the
            // file does not exist, which is the first-run case.
            string path = Path.Combine(Path.GetTempPath(), "tg_market_" + Guid.NewGuid().ToString("N") + ".json");
            if (json != null) File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable("TABLEGIS_MARKET_CONFIG", path);
            Reload();
            return path;
        }

        private static void Reload()
        {
            // Relies on the private static field name _added; if it is renamed, GetField returns
            // null and the SetValue call throws a NullReferenceException.
            typeof(MarketConfig).GetField("_added", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            MarketConfig.InvalidateKnown();
        }

        private static bool Visible(string id) { return new TableGisRibbon().OnGetVisible(new Ctl { Id = id }); }

        [Fact]
        public void Catalog_Holds87ItemsWithNamesCategoriesAndDescriptions()
        {
            var items = MarketCatalog.Items;
            // Builtin and Implemented together must match the catalog ids exactly. Union drops
            // duplicates, so an id in both sets counts once.
            Assert.Equal(87, items.Count);
            Assert.True(MarketCatalog.Builtin.Union(MarketCatalog.Implemented).OrderBy(x => x).SequenceEqual(items.Select(i => i.Id).OrderBy(x => x)));
            // Each item needs a non-empty name and description, a category key of lowercase ASCII
            // letters only, and a label that differs from the key. The item Id is the failure
            // message.
            Assert.All(items, i => Assert.True(i.Name.Length > 0 && i.Desc.Length > 0 && i.CatLabel != i.Cat && Regex.IsMatch(i.Cat, "^[a-z]+$"), i.Id));
        }

        [Fact]
        public void FirstRun_SeedsGroupsAndTopPool_AndALaterLoadKeepsThem()
        {
            Fresh();
            // GroupNameAt is 1-based: with three seeded groups, index 3 is the last one.
            Assert.Equal(3, MarketConfig.GroupCount);
            Assert.Equal("QGIS跳转", MarketConfig.GroupNameAt(3));
            Assert.Equal(22, MarketConfig.Added.Count);
            Assert.True(MarketConfig.InGroup("btnGoogleOpen"));
            // Ids inside a group count as grouped, and btnConvertToNumber is not in the seeded
            // pool.
            Assert.False(MarketConfig.IsAdded("btnConvertToNumber"));
            // Reloading after the seed shows the seed was written to the file and is not applied a
            // second time.
            Reload();
            Assert.Equal(3, MarketConfig.GroupCount);
            Assert.Equal(22, MarketConfig.Added.Count);
        }

        [Fact]
        public void AddAndRemove_ArePersisted_AndRemovingAGroupsLastItemDissolvesIt()
        {
            Fresh();
            MarketConfig.Add("btnMergeSheets");
            Reload();
            Assert.True(MarketConfig.IsAdded("btnMergeSheets"));
            MarketConfig.Remove("btnMergeSheets");
            // Removing the three QGIS items empties that group, which dissolves it and leaves two
            // groups.
            foreach (var id in new[] { "btnQgisPoint", "btnQgisClear", "btnQgisSettings" }) MarketConfig.Remove(id);
            Reload();
            Assert.False(MarketConfig.IsAdded("btnMergeSheets"));
            Assert.Equal(2, MarketConfig.GroupCount);
        }

        [Fact]
        public void Groups_CreateAddRenameRemoveItemUngroup()
        {
            Fresh();
            // Results are dictionaries with ok and msg keys. A successful create returns the new
            // group id, here g1, in msg.
            var r = MarketConfig.GroupCreate("btnBatchKml", "btnElevation");
            Assert.Equal("g1", r["msg"]);
            Assert.Equal(true, MarketConfig.GroupAddItem("g1", "distance_cell")["ok"]);
            // The new group is appended as the fourth, after the three seeded ones.
            Assert.Equal(new[] { "btnBatchKml", "btnElevation", "distance_cell" }, MarketConfig.GroupItemsAt(4));
            // Renaming trims the name, and a blank name leaves the current name in place.
            Assert.Equal("工具", MarketConfig.GroupRename("g1", "  工具  ")["msg"]);
            Assert.Equal("工具", MarketConfig.GroupRename("g1", " ")["msg"]);
            // Creating a group fails here, btnGoogleOpen being already in a group.
            Assert.Equal(false, MarketConfig.GroupCreate("btnGoogleOpen", "btnUniqueValue")["ok"]);
            Assert.Equal(true, MarketConfig.GroupRemoveItem("g1", "distance_cell")["ok"]);
            Assert.False(MarketConfig.InGroup("distance_cell"));
            Assert.Equal(true, MarketConfig.GroupUngroup("g1")["ok"]);
            // After ungrouping, g1's items return to the top-level order where the group stood.
            // The order shows group entries with a g: prefix.
            MarketConfig.GetView(out var added, out var order, out var groups);
            Assert.Equal(new[] { "g:wsQgis", "btnBatchKml", "btnElevation", "distance_cell", "btnAzimuthCompass" }, order.Skip(2).Take(5));
            Assert.Equal(3, groups.Count);
        }

        [Fact]
        public void Groups_StopAtEightGroupsAndEightItems()
        {
            Fresh();
            string[] top = { "btnBatchKml", "btnElevation", "distance_cell", "btnAzimuthCompass", "btnGeoTools", "btnTelecomTools", "btnAoiTools", "btnUniqueValue", "btnGpsToGaode", "btnDecToDms" };
            // Pairs the ten top-level ids into five new groups, which makes eight with the three
            // seeded ones.
            for (int i = 0; i < 10; i += 2) Assert.Equal(true, MarketConfig.GroupCreate(top[i], top[i + 1])["ok"]);
            foreach (var id in new[] { "btnMergeSheets", "btnIdCard", "btnExportPdf" }) MarketConfig.Add(id);
            // A ninth group is refused with the eight-group message.
            Assert.Equal("最多支持 8 个分组", MarketConfig.GroupCreate("btnMergeSheets", "btnIdCard")["msg"]);
            // wsAowei, the second group, takes two more items and refuses a third, stopping at
            // eight items.
            Assert.Equal(true, MarketConfig.GroupAddItem("wsAowei", "btnMergeSheets")["ok"]);
            Assert.Equal(true, MarketConfig.GroupAddItem("wsAowei", "btnIdCard")["ok"]);
            Assert.Equal(false, MarketConfig.GroupAddItem("wsAowei", "btnExportPdf")["ok"]);
            Assert.Equal(8, MarketConfig.GroupItemsAt(2).Count);
        }

        [Fact]
        public void Load_DropsUnknownIdsAndTheGroupsLeftEmpty()
        {
            // Version-3 file in which the unknown btnGone appears in added, in order and as g1's
            // only item. Loading drops it everywhere, and g1, now empty, is dropped together with
            // its g:g1 order entry.
            Fresh("{\"v\":3,\"added\":[\"btnBatchKml\",\"btnGone\"],\"order\":[\"g:g1\",\"btnBatchKml\",\"btnGone\"],\"groups\":[{\"id\":\"g1\",\"name\":\"x\",\"items\":[\"btnGone\"]}]}");
            MarketConfig.GetView(out var added, out var order, out var groups);
            Assert.Equal(new[] { "btnBatchKml" }, added);
            Assert.Equal(new[] { "btnBatchKml" }, order);
            Assert.Empty(groups);
        }

        [Fact]
        public void Ribbon_ShowsContainersGroupedItemsAndMarketButtonsAsConfigured()
        {
            Fresh();
            // The generated XML holds one market group per category, each with its buttons and
            // every element wired to OnGetVisible.
            Assert.Contains("<group id='grpMkt_data' getVisible='OnGetVisible' label='数据处理'><button id='btnMergeSheets' getVisible='OnGetVisible'", new TableGisRibbon().GetCustomUI(""));
            Assert.True(Visible("grpStandaloneTools"));
            // A market group stays hidden until one of its items is added.
            Assert.False(Visible("grpMkt_data"));
            Assert.False(Visible("btnMergeSheets"));
            Assert.False(Visible("btnGoogleOpen"));
            // User group menus exist only up to the current group count: three groups give
            // menuUserGrp3 but no menuUserGrp4.
            Assert.True(Visible("menuUserGrp3"));
            Assert.False(Visible("menuUserGrp4"));
            MarketConfig.Add("btnMergeSheets");
            Assert.True(Visible("grpMkt_data") && Visible("btnMergeSheets"));
            // Removing these five items empties grpStandaloneTools, which then hides.
            foreach (var id in new[] { "btnBatchKml", "btnGeoTools", "btnAzimuthCompass", "btnTelecomTools", "btnAoiTools" }) MarketConfig.Remove(id);
            Assert.False(Visible("grpStandaloneTools"));
        }

        [Fact]
        public void MarketButton_OpensTheWinFormsMarket_AddingAFeatureShowsItOnTheRibbon()
        {
            Fresh();
            var ribbon = new TableGisRibbon();
            var ui = new Ui();
            // Puts the stub into the private static _ribbonUI, so the Invalidate call made after
            // adding can be counted.
            typeof(TableGisRibbon).GetField("_ribbonUI", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ui);
            int rows = 0, found = 0;
            string cats = null, status = null;
            using (var timer = new Timer { Interval = 200 })
            {
                // A WinForms timer ticks on the UI thread while the market form runs its loop.
                // Stopping on the first tick that finds the form makes the steps below run once.
                timer.Tick += (s, e) =>
                {
                    var f = Application.OpenForms.OfType<MarketForm>().FirstOrDefault(x => x.Visible);
                    if (f == null) return;
                    timer.Stop();
                    var list = Host.AllControls(f).OfType<ListView>().Single();
                    // The counts are read before the search, so they cover the whole catalog and
                    // the workbench before the add.
                    rows = list.Items.Count;
                    cats = string.Join("|", Host.AllControls(f).OfType<ListBox>().Single().Items.Cast<object>());
                    // Setting the search text filters the list down to the single matching row.
                    Host.AllControls(f).OfType<TextBox>().Single().Text = "合并工作表";
                    found = list.Items.Count;
                    list.Items[0].Selected = true;
                    Host.AllControls(f).OfType<Button>().First(b => b.Text == "添加到工作台").PerformClick();
                    // The fourth column of the row shows its added state right after the click.
                    status = list.Items[0].SubItems[3].Text;
                    f.Close();
                };
                timer.Start();
                typeof(TableGisRibbon).GetMethod("ShowMarketForm", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ribbon, null);
            }
            Assert.Equal(87, rows);
            // The category list starts with all items, then the workbench count of 22 taken before
            // the add, then per-category counts.
            Assert.StartsWith("全部功能 (87)|我的工作台 (22)|地图与KML (27)|坐标计算 (8)", cats);
            Assert.Contains("|数据处理 (14)|", cats);
            Assert.Equal(1, found);
            Assert.Equal("已添加", status);
            // Adding one feature invalidates the ribbon exactly once.
            Assert.Equal(1, ui.Invalidated);
            Assert.True(MarketConfig.IsAdded("btnMergeSheets") && Visible("grpMkt_data"));
        }
    }
}
