using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Xunit;
using Application = Microsoft.Office.Interop.Excel.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleRix.Tests
{
    /// <summary>Sets up the Excel stand-in as the host does, and answers the dialogs an action opens.</summary>
    internal static class Host
    {
        /// <summary>A workbook saved in a new temp folder with one sheet per (name, rows); it becomes the active one.</summary>
        public static Workbook Book(params (string name, object[][] rows)[] sheets)
        {
            string dir = Path.Combine(Path.GetTempPath(), "tg_book_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var wb = new Workbook("Book1.xlsx", dir);
            foreach (var (name, rows) in sheets)
            {
                var ws = (Worksheet)wb.Worksheets.Add(After: wb.Worksheets.Count > 0 ? wb.Worksheets[wb.Worksheets.Count] : null);
                ws.Name = name;
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++) ws.Cells[r + 1, c + 1] = rows[r][c];
            }
            ExcelDnaUtil.Application = new Application(wb);
            return wb;
        }

        public static Worksheet Sheet(params object[][] rows) { return (Worksheet)Book(("Sheet1", rows)).Worksheets[1]; }

        public static Application App { get { return (Application)ExcelDnaUtil.Application; } }

        public static Range Select(Worksheet ws, int row, int col, int rows, int cols)
        {
            var r = ((Range)ws.Cells[row, col]).Resize[rows, cols];
            App.Selection = r;
            return r;
        }

        public static object[] Row(params object[] cells) { return cells; }

        public static string Clipboard
        {
            get { return System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : null; }
        }

        public static void ClearClipboard() { System.Windows.Forms.Clipboard.Clear(); }

        public static string AppData(params string[] parts)
        {
            return Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS" }.Concat(parts).ToArray());
        }

        /// <summary>
        /// Runs the action while a timer answers each dialog it opens: a dialog with a text box gets the
        /// next answer typed in and OK (a null answer cancels); one with a button labelled as the next
        /// answer (e.g. "Yes") gets that button clicked; any other is closed with OK.
        /// Returns the text of every dialog seen, in order.
        /// </summary>
        public static List<string> Run(System.Action action, params string[] answers)
        {
            var seen = new List<string>();
            var queue = new Queue<string>(answers);
            var handled = new HashSet<Form>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (handled.Contains(f) || !f.Visible) continue;
                        handled.Add(f);
                        var msg = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        seen.Add(f.Text + ": " + (msg != null ? msg.GetValue(f) : string.Join(" ", AllControls(f).Where(c => c is Label || c is TextBoxBase).Select(c => c.Text))));
                        var box = AllControls(f).OfType<TextBox>().FirstOrDefault(t => !t.ReadOnly && t.Enabled && t.Visible);
                        if (box != null && queue.Count > 0)
                        {
                            string answer = queue.Dequeue();
                            if (answer == null) { f.DialogResult = DialogResult.Cancel; continue; }
                            box.Text = ""; // an up-down box (Mono) counts typing from the second change
                            box.Text = answer;
                            var ok = AllControls(f).OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK) ?? f.AcceptButton as Button;
                            if (ok != null) { ok.PerformClick(); if (f.Visible) f.DialogResult = DialogResult.OK; continue; }
                            f.DialogResult = DialogResult.OK;
                            continue;
                        }
                        var pick = box == null && queue.Count > 0 ? AllControls(f).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == queue.Peek()) : null;
                        if (pick != null) { queue.Dequeue(); pick.PerformClick(); continue; }
                        f.DialogResult = DialogResult.OK;
                        f.Close();
                    }
                };
                timer.Start();
                action();
                timer.Stop();
            }
            return seen;
        }

        /// <summary>
        /// Starts stubs/Services on a free loopback port (and the QGIS endpoint on qgisPort when given),
        /// points TABLEGIS_SERVICE_BASE at it, and stops it when disposed.
        /// </summary>
        public static Services StartServices(int qgisPort = 0, string data = null) { return new Services(qgisPort, data); }

        public sealed class Services : IDisposable
        {
            private readonly System.Diagnostics.Process _p;
            private readonly List<string> _lines = new List<string>();
            public string Base { get; }

            public Services(int qgisPort, string data = null)
            {
                var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                l.Start();
                int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "Services", "bin", "Debug", "net48", "Services.exe"));
                _p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" --port {port}" + (qgisPort > 0 ? " --qgis-port " + qgisPort : "") + (data != null ? $" --data \"{data}\"" : ""))
                {
                    UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8
                });
                _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
                _p.BeginOutputReadLine();
                for (int i = 0; i < 100 && Output.Count == 0; i++) System.Threading.Thread.Sleep(50);
                Base = "http://127.0.0.1:" + port;
                Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", Base);
            }

            /// <summary>The lines the program printed: one per request it answered.</summary>
            public List<string> Output { get { lock (_lines) return new List<string>(_lines); } }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", null);
                try { _p.Kill(); _p.WaitForExit(2000); } catch { }
            }
        }

        public static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in AllControls(c)) yield return d;
            }
        }
    }
}
