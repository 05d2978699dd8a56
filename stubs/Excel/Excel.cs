// Stand-in for Excel itself and its interop assembly (Microsoft.Office.Interop.Excel and
// Microsoft.Office.Core), which no registry serves here: an in-memory workbook holding only
// the members the add-in calls. Geometry: every column is 48 pt wide, every row 15 pt high.
// A cell may hold a formula, which is kept but not calculated.
// ExportAsFixedFormat stands in for Excel's renderer: it writes a small PDF listing the text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0, msoCTrue = 1, msoTriStateMixed = -2, msoTriStateToggle = -3 }
}

namespace Microsoft.Office.Interop.Excel
{
    public enum XlCellType { xlCellTypeConstants = 2, xlCellTypeBlanks = 4, xlCellTypeVisible = 12 }
    public enum XlPlacement { xlMoveAndSize = 1, xlMove = 2, xlFreeFloating = 3 }
    public enum XlFixedFormatType { xlTypePDF = 0, xlTypeXPS = 1 }
    public enum XlFixedFormatQuality { xlQualityStandard = 0, xlQualityMinimum = 1 }

    public class Application
    {
        public Application(Workbook workbook) { ActiveWorkbook = workbook; }
        public Workbook ActiveWorkbook { get; }
        /// <summary>The selected Range; the host sets it.</summary>
        public object Selection { get; set; }
        public object StatusBar { get; set; }
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunction();
    }

    public class WorksheetFunction
    {
        public double CountA(object Arg1)
        {
            int n = 0;
            foreach (Range cell in ((Range)Arg1).Cells)
                if (cell.Value2 != null && !(cell.Value2 is string s && s.Length == 0)) n++;
            return n;
        }
    }

    public class Workbook
    {
        public Workbook(string name, string path)
        {
            Name = name;
            Path = path;
            Worksheets = new Sheets(this);
        }
        public string Name { get; }
        /// <summary>The folder the workbook was saved in; empty when never saved.</summary>
        public string Path { get; }
        public Sheets Worksheets { get; }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties,
            object IgnorePrintAreas, object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr)
        {
            var lines = new List<string>();
            foreach (Worksheet ws in Worksheets) lines.AddRange(ws.TextLines());
            Pdf.Write((string)Filename, lines);
        }
    }

    public class Sheets : IEnumerable
    {
        private readonly List<Worksheet> _list = new List<Worksheet>();
        private readonly Workbook _book;
        internal Sheets(Workbook book) { _book = book; }

        public int Count { get { return _list.Count; } }

        /// <summary>A 1-based position or a sheet name.</summary>
        public object this[object Index]
        {
            get
            {
                if (Index is string name)
                {
                    foreach (var ws in _list) if (string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)) return ws;
                    throw new COMException("没有名为 " + name + " 的工作表");
                }
                // An index past the sheet count throws ArgumentOutOfRangeException here, whereas
                // Excel raises a COMException.
                return _list[Convert.ToInt32(Index) - 1];
            }
        }

        /// <summary>Adds a new sheet after After, before Before, or else at the end, named SheetN.</summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so exactly one sheet is added. With neither Before nor
            // After it goes to the end here, while Excel inserts it before the active sheet.
            int n = _list.Count + 1;
            while (_list.Exists(w => w.Name == "Sheet" + n)) n++;
            var ws = new Worksheet(_book, "Sheet" + n);
            if (After is Worksheet a) _list.Insert(_list.IndexOf(a) + 1, ws);
            else if (Before is Worksheet b) _list.Insert(_list.IndexOf(b), ws);
            else _list.Add(ws);
            return ws;
        }

        public IEnumerator GetEnumerator() { return _list.ToArray().GetEnumerator(); }
    }

    public class Worksheet
    {
        internal const double ColumnWidth = 48, RowHeight = 15;
        private readonly Dictionary<long, object> _cells = new Dictionary<long, object>();
        private readonly Dictionary<long, string> _formulas = new Dictionary<long, string>();

        internal Worksheet(Workbook parent, string name)
        {
            Parent = parent;
            Name = name;
            Shapes = new Shapes(this);
        }

        public Workbook Parent { get; }
        public string Name { get; set; }
        public Shapes Shapes { get; }
        /// <summary>Rows hidden by a filter; the host or a test sets them.</summary>
        public HashSet<int> HiddenRows { get; } = new HashSet<int>();

        /// <summary>Every cell of the sheet; Cells[row, column] is one cell.</summary>
        public Range Cells { get { return new Range(this, 1, 1, 1048576, 16384); } }

        /// <summary>The block from the first to the last filled row and column; A1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get
            {
                if (_cells.Count == 0) return new Range(this, 1, 1, 1, 1);
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (long k in _cells.Keys)
                {
                    int r = (int)(k >> 16), c = (int)(k & 0xFFFF);
                    r1 = Math.Min(r1, r); c1 = Math.Min(c1, c); r2 = Math.Max(r2, r); c2 = Math.Max(c2, c);
                }
                return new Range(this, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
            }
        }

        internal object Get(int row, int col)
        {
            object v;
            return _cells.TryGetValue(((long)row << 16) | (uint)col, out v) ? v : null;
        }

        internal void Set(int row, int col, object value)
        {
            long key = ((long)row << 16) | (uint)col;
            if (value is int || value is float || value is long || value is decimal || value is short) value = Convert.ToDouble(value);
            if (value == null || (value is string s && s.Length == 0)) _cells.Remove(key);
            else _cells[key] = value;
            _formulas.Remove(key);
        }

        /// <summary>The formula of a cell, or null; a value written to the cell replaces it.</summary>
        internal string GetFormula(int row, int col)
        {
            string f;
            return _formulas.TryGetValue(((long)row << 16) | (uint)col, out f) ? f : null;
        }

        internal void SetFormula(int row, int col, string formula) { _formulas[((long)row << 16) | (uint)col] = formula; }

        internal List<string> TextLines()
        {
            var lines = new List<string> { Name };
            if (_cells.Count == 0) return lines;
            var used = UsedRange;
            for (int r = 0; r < used.RowCount; r++)
            {
                var row = new string[used.ColumnCount];
                for (int c = 0; c < used.ColumnCount; c++) row[c] = Convert.ToString(Get(used.Row + r, used.Column + c));
                lines.Add(string.Join("  ", row));
            }
            return lines;
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties,
            object IgnorePrintAreas, object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr)
        {
            Pdf.Write((string)Filename, TextLines());
        }
    }

    /// <summary>A block of cells, or several blocks (Areas) as SpecialCells gives them.</summary>
    public class Range : IEnumerable
    {
        private enum Kind { Cells, Rows, Columns }
        private readonly Kind _kind;
        private readonly List<Range> _areas;

        internal Range(Worksheet sheet, int row, int col, int rows, int cols) : this(sheet, row, col, rows, cols, Kind.Cells) { }

        private Range(Worksheet sheet, int row, int col, int rows, int cols, Kind kind)
        {
            Worksheet = sheet; Row = row; Column = col; RowCount = rows; ColumnCount = cols; _kind = kind;
        }

        private Range(List<Range> areas) : this(areas[0].Worksheet, areas[0].Row, areas[0].Column, areas[0].RowCount, areas[0].ColumnCount)
        {
            _areas = areas;
        }

        internal int RowCount { get; }
        internal int ColumnCount { get; }

        public Worksheet Worksheet { get; }
        public int Row { get; }
        public int Column { get; }

        public Range Cells { get { return new Range(Worksheet, Row, Column, RowCount, ColumnCount); } }
        public Range Rows { get { return new Range(Worksheet, Row, Column, RowCount, ColumnCount, Kind.Rows); } }
        public Range Columns { get { return new Range(Worksheet, Row, Column, RowCount, ColumnCount, Kind.Columns); } }

        public int Count
        {
            get
            {
                if (_areas != null) { int n = 0; foreach (var a in _areas) n += a.Count; return n; }
                return _kind == Kind.Rows ? RowCount : _kind == Kind.Columns ? ColumnCount : RowCount * ColumnCount;
            }
        }

        /// <summary>The cell at row, column counted from this range's top-left (1-based); setting writes its value.</summary>
        public object this[object row, object col]
        {
            get { return new Range(Worksheet, Row + Convert.ToInt32(row) - 1, Column + Convert.ToInt32(col) - 1, 1, 1); }
            set { Worksheet.Set(Row + Convert.ToInt32(row) - 1, Column + Convert.ToInt32(col) - 1, value is Range r ? r.Value2 : value); }
        }

        public Areas Areas { get { return new Areas(_areas ?? new List<Range> { this }); } }

        /// <summary>A scalar for one cell, a 1-based object[,] for several (the first area's); set from a scalar or any object[,].</summary>
        public object Value2
        {
            get
            {
                if (RowCount == 1 && ColumnCount == 1) return Worksheet.Get(Row, Column);
                var arr = (object[,])Array.CreateInstance(typeof(object), new[] { RowCount, ColumnCount }, new[] { 1, 1 });
                for (int r = 0; r < RowCount; r++)
                    for (int c = 0; c < ColumnCount; c++)
                        arr[r + 1, c + 1] = Worksheet.Get(Row + r, Column + c);
                return arr;
            }
            set
            {
                foreach (var area in _areas ?? new List<Range> { this })
                {
                    var arr = value as object[,];
                    for (int r = 0; r < area.RowCount; r++)
                        for (int c = 0; c < area.ColumnCount; c++)
                        {
                            if (arr == null) { area.Worksheet.Set(area.Row + r, area.Column + c, value); continue; }
                            // Cells beyond a smaller array are skipped and keep their old values
                            // here, whereas Excel fills them with #N/A.
                            if (r >= arr.GetLength(0) || c >= arr.GetLength(1)) continue;
                            area.Worksheet.Set(area.Row + r, area.Column + c, arr[arr.GetLowerBound(0) + r, arr.GetLowerBound(1) + c]);
                        }
                }
            }
        }

        /// <summary>The top-left cell's formula. Nothing is calculated: Value2 keeps the value last written.</summary>
        public object Formula
        {
            get { return Worksheet.GetFormula(Row, Column) ?? Value2; }
            set { Worksheet.SetFormula(Row, Column, Convert.ToString(value)); }
        }
        /// <summary>
        /// Only the top-left cell is checked. Excel gives true only when every cell has a formula,
        /// false when none has one, and null for a mix.
        /// </summary>
        public object HasFormula { get { return Worksheet.GetFormula(Row, Column) != null; } }

        public double Left { get { return (Column - 1) * Worksheet.ColumnWidth; } }
        public double Top { get { return (Row - 1) * Worksheet.RowHeight; } }
        public double Width { get { return ColumnCount * Worksheet.ColumnWidth; } }
        public double Height { get { return RowCount * Worksheet.RowHeight; } }

        /// <summary>
        /// There is no bound check: an Offset past the sheet edge or a Resize to zero rows yields a
        /// Range here, where Excel throws.
        /// </summary>
        public RangeIndexer Offset { get { return new RangeIndexer((r, c) => new Range(Worksheet, Row + r, Column + c, RowCount, ColumnCount)); } }
        public RangeIndexer Resize { get { return new RangeIndexer((r, c) => new Range(Worksheet, Row, Column, r, c)); } }

        /// <summary>xlCellTypeVisible: the rows not hidden, one area per unbroken run; throws when none is left.
        /// As in Excel, a single cell stands for the sheet's used range.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            // Only xlCellTypeVisible is handled. Other types throw NotSupportedException, unlike
            // Excel, which supports constants, blanks and the rest.
            if (Type != XlCellType.xlCellTypeVisible) throw new NotSupportedException(Type.ToString());
            var areas = new List<Range>();
            foreach (var area in _areas ?? new List<Range> { Count == 1 ? Worksheet.UsedRange : this })
            {
                int start = -1;
                for (int r = area.Row; r <= area.Row + area.RowCount; r++)
                {
                    // Only hidden rows count. Excel's visible cells also leave out hidden columns,
                    // which this stub cannot hide.
                    bool visible = r < area.Row + area.RowCount && !Worksheet.HiddenRows.Contains(r);
                    if (visible && start < 0) start = r;
                    if (!visible && start >= 0)
                    {
                        areas.Add(new Range(Worksheet, start, area.Column, r - start, area.ColumnCount));
                        start = -1;
                    }
                }
            }
            if (areas.Count == 0) throw new COMException("No cells were found.");
            return new Range(areas);
        }

        /// <summary>Cells row by row, left to right; for Rows each row, for Columns each column.</summary>
        public IEnumerator GetEnumerator()
        {
            foreach (var area in _areas ?? new List<Range> { this })
            {
                if (_kind == Kind.Rows)
                    for (int r = 0; r < area.RowCount; r++) yield return new Range(Worksheet, area.Row + r, area.Column, 1, area.ColumnCount);
                else if (_kind == Kind.Columns)
                    for (int c = 0; c < area.ColumnCount; c++) yield return new Range(Worksheet, area.Row, area.Column + c, area.RowCount, 1);
                else
                    for (int r = 0; r < area.RowCount; r++)
                        for (int c = 0; c < area.ColumnCount; c++) yield return new Range(Worksheet, area.Row + r, area.Column + c, 1, 1);
            }
        }
    }

    /// <summary>The type of Range.Offset and Range.Resize, whose [rows, columns] gives a Range.</summary>
    public class RangeIndexer
    {
        private readonly Func<int, int, Range> _make;
        internal RangeIndexer(Func<int, int, Range> make) { _make = make; }
        public Range this[object RowIndex, object ColumnIndex] { get { return _make(Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex)); } }
    }

    public class Areas : IEnumerable
    {
        private readonly List<Range> _list;
        internal Areas(List<Range> list) { _list = list; }
        public int Count { get { return _list.Count; } }
        public Range this[int Index] { get { return _list[Index - 1]; } }
        public IEnumerator GetEnumerator() { return _list.GetEnumerator(); }
    }

    public class Shapes : IEnumerable
    {
        private readonly List<Shape> _list = new List<Shape>();
        private readonly Worksheet _sheet;
        internal Shapes(Worksheet sheet) { _sheet = sheet; }

        public int Count { get { return _list.Count; } }

        public Shape AddPicture(string Filename, Microsoft.Office.Core.MsoTriState LinkToFile, Microsoft.Office.Core.MsoTriState SaveWithDocument,
            float Left, float Top, float Width, float Height)
        {
            // LinkToFile and SaveWithDocument are ignored, and the bytes are always copied. A
            // Width or Height of -1, which Excel reads as the picture's own size, is stored as -1
            // here.
            var shape = new Shape(this, _sheet, File.ReadAllBytes(Filename))
            {
                Name = "Picture " + (_list.Count + 1), Left = Left, Top = Top, Width = Width, Height = Height
            };
            _list.Add(shape);
            return shape;
        }

        /// <summary>The shape with that name; throws, as Excel does, for a name it does not hold.</summary>
        public Shape Item(object Index)
        {
            // Index is compared only as a name, so a number such as 1 finds a shape only if one is
            // named "1"; Excel takes a number as a 1-based position.
            foreach (var s in _list) if (s.Name == Convert.ToString(Index)) return s;
            throw new ArgumentException("The item with the specified name wasn't found.");
        }

        internal void Remove(Shape s) { _list.Remove(s); }

        public IEnumerator GetEnumerator() { return _list.ToArray().GetEnumerator(); }
    }

    public class Shape
    {
        private readonly Shapes _owner;
        private readonly Worksheet _sheet;

        internal Shape(Shapes owner, Worksheet sheet, byte[] picture)
        {
            _owner = owner; _sheet = sheet; Picture = picture;
        }

        /// <summary>The picture file's bytes as inserted.</summary>
        public byte[] Picture { get; }
        public string Name { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public XlPlacement Placement { get; set; } = XlPlacement.xlMoveAndSize;

        /// <summary>The cell under the shape's top-left corner.</summary>
        public Range TopLeftCell
        {
            get { return new Range(_sheet, (int)(Top / Worksheet.RowHeight) + 1, (int)(Left / Worksheet.ColumnWidth) + 1, 1, 1); }
        }

        public void Delete() { _owner.Remove(this); }
    }

    /// <summary>Writes a one-page PDF whose text is the given lines (characters outside ASCII as '?').</summary>
    internal static class Pdf
    {
        internal static void Write(string file, List<string> lines)
        {
            var text = new StringBuilder("BT /F1 10 Tf 40 800 Td 12 TL\n");
            foreach (var line in lines)
            {
                var sb = new StringBuilder();
                foreach (char ch in line ?? "")
                    sb.Append(ch > 126 || ch < 32 ? "?" : ch == '(' || ch == ')' || ch == '\\' ? "\\" + ch : ch.ToString());
                text.Append("(").Append(sb).Append(") Tj T*\n");
            }
            text.Append("ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(file, pdf.ToString(), Encoding.ASCII);
        }
    }
}
