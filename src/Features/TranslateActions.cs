using System;

namespace NorleRix.Features
{
    internal static class TranslateActions
    {
        public static void Translate(string provider) { throw new NotImplementedException(); }
    }
}
