/*
 * Turns a selected sheet range into KML points, sectors or coverage circles and opens the saved
 * file. Each action reads the selection and hands the first row to KmlGenerator.AnalyzeColumns to
 * find the longitude, latitude, name and other columns. It then parses the remaining rows, builds
 * the KML with KmlGenerator and saves it through FileHelper.SaveKmlToTemp. The file is opened with
 * the caller's open delegate, or FileHelper.OpenFileNoPopup when none is given. Rows whose
 * required numbers don't parse are skipped, and an empty result stops with a message before
 * anything is written.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NorleRix.Core;
using NorleRix.ExcelIntegration;
using NorleRix.UI;

namespace NorleRix.Features
{
    internal static class KmlActions
    {
        /// <summary>
        /// open lets a caller choose how the saved file is opened; when it is null,
        /// FileHelper.OpenFileNoPopup is used.
        /// </summary>
        public static void GoogleOpenKML(Action<string> open = null)
        {
            var data = SelectionHelper.ReadSelection();
            if (data == null) { MessageBox.Show("请先选择数据区域！", "TableGIS"); return; }

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            if (cols < 2) { MessageBox.Show("请选择至少 2 列数据（经度, 纬度）或（站名, 经度, 纬度）！", "TableGIS"); return; }

            // Only the first row is offered to AnalyzeColumns, and whether it is treated as a
            // header depends on what was recognised in it.
            var headerRow = new object[cols];
            for (int c = 0; c < cols; c++) headerRow[c] = data[0, c];

            var mapping = KmlGenerator.AnalyzeColumns(headerRow);
            int nameIdx = mapping.ContainsKey("name") ? mapping["name"] : -1;
            // Unrecognised coordinates fall back to columns 0 and 1, which suits a plain
            // longitude, latitude selection.
            int lngIdx = mapping.ContainsKey("lng") ? mapping["lng"] : 0;
            int latIdx = mapping.ContainsKey("lat") ? mapping["lat"] : 1;

            // With no name, lng or lat column recognised and three or more columns, the layout is
            // read as name, lng, lat.
            if (nameIdx < 0 && cols >= 3 && !mapping.ContainsKey("lng") && !mapping.ContainsKey("lat")) { lngIdx = 1; latIdx = 2; nameIdx = 0; }

            // With a header, data starts at row 1. With nothing recognised, row 0 is parsed as
            // data like the rest.
            int startRow = HasHeader(mapping) ? 1 : 0;
            var points = new List<(string, double, double)>();
            for (int r = startRow; r < rows; r++)
            {
                // Rows whose coordinates don't parse are skipped silently. Unlike QueryElevation,
                // no range check is applied here.
                if (TryParseDouble(data[r, lngIdx], out double lng) && TryParseDouble(data[r, latIdx], out double lat))
                {
                    // Fallback names count from the first data row, so with a header, sheet row 1
                    // becomes 点1.
                    string name = nameIdx >= 0 && data[r, nameIdx] != null ? data[r, nameIdx].ToString() : $"点{r - startRow + 1}";
                    points.Add((name, lng, lat));
                }
            }

            if (points.Count == 0) { MessageBox.Show("没有找到有效的经纬度数据！", "TableGIS"); return; }

            string kmlContent = KmlGenerator.GenerateSimplePointKML(points);
            string filePath = FileHelper.SaveKmlToTemp(kmlContent, null);
            (open ?? FileHelper.OpenFileNoPopup)(filePath);
        }

        public static void GenerateSectorKML(Action<string> open = null, string app = "Google Earth")
        {
            var data = SelectionHelper.ReadSelection();
            if (data == null) { MessageBox.Show("请先选择数据区域！", "TableGIS"); return; }

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            if (cols < 3) { MessageBox.Show("请选择至少 3 列数据（经度, 纬度, 方位角），推荐包含站名和频段！", "TableGIS"); return; }

            var headerRow = new object[cols];
            for (int c = 0; c < cols; c++) headerRow[c] = data[0, c];

            var mapping = KmlGenerator.AnalyzeColumns(headerRow);
            // Unlike the point export there is no positional fallback, so the header must name
            // both coordinate columns.
            if (!mapping.ContainsKey("lng") || !mapping.ContainsKey("lat"))
            { MessageBox.Show("无法识别经纬度列！\n请确保列名包含'经度'、'纬度'或'lng'、'lat'。", "TableGIS"); return; }

            int lngIdx = mapping["lng"], latIdx = mapping["lat"];
            int nameIdx = mapping.ContainsKey("name") ? mapping["name"] : -1;
            int azimuthIdx = mapping.ContainsKey("azimuth") ? mapping["azimuth"] : -1;
            int bandIdx = mapping.ContainsKey("band") ? mapping["band"] : -1;
            int hBeamIdx = mapping.ContainsKey("hBeamwidth") ? mapping["hBeamwidth"] : -1;
            int heightIdx = mapping.ContainsKey("height") ? mapping["height"] : -1;
            int tiltIdx = mapping.ContainsKey("totalTilt") ? mapping["totalTilt"] : -1;
            int vBeamIdx = mapping.ContainsKey("vBeamwidth") ? mapping["vBeamwidth"] : -1;
            int coverageIdx = mapping.ContainsKey("coverage") ? mapping["coverage"] : -1;

            if (azimuthIdx < 0) { MessageBox.Show("无法识别方位角列！\n请确保列名包含'方位角'、'azimuth'或'az'。", "TableGIS"); return; }

            // Row 0 is always the header here, because the check above ensures lng and lat were
            // recognised in it.
            int startRow = 1;
            var sites = new List<SectorSite>();
            for (int r = startRow; r < rows; r++)
            {
                if (TryParseDouble(data[r, lngIdx], out double lng) && TryParseDouble(data[r, latIdx], out double lat) && TryParseDouble(data[r, azimuthIdx], out double az))
                {
                    // The fallback name uses r directly, which is 1 for the first data row.
                    // Missing or unparsable optional cells take fixed defaults: horizontal
                    // beamwidth 65, height 0, total tilt 6 and vertical beamwidth 6.
                    var s = new SectorSite {
                        Name = nameIdx >= 0 && data[r, nameIdx] != null ? data[r, nameIdx].ToString() : $"站点{r}",
                        Lng = lng, Lat = lat, Azimuth = az,
                        HBeamwidth = hBeamIdx >= 0 ? ParseDoubleOrDefault(data[r, hBeamIdx], 65) : 65,
                        Height = heightIdx >= 0 ? ParseDoubleOrDefault(data[r, heightIdx], 0) : 0,
                        TotalTilt = tiltIdx >= 0 ? ParseDoubleOrDefault(data[r, tiltIdx], 6) : 6,
                        VBeamwidth = vBeamIdx >= 0 ? ParseDoubleOrDefault(data[r, vBeamIdx], 6) : 6,
                        Band = bandIdx >= 0 && data[r, bandIdx] != null ? data[r, bandIdx].ToString() : ""
                    };
                    // A positive coverage cell takes precedence. Otherwise the distance comes from
                    // KmlGenerator.CalcCoverageDistance when the height is positive, else it is
                    // 500; a row with no coverage column and a blank height therefore gets 500.
                    if (coverageIdx >= 0 && TryParseDouble(data[r, coverageIdx], out double cov) && cov > 0) s.CoverageDist = cov;
                    else s.CoverageDist = s.Height > 0 ? KmlGenerator.CalcCoverageDistance(s.Height, s.TotalTilt, s.VBeamwidth) : 500;
                    sites.Add(s);
                }
            }

            if (sites.Count == 0) { MessageBox.Show("没有找到有效的扇区数据！", "TableGIS"); return; }

            string kmlContent = KmlGenerator.GenerateSectorKML(sites, 0.6, 16);
            string filePath = FileHelper.SaveKmlToTemp(kmlContent, null);
            (open ?? FileHelper.OpenFileNoPopup)(filePath);
            // app only names the viewer in this message; the file itself is opened by open,
            // whatever app says.
            MessageBox.Show($"扇区KML已生成！\n共 {sites.Count} 个扇区。\n文件已保存并在 {app} 中打开。", "TableGIS");
        }

        public static void GenerateCoverageCircleKML(Action<string> open = null, string app = "Google Earth")
        {
            double radius;
            // The radius is asked for before the selection is read, so cancelling the dialog
            // returns without reading the sheet.
            using (var dlg = new InputRadiusDialog()) { if (dlg.ShowDialog() != DialogResult.OK) return; radius = dlg.Radius; }

            var data = SelectionHelper.ReadSelection();
            if (data == null) { MessageBox.Show("请先选择数据区域！", "TableGIS"); return; }

            int rows = data.GetLength(0), cols = data.GetLength(1);
            if (cols < 2) { MessageBox.Show("请选择至少 2 列数据（经度, 纬度）！", "TableGIS"); return; }

            var headerRow = new object[cols];
            for (int c = 0; c < cols; c++) headerRow[c] = data[0, c];

            var mapping = KmlGenerator.AnalyzeColumns(headerRow);
            int lngIdx = mapping.ContainsKey("lng") ? mapping["lng"] : 0;
            int latIdx = mapping.ContainsKey("lat") ? mapping["lat"] : 1;
            int nameIdx = mapping.ContainsKey("name") ? mapping["name"] : -1;
            int bandIdx = mapping.ContainsKey("band") ? mapping["band"] : -1;
            int startRow = HasHeader(mapping) ? 1 : 0;

            var sites = new List<SectorSite>();
            for (int r = startRow; r < rows; r++)
            {
                if (TryParseDouble(data[r, lngIdx], out double lng) && TryParseDouble(data[r, latIdx], out double lat))
                {
                    // CoverageDist stays 0 because every circle uses the single radius passed to
                    // GenerateCoverageCircleKML.
                    sites.Add(new SectorSite {
                        Name = nameIdx >= 0 && data[r, nameIdx] != null ? data[r, nameIdx].ToString() : $"站点{r - startRow + 1}",
                        Lng = lng, Lat = lat,
                        Band = bandIdx >= 0 && data[r, bandIdx] != null ? data[r, bandIdx].ToString() : "",
                        CoverageDist = 0
                    });
                }
            }
            if (sites.Count == 0) { MessageBox.Show("没有找到有效的经纬度数据！", "TableGIS"); return; }

            string kmlContent = KmlGenerator.GenerateCoverageCircleKML(sites, radius, 0.6);
            string filePath = FileHelper.SaveKmlToTemp(kmlContent, null);
            (open ?? FileHelper.OpenFileNoPopup)(filePath);
            MessageBox.Show($"覆盖圆KML已生成！\n共 {sites.Count} 个站点，半径 {radius} 米。\n文件已保存并在 {app} 中打开。", "TableGIS");
        }

        /// <summary>
        /// Parses with the current culture through double.TryParse(string), which also accepts
        /// thousands separators. Under a culture that groups digits with ',', "1,234" reads as
        /// 1234.
        /// </summary>
        private static bool TryParseDouble(object val, out double result)
        {
            result = 0;
            if (val == null) return false;
            return double.TryParse(val.ToString(), out result);
        }

        /// <summary>
        /// Returns defaultVal for null or unparsable cells. In the sector export this makes a blank
        /// height 0 and a blank tilt 6.
        /// </summary>
        private static double ParseDoubleOrDefault(object val, double defaultVal)
        {
            if (val == null) return defaultVal;
            return double.TryParse(val.ToString(), out double r) ? r : defaultVal;
        }

        /// <summary>
        /// Any recognised column means the first row is taken as a header.
        /// </summary>
        private static bool HasHeader(Dictionary<string, int> mapping) { return mapping.Count > 0; }
    }
}
