/*
 * Plain mutable record of one sector row that KmlGenerator reads: position, azimuth, beam widths
 * and tilt in degrees, mounting height and coverage distance in meters, and a band label that
 * selects the style.
 */
namespace NorleRix.Core
{
    /// <summary>一个站点/扇区：位置、方位角、波束参数、频段与覆盖距离（米）。</summary>
    internal class SectorSite
    {
        public string Name { get; set; }
        public double Lng { get; set; }
        public double Lat { get; set; }
        public double Azimuth { get; set; }
        public double HBeamwidth { get; set; }
        public double Height { get; set; }
        public double TotalTilt { get; set; }
        public double VBeamwidth { get; set; }
        public string Band { get; set; }
        public double CoverageDist { get; set; }
    }
}
