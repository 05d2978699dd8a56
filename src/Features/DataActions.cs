/*
 * Excel worksheet tools driven by the current selection or workbook. The sheet-building tools
 * (merge and split) collect rows as object arrays and hand them to NewSheet, which picks a free
 * sheet name and writes the whole block at once. The cell-by-cell converters pass a lambda to
 * DmsActions.ProcessDmsConversion and mark an unreadable cell by throwing. CompareCols and
 * PhoneCheck build tab- and newline-separated text themselves so it pastes back in the selection's
 * shape. MoneyUpper relies on IntegerUpper for the whole-yuan part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using NorleRix.ExcelIntegration;
using NorleRix.UI;

namespace NorleRix.Features
{
    /// <summary>
    /// 数据工具：合并工作表、两列对比、按列拆分、身份证解析、手机号校验、正则提取、日期工具、金额大写、随机数据。
    /// 逐格转换的工具沿用 DmsActions 的流程：结果复制到剪贴板，读不懂的值写作“格式错误”。
    /// </summary>
    internal static class DataActions
    {
        /// <summary>ISO 7064 MOD 11-2 weights of the first 17 digits, and the check character for each remainder.</summary>
        private static readonly int[] IdWeights = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
        /// <summary>
        /// Indexed by the weighted sum mod 11: remainder 0 gives 1 and remainder 2 gives X.
        /// </summary>
        private const string IdCheckChars = "10X98765432";
        /// <summary>
        /// DateTools tries these formats in order. M and d accept one or two digits.
        /// </summary>
        private static readonly string[] DateFormats = { "yyyy/M/d", "yyyy-M-d", "yyyy.M.d", "yyyyMMdd", "yyyy年M月d日" };
        /// <summary>
        /// The index equals the digit value, so UpperDigits[7] is 柒.
        /// </summary>
        private const string UpperDigits = "零壹贰叁肆伍陆柒捌玖";

        /// <summary>合并工作表：各表已用区域上下拼接到新表，首列为来源表名，表头只取第一个表的首行。</summary>
        public static void MergeSheets()
        {
            Workbook wb = SelectionHelper.GetApp().ActiveWorkbook;
            var sheets = new List<Worksheet>();
            var blocks = new List<object[,]>();
            foreach (Worksheet ws in wb.Worksheets)
            {
                // Value2 returns a 2-D array for a multi-cell range but a single object for one
                // cell.
                object val = ws.UsedRange.Value2;
                // An empty sheet's used range is a single blank A1.
                if (val == null) continue;
                sheets.Add(ws);
                // A one-cell sheet is wrapped into a 1x1 array so the copy loop treats every sheet
                // alike.
                blocks.Add(val as object[,] ?? new object[,] { { val } });
            }
            if (sheets.Count < 2)
            {
                MessageBox.Show("至少需要两个有数据的工作表才能合并！", "TableGIS");
                return;
            }

            var rows = new List<object[]>();
            for (int i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i];
                // The first sheet's first row is the header; every other first row is skipped.
                for (int r = i == 0 ? 0 : 1; r < b.GetLength(0); r++)
                {
                    // One extra leading column holds the source sheet name. Sheets of different
                    // widths are padded later by NewSheet.
                    var row = new object[b.GetLength(1) + 1];
                    row[0] = r == 0 ? "来源表" : sheets[i].Name;
                    for (int c = 0; c < b.GetLength(1); c++)
                        row[c + 1] = b[b.GetLowerBound(0) + r, b.GetLowerBound(1) + c];
                    rows.Add(row);
                }
            }
            string name = NewSheet(wb, "合并结果", rows).Name;
            // rows.Count - 1 leaves out the header row.
            MessageBox.Show($"合并完成！\n共合并 {sheets.Count} 个工作表，{rows.Count - 1} 行数据。\n结果已写入工作表「{name}」。", "TableGIS");
        }

        /// <summary>两列对比：逐行比较两列去掉首尾空白后的文本。</summary>
        public static void CompareCols()
        {
            var data = ReadOrWarn();
            if (data == null) return;
            if (data.GetLength(1) != 2)
            {
                MessageBox.Show("请选择两列数据进行对比！", "TableGIS");
                return;
            }
            int same = 0;
            var lines = new List<string>();
            for (int r = 0; r < data.GetLength(0); r++)
            {
                // Convert.ToString turns an empty cell into an empty string, so two blank cells
                // count as the same.
                bool eq = Convert.ToString(data[r, 0]).Trim() == Convert.ToString(data[r, 1]).Trim();
                if (eq) same++;
                lines.Add(eq ? "相同" : "不同");
            }
            ClipboardHelper.CopyAndNotify(string.Join("\n", lines),
                $"两列对比完成！\n相同 {same} 行，不同 {lines.Count - same} 行。\n结果已复制到剪贴板，请直接粘贴。");
        }

        /// <summary>按列拆分：首行为表头，按首列的值把各行分到以该值命名的新表。</summary>
        public static void SplitByCol()
        {
            var data = ReadOrWarn();
            if (data == null) return;
            int rows = data.GetLength(0), cols = data.GetLength(1);
            if (rows < 2)
            {
                MessageBox.Show("请选择包含表头和数据的区域！", "TableGIS");
                return;
            }
            // The header row becomes the first row of every group.
            var header = Enumerable.Range(0, cols).Select(c => data[0, c]).ToArray();
            var groups = new Dictionary<string, List<object[]>>();
            var order = new List<string>();
            for (int r = 1; r < rows; r++)
            {
                // Characters a sheet name cannot hold become "_", and Excel allows at most 31.
                string key = Regex.Replace(Convert.ToString(data[r, 0]).Trim(), @"[\\/?*\[\]:]", "_");
                if (key.Length == 0) key = "空白";
                if (key.Length > 31) key = key.Substring(0, 31);
                // The order list keeps first-seen order, so sheets are created in the order their
                // values first appear. Values sharing the same first 31 characters after cleanup
                // land in one group. Values that differ only in case form separate groups, and
                // NewSheet gives the later one a numbered name.
                if (!groups.ContainsKey(key))
                {
                    groups[key] = new List<object[]> { header };
                    order.Add(key);
                }
                groups[key].Add(Enumerable.Range(0, cols).Select(c => data[r, c]).ToArray());
            }
            Workbook wb = SelectionHelper.GetApp().ActiveWorkbook;
            foreach (string key in order) NewSheet(wb, key, groups[key]);
            MessageBox.Show($"按列拆分完成！\n共拆分为 {order.Count} 个工作表。", "TableGIS");
        }

        /// <summary>身份证解析：出生日期、性别、年龄、校验结果，四列以制表符分隔。</summary>
        public static void IdCardParse()
        {
            DmsActions.ProcessDmsConversion(val =>
            {
                // Upper-casing lets a lowercase x check character match.
                string s = val.ToString().Trim().ToUpperInvariant();
                bool longId = Regex.IsMatch(s, @"^[0-9]{17}[0-9X]$");
                // A 15-digit old number holds yyMMdd of the 1900s and has no check digit.
                if (!longId && !Regex.IsMatch(s, @"^[0-9]{15}$")) throw new FormatException();
                // The birth date starts at index 6: eight digits in the 18-digit form, or six
                // digits prefixed with 19 in the old form. An impossible date makes ParseExact
                // throw FormatException, so it is handled like a bad pattern.
                DateTime birth = DateTime.ParseExact(longId ? s.Substring(6, 8) : "19" + s.Substring(6, 6), "yyyyMMdd", CultureInfo.InvariantCulture);
                // The digit before the check character decides sex: index 16, or index 14 in the
                // old form. Odd means male.
                string sex = (s[longId ? 16 : 14] - '0') % 2 == 1 ? "男" : "女";
                DateTime today = DateTime.Today;
                // One year is subtracted while this year's birthday is still ahead. For example,
                // someone born in June gets one year less than the year difference when the tool
                // runs in March.
                int age = today.Year - birth.Year - (today < birth.AddYears(today.Year - birth.Year) ? 1 : 0);
                string check = "";
                if (longId)
                {
                    int sum = 0;
                    // Each of the first 17 digits is multiplied by its weight, and the sum mod 11
                    // selects the expected check character.
                    for (int i = 0; i < 17; i++) sum += (s[i] - '0') * IdWeights[i];
                    check = IdCheckChars[sum % 11] == s[17] ? "有效" : "校验码错误";
                }
                // The four values are tab-separated so they paste into four adjacent columns. The
                // old form leaves the check column empty.
                return $"{birth:yyyy-MM-dd}\t{sex}\t{age}\t{check}";
            }, "身份证解析");
        }

        /// <summary>手机号校验：去掉空格、横线和开头的 +86/86 后，1 开头、第二位 3–9 的 11 位数字为有效。</summary>
        public static void PhoneCheck()
        {
            var data = ReadOrWarn();
            if (data == null) return;
            int valid = 0, invalid = 0;
            var lines = new List<string>();
            for (int r = 0; r < data.GetLength(0); r++)
            {
                var cells = new string[data.GetLength(1)];
                for (int c = 0; c < cells.Length; c++)
                {
                    // Empty cells stay blank and are counted as neither valid nor invalid.
                    if (data[r, c] == null) { cells[c] = ""; continue; }
                    // Spaces and hyphens are dropped first, so a number written in 3-4-4 groups
                    // joins into 11 digits. The pattern then allows an optional 86 or +86 before
                    // the leading 1.
                    string s = Regex.Replace(data[r, c].ToString(), @"[\s\-]", "");
                    bool ok = Regex.IsMatch(s, @"^(\+?86)?1[3-9][0-9]{9}$");
                    if (ok) valid++; else invalid++;
                    cells[c] = ok ? "有效" : "无效";
                }
                lines.Add(string.Join("\t", cells));
            }
            ClipboardHelper.CopyAndNotify(string.Join("\n", lines),
                $"手机号校验完成！\n有效 {valid} 个，无效 {invalid} 个。\n结果已复制到剪贴板，请直接粘贴。");
        }

        /// <summary>正则提取：每格的全部匹配以“;”连接。</summary>
        public static void RegexExtract()
        {
            // The selection is checked first so the user is not asked for a pattern when nothing
            // is selected.
            if (ReadOrWarn() == null) return;
            string pattern = InputDialog.Show("正则提取", "请输入正则表达式（每个单元格的所有匹配以 ; 连接）：", "");
            if (string.IsNullOrEmpty(pattern)) return;
            Regex rx;
            // An invalid pattern is reported once here rather than failing in every cell.
            try { rx = new Regex(pattern); }
            catch (ArgumentException ex)
            {
                MessageBox.Show("正则表达式无效：" + ex.Message, "TableGIS");
                return;
            }
            DmsActions.ProcessDmsConversion(
                val => string.Join(";", rx.Matches(val.ToString()).Cast<Match>().Select(m => m.Value)), "正则提取");
        }

        /// <summary>日期工具：日期序列号或常见日期文字统一为 yyyy-MM-dd。</summary>
        public static void DateTools()
        {
            DmsActions.ProcessDmsConversion(val =>
            {
                DateTime d;
                // Text forms come first, so a number cell such as 20240105 reads as yyyyMMdd, not as a serial.
                if (!DateTime.TryParseExact(val.ToString().Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                {
                    // Only a numeric cell may fall back to a date serial. Text that matches no
                    // format throws and is marked as a format error.
                    if (!(val is double serial)) throw new FormatException();
                    d = DateTime.FromOADate(serial);
                }
                return d.ToString("yyyy-MM-dd");
            }, "日期工具");
        }

        /// <summary>金额大写：如 1005.07 → 壹仟零伍元零柒分。</summary>
        public static void MoneyUpper()
        {
            DmsActions.ProcessDmsConversion(val =>
            {
                // Numeric cells are used as they are. Text is parsed with the current culture and
                // throws on bad input.
                double d = val is double dv ? dv : double.Parse(val.ToString().Trim());
                // Rounding happens in decimal, to two places and half away from zero, so the digit
                // arithmetic below is exact.
                decimal m = Math.Round((decimal)d, 2, MidpointRounding.AwayFromZero);
                string sign = m < 0 ? "负" : "";
                m = Math.Abs(m);
                long yuan = (long)Math.Truncate(m);
                // After that rounding, cents is always 0..99.
                int cents = (int)((m - yuan) * 100);
                string s = sign + IntegerUpper(yuan) + "元";
                // Whole amounts end with 整. For example, 100 gives 壹佰元整.
                if (cents == 0) return s + "整";
                int jiao = cents / 10, fen = cents % 10;
                // A zero jiao with a non-zero fen writes 零 between 元 and the fen. 12.30 gives
                // 壹拾贰元叁角 with no 整, because only cents == 0 adds it.
                s += jiao > 0 ? UpperDigits[jiao] + "角" : "零";
                return fen > 0 ? s + UpperDigits[fen] + "分" : s;
            }, "金额大写");
        }

        /// <summary>随机数据：按“最小值,最大值”给每个选中单元格写入随机整数。</summary>
        public static void RandomData()
        {
            var range = SelectionHelper.GetApp().Selection as Range;
            if (range == null)
            {
                MessageBox.Show("请先选择数据区域！", "TableGIS");
                return;
            }
            string input = InputDialog.Show("随机数据", "请输入随机整数的范围：最小值,最大值", "1,100");
            if (input == null) return;
            // Both ASCII and full-width commas separate the two numbers.
            var parts = input.Split(',', '，');
            int min, max;
            if (parts.Length != 2 || !int.TryParse(parts[0].Trim(), out min) || !int.TryParse(parts[1].Trim(), out max) || min > max)
            {
                MessageBox.Show("输入格式错误！请按“最小值,最大值”输入，且最小值不大于最大值。", "TableGIS");
                return;
            }
            var rnd = new Random();
            int count = 0;
            // Each area of a multi-area selection gets its own array, because one Value2
            // assignment covers only a contiguous block.
            foreach (Range area in range.Areas)
            {
                var arr = new object[area.Rows.Count, area.Columns.Count];
                for (int r = 0; r < arr.GetLength(0); r++)
                    for (int c = 0; c < arr.GetLength(1); c++)
                        arr[r, c] = (double)(min + (long)(rnd.NextDouble() * ((long)max - min + 1)));
                area.Value2 = arr;
                count += arr.Length;
            }
            MessageBox.Show($"已填充 {count} 个随机整数（{min} ~ {max}）。", "TableGIS");
        }

        private static object[,] ReadOrWarn()
        {
            var data = SelectionHelper.ReadSelection();
            if (data == null)
                MessageBox.Show("请先选择数据区域！", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return data;
        }

        /// <summary>Adds a sheet after the last one, named name (name2, name3 … when taken), holding the rows from A1.</summary>
        private static Worksheet NewSheet(Workbook wb, string name, List<object[]> rows)
        {
            // Sheet names are compared ignoring case, because Excel treats names that differ only
            // in case as the same.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Worksheet s in wb.Worksheets) taken.Add(s.Name);
            string free = name;
            for (int i = 2; taken.Contains(free); i++)
                free = name.Substring(0, Math.Min(name.Length, 31 - i.ToString().Length)) + i;

            var ws = (Worksheet)wb.Worksheets.Add(After: wb.Worksheets[wb.Worksheets.Count]);
            ws.Name = free;
            // Callers always pass at least one row, which Max needs. The array takes the widest
            // row's length, and shorter rows leave null cells that write as blanks.
            int cols = rows.Max(r => r.Length);
            var arr = new object[rows.Count, cols];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++) arr[r, c] = rows[r][c];
            ((Range)ws.Cells[1, 1]).Resize[rows.Count, cols].Value2 = arr;
            return ws;
        }

        /// <summary>Whole yuan in capitals, four digits a section (万, 亿, 万亿); one 零 stands for each run of skipped digits.</summary>
        private static string IntegerUpper(long n)
        {
            // Zero has no non-zero digit to write, so it is spelled out directly.
            if (n == 0) return "零";
            // Amounts of 10^16 yuan or more would need more than the four sections, so they are
            // rejected as format errors.
            if (n >= 10000000000000000) throw new FormatException();
            string[] places = { "", "拾", "佰", "仟" }, sections = { "", "万", "亿", "万亿" };
            var sb = new StringBuilder();
            bool zero = false;
            for (int g = 3; g >= 0; g--)
            {
                // g picks four-digit groups from the top. For 100000001, g=2 gives 1, g=1 gives 0
                // and g=0 gives 1.
                int part = (int)(n / (long)Math.Pow(10000, g) % 10000);
                // A zero group adds no section word. It only records that a 零 is owed, and only if
                // something was already written.
                if (part == 0) { zero = sb.Length > 0; continue; }
                for (int p = 3; p >= 0; p--)
                {
                    int d = part / (int)Math.Pow(10, p) % 10;
                    // The same rule applies inside a group: leading zeros write nothing and inner
                    // runs of zeros collapse to one 零. So 1005 gives 壹仟零伍 and 100000001 gives
                    // 壹亿零壹.
                    if (d == 0) { zero = sb.Length > 0; continue; }
                    if (zero) sb.Append('零');
                    zero = false;
                    sb.Append(UpperDigits[d]).Append(places[p]);
                }
                // The section word follows each non-zero group.
                sb.Append(sections[g]);
            }
            return sb.ToString();
        }
    }
}
