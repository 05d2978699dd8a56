/*
 * Turns each cell of a one-column selection into a QR or CODE128 picture in the column just to its
 * right, and reads those codes back as text from a per-user saved lookup rather than by scanning
 * the image. Each generated picture is named from its tag, row and column, and the same string
 * keys a JSON map that GenerateCodes loads, extends and saves; ReadCodes finds the shape whose
 * top-left cell is each selected cell and looks its name up in that map. The image helpers insert
 * chosen files into cells in order, and stretch, resize, align or delete the shapes whose top-left
 * cell falls inside the selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using NorleRix.ExcelIntegration;
using NorleRix.UI;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace NorleRix.Features
{
    /// <summary>二维码 + 条形码（CODE128）+ 图片批量插入/尺寸统一。全本地。
    /// 生成的图片随单元格移动缩放（Placement=1）；
    /// 内容映射保存到用户目录，「转数据」按图片所在格子查内容。</summary>
    internal static class MediaActions
    {
        /// <summary>
        /// Prefix of every generated QR shape name and of its map key; ReadCodes and DeleteShapesAt
        /// match on it with StartsWith.
        /// </summary>
        private const string QrTag = "tg_qr";
        /// <summary>
        /// Barcode counterpart of QrTag; the two prefixes do not share a start, so neither tool
        /// matches the other's shapes.
        /// </summary>
        private const string BcTag = "tg_bc";
        /// <summary>
        /// Caps the rows handled in one generation run, and the QR encoder also rejects text longer
        /// than this many characters.
        /// </summary>
        private const int MaxRows = 500;

        private static string MapPath(string key)
        {
            // Each key gets its own JSON file in a fixed folder under the roaming application data
            // folder, so maps survive across workbooks and sessions.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS", key + ".json");
        }

        /// <summary>
        /// A missing file, unreadable JSON or a literal null all come back as an empty map. A file
        /// that exists but cannot be read now (locked, access denied) gives null, so that no run
        /// overwrites it with only its own entries.
        /// </summary>
        private static Dictionary<string, string> MapLoad(string key)
        {
            try
            {
                if (File.Exists(MapPath(key)))
                {
                    // 16777216 characters (16 MiB) is the largest JSON text the serializer will
                    // accept here; a longer file makes Deserialize throw, and that lands in the
                    // bare catch and yields an empty map.
                    JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 16777216 };
                    Dictionary<string, string> d = ser.Deserialize<Dictionary<string, string>>(File.ReadAllText(MapPath(key)));
                    return d ?? new Dictionary<string, string>();
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch { }
            return new Dictionary<string, string>();
        }

        private static void MapSave(string key, Dictionary<string, string> map)
        {
            try
            {
                // The folder is created on first save, since MapLoad only reads and never creates
                // it.
                string dir = Path.GetDirectoryName(MapPath(key));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 16777216 };
                // The whole map is rewritten on each save, so it has to contain the earlier
                // entries loaded by MapLoad, not only the ones from this run; a failed write is
                // swallowed.
                File.WriteAllText(MapPath(key), ser.Serialize(map), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        internal static void QrGenerate()
        {
            GenerateCodes(QrTag, "tablegis_qr_map", "数据转二维码",
                delegate(string text) {
                    // Text over 500 characters returns null, which GenerateCodes counts as skipped
                    // instead of inserting a picture.
                    if (text.Length > MaxRows) return null;
                    BarcodeWriter w = new BarcodeWriter
                    {
                        Format = BarcodeFormat.QR_CODE,
                        Options = new QrCodeEncodingOptions { Width = 320, Height = 320, Margin = 2, CharacterSet = "UTF-8" }
                    };
                    // An encoder exception becomes null as well, so text the encoder cannot take
                    // is skipped rather than ending the run.
                    try { return w.Write(text); } catch { return null; }
                });
        }

        internal static void BarcodeGenerate()
        {
            // Cancel or a blank answer stops before anything is made; only "2" turns the caption
            // on, and any other input means no caption.
            string choice = InputDialog.Show("数据转条形码", "把选中一列的每行内容生成 CODE128 条形码，插入右侧单元格。\n\n条形码下方显示原文字吗？\n1=不显示（默认，更紧凑）\n2=显示", "1");
            if (string.IsNullOrWhiteSpace(choice)) return;
            bool showText = choice.Trim() == "2";
            GenerateCodes(BcTag, "tablegis_bc_map", "数据转条形码",
                delegate(string text) {
                    BarcodeWriter w = new BarcodeWriter
                    {
                        Format = BarcodeFormat.CODE_128,
                        Options = new EncodingOptions { Width = 320, Height = 90, Margin = 6 }
                    };
                    Bitmap bmp; try { bmp = w.Write(text); } catch { return null; }
                    if (bmp != null && showText)
                    {
                        // Adds a 22-pixel white band under the code for the caption; a 320×90
                        // barcode becomes 320×112, with the text centred in the band.
                        Bitmap withText = new Bitmap(bmp.Width, bmp.Height + 22);
                        using (Graphics g = Graphics.FromImage(withText))
                        {
                            g.Clear(Color.White);
                            g.DrawImageUnscaled(bmp, 0, 0);
                            using (System.Drawing.Font f = new System.Drawing.Font("Consolas", 11f))
                            using (System.Drawing.StringFormat sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center })
                                g.DrawString(text, f, Brushes.Black, new RectangleF(0, bmp.Height, bmp.Width, 22), sf);
                        }
                        // The original was only drawn into the new bitmap, so it is freed here;
                        // GenerateCodes disposes whichever bitmap comes back.
                        bmp.Dispose();
                        return withText;
                    }
                    return bmp;
                });
        }

        // ---------- 二维码 / 条形码：生成 → 图片随单元格；映射按「格子坐标」保存 ----------

        private static void GenerateCodes(string tag, string mapKey, string feature, Func<string, Bitmap> make)
        {
            // Only the first column of the single selected block is read, and the pictures go to
            // the first column right of the whole block.
            Range sel = SelectionHelper.GetApp().Selection as Range;
            if (sel == null) { Msg("请先选中一列"); return; }
            if (sel.Areas.Count > 1) { Msg("请只选一个连续区域。"); return; }
            int n = sel.Rows.Count;
            if (n > MaxRows) { Msg("一次最多处理 " + MaxRows + " 行，请分批生成。"); return; }
            // For a selection of C2:D10, outCol is 3 + 2 = 5 (column E); 16384 is the last column
            // a sheet has.
            int outCol = sel.Column + sel.Columns.Count;
            if (outCol > 16384) { Msg("选区右侧已没有空列，无法插入。"); return; }
            Worksheet sheet = sel.Worksheet;
            object[,] vals = null;
            // Value2 is a 2-D array for several cells but a bare value for one cell, which
            // SingleTo2D wraps as 1×1; an empty single cell leaves vals null, so every row is
            // skipped.
            try { vals = sel.Value2 as object[,]; } catch { }
            if (vals == null && sel.Value2 != null) vals = SingleTo2D(sel.Value2);

            Dictionary<string, string> map = MapLoad(mapKey);
            // Null means the map file exists but cannot be read right now; stopping keeps this run
            // from saving a map that holds only its own entries.
            if (map == null) { Msg("已保存的内容映射暂时无法读取（文件可能被占用），请稍后再试。"); return; }
            int made = 0, skipped = 0;
            // One temp PNG is reused for every row; the picture is embedded (not linked), so the
            // file can be overwritten on the next row and deleted at the end.
            string tmp = Path.Combine(Path.GetTempPath(), tag + ".png");
            for (int i = 1; i <= n; i++)
            {
                object raw = vals == null ? null : CellAt(vals, i, 1);
                string text = raw == null ? "" : raw.ToString();
                if (text.Length == 0) { skipped++; continue; }
                Bitmap bmp = null;
                try { bmp = make(text); } catch { }
                if (bmp == null) { skipped++; continue; }
                try
                {
                    bmp.Save(tmp, ImageFormat.Png);
                    // Row i of the selection maps to sheet row sel.Row + i - 1, which is also the
                    // row used in the shape name and map key.
                    Range outCell = (Range)sheet.Cells[sel.Row + i - 1, outCol];
                    float cw = Convert.ToSingle((double)outCell.Width);
                    float ch = Convert.ToSingle((double)outCell.Height);
                    // The square takes the shorter cell side and is centred across the cell width
                    // but kept at the top: a 64×20 pt cell gives side 20 and a 22 pt left offset.
                    float side = Math.Min(cw, ch);
                    float left = Convert.ToSingle((double)outCell.Left) + (cw - side) / 2f;
                    float top = Convert.ToSingle((double)outCell.Top);
                    // For sheet row 5 and column 3 the QR name is tg_qr_5_3; the map entry below
                    // uses the same string as its key.
                    string shapeName = tag + "_" + (sel.Row + i - 1) + "_" + outCol;
                    // Clears the old picture of this name and any other shape of the same tag
                    // whose top-left cell is this cell, so regenerating replaces pictures instead
                    // of stacking them.
                    DeleteShapeByName(sheet, shapeName);
                    if (tag == QrTag) DeleteShapesAt(sheet, sel.Row + i - 1, outCol, QrTag);
                    else DeleteShapesAt(sheet, sel.Row + i - 1, outCol, BcTag);
                    Shape pic = sheet.Shapes.AddPicture(tmp, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoCTrue,
                        left, top, side, side);
                    if (tag == QrTag)
                    {
                        pic.Name = shapeName;
                        pic.Placement = Microsoft.Office.Interop.Excel.XlPlacement.xlMoveAndSize; // 拖单元格随格走
                    }
                    else
                    {
                        // 条形码：保持等比例
                        pic.Name = shapeName;
                        // Barcodes are rescaled to 90% of the cell width at the bitmap's aspect
                        // ratio: a 320×90 bitmap in an 80 pt cell becomes 72×20.25 pt, inset 4 pt
                        // from the left.
                        double ratio = (double)bmp.Height / bmp.Width;
                        // The picture is centred vertically only when it is shorter than the cell;
                        // Math.Max keeps it from rising above the cell's top, and if resizing
                        // throws the square placement stays.
                        try { pic.Width = cw * 0.9f; pic.Height = cw * 0.9f * (float)ratio; pic.Left = Convert.ToSingle((double)outCell.Left) + cw * 0.05f; pic.Top = top + Math.Max(0, (ch - pic.Height) / 2f); }
                        catch { }
                        pic.Placement = Microsoft.Office.Interop.Excel.XlPlacement.xlMoveAndSize;
                    }
                    // The entry is written only after the picture is placed; regenerating the same
                    // cell overwrites the earlier text.
                    map[tag + "_" + (sel.Row + i - 1) + "_" + outCol] = text;
                    made++;
                }
                catch { skipped++; }
                finally { bmp?.Dispose(); }
            }
            // Every picture is already embedded, so the temp file is no longer needed.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            MapSave(mapKey, map);
            Msg(feature + "：完成！成功 " + made + " 个" + (skipped > 0 ? "，跳过 " + skipped + " 个（空内容或内容不支持）" : "") +
                "。\n图片随单元格移动缩放；建议把行高列宽调大些更易扫。\n选中这些单元格点「转数据」可直接读回内容。");
        }

        private static object[,] SingleTo2D(object v)
        {
            return new object[,] { { v } };
        }

        /// <summary>
        /// Indexes from the array's own lower bounds, so a 1-based array from Value2 and the
        /// 0-based one from SingleTo2D both return their first cell for r=1, c=1.
        /// </summary>
        private static object CellAt(object[,] vals, int r, int c)
        {
            if (vals.Rank == 2 && r <= vals.GetLength(0) && c <= vals.GetLength(1)) return vals[vals.GetLowerBound(0) + r - 1, vals.GetLowerBound(1) + c - 1];
            if (r == 1 && c <= vals.Length) return vals.GetValue(c);
            return null;
        }

        private static void DeleteShapeByName(Worksheet sheet, string name)
        {
            // Shapes.Item throws when no shape has that name, so a missing shape is simply not
            // deleted.
            try { sheet.Shapes.Item(name).Delete(); } catch { }
        }

        private static void DeleteShapesAt(Worksheet sheet, int row, int col, string prefix)
        {
            // Names are gathered first and deleted after the loop, so the Shapes collection is not
            // changed while it is being enumerated; a shape whose TopLeftCell throws is left
            // alone.
            List<string> doomed = new List<string>();
            foreach (Shape sh in sheet.Shapes)
            {
                try
                {
                    if (sh.Name != null && sh.Name.StartsWith(prefix) && sh.TopLeftCell.Row == row && sh.TopLeftCell.Column == col) doomed.Add(sh.Name);
                }
                catch { }
            }
            foreach (string nm in doomed) DeleteShapeByName(sheet, nm);
        }

        // ---------- 转数据（按格子里图片的名称，查生成时保存的映射读回文本）----------

        internal static void QrRead() { ReadCodes(QrTag, "tablegis_qr_map", "二维码"); }
        /// <summary>
        /// Both readers share ReadCodes and differ only in name prefix, map file and label.
        /// </summary>
        internal static void BarcodeRead() { ReadCodes(BcTag, "tablegis_bc_map", "条形码"); }

        private static void ReadCodes(string prefix, string mapKey, string label)
        {
            Range sel = SelectionHelper.GetApp().Selection as Range;
            if (sel == null) { Msg("请先选中要识别的码所在单元格！"); return; }
            if (sel.Areas.Count > 1) { Msg("请只选一个连续区域。"); return; }
            // The product is computed as long because a whole-sheet selection (1048576 × 16384
            // cells) does not fit in an int.
            if ((long)sel.Rows.Count * sel.Columns.Count > 500) { Msg("一次最多识别 500 个格子，请分批处理。"); return; }
            Worksheet sheet = sel.Worksheet;
            // An unreadable map is treated as empty here, since reading never writes the map back.
            Dictionary<string, string> map = MapLoad(mapKey) ?? new Dictionary<string, string>();
            Dictionary<string, string> cellToShape = new Dictionary<string, string>();
            foreach (Shape sh in sheet.Shapes)
            {
                try
                {
                    string nm = sh.Name ?? "";
                    if (nm.Length == 0) continue;
                    // Cells are keyed as "row:col" of the shape's top-left cell; a later shape
                    // replaces the first one found only if its name has this reader's prefix, so a
                    // generated code wins over a foreign picture in the same cell.
                    string key = sh.TopLeftCell.Row + ":" + sh.TopLeftCell.Column;
                    if (!cellToShape.ContainsKey(key) || nm.StartsWith(prefix)) cellToShape[key] = nm; // 优先使用本工具的命名
                }
                catch { }
            }
            int rows = sel.Rows.Count, cols = sel.Columns.Count;
            List<string[]> results = new List<string[]>();
            int found = 0;
            for (int i = 0; i < rows; i++)
            {
                string[] line = new string[cols];
                for (int j = 0; j < cols; j++)
                {
                    int r = sel.Row + i, c = sel.Column + j;
                    string key = r + ":" + c;
                    string shapeName;
                    if (cellToShape.TryGetValue(key, out shapeName))
                    {
                        string text;
                        // Lookup is by shape name, and a name keeps its original row and column,
                        // so a code dragged to another cell is still read at its new place.
                        if (map.TryGetValue(shapeName, out text)) { line[j] = text; found++; continue; }
                    }
                    line[j] = ""; // 本工具没生成过的格子（比如外部导入的图片）— 记录为空
                }
                results.Add(line);
            }
            // Nothing is written when no selected cell resolves to a saved entry.
            if (found == 0)
            {
                Msg("选中区域没有找到本插件生成的" + label + "（外部图片请用手机或浏览器扫一扫识别）。");
                return;
            }
            WriteAdjacentText(sel, label + "内容", results);
            Msg("已读出 " + found + " 个" + label + "，结果写在选区右侧。");
        }

        /// <summary>把多行数据写到选区右侧（如果右侧有数据则复制到剪贴板）。</summary>
        private static void WriteAdjacentText(Range sel, string header, List<string[]> rows)
        {
            Microsoft.Office.Interop.Excel.Application app = SelectionHelper.GetApp();
            // The target is a header row plus one row per result, directly right of the selection
            // and as wide as it: selection B2:C4 gives D2:E5.
            Range dest = sel.Offset[0, sel.Columns.Count].Resize[rows.Count + 1, rows[0].Length];
            // If any target cell holds a value, the results go to the clipboard as tab-separated
            // lines so that nothing on the sheet is overwritten.
            if (app.WorksheetFunction.CountA(dest) > 0)
            {
                // 右侧有数据：复制到剪贴板
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine(header);
                foreach (string[] r in rows) sb.AppendLine(string.Join("\t", r));
                ClipboardHelper.CopyAndNotify(sb.ToString(), "右侧列有数据，结果已复制到剪贴板。");
            }
            else
            {
                dest.Cells[1, 1] = header;
                object[,] vals = new object[rows.Count, rows[0].Length];
                for (int i = 0; i < rows.Count; i++) for (int j = 0; j < rows[0].Length; j++) vals[i, j] = rows[i][j];
                // The values go in one block starting one row below the header.
                dest.Offset[1, 0].Resize[rows.Count, rows[0].Length].Value2 = vals;
            }
        }

        // ---------- 图片处理 ----------

        internal static void ImgInsert()
        {
            Range sel = SelectionHelper.GetApp().Selection as Range;
            if (sel == null) { Msg("请先选中要放图片的单元格区域"); return; }
            // At most 300 pictures per run, and never more than the selection has cells.
            int capacity = Math.Min(sel.Cells.Count, 300);
            using (OpenFileDialog ofd = new OpenFileDialog { Title = "选择图片（可多选，按 从左到右、再下一行 顺序填入）", Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif", Multiselect = true })
            {
                if (ofd.ShowDialog() != DialogResult.OK) return;
                if (ofd.FileNames.Length > capacity) Msg("选了 " + ofd.FileNames.Length + " 张，但只有 " + capacity + " 个格子，将只插入前 " + capacity + " 张。");
                Worksheet sheet = sel.Worksheet;
                int i = 0;
                // Cells are enumerated left to right and then row by row, which sets the fill
                // order for the files in the order the dialog returns them.
                foreach (Range cell in sel.Cells)
                {
                    if (i >= ofd.FileNames.Length) break;
                    if (i >= capacity) break;
                    try
                    {
                        // Each picture is stretched to the cell's exact width and height; the
                        // image's own aspect ratio is not kept.
                        float w = Convert.ToSingle((double)cell.Width), h = Convert.ToSingle((double)cell.Height);
                        Shape pic = sheet.Shapes.AddPicture(ofd.FileNames[i], Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoCTrue,
                            Convert.ToSingle((double)cell.Left), Convert.ToSingle((double)cell.Top), w, h);
                        pic.Placement = Microsoft.Office.Interop.Excel.XlPlacement.xlMoveAndSize;
                    }
                    catch { }
                    // A failed insert still advances i, so that file is dropped, the next file
                    // takes the next cell, and the count in the message includes it.
                    i++;
                }
                Msg("已插入 " + i + " 张图片（随格移动缩放）。可用「图片适应单元格」「图片对齐单元格」整理。");
            }
        }

        internal static void ImgFit()
        {
            // Every shape whose top-left cell lies in the selection is moved and stretched to that
            // cell's box, with the aspect ratio not kept.
            int fitted = ForEachShapeInRange(delegate(Shape shape, Range cell) {
                float w = Convert.ToSingle((double)cell.Width), h = Convert.ToSingle((double)cell.Height);
                shape.Left = Convert.ToSingle((double)cell.Left);
                shape.Top = Convert.ToSingle((double)cell.Top);
                shape.Width = w;
                shape.Height = h;
                shape.Placement = Microsoft.Office.Interop.Excel.XlPlacement.xlMoveAndSize;
            });
            Msg(fitted == 0 ? "选中区域里没有图片。" : "已把 " + fitted + " 张图片拉伸成各自所在单元格的大小。");
        }

        internal static void ImgUniform()
        {
            Range sel = SelectionHelper.GetApp().Selection as Range;
            if (sel == null) { Msg("请先框选图片所在区域"); return; }
            List<Shape> shapes = ShapesInRange(sel);
            if (shapes.Count == 0) { Msg("选中区域里没有图片。"); return; }
            // -1 means no size was entered, so the first matching shape's size is used; with a
            // single shape no prompt appears.
            float uw = -1, uh = -1;
            Shape first = shapes[0];
            if (shapes.Count > 1)
            {
                string input = InputDialog.Show("图片统一尺寸", "直接确定=以第一张图为准；或输入 宽,高（磅）", "");
                if (input != null && input.Trim().Length > 0)
                {
                    string[] parts = input.Split(',');
                    // Both parts must parse as numbers, as in 80,30 for width 80 pt and height 30
                    // pt; anything else stops before any shape changes.
                    if (parts.Length != 2 || !float.TryParse(parts[0].Trim(), out uw) || !float.TryParse(parts[1].Trim(), out uh)) { Msg("格式：80,30（宽,高 磅）"); return; }
                }
            }
            // A width of zero or less, whether entered or left at -1, falls back to the first
            // shape's width and height.
            if (uw <= 0) { uw = Convert.ToSingle((double)first.Width); uh = Convert.ToSingle((double)first.Height); }
            int n = 0;
            foreach (Shape sh in shapes)
            {
                try
                {
                    sh.Width = uw;
                    sh.Height = uh;
                    // After resizing, each shape's top-left corner is moved to the corner of its
                    // own top-left cell.
                    SnapToCell(sh, sel);
                    n++;
                }
                catch { }
            }
            Msg("已统一 " + n + " 张图片的尺寸。");
        }

        internal static void ImgAlign()
        {
            // Moves each shape to its cell's top-left corner and leaves its size as it is.
            int aligned = ForEachShapeInRange(delegate(Shape shape, Range cell) {
                shape.Left = Convert.ToSingle((double)cell.Left);
                shape.Top = Convert.ToSingle((double)cell.Top);
            }, false);
            Msg(aligned == 0 ? "选中区域里没有图片。" : "已把 " + aligned + " 张图片对齐到所在格子的左上角。");
        }

        internal static void ImgDelete()
        {
            Range sel = SelectionHelper.GetApp().Selection as Range;
            if (sel == null) { Msg("请先框选要清理图片的区域"); return; }
            List<Shape> shapes;
            bool wholeSheet = false;
            if (sel.Cells.Count == 1) // 只选一个格子时，清整张表的所有图片（含二维码/条形码）
            {
                if (MessageBox.Show("只选了一个单元格 = 删除整张表的所有图片（含二维码、条形码）。\n确定？",
                    "批量删除图片", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                shapes = new List<Shape>();
                // Every shape on the sheet is collected, including shapes that are not pictures.
                foreach (Shape sh in sel.Worksheet.Shapes) shapes.Add(sh);
                wholeSheet = true;
            }
            else
            {
                shapes = ShapesInRange(sel);
            }
            if (shapes.Count == 0) { Msg("没有找到图片。"); return; }
            int n = 0;
            // Only successful deletions are counted in the message.
            foreach (Shape sh in shapes) { try { sh.Delete(); n++; } catch { } }
            Msg("已删除 " + n + " 张图片" + (wholeSheet ? "（整表）" : "") + "。误删可 Ctrl+Z 撤销。");
        }

        private static List<Shape> ShapesInRange(Range sel)
        {
            List<Shape> list = new List<Shape>();
            foreach (Shape sh in sel.Worksheet.Shapes)
            {
                try
                {
                    Range tl = sh.TopLeftCell;
                    // A shape counts as inside only by its top-left cell; one that starts above or
                    // left of the selection is left out even if it overlaps it.
                    if (tl.Row >= sel.Row && tl.Row <= sel.Row + sel.Rows.Count - 1 && tl.Column >= sel.Column && tl.Column <= sel.Column + sel.Columns.Count - 1) list.Add(sh);
                }
                catch { }
            }
            return list;
        }

        private static int ForEachShapeInRange(Action<Shape, Range> action, bool resize = true)
        {
            Range sel = SelectionHelper.GetApp().Selection as Range;
            if (sel == null) { Msg("请先框选图片所在区域"); return 0; }
            int n = 0;
            foreach (Shape sh in ShapesInRange(sel))
            {
                // The action receives the shape's top-left cell, and a shape whose action throws
                // is not counted.
                try { Range tl = sh.TopLeftCell; action(sh, tl); n++; }
                catch { }
            }
            return n;
        }

        private static void SnapToCell(Shape sh, Range sel)
        {
            try
            {
                Range tl = sh.TopLeftCell;
                sh.Left = Convert.ToSingle((double)tl.Left);
                sh.Top = Convert.ToSingle((double)tl.Top);
            }
            catch { }
        }

        private static void Msg(string text)
        {
            MessageBox.Show(text, "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
