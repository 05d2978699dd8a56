/*
 * Looks up ground elevation for up to 100 selected longitude/latitude rows and copies the results,
 * one per selected row, to the clipboard. QueryElevation checks for a two-column selection and
 * keeps the in-range coordinates, with validRows recording their row positions. It sends them in
 * comma-joined batches to the Open-Meteo elevation endpoint on a background task and waits for
 * that task to finish. A regex reads the elevation array out of each JSON response, and each value
 * or an error label is written back at its row. The joined column and a success/failure summary go
 * to ClipboardHelper.CopyAndNotify.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NorleRix.ExcelIntegration;

namespace NorleRix.Features
{
    internal static class ElevationAction
    {
        /// <summary>
        /// One client serves every query, and its 30-second timeout bounds each request; a
        /// timed-out batch is labelled with the error text from the catch block below.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private const int MAX_ROWS = 100;
        private const int BATCH_SIZE = 100;

        static ElevationAction()
        {
            // Set in the static constructor so that TLS 1.2 is in force before the first https
            // request goes out.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        public static void QueryElevation()
        {
            var data = SelectionHelper.ReadSelection();
            if (data == null)
            {
                MessageBox.Show("请先选择数据区域！", "TableGIS");
                return;
            }

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            if (cols != 2)
            {
                MessageBox.Show("请准确选中 2 列数据（经度, 纬度）。", "TableGIS");
                return;
            }

            // The cap counts the whole selection, invalid rows included, so 101 rows are refused
            // even if only a few hold coordinates.
            if (rows > MAX_ROWS)
            {
                MessageBox.Show(
                    $"海拔查询最多支持 {MAX_ROWS} 行数据。\n当前选中 {rows} 行，请减少选择范围后重试。",
                    "TableGIS");
                return;
            }

            var validRows = new List<int>();
            // There is one entry per selected row, so the pasted column lines up with the
            // selection. An entry that never receives a value stays null and becomes an empty line
            // when joined.
            var outputLines = new string[rows];
            var lons = new List<double>();
            var lats = new List<double>();

            for (int i = 0; i < rows; i++)
            {
                double lon, lat;
                // A coordinate outside ±180 longitude or ±90 latitude is labelled 无效坐标 and never
                // sent. For example, (200, 30) is rejected even though both cells parse.
                if (TryParseDouble(data[i, 0], out lon) && TryParseDouble(data[i, 1], out lat)
                    && lon >= -180 && lon <= 180 && lat >= -90 && lat <= 90)
                {
                    // validRows maps the k-th sent coordinate back to its sheet row. With rows 0
                    // and 2 valid it holds [0, 2], so the second returned value lands in
                    // outputLines[2].
                    validRows.Add(i);
                    lons.Add(lon);
                    lats.Add(lat);
                }
                else
                {
                    outputLines[i] = "无效坐标";
                }
            }

            if (validRows.Count == 0)
            {
                MessageBox.Show("选中的数据中没有有效的经纬度坐标。\n请确保第一列为经度（-180~180），第二列为纬度（-90~90）。", "TableGIS");
                return;
            }

            // Shown only for more than five coordinates. The box is modal, so the query starts
            // only after it is dismissed.
            if (validRows.Count > 5)
            {
                MessageBox.Show(
                    $"由于接口限制，每秒仅请求一个坐标，正在进行中请稍后...\n共计{validRows.Count}个坐标需要查询，后台进行中...稍后会弹窗提醒。",
                    "TableGIS");
            }

            // Both counters are written by the worker task and read only after task.Wait returns.
            int successCount = 0;
            int failCount = 0;

            // The work runs on a pool thread, but QueryElevation blocks on it below, so the
            // calling thread waits for the whole query.
            var task = Task.Run(() =>
            {
                int batches = 0;
                for (int i = 0; i < validRows.Count; i += BATCH_SIZE, batches++)
                {
                    // batchEnd is exclusive. With 150 valid coordinates the batches would cover
                    // indexes [0,100) and [100,150).
                    int batchEnd = Math.Min(i + BATCH_SIZE, validRows.Count);

                    var latSb = new StringBuilder();
                    var lonSb = new StringBuilder();
                    for (int j = i; j < batchEnd; j++)
                    {
                        if (j > i) { latSb.Append(","); lonSb.Append(","); }
                        // Invariant culture keeps the decimal point as '.', so commas in the query
                        // string only ever separate coordinates.
                        latSb.Append(lats[j].ToString(CultureInfo.InvariantCulture));
                        lonSb.Append(lons[j].ToString(CultureInfo.InvariantCulture));
                    }

                    string url = ServiceUrl.Resolve($"https://api.open-meteo.com/v1/elevation?latitude={latSb}&longitude={lonSb}");

                    try
                    {
                        // .Result blocks and wraps any failure in an AggregateException, which is
                        // why the catch below prefers the inner exception's message.
                        string response = _httpClient.GetStringAsync(url).Result;
                        // Captures the text between the brackets of the "elevation" array. For
                        // example, "elevation":[43.0,120.5] yields "43.0,120.5", which is split
                        // into values in request order.
                        var match = Regex.Match(response, @"""elevation""\s*:\s*\[([^\]]+)\]");
                        if (match.Success)
                        {
                            var vals = match.Groups[1].Value.Split(',');
                            // batches * BATCH_SIZE equals i, the batch's first index into
                            // validRows. The second bound stops extra values from running past
                            // validRows.
                            for (int v = 0; v < vals.Length && batches * BATCH_SIZE + v < validRows.Count; v++)
                            {
                                string val = vals[v].Trim();
                                double dVal;
                                if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out dVal))
                                {
                                    outputLines[validRows[batches * BATCH_SIZE + v]] = val;
                                    successCount++;
                                }
                                else
                                {
                                    outputLines[validRows[batches * BATCH_SIZE + v]] = "无数据";
                                    failCount++;
                                }
                            }
                        }
                        else
                        {
                            // 无该批次数据，全部标记失败
                            for (int v = 0; v < batchEnd - i; v++)
                            {
                                // Every coordinate of the batch is marked, using the same
                                // batch-relative offsets as the success path.
                                outputLines[validRows[batches * BATCH_SIZE + v]] = "API响应异常";
                                failCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string errMsg = "查询失败:" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                        for (int v = 0; v < batchEnd - i; v++)
                        {
                            outputLines[validRows[batches * BATCH_SIZE + v]] = errMsg;
                            failCount++;
                        }
                    }

                    // 批间延长 1000ms 避免过度请求
                    if (batchEnd < validRows.Count)
                    {
                        Thread.Sleep(1000);
                    }
                }
            });

            try
            {
                // A fault escaping the task is swallowed here, so the summary still reports
                // whatever rows were filled before it.
                task.Wait();
            }
            catch (AggregateException)
            {
            }

            // Newline-joined so that pasting into one column fills one cell per selected row.
            string output = string.Join("\n", outputLines);
            // The total is the whole selection, so rows labelled 无效坐标 count as neither success nor
            // failure.
            string msg = $"查询完成！\n共 {rows} 行，成功 {successCount} 行";
            if (failCount > 0) msg += $"，失败 {failCount} 行";
            msg += "\n结果已复制到剪贴板，请在右侧空白列直接粘贴即可。";

            ClipboardHelper.CopyAndNotify(output, msg);
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. "12.5" passes the first
        /// attempt. "12,5" fails it because NumberStyles.Float has no thousands separator, and it
        /// parses as 12.5 only under a culture whose decimal separator is a comma.
        /// </summary>
        private static bool TryParseDouble(object val, out double result)
        {
            result = 0;
            if (val == null) return false;
            string str = val.ToString();
            if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out result)) return true;
            if (double.TryParse(str, NumberStyles.Float, CultureInfo.CurrentCulture, out result)) return true;
            return false;
        }
    }
}
