/*
 * Two selection commands that put their results on the clipboard through a shared helper instead
 * of writing cells. One collects the distinct non-blank texts of the visible cells. The other
 * reads the first four columns of each row as two longitude/latitude pairs and outputs a distance
 * and an azimuth for every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NorleRix.Features
{
    internal static class TableCalcActions
    {
        public static void ExtractUniqueValues()
        {
            var rows = ExcelIntegration.SelectionHelper.ReadVisibleCells();
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show("请先选择数据区域！", "TableGIS");
                return;
            }

            if (ExcelIntegration.SelectionHelper.IsSelectionTooLarge())
            {
                MessageBox.Show("选择区域过大！", "TableGIS");
                return;
            }

            // Values are trimmed and compared ordinally and case-sensitively, so "a" and " a "
            // merge while "A" stays separate. Output follows the set's enumeration order, one
            // value per line.
            var uniqueSet = new HashSet<string>();
            foreach (var row in rows)
            {
                foreach (var cell in row)
                {
                    if (cell != null)
                    {
                        string val = cell.ToString().Trim();
                        if (!string.IsNullOrEmpty(val))
                            uniqueSet.Add(val);
                    }
                }
            }

            if (uniqueSet.Count == 0)
            {
                MessageBox.Show("选中的区域没有有效数据！", "TableGIS");
                return;
            }

            string result = string.Join("\n", uniqueSet);
            string info = $"提取完成！共 {uniqueSet.Count} 个唯一值。\n结果已复制到剪贴板，请直接粘贴。";
            ExcelIntegration.ClipboardHelper.CopyAndNotify(result, info);
        }

        public static void CalculateDistanceAzimuth()
        {
            var data = ExcelIntegration.SelectionHelper.ReadSelection();
            if (data == null)
            {
                MessageBox.Show("请先选择数据区域！", "TableGIS");
                return;
            }

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            if (cols < 4)
            {
                MessageBox.Show("请选择 4 列数据（经度1, 纬度1, 经度2, 纬度2）！", "TableGIS");
                return;
            }

            var results = new List<string>();
            int successCount = 0;

            // Every input row yields exactly one output line, error text included, so pasted
            // results line up with the source rows; columns past the fourth are ignored.
            for (int r = 0; r < rows; r++)
            {
                if (!TryParseDouble(data[r, 0], out double lon1) ||
                    !TryParseDouble(data[r, 1], out double lat1) ||
                    !TryParseDouble(data[r, 2], out double lon2) ||
                    !TryParseDouble(data[r, 3], out double lat2))
                {
                    results.Add("格式错误");
                    continue;
                }

                try
                {
                    double dist = Core.GeoCalculator.CalculateDistance(lon1, lat1, lon2, lat2);
                    double azim = Core.GeoCalculator.CalculateAzimuth(lon1, lat1, lon2, lat2);
                    // A tab between the distance (1 decimal) and the azimuth (2 decimals) makes a
                    // paste fill two adjacent columns.
                    results.Add($"{dist:F1}\t{azim:F2}");
                    successCount++;
                }
                catch
                {
                    results.Add("计算失败");
                }
            }

            string outputStr = string.Join("\n", results);
            string info = $"距离方位角计算完成！\n共 {rows} 行，成功 {successCount} 行。\n结果（距离(米) 方位角(度)）已复制到剪贴板。";
            ExcelIntegration.ClipboardHelper.CopyAndNotify(outputStr, info);
        }

        /// <summary>
        /// Parses the value's text with the current culture, and null gives false. A header or
        /// other non-numeric cell therefore makes its row report 格式错误.
        /// </summary>
        private static bool TryParseDouble(object val, out double result)
        {
            result = 0;
            if (val == null) return false;
            return double.TryParse(val.ToString(), out result);
        }
    }
}
