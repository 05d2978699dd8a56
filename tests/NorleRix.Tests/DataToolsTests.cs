/*
 * Runs each DataActions tool on a sheet built by Host, answering its input dialogs, and checks
 * what it writes. Most tools put their output on the clipboard, one line per selected row with
 * cells joined by tabs, while their messages go to seen. MergeSheets, SplitByCol and RandomData
 * write to the workbook instead.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Xunit;
using static NorleRix.Features.DataActions;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class DataToolsTests
    {
        /// <summary>
        /// Messages of the latest Tool call joined by "|", read by the asserts after it.
        /// </summary>
        private static string seen;

        /// <summary>Runs the action on the selected rows (answering its dialogs) and returns the clipboard.</summary>
        private static string Tool(System.Action action, object[][] rows, params string[] answers)
        {
            var ws = Sheet(rows);
            // The selection spans every row and the widest row, so a short row still yields a cell
            // per column, as in RegexExtract where "c3" gives "3\t".
            Select(ws, 1, 1, rows.Length, rows.Max(r => r.Length));
            // Cleared first so the returned text cannot be left over from an earlier tool.
            ClearClipboard();
            seen = string.Join("|", Run(action, answers));
            return Clipboard;
        }

        private static object Cell(Workbook wb, string sheet, int r, int c)
        {
            return ((Range)((Worksheet)wb.Worksheets[sheet]).Cells[r, c]).Value2;
        }

        [Fact]
        public void MergeSheets_StacksSheetsUnderOneHeaderWithTheirNames()
        {
            Sheet(Row("名称", "值"), Row("a", 1.0));
            Assert.Contains("至少需要两个", string.Join("|", Run(MergeSheets)));

            var wb = Book(("A", new[] { Row("名称", "值"), Row("a", 1.0) }), ("B", new[] { Row("名称", "值"), Row("b", 2.0), Row("c", 3.0) }));
            Run(MergeSheets);
            var used = (object[,])((Worksheet)wb.Worksheets["合并结果"]).UsedRange.Value2;
            // Cast reads the 2-D Value2 array row by row: one header with the 来源表 source column in
            // front, then A's single row and B's two rows.
            Assert.Equal(new object[] { "来源表", "名称", "值", "A", "a", 1.0, "B", "b", 2.0, "B", "c", 3.0 }, used.Cast<object>());
            Run(MergeSheets);
            // A second merge keeps 合并结果 and adds 合并结果2 as the fourth sheet, after A, B and the
            // first result.
            Assert.Equal("合并结果2", ((Worksheet)wb.Worksheets[4]).Name);
        }

        [Fact]
        public void CompareCols_ComparesTrimmedTextOfExactlyTwoColumns()
        {
            // Cells are compared as trimmed text, so " a" equals "a" and the number 1.0 equals
            // "1".
            Assert.Equal("相同\n相同\n不同", Tool(CompareCols, new[] { Row(" a", "a"), Row(1.0, "1"), Row("x", "y") }));
            Assert.Contains("相同 2 行，不同 1 行", seen);
            Tool(CompareCols, new[] { Row("a", "a", "a") });
            Assert.Contains("请选择两列", seen);
        }

        [Fact]
        public void SplitByCol_MakesOneSheetPerValueWithTheHeader()
        {
            Tool(SplitByCol, new[] { Row("城市", "值"), Row("北京", 1.0), Row("a/b", 2.0), Row("北京", 3.0) });
            var wb = App.ActiveWorkbook;
            Assert.Contains("2 个工作表", seen);
            Assert.Equal(new object[] { "城市", "北京", "北京", 3.0 }, new[] { Cell(wb, "北京", 1, 1), Cell(wb, "北京", 2, 1), Cell(wb, "北京", 3, 1), Cell(wb, "北京", 3, 2) });
            // The value a/b gets the sheet a_b, because Excel sheet names cannot contain "/",
            // while the cell keeps a/b.
            Assert.Equal("a/b", Cell(wb, "a_b", 2, 1));
        }

        [Fact]
        public void IdCardParse_ChecksTheDigitAndReadsOldNumbers()
        {
            // Births on 1 January make the expected age the plain year difference on any day the
            // test runs.
            int y = DateTime.Today.Year;
            // Columns are birth date, sex, age and check result. 0037 and 0038 differ only in the
            // check digit. A lower-case x check digit is accepted. The 15-digit 110105900101002
            // reads year 90 as 1990 and has no check digit, so its last column is empty. Ten
            // digits give only 格式错误.
            Assert.Equal($"1990-01-01\t男\t{y - 1990}\t有效\n1990-01-01\t男\t{y - 1990}\t校验码错误\n1980-01-01\t女\t{y - 1980}\t有效\n1990-01-01\t女\t{y - 1990}\t\n格式错误",
                Tool(IdCardParse, new[] { Row("110105199001010037"), Row("110105199001010038"), Row("11010519800101018x"), Row("110105900101002"), Row("1101051990") }));
        }

        [Fact]
        public void PhoneCheck_DropsSeparatorsAndCountryCode()
        {
            // The number 8613912345678 loses its leading 86 and becomes 13912345678. 1380013800
            // has only ten digits.
            Assert.Equal("有效\t无效\n有效\t无效", Tool(PhoneCheck, new[] { Row("+86 138-0013-8000", "12345678901"), Row(8613912345678.0, "1380013800") }));
            Assert.Contains("有效 2 个，无效 2 个", seen);
        }

        [Fact]
        public void RegexExtract_JoinsMatchesAndRejectsABadPattern()
        {
            // Matches within one cell are joined with ";", and a cell without a match gives an
            // empty column.
            Assert.Equal("1;22\t\n3\t", Tool(RegexExtract, new[] { Row("a1b22", "xyz"), Row("c3") }, @"\d+"));
            Tool(RegexExtract, new[] { Row("a1") }, "(");
            Assert.Contains("正则表达式无效", seen);
        }

        [Fact]
        public void DateTools_ReadsSerialsAndCommonTexts()
        {
            // 45296 is the Excel serial of 2024-01-05. The number 20240105 is read as yyyymmdd,
            // not as a serial. Month 13 is refused.
            Assert.Equal(string.Join("\t", Enumerable.Repeat("2024-01-05", 7)) + "\t格式错误",
                Tool(DateTools, new[] { Row(45296.0, "2024/1/5", "2024-1-5", "2024.1.5", "20240105", 20240105.0, "2024年1月5日", "2024-13-01") }));
        }

        [Fact]
        public void MoneyUpper_WritesChineseCapitals()
        {
            // Zeros inside an amount collapse to one 零: 1005.07 gives 零伍元 and 零柒分, and 100000010
            // crosses the empty 万 group with a single 零. Whole amounts end in 整.
            Assert.Equal("壹仟贰佰叁拾肆元伍角\n壹佰元整\n壹仟零伍元零柒分\n零元整\n负壹拾万零叁元整\n壹亿零壹拾元整\n格式错误",
                Tool(MoneyUpper, new[] { Row(1234.5), Row("100"), Row(1005.07), Row(0.0), Row(-100003.0), Row(100000010.0), Row("x") }));
        }

        [Fact]
        public void RandomData_FillsTheRangeOrRefusesBadInput()
        {
            var ws = Sheet(Row(null, null), Row(null, null));
            Select(ws, 1, 1, 2, 2);
            Assert.Contains("4 个随机整数", string.Join("|", Run(RandomData, "5,7")));
            var cells = ((object[,])ws.UsedRange.Value2).Cast<double>().ToList();
            Assert.Equal(4, cells.Count);
            Assert.All(cells, v => Assert.Contains(v, new[] { 5.0, 6.0, 7.0 }));
            // The bounds 5,7 are inclusive, and a minimum above the maximum is refused.
            Assert.Contains("输入格式错误", string.Join("|", Run(RandomData, "7,5")));
        }
    }
}
