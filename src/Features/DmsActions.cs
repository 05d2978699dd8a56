/*
 * Converts the selected cells between decimal degrees and degree-minute-second text and puts the
 * results on the clipboard. Each public method passes a per-cell converter and an action label to
 * ProcessDmsConversion, which reads the selection, converts every cell, counts successes and
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NorleRix.Core;
using NorleRix.ExcelIntegration;

namespace NorleRix.Features
{
    internal static class DmsActions
    {
        public static void DecToDms()
        {
            ProcessDmsConversion(val =>
            {
                double d;
                // Values already boxed as double are used directly; anything else is parsed from
                // its text, and text that fails to parse gets the error marker.
                if (val is double dv) d = dv;
                else if (!double.TryParse(val.ToString(), out d))
                    return "格式错误";
                return DmsConverter.DecToDms(d);
            }, "十进制→度分秒");
        }

        public static void DmsToDec()
        {
            ProcessDmsConversion(val =>
            {
                double dv = DmsConverter.DmsToDec(val.ToString());
                // NaN signals input that could not be read; other results get six decimals, so
                // 30.5 becomes "30.500000".
                return double.IsNaN(dv) ? "格式错误" : dv.ToString("F6");
            }, "度分秒→十进制");
        }

        internal static void ProcessDmsConversion(Func<object, string> converter, string actionName)
        {
            object[,] selected = SelectionHelper.ReadSelection();
            if (selected == null)
            {
                MessageBox.Show(
                    "请先选择数据区域！",
                    "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int rows = selected.GetLength(0);
            int cols = selected.GetLength(1);
            var lines = new List<string>();
            int ok = 0;
            for (int r = 0; r < rows; r++)
            {
                var cells = new string[cols];
                for (int c = 0; c < cols; c++)
                {
                    object cell = selected[r, c];
                    // Empty cells stay empty and uncounted, which keeps the column positions
                    // intact.
                    if (cell == null)
                    {
                        cells[c] = "";
                        continue;
                    }
                    try
                    {
                        cells[c] = converter(cell);
                        // Cells the converter marked as format errors are not counted.
                        if (cells[c] != "格式错误") ok++;
                    }
                    catch
                    {
                        // A converter exception marks only that cell, so the rest of the selection
                        // still converts.
                        cells[c] = "格式错误";
                    }
                }
                // Tabs between cells and newlines between rows let a paste rebuild the same grid.
                lines.Add(string.Join("\t", cells));
            }
            var result = string.Join("\n", lines);
            // The row count includes rows with no converted values.
            var message = $"{actionName}完成！\n共 {rows} 行，{ok} 个值已转换。\n结果已复制到剪贴板，请直接粘贴。";
            ClipboardHelper.CopyAndNotify(result, message);
        }
    }
}
