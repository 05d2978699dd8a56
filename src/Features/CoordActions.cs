/*
 * Converts longitude/latitude pairs in the current selection between coordinate systems and copies
 * the results to the clipboard. Each public action passes a converter and a label to
 * ProcessCoordinates. That method reads the first two columns of every selected row and builds
 * tab-separated text with one line per input row, so a paste lines up with the source.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NorleRix.Core;
using NorleRix.ExcelIntegration;

namespace NorleRix.Features
{
    /// <summary>
    /// 坐标转换功能，结果复制到剪贴板
    /// </summary>
    internal static class CoordActions
    {
        public static void GpsToBaidu() => ProcessCoordinates(CoordinateConverter.Wgs84ToBd09, "GPS→百度");
        public static void GpsToGaode() => ProcessCoordinates(CoordinateConverter.Wgs84ToGcj02, "GPS→高德");
        public static void GaodeToGps() => ProcessCoordinates(CoordinateConverter.Gcj02ToWgs84, "高德→GPS");
        public static void BaiduToGps() => ProcessCoordinates(CoordinateConverter.Bd09ToWgs84, "百度→GPS");

        /// <summary>
        /// converter receives (lon, lat) in that order and returns the converted pair; actionName
        /// is used only in the summary message.
        /// </summary>
        private static void ProcessCoordinates(Func<double, double, (double lon, double lat)> converter, string actionName)
        {
            var data = SelectionHelper.ReadSelection();
            if (data == null) { MessageBox.Show("请先选择数据区域！", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            int rows = data.GetLength(0);
            // Only columns 0 and 1 are read; any further selected columns are ignored.
            if (data.GetLength(1) < 2)
            {
                MessageBox.Show("请选择至少 2 列数据（经度, 纬度）！", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 每个输入行对应一行结果，保证与选区对齐
            var results = new List<string>();
            int okCount = 0, skipCount = 0;

            for (int i = 0; i < rows; i++)
            {
                var lonCell = data[i, 0];
                var latCell = data[i, 1];

                if (lonCell == null || latCell == null)
                {
                    results.Add("");
                    skipCount++;
                    continue;
                }

                // Parsing uses the current culture; a row failing either parse yields a "格式错误"
                // line rather than being dropped.
                if (!double.TryParse(lonCell.ToString(), out double lon) ||
                    !double.TryParse(latCell.ToString(), out double lat))
                {
                    results.Add("格式错误");
                    skipCount++;
                    continue;
                }

                try
                {
                    var (rLon, rLat) = converter(lon, lat);
                    // Six decimals with a tab between, so a paste fills two columns; e.g. 116.4
                    // becomes 116.400000.
                    results.Add($"{rLon:F6}\t{rLat:F6}");
                    okCount++;
                }
                catch (Exception)
                {
                    results.Add("转换失败");
                    skipCount++;
                }
            }

            string tsv = string.Join("\n", results);
            // skipCount covers blank, unparsable and failed rows, e.g. 5 rows with 3 converted
            // reports 2 skipped; the skip clause is omitted when zero.
            string msg = $"{actionName}完成！\n共 {rows} 行，成功 {okCount} 行" +
                         (skipCount > 0 ? $"，跳过 {skipCount} 行" : "") +
                         "\n结果已复制到剪贴板，请直接粘贴。";

            ClipboardHelper.CopyAndNotify(tsv, msg);
        }
    }
}
