using System;

namespace NorleRix.Features
{
    internal static class TelecomCalcActions
    {
        public static void DbmToWatt() { throw new NotImplementedException(); }
        public static void WattToDbm() { throw new NotImplementedException(); }
        public static void BinToDec() { throw new NotImplementedException(); }
        public static void OctToDec() { throw new NotImplementedException(); }
        public static void HexToDec() { throw new NotImplementedException(); }
        public static void DecToBin() { throw new NotImplementedException(); }
        public static void DecToOct() { throw new NotImplementedException(); }
        public static void DecToHex() { throw new NotImplementedException(); }
        public static void GbpsToMbps() { throw new NotImplementedException(); }
        public static void GbpsToKbps() { throw new NotImplementedException(); }
        public static void GbpsToMBps() { throw new NotImplementedException(); }
        public static void MbpsToGbps() { throw new NotImplementedException(); }
        public static void KbpsToGbps() { throw new NotImplementedException(); }
        public static void MBpsToGbps() { throw new NotImplementedException(); }
    }
}
