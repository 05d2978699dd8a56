/*
 * Checks the telecom unit converters by selecting one row of cells, running a conversion and
 * reading the tab-separated clipboard. Cells may be numbers or strings; an empty cell stays empty
 * and an unparseable one becomes the format-error text.
 */
using System.Collections.Generic;
using Xunit;
using static NorleRix.Features.TelecomCalcActions;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class UnitConvertTests
    {
        /// <summary>
        /// Holds the dialogs of the last Conv call so a test can inspect the summary message.
        /// </summary>
        private static List<string> seen;

        /// <summary>Runs the action on one selected row of cells and returns the clipboard.</summary>
        private static string Conv(System.Action action, params object[] cells)
        {
            Select(Sheet(Row(cells)), 1, 1, 1, cells.Length);
            ClearClipboard();
            seen = Run(action);
            return Clipboard;
        }

        [Fact]
        public void Power_FollowsTheSupertipFormulas()
        {
            // 30 dBm gives 1 W and 20 dBm gives 0.1 W; the summary counts one row and two
            // converted values, so the empty and bad cells are not counted.
            Assert.Equal("1\t0.1\t\t格式错误", Conv(DbmToWatt, 30.0, "20", null, "abc"));
            Assert.Contains(seen, s => s.Contains("dBm转瓦特完成！\n共 1 行，2 个值已转换"));
            Assert.Equal("30\t40\t格式错误", Conv(WattToDbm, 1.0, "10", 0.0));
        }

        [Fact]
        public void Base_TakesOnlyTheDigitsOfItsBase()
        {
            // The number 1101.0 is read by its digits as binary and gives 13, while "102" has a
            // digit outside base 2.
            Assert.Equal("10\t13\t格式错误", Conv(BinToDec, "1010", 1101.0, "102"));
            Assert.Equal("15", Conv(OctToDec, "17"));
            Assert.Equal("255\t255\t格式错误", Conv(HexToDec, "ff", "FF", "FG"));
            Assert.Equal("1010", Conv(DecToBin, 10.0));
            Assert.Equal("10", Conv(DecToOct, "8"));
            // Negative and fractional inputs are rejected.
            Assert.Equal("FF\t格式错误\t格式错误", Conv(DecToHex, 255.0, -1.0, "1.5"));
        }

        [Fact]
        public void Speed_UsesThousandsAnd125MBps()
        {
            Assert.Equal("1500", Conv(GbpsToMbps, 1.5));
            Assert.Equal("2000000", Conv(GbpsToKbps, 2.0));
            // 1 Gbps is 1000 Mbps, and dividing by 8 bits per byte gives 125 MB/s.
            Assert.Equal("125", Conv(GbpsToMBps, 1.0));
            Assert.Equal("0.1", Conv(MbpsToGbps, 100.0));
            Assert.Equal("1", Conv(KbpsToGbps, "1000000"));
            Assert.Equal("2", Conv(MBpsToGbps, 250.0));
        }
    }
}
