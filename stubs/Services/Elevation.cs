// Stand-in for the elevation API (api.open-meteo.com): GET /v1/elevation?latitude=a,b&longitude=c,d
// gives {"elevation":[...]}, one value per pair, the elevation of the nearest sample point in
// data/elevation.csv; 400 {"error":true,"reason":...} when the lists differ in length or hold a
// value that is not a number.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Services
{
    [Hosts("api.open-meteo.com")]
    internal static class Elevation
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/v1/elevation") return null;
            if (!TryList(c["latitude"], out double[] lats) || !TryList(c["longitude"], out double[] lons))
                return Reply.Json(new { error = true, reason = "latitude and longitude must be numbers" }, 400);
            if (lats.Length != lons.Length)
                return Reply.Json(new { error = true, reason = "latitude and longitude must have the same number of elements" }, 400);
            var samples = File.ReadAllLines(Path.Combine(Program.Data, "elevation.csv"))
                .Where(l => l.Trim() != "" && !l.StartsWith("#"))
                .Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
            var elevation = lats.Select((lat, i) => samples.OrderBy(s =>
                Math.Pow(s[0] - lat, 2) + Math.Pow((s[1] - lons[i]) * Math.Cos(lat * Math.PI / 180), 2)).First()[2]).ToArray();
            return Reply.Json(new { elevation });
        }

        private static bool TryList(string text, out double[] values)
        {
            var parts = (text ?? "").Split(',');
            values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            return true;
        }
    }
}
