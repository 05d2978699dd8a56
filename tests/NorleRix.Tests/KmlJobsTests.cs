/*
 * Checks the KML that the KmlActions jobs write to the temp folder: points for valid rows, sector
 * arcs sized from height and tilt, coverage circles of an asked radius, and the column detection
 * of KmlGenerator.AnalyzeColumns. Sites, K and Ring are shared with the Aowei tests, which run the
 * same jobs through omap. Geometry is measured from the site with GeoCalculator distances and
 * azimuths, within half a metre.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NorleRix.Core;
using NorleRix.Features;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class KmlJobsTests
    {
        /// <summary>
        /// The KML 2.2 namespace. Every element lookup needs it, or Descendants finds nothing.
        /// </summary>
        internal static readonly XNamespace K = "http://www.opengis.net/kml/2.2";

        /// <summary>A sheet of sites, the second row with a bad longitude, all selected.</summary>
        internal static void Sites()
        {
            // A&B checks that the ampersand survives escaping and is read back intact. C's
            // longitude "x" makes every job skip that row, which leaves A and D.
            var ws = Sheet(Row("站名", "经度", "纬度", "方位角", "频段", "挂高", "下倾", "垂直波宽"),
                Row("A&B", 116.0, 39.0, 350.0, "L1800", 30.0, 6.0, 6.0),
                Row("C", "x", 39.1, 90.0, "L1800", 30.0, 6.0, 6.0),
                Row("D", 116.2, 39.2, 120.0, "N78", 40.0, 2.0, 6.0));
            Select(ws, 1, 1, 4, 8);
        }

        /// <summary>Runs a job with its shell opener, which Mono refuses, and returns the KML it left in %TEMP%.</summary>
        static XElement[] Written(Action job, params string[] answers)
        {
            var since = DateTime.Now;
            try { Run(job, answers); } catch (System.ComponentModel.Win32Exception) { }
            // Takes the newest TableGIS file written since the job started, which skips files from
            // earlier runs. Last throws if the job wrote none.
            var f = new DirectoryInfo(Path.GetTempPath()).GetFiles("TableGIS_*.kml").Where(x => x.LastWriteTime >= since).OrderBy(x => x.LastWriteTime).Last();
            return XDocument.Load(f.FullName).Descendants(K + "Placemark").ToArray();
        }

        internal static (double lng, double lat)[] Ring(XElement placemark)
        {
            // Coordinates are space-separated lng,lat,alt triples in invariant culture; the
            // altitude is dropped.
            return placemark.Descendants(K + "coordinates").Single().Value.Split(' ').Select(p => p.Split(','))
                .Select(a => (double.Parse(a[0], CultureInfo.InvariantCulture), double.Parse(a[1], CultureInfo.InvariantCulture))).ToArray();
        }

        [Fact]
        public void GoogleOpen_WritesOnePointPerValidRow()
        {
            Sites();
            var pms = Written(() => KmlActions.GoogleOpenKML());
            Assert.Equal(new[] { "A&B", "D" }, pms.Select(p => (string)p.Element(K + "name")));
            // Points are written with seven decimals and altitude 0.
            Assert.Equal("116.2000000,39.2000000,0", pms[1].Descendants(K + "coordinates").Single().Value);
            // A sheet with no name column still gives a point.
            Select(Sheet(Row("经度", "纬度", "方位角"), Row(116.4, 39.9, 30.0)), 1, 1, 2, 3);
            Assert.Equal("116.4000000,39.9000000,0", Written(() => KmlActions.GoogleOpenKML()).Single().Descendants(K + "coordinates").Single().Value);
        }

        [Fact]
        public void Sector_ArcAtCoverageDistanceWithinBeam()
        {
            Sites();
            var pms = Written(() => KmlActions.GenerateSectorKML());
            // A: 30 m / tan(6° − 6°/2); D: tilt below half the beam gives 500. Beam 65° by default.
            var sites = new[] { (116.0, 39.0, 350.0, 30 / Math.Tan(3 * Math.PI / 180)), (116.2, 39.2, 120.0, 500.0) };
            Assert.Equal(2, pms.Length);
            for (int i = 0; i < 2; i++)
            {
                var (lng, lat, az, dist) = sites[i];
                var ring = Ring(pms[i]);
                // The ring holds the site, 17 arc points, and the site again to close it.
                Assert.Equal(19, ring.Length);
                Assert.Equal((lng, lat), ring[0]);
                Assert.Equal((lng, lat), ring[18]);
                var arc = ring.Skip(1).Take(17).ToArray();
                foreach (var p in arc) Assert.InRange(GeoCalculator.CalculateDistance(lng, lat, p.lng, p.lat), dist - 0.5, dist + 0.5);
                // Maps the bearing difference into [-180, 180). For az 350 and a point at bearing
                // 317.5: (317.5 − 350 + 540) % 360 − 180 = −32.5.
                var offs = arc.Select(p => (GeoCalculator.CalculateAzimuth(lng, lat, p.lng, p.lat) - az + 540) % 360 - 180).ToArray();
                // The arc runs from −32.5° to +32.5°, half the 65° beam on each side, in 16 steps
                // of about 4.06°.
                Assert.InRange(offs.First(), -32.6, -32.4);
                Assert.InRange(offs.Last(), 32.4, 32.6);
            }
            // A is L1800 and D is N78, and the two must get different styles.
            Assert.NotEqual((string)pms[0].Element(K + "styleUrl"), (string)pms[1].Element(K + "styleUrl"));
        }

        [Fact]
        public void CoverageCircle_AsksRadius()
        {
            Sites();
            // "1200" answers the radius prompt, in metres as the distance checks show.
            var pms = Written(() => KmlActions.GenerateCoverageCircleKML(), "1200");
            Assert.Equal(2, pms.Length);
            var ring = Ring(pms[1]);
            Assert.Equal(ring.First(), ring.Last());
            foreach (var p in ring) Assert.InRange(GeoCalculator.CalculateDistance(116.2, 39.2, p.lng, p.lat), 1199.5, 1200.5);
            // With the closing duplicate skipped, 72 distinct bearings mean one point every 5°.
            Assert.Equal(72, ring.Skip(1).Select(p => Math.Round(GeoCalculator.CalculateAzimuth(116.2, 39.2, p.lng, p.lat))).Distinct().Count());
        }

        [Fact]
        public void Sector_HeaderWithoutLngLat_SaysSo()
        {
            Select(Sheet(Row("站名", "x", "y", "方位角"), Row("A", 116.0, 39.0, 30.0)), 1, 1, 2, 4);
            Assert.Contains(Run(() => KmlActions.GenerateSectorKML()), s => s.Contains("无法识别经纬度列"));
        }

        [Fact]
        public void AnalyzeColumns_WholeWordsFirstColumnOneKeyEach()
        {
            // lng=3 comes from Longitude, so the later "lng" at index 7 is ignored because the
            // first match wins. "Plate" contains the letters of "lat" but isn't taken, since only
            // whole words match. The number at index 8 is skipped.
            var m = KmlGenerator.AnalyzeColumns(new object[] { "小区频段", "Plate", "Latitude", "Longitude", "AZ", "Site Name", "总下倾", "lng", 116.0 });
            // Keys are sorted ordinally so the compared string is fixed.
            Assert.Equal("azimuth=4 band=0 lat=2 lng=3 name=5 totalTilt=6", string.Join(" ", m.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value)));
            // A row of values with no header words yields an empty map.
            Assert.Empty(KmlGenerator.AnalyzeColumns(new object[] { 116.3, "39.9", null }));
        }
    }
}
