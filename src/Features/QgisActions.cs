/*
 * Sends spreadsheet points to a QGIS plugin listening on a fixed local HTTP address, and keeps two
 * user settings in a hand-written JSON file under the roaming application data folder. The point
 * command reads the selection, finds longitude, latitude and name columns by header keywords and
 * then by value ranges, and sends one GET request per point. The clear-markers command and the
 * settings dialog use the same health check and HTTP helper. Before sending points,
 * EnsurePluginEnabled edits the QGIS profile's ini file so the plugin is switched on. Errors
 * appear as message boxes, while settings loading and plugin enabling fail silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace NorleRix.Features
{
    internal static class QgisActions
    {
        /// <summary>
        /// Every request goes to this host and port; the settings hold no field for another
        /// address.
        /// </summary>
        private const string QGIS_DEFAULT_HOST = "127.0.0.1:19871";
        private const string SETTINGS_FILE = "qgis_settings.json";
        private const int HTTP_TIMEOUT_MS = 5000;

        /// <summary>
        /// Only these two values persist. A missing or unreadable file gives an empty SvgPath and
        /// AutoClear false.
        /// </summary>
        private class QgisSettings
        {
            public string SvgPath { get; set; } = "";
            public bool AutoClear { get; set; }
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so calling this on every
        /// load and save is harmless and both can assume the folder is there.
        /// </summary>
        private static string GetSettingsPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = System.IO.Path.Combine(appData, "TableGIS");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, SETTINGS_FILE);
        }

        private static string SerializeSettings(QgisSettings s)
        {
            // Writes exactly the text DeserializeSettings searches for, with no spaces; for
            // example, the path C:\m.svg with AutoClear on gives
            // {"SvgPath":"C:\\m.svg","AutoClear":true}.
            return $"{{\"SvgPath\":\"{Escape(s.SvgPath)}\",\"AutoClear\":{(s.AutoClear ? "true" : "false")}}}";
        }

        private static QgisSettings DeserializeSettings(string json)
        {
            var s = new QgisSettings();
            s.SvgPath = ExtractJsonString(json, "SvgPath");
            // This is a substring test, not a parse: only the unspaced form written by
            // SerializeSettings counts as true, so "AutoClear": true with a space reads as false.
            s.AutoClear = json.IndexOf("\"AutoClear\":true", StringComparison.Ordinal) >= 0;
            return s;
        }

        /// <summary>
        /// Any read failure, such as an IO error, falls back to defaults instead of reaching the
        /// caller.
        /// </summary>
        private static QgisSettings LoadSettings()
        {
            string path = GetSettingsPath();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    return DeserializeSettings(System.IO.File.ReadAllText(path));
                }
            }
            catch { }
            return new QgisSettings();
        }

        /// <summary>
        /// Write errors are swallowed and give false, so the caller does not report a save.
        /// </summary>
        private static bool SaveSettings(QgisSettings s)
        {
            string path = GetSettingsPath();
            try
            {
                System.IO.File.WriteAllText(path, SerializeSettings(s));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Escapes the five characters that ExtractJsonString undoes, so a stored path round-trips
        /// unchanged. Null or empty input gives an empty string.
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds the first "key":" occurrence, copies characters up to the next unescaped quote and
        /// undoes backslash escapes; an unknown escape keeps just the following character. Example:
        /// stored text a\\b" yields a\b. A missing key returns an empty string.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string needle = $"\"{key}\":\"";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return "";
            start += needle.Length;
            var sb = new StringBuilder();
            for (int i = start; i < json.Length; i++)
            {
                // A backslash that is the very last character has no partner, so it falls through
                // and is copied as-is.
                if (json[i] == '\\' && i + 1 < json.Length)
                {
                    i++;
                    switch (json[i])
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        default: sb.Append(json[i]); break;
                    }
                }
                else if (json[i] == '"')
                {
                    break;
                }
                else
                {
                    sb.Append(json[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Skips anything before the first digit or sign, gathers the run of digits and signs that
        /// follows and parses it. No run, or an unparsable one such as 1-2, gives 0. Example: "n":
        /// 42, reads 42.
        /// </summary>
        private static int ExtractJsonInt(string json, string key)
        {
            string needle = $"\"{key}\":";
            int start = json.IndexOf(needle, StringComparison.Ordinal);
            if (start < 0) return 0;
            start += needle.Length;
            var sb = new StringBuilder();
            for (int i = start; i < json.Length; i++)
            {
                if (char.IsDigit(json[i]) || json[i] == '-' || json[i] == '+')
                    sb.Append(json[i]);
                else if (sb.Length > 0)
                    break;
            }
            int.TryParse(sb.ToString(), out int result);
            return result;
        }

        // ==================== 自动识别 ====================
        private static readonly string[] LNG_NAMES = { "经度", "longitude", "lng", "lon", "x", "经" };
        private static readonly string[] LAT_NAMES = { "纬度", "latitude", "lat", "y", "纬" };
        private static readonly string[] NAME_NAMES = { "站名", "名称", "name", "站点", "site", "小区" };

        /// <summary>
        /// Scans columns from startCol to endCol, left to right, and returns the first one whose
        /// trimmed lowercase text contains any keyword, or -1. With headers [id, lng, lat],
        /// LNG_NAMES gives 1 and LAT_NAMES gives 2.
        /// </summary>
        private static int FindColumnIndex(object[,] data, int row, int cols, string[] names, int startCol, int endCol)
        {
            for (int c = startCol; c <= endCol && c < cols; c++)
            {
                string cell = (data[row, c]?.ToString() ?? "").ToLowerInvariant().Trim();
                foreach (string kw in names)
                {
                    if (cell.Contains(kw.ToLowerInvariant()))
                        return c;
                }
            }
            return -1;
        }

        /// <summary>
        /// A row counts as a header when any cell is a string that does not parse as a number.
        /// Non-string cells, such as boxed numbers, never make a row a header.
        /// </summary>
        private static bool IsHeaderRow(object[,] data, int row, int cols)
        {
            for (int c = 0; c < cols; c++)
            {
                string cell = data[row, c] as string;
                if (cell != null && !double.TryParse(cell, out _))
                    return true;
            }
            return false;
        }

        // ==================== QGIS HTTP 通信 ====================
        private static string HttpGet(string url, int timeoutMs = HTTP_TIMEOUT_MS)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.Proxy = null;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new System.IO.StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                    throw new TimeoutException("连接超时，请确认 QGIS 已启动且插件已加载");
                if (ex.Response is HttpWebResponse errResp)
                    using (errResp) throw new Exception($"HTTP {(int)errResp.StatusCode}: {errResp.StatusDescription}");
                throw new Exception($"连接失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when /health answers within 3 seconds and the body contains
        /// "status":"ok", with any whitespace around the colon; any exception counts as not
        /// connected.
        /// </summary>
        private static bool CheckConnection(QgisSettings settings)
        {
            try
            {
                string resp = HttpGet($"http://{QGIS_DEFAULT_HOST}/health", 3000);
                return System.Text.RegularExpressions.Regex.IsMatch(resp, "\"status\"\\s*:\\s*\"ok\"");
            }
            catch
            {
                return false;
            }
        }

        // ==================== 菜单命令 ====================
        public static void QgisPointFromSelection()
        {
            // Column detection and point parsing run before any network work, so a bad selection
            // is reported without contacting the plugin. After that, settings are loaded, the
            // plugin is enabled in the ini, the connection is checked, markers are optionally
            // cleared and points are sent one by one.
            try
            {
                object[,] raw = ExcelIntegration.SelectionHelper.ReadSelection();
                if (raw == null)
                {
                    MessageBox.Show("请先选择数据区域！", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                int rows = raw.GetLength(0);
                int cols = raw.GetLength(1);

                // One row and two columns are the minimum; a lone header row passes this check but
                // produces no points later.
                if (rows < 1 || cols < 2)
                {
                    MessageBox.Show("选中区域至少需要 2 列（经度, 纬度）！", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // This one flag decides both whether keyword matching runs and whether row 0 is
                // skipped when points are read.
                bool hasHeader = IsHeaderRow(raw, 0, cols);
                int lngCol = -1, latCol = -1, nameCol = -1;

                if (hasHeader)
                {
                    lngCol = FindColumnIndex(raw, 0, cols, LNG_NAMES, 0, cols - 1);
                    latCol = FindColumnIndex(raw, 0, cols, LAT_NAMES, 0, cols - 1);
                    nameCol = FindColumnIndex(raw, 0, cols, NAME_NAMES, 0, cols - 1);
                }

                // Range detection fills in only the columns the headers missed. It samples from
                // row 0, so a header row counts toward the sample size but never toward a range.
                // Example: five rows including a header give a sample of 5, so a column needs 3
                // in-range values among its 4 data rows.
                if (lngCol < 0 || latCol < 0)
                {
                    var detected = AutoDetectLatLng(raw, rows, cols);
                    if (lngCol < 0) lngCol = detected.lngCol;
                    if (latCol < 0) latCol = detected.latCol;
                }
                // If either column is still unknown, both fall back to the first two columns,
                // overriding any single column already found.
                if (lngCol < 0 || latCol < 0) { lngCol = 0; latCol = 1; }
                // Catches the case where one column was picked for both, e.g. a header like
                // lng/lat that contains a keyword from each list.
                if (lngCol == latCol)
                {
                    MessageBox.Show("无法自动识别经纬度列。", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 读取数据点
                var points = new List<(double lng, double lat, string name)>();
                // Rows with unreadable or out-of-range coordinates are skipped silently; this
                // check uses the full global bounds, which are wider than the detection bands.
                for (int r = hasHeader ? 1 : 0; r < rows; r++)
                {
                    double lng = ToDouble(raw[r, lngCol]);
                    double lat = ToDouble(raw[r, latCol]);
                    if (double.IsNaN(lng) || double.IsNaN(lat) || lng < -180 || lng > 180 || lat < -90 || lat > 90) continue;
                    string name = "";
                    if (nameCol >= 0)
                        name = raw[r, nameCol]?.ToString() ?? "";
                    // An unnamed point gets a 1-based data-row number that also counts skipped
                    // rows: with a header, raw row 3 becomes 点 3.
                    if (string.IsNullOrEmpty(name))
                        name = $"点 {r - (hasHeader ? 1 : 0) + 1}";
                    points.Add((lng, lat, name));
                }

                if (points.Count == 0)
                {
                    MessageBox.Show("未找到有效的经纬度数据。", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 加载设置
                var settings = LoadSettings();

                // 自动启用 QGIS 插件
                EnsurePluginEnabled();

                // 检查连接
                if (!CheckConnection(settings))
                {
                    MessageBox.Show("QGIS 未连接！\n\n请确保 QGIS 已打开，如果仍然报错请找管理员解决。",
                        "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // If this clear fails, it throws into the outer catch, so no points are sent and
                // only the error message appears.
                if (settings.AutoClear) HttpGet($"http://{QGIS_DEFAULT_HOST}/clear_markers", HTTP_TIMEOUT_MS);
                // 逐个发送跳转请求
                int success = 0, failed = 0;
                // Each point is its own request; a failure is counted and the loop continues. The
                // 200 ms pause follows only successful sends.
                foreach (var (lng, lat, name) in points)
                {
                    try
                    {
                        // Invariant formatting keeps a dot as the decimal separator in any
                        // culture. The label and SVG path are percent-encoded so spaces,
                        // ampersands and non-ASCII names survive the query string.
                        string url = FormattableString.Invariant($"http://{QGIS_DEFAULT_HOST}/goto?lng={lng}&lat={lat}&marker=1&label={Uri.EscapeDataString(name)}");
                        if (!string.IsNullOrEmpty(settings.SvgPath))
                            url += $"&svg_path={Uri.EscapeDataString(settings.SvgPath)}";
                        HttpGet(url, 3000);
                        success++;
                        System.Threading.Thread.Sleep(200);
                    }
                    catch
                    {
                        failed++;
                    }
                }

                string msg = $"跳转完成！\n成功: {success} 个";
                if (failed > 0) msg += $"\n失败: {failed} 个";
                MessageBox.Show(msg, "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("执行出错: " + ex.Message, "TableGIS 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void QgisClearMarkers()
        {
            try
            {
                // Anything but Yes returns before any request is made.
                var confirm = MessageBox.Show("确定清除 QGIS 中的所有跳转标记？", "TableGIS", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;

                var settings = LoadSettings();
                // Unlike the point command, this path does not run EnsurePluginEnabled before the
                // health check.
                if (!CheckConnection(settings))
                {
                    MessageBox.Show("QGIS 未连接！请确认 QGIS 已打开。", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                HttpGet($"http://{QGIS_DEFAULT_HOST}/clear_markers", HTTP_TIMEOUT_MS);
                MessageBox.Show("已清除 QGIS 中的所有跳转标记。", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("清除失败: " + ex.Message, "TableGIS 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void QgisShowSettings()
        {
            try
            {
                // The form replaces its Settings with a new object only when closed with OK, and
                // only then is it written; if the write fails, an error is shown and the success
                // message is skipped.
                var settings = LoadSettings();
                using (var form = new QgisSettingsForm(settings))
                {
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        if (!SaveSettings(form.Settings)) { MessageBox.Show("设置保存失败！", "TableGIS 错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                        MessageBox.Show("设置已保存！", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开设置失败: " + ex.Message, "TableGIS 错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 自动检查并启用 QGIS 的 tablegis_jump 插件
        /// </summary>
        private static void EnsurePluginEnabled()
        {
            // Only the default profile under roaming application data is touched, and nothing
            // happens unless the plugin's .py file exists there. Every failure is swallowed, so
            // sending points goes on whether or not the ini was updated.
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string pluginDir = System.IO.Path.Combine(appData, @"QGIS\QGIS3\profiles\default\python\plugins\tablegis_jump");
                string iniPath = System.IO.Path.Combine(appData, @"QGIS\QGIS3\profiles\default\QGIS\QGIS3.ini");

                // 检查插件是否已安装
                if (!System.IO.File.Exists(System.IO.Path.Combine(pluginDir, "tablegis_jump.py")))
                {
                    // 插件未安装，跳过
                    return;
                }

                // 读取 QGIS3.ini
                List<string> lines = new List<string>();
                // pluginEnabled becomes true once an entry exists, whether it already read true or
                // was rewritten. entryRewritten marks that a line was changed in memory and must be
                // written.
                bool foundSection = false;
                bool pluginEnabled = false;
                bool entryRewritten = false;

                if (System.IO.File.Exists(iniPath))
                {
                    // The lines are held in a list so the file can be written back with a single
                    // line changed or added.
                    lines = System.IO.File.ReadAllLines(iniPath, Encoding.UTF8).ToList();
                    
                    // 查找 [PythonPlugins] section
                    for (int i = 0; i < lines.Count; i++)
                    {
                        // The section name is matched case-insensitively after trimming, and only
                        // its first occurrence is examined.
                        if (lines[i].Trim().Equals("[PythonPlugins]", StringComparison.OrdinalIgnoreCase))
                        {
                            foundSection = true;
                            // 查找 tablegis_jump 条目
                            for (int j = i + 1; j < lines.Count; j++)
                            {
                                string line = lines[j].Trim();
                                // 到达下一个 section
                                if (System.Text.RegularExpressions.Regex.IsMatch(line, @"^\["))
                                    break;
                                
                                // Matching is by prefix, so the first line in the section that
                                // starts with the plugin name decides. Its value must be exactly
                                // true after trimming; True or false is replaced with
                                // tablegis_jump=true.
                                if (line.StartsWith("tablegis_jump", StringComparison.OrdinalIgnoreCase))
                                {
                                    var parts = line.Split('=');
                                    if (parts.Length >= 2 && parts[1].Trim() == "true")
                                    {
                                        pluginEnabled = true;
                                    }
                                    else
                                    {
                                        // 找到了但值不为 true
                                        lines[j] = "tablegis_jump=true";
                                        pluginEnabled = true;
                                        entryRewritten = true;
                                    }
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }

                // Exactly one branch runs. A missing file or missing section appends a new section
                // at the end; a section without the entry gets one inserted; a rewritten entry
                // forces a write; an entry already true leaves the file untouched.
                bool needWrite = false;

                if (!System.IO.File.Exists(iniPath))
                {
                    // QGIS3.ini 不存在，创建新的
                    string dir = System.IO.Path.GetDirectoryName(iniPath);
                    if (!string.IsNullOrEmpty(dir))
                        System.IO.Directory.CreateDirectory(dir);
                    lines.Add("");
                    lines.Add("[PythonPlugins]");
                    lines.Add("tablegis_jump=true");
                    needWrite = true;
                }
                else if (!foundSection)
                {
                    // 未找到 [PythonPlugins] section，添加
                    lines.Add("");
                    lines.Add("[PythonPlugins]");
                    lines.Add("tablegis_jump=true");
                    needWrite = true;
                }
                else if (!pluginEnabled)
                {
                    // section 里没有 tablegis_jump，在 section 末尾插入
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (lines[i].Trim().Equals("[PythonPlugins]", StringComparison.OrdinalIgnoreCase))
                        {
                            // 找下一个 section
                            int sectionEnd = i + 1;
                            // sectionEnd ends up at the next section header, or at the list length
                            // when the section runs to the end of the file, including when the
                            // header is the last line. The new entry therefore always lands inside
                            // this section.
                            for (int j = sectionEnd; j < lines.Count; j++)
                            {
                                if (System.Text.RegularExpressions.Regex.IsMatch(lines[j].Trim(), @"^\["))
                                {
                                    sectionEnd = j;
                                    break;
                                }
                                if (j == lines.Count - 1)
                                    sectionEnd = lines.Count;
                            }
                            lines.Insert(sectionEnd, "tablegis_jump=true");
                            needWrite = true;
                            break;
                        }
                    }
                }
                else if (entryRewritten)
                {
                    needWrite = true;
                }

                // The file is written only when a line was added or changed, so an already enabled
                // plugin costs just one read.
                if (needWrite)
                {
                    System.IO.File.WriteAllLines(iniPath, lines, Encoding.UTF8);
                }
            }
            catch
            {
                // 静默失败，不影响主功能
            }
        }

        /// <summary>
        /// Boxed double and int values are used directly. Anything else is parsed from its text
        /// with the current culture, and null or unparsable values become NaN so callers can skip
        /// them.
        /// </summary>
        private static double ToDouble(object val)
        {
            if (val == null) return double.NaN;
            if (val is double d) return d;
            if (val is int i) return i;
            return double.TryParse(val.ToString(), out double result) ? result : double.NaN;
        }

        /// <summary>
        /// Samples up to the first 10 rows of each column and counts values in 73–136 and in 3–54;
        /// since the bands do not overlap, each value counts toward at most one. A column qualifies
        /// when its count is above half the sample and above the other count. Later qualifying
        /// columns overwrite earlier ones, so the rightmost wins. Example: 10 rows with 6 values in
        /// 73–136 give 6 &gt; 5, so it is the longitude column.
        /// </summary>
        private static (int lngCol, int latCol) AutoDetectLatLng(object[,] data, int rows, int cols)
        {
            int lngCol = -1, latCol = -1;
            int sampleRows = Math.Min(rows, 10);
            for (int c = 0; c < cols; c++)
            {
                int lngCount = 0, latCount = 0;
                for (int r = 0; r < sampleRows; r++)
                {
                    double val = ToDouble(data[r, c]);
                    if (double.IsNaN(val)) continue;
                    if (val >= 73 && val <= 136) lngCount++;  // 经度范围中国各省（含港澳台）
                    if (val >= 3 && val <= 54) latCount++;    // 纬度范围中国各省（含南海）
                }
                if (lngCount > sampleRows * 0.5 && lngCount > latCount) lngCol = c;
                if (latCount > sampleRows * 0.5 && latCount > lngCount) latCol = c;
            }
            return (lngCol, latCol);
        }

        /// <summary>
        /// After ShowDialog the caller reads Settings, which is still the object passed in unless
        /// the dialog closed with OK.
        /// </summary>
        private class QgisSettingsForm : Form
        {
            private TextBox _txtSvgPath;
            private CheckBox _chkAutoClear;
            private Button _btnTest;
            private Label _lblStatus;

            public QgisSettings Settings { get; private set; }

            public QgisSettingsForm(QgisSettings settings)
            {
                Settings = settings;
                InitializeComponent();
                // This calls the form's own LoadSettings, which fills the controls; inside this
                // class it hides the outer static file reader of the same name.
                LoadSettings(settings);
            }

            private void InitializeComponent()
            {
                Text = "QGIS 跳转设置";
                Size = new System.Drawing.Size(420, 260);
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;

                var lblSvgPath = new Label { Text = "自定义SVG路径:", Left = 16, Top = 16, Width = 100 };
                _txtSvgPath = new TextBox { Left = 120, Top = 14, Width = 270 };

                _chkAutoClear = new CheckBox { Text = "跳转前自动清除旧标记", Left = 120, Top = 46, Width = 200 };

                _btnTest = new Button { Text = "测试连接", Left = 120, Top = 105, Width = 100 };
                _btnTest.Click += BtnTest_Click;

                _lblStatus = new Label { Left = 230, Top = 108, Width = 160, Height = 24, ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font(Font.FontFamily, 9f) };

                var btnOk = new Button { Text = "保存", Left = 120, Top = 145, Width = 80, DialogResult = DialogResult.OK };
                var btnCancel = new Button { Text = "取消", Left = 210, Top = 145, Width = 80, DialogResult = DialogResult.Cancel };

                Controls.AddRange(new Control[] { lblSvgPath, _txtSvgPath, _chkAutoClear, _btnTest, _lblStatus, btnOk, btnCancel });
            }

            private void LoadSettings(QgisSettings s)
            {
                _txtSvgPath.Text = s.SvgPath;
                _chkAutoClear.Checked = s.AutoClear;
            }

            private void BtnTest_Click(object sender, EventArgs e)
            {
                // Sends the same 3-second health request as CheckConnection, but synchronously on
                // the UI thread. The button is disabled meanwhile and re-enabled in finally, even
                // after an error.
                _lblStatus.Text = "检测中...";
                _lblStatus.ForeColor = System.Drawing.Color.Gray;
                _btnTest.Enabled = false;

                try
                {
                    string resp = HttpGet($"http://{QGIS_DEFAULT_HOST}/health", 3000);
                    if (System.Text.RegularExpressions.Regex.IsMatch(resp, "\"status\"\\s*:\\s*\"ok\""))
                    {
                        _lblStatus.Text = "✅ QGIS 已连接";
                        _lblStatus.ForeColor = System.Drawing.Color.Green;
                    }
                    else
                    {
                        _lblStatus.Text = "❌ 插件响应异常";
                        _lblStatus.ForeColor = System.Drawing.Color.Red;
                    }
                }
                catch (Exception ex)
                {
                    _lblStatus.Text = "❌ 连接失败";
                    _lblStatus.ForeColor = System.Drawing.Color.Red;
                    MessageBox.Show("连接失败: " + ex.Message, "测试连接", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    _btnTest.Enabled = true;
                }
            }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                base.OnFormClosing(e);
                // Builds a new settings object with a trimmed SVG path only on OK, so Cancel
                // leaves the caller's original object as Settings.
                if (DialogResult == DialogResult.OK)
                {
                    Settings = new QgisSettings
                    {
                        SvgPath = _txtSvgPath.Text.Trim(),
                        AutoClear = _chkAutoClear.Checked
                    };
                }
            }
        }
    }

}
