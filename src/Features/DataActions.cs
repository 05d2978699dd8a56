using System;

namespace NorleRix.Features
{
    internal static class DataActions
    {
        public static void MergeSheets() { throw new NotImplementedException(); }
        public static void CompareCols() { throw new NotImplementedException(); }
        public static void SplitByCol() { throw new NotImplementedException(); }
        public static void IdCardParse() { throw new NotImplementedException(); }
        public static void PhoneCheck() { throw new NotImplementedException(); }
        public static void RegexExtract() { throw new NotImplementedException(); }
        public static void DateTools() { throw new NotImplementedException(); }
        public static void MoneyUpper() { throw new NotImplementedException(); }
        public static void RandomData() { throw new NotImplementedException(); }
    }
}
