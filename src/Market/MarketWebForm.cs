/*
 * Hosts a WebView2 page as a feature-marketplace dialog and keeps all logic on the C# side.
 * CreateOrNull first checks that a WebView2 runtime exists. The constructor wires the host control
 * and a catalog-refresh callback, and Load starts InitAsync, which maps a local web folder to a
 * virtual host and navigates to the market page. After navigation completes, PushState serializes
 * the catalog, workbench layout, license and version data into the page. The page then posts
 * commands: OnWebMessage parses them, HandleCmd runs them against the configuration and license
 * classes, and the answer goes back through window.__tbRes, keyed by the message's seq. Closing
 * the form disposes the host and detaches the static refresh callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NorleRix.License;
using NorleRix.Features;
using NorleRix.UI;
using Microsoft.Web.WebView2.Core;

namespace NorleRix.Market
{
    /// <summary>功能市场：WinForms + WebView2 承载 HTML 壳。逻辑全走 C#，UI 自由排版。</summary>
    internal class MarketWebForm : Form
    {
        /// <summary>
        /// Supplied by the creator. The form invokes _onClosed once the form has closed, and passes
        /// a feature id to _runFeature after the market closes itself. It calls
        /// _invalidateWorkbench after add, remove, move and most successful group changes.
        /// </summary>
        private readonly Action _onClosed;
        private readonly Action<string> _runFeature;
        private readonly Action _invalidateWorkbench;
        /// <summary>
        /// OnFormClosed sets this to null; the download-progress callback checks for that before
        /// running script.
        /// </summary>
        private WebView2Host _host;
        /// <summary>
        /// Becomes true in NavigationCompleted. PushState returns immediately while it is false, so
        /// refreshes that arrive before the page loads are dropped rather than sent to an empty
        /// document.
        /// </summary>
        private bool _ready;

        // 设计基准尺寸(96DPI=100%)；OnLoad 按窗体所在屏的真实 DPI 换算为客户区像素
        private const int DesignW = 780, DesignH = 720;
        /// <summary>
        /// Base for dynamic-feature icon URLs. PushState appends id/version/icon.png and repeats
        /// the version as a query value, so each new version gets a different URL.
        /// </summary>
        private const string DynFeatureBase = "https://downloads.example/market/features/";

        /// <summary>
        /// Per-window DPI from the platform; RealDpi uses it so the size follows the monitor the
        /// form is actually on.
        /// </summary>
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hWnd);
        /// <summary>窗体实际所在屏的真实 DPI（OnLoad 时句柄已存在，能取到正确屏）。</summary>
        private int RealDpi()
        {
            // Any value outside 96–480, or any exception from the call, falls back to the
            // control's DeviceDpi.
            try { uint d = GetDpiForWindow(Handle); if (d >= 96 && d <= 480) return (int)d; }
            catch { }
            return DeviceDpi;
        }
        protected override void OnLoad(EventArgs e)
        {
            // Load is raised inside base.OnLoad, so the InitAsync handler starts there, before the
            // sizing below.
            base.OnLoad(e);
            try
            {
                // 设计尺寸 × 真实DPI/96 作为客户区像素，且不超过工作区的 94%
                int rdpi = RealDpi();
                // Worked example: at 144 DPI, r = 1.5, so the design size becomes 1170x1080. On a
                // 1920x1040 work area the limits are 1804 and 977, giving a client size of
                // 1170x977.
                float r = rdpi / 96f;
                System.Drawing.Rectangle wa = Screen.FromControl(this).WorkingArea;
                // The 94% cap keeps the fixed-size, non-resizable window from extending past the
                // work area on small or highly scaled screens.
                int cw = Math.Min((int)(DesignW * r), (int)(wa.Width * 0.94));   // 防超屏
                int ch = Math.Min((int)(DesignH * r), (int)(wa.Height * 0.94));
                Log("OnLoad dpi=" + rdpi + "(dev=" + DeviceDpi + ") wa=" + wa.Width + "x" + wa.Height + " -> client " + cw + "x" + ch);
                // Guards against a zero size coming from an empty work area; in that case the
                // constructor's design size stays.
                if (cw > 0 && ch > 0) ClientSize = new System.Drawing.Size(cw, ch);
                // Re-centered because the size changed after the CenterParent start position had
                // already been applied.
                CenterToParent();
            }
            catch (Exception ex) { Log("OnLoad EXC: " + ex); }
        }

        /// <summary>
        /// Factory that returns null instead of throwing, so a missing WebView2 runtime never
        /// produces a half-built form.
        /// </summary>
        internal static MarketWebForm CreateOrNull(Action onClosed, Action<string> runFeature, Action invalidateWorkbench)
        {
            try
            {
                // Both an empty version string and an exception here mean no usable runtime, and
                // both lead to null.
                string rt = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrEmpty(rt)) return null;
                return new MarketWebForm(onClosed, runFeature, invalidateWorkbench);
            }
            catch { return null; }
        }

        private MarketWebForm(Action onClosed, Action<string> runFeature, Action invalidateWorkbench)
        {
            _onClosed = onClosed;
            _runFeature = runFeature;
            _invalidateWorkbench = invalidateWorkbench;

            // The window is fixed-size with no minimize or maximize, so only OnLoad decides its
            // size.
            Text = "TableGIS 功能市场";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            // 关闭 WinForms 自动按系统 DPI 重缩放，尺寸由 OnLoad 按真实 DPI 设置
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Microsoft YaHei UI", 9f);
            ClientSize = new System.Drawing.Size(DesignW, DesignH);
            BackColor = Color.White;

            // The host fills the whole client area; the HTML page draws all of the visible UI.
            _host = new WebView2Host { Dock = DockStyle.Fill };
            Controls.Add(_host);
            // 市场索引后台刷新完成 → 推给已开市场
            DynFeatureLoader.IndexRefreshed = () =>
            {
                try
                {
                    // IndexRefreshed is a single static slot, so only the most recently
                    // constructed form gets refreshes. Since the refresh finishes in the
                    // background, the push is marshalled with BeginInvoke. It is skipped before
                    // the handle exists or after disposal, and _ready is checked again on the UI
                    // thread.
                    if (IsHandleCreated && !IsDisposed)
                        BeginInvoke(new Action(() => { if (_ready) PushState(); }));
                }
                catch { }
            };
            // Async void-style handler: exceptions inside InitAsync are caught there, so none
            // escape the event.
            Load += async (s, e) => await InitAsync();
        }

        private async Task InitAsync()
        {
            try
            {
                Log("InitAsync begin");
                // Browser profile data goes under roaming AppData. The folder is created first so
                // the environment gets an existing user-data path.
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS", "webview2");
                Directory.CreateDirectory(dataDir);
                var env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
                await _host.EnsureCoreWebView2Async(env);
                var core = _host.CoreWebView2;
                string webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
                // Lets the page load over an https URL that is served straight from the web folder
                // next to the assembly, with no local server.
                core.SetVirtualHostNameToFolderMapping("appassets.tablegislocal", webRoot, CoreWebView2HostResourceAccessKind.Allow);
                // Handlers are attached before Navigate so the first message and the first
                // NavigationCompleted are not missed.
                core.WebMessageReceived += OnWebMessage;
                // Runs before page scripts in every new document and collects uncaught page errors
                // into window.__errs for inspection.
                await core.AddScriptToExecuteOnDocumentCreatedAsync("window.__errs=window.__errs||[];window.onerror=function(m,u,l,c){window.__errs.push(String(m)+'@'+l+':'+c);};");
                core.NavigationCompleted += (s, e) =>
                {
                    // NavigationCompleted fires on every navigation, whether or not IsSuccess is
                    // true. Each reload therefore marks the form ready, pushes state again and may
                    // start another diagnostic run.
                    _ready = true;
                    Log("NavigationCompleted ok=" + e.IsSuccess);
                    PushState();
                    RunDiagIfEnabled();
                };
                core.NavigationStarting += (s, e) => { Log("NavigationStarting: " + e.Uri); };
                _host.CoreWebView2.Navigate("https://appassets.tablegislocal/ui/market.html");
            }
            catch (Exception ex)
            {
                // On any setup failure the user is warned and the form closes, which still runs
                // OnFormClosed and the close callback.
                Log("InitAsync FAIL: " + ex);
                MessageBox.Show("功能市场初始化失败：" + ex.Message, "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        }

        // 诊断日志
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "tablegis_market_web.log");
        private static void Log(string msg)
        {
            // Timestamped append to a file in the temp folder; any I/O error is swallowed so
            // logging can never break the UI.
            try { File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine); } catch { }
        }
        /// <summary>
        /// Lets other classes write into the same market log file.
        /// </summary>
        internal static void LogExternal(string msg) { Log(msg); }

        /// <summary>
        /// Builds the full page state and hands it to the page in one call. Callers run it after
        /// every change, so the page always re-renders from a complete snapshot.
        /// </summary>
        private void PushState()
        {
            if (!_ready) return;
            try
            {
                // 32 << 20 is 33,554,432 characters; the serializer's smaller default limit would
                // reject a large catalog.
                var ser = new JavaScriptSerializer { MaxJsonLength = 32 << 20 };
                // 目录附远程新增并区分动态（动态版本更新随目录下发，每次进市场最新）
                var cat = ser.Deserialize<Dictionary<string, object>>(MarketCatalog.RawJson);
                object iobj;
                if (cat != null && cat.TryGetValue("items", out iobj))
                {
                    var arr = iobj as System.Collections.IEnumerable;
                    if (arr != null)
                    {
                        var list = new List<object>();
                        foreach (var it in arr)
                        {
                            var d = it as Dictionary<string, object>;
                            // A missing, null or non-dictionary item yields an empty id, which
                            // passes the system-id filter and is kept as is.
                            string iid = (d != null && d.TryGetValue("id", out object iv)) ? (iv == null ? "" : iv.ToString()) : "";
                            if (MarketConfig.SystemIds.Contains(iid)) continue;   // 目录亦隐去系统功能
                            string bu = DynFeatureLoader.BuiltinUpdated(iid);
                            if (d != null && !string.IsNullOrEmpty(bu)) d["updated"] = bu;    // 内置功能：用插件记录的更新时间覆盖目录
                            list.Add(it);
                        }
                        // Remote items carry their own version, installed flag and boolean
                        // license. The fallback below defaults the version to "1", marks every
                        // cached item installed and converts the license string by comparing it to
                        // "true".
                        var remote = DynFeatureLoader.RemoteItems();
                        if (remote != null) foreach (var r in remote)
                                list.Add(new Dictionary<string, object>
                                {
                                    { "id", r.Id }, { "name", r.Name ?? r.Id }, { "cat", string.IsNullOrEmpty(r.Cat) ? "dyn" : r.Cat }, { "desc", r.Desc ?? "" },
                                    { "icon", DynFeatureBase + r.Id + "/" + r.Ver + "/icon.png?v=" + r.Ver }, { "dyn", true }, { "installed", r.Installed },
                                    { "updated", r.Updated ?? "" }, { "license", r.License }
                                });
                        else
                            // 远程刷新未返回 → 退回会话缓存
                            foreach (var r in DynFeatureLoader.Items())
                                list.Add(new Dictionary<string, object>
                                {
                                    { "id", r.Id }, { "name", r.Name ?? r.Id }, { "cat", string.IsNullOrEmpty(r.Cat) ? "dyn" : r.Cat }, { "desc", r.Desc ?? "" },
                                    { "icon", DynFeatureBase + r.Id + "/" + (r.Ver ?? "1") + "/icon.png?v=" + (r.Ver ?? "1") }, { "dyn", true }, { "installed", true },
                                    { "updated", r.Updated ?? "" }, { "license", r.License == "true" }
                                });
                        // Only when the catalog has an items array is it replaced; a catalog
                        // without one is pushed through unchanged.
                        cat["items"] = list;
                    }
                }
                // Current workbench view: the added ids, their display order and the groups. Group
                // item lists are copied into new lists before serializing.
                MarketConfig.GetView(out List<string> added, out List<string> order, out List<MarketConfig.GroupInfo> groups);
                var gl = new List<object>();
                foreach (var g in groups) gl.Add(new Dictionary<string, object> { { "id", g.Id }, { "name", g.Name }, { "items", new List<string>(g.Items) } });
                // ts holds the current tick count, so every push differs even when nothing else
                // changed.
                var state = new Dictionary<string, object>
                {
                    { "ts", DateTime.Now.Ticks }, { "catalog", cat }, { "added", added }, { "order", new List<object>(order) }, { "groups", gl },
                    { "name", "我的工作台" },
                    { "lic", BuildLic() }, { "updateAvailable", UpdateIconState.HasUpdate },
                    { "version", "1.0.0" }, { "build", LocalBuild() }
                };
                string json = ser.Serialize(state);
                Log("PushState len=" + json.Length);
                // The state setter runs first, then the optional __tbOnState hook, so the hook
                // sees the new state.
                _host.ExecuteScriptAsync("window.__tbSetState(" + json + ");");
                _host.ExecuteScriptAsync("if(window.__tbOnState)window.__tbOnState();");
            }
            catch (Exception ex) { Log("PushState FAIL: " + ex); }
        }

        private void RunDiagIfEnabled()
        {
            // Diagnostics run only when the TB_MARKET_DIAG environment variable is exactly "1".
            if (Environment.GetEnvironmentVariable("TB_MARKET_DIAG") != "1") return;
            // Fires once: the first tick stops and disposes the timer. The 2.5 s delay gives the
            // page time to set up its bridge.
            var tm = new Timer { Interval = 2500 };
            tm.Tick += async (s, e) =>
            {
                tm.Stop(); tm.Dispose();
                try
                {
                    Log("diag: send setName roundtrip");
                    // Bridge replies arrive through callbacks, so each probe writes its outcome
                    // into document.title. The title is read back 2 s later, and
                    // ExecuteScriptAsync returns it JSON-encoded.
                    _host.ExecuteScriptAsync("try{window.TBBridge.setName('diag',function(ok,res){document.title='DIAGRES:'+ok+':'+JSON.stringify(res);});}catch(ex){document.title='DIAGERR:'+(ex&&ex.message||ex);}");
                    await Task.Delay(2000);
                    string t1 = await _host.ExecuteScriptAsync("document.title");
                    Log("diag roundtrip=" + t1);

                    Log("diag: send add btnMergeSheets");
                    _host.ExecuteScriptAsync("try{window.TBBridge.add('btnMergeSheets',function(ok,res){document.title='ADDRES:'+ok+':'+JSON.stringify(res);});}catch(ex){document.title='ADDERR:'+(ex&&ex.message||ex);}");
                    await Task.Delay(2000);
                    string t2 = await _host.ExecuteScriptAsync("document.title");
                    Log("diag add=" + t2);

                    Log("diag: send add btnElevation (builtin)");
                    _host.ExecuteScriptAsync("try{window.TBBridge.add('btnElevation',function(ok,res){document.title='BUILTINRES:'+ok+':'+JSON.stringify(res);});}catch(ex){document.title='BUILTINERR:'+(ex&&ex.message||ex);}");
                    await Task.Delay(2000);
                    string t3 = await _host.ExecuteScriptAsync("document.title");
                    Log("diag builtin=" + t3);

                    string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS", "excel_market.json");
                    // Logs the stored workbench configuration file, if present, so the bridge
                    // results can be compared with what was persisted.
                    Log("diag cfg exists=" + File.Exists(cfg) + (File.Exists(cfg) ? " content=" + File.ReadAllText(cfg) : ""));
                    // Clicks the second .tb tab and returns short snippets of the count, grid and
                    // list elements, or placeholder strings when they are missing.
                    string mine = await _host.ExecuteScriptAsync(
                        "(function(){var tbs=document.querySelectorAll('.tb'); if(tbs[1])tbs[1].click();" +
                        "var g=document.getElementById('grid'),c=document.getElementById('cntMine'),l=document.getElementById('list');" +
                        "return JSON.stringify({cnt:c?c.textContent:'nocnt',grid:g?g.innerHTML.substring(0,100):'nogrid',listHead:l?l.innerHTML.substring(0,40):'nolist'});})()");
                    Log("diag mine=" + mine);
                }
                catch (Exception ex) { Log("diag fail: " + ex.Message); }
            };
            tm.Start();
        }

        // ---- 授权信息（授权标签用）----
        private static object BuildLic()
        {
            // Derives the license summary shown on the license tab. The possible outcomes are: a
            // normal license, a trial, a cached but expired or rejected license, or no license.
            // Any exception yields a minimal ok=false object.
            try
            {
                string exp = ""; bool cached = false;
                var lic = LicenseStorage.LoadLicense();
                // The expiry comes from the stored license when present and non-empty; otherwise
                // it is read from the separate expiry file. Empty is the final fallback.
                if (lic != null && !string.IsNullOrEmpty(lic.Code)) { cached = true; exp = string.IsNullOrEmpty(lic.ExpiresAt) ? (LicenseStorage.LoadExpiresAtFromFile() ?? "") : lic.ExpiresAt; }
                else exp = LicenseStorage.LoadExpiresAtFromFile() ?? "";
                // dev forces the expired display whenever local expiry is enforced or the last
                // online check was rejected.
                bool dev = LicenseManager.IsLocalExpiredEnforced() || LicenseManager.LastOnlineRejected;
                int days = -1; bool expired = false;
                // Days are rounded up: 3.2 days left shows 4, and 0.5 days shows 1. Zero or fewer
                // counts as expired. An empty or unparseable expiry leaves days at -1 and not
                // expired.
                if (!string.IsNullOrEmpty(exp) && DateTime.TryParse(exp, out DateTime dt)) { days = (int)Math.Ceiling((dt - DateTime.UtcNow).TotalDays); if (days <= 0) expired = true; }
                bool normal = cached && !dev && !expired;
                bool tr = TrialManager.IsFreeTrialActive();
                // The trial state applies only when there is no valid license and no dev flag.
                // Example: no cached license and an active trial give ok=true, isTrial=true and
                // the trial's remaining days.
                bool isTrialState = !dev && !normal && tr;
                int shownDays = normal ? days
                    : (isTrialState ? TrialManager.GetRemainingTrialDays() : days);
                // A cached license that is neither normal nor covered by a trial shows as expired.
                // With no cached license and no trial, the page only sees needActivate.
                bool shownExpired = dev
                    || (!normal && !isTrialState && cached);
                bool activated = normal || isTrialState;
                return new Dictionary<string, object>
                {
                    { "ok", activated }, { "needActivate", !normal && !isTrialState }, { "isTrial", isTrialState },
                    { "expired", shownExpired }, { "msg", "" }, { "remainingDays", shownDays },
                    { "label", LicenseManager.GetStatusText() }, { "hw", SafeHw() }, { "expiresAt", exp }
                };
            }
            catch { return new Dictionary<string, object> { { "ok", false }, { "msg", "读取授权状态失败" } }; }
        }

        private static string SafeHw()
        {
            // Any failure while reading hardware or hashing it becomes an empty string.
            try { return HardwareFingerprint.HashForLicense(HardwareFingerprint.GetHardwareInfo()); }
            catch { return ""; }
        }

        /// <summary>Excel 插件本地 build：读同目录 version.json 的 excel_build，读不到返回 1。</summary>
        private static int LocalBuild()
        {
            try
            {
                // Reads the integer after the build key in version.json with a regex instead of
                // full JSON parsing. A missing file, a missing key or a non-numeric value all fall
                // through to 1.
                var m = System.Text.RegularExpressions.Regex.Match(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json")), "\"excel_build\"\\s*:\\s*(\\d+)");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int b)) return b;
            }
            catch { }
            return 1;
        }
        /// <summary>
        /// Entry point for page commands. Each message carries seq, type and an optional args
        /// object. The reply is sent with the same seq so the page can match it to its request.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            int seq = -1; string type = "?";
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = 16 << 20 };
                var msg = ser.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                // A message that is not a JSON object gets no reply, only a log line.
                if (msg == null) { Log("cmd parse fail: " + e.WebMessageAsJson); return; }
                seq = ToInt(msg, "seq");
                type = Str(msg, "type");
                var args = msg.TryGetValue("args", out object a) ? a as Dictionary<string, object> : null;
                // Missing or non-object args become an empty dictionary, so Str and ToInt return
                // "" and 0.
                if (args == null) args = new Dictionary<string, object>();
                string id = Str(args, "id"); // run/add/remove 的目标 id（诊断用）
                Log("cmd seq=" + seq + " type=" + type + (id.Length > 0 ? " id=" + id : ""));

                object res = HandleCmd(type, args, ser, seq);

                // ok is true only when the result dictionary holds a boolean true under "ok"; any
                // other shape counts as failure.
                bool ok = res is Dictionary<string, object> rd && rd.TryGetValue("ok", out object ov) && ov is bool b && b;
                string rmsg = res is Dictionary<string, object> rm && rm.TryGetValue("msg", out object rmo) ? Str(rm, "msg") : "";
                // A null result is serialized as {ok:false}.
                string rjson = ser.Serialize(res ?? new Dictionary<string, object> { { "ok", false } });
                Log("cmd seq=" + seq + " type=" + type + " -> ok=" + ok + (rmsg.Length > 0 ? " msg=" + rmsg : ""));
                // 动态下载进度由 HandleCmd 已 BeginInvoke 到 WinForms 线程直接回推，这里不再二次推送
                _host.ExecuteScriptAsync(string.Format("window.__tbRes({0},{1},{2});", seq, ok ? "true" : "false", rjson));
            }
            catch (Exception ex) { Log("cmd seq=" + seq + " type=" + type + " EXC: " + ex); }
        }

        /// <summary>异步安装进度回推（WinForms 线程 BeginInvoke 后台线程的 DownloadData 进度）。</summary>
        private Action<long, long> MakeHostProgress(string id, int seq, JavaScriptSerializer ser)
        {
            // Throttles progress updates to one per 400 ms. last starts 400 ms in the past, so the
            // first update goes through. It is captured per install, so separate installs throttle
            // independently.
            int last = Environment.TickCount - 400;
            return (got, total) =>
            {
                int now = Environment.TickCount;
                if (now - last < 400) return;
                last = now;
                // Example: 512 of 2048 bytes gives 25. The value is capped at 100, and an unknown
                // total (0 or less) gives -1.
                int pct = total > 0 ? (int)Math.Min(100, got * 100 / total) : -1;
                try
                {
                    // 进度回推排到 WinForms 线程，按到达顺序执行 → 百分比递增、无回退
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Progress can arrive after the form closed and nulled the host; those
                            // updates are dropped.
                            if (_host == null) return;
                            var ev = new Dictionary<string, object> {
                                { "ok", true }, { "pending", true }, { "done", false }, { "id", id },
                                { "pct", pct }, { "got", got }, { "total", total }, { "msg", "正在下载" } };
                            _host.ExecuteScriptAsync("window.__tbRes(" + seq + ",true," + ser.Serialize(ev) + ");");
                        }
                        catch { }
                    }));
                }
                catch { }
            };
        }

        /// <summary>
        /// Dispatches one page command and returns the reply object. Commands that change the
        /// workbench mostly update MarketConfig, call the invalidate callback and push a fresh
        /// state before returning.
        /// </summary>
        private object HandleCmd(string type, Dictionary<string, object> args, JavaScriptSerializer ser, int seq)
        {
            switch (type)
            {
                // Accepted with no action; the window size is handled in OnLoad.
                case "fitDpi":
                    return new Dictionary<string, object> { { "ok", true } };

                case "run":
                    {
                        string id = Str(args, "id");
                        // BeginInvoke defers the close until after this handler returns and the
                        // reply script has been issued.
                        BeginInvoke(new Action(() =>
                        {
                            try { Close(); _runFeature?.Invoke(id); }   // 先关市场，再跑功能按钮，避免占屏/挡对话框
                            catch { }
                        }));
                        return new Dictionary<string, object> { { "ok", true } };
                    }

                case "add":
                    {
                        string id = Str(args, "id");
                        // System ids can never be added or removed; catalog filtering also hides
                        // them.
                        if (MarketConfig.SystemIds.Contains(id))
                            return new Dictionary<string, object> { { "ok", false }, { "msg", "系统功能不支持移除/添加" } };
                        if (MarketCatalog.FormulaOnly.Contains(id))
                            return new Dictionary<string, object> { { "ok", false }, { "msg", "公式功能：在单元格里直接敲 =tablegis." + (id == "udfDis" ? "dis" : "az") + "(...)" } };
                        if (DynFeatureLoader.IsRemote(id))
                        {
                            // A null install info, or one saying no install is needed, is treated
                            // as up to date, so the feature is added without downloading.
                            var ri = DynFeatureLoader.NeedInstall(id);
                            if (ri == null || !ri.Need)
                            {
                                // 已是最新：添加即刻入库 + 推状态（不触发下载/进度条）
                                MarketConfig.Add(id); _invalidateWorkbench?.Invoke(); PushState();
                                return new Dictionary<string, object> { { "ok", true } };
                            }
                            // The download runs off the UI thread. The command answers right away
                            // with pending=true, and the final result comes later under the same
                            // seq with done=true.
                            string idCopy = id; int seqCopy = seq;
                            string name = ri.Name ?? id; long bytes = ri.Size;
                            Log("add 异步安装开始 " + id + " size=" + bytes);
                            // 异步：下载放后台线程（进度 Invoke 回 WinForms 线程推对话框），安装完成回 WinForms 线程再推结果
                            Task.Run(() =>
                            {
                                // HostProgress is a single static slot, set for the duration of
                                // this install and cleared afterward.
                                DynFeatureLoader.HostProgress = MakeHostProgress(idCopy, seqCopy, ser);
                                var r = DynFeatureLoader.Install(idCopy);
                                bool iok = r != null && r.ContainsKey("ok") && r["ok"] is bool ob && ob;
                                string imsg = r != null && r.ContainsKey("msg") ? (r["msg"] ?? "").ToString() : "";
                                // 下载进度条上的「取消」：用户点了 addCancel → 不管下载成没成都不加入工作台
                                if (DynFeatureLoader.ConsumeCancel(idCopy)) { iok = false; imsg = "已取消下载"; }
                                try
                                {
                                    // Configuration changes and scripting are marshalled back to
                                    // the UI thread. The feature is added only when the install
                                    // succeeded and was not cancelled.
                                    BeginInvoke(new Action(() =>
                                    {
                                        try
                                        {
                                            if (iok) { MarketConfig.Add(idCopy); _invalidateWorkbench?.Invoke(); }
                                            PushState();
                                            var resEv = new Dictionary<string, object> {
                                                { "ok", iok }, { "done", true }, { "id", idCopy },
                                                { "msg", iok ? "已添加到工作台，在选项卡上点图标即可运行" : (imsg.Length > 0 ? imsg : "下载失败，请检查网络后重试") } };
                                            _host.ExecuteScriptAsync("window.__tbRes(" + seqCopy + "," + (iok ? "true" : "false") + "," + ser.Serialize(resEv) + ");");
                                            Log("add 异步安装结束 " + idCopy + " ok=" + iok);
                                        }
                                        catch (Exception re) { Log("add 回执失败 " + re.Message); }
                                    }));
                                }
                                catch (Exception ie) { Log("add BeginInvoke 失败 " + ie.Message); }
                                // Cleared after the result has been queued, so later installs
                                // start without a stale progress target.
                                DynFeatureLoader.HostProgress = null;
                            });
                            // Example: a size of 153,600 bytes is shown as 150KB. A size of 0 or
                            // less omits the size.
                            return new Dictionary<string, object>
                            {
                                { "ok", true }, { "pending", true }, { "id", idCopy }, { "msg", "正在下载「" + name + "」" + (bytes > 0 ? "（" + Math.Round(bytes / 1024.0) + "KB）" : "") + "…" }
                            };
                        }
                        // Local features must be implemented or built in; anything else gets a
                        // not-yet-available message.
                        if (!MarketCatalog.Implemented.Contains(id) && !MarketCatalog.Builtin.Contains(id))
                            return new Dictionary<string, object> { { "ok", false }, { "msg", "该功能在 Excel 版即将上线" } };
                        MarketConfig.Add(id);
                        _invalidateWorkbench?.Invoke();
                        PushState();
                        return new Dictionary<string, object> { { "ok", true } };
                    }

                case "addCancel":
                    // Only records the cancel request. The background install reads it through
                    // ConsumeCancel once Install returns.
                    DynFeatureLoader.RequestCancel(Str(args, "id"));
                    return new Dictionary<string, object> { { "ok", true }, { "msg", "已取消下载" } };

                case "remove":
                    MarketConfig.Remove(Str(args, "id"));
                    _invalidateWorkbench?.Invoke();
                    PushState();
                    return new Dictionary<string, object> { { "ok", true } };

                case "moveTo":
                    // The target index comes from args; a missing or non-numeric index becomes 0.
                    MarketConfig.MoveTo(Str(args, "id"), ToInt(args, "index"));
                    _invalidateWorkbench?.Invoke();
                    PushState();
                    return new Dictionary<string, object> { { "ok", true } };

                case "moveEntry":
                    // Moves a layout entry identified by a token rather than a feature id, so
                    // grouped entries can be reordered as well.
                    MarketConfig.MoveEntry(Str(args, "token"), ToInt(args, "index"));
                    _invalidateWorkbench?.Invoke();
                    PushState();
                    return new Dictionary<string, object> { { "ok", true } };

                case "setName":
                    // Accepted without storing anything.
                    return new Dictionary<string, object> { { "ok", true } };

                case "activate":
                    BeginInvoke(new Action(() =>
                    {
                        // Opens the modal activation dialog over the market, then refreshes the
                        // state so license changes appear.
                        try { using (var d = new ActivationDialog()) d.ShowDialog(this); PushState(); }
                        catch { }
                    }));
                    return new Dictionary<string, object> { { "ok", true } };

                case "verify":
                    {
                        bool vok = false;
                        // A failed license check counts as not licensed; the status text is still
                        // returned.
                        try { vok = LicenseManager.IsLicensed(); } catch { }
                        return new Dictionary<string, object> { { "ok", vok }, { "msg", LicenseManager.GetStatusText() } };
                    }

                case "manage":
                case "promptUpdate":
                    // Both commands launch the updater next to the assembly and pass it a fixed
                    // mode word plus the local build number.
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tablegis_updater.exe");
                            if (File.Exists(updater))
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                { FileName = updater, Arguments = string.Format("excel {0}", LocalBuild()), UseShellExecute = true });
                            else MessageBox.Show("未找到 tablegis_updater.exe，请重新安装插件。", "TableGIS 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        catch { }
                    }));
                    return new Dictionary<string, object> { { "ok", true } };

                case "logout":
                    // 退出登录：卸载许可并推状态
                    try { LicenseManager.Uninstall(); } catch { }
                    PushState();
                    return new Dictionary<string, object> { { "ok", true } };

                case "openUrl":
                    string url = Str(args, "url");
                    // Only absolute http and https URLs are opened, through the shell; anything
                    // else is ignored, but the reply is still ok.
                    if (!string.IsNullOrEmpty(url)
                        && Uri.TryCreate(url, UriKind.Absolute, out Uri openUri)
                        && (openUri.Scheme == Uri.UriSchemeHttp || openUri.Scheme == Uri.UriSchemeHttps))
                    {
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = openUri.AbsoluteUri, UseShellExecute = true }); }
                        catch { }
                    }
                    return new Dictionary<string, object> { { "ok", true } };

                case "groupCreate":
                    {
                        var r = MarketConfig.GroupCreate(Str(args, "target"), Str(args, "source"));
                        // The workbench is refreshed only when MarketConfig reports success; its
                        // result dictionary goes back to the page unchanged.
                        bool ok = r.TryGetValue("ok", out object o) && o is bool b && b;
                        if (ok) { _invalidateWorkbench?.Invoke(); PushState(); }
                        return r;
                    }
                case "groupAdd":
                    {
                        var r = MarketConfig.GroupAddItem(Str(args, "group"), Str(args, "id"));
                        bool ok = r.TryGetValue("ok", out object o) && o is bool b && b;
                        if (ok) { _invalidateWorkbench?.Invoke(); PushState(); }
                        return r;
                    }
                case "groupRename":
                    // Renames without invalidating or pushing state; the page receives only
                    // MarketConfig's result.
                    return MarketConfig.GroupRename(Str(args, "group"), Str(args, "name"));
                case "groupUngroup":
                    {
                        var r = MarketConfig.GroupUngroup(Str(args, "group"));
                        bool ok = r.TryGetValue("ok", out object o) && o is bool b && b;
                        if (ok) { _invalidateWorkbench?.Invoke(); PushState(); }
                        return r;
                    }
                case "groupRemoveItem":
                    {
                        var r = MarketConfig.GroupRemoveItem(Str(args, "group"), Str(args, "id"));
                        bool ok = r.TryGetValue("ok", out object o) && o is bool b && b;
                        if (ok) { _invalidateWorkbench?.Invoke(); PushState(); }
                        return r;
                    }
                default:
                    // Unknown commands are answered with ok=false and the command name.
                    return new Dictionary<string, object> { { "ok", false }, { "msg", "未知命令: " + type } };
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // Missing keys and null values both become an empty string.
            return (d != null && d.TryGetValue(key, out object o) && o != null) ? o.ToString() : "";
        }
        private static int ToInt(Dictionary<string, object> d, string key)
        {
            // Missing keys and values that cannot convert to an int both become 0.
            if (d != null && d.TryGetValue(key, out object o)) { try { return Convert.ToInt32(o); } catch { } }
            return 0;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The host is disposed and nulled so queued progress callbacks see no host. The static
            // refresh slot is cleared so a closed form no longer receives catalog refreshes.
            _host?.Dispose();
            _host = null;
            DynFeatureLoader.IndexRefreshed = null;
            _onClosed?.Invoke();
        }

        /// <summary>
        /// Plain subclass of the WinForms WebView2 control that adds no behavior; the form docks
        /// one instance to fill its client area.
        /// </summary>
        private class WebView2Host : Microsoft.Web.WebView2.WinForms.WebView2 { public WebView2Host() : base() { } }
    }
}
