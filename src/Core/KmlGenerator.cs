using System;
using System.Collections.Generic;

namespace NorleRix.Core
{
    internal static class KmlGenerator
    {
        public static Dictionary<string, int> AnalyzeColumns(object[] header) { throw new NotImplementedException(); }
        public static string GenerateSimplePointKML(List<(string, double, double)> points) { throw new NotImplementedException(); }
        public static string GenerateSectorKML(List<SectorSite> sites, double opacity, int segments) { throw new NotImplementedException(); }
        public static string GenerateCoverageCircleKML(List<SectorSite> sites, double radius, double opacity) { throw new NotImplementedException(); }
        public static double CalcCoverageDistance(double height, double totalTilt, double vBeamwidth) { throw new NotImplementedException(); }
    }
}
