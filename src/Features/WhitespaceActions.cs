/*
 * Cleans whitespace in the selected Excel cells. Each public entry point passes a mode string to
 * ProcessCellClean, which first refuses selections over the row limit. The trim, middle and all
 * modes read the visible cells, rewrite each value as text and put a tab- and newline-separated
 * grid on the clipboard, leaving the sheet unchanged. Number mode instead goes to
 * ProcessConvertToNumber, which writes parsed numbers back into the visible cells themselves.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NorleRix.ExcelIntegration;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;

namespace NorleRix.Features
{
    /// <summary>
    /// 空格处理功能。
    /// </summary>
    internal static class WhitespaceActions
    {
        /// <summary>
        /// Matches one whitespace character: anything \s covers, plus ideographic space, no-break
        /// space, zero-width space and the byte order mark.
        /// </summary>
        private static readonly Regex WsRegexAll = new Regex(@"[\s\u3000\u00a0\u200b\ufeff]", RegexOptions.Compiled);
        /// <summary>
        /// Matches a whole leading run or a whole trailing run of those characters, so one Replace
        /// strips both edges.
        /// </summary>
        private static readonly Regex WsRegexEdge = new Regex(@"^[\s\u3000\u00a0\u200b\ufeff]+|[\s\u3000\u00a0\u200b\ufeff]+$", RegexOptions.Compiled);

        /// <summary>删除前后空白。</summary>
        public static void TrimWhitespace()
        {
            // These mode strings must match the switch cases in ProcessCellClean and the keys of
            // its modeNames dictionary.
            ProcessCellClean("trim");
        }

        /// <summary>只删除中间空白。</summary>
        public static void RemoveMiddleWhitespace()
        {
            ProcessCellClean("middle");
        }

        /// <summary>文本数字化。</summary>
        public static void ConvertToNumber()
        {
            ProcessCellClean("number");
        }

        /// <summary>删除所有空白。</summary>
        public static void RemoveAllWhitespace()
        {
            ProcessCellClean("all");
        }

        private static void ProcessCellClean(string mode)
        {
            // The size check runs before the number branch, so the in-place conversion is also
            // refused on oversized selections.
            if (SelectionHelper.IsSelectionTooLarge())
            {
                MessageBox.Show(
                    "选择区域过大！\n请勿选择整列数据，仅选中需要处理的数据范围即可。",
                    "TableGIS"
                );
                return;
            }

            if (mode == "number")
            {
                ProcessConvertToNumber();
                return;
            }

            // Only visible cells are read. Null covers both "nothing selected as a range" and "no
            // visible cells".
            var data = SelectionHelper.ReadVisibleCells();
            if (data == null || data.Count == 0)
            {
                MessageBox.Show("请先选择有数据的可见区域！", "TableGIS");
                return;
            }

            var resultLines = new List<string>();
            int changedCount = 0;

            foreach (var row in data)
            {
                var cleaned = new List<string>();
                foreach (var cell in row)
                {
                    // Empty cells keep their place as empty strings, so the columns stay aligned
                    // in the tab-separated output.
                    if (cell == null) { cleaned.Add(""); continue; }
                    var str = cell.ToString();
                    string output;
                    switch (mode)
                    {
                        case "trim":
                            output = WsRegexEdge.Replace(str, "");
                            break;
                        case "middle":
                            // Middle mode keeps the leading and trailing runs and drops whitespace
                            // between them. For "  a b  " the lead is "  ", the tail is "  ", the
                            // core is "ab", and the output is "  ab  ".
                            var leadMatch = Regex.Match(str, @"^[\s\u3000\u00a0\u200b\ufeff]*");
                            var tailMatch = Regex.Match(str, @"[\s\u3000\u00a0\u200b\ufeff]*$");
                            var stripped = WsRegexEdge.Replace(str, "");
                            stripped = WsRegexAll.Replace(stripped, "");
                            // A value made only of whitespace is kept as it is. Otherwise both
                            // lead and tail would match the whole string, and "   " would become
                            // six spaces.
                            output = leadMatch.Length == str.Length ? str : leadMatch.Value + stripped + tailMatch.Value;
                            break;
                        case "all":
                            output = WsRegexAll.Replace(str, "");
                            break;
                        default:
                            output = str;
                            break;
                    }
                    // changedCount counts cells whose text differs after cleaning, not characters
                    // removed.
                    if (output != str) changedCount++;
                    cleaned.Add(output);
                }
                // Tabs between cells and newlines between rows let the clipboard text paste back
                // into Excel as a grid.
                resultLines.Add(string.Join("\t", cleaned));
            }

            var result = string.Join("\n", resultLines);
            // Only the three clipboard modes reach this point, because number mode returned
            // earlier. So modeNames[mode] always finds its key.
            var modeNames = new Dictionary<string, string>
            {
                { "trim", "删除前后空白" },
                { "middle", "只删除中间空白" },
                { "all", "删除所有空白" }
            };
            // data.Count is the number of row entries read across all visible areas.
            var msg = string.Format(
                "{0}完成！\n共 {1} 行，{2} 个值已修改。\n结果已复制到剪贴板，请直接粘贴。",
                modeNames[mode], data.Count, changedCount
            );
            ClipboardHelper.CopyAndNotify(result, msg);
        }

        private static void ProcessConvertToNumber()
        {
            // Unlike the other modes, this one writes into the sheet, so it works on the live
            // Range instead of on copied values.
            var range = SelectionHelper.GetApp().Selection as ExcelRange;
            if (range == null)
            {
                MessageBox.Show("请先选择数据区域！", "TableGIS");
                return;
            }

            ExcelRange visibleRange;
            try
            {
                // SpecialCells throws when no visible cells remain, which is reported as no
                // visible data. A single cell is taken as it is, because Excel applies
                // SpecialCells on one cell to the whole used range.
                visibleRange = range.Cells.Count == 1 ? range : range.SpecialCells(Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeVisible);
            }
            catch
            {
                MessageBox.Show("当前选择区域没有可见数据！", "TableGIS");
                return;
            }

            int convertedCount = 0;
            int skippedCount = 0;

            var areas = visibleRange.Areas;
            for (int a = 1; a <= areas.Count; a++)
            {
                var area = areas[a];
                var data = ReadAreaNormalized(area);
                int rows = data.GetLength(0);
                int cols = data.GetLength(1);

                // Cells are visited by their 1-based position within the area and read one at a
                // time through COM, so each value goes back to the same cell.
                for (int r = 1; r <= area.Rows.Count; r++)
                {
                    for (int c = 1; c <= area.Columns.Count; c++)
                    {
                        try
                        {
                            var cell = (ExcelRange)area.Cells[r, c];
                            var cellVal = cell.Value2;
                            // Formula cells are left alone, so the sheet keeps its formulas.
                            if (cellVal == null || (bool)cell.HasFormula) continue;

                            string str = cellVal.ToString();
                            // All whitespace, including inner runs, is removed before parsing. So
                            // "1 234" becomes "1234" and is stored as 1234.
                            string cleaned = WsRegexAll.Replace(str, "");

                            double num;
                            // TryParse uses the current culture's decimal and thousands
                            // separators. A cell already holding a number parses again, keeps
                            // its own value, and is counted as converted.
                            if (double.TryParse(cleaned, out num))
                            {
                                // A value Excel already holds as a double is written back
                                // unchanged. Only text that parses is replaced by the number.
                                cell.Value2 = cellVal is double ? cellVal : num;
                                convertedCount++;
                            }
                            else
                            {
                                // Empty cells and formula cells were passed over above without
                                // being counted, so only text that fails to parse adds to this
                                // count.
                                skippedCount++;
                            }
                        }
                        catch
                        {
                            // A failed COM read or write on one cell is counted as skipped, and
                            // the loop goes on to the next cell.
                            skippedCount++;
                        }
                    }
                }
            }

            var msg = "转换完成！";
            // Each count line is added only when its count is nonzero. A range of only empty or
            // formula cells therefore shows just the first line.
            if (convertedCount > 0)
                msg += string.Format("\n共 {0} 个单元格已转换为数字格式。", convertedCount);
            if (skippedCount > 0)
                msg += string.Format("\n{0} 个非数字内容已跳过。", skippedCount);
            MessageBox.Show(msg, "TableGIS");
        }

        /// <summary>
        /// Copies an area's Value2 into a zero-based grid with the same shape rules as
        /// SelectionHelper's readers. No value gives 0×0, a 2-D array is rebased, a 1-D array
        /// becomes one column, and a single value becomes 1×1.
        /// </summary>
        private static object[,] ReadAreaNormalized(ExcelRange area)
        {
            var val = area.Value2;
            if (val == null)
                return new object[0, 0];

            var arr = val as object[,];
            if (arr != null)
            {
                int rMin = arr.GetLowerBound(0), cMin = arr.GetLowerBound(1);
                int rows = arr.GetLength(0), cols = arr.GetLength(1);
                if (rMin == 0 && cMin == 0) return arr;
                var norm = new object[rows, cols];
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                        norm[i, j] = arr[rMin + i, cMin + j];
                return norm;
            }

            var oneD = val as object[];
            if (oneD != null)
            {
                int len = oneD.Length - 1;
                var norm = new object[len, 1];
                for (int i = 0; i < len; i++)
                    norm[i, 0] = oneD[i + 1];
                return norm;
            }

            return new object[,] { { val } };
        }
    }
}
