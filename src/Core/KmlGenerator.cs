/*
 * Turns spreadsheet rows into KML text. AnalyzeColumns maps header cells to field keys so a caller
 * can fill SectorSite objects, and CalcCoverageDistance can supply a radius from height and tilt.
 * Three generators then write points, sector wedges or fixed-radius circles, each placing its
 * placemarks between Begin and End. The polygon generators first call Styles, which writes one
 * style per distinct band and returns the band list; each Placemark's styleUrl uses its band's
 * index in that list. Offset computes every ring vertex on a sphere, and Coord formats it as
 * lng,lat,0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace NorleRix.Core
{
    /// <summary>
    /// KML 生成：表头识别、点、扇区和覆盖圆。偏移按 GeoCalculator 的球面（半径 6371000 米）计算。
    /// </summary>
    internal static class KmlGenerator
    {
        /// <summary>
        /// Mean earth radius in meters. Offset divides a distance by it to get the angular distance
        /// in radians.
        /// </summary>
        private const double EARTH_RADIUS = 6371000.0; // 米

        /// <summary>
        /// 表头关键字。中文按包含匹配，英文按整词匹配（"lat" 不命中 "plate" 这类词）；
        /// 一列只归一个键，站名放在最后，"小区频段" 归频段而不归站名。
        /// </summary>
        private static readonly (string key, string[] words)[] Columns =
        {
            ("lng", new[] { "经度", "lng", "lon", "longitude" }),
            ("lat", new[] { "纬度", "lat", "latitude" }),
            ("azimuth", new[] { "方位角", "azimuth", "az" }),
            ("band", new[] { "频段", "band" }),
            ("hBeamwidth", new[] { "水平波宽", "水平波瓣", "hbw" }),
            ("height", new[] { "挂高", "height" }),
            ("totalTilt", new[] { "下倾", "tilt" }),
            ("vBeamwidth", new[] { "垂直波宽", "垂直波瓣", "vbw" }),
            ("coverage", new[] { "覆盖距离", "coverage" }),
            ("name", new[] { "站名", "名称", "小区", "name", "site" }),
        };

        /// <summary>频段配色（KML 的 bbggrr），按频段首次出现的顺序取用。</summary>
        private static readonly string[] Palette = { "0000ff", "00ff00", "ff0000", "00ffff", "ff00ff", "ffff00", "0080ff", "ff0080" };

        /// <summary>
        /// 识别表头各列：返回键 -> 列号，每个键取第一个匹配的列（数字单元格不含关键字，不会匹配）。一列都不认识时返回空表。
        /// </summary>
        public static Dictionary<string, int> AnalyzeColumns(object[] header)
        {
            var map = new Dictionary<string, int>();
            var taken = new HashSet<int>();
            // The outer loop runs in Columns order, so an earlier key wins a column over a later
            // one. The taken set stops a claimed column from matching again.
            foreach (var (key, words) in Columns)
            {
                for (int c = 0; c < header.Length; c++)
                {
                    string text = header[c]?.ToString().Trim().ToLowerInvariant();
                    if (string.IsNullOrEmpty(text) || taken.Contains(c)) continue;
                    // Splitting on runs of non-letters turns "site lat (deg)" into the tokens
                    // site, lat and deg, so English words are compared as whole tokens.
                    var tokens = Regex.Split(text, "[^a-z]+");
                    // A word whose first char is ASCII must equal a whole token, while any other
                    // word only needs to occur inside the text. For a header "Site Lat", lat is
                    // checked before name, so that column becomes lat and name has to find another
                    // column.
                    if (words.Any(w => w[0] < 128 ? tokens.Contains(w) : text.Contains(w))) { map[key] = c; taken.Add(c); break; }
                }
            }
            return map;
        }

        public static string GenerateSimplePointKML(List<(string, double, double)> points)
        {
            var sb = Begin();
            foreach (var (name, lng, lat) in points)
                sb.Append("<Placemark><name>").Append(SecurityElement.Escape(name)).Append("</name><Point><coordinates>")
                  .Append(Coord(lng, lat)).Append("</coordinates></Point></Placemark>\n");
            return End(sb);
        }

        /// <summary>
        /// 每站一个扇形：站点、以方位角为中心（正北 0 度，顺时针）跨水平波宽、半径为覆盖距离的 segments 段圆弧、回到站点。
        /// </summary>
        public static string GenerateSectorKML(List<SectorSite> sites, double opacity, int segments)
        {
            var sb = Begin();
            var bands = Styles(sb, sites, opacity);
            foreach (var s in sites)
            {
                // The ring starts and ends at the site, so the polygon closes through the center
                // and draws a wedge rather than a bare arc.
                var ring = new List<string> { Coord(s.Lng, s.Lat) };
                // The loop runs segments + 1 times so both beam edges are included. Example:
                // azimuth 90, width 60 and segments 4 give bearings 60, 75, 90, 105 and 120.
                for (int i = 0; i <= segments; i++)
                    ring.Add(Offset(s, s.Azimuth - s.HBeamwidth / 2 + s.HBeamwidth * i / segments, s.CoverageDist));
                ring.Add(Coord(s.Lng, s.Lat));
                // Invariant culture keeps the decimal point a dot whatever the system locale.
                string desc = string.Format(CultureInfo.InvariantCulture, "方位角: {0}°\n水平波宽: {1}°\n挂高: {2} 米\n下倾: {3}°\n垂直波宽: {4}°\n频段: {5}\n覆盖距离: {6:F0} 米",
                    s.Azimuth, s.HBeamwidth, s.Height, s.TotalTilt, s.VBeamwidth, s.Band, s.CoverageDist);
                // A null band is looked up as the empty string, the same mapping Styles used, so
                // the index is always found.
                Polygon(sb, s.Name, desc, bands.IndexOf(s.Band ?? ""), ring);
            }
            return End(sb);
        }

        /// <summary>每站一个半径 radius 米的圆（72 段）。</summary>
        public static string GenerateCoverageCircleKML(List<SectorSite> sites, double radius, double opacity)
        {
            var sb = Begin();
            var bands = Styles(sb, sites, opacity);
            foreach (var s in sites)
            {
                var ring = new List<string>();
                // Bearings 0, 5, …, 360 give 73 points. The last point repeats the first, which
                // closes the ring without a center point.
                for (int i = 0; i <= 72; i++) ring.Add(Offset(s, i * 5.0, radius));
                Polygon(sb, s.Name, string.Format(CultureInfo.InvariantCulture, "半径: {0} 米\n频段: {1}", radius, s.Band), bands.IndexOf(s.Band ?? ""), ring);
            }
            return End(sb);
        }

        /// <summary>
        /// 主瓣下沿落地的距离（米）：height / tan(totalTilt − vBeamwidth/2)；该角不为正时为 500。
        /// </summary>
        public static double CalcCoverageDistance(double height, double totalTilt, double vBeamwidth)
        {
            // Worked example: height 30, tilt 9 and vertical width 6 give an angle of 6 degrees.
            // Its tangent is about 0.1051, so the distance is about 285 meters.
            double angle = totalTilt - vBeamwidth / 2;
            if (angle <= 0) return 500;
            return height / Math.Tan(angle * Math.PI / 180.0);
        }

        private static StringBuilder Begin()
        {
            return new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<kml xmlns=\"http://www.opengis.net/kml/2.2\">\n<Document>\n<name>TableGIS</name>\n");
        }

        private static string End(StringBuilder sb) { return sb.Append("</Document>\n</kml>\n").ToString(); }

        /// <summary>每个不同频段一个样式 band{i}：边线不透明，填充的 alpha 取自 opacity。返回频段列表。</summary>
        private static List<string> Styles(StringBuilder sb, List<SectorSite> sites, double opacity)
        {
            var bands = sites.Select(s => s.Band ?? "").Distinct().ToList();
            // Opacity 0..1 becomes a two-digit hex alpha. For example, 0.5 gives round(127.5) =
            // 128, written 80.
            string alpha = ((int)Math.Round(opacity * 255)).ToString("x2");
            for (int i = 0; i < bands.Count; i++)
            {
                // Colors cycle through the palette, so the ninth band reuses the first color.
                string bgr = Palette[i % Palette.Length];
                // KML colors are aabbggrr. The outline gets a fixed ff alpha and the fill gets the
                // computed alpha, both before the same color.
                sb.Append($"<Style id=\"band{i}\"><LineStyle><color>ff{bgr}</color><width>1</width></LineStyle><PolyStyle><color>{alpha}{bgr}</color></PolyStyle></Style>\n");
            }
            return bands;
        }

        private static void Polygon(StringBuilder sb, string name, string desc, int band, List<string> ring)
        {
            // Name and description come from cell text, so they are XML-escaped. Ring points are
            // joined with spaces, as the KML coordinates element expects.
            sb.Append("<Placemark><name>").Append(SecurityElement.Escape(name)).Append("</name><description>").Append(SecurityElement.Escape(desc))
              .Append("</description><styleUrl>#band").Append(band).Append("</styleUrl><Polygon><outerBoundaryIs><LinearRing><coordinates>")
              .Append(string.Join(" ", ring)).Append("</coordinates></LinearRing></outerBoundaryIs></Polygon></Placemark>\n");
        }

        /// <summary>从站点沿方位 bearing（度）走 dist 米到达的点（球面大圆）。</summary>
        private static string Offset(SectorSite s, double bearing, double dist)
        {
            // d is the angular distance on the sphere and b the bearing, both in radians.
            double d = dist / EARTH_RADIUS, b = bearing * Math.PI / 180.0;
            double f1 = s.Lat * Math.PI / 180.0, l1 = s.Lng * Math.PI / 180.0;
            // Great-circle destination formulas: f2 is the new latitude and l2 the new longitude.
            // Example: starting on the equator with bearing 90, 111195 meters is about one degree,
            // so longitude grows by about 1.
            double f2 = Math.Asin(Math.Sin(f1) * Math.Cos(d) + Math.Cos(f1) * Math.Sin(d) * Math.Cos(b));
            double l2 = l1 + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(f1), Math.Cos(d) - Math.Sin(f1) * Math.Sin(f2));
            return Coord(l2 * 180.0 / Math.PI, f2 * 180.0 / Math.PI);
        }

        private static string Coord(double lng, double lat)
        {
            // Seven decimals is roughly a centimeter of latitude. Altitude is always 0.
            return lng.ToString("F7", CultureInfo.InvariantCulture) + "," + lat.ToString("F7", CultureInfo.InvariantCulture) + ",0";
        }
    }
}
