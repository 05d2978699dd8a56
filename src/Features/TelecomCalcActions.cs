using System;

namespace NorleRix.Features
{
    /// <summary>
    /// 单位转换：功率、进制、速率。每个非空单元格按 DmsActions 的方式转换，结果复制到剪贴板；
    /// 转换函数对读不懂的值抛出异常，该格写作“格式错误”且不计入已转换数。
    /// </summary>
    internal static class TelecomCalcActions
    {
        private const string Digits = "0123456789ABCDEF";

        public static void DbmToWatt() { Process(v => Format(Math.Pow(10, (Number(v) - 30) / 10)), "dBm转瓦特"); }

        public static void WattToDbm()
        {
            Process(v =>
            {
                double w = Number(v);
                // 0 W 和负数没有对数
                if (w <= 0) throw new FormatException();
                return Format(10 * Math.Log10(w) + 30);
            }, "瓦特转dBm");
        }

        public static void BinToDec() { Process(v => ToDec(v, 2), "二进制转十进制"); }
        public static void OctToDec() { Process(v => ToDec(v, 8), "八进制转十进制"); }
        public static void HexToDec() { Process(v => ToDec(v, 16), "十六进制转十进制"); }
        public static void DecToBin() { Process(v => FromDec(v, 2), "十进制转二进制"); }
        public static void DecToOct() { Process(v => FromDec(v, 8), "十进制转八进制"); }
        public static void DecToHex() { Process(v => FromDec(v, 16), "十进制转十六进制"); }

        // 1 Gbps = 1000 Mbps = 1,000,000 Kbps = 125 MB/s
        public static void GbpsToMbps() { Process(v => Format(Number(v) * 1000), "Gbps转Mbps"); }
        public static void GbpsToKbps() { Process(v => Format(Number(v) * 1000000), "Gbps转Kbps"); }
        public static void GbpsToMBps() { Process(v => Format(Number(v) * 125), "Gbps转MB/s"); }
        public static void MbpsToGbps() { Process(v => Format(Number(v) / 1000), "Mbps转Gbps"); }
        public static void KbpsToGbps() { Process(v => Format(Number(v) / 1000000), "Kbps转Gbps"); }
        public static void MBpsToGbps() { Process(v => Format(Number(v) / 125), "MB/s转Gbps"); }

        private static void Process(Func<object, string> converter, string actionName)
        {
            DmsActions.ProcessDmsConversion(converter, actionName);
        }

        /// <summary>A number cell as it is; text is parsed, and throws when it is not a number.</summary>
        private static double Number(object val)
        {
            return val is double d ? d : double.Parse(val.ToString().Trim());
        }

        /// <summary>15 significant digits hide the floating-point noise, e.g. 1.1 × 1000 gives 1100.</summary>
        private static string Format(double v)
        {
            return v.ToString("G15");
        }

        /// <summary>Reads the digits of the given base, either case for hex; any other character throws.</summary>
        private static string ToDec(object val, int radix)
        {
            string s = val.ToString().Trim().ToUpperInvariant();
            if (s.Length == 0) throw new FormatException();
            long n = 0;
            foreach (char ch in s)
            {
                int d = Digits.IndexOf(ch);
                if (d < 0 || d >= radix) throw new FormatException();
                n = checked(n * radix + d);
            }
            return n.ToString();
        }

        /// <summary>Whole numbers ≥ 0 only; hex comes out in upper case.</summary>
        private static string FromDec(object val, int radix)
        {
            double d = Number(val);
            if (d < 0 || d != Math.Floor(d)) throw new FormatException();
            return Convert.ToString(checked((long)d), radix).ToUpperInvariant();
        }
    }
}
