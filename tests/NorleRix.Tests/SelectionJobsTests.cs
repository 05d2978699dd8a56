/*
 * Tests selection actions that read the selected cells and put their results on the clipboard or
 * back into cells: distance and azimuth, coordinate conversion, degrees-minutes-seconds, unique
 * values, whitespace cleanup, number conversion and elevation lookup. A row that does not parse
 * yields an error entry in its place, so the output lines stay aligned with the input rows.
 */
using System;
using System.Linq;
using NorleRix.Core;
using NorleRix.Features;
using Microsoft.Office.Interop.Excel;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class SelectionJobsTests
    {
        [Fact]
        public void DistanceAzimuth_CopiesOneLinePerRow()
        {
            // Columns are lon1, lat1, lon2, lat2. Row 1 goes one degree due north, about 111 km at
            // azimuth 0.00. Row 3 goes one degree east at latitude 39, where the azimuth is 89.69
            // rather than 90.
            var ws = Sheet(Row(116.0, 39.0, 116.0, 40.0), Row("经度1", 39.0, 117.0, 39.0), Row(116.0, 39.0, 117.0, 39.0));
            Select(ws, 1, 1, 3, 4);
            ClearClipboard();
            var seen = Run(TableCalcActions.CalculateDistanceAzimuth);
            // There is no trailing newline, so three rows split into exactly three lines.
            var lines = Clipboard.Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("111", lines[0]);
            Assert.EndsWith("\t0.00", lines[0]);
            Assert.Equal("格式错误", lines[1]);
            Assert.EndsWith("\t89.69", lines[2]);
            Assert.Contains(seen, s => s.Contains("成功 2 行"));
        }

        [Fact]
        public void DistanceAzimuth_NeedsFourColumns()
        {
            // Three columns are refused, and the clipboard stays null.
            Select(Sheet(Row(116.0, 39.0, 116.0)), 1, 1, 1, 3);
            ClearClipboard();
            Assert.Contains("请选择 4 列数据", Run(TableCalcActions.CalculateDistanceAzimuth)[0]);
            Assert.Null(Clipboard);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void Coordinates_ConvertInChinaKeepOthersAndBlankLines(int job)
        {
            var actions = new Action[] { CoordActions.GpsToBaidu, CoordActions.GpsToGaode, CoordActions.GaodeToGps, CoordActions.BaiduToGps };
            // The job index picks both the action and the converter method that computes the
            // expected values.
            var convert = new Func<double, double, (double, double)>[] { CoordinateConverter.Wgs84ToBd09, CoordinateConverter.Wgs84ToGcj02, CoordinateConverter.Gcj02ToWgs84, CoordinateConverter.Bd09ToWgs84 }[job];
            // Row 2 is blank and gives an empty line. Row 3 is text and gives an error. Row 4 lies
            // in Europe.
            var ws = Sheet(Row(116.397, 39.908), Row(null, null), Row("116.4E", 39.9), Row(2.35, 48.85));
            Select(ws, 1, 1, 4, 2);
            var (lon, lat) = convert(116.397, 39.908);
            var (plon, plat) = convert(2.35, 48.85);
            Run(actions[job]);
            Assert.Equal($"{lon:F6}\t{lat:F6}\n\n格式错误\n{plon:F6}\t{plat:F6}", Clipboard);
            // Checks that the conversion really moved the in-China point.
            Assert.NotEqual("116.397000", $"{lon:F6}");
            // For the two GCJ-02 jobs, the point outside China passes through unchanged.
            if (job == 1 || job == 2) Assert.EndsWith("\n2.350000\t48.850000", Clipboard);
        }

        [Fact]
        public void Dms_ConvertsBothWaysAndBack()
        {
            // 116.408472 gives 116°24'30.50": 0.408472×60 = 24.50832 minutes, and 0.50832×60 =
            // 30.4992 seconds, rounded to 30.50. A negative value keeps its sign even when the
            // degrees are 0.
            var ws = Sheet(Row(116.408472, 39.5), Row("东经", null), Row(-0.5, 0.0));
            Select(ws, 1, 1, 3, 2);
            Run(DmsActions.DecToDms);
            Assert.Equal("116°24'30.50\"\t39°30'0.00\"\n格式错误\t\n-0°30'0.00\"\t0°0'0.00\"", Clipboard);
            var back = Clipboard.Split('\n');
            // Writes the clipboard back into the cells, with empty text as null, so DmsToDec
            // restores six-decimal degrees.
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 2; c++)
                    ws.Cells[r + 1, c + 1] = back[r].Split('\t')[c] == "" ? null : back[r].Split('\t')[c];
            Run(DmsActions.DmsToDec);
            Assert.Equal("116.408472\t39.500000\n格式错误\t\n-0.500000\t0.000000", Clipboard);
        }

        [Fact]
        public void UniqueValues_VisibleTrimmedCaseSensitive()
        {
            // The hidden "B" row is skipped. " A " trims to a duplicate of "A", while "a" stays
            // distinct by case. The blank is dropped, and 3.0 appears as "3".
            var ws = Sheet(Row("A"), Row("B"), Row(" A "), Row("a"), Row(" "), Row(3.0));
            ws.HiddenRows.Add(2);
            Select(ws, 1, 1, 6, 1);
            var seen = Run(TableCalcActions.ExtractUniqueValues);
            Assert.Equal("A\na\n3", Clipboard);
            Assert.Contains("共 3 个唯一值", seen[0]);
            // A single selected cell is used alone.
            Select(ws, 1, 1, 1, 1);
            Run(TableCalcActions.ExtractUniqueValues);
            Assert.Equal("A", Clipboard);
        }

        [Fact]
        public void UniqueValues_RefusesMoreThan10000Rows()
        {
            var ws = Sheet(Row("A"));
            // A selection of 10001 rows is refused before anything is copied.
            Select(ws, 1, 1, 10001, 1);
            ClearClipboard();
            Assert.Contains("选择区域过大！", Run(TableCalcActions.ExtractUniqueValues)[0]);
            Assert.Null(Clipboard);
        }

        [Theory]
        [InlineData("trim", "a b\tc d\n\te\u200bf")]
        [InlineData("middle", " ab \tcd\n\t\u3000ef")]
        [InlineData("all", "ab\tcd\n\tef")]
        public void Whitespace_ThreeModesOnVisibleCells(string mode, string expected)
        {
            var ws = Sheet(Row(" a b ", "c d"), Row("x ", "y"), Row(null, "\u3000e\u200bf"));
            ws.HiddenRows.Add(2);
            Select(ws, 1, 1, 3, 2);
            Run(mode == "trim" ? WhitespaceActions.TrimWhitespace : mode == "middle" ? (Action)WhitespaceActions.RemoveMiddleWhitespace : WhitespaceActions.RemoveAllWhitespace);
            Assert.Equal(expected, Clipboard);
        }

        [Fact]
        public void ConvertToNumber_RewritesVisibleTextCountsSkipped()
        {
            // "1 234" becomes 1234 and " 5.5" with an ideographic space becomes 5.5. The hidden
            // row stays text, "abc" is skipped, the number 0.1+0.2 stays as it is, and the formula
            // cell keeps its formula.
            var ws = Sheet(Row("1 234", " 5.5\u3000"), Row("8", "x"), Row("abc", 0.1 + 0.2), Row(7.0));
            ((Range)ws.Cells[4, 1]).Formula = "=3+4";
            ws.HiddenRows.Add(2);
            Select(ws, 1, 1, 4, 2);
            var seen = Run(WhitespaceActions.ConvertToNumber);
            Assert.Equal(new object[] { 1234.0, 5.5, "8", "x", "abc", 0.1 + 0.2, 7.0 }, new[] { ws.Cells[1, 1], ws.Cells[1, 2], ws.Cells[2, 1], ws.Cells[2, 2], ws.Cells[3, 1], ws.Cells[3, 2], ws.Cells[4, 1] }.Select(c => ((Range)c).Value2));
            Assert.True((bool)((Range)ws.Cells[4, 1]).HasFormula);
            Assert.Contains("共 3 个单元格已转换", seen[0]);
            Assert.Contains("1 个非数字内容已跳过", seen[0]);
            // One selected cell converts that cell alone.
            ws.Cells[1, 1] = "42 ";
            // Selecting one cell elsewhere converts only that cell, so "42 " in A1 stays text.
            Select(ws, 3, 1, 1, 1);
            Run(WhitespaceActions.ConvertToNumber);
            Assert.Equal("42 ", ((Range)ws.Cells[1, 1]).Value2);
        }

        [Fact]
        public void Elevation_QueriesServiceKeepsRowsAligned()
        {
            // Row 2's longitude of 200 is invalid and is not sent. The two valid pairs go in a
            // single request, and the results return in row order.
            var ws = Sheet(Row(116.41, 39.91), Row(200.0, 30.0), Row("91.1", 29.6));
            Select(ws, 1, 1, 3, 2);
            using (var s = StartServices())
            {
                Run(ElevationAction.QueryElevation);
                Assert.Equal("44\n无效坐标\n3650", Clipboard);
                Assert.Contains(s.Output, l => l.Contains("/api.open-meteo.com/v1/elevation?latitude=39.91,29.6&longitude=116.41,91.1 -> 200"));
            }
        }

        [Fact]
        public void Elevation_RefusesOver100RowsAndReportsFailedService()
        {
            var ws = Sheet(Row(116.41, 39.91), Row("x", 1.0), Row(116.0, 40.0));
            // A selection of 101 rows is refused.
            Select(ws, 1, 1, 101, 2);
            Assert.Contains("最多支持 100 行", Run(ElevationAction.QueryElevation)[0]);
            string dead;
            // The services start and are disposed at once, keeping an address that no longer
            // answers, so every request fails.
            using (var s = StartServices()) dead = s.Base;
            Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", dead);
            try
            {
                Select(ws, 1, 1, 3, 2);
                var seen = Run(ElevationAction.QueryElevation);
                var lines = Clipboard.Split('\n');
                Assert.StartsWith("查询失败:", lines[0]);
                Assert.Equal("无效坐标", lines[1]);
                // Both valid rows carry the same failure text, the invalid row stays invalid, and
                // the summary counts 2 failed.
                Assert.Equal(lines[0], lines[2]);
                Assert.Contains("失败 2 行", seen[0]);
            }
            finally { Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", null); }
        }
    }
}
