using System;

namespace NorleRix.Features
{
    internal static class AoweiActions
    {
        public static void AoweiPointFromSelection() { throw new NotImplementedException(); }
        public static void AoweiSectorFromSelection() { throw new NotImplementedException(); }
        public static void AoweiCircleFromSelection() { throw new NotImplementedException(); }
        public static void AoweiShowSettings() { throw new NotImplementedException(); }
        public static void AoweiClearTemp() { throw new NotImplementedException(); }
        public static void AoweiOmapJump() { throw new NotImplementedException(); }
    }
}
