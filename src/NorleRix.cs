/*
 * An Excel-DNA add-in entry point that, when the add-in opens, sends one startup telemetry event
 * guarded by a static flag. It then appends a line to a startup log under the user's application
 * data folder. Every error is swallowed, so the add-in keeps loading.
 */
using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using NorleRix.License;

namespace NorleRix.AddIn
{
    [ComVisible(false)]
    internal sealed class NorleRix : IExcelAddIn
    {
        /// <summary>
        /// This flag is set before the report call, so a failed report is not retried by later
        /// AutoOpen calls.
        /// </summary>
        private static bool _startupReported = false;

        public void AutoOpen()
        {
            bool reported = false;
            try
            {
                if (!_startupReported)
                {
                    _startupReported = true;
                    TelemetryReporter.ReportEvent("plugin_startup");
                    reported = true;
                }
            }
            catch
            {
            }
            finally
            {
                // Runs whether the report succeeded, was skipped or threw. reported is true only
                // when ReportEvent returned.
                WriteMarker(reported);
            }
        }

        public void AutoClose()
        {
        }

        private static readonly string MARKER_LOG = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "TableGIS", "plugin_startup.log");

        private static void WriteMarker(bool reported)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(MARKER_LOG);
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                string hash = "";
                try
                {
                    var hw = HardwareFingerprint.GetHardwareInfo();
                    hash = HardwareFingerprint.HashForLicense(hw);
                }
                catch {}

                // Each line records the local time, the user and machine names, the hardware hash
                // (empty if it couldn't be computed) and both flags.
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] user={Environment.UserName} " +
                              $"pc={Environment.MachineName} hash={hash} reported={reported} flag={_startupReported}";
                System.IO.File.AppendAllText(MARKER_LOG, line + Environment.NewLine);
            }
            catch {}
        }
    }
}
