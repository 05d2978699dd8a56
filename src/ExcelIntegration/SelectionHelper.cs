/*
 * Reads the active Excel selection through the Excel-DNA application object and turns it into
 * zero-based arrays. ReadSelection returns the whole selection as one grid. ReadVisibleCells takes
 * only visible cells and flattens each area, in order, into a list of rows. Both apply the same
 * shape rules: a 2-D array is rebased by NormalizeArray, a 1-D array becomes one column, and a
 * single value becomes a 1×1 grid. The remaining methods report the row count, the column count,
 * the size limit or the first row, giving null or 0 when the selection is not a range.
 */
using System.Collections.Generic;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace NorleRix.ExcelIntegration
{
    /// <summary>
    /// Excel 选区操作辅助类。
    /// </summary>
    internal static class SelectionHelper
    {
        /// <summary>
        /// 获取 Excel Application COM 对象。
        /// </summary>
        public static Application GetApp()
        {
            return (Application)ExcelDnaUtil.Application;
        }

        /// <summary>
        /// 读取当前选区值为 2D 对象数组 (row, col)。
        /// 返回 null 表示无选区。
        /// </summary>
        public static object[,] ReadSelection()
        {
            // When something other than a range is selected, such as a shape or chart, the cast
            // yields null and the method returns null.
            var range = GetApp().Selection as Range;
            if (range == null) return null;

            // A multi-cell range yields an object[,] that Excel bases at 1, while a single cell
            // yields the bare value.
            var val = range.Value2;
            if (val == null) return null;

            var arr = val as object[,];
            if (arr != null)
            {
                return NormalizeArray(arr);
            }

            var oneD = val as object[];
            if (oneD != null)
            {
                // Element 0 is skipped and elements 1 to Length-1 become one column, so an array
                // of length 4 yields three rows.
                int len = oneD.Length - 1;
                var normalized = new object[len, 1];
                for (int i = 0; i < len; i++)
                    normalized[i, 0] = oneD[i + 1];
                return normalized;
            }

            // A single value, such as 5.0 from one cell, becomes a 1×1 grid, so callers can always
            // index [row, col].
            return new object[,] { { val } };
        }

        /// <summary>
        /// 将 Excel 返回的非 1-based 数组标准化到 0-based。
        /// </summary>
        private static object[,] NormalizeArray(object[,] source)
        {
            int rMin = source.GetLowerBound(0);
            int cMin = source.GetLowerBound(1);
            int rows = source.GetLength(0);
            int cols = source.GetLength(1);

            // An array that is already zero-based is returned as it is, not copied, so changes to
            // the result reach the source.
            if (rMin == 0 && cMin == 0)
                return source;

            var normalized = new object[rows, cols];
            // Each element shifts by the lower bounds. In Excel's 1-based 3×2 array, source[1,1]
            // lands at [0,0] and source[3,2] at [2,1].
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    normalized[r, c] = source[rMin + r, cMin + c];
            return normalized;
        }

        /// <summary>
        /// 读取选区为可见单元格列表（每行一个 object[]）。
        /// </summary>
        public static List<object[]> ReadVisibleCells()
        {
            var range = GetApp().Selection as Range;
            if (range == null) return null;

            Range visibleRange;
            try
            {
                // Rows hidden by filtering are left out; SpecialCells throws when nothing is
                // visible. A single cell is taken as it is, because Excel applies SpecialCells on
                // one cell to the whole used range.
                visibleRange = range.Cells.Count == 1 ? range : range.SpecialCells(XlCellType.xlCellTypeVisible);
            }
            catch
            {
                return null;
            }

            var data = new List<object[]>();
            // Hidden rows or columns split the visible cells into several areas, which are read in
            // Excel's order and appended one after another. A hidden column, for example, splits
            // the selection into two areas, so each sheet row appears as two shorter entries.
            var areas = visibleRange.Areas;
            // Areas is a COM collection indexed from 1.
            for (int a = 1; a <= areas.Count; a++)
            {
                var area = areas[a];
                var values = ReadAreaValue(area);
                int rows = values.GetLength(0);
                int cols = values.GetLength(1);
                for (int r = 0; r < rows; r++)
                {
                    // Each row's width follows its own area's column count, so rows from different
                    // areas may differ in length.
                    var rowData = new object[cols];
                    for (int c = 0; c < cols; c++)
                        rowData[c] = values[r, c];
                    data.Add(rowData);
                }
            }
            return data;
        }

        /// <summary>
        /// This follows the same shape rules as ReadSelection, except that an area with no value
        /// gives a 0×0 grid that adds no rows, instead of null.
        /// </summary>
        private static object[,] ReadAreaValue(Range area)
        {
            var val = area.Value2;
            if (val == null) return new object[0, 0];
            var arr = val as object[,];
            if (arr != null) return NormalizeArray(arr);
            var oneD = val as object[];
            if (oneD != null)
            {
                int len = oneD.Length - 1;
                var norm = new object[len, 1];
                for (int i = 0; i < len; i++) norm[i, 0] = oneD[i + 1];
                return norm;
            }
            return new object[,] { { val } };
        }

        /// <summary>
        /// 检查选区是否过大（防止误选整列）。
        /// </summary>
        public static bool IsSelectionTooLarge()
        {
            var range = GetApp().Selection as Range;
            if (range == null) return false;
            // Only the row count is checked. A whole column, with over a million rows, exceeds
            // 10000 and is refused, while a wide selection of few rows passes.
            return range.Rows.Count > 10000;
        }

        /// <summary>
        /// 获取选区列数。
        /// </summary>
        public static int GetColumnCount()
        {
            var range = GetApp().Selection as Range;
            return range == null ? 0 : range.Columns.Count;
        }

        /// <summary>
        /// 获取选区行数。
        /// </summary>
        public static int GetRowCount()
        {
            var range = GetApp().Selection as Range;
            return range == null ? 0 : range.Rows.Count;
        }

        /// <summary>
        /// 读取选区第一行为表头。返回 null 表示无选区。
        /// </summary>
        public static object[] GetHeaderRow()
        {
            // The header is row 0 of the full selection grid, with hidden rows included.
            var data = ReadSelection();
            if (data == null) return null;
            int cols = data.GetLength(1);
            var header = new object[cols];
            for (int c = 0; c < cols; c++)
                header[c] = data[0, c];
            return header;
        }
    }
}
