/*
 * Converts between decimal degrees and degree-minute-second text. DecToDms formats a number with
 * seconds to two decimals. DmsToDec reads the first three number groups from a string and
 * otherwise falls back to a plain decimal.
 */
using System;
using System.Text.RegularExpressions;

namespace NorleRix.Core
{
    /// <summary>
    /// 度分秒（DMS）↔ 十进制度（DD）转换器。
    /// </summary>
    internal static class DmsConverter
    {
        /// <summary>
        /// 十进制度 → 度分秒字符串。
        /// 示例：116.40000 → "116°24'0.00\""
        /// </summary>
        public static string DecToDms(double decNum)
        {
            // NaN yields the error text "格式错误" in place of a formatted value, so callers must
            // check for it.
            if (double.IsNaN(decNum))
                return "格式错误";

            // The sign is split off and the parts come from the absolute value. So -116.4 gives
            // "-116°24'0.00\"" rather than negative minutes.
            string sign = decNum < 0 ? "-" : "";
            double absVal = Math.Abs(decNum);
            int degree = (int)Math.Floor(absVal);
            double tmpMin = (absVal - degree) * 60;
            int minute = (int)Math.Floor(tmpMin);
            double second = (tmpMin - minute) * 60;
            // Seconds that round up to 60.00, e.g. from 30.4, carry into the minutes.
            if (Math.Round(second, 2) >= 60) { second = 0; if (++minute == 60) { minute = 0; degree++; } }
            // 秒保留两位小数
            return $"{sign}{degree}°{minute}'{second:F2}\"";
        }

        /// <summary>
        /// 度分秒字符串 → 十进制度。
        /// 支持格式：
        ///   纯数字：直接返回
        ///   "116°24'00.00\"" 或带非数字分隔符：通过正则匹配捡数字
        /// </summary>
        public static double DmsToDec(string dmsStr)
        {
            if (string.IsNullOrWhiteSpace(dmsStr))
                return double.NaN;

            // 取度、分、秒三组数字（秒可含小数）
            var match = Regex.Match(dmsStr, @"(-?\d+)[^\d]+(\d+)[^\d]+(\d+(\.\d+)?)");
            // Any run of non-digits separates the groups, so "116 24 36" and "116°24'36\"" both
            // match. Only the seconds group may carry a fraction.
            if (match.Success)
            {
                double d = double.Parse(match.Groups[1].Value);
                double m = double.Parse(match.Groups[2].Value);
                double s = double.Parse(match.Groups[3].Value);
                // The sign is read from the degree text, not from d, so "-0°30'0\"" gives -0.5
                // even though -0 parses as 0. "-116°24'36\"" gives -(116 + 0.4 + 0.01) = -116.41.
                return (match.Groups[1].Value.StartsWith("-") ? -1 : 1) * (Math.Abs(d) + m / 60 + s / 3600);
            }

            // 纯十进制度
            double plain;
            // Text holding a degree sign is never read as a plain decimal, so DMS text that fails
            // the pattern gives NaN.
            if (!dmsStr.Contains("°") && double.TryParse(dmsStr, out plain))
                return plain;

            return double.NaN;
        }
    }
}
