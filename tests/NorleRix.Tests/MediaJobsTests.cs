/*
 * Tests QR and barcode generation and reading, picture insert, align, fit, resize and delete, and
 * PDF export on Host's workbook. Generated codes are checked by decoding each shape's picture
 * bytes with ZXing. Positions are checked as left, top, width and height in points, where the
 * asserted boxes show columns 48 points wide and rows 15 high. Dialogs that need more than a typed
 * answer are filled by RunFilling's timer, and Escape delivers a key the way the message loop
 * would.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using NorleRix.Features;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class MediaJobsTests
    {
        /// <summary>Host.Run, with a faster timer started first that hands each new dialog to fill before Run closes it.</summary>
        static List<string> RunFilling(System.Action action, Action<Form> fill, params string[] answers)
        {
            // The timer ticks every millisecond while a dialog stays open, so the set makes fill
            // run once per form.
            var done = new HashSet<Form>();
            using (var t = new Timer { Interval = 1 })
            {
                // OpenForms is copied with ToList first, because fill may open or close forms
                // while the loop runs.
                t.Tick += (s, e) => { foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList()) if (f.Visible && done.Add(f)) fill(f); };
                t.Start();
                return Run(action, answers);
            }
        }

        static string Png(string dir, string name)
        {
            string p = Path.Combine(Directory.CreateDirectory(dir).FullName, name + ".png");
            // A blank 4×4 bitmap saved as PNG is enough to be a real picture file.
            using (var b = new Bitmap(4, 4)) b.Save(p);
            return p;
        }

        static string Tmp() { return Path.Combine(Path.GetTempPath(), "tg_pics_" + Guid.NewGuid().ToString("N")); }

        static Shape Pic(Worksheet ws, float left, float top, float w, float h)
        {
            // Not linked, saved with the document, and placed at the given box in points.
            return ws.Shapes.AddPicture(Png(Tmp(), "p"), Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoCTrue, left, top, w, h);
        }

        static string Decode(Shape s)
        {
            // If ZXing finds no code, Decode returns null and .Text throws, so an unreadable code
            // fails the test.
            using (var bmp = new Bitmap(new MemoryStream(s.Picture))) return new ZXing.BarcodeReader().Decode(bmp).Text;
        }

        /// <summary>Presses Escape as the message loop hands a key on: PreProcessMessage first, then the window procedure.</summary>
        static void Escape(Form f)
        {
            // 0x100 is WM_KEYDOWN. The key goes to the active control, or to the form when nothing
            // is focused.
            Control c = f.ActiveControl ?? f;
            var m = Message.Create(c.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero);
            // PreProcessMessage returns true when the control handles the key itself. Otherwise
            // the message is passed to the protected WndProc through reflection.
            if (!c.PreProcessMessage(ref m)) typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { m });
        }

        static float[] Box(Shape s) { return new[] { s.Left, s.Top, s.Width, s.Height }; }

        [Fact]
        public void QrCodes_RerunReplaces_ReadBackBesideSelection_ChineseDecodes()
        {
            // The blank middle row is skipped, giving two made and one skipped. The second run
            // replaces the first run's shapes, so exactly two shapes named by row and target
            // column remain.
            var ws = Sheet(Row("你好，世界"), Row(""), Row("abc"));
            Select(ws, 1, 1, 3, 1);
            Run(MediaActions.QrGenerate);
            var seen = Run(MediaActions.QrGenerate);
            Assert.Contains(seen, s => s.Contains("成功 2 个，跳过 1 个"));
            Assert.Equal(new[] { "tg_qr_1_2", "tg_qr_3_2" }, ws.Shapes.Cast<Shape>().Select(s => s.Name).OrderBy(n => n));
            Assert.Equal("你好，世界", Decode(ws.Shapes.Item("tg_qr_1_2")));
            // Left is 48, the start of column 2, plus a 16.5 offset. The code sits at the top of
            // row 1 as a 15×15 square.
            Assert.Equal(new float[] { 48 + 16.5f, 0, 15, 15 }, Box(ws.Shapes.Item("tg_qr_1_2")));

            Select(ws, 1, 2, 3, 1);
            Run(MediaActions.QrRead);
            // Reading column 2 writes into column 3: a header in row 1, then one entry per
            // selected row, with null where row 2 has no code.
            Assert.Equal(new object[] { "二维码内容", "你好，世界", null, "abc" }, Enumerable.Range(1, 4).Select(r => ((Range)ws.Cells[r, 3]).Value2));

            // A map file that cannot be read now is not overwritten by a run that knows only its own codes.
            Select(ws, 3, 1, 1, 1);
            // The file is opened sharing only Write, so the action cannot read it. It reports that
            // and leaves the file, which still holds the tg_qr_1_2 entry.
            using (new FileStream(AppData("tablegis_qr_map.json"), FileMode.Open, FileAccess.Read, FileShare.Write))
                Assert.Contains(Run(MediaActions.QrGenerate), s => s.Contains("无法读取"));
            Assert.Contains("tg_qr_1_2", File.ReadAllText(AppData("tablegis_qr_map.json")));
        }

        [Fact]
        public void Barcodes_CaptionAsked_ReadBackCopiedWhenRightIsFilled_NothingFoundSaysSo()
        {
            var ws = Sheet(Row("A-001"), Row("B-002"));
            Select(ws, 1, 1, 2, 1);
            // Answers the caption question with option 2. The picture comes out 112 pixels tall,
            // and the code sits beside its source row.
            Run(MediaActions.BarcodeGenerate, "2");
            var bc = ws.Shapes.Item("tg_bc_2_2");
            Assert.Equal("B-002", Decode(bc));
            using (var bmp = new Bitmap(new MemoryStream(bc.Picture))) Assert.Equal(112, bmp.Height);
            // Only left, top and width are compared, within 0.01 points, because the float
            // positions are not exact.
            Assert.Equal(new float[] { 48 + 2.4f, 15, 43.2f }, Box(bc).Take(3), new FloatEq());

            // Column 3, right of the selection, already holds a value, so the read results go to
            // the clipboard instead of the sheet.
            ws.Cells[1, 3] = "x";
            Select(ws, 1, 2, 2, 1);
            ClearClipboard();
            Run(MediaActions.BarcodeRead);
            // A header, then one code per line. Carriage returns are removed before comparing.
            Assert.Equal("条形码内容\nA-001\nB-002\n", Host.Clipboard.Replace("\r", ""));

            Select(ws, 1, 4, 2, 1);
            Assert.Contains(Run(MediaActions.BarcodeRead), s => s.Contains("没有找到本插件生成的条形码"));
        }

        class FloatEq : IEqualityComparer<float>
        {
            public bool Equals(float a, float b) { return Math.Abs(a - b) < 0.01; }
            /// <summary>
            /// A constant hash puts every value in the same bucket, so Equals alone decides. Close
            /// values could otherwise hash apart.
            /// </summary>
            public int GetHashCode(float f) { return 0; }
        }

        [Fact]
        public void ImgInsert_FillsTheSelectionRowByRowFromTheFileDialog()
        {
            string dir = Tmp();
            var files = new[] { "a", "b", "c" }.Select(n => Png(dir, n)).ToArray();
            var ws = Sheet();
            // The 2×2 selection at rows 2–3 is filled left to right, then downward, so three files
            // land at 2:1, 2:2 and 3:1.
            Select(ws, 2, 1, 2, 2);
            RunFilling(MediaActions.ImgInsert, f =>
            {
                // The file name box is the editable ComboBox of exactly that type. fill also
                // receives other forms and returns when they have no such box.
                var box = AllControls(f).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                if (box == null) return;
                // Quoted, space-separated paths select several files at once.
                box.Text = string.Join(" ", files.Select(p => "\"" + p + "\""));
                ((Button)f.AcceptButton).PerformClick();
            });
            var shapes = ws.Shapes.Cast<Shape>().ToList();
            Assert.Equal(new[] { "2:1", "2:2", "3:1" }, shapes.Select(s => s.TopLeftCell.Row + ":" + s.TopLeftCell.Column));
            // The third picture is sized to its cell: top 30 for row 3, 48 wide and 15 high.
            Assert.Equal(new float[] { 0, 30, 48, 15 }, Box(shapes[2]));
            Assert.Equal(File.ReadAllBytes(files[2]), shapes[2].Picture);
        }

        [Fact]
        public void ImgAlignMovesToTheAnchorCorner_ImgFitStretchesToTheAnchorCell()
        {
            var ws = Sheet();
            // The picture at 60,20 lies in B2 inside A1:C3. The one at 200,100 is past C3, which
            // ends at 144,45, and must stay untouched.
            var pic = Pic(ws, 60, 20, 10, 5);
            var outside = Pic(ws, 200, 100, 10, 5);
            Select(ws, 1, 1, 3, 3);
            Run(MediaActions.ImgAlign);
            // Align moves the picture to its anchor cell's top-left corner and keeps its size. Fit
            // then stretches it to that cell.
            Assert.Equal(new float[] { 48, 15, 10, 5 }, Box(pic));
            Run(MediaActions.ImgFit);
            Assert.Equal(new float[] { 48, 15, 48, 15 }, Box(pic));
            Assert.Equal(new float[] { 200, 100, 10, 5 }, Box(outside));
        }

        [Fact]
        public void ImgUniform_BadInputChangesNothing_SizeGivenResizesAndSnaps()
        {
            var ws = Sheet();
            var a = Pic(ws, 5, 5, 10, 5);
            var b = Pic(ws, 60, 20, 20, 8);
            Select(ws, 1, 1, 3, 3);
            // "80x30" fails the format check, and the message shows the comma form. Nothing is
            // resized.
            Assert.Contains(Run(MediaActions.ImgUniform, "80x30"), s => s.Contains("格式：80,30"));
            Assert.Equal(new float[] { 60, 20, 20, 8 }, Box(b));
            // A space after the comma is accepted. Both pictures become 80×30 and snap to the
            // top-left corner of their anchor cells.
            Run(MediaActions.ImgUniform, "80, 30");
            Assert.Equal(new float[] { 0, 0, 80, 30 }, Box(a));
            Assert.Equal(new float[] { 48, 15, 80, 30 }, Box(b));
        }

        [Fact]
        public void ImgDelete_RangeDeletesItsOwn_OneCellDeletesTheWholeSheetAfterConfirming()
        {
            var ws = Sheet();
            Pic(ws, 0, 0, 10, 5);
            var far = Pic(ws, 500, 500, 10, 5);
            Select(ws, 1, 1, 2, 2);
            // Deleting over a range removes only the pictures inside it, so the far picture stays.
            Run(MediaActions.ImgDelete);
            Assert.Equal(new[] { far }, ws.Shapes.Cast<Shape>());
            Select(ws, 1, 1, 1, 1);
            // A single selected cell means the whole sheet. The confirmation text appears among
            // the shown windows, and no pictures remain.
            Assert.Contains(Run(MediaActions.ImgDelete), s => s.Contains("删除整张表的所有图片"));
            Assert.Equal(0, ws.Shapes.Count);
        }

        [Fact]
        public void ExportPdf_AllSheetsOneFile_SomeSheetsOneEach_UnsavedBookRefused()
        {
            // One sheet name contains a slash, to test file naming.
            var wb = Book(("S1", new[] { Row("a") }), ("S/2", new[] { Row("b") }), ("S3", new[] { Row("c") }));
            Run(PdfExportActions.ExportPdf);
            // The default export writes all sheets into one file named after the book, placed in
            // the book's folder.
            Assert.Equal(new[] { "Book1.pdf" }, Directory.GetFiles(wb.Path).Select(Path.GetFileName));

            // Unchecking S3 exports each remaining sheet to its own file, with the slash in S/2
            // replaced by an underscore.
            RunFilling(PdfExportActions.ExportPdf, f => { foreach (var cb in AllControls(f).OfType<CheckBox>()) if (cb.Text == "S3") cb.Checked = false; });
            Assert.Equal(new[] { "Book1.pdf", "S1.pdf", "S_2.pdf" }, Directory.GetFiles(wb.Path).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Escape on the export form cancels it, so neither the overwrite prompt nor the
            // success message appears.
            Assert.DoesNotContain(RunFilling(PdfExportActions.ExportPdf, f => { if (f is ExportPdfForm) Escape(f); }), s => s.Contains("覆盖") || s.Contains("已导出"));

            // A book with an empty path has never been saved, and export refuses it.
            ExcelDnaUtil.Application = new Microsoft.Office.Interop.Excel.Application(new Workbook("Book2.xlsx", ""));
            Assert.Contains(Run(PdfExportActions.ExportPdf), s => s.Contains("还没有保存过"));
        }
    }
}
