/*
 * Loads the feature catalog from a JSON resource embedded in the assembly, once per process, and
 * answers category queries from the in-memory list. The first read of RawJson or Items takes a
 * lock and parses the file. Category labels are gathered before the items so that each item can
 * fall back to them. ByCat, CatLabelOf and CatOrder each scan Items in file order. Three static
 * sets of button or UDF ids are declared beside the catalog.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace NorleRix.Market
{
    /// <summary>一个功能的类型与说明(来自 catalog.json)。</summary>
    internal class MarketItem
    {
        public string Id;      // 按钮 id / UDF 名
        public string Name;    // 显示名
        /// <summary>
        /// Matched by exact, case-sensitive string comparison in ByCat, CatLabelOf and CatOrder,
        /// and set to an empty string when the JSON item has no cat.
        /// </summary>
        public string Cat;      // 类型 key (geo / file / ...)
        /// <summary>
        /// Filled from the item's own catLabel if it is non-empty, else from the categories map,
        /// else from Cat itself, so it is empty only when Cat is empty.
        /// </summary>
        public string CatLabel; // 类型显示名
        public string Added;
        public string Updated;
        /// <summary>
        /// True only when the JSON value is a boolean true; a string "true" or the number 1 gives
        /// false.
        /// </summary>
        public bool Free;
        public string Desc;
    }

    internal static class MarketCatalog
    {
        /// <summary>
        /// Guards only the first load; once _items is set, readers skip the lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means not yet loaded; every path through Load assigns a list, so an empty or failed
        /// load is cached and not retried.
        /// </summary>
        private static List<MarketItem> _items;
        /// <summary>
        /// Used only inside Load, as the fallback label source for items without their own
        /// catLabel.
        /// </summary>
        private static Dictionary<string, string> _catLabels;
        /// <summary>
        /// Stays null if the resource is missing or cannot be read, which is why RawJson falls back
        /// to "{}".
        /// </summary>
        private static string _rawJson;

        /// <summary>供前端渲染用的原始 catalog.json 文本。</summary>
        internal static string RawJson
        {
            get { EnsureLoaded(); return _rawJson ?? "{}"; }
        }

        /// <summary>全量功能列表,按 catalog.json 中的顺序。</summary>
        internal static List<MarketItem> Items
        {
            get { EnsureLoaded(); return _items; }
        }

        private static void EnsureLoaded()
        {
            // Double-checked: the outer test avoids locking on every read, and the inner test
            // stops a second waiting thread from loading again.
            if (_items == null)
            {
                lock (_lock)
                {
                    if (_items == null) Load();
                }
            }
        }

        private static void Load()
        {
            var list = new List<MarketItem>();
            _catLabels = new Dictionary<string, string>();
            try
            {
                // A missing resource gives a null stream, which produces an empty catalog and no
                // raw JSON.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NorleRix.Resources.catalog.json"))
                {
                    if (stream == null) { _items = list; return; }
                    using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        var json = reader.ReadToEnd();
                        _rawJson = json;
                        // Raises the serializer's length limit to 16M characters so that a large
                        // catalog still parses.
                        var ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
                        var root = ser.Deserialize<Dictionary<string, object>>(json);
                        if (root == null) { _items = list; return; }

                        // Arrays are checked only as IEnumerable, and entries that are not JSON
                        // objects are skipped.
                        if (root.TryGetValue("categories", out var catsObj) && catsObj is System.Collections.IEnumerable cats)
                        {
                            foreach (var c in cats)
                            {
                                if (!(c is Dictionary<string, object> cd)) continue;
                                // Entries lacking id or label are skipped; a repeated id keeps the
                                // later label.
                                if (!cd.TryGetValue("id", out var cid) || !cd.TryGetValue("label", out var clb)) continue;
                                _catLabels[cid.ToString()] = clb.ToString();
                            }
                        }

                        if (root.TryGetValue("items", out var itemsObj) && itemsObj is System.Collections.IEnumerable items)
                        {
                            foreach (var it in items)
                            {
                                if (!(it is Dictionary<string, object> d)) continue;
                                var cat = Str(d, "cat");
                                // Example: {"cat":"geo"} with no catLabel and a category
                                // {"id":"geo","label":"Geo"} gets "Geo"; with no such category it
                                // gets "geo".
                                string catLabel = d.TryGetValue("catLabel", out var cl) && cl != null && cl.ToString().Length > 0
                                    ? cl.ToString()
                                    : (_catLabels.TryGetValue(cat, out var mapped) ? mapped : null);
                                var item = new MarketItem
                                {
                                    Id = Str(d, "id"),
                                    Name = Str(d, "name"),
                                    Cat = cat,
                                    CatLabel = catLabel ?? cat,
                                    Added = Str(d, "added"),
                                    Updated = Str(d, "updated"),
                                    Free = d.TryGetValue("free", out var f) && f is bool && (bool)f,
                                    Desc = Str(d, "desc")
                                };
                                list.Add(item);
                            }
                        }
                    }
                }
            }
            catch { }
            _items = list;
        }

        /// <summary>
        /// Returns "" for a missing or null key, so string fields are never null; numbers and
        /// booleans become their ToString text.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out var v) || v == null) return "";
            return v.ToString();
        }

        /// <summary>按类型取该类型下的全部功能。</summary>
        internal static List<MarketItem> ByCat(string cat)
        {
            // A new list is built on each call, so callers can change it without touching the
            // catalog.
            var list = new List<MarketItem>();
            foreach (var it in Items) if (it.Cat == cat) list.Add(it);
            return list;
        }

        /// <summary>类型 key → 类型显示名(用于筛选选项)。取该类型下第一个功能携带的显示名。</summary>
        internal static string CatLabelOf(string cat)
        {
            // Uses the first item of the category; returns null when no item matches or its label
            // is empty.
            foreach (var it in Items) if (it.Cat == cat) return string.IsNullOrEmpty(it.CatLabel) ? null : it.CatLabel;
            return null;
        }
        /// <summary>按 catalog 原始顺序排列的去重类型列表(编码 → 显示名)。</summary>
        internal static List<KeyValuePair<string, string>> CatOrder()
        {
            // The separate order list keeps first-appearance order; the map keeps the label of the
            // first item per category, e.g. items geo, file, geo give [(geo, first geo label),
            // (file, its label)].
            var order = new List<string>();
            var map = new Dictionary<string, string>();
            foreach (var it in Items)
            {
                if (!map.ContainsKey(it.Cat))
                {
                    map[it.Cat] = it.CatLabel;
                    order.Add(it.Cat);
                }
            }
            var list = new List<KeyValuePair<string, string>>();
            foreach (var k in order) list.Add(new KeyValuePair<string, string>(k, map[k]));
            return list;
        }

        /// <summary>菜单里已实现的按钮控件名。</summary>
        internal static readonly HashSet<string> Builtin = new HashSet<string>
        {
            "btnGoogleOpen","btnSectorKML","btnCoverageCircleKml","btnBatchKml","btnGeoTools","btnAzimuthCompass",
            "btnTelecomTools","btnAoiTools","btnStr2LonLat","btnAoweiPoint","btnAoweiSector","btnAoweiCircle",
            "btnAoweiSettings","btnAoweiClear","btnAoweiOmap","btnQgisPoint","btnQgisSettings","btnQgisClear",
            "btnDbmToWatt","btnWattToDbm","btnBinToDec","btnOctToDec","btnHexToDec","btnDecToBin","btnDecToOct",
            "btnDecToHex","btnGbpsToMbps","btnGbpsToKbps","btnGbpsToMBps","btnMbpsToGbps","btnKbpsToGbps","btnMBpsToGbps",
            "btnGpsToBaidu","btnGpsToGaode","btnGaodeToGps","btnBaiduToGps","btnDecToDms","btnDmsToDec",
            "btnElevation","btnUniqueValue","distance_cell","btnTrimWhitespace","btnRemoveMiddleWhitespace","btnRemoveAllWhitespace",
            "btnConvertToNumber","btnUpdate"
        };

        /// <summary>功能已实现,只是前台菜单没放按钮,用于市场标"已开放"。</summary>
        internal static readonly HashSet<string> Implemented = new HashSet<string>
        {
            "btnGeoNear1","btnGeoNear2","btnGeoMatch","btnGeoCluster",
                "btnGeoWkt","btnGeoPoint","btnGeoSector","btnGeoPolygon","btnGeoStar","btnGeoStandist",
            "btnFileRename","btnFileList","btnImgOpt","btnPdfMerge","btnPdfSplit","btnImg2Pdf","btnXlsx2Csv","btnImgSize","btnMergeSheets","btnCompareCols","btnSplitByCol",
            "btnIdCard","btnPhoneCheck","btnRegexExtract","btnDateTools",
            "btnMoneyUpper","btnRandomData",
            "btnTransFree","btnTransBaidu","btnTransYoudao",
            "btnQrGen","btnQrRead","btnBcGen","btnBcRead",
            "btnImgInsert","btnImgFit","btnImgUniform","btnImgAlign","btnImgDelete","btnExportPdf",
            "btnActivate"
        };

        /// <summary>无按钮,仅 UDF 可用(公式版)。</summary>
        internal static readonly HashSet<string> FormulaOnly = new HashSet<string> { "udfDis", "udfAz" };
    }
}
