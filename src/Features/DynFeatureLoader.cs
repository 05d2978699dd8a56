/*
 * Downloads, installs and runs feature plugins that are listed in a remote index script, and
 * records what is installed in a JSON registry under the roaming application-data folder.
 * RefreshIndex fetches and parses the index into three in-memory tables: items, host packages and
 * built-in button dates. Install then takes one of two paths. For an exe entry it ensures the host
 * package and records the entry. For a DLL entry it downloads the DLL, checks its SHA-256 against
 * the index and the manifest, and writes it into a per-id, per-version folder. Run launches the
 * host program for exe entries; DLL entries are loaded by reflection, cached by version and
 * executed against an Excel host object. Shared static state is guarded by one lock, and the
 * registry is loaded lazily by whichever method first needs it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using TableGIS.Contracts;

namespace NorleRix.Features {
    /// <summary>
    /// 动态功能插件加载器（Excel 版）。把 .dll 下载到 %appdata%\TableGIS\features\&lt;id&gt;\&lt;ver&gt;\，
    /// 反射加载清单指定的 ITableGISFeature 类型；宿主对象传给功能的 Execute(IFeatureHost)。
    /// exe 段的功能则下载宿主包并以外部进程启动。
    /// </summary>
    internal static class DynFeatureLoader {
        /// <summary>
        /// One lock guards the index tables, the registry tables and the cancel set. LoadReg and
        /// SaveReg take no lock of their own and are called from inside blocks that already hold
        /// it.
        /// </summary>
        private static readonly object _lock = new object();
        static readonly string LogPath = Path.Combine(Path.GetTempPath(), "tablegis_dynfeat_excel.log");
        private static void Log(string msg) {
            try {
                var fi = new FileInfo(LogPath);
                // The size check runs before each append, so once the log passes 2 MB it is
                // deleted and restarts empty with this message. Every error is swallowed so that
                // logging never throws into the caller.
                if (fi.Exists && fi.Length > 2L * 1024 * 1024) File.Delete(LogPath);   // 超 2MB 直接删掉重写一份
                File.AppendAllText(LogPath, DateTime.Now.ToString("MM-dd HH:mm:ss.fff ") + msg + Environment.NewLine);
            } catch { }
        }
        /// <summary>
        /// Every download goes through this one client and is awaited synchronously with
        /// GetAwaiter().GetResult(), so callers block for up to the 20-second timeout.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// The index, manifests, DLLs, icons and host packages are all fetched by appending
        /// relative paths to this base.
        /// </summary>
        private static readonly string Base = ServiceUrl.Resolve("https://market.example/lanhanup/market/features/");
        /// <summary>
        /// Layout under this folder: &lt;id&gt;\&lt;ver&gt;\ for features, _hosts for host
        /// packages, dep for extra dependencies, plus the registry file.
        /// </summary>
        private static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS", "features"); } }

        /// <summary>
        /// Stays null until the first successful refresh; null is the offline signal that makes
        /// RemoteItems return null and PruneOrphans do nothing.
        /// </summary>
        private static Dictionary<string, object> _index = null;   // 小功能（非 host 段）—— 市场列表只看这张
        /// <summary>
        /// Holds only host entries that passed the checks in ParseIndex.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> _hostsIndex = null;  // 宿主包段：host id -> {ver,file,size,sha256}
        /// <summary>
        /// Null means the registry has not been read yet; LoadReg fills it together with
        /// _installed.
        /// </summary>
        private static Dictionary<string, HostInfo> _hosts = null;     // 本机已装的宿主包
        public class HostInfo { public string Ver, Path; }
        /// <summary>
        /// Replaced wholesale on each successful refresh, so a missing or malformed builtin section
        /// clears the dates from the previous refresh.
        /// </summary>
        private static Dictionary<string, string> _builtin = new Dictionary<string, string>();     // 内置按钮名 -> 状态行日期
        /// <summary>
        /// Invoked on the thread that ran RefreshIndex, after the new tables are in place; any
        /// exception it throws is ignored.
        /// </summary>
        public static Action IndexRefreshed;   // 清单刷新完成后回调

        /// <summary>
        /// 内置按钮"更新"泡泡的点亮日期（yyyy-MM-dd），无则 null。
        /// 与 PPT 版同一个 TB_FEATURE_INDEX.builtin；GIS 按钮名已由调用方做 gis_ 映射。
        /// </summary>
        public static string BuiltinUpdated(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            // Returns null both for an unknown button and before any index has been fetched.
            lock (_lock) { string d; return (_builtin != null && _builtin.TryGetValue(id, out d)) ? d : null; }
        }
        /// <summary>
        /// Null until LoadReg runs; after that it is never null, because LoadReg falls back to an
        /// empty dictionary on a missing or corrupt file.
        /// </summary>
        private static Dictionary<string, Item> _installed = null;  // id -> meta
        private static HashSet<string> _loadedAsm;

        /// <summary>
        /// 宿主进程的 exe 绝对路径。
        /// 只查本地：清单里没有该宿主、本机没装或版本不符返回 null；不触发下载。
        /// </summary>
        public static string ResolveHostExe(string host) {
            if (string.IsNullOrEmpty(host)) return null;
            try {
                // The index is checked first, so a host that is installed but absent from the
                // current index still yields null.
                Dictionary<string, object> info = null; lock (_lock) { if (_hostsIndex != null) _hostsIndex.TryGetValue(host, out info); }
                if (info == null) return null;
                var ver = Str(info, "ver");
                HostInfo hi;
                lock (_lock) { if (_hosts == null) LoadReg(); _hosts.TryGetValue(host, out hi); }
                // Three conditions must all hold: the registered version string equals the index
                // version, a path is recorded, and the file exists. For example, index ver "7"
                // against a registered "6" returns null even though the old exe is still on disk.
                if (hi != null && hi.Ver == ver && !string.IsNullOrEmpty(hi.Path) && File.Exists(hi.Path)) return hi.Path;
                return null;
            } catch { return null; }
        }

        /// <summary>宿主包预取（单条）：后台确保该宿主包就绪，失败只记日志。</summary>
        public static void PrefetchHost(string host) {
            if (string.IsNullOrEmpty(host)) return;
            try {
                // EnsureHost runs on a thread-pool thread, so the caller never waits for the
                // download. Error strings and exceptions end up only in the log.
                System.Threading.Tasks.Task.Run(() => {
                    try {
                        var err = EnsureHost(host);
                        if (err != null) Log("宿主预取跳过 " + host + ": " + err);
                    } catch (Exception ex) { Log("宿主预取异常 " + ex.Message); }
                });
            } catch { }
        }

        // 可选的 tab id 列表提供器；未提供或取不到列表时默认放行
        private static Func<List<string>> _tabIds;
        public static void SetTabIdsProvider(Func<List<string>> fn) { _tabIds = fn; }
        private static bool InTab(string id) {
            // With no provider set, every id counts as in the tab.
            var fn = _tabIds; if (fn == null) return true;
            // A null list or a throwing provider also lets the id through, so a provider failure
            // never blocks updates.
            try { var ids = fn(); return ids == null || ids.Contains(id); } catch { return true; }
        }

        /// <summary>
        /// One JSON file holds both the installed features and the installed host packages, written
        /// as the items and hosts keys of RegFile.
        /// </summary>
        private static string RegPath { get { return Path.Combine(Root, "installed_excel.json"); } }

        private static int LocalBuild() {
            try {
                // Read afresh on every call, from version.json beside the add-in's base directory.
                var vj = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json"));
                // Finds the integer after the excel_build key anywhere in the text; for example
                // "excel_build": 42 gives 42.
                var mx = Regex.Match(vj, "\"excel_build\"\\s*:\\s*(\\d+)");
                int b; if (mx.Success && int.TryParse(mx.Groups[1].Value, out b)) return b;
            } catch { }
            // A missing file, a failed match or an unparsable number all fall back to build 1.
            return 1;
        }

        /// <summary>刷新市场清单：拉取 index.js，覆盖内存中的功能清单、宿主包段和内置按钮日期。</summary>
        public static bool RefreshIndex() {
            try {
                var text = HttpGetText(Base + "index.js");
                if (string.IsNullOrEmpty(text)) { Log("index 下载空"); return false; }
                Dictionary<string, Dictionary<string, object>> hosts;
                // Parse exceptions propagate to the catch below, so a broken index never replaces
                // the tables already in memory.
                var idx = ParseIndex(text, out hosts);
                if (idx == null) { Log("index 解析失败 len=" + text.Length); return false; }
                // All three tables are swapped inside one lock, so a reader never sees items from
                // one refresh paired with hosts from another. ParseBuiltin re-parses the same
                // text.
                lock (_lock) { _index = idx; _hostsIndex = hosts; _builtin = ParseBuiltin(text); }
                Log("index ok items=" + idx.Count + " excel段=" + RemoteItemsCount(idx) + " hosts=" + (hosts == null ? 0 : hosts.Count));
                // The delegate is copied to a local first, so a concurrent unsubscribe cannot null
                // it between the check and the call.
                var cb = IndexRefreshed;
                if (cb != null) { try { cb(); } catch { } }
                return true;
            } catch (Exception ex) { Log("index 异常 " + ex.Message); return false; }
        }

        private static int RemoteItemsCount(Dictionary<string, object> idx) {
            int n = 0;
            // Counts the entries usable on this side, meaning those with an excel or exe section;
            // the count is used only in the log line.
            foreach (var kv in idx) { var d = kv.Value as Dictionary<string, object>; if (d != null && (d.ContainsKey("excel") || d.ContainsKey("exe"))) n++; }
            return n;
        }

        /// <summary>解析清单里的 builtin 段：按钮名 -> yyyy-MM-dd。</summary>
        private static Dictionary<string, string> ParseBuiltin(string text) {
            var res = new Dictionary<string, string>();
            try {
                // Captures the object literal assigned to window.TB_FEATURE_INDEX. The lazy group
                // stops at the first semicolon that is followed only by whitespace up to the end
                // of the text.
                var m = Regex.Match(text ?? "", @"window\.TB_FEATURE_INDEX\s*=\s*([\s\S]+?);\s*$");
                if (!m.Success) return res;
                // 33554432 is 32 × 1024 × 1024, so index payloads of up to 32 MiB are accepted.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 33554432 };
                var root = ser.Deserialize<Dictionary<string, object>>(m.Groups[1].Value);
                if (root == null || !root.ContainsKey("builtin")) return res;
                var bd = root["builtin"] as Dictionary<string, object>; if (bd == null) return res;
                foreach (var kv in bd) {
                    // Only keys made of btn followed by letters, digits or underscores are kept.
                    if (kv.Key == null || !Regex.IsMatch(kv.Key, @"^btn[A-Za-z0-9_]+$")) continue;
                    var date = kv.Value == null ? "" : kv.Value.ToString();
                    // Values must have the four-digit, two-digit, two-digit dash shape. Anything
                    // else is dropped rather than stored.
                    if (Regex.IsMatch(date, @"^\d{4}-\d{2}-\d{2}$")) res[kv.Key] = date;
                }
            } catch { }
            // Any failure returns whatever had been collected so far, and that is often an empty
            // table.
            return res;
        }

        private static Dictionary<string, object> ParseIndex(string text, out Dictionary<string, Dictionary<string, object>> hosts) {
            // Always assigned, even when the method returns null, so the out parameter is never
            // left unset.
            hosts = new Dictionary<string, Dictionary<string, object>>();
            var m = Regex.Match(text ?? "", @"window\.TB_FEATURE_INDEX\s*=\s*([\s\S]+?);\s*$");
            // No window.TB_FEATURE_INDEX assignment means null, and RefreshIndex reports that as a
            // parse failure.
            if (!m.Success) return null;
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 33554432 };
            var root = ser.Deserialize<Dictionary<string, object>>(m.Groups[1].Value);
            // An index without an items collection is also rejected as a whole, not treated as an
            // empty market.
            var arr = (root != null && root.ContainsKey("items")) ? root["items"] as System.Collections.IEnumerable : null; if (arr == null) return null;
            // hosts 段：ver/file/sha256 都合格的才收录，不进市场列表
            if (root.ContainsKey("hosts")) {
                var hd = root["hosts"] as Dictionary<string, object>;
                if (hd != null) foreach (var kv in hd) {
                    var h = kv.Value as Dictionary<string, object>; if (h == null) continue;
                    var v = Str(h, "ver"); var f = Str(h, "file"); var sha = Str(h, "sha256");
                    // A host entry is kept only if ver is all digits, file passes IsValidFileName
                    // and sha256 is exactly 64 characters. Those values later form the download
                    // URL and the local path.
                    if (string.IsNullOrEmpty(v) || !Regex.IsMatch(v, @"^\d+$") || string.IsNullOrEmpty(f) || !IsValidFileName(f) || string.IsNullOrEmpty(sha) || sha.Length != 64) continue;
                    hosts[kv.Key] = h;
                }
            }
            var idx = new Dictionary<string, object>();
            foreach (var it in arr) {
                var d = it as Dictionary<string, object>; if (d == null) continue;
                // An id must start with a lowercase letter followed by up to 31 lowercase letters,
                // digits or underscores, so 1 to 32 characters in all. This lets it serve directly
                // as a folder name and a URL segment.
                var id = Str(d, "id"); if (id == null || !Regex.IsMatch(id, @"^[a-z][a-z0-9_]{0,31}$")) continue;
                var ver = Str(d, "ver"); if (ver == null || !Regex.IsMatch(ver, @"^\d+$")) continue;
                // Duplicate ids overwrite, so the last entry in the array wins.
                idx[id] = d;
            }
            return idx;
        }
        private static Dictionary<string, object> IndexEntry(string id) {
            // Null when no index has been fetched, when the id is unknown, or when the entry is
            // not an object.
            lock (_lock) { return (_index != null && _index.ContainsKey(id)) ? _index[id] as Dictionary<string, object> : null; }
        }

        /// <summary>Excel 端识别远程版：清单里有 excel 或 exe 段就当远程的。</summary>
        public static bool IsRemote(string id) {
            var e = IndexEntry(id);
            // Only section presence is checked; disabled entries still count as remote here.
            return e != null && (e.ContainsKey("excel") || e.ContainsKey("exe"));
        }

        /// <summary>宿主包根目录。其下 &lt;host&gt;\&lt;ver&gt;\&lt;file&gt;。</summary>
        private static string HostRoot { get { return Path.Combine(Root, "_hosts"); } }

        private static void LoadReg() {
            // Both tables are reset before reading, so a missing file leaves empty but non-null
            // tables.
            _installed = new Dictionary<string, Item>();
            _hosts = new Dictionary<string, HostInfo>();
            try {
                if (!File.Exists(RegPath)) return;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var wrap = ser.Deserialize<RegFile>(File.ReadAllText(RegPath));
                // A section missing from the file keeps the empty default rather than becoming
                // null.
                if (wrap != null && wrap.items != null) _installed = wrap.items;
                if (wrap != null && wrap.hosts != null) _hosts = wrap.hosts;
            } catch { _installed = new Dictionary<string, Item>(); _hosts = new Dictionary<string, HostInfo>(); }
        }
        /// <summary>
        /// License is stored as the string "true" or "false"; Run gates on exactly "true".
        /// </summary>
        public class Item { public string Id, Ver, Name, Cat, Desc, Updated, TypeName, License;
            /// <summary>exe 段：宿主 id 与它内部 page。DLL 段留空。</summary>
            public string ExeHost, ExePage; }
        /// <summary>
        /// The lowercase public field names become the JSON keys items and hosts that LoadReg reads
        /// back.
        /// </summary>
        public class RegFile { public Dictionary<string, Item> items = new Dictionary<string, Item>(); public Dictionary<string, HostInfo> hosts = new Dictionary<string, HostInfo>(); }
        private static void SaveReg() {
            try {
                Directory.CreateDirectory(Root);
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The registry is first written to a .tmp file, so a failure mid-write leaves the
                // previous registry file untouched.
                var tmp = RegPath + ".tmp"; File.WriteAllText(tmp, ser.Serialize(new RegFile { items = _installed, hosts = _hosts }));
                // File.Replace swaps the temp file over an existing registry with no backup; on
                // the first save File.Move is used, because Replace needs an existing target.
                if (File.Exists(RegPath)) File.Replace(tmp, RegPath, null); else File.Move(tmp, RegPath);
            } catch { }
        }
        public static bool HasFeature(string id) {
            lock (_lock) { if (_installed == null) LoadReg(); return _installed.ContainsKey(id); }
        }
        public static List<Item> Items() {
            // Returns a sorted copy, so callers can iterate it without holding the lock.
            lock (_lock) { if (_installed == null) LoadReg(); return _installed.Values.OrderBy(x => x.Id).ToList(); }
        }

        private static readonly HashSet<string> _cancelReq = new HashSet<string>();
        /// <summary>
        /// A null id is stored as an empty string, so RequestCancel(null) and ConsumeCancel(null)
        /// match each other.
        /// </summary>
        public static void RequestCancel(string id) { lock (_lock) _cancelReq.Add(id ?? ""); }
        /// <summary>消费撤销标记：若存在则移除并返回 true（调用方据此中止）。</summary>
        public static bool ConsumeCancel(string id) { lock (_lock) return _cancelReq.Remove(id ?? ""); }

        public class RemoteItem {
            public string Id, Ver, Name, Cat, Desc, Updated;
            public bool License;
            /// <summary>本机是否已有（与当前版本无关）</summary>
            public bool Installed;
        }

        /// <summary>整份市场清单（不含被下架的），清单未取到时返回 null</summary>
        public static List<RemoteItem> RemoteItems() {
            // Works on a snapshot reference; a refresh during the loop swaps the field but not the
            // dictionary being read.
            Dictionary<string, object> idx; lock (_lock) { idx = _index; }
            if (idx == null) return null;
            int build = LocalBuild();
            var list = new List<RemoteItem>();
            lock (_lock) { if (_installed == null) LoadReg();
                foreach (var kv in idx) {
                    var d = kv.Value as Dictionary<string, object>; if (d == null || !(d.ContainsKey("excel") || d.ContainsKey("exe"))) continue;
                    if (IsTrue(d, "disabled")) continue;
                    object excelObj = null; d.TryGetValue("excel", out excelObj); var excelSection = excelObj as Dictionary<string, object>;
                    var minClientValue = excelSection != null && excelSection.ContainsKey("minClient") ? excelSection["minClient"] : null;
                    // Hides an entry only when excel.minClient parses and exceeds a positive local
                    // build. For example, build 3 with minClient 5 is hidden, while minClient
                    // "abc" or an absent value is shown.
                    int minClient; if (!(minClientValue != null && int.TryParse(minClientValue.ToString(), out minClient) && build > 0 && build < minClient))
                        list.Add(new RemoteItem { Id = kv.Key, Ver = Str(d, "ver") ?? "1", Name = Str(d, "name") ?? kv.Key,
                            Cat = Str(d, "cat") ?? "", Desc = Str(d, "desc") ?? "", Updated = Str(d, "updated") ?? "",
                            License = IsTrue(d, "license"), Installed = _installed != null && _installed.ContainsKey(kv.Key) });
                }
            }
            return list.OrderBy(x => x.Id).ToList();
        }

        /// <summary>确保宿主包就绪（已装且版本一致→不动；否则下载，sha256 校验，旧版本 GC 保留最近 2 个）。</summary>
        private static string EnsureHost(string host) {
            Dictionary<string, object> info = null;
            lock (_lock) { if (_hostsIndex != null) _hostsIndex.TryGetValue(host ?? "", out info); }
            // Returns a message instead of throwing; null from this method always means the host
            // is ready.
            if (info == null) return "宿主包清单缺失（网络不通？）";
            var ver = Str(info, "ver"); var file = Str(info, "file"); var sha = (Str(info, "sha256") ?? "").ToLowerInvariant();
            // The expected hash is lowercased above, matching the lowercase hex from Sha256Hex.
            if (string.IsNullOrEmpty(ver) || string.IsNullOrEmpty(file) || sha.Length != 64) return "宿主包清单异常";
            HostInfo hi;
            lock (_lock) { if (_hosts == null) LoadReg(); _hosts.TryGetValue(host, out hi); }
            // Same readiness test as ResolveHostExe; when it passes, nothing is downloaded.
            if (hi != null && hi.Ver == ver && !string.IsNullOrEmpty(hi.Path) && File.Exists(hi.Path)) return null;
            // Passes the calling thread's own HostProgress, so progress reaches whichever
            // installer set that hook on this thread.
            var bytes = HttpGetBytes(Base + "_hosts/" + host + "/" + ver + "/" + file, HostProgress);
            if (bytes == null || bytes.Length == 0) return "宿主程序下载失败，请检查网络后重试";
            // Nothing is written to disk unless the downloaded bytes match the index hash.
            if (Sha256Hex(bytes) != sha) return "宿主程序校验失败（sha256），已放弃";
            var dir = Path.Combine(HostRoot, host, ver);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, file);
            File.WriteAllBytes(path, bytes);
            // The registry is updated only after the file is fully written, and before GcHosts
            // runs so that GcHosts sees the new version as current.
            lock (_lock) { if (_hosts == null) _hosts = new Dictionary<string, HostInfo>(); _hosts[host] = new HostInfo { Ver = ver, Path = path }; SaveReg(); }
            Log("宿主就绪 " + host + " v" + ver + " " + path);
            GcHosts(host);
            return null;
        }

        /// <summary>删掉旧宿主版本（当前版本不动；保留最近 2 个）。</summary>
        private static void GcHosts(string host) {
            try {
                var dir = Path.Combine(HostRoot, host);
                if (!Directory.Exists(dir)) return;
                HostInfo cur;
                lock (_lock) { if (_hosts == null) _hosts = new Dictionary<string, HostInfo>(); _hosts.TryGetValue(host, out cur); }
                // Numeric folder names are sorted as integers, so 10 sorts after 9, and
                // non-numeric folders are ignored.
                var versions = Directory.GetDirectories(dir).Select(Path.GetFileName).Where(n => Regex.IsMatch(n ?? "", @"^\d+$")).Select(int.Parse).OrderBy(n => n).ToList();
                if (versions.Count <= 2) return;
                // Deletes every version except the two highest, but skips the one the registry
                // points at. For example, folders 3, 5, 8 and 9 with current 5 delete only 3.
                for (int i = 0; i < versions.Count - 2; i++) {
                    int cv; if (cur != null && int.TryParse(cur.Ver, out cv) && cv == versions[i]) continue;
                    try { Directory.Delete(Path.Combine(dir, versions[i].ToString()), true); Log("宿主 GC " + host + " v" + versions[i]); } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Size is the host package size in bytes taken from the index, and 0 when unknown; Reason
        /// is one of noindex, new, host, ver or same.
        /// </summary>
        public class NeedInfo { public bool Need; public string Name; public long Size; public string Reason; }

        public static NeedInfo NeedInstall(string id) {
            var e = IndexEntry(id);
            if (e == null) return new NeedInfo { Need = false, Name = id, Reason = "noindex" };
            var nm = Str(e, "name") ?? id;
            Item it; lock (_lock) { if (_installed == null) LoadReg(); _installed.TryGetValue(id, out it); }
            // For an uninstalled exe feature, the reported size is that of its host package; DLL
            // features report 0.
            if (it == null) { long sz = 0; var exeSection = e.ContainsKey("exe") ? e["exe"] as Dictionary<string, object> : null; var host = exeSection != null ? Str(exeSection, "host") : null;
                if (!string.IsNullOrEmpty(host)) { Dictionary<string, object> hi = null; lock (_lock) { if (_hostsIndex != null) _hostsIndex.TryGetValue(host, out hi); } if (hi != null) { long s; long.TryParse(Str(hi, "size") ?? "0", out s); sz = s; } }
                return new NeedInfo { Need = true, Name = nm, Size = sz, Reason = "new" }; }
            // exe 段：宿主包变了也算要更新（本机缺段/ver 不符才下）
            if (!string.IsNullOrEmpty(it.ExeHost)) {
                Dictionary<string, object> hi = null; lock (_lock) { if (_hostsIndex != null) _hostsIndex.TryGetValue(it.ExeHost, out hi); }
                if (hi != null) { string hv = Str(hi, "ver");
                    HostInfo hh; lock (_lock) { if (_hosts == null) LoadReg(); _hosts.TryGetValue(it.ExeHost, out hh); }
                    // An installed exe feature also needs reinstalling when its host package is
                    // missing, moved, or at a different version than the index.
                    if (hh == null || hh.Ver != hv || string.IsNullOrEmpty(hh.Path) || !File.Exists(hh.Path)) { long s; long.TryParse(Str(hi, "size") ?? "0", out s); return new NeedInfo { Need = true, Name = nm, Size = s, Reason = "host" }; } }
            }
            // Any difference between the version strings counts, not only a higher number:
            // installed "12" against index "11" still gives Need = true.
            if (it.Ver != Str(e, "ver")) return new NeedInfo { Need = true, Name = nm, Reason = "ver" };
            return new NeedInfo { Need = false, Name = nm, Reason = "same" };
        }

        /// <summary>已装的逐个看清单有没有更新的版本，有就静默重装（离线/清单里没有就跳过）；任何单个失败都不影响其余。</summary>
        public static void AutoUpdateTab() {
            try {
                List<Item> mine;
                // The id list is copied under the lock, then processed without it, because
                // IndexEntry, NeedInstall and Install each take the lock themselves.
                lock (_lock) { if (_installed == null) LoadReg(); mine = _installed.Values.ToList(); }
                var todo = new List<string>();
                foreach (var it in mine) {
                    if (it == null || string.IsNullOrEmpty(it.Id) || !InTab(it.Id)) continue;
                    var e = IndexEntry(it.Id); if (e == null || IsTrue(e, "disabled")) continue;
                    var excelSection = e.ContainsKey("excel") ? e["excel"] as Dictionary<string, object> : null;
                    // Features whose minClient is above this add-in's build are left at their
                    // installed version.
                    if (excelSection != null && excelSection.ContainsKey("minClient")) { int minClient; if (int.TryParse((excelSection["minClient"] ?? "").ToString(), out minClient) && minClient > 0 && LocalBuild() < minClient) continue; }
                    if (NeedInstall(it.Id).Need) todo.Add(it.Id);
                }
                if (todo.Count == 0) { Log("自动更新：无需更新"); return; }
                Log("自动更新队列 " + string.Join(",", todo.ToArray()));
                // Installs run one after another on this thread, and a failure is only logged
                // before moving on to the next id.
                foreach (var one in todo) { var r = Install(one); bool ok = r != null && r.ContainsKey("ok") && (bool)r["ok"]; Log("自动更新 " + one + (ok ? " 完成" : " 失败: " + (r != null && r.ContainsKey("msg") ? r["msg"] : ""))); }
            } catch (Exception e) { Log("自动更新异常 " + e.Message); }
        }
        /// <summary>
        /// Returns a dictionary with "ok" and, on failure, "msg"; exceptions are turned into a
        /// failure message, never rethrown.
        /// </summary>
        public static Dictionary<string, object> Install(string id) {
            try {
                var e = IndexEntry(id); if (e == null) return Fail("功能清单不可用（网络不通？）");
                if (IsTrue(e, "disabled")) return Fail("该功能已下架");
                // exe 段：确保宿主包 → 建 <id>\<ver>\ 并下图标 → 落 reg → GC 旧版
                var exeSection = e.ContainsKey("exe") ? e["exe"] as Dictionary<string, object> : null;
                if (exeSection != null) {
                    var host = Str(exeSection, "host"); var page = Str(exeSection, "page") ?? "";
                    if (string.IsNullOrEmpty(host)) return Fail("功能清单异常（缺宿主）");
                    // The host package is ensured before anything is recorded, so a failed host
                    // download leaves the registry unchanged.
                    var hostError = EnsureHost(host); if (hostError != null) return Fail(hostError);
                    var exeVer = Str(e, "ver"); var exeDir = Path.Combine(Root, id, exeVer); Directory.CreateDirectory(exeDir);
                    var exeIcon = HttpGetBytes(Base + id + "/" + exeVer + "/icon.png");
                    // A missing icon does not fail the install.
                    if (exeIcon != null && exeIcon.Length > 0) File.WriteAllBytes(Path.Combine(exeDir, "icon.png"), exeIcon);
                    lock (_lock) { if (_installed == null) LoadReg();
                        Item it; _installed.TryGetValue(id, out it); if (it == null) { it = new Item(); _installed[id] = it; }
                        it.Id = id; it.Ver = exeVer; it.Name = Str(e, "name"); it.Cat = Str(e, "cat"); it.Desc = Str(e, "desc");
                        // TypeName is cleared and ExeHost is set, which routes Run to the launch
                        // path for this id.
                        it.Updated = Str(e, "updated"); it.License = IsTrue(e, "license") ? "true" : "false"; it.TypeName = ""; it.ExeHost = host; it.ExePage = page;
                        SaveReg(); }
                    GcVersions(id);
                    Log("安装成功(exe) " + id + " v" + exeVer + " host=" + host + " page=" + page);
                    return Ok();
                }
                var excelSection = e.ContainsKey("excel") ? e["excel"] as Dictionary<string, object> : null;
                if (excelSection == null) return Fail("该功能不支持 Excel 版");
                var build = LocalBuild(); var minClientValue = excelSection.ContainsKey("minClient") ? excelSection["minClient"] : null; int minClient = 0;
                // A positive local build below minClient rejects the install. For example, build 3
                // with minClient 5 gives a message asking for v5.
                if (minClientValue != null && int.TryParse(minClientValue.ToString(), out minClient) && build > 0 && build < minClient) return Fail("需要 v" + minClient + " 以上版本的插件");
                var kind = Str(excelSection, "kind"); var dll = Str(excelSection, "dll"); var dsha = Str(excelSection, "dllSha256");
                var typeName = Str(excelSection, "type");
                // Only kind "dll" with a plain file name and a type name is accepted.
                if (kind != "dll" || !IsValidFileName(dll) || string.IsNullOrEmpty(typeName)) return Fail("该功能不支持 Excel 版");
                var ver = Str(e, "ver");
                // The manifest is fetched from the unversioned id folder, which is why its ver is
                // compared against the index before anything else is used.
                var mtext = HttpGetText(Base + id + "/manifest.json");
                if (string.IsNullOrEmpty(mtext)) return Fail("下载失败，请检查网络后重试");
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16777216 };
                var man = ser.Deserialize<Dictionary<string, object>>(mtext);
                var exm = man != null && man.ContainsKey("excel") ? man["excel"] as Dictionary<string, object> : null;
                if ((man != null ? Str(man, "ver") : null) != ver) return Fail("清单版本不一致，已放弃安装");
                // The manifest's hash must equal the index hash as an exact string, so the index
                // and the manifest agree on which DLL is expected.
                if ((exm != null ? Str(exm, "dllSha256") : "") != dsha) return Fail("清单校验不一致，已放弃安装");
                var bytes = HttpGetBytes(Base + id + "/" + ver + "/" + dll);
                if (bytes == null || bytes.Length == 0) return Fail("下载失败，请检查网络后重试");
                var got = Sha256Hex(bytes);
                // An empty index hash fails here; otherwise the downloaded bytes must hash to the
                // index value, compared lowercase.
                if (string.IsNullOrEmpty(dsha) || got != dsha.ToLower()) return Fail("校验失败（sha256），已放弃安装");
                var icon = HttpGetBytes(Base + id + "/" + ver + "/icon.png");
                var dir = Path.Combine(Root, id, ver); Directory.CreateDirectory(dir);
                // Files are written only after every check has passed, so a rejected download
                // leaves no new version folder.
                File.WriteAllBytes(Path.Combine(dir, dll), bytes);
                if (icon != null && icon.Length > 0) File.WriteAllBytes(Path.Combine(dir, "icon.png"), icon);
                // The manifest is saved as downloaded, next to the DLL of the same version.
                File.WriteAllText(Path.Combine(dir, "manifest.json"), mtext);
                lock (_lock) { if (_installed == null) LoadReg(); Item it; _installed.TryGetValue(id, out it); if (it == null) { it = new Item(); _installed[id] = it; }
                    it.Id = id; it.Ver = ver; it.Name = Str(e, "name"); it.Cat = Str(e, "cat"); it.Desc = Str(e, "desc");
                    // ExeHost and ExePage are cleared, so an id that used to be an exe entry now
                    // runs as a DLL.
                    it.Updated = Str(e, "updated"); it.TypeName = typeName; it.License = IsTrue(e, "license") ? "true" : "false"; it.ExeHost = null; it.ExePage = null; SaveReg(); }
                GcVersions(id);
                return Ok();
            } catch (Exception e) { return Fail("安装失败：" + e.Message); }
        }

        private class CachedFeature { public string Ver; public ITableGISFeature Feature; }
        /// <summary>
        /// Holds one feature instance per id; it is reused until the registered version changes or
        /// a run throws.
        /// </summary>
        private static readonly Dictionary<string, CachedFeature> _cache = new Dictionary<string, CachedFeature>();

        public static Dictionary<string, object> Run(string id) {
            try {
                Item it; lock (_lock) { if (_installed == null) LoadReg(); if (!_installed.TryGetValue(id, out it) || it == null) return Fail("功能未安装"); }
                // The license is checked only when the stored flag is exactly "true".
                if (it.License == "true" && !License.LicenseManager.IsLicensed()) return Fail("该功能需要激活后使用");
                // exe 段：拉起宿主 exe，page 作为启动参数
                if (!string.IsNullOrEmpty(it.ExeHost)) {
                    string exe = null;
                    string fileName = null;
                    lock (_lock) {
                        if (_hosts == null) LoadReg();
                        HostInfo hi;
                        if (_hosts.TryGetValue(it.ExeHost, out hi) && hi != null && !string.IsNullOrEmpty(hi.Path) && File.Exists(hi.Path)) exe = hi.Path;
                        Dictionary<string, object> info; if (_hostsIndex != null && _hostsIndex.TryGetValue(it.ExeHost, out info)) fileName = Str(info, "file");
                    }
                    if (exe == null) {
                        // With no registered exe, the file name comes from the current index
                        // entry, or from a fixed default when the index lacks one.
                        if (string.IsNullOrEmpty(fileName)) fileName = "SytavioFileTools.exe";
                        exe = ExcelIntegration.FileHelper.FindExecutable(it.ExeHost + "\\" + fileName);
                    }
                    if (exe == null) return Fail("未找到程序文件，请在市场里重新添加该功能");
                    try {
                        // Embedded quotes are stripped and the page is wrapped in quotes, so it
                        // reaches the program as one argument; for example, ab"c becomes "abc".
                        if (string.IsNullOrEmpty(it.ExePage)) ExcelIntegration.FileHelper.LaunchExternalExe(exe); else ExcelIntegration.FileHelper.LaunchExternalExe(exe, "\"" + it.ExePage.Replace("\"", "") + "\"");
                        Log("启动 " + id + " exe=" + exe + " page=" + it.ExePage);
                        return Ok();
                    } catch (Exception lex) { return Fail("启动失败：" + lex.Message); }
                }
                CachedFeature cf; _cache.TryGetValue(id, out cf);
                // A version change in the registry forces a fresh load, so a reinstall takes
                // effect without restarting.
                if (cf == null || cf.Ver != it.Ver) {
                    var fobj = LoadFeature(id, it);
                    if (fobj == null) return Fail("功能加载失败");
                    cf = new CachedFeature { Ver = it.Ver, Feature = fobj };
                    _cache[id] = cf;
                }
                // A new host object is created for every run.
                cf.Feature.Execute(new HostImpl());
                return Ok();
            } catch (Exception e) { _cache.Remove(id); return Fail("功能运行出错：" + e.Message); }
        }

        private static ITableGISFeature LoadFeature(string id, Item it) {
            var dir = Path.Combine(Root, id, it.Ver);
            // Takes the first DLL found in the installed version folder.
            var dlls = Directory.GetFiles(dir, "*.dll");
            if (dlls.Length == 0) return null;
            // Loading from a byte array does not keep the DLL file locked, so later version
            // cleanup can delete the folder.
            var bytes = File.ReadAllBytes(dlls[0]);
            System.Reflection.Assembly asm;
            try {
                asm = System.Reflection.Assembly.Load(bytes);
            } catch {
                // 首次加载失败时挂上 AssemblyResolve 再试一次（先摘后挂，避免重复订阅）
                lock (AppDomain.CurrentDomain) {
                    AppDomain.CurrentDomain.AssemblyResolve -= DynAssemblyResolve;
                    // Removing the handler before adding it keeps at most one subscription,
                    // however many retries happen.
                    AppDomain.CurrentDomain.AssemblyResolve += DynAssemblyResolve;
                }
                // If this second load also throws, the exception reaches Run's catch as a run
                // error.
                asm = System.Reflection.Assembly.Load(bytes);
            }
            // A missing type, or one that does not implement the feature interface, yields null,
            // which Run reports as a load failure.
            var t = asm.GetType(it.TypeName, false);
            if (t == null) return null;
            return Activator.CreateInstance(t) as ITableGISFeature;
        }
        private static System.Reflection.Assembly DynAssemblyResolve(object sender, ResolveEventArgs args) {
            // 契约程序集复用已加载的实例；其余依赖从 dep 目录加载
            if (args.Name.StartsWith("TableGIS.Contracts")) {
                foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies()) {
                    if (loaded.GetName().Name == "TableGIS.Contracts") return loaded;
                }
            }
            try {
                var simple = new System.Reflection.AssemblyName(args.Name).Name;
                // Other dependencies are looked up by simple name in the shared dep folder under
                // the features root.
                var path = Path.Combine(Path.Combine(Root, "dep"), simple + ".dll");
                if (File.Exists(path)) return System.Reflection.Assembly.Load(File.ReadAllBytes(path));
            } catch { }
            // Returning null lets the runtime's normal load failure continue.
            return null;
        }

        /// <summary>删掉旧版本目录（保留最近两个；注册表里当前版本不动）。</summary>
        private static void GcVersions(string id) {
            try {
                var dir = Path.Combine(Root, id);
                string keep = null;
                lock (_lock) { Item cur; if (_installed != null && _installed.TryGetValue(id, out cur)) keep = cur.Ver; }
                // Only numeric version folders are considered, sorted as integers.
                var versions = Directory.GetDirectories(dir).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d+$")).Select(d => new { Path = d, Ver = int.Parse(Path.GetFileName(d)) }).OrderBy(x => x.Ver).ToList();
                if (versions.Count <= 2) return;
                // All but the two highest versions are deleted, except the registered one. For
                // example, versions 1, 2, 3 and 4 with 2 registered delete only 1.
                foreach (var x in versions.Take(versions.Count - 2)) { if (x.Ver.ToString() == keep) continue; TryDeleteDir(x.Path); }
            } catch { }
        }

        /// <summary>
        /// 市场清单里没有、但本机却还装着的功能（市场撤下了）——清掉。
        /// 只在清单可用时做，清单刷不出来（离线）就一个不删，否则网络一抖就把功能全删光。
        /// </summary>
        public static void PruneOrphans() {
            try {
                lock (_lock) {
                    // Without an index nothing is removed, so being offline never uninstalls
                    // features.
                    if (_index == null) return;          // 清单拉不到就什么都不删
                    if (_installed == null) LoadReg();
                    // Orphans are ids missing from the whole index. Entries that are disabled or
                    // have no excel or exe section are still present there, so they are kept.
                    var orphans = _installed.Keys.Where(k => !_index.ContainsKey(k)).ToList();
                    foreach (var id in orphans) { TryDeleteDir(Path.Combine(Root, id)); _installed.Remove(id); }
                    // The registry is rewritten only when something was actually removed.
                    if (orphans.Count > 0) SaveReg();
                }
            } catch { }
        }
        private static void TryDeleteDir(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }

        private static byte[] HttpGetBytes(string url, Action<long, long> onProgress = null) {
            try {
                // Without a progress hook the whole body is fetched at once. A non-success status
                // throws inside GetByteArrayAsync and is turned into null by the outer catch.
                if (onProgress == null) return _http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                // 带进度：流式读取，约 200ms 回报一次已下载/总长
                using (var resp = _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
                    if (!resp.IsSuccessStatusCode) return null;
                    // Total is 0 when the server sends no Content-Length, so consumers must not
                    // divide by it blindly.
                    long total = resp.Content.Headers.ContentLength ?? 0;
                    using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var ms = new MemoryStream()) {
                        var buf = new byte[64 * 1024]; long done = 0; int n; int lastTick = Environment.TickCount;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0) {
                            ms.Write(buf, 0, n); done += n;
                            // Progress is reported at most about every 200 ms of TickCount;
                            // exceptions from the hook are ignored so they cannot abort the
                            // download.
                            if (Environment.TickCount - lastTick >= 200) { lastTick = Environment.TickCount; try { onProgress(done, total); } catch { } }
                        }
                        // The final report guarantees the hook sees the completed byte count, even
                        // for downloads shorter than one interval.
                        try { onProgress(done, total); } catch { }      // 收尾再报一次最终值
                        return ms.ToArray();
                    }
                }
            } catch { return null; }
        }

        /// <summary>
        /// ThreadStatic, so the hook that installer code sets on its own thread is the one
        /// EnsureHost reads on that same thread.
        /// </summary>
        [ThreadStatic] public static Action<long, long> HostProgress;   // 宿主包下载进度钩子（done, total），每个安装线程各自一份

        /// <summary>
        /// Null propagates from HttpGetBytes, so callers treat null or empty text as a download
        /// failure.
        /// </summary>
        private static string HttpGetText(string url) { var b = HttpGetBytes(url); return b == null ? null : new UTF8Encoding(false).GetString(b); }
        /// <summary>
        /// Produces 64 lowercase hex characters, the form that every hash comparison in this class
        /// expects.
        /// </summary>
        private static string Sha256Hex(byte[] data) { using (var sha = System.Security.Cryptography.SHA256.Create()) { var h = sha.ComputeHash(data); var sb = new StringBuilder(); foreach (var b in h) sb.Append(b.ToString("x2")); return sb.ToString(); } }
        private static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        private static Dictionary<string, object> Fail(string msg) { return new Dictionary<string, object> { { "ok", false }, { "msg", msg } }; }
        /// <summary>
        /// Returns null for a missing key or a null value; numbers come back through ToString, so
        /// JSON 12 becomes "12".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key) { return d != null && d.ContainsKey(key) && d[key] != null ? d[key].ToString() : null; }
        /// <summary>
        /// A JSON boolean deserializes to a bool whose ToString is "True", so that spelling is
        /// accepted along with "true" and "1".
        /// </summary>
        private static bool IsTrue(Dictionary<string, object> d, string key) { var s = Str(d, key); return s == "true" || s == "True" || s == "1"; }
        /// <summary>
        /// Only letters, digits, dot, underscore and hyphen are allowed, and ".." is rejected, so
        /// the name cannot leave the folder it is combined with.
        /// </summary>
        private static bool IsValidFileName(string name) { return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z0-9._-]+$") && name.IndexOf("..") < 0; }

        public static string IconPath(string id) {
            try {
                Item it;
                lock (_lock) { if (_installed == null) LoadReg(); if (!_installed.TryGetValue(id, out it) || it == null) return null; }
                // Points to the icon of the registered version only; null when none was
                // downloaded.
                var p = Path.Combine(Root, id, it.Ver, "icon.png"); return File.Exists(p) ? p : null;
            } catch { return null; }
        }

        /// <summary>读本机注册表，并在后台刷新清单；成功后清理孤儿并自动更新。</summary>
        public static void Init() {
            // The registry is loaded synchronously so that HasFeature and Items work before the
            // network answers.
            lock (_lock) { if (_installed == null) LoadReg(); }
            try {
                System.Threading.Tasks.Task.Run(() => {
                    // Pruning and auto-update run only after a successful refresh, in that order,
                    // so removed features are not updated first.
                    if (RefreshIndex()) { PruneOrphans(); AutoUpdateTab(); }
                });
            } catch { }
        }

        private class HostImpl : IFeatureHost {
            /// <summary>
            /// Exposes the Excel Application object through Excel-DNA.
            /// </summary>
            public object App { get { return ExcelDnaUtil.Application; } }
            public void Toast(string msg) {
                // Writes the message to the Excel status bar; null clears it to an empty string,
                // and failures are ignored.
                try { dynamic app = ExcelDnaUtil.Application; app.StatusBar = msg ?? ""; } catch { }
            }
            /// <summary>
            /// No named services are offered; every name returns null.
            /// </summary>
            public object GetService(string name) { return null; }
        }
    }
}
