/*
 * Computes the great-circle distance and the initial bearing between two points on a sphere of
 * radius EARTH_RADIUS. Both methods take longitude before latitude, in degrees, and convert them
 * through ToRad.
 */
using System;

namespace NorleRix.Core
{
    /// <summary>
    /// 球面几何计算：两点距离 & 方位角。
    /// </summary>
    internal static class GeoCalculator
    {
        private const double EARTH_RADIUS = 6371000.0; // 米

        /// <summary>
        /// 计算两点间的球面距离（单位：米），使用 Haversine 公式。
        /// </summary>
        public static double CalculateDistance(double lon1, double lat1, double lon2, double lat2)
        {
            double dLat = ToRad(lat2 - lat1);
            double dLon = ToRad(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // c is the central angle in radians. One degree of latitude along a meridian gives c ≈
            // 0.017453, or about 111195 m.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return EARTH_RADIUS * c;
        }

        /// <summary>
        /// 计算从点 1 到点 2 的初始方位角（单位：度，0~360）。
        /// 正北为 0 度，顺时针计算。
        /// </summary>
        public static double CalculateAzimuth(double lon1, double lat1, double lon2, double lat2)
        {
            double f1 = ToRad(lat1);
            double f2 = ToRad(lat2);
            double dLon = ToRad(lon2 - lon1);
            // Identical points give y = x = 0, and Atan2(0, 0) is 0, so their bearing comes out as
            // 0.
            double y = Math.Sin(dLon) * Math.Cos(f2);
            double x = Math.Cos(f1) * Math.Sin(f2) -
                       Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dLon);
            // Atan2 yields -180..180 degrees; adding 360 and taking the remainder maps it to
            // 0..360, so -90 becomes 270.
            double azimuth = (ToDeg(Math.Atan2(y, x)) + 360) % 360;
            return azimuth;
        }

        private static double ToRad(double deg) => deg * Math.PI / 180.0;
        private static double ToDeg(double rad) => rad * 180.0 / Math.PI;
    }
}
