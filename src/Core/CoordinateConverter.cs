/*
 * Converts longitude/latitude pairs between WGS84, GCJ02 and BD09. Both GCJ02 routines compute the
 * same offset. TransformLat and TransformLon are evaluated on the point's distance from (105, 35),
 * then scaled into degrees by a latitude-dependent factor built from A and EE. The BD09 routines
 * treat the GCJ02 value as a polar point, adjust its radius and angle, and add fixed offsets. The
 * WGS84↔BD09 helpers chain the two steps through GCJ02. Only the GCJ02 steps skip points outside
 * the OutOfChina box.
 */
using System;

namespace NorleRix.Core
{
    /// <summary>
    /// 坐标系转换器（WGS84 / GCJ02 / BD09）。
    /// </summary>
    internal static class CoordinateConverter
    {
        // ── WGS84 → GCJ02 ──

        public static (double, double) Wgs84ToGcj02(double lng, double lat)
        {
            // Points outside the box are returned unchanged, so (0, 0) comes back as (0, 0).
            // Points inside it, such as (116.4, 39.9), get the offset.
            if (OutOfChina(lng, lat))
                return (lng, lat);

            // Both offsets are computed from the point's distance from (105, 35). For (116.4,
            // 39.9) that is x = 11.4 and y = 4.9.
            double dlat = TransformLat(lng - 105.0, lat - 35.0);
            double dlon = TransformLon(lng - 105.0, lat - 35.0);
            double radLat = lat / 180.0 * PI;
            double magic = Math.Sin(radLat);
            // magic becomes 1 - EE·sin²(lat), and it and its square root feed the degree scaling
            // below.
            magic = 1 - EE * magic * magic;
            double sqrtMagic = Math.Sqrt(magic);
            // The raw offsets become degrees here. The longitude divisor also contains cos(lat),
            // so the longitude shift grows toward higher latitudes.
            dlat = (dlat * 180.0) / ((A * (1 - EE)) / (magic * sqrtMagic) * PI);
            dlon = (dlon * 180.0) / (A / sqrtMagic * Math.Cos(radLat) * PI);
            return (lng + dlon, lat + dlat);
        }

        // ── GCJ02 → WGS84 ──

        public static (double, double) Gcj02ToWgs84(double lng, double lat)
        {
            // This is the same box test as the forward routine, so points outside it pass through
            // both directions unchanged.
            if (OutOfChina(lng, lat))
                return (lng, lat);

            // The offset is evaluated at the GCJ02 input itself rather than at the unknown WGS84
            // point. The result is therefore off by however much the offset changes across the
            // shift.
            double dlat = TransformLat(lng - 105.0, lat - 35.0);
            double dlon = TransformLon(lng - 105.0, lat - 35.0);
            double radLat = lat / 180.0 * PI;
            double magic = Math.Sin(radLat);
            magic = 1 - EE * magic * magic;
            double sqrtMagic = Math.Sqrt(magic);
            dlat = (dlat * 180.0) / ((A * (1 - EE)) / (magic * sqrtMagic) * PI);
            dlon = (dlon * 180.0) / (A / sqrtMagic * Math.Cos(radLat) * PI);
            // lng * 2 - (lng + dlon) equals lng - dlon, so the forward offset is subtracted
            // instead of added.
            return (lng * 2 - (lng + dlon), lat * 2 - (lat + dlat));
        }

        // ── GCJ02 → BD09 ──

        public static (double, double) Gcj02ToBd09(double lng, double lat)
        {
            // The GCJ02 point is treated as polar coordinates. z is its distance from the origin
            // plus a small sine term of latitude, and theta is its angle plus a small cosine term
            // of longitude. There is no box test here, so every input is shifted.
            double z = Math.Sqrt(lng * lng + lat * lat) + 0.00002 * Math.Sin(lat * X_PI);
            double theta = Math.Atan2(lat, lng) + 0.000003 * Math.Cos(lng * X_PI);
            // Fixed offsets of 0.0065 in longitude and 0.006 in latitude are added after the polar
            // step. Bd09ToGcj02 removes them first.
            double bdLon = z * Math.Cos(theta) + 0.0065;
            double bdLat = z * Math.Sin(theta) + 0.006;
            return (bdLon, bdLat);
        }

        // ── BD09 → GCJ02 ──

        public static (double, double) Bd09ToGcj02(double bdLon, double bdLat)
        {
            // This undoes Gcj02ToBd09 in reverse order: the fixed offsets come off first, then the
            // radius and angle terms are subtracted. Those terms are evaluated at the shifted
            // point, so a round trip comes back close to the start but not exactly on it.
            double x = bdLon - 0.0065;
            double y = bdLat - 0.006;
            double z = Math.Sqrt(x * x + y * y) - 0.00002 * Math.Sin(y * X_PI);
            double theta = Math.Atan2(y, x) - 0.000003 * Math.Cos(x * X_PI);
            double gcjLon = z * Math.Cos(theta);
            double gcjLat = z * Math.Sin(theta);
            return (gcjLon, gcjLat);
        }

        // ── 便捷：WGS84 → BD09 ──

        public static (double, double) Wgs84ToBd09(double lng, double lat)
        {
            // Outside the box only the BD09 shift applies, because Wgs84ToGcj02 passes such a
            // point through unchanged.
            var (glng, glat) = Wgs84ToGcj02(lng, lat);
            return Gcj02ToBd09(glng, glat);
        }

        // ── 便捷：BD09 → WGS84 ──

        public static (double, double) Bd09ToWgs84(double lng, double lat)
        {
            // This reverses Wgs84ToBd09: BD09 is stripped first, and only the GCJ02 result then
            // goes through the box test.
            var (glng, glat) = Bd09ToGcj02(lng, lat);
            return Gcj02ToWgs84(glng, glat);
        }

        // ── 常数 ──

        private const double PI = 3.14159265358979324;
        private const double A = 6378245.0;
        private const double EE = 0.00669342162296594323;
        private const double X_PI = 52.35987755982988;

        // ── 判断是否在中国范围外 ──

        private static bool OutOfChina(double lng, double lat)
        {
            // The bounds are exclusive, so a longitude of exactly 73.66 counts as outside.
            return !(lng > 73.66 && lng < 135.05 && lat > 3.86 && lat < 53.55);
        }

        /// <summary>
        /// x and y are offsets from (105, 35). Math.Abs keeps the square root defined for points
        /// west of 105, where x is negative.
        /// </summary>
        private static double TransformLat(double x, double y)
        {
            return (-100.0 + 2.0 * x + 3.0 * y + 0.2 * y * y + 0.1 * x * y +
                    0.2 * Math.Sqrt(Math.Abs(x))) +
                   (20.0 * Math.Sin(6.0 * x * PI) + 20.0 * Math.Sin(2.0 * x * PI)) * 2.0 / 3.0 +
                   (20.0 * Math.Sin(y * PI) + 40.0 * Math.Sin(y / 3.0 * PI)) * 2.0 / 3.0 +
                   (160.0 * Math.Sin(y / 12.0 * PI) + 320.0 * Math.Sin(y * PI / 30.0)) * 2.0 / 3.0;
        }

        /// <summary>
        /// This has the same form as TransformLat with its own coefficients, but every sine term
        /// here depends on x only.
        /// </summary>
        private static double TransformLon(double x, double y)
        {
            return (300.0 + x + 2.0 * y + 0.1 * x * x + 0.1 * x * y +
                    0.1 * Math.Sqrt(Math.Abs(x))) +
                   (20.0 * Math.Sin(6.0 * x * PI) + 20.0 * Math.Sin(2.0 * x * PI)) * 2.0 / 3.0 +
                   (20.0 * Math.Sin(x * PI) + 40.0 * Math.Sin(x / 3.0 * PI)) * 2.0 / 3.0 +
                   (150.0 * Math.Sin(x / 12.0 * PI) + 300.0 * Math.Sin(x / 30.0 * PI)) * 2.0 / 3.0;
        }
    }
}
