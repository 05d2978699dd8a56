/*
 * Reads excel_build from version.json in the application folder once per process; a missing file,
 * unreadable file or absent field gives 0.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace NorleRix.License
{
    internal static class BuildInfo
    {
        /// <summary>
        /// -1 means not read yet; every attempt, failed or not, stores 0 or more, so the file is
        /// read at most once.
        /// </summary>
        private static int _cached = -1;

        public static int Get()
        {
            if (_cached >= 0) return _cached;
            try
            {
                string manifestPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
                string json = File.ReadAllText(manifestPath);
                Match m = Regex.Match(json, "\"excel_build\"\\s*:\\s*(\\d+)");
                _cached = m.Success && int.TryParse(m.Groups[1].Value, out int b) ? b : 0;
            }
            catch { _cached = 0; }
            return _cached;
        }
    }
}
