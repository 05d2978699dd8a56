// Stand-in for Excel with Excel-DNA, the host program that loads this add-in: it opens a
// workbook of CSV files in the Excel stand-in, loads the add-in, builds its ribbon from the
// customUI XML, calls each callback by the name the XML gives, and runs the commands given.
//   ExcelHost <book folder or .csv> [select Sheet!A1:B3] [click <id>] [ribbon] [cells [Sheet]] [shapes [Sheet]] [clipboard]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace ExcelHost
{
    internal class Control : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// Context stays null here; Excel passes the window that holds the ribbon.
        /// </summary>
        public object Context { get; set; }
    }

    internal class RibbonUI : IRibbonUI
    {
        /// <summary>
        /// Invalidate only prints here; Excel would call the controls' get callbacks again. This
        /// host instead calls them afresh on every ribbon or click command.
        /// </summary>
        public void Invalidate() { Console.WriteLine("(ribbon invalidated)"); }
        public void InvalidateControl(string ControlID) { Console.WriteLine("(ribbon control invalidated: " + ControlID + ")"); }
    }

    internal static class Program
    {
        private static ExcelRibbon _ribbon;
        private static XDocument _ui;
        private static Application _app;

        [STAThread]
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ExcelHost <book folder or .csv> [select Sheet!A1:B3] [click <id>] [ribbon] [cells [Sheet]] [shapes [Sheet]] [clipboard]");
                return 2;
            }
            _app = new Application(LoadBook(args[0]));
            _app.Selection = ((Worksheet)_app.ActiveWorkbook.Worksheets[1]).Cells[1, 1];
            ExcelDnaUtil.Application = _app;

            var addin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorleRix.dll"));
            var types = addin.GetTypes();
            foreach (var t in types.Where(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract))
                ((IExcelAddIn)Activator.CreateInstance(t, true)).AutoOpen();
            // Only the first ExcelRibbon type found is loaded, while Excel-DNA loads each ribbon
            // class the add-in exposes.
            _ribbon = (ExcelRibbon)Activator.CreateInstance(types.First(t => typeof(ExcelRibbon).IsAssignableFrom(t) && !t.IsAbstract));
            string xml = _ribbon.GetCustomUI("Microsoft.Excel.Workbook");
            try { _ui = XDocument.Parse(xml); }
            catch (Exception ex) { Console.Error.WriteLine("customUI does not parse: " + ex.Message); return 1; }
            string onLoad = (string)_ui.Root.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, new RibbonUI());
            ExcelAsyncUtil.RunQueuedMacros();

            for (int i = 1; i < args.Length; i++)
            {
                string cmd = args[i];
                string arg = i + 1 < args.Length && !IsCommand(args[i + 1]) ? args[i + 1] : null;
                switch (cmd)
                {
                    case "select": i++; Select(arg); break;
                    case "click": i++; Click(arg); break;
                    case "ribbon": PrintRibbon(); break;
                    case "cells": if (arg != null) i++; PrintCells(Sheet(arg)); break;
                    case "shapes": if (arg != null) i++; PrintShapes(Sheet(arg)); break;
                    case "clipboard": Console.WriteLine(Clipboard.ContainsText() ? Clipboard.GetText() : "(clipboard empty)"); break;
                    default: Console.Error.WriteLine("unknown command: " + cmd); return 2;
                }
                ExcelAsyncUtil.RunQueuedMacros();
            }
            return 0;
        }

        private static bool IsCommand(string s)
        {
            return s == "select" || s == "click" || s == "ribbon" || s == "cells" || s == "shapes" || s == "clipboard";
        }

        // ---------- workbook ----------

        private static Workbook LoadBook(string path)
        {
            path = Path.GetFullPath(path);
            bool folder = Directory.Exists(path);
            var files = folder ? Directory.GetFiles(path, "*.csv").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new[] { path };
            var book = new Workbook(Path.GetFileName(path.TrimEnd('/')) + (folder ? ".xlsx" : ""), folder ? path : Path.GetDirectoryName(path));
            foreach (var file in files)
            {
                var ws = (Worksheet)book.Worksheets.Add(After: book.Worksheets.Count > 0 ? book.Worksheets[book.Worksheets.Count] : null);
                ws.Name = Path.GetFileNameWithoutExtension(file);
                int r = 1;
                foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    // A quoted field that spans lines is split at the line break here, because
                    // each line is parsed on its own; Excel keeps such a field in one cell.
                    var fields = SplitCsv(line);
                    for (int c = 0; c < fields.Count; c++)
                    {
                        string f = fields[c];
                        if (f.Length == 0) continue;
                        double d;
                        // Only numbers in invariant format become doubles. Dates and
                        // locale-formatted numbers stay strings here, where Excel's CSV import
                        // converts them.
                        ws.Cells[r, c + 1] = double.TryParse(f, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? (object)d : f;
                    }
                    r++;
                }
            }
            if (book.Worksheets.Count == 0) book.Worksheets.Add();
            return book;
        }

        private static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else sb.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            fields.Add(sb.ToString());
            return fields;
        }

        private static Worksheet Sheet(string name)
        {
            if (name != null) return (Worksheet)_app.ActiveWorkbook.Worksheets[name];
            return ((Range)_app.Selection).Worksheet;
        }

        /// <summary>Sheet!A1:B3, or A1:B3 on the active sheet.</summary>
        private static void Select(string address)
        {
            int bang = address.LastIndexOf('!');
            var ws = Sheet(bang < 0 ? null : address.Substring(0, bang).Trim('\''));
            var parts = address.Substring(bang + 1).Split(':');
            int r1, c1, r2, c2;
            ParseCell(parts[0], out r1, out c1);
            if (parts.Length > 1) ParseCell(parts[1], out r2, out c2); else { r2 = r1; c2 = c1; }
            _app.Selection = ((Range)ws.Cells[Math.Min(r1, r2), Math.Min(c1, c2)]).Resize[Math.Abs(r2 - r1) + 1, Math.Abs(c2 - c1) + 1];
        }

        private static void ParseCell(string a1, out int row, out int col)
        {
            var m = Regex.Match(a1.Replace("$", "").ToUpperInvariant(), "^([A-Z]+)([0-9]+)$");
            if (!m.Success) throw new ArgumentException("not a cell address: " + a1);
            col = 0;
            foreach (char ch in m.Groups[1].Value) col = col * 26 + (ch - 'A' + 1);
            row = int.Parse(m.Groups[2].Value);
        }

        private static string ColumnName(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        private static void PrintCells(Worksheet ws)
        {
            var used = ws.UsedRange;
            for (int r = 0; r < used.Rows.Count; r++)
            {
                var row = new string[used.Columns.Count];
                for (int c = 0; c < row.Length; c++) row[c] = Convert.ToString(((Range)used.Cells[r + 1, c + 1]).Value2);
                Console.WriteLine(string.Join("\t", row));
            }
        }

        private static void PrintShapes(Worksheet ws)
        {
            foreach (Shape s in ws.Shapes)
                Console.WriteLine($"{s.Name}\t{ColumnName(s.TopLeftCell.Column)}{s.TopLeftCell.Row}\t{s.Left}\t{s.Top}\t{s.Width}\t{s.Height}");
        }

        // ---------- ribbon ----------

        /// <summary>Calls the ribbon callback of that name, as Excel does, and prints any error.</summary>
        private static object Call(string method, object arg)
        {
            var mi = _ribbon.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
            if (mi == null) { Console.Error.WriteLine("no callback " + method); return null; }
            try { return mi.Invoke(_ribbon, new[] { arg }); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(method + " failed: " + ex.InnerException); return null; }
        }

        private static object Callback(XElement e, string attribute)
        {
            string name = (string)e.Attribute(attribute);
            return name == null ? null : Call(name, new Control { Id = (string)e.Attribute("id"), Tag = (string)e.Attribute("tag") });
        }

        private static bool Visible(XElement e)
        {
            if (e.Attribute("getVisible") != null) return Callback(e, "getVisible") as bool? ?? false;
            return (string)e.Attribute("visible") != "false";
        }

        private static string Label(XElement e)
        {
            return (string)e.Attribute("label") ?? Callback(e, "getLabel") as string ?? "";
        }

        /// <summary>The buttons of a dynamic menu, from its getContent XML.</summary>
        private static IEnumerable<XElement> MenuContent(XElement menu)
        {
            string xml = Callback(menu, "getContent") as string;
            if (string.IsNullOrEmpty(xml)) return Enumerable.Empty<XElement>();
            return XDocument.Parse(xml).Root.Descendants().Where(d => d.Attribute("id") != null);
        }

        private static void PrintRibbon()
        {
            foreach (var tab in _ui.Descendants().Where(d => d.Name.LocalName == "tab"))
            {
                Console.WriteLine("[" + Label(tab) + "]");
                foreach (var group in tab.Elements().Where(d => d.Name.LocalName == "group"))
                {
                    if (!Visible(group)) continue;
                    Console.WriteLine("  " + Label(group) + " (" + (string)group.Attribute("id") + ")");
                    foreach (var c in group.Descendants().Where(d => d.Attribute("id") != null))
                    {
                        if (!Visible(c) || c.Ancestors().Any(a => a != group && a.Ancestors().Contains(group) && !Visible(a))) continue;
                        string mark = c.Attribute("getImage") != null && Callback(c, "getImage") != null ? " *" : "";
                        string indent = new string(' ', 2 * c.Ancestors().TakeWhile(a => a != group).Count() + 4);
                        Console.WriteLine(indent + Label(c) + " (" + (string)c.Attribute("id") + ")" + mark);
                        if (c.Name.LocalName == "dynamicMenu")
                            foreach (var b in MenuContent(c))
                                Console.WriteLine(indent + "  " + Label(b) + " (" + (string)b.Attribute("id") + ")");
                    }
                }
            }
        }

        /// <summary>Finds the control by id, in the XML or in a dynamic menu's content, and calls its onAction.</summary>
        private static void Click(string id)
        {
            var all = _ui.Descendants().Where(d => (string)d.Attribute("id") == id).ToList();
            if (all.Count == 0)
                foreach (var menu in _ui.Descendants().Where(d => d.Name.LocalName == "dynamicMenu"))
                    all.AddRange(MenuContent(menu).Where(d => (string)d.Attribute("id") == id));
            var control = all.FirstOrDefault(d => d.Attribute("onAction") != null);
            if (control != null) { Callback(control, "onAction"); return; }
            // An id with no control of its own (one the market runs, e.g. btnContactFeedback) goes
            // to the ribbon's onAction callback, as the market's run does.
            var any = _ui.Descendants().FirstOrDefault(d => d.Attribute("onAction") != null);
            Console.WriteLine("(" + id + " is not on the ribbon: calling " + (string)any.Attribute("onAction") + " with it)");
            Call((string)any.Attribute("onAction"), new Control { Id = id });
        }
    }
}
