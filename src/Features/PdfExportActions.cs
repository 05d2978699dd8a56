/*
 * Exports the active workbook to PDF in the workbook's own folder, either as one file for the
 * whole book or as one file per chosen sheet. It first builds a short text preview of each sheet
 * and passes the names and previews to a selection dialog. Whether every sheet was ticked then
 * decides which of the two export paths runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using NorleRix.ExcelIntegration;
using NorleRix.UI;

namespace NorleRix.Features
{
    /// <summary>导出 PDF。</summary>
    internal static class PdfExportActions
    {
        internal static void ExportPdf()
        {
            Workbook wb = SelectionHelper.GetApp().ActiveWorkbook;
            if (wb == null) { Msg("没有打开的工作簿"); return; }
            string folder = "";
            try { folder = wb.Path; } catch { }
            // An unsaved workbook has an empty Path, which leaves no folder to write to.
            if (string.IsNullOrEmpty(folder)) { Msg("当前工作簿还没有保存过，请先另存（导出的 PDF 会放在表格同目录）。"); return; }

            List<Worksheet> sheets = new List<Worksheet>();
            foreach (Worksheet s in wb.Worksheets) sheets.Add(s);
            // 预览：每个 sheet 取已用区域左上角最多 8 行 × 4 列
            Dictionary<string, string> previews = new Dictionary<string, string>();
            foreach (Worksheet sheet in sheets)
            {
                try
                {
                    Range used = sheet.UsedRange;
                    if (used == null) { previews[sheet.Name] = "（空表）"; continue; }
                    // The preview covers at most 8 rows × 4 columns from the used range's top-left
                    // corner; a used range of B3:K40 previews B3:E10 as tab-joined lines.
                    int rowCount = Math.Min(used.Rows.Count, 8);
                    int colCount = Math.Min(used.Columns.Count, 4);
                    StringBuilder sb = new StringBuilder();
                    for (int r = 1; r <= rowCount; r++)
                    {
                        List<string> cells = new List<string>();
                        for (int c = 1; c <= colCount; c++)
                        {
                            object v = (sheet.Cells[used.Row + r - 1, used.Column + c - 1] as Range).Value2;
                            cells.Add(v == null ? "" : v.ToString());
                        }
                        sb.AppendLine(string.Join("\t", cells));
                    }
                    previews[sheet.Name] = sb.ToString();
                }
                catch { previews[sheet.Name] = ""; }
            }

            using (ExportPdfForm form = new ExportPdfForm(sheets.ConvertAll<string>(delegate(Worksheet s) { return s.Name; }), previews))
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                List<string> chosen = form.SelectedSheets;
                if (chosen.Count == 0) { Msg("没有勾选任何 sheet。"); return; }
                // When every sheet is ticked, a single file named after the workbook is written
                // (Budget.xlsx becomes Budget.pdf), and the user is asked before an existing file
                // is replaced.
                if (chosen.Count == sheets.Count)
                {
                    string combined = Path.Combine(folder, Path.GetFileNameWithoutExtension(wb.Name) + ".pdf");
                    if (File.Exists(combined) && MessageBox.Show("已存在 " + Path.GetFileName(combined) + "，覆盖？", "导出PDF", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    // Arguments: standard quality, document properties included, print areas
                    // honoured, all pages (From/To missing), and the PDF is not opened after
                    // publishing.
                    wb.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, combined, XlFixedFormatQuality.xlQualityStandard, true, false, System.Type.Missing, System.Type.Missing, false, false);
                    Msg("已导出整簿 PDF：" + combined);
                    return;
                }
                int ok = 0;
                foreach (string sheetName in chosen)
                {
                    Worksheet target = null;
                    // The sheet is looked up by name in the list taken before the dialog opened.
                    foreach (Worksheet s in sheets) if (s.Name == sheetName) { target = s; break; }
                    if (target != null)
                    {
                        // Characters that are not allowed in file names become underscores: a
                        // sheet named Q1/Q2 is written as Q1_Q2.pdf.
                        string safe = string.Join("_", sheetName.Split(Path.GetInvalidFileNameChars()));
                        string fileName = Path.Combine(folder, safe + ".pdf");
                        // A sheet that fails to export is left out of the count and the run goes
                        // on to the next one.
                        try { target.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, fileName, XlFixedFormatQuality.xlQualityStandard, true, false, System.Type.Missing, System.Type.Missing, false, false); ok++; } catch { }
                    }
                }
                Msg("已导出 " + ok + " 个 PDF 到：" + folder);
            }
        }

        private static void Msg(string text)
        {
            MessageBox.Show(text, "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
