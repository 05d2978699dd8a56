/*
 * Passes the selection-to-KML work to KmlActions and opens the resulting file in an external map
 * executable whose path is kept in a small JSON settings file. Every map action first calls
 * GetOmapOrAsk. Only when the stored path still points to an existing file does it give KmlActions
 * a callback; that callback receives the generated file path and launches the executable with it
 * as a quoted argument. When no usable path is stored, the user is sent to the settings prompt and
 * the current action ends, so it must be started again after saving.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NorleRix.ExcelIntegration;
using NorleRix.UI;

namespace NorleRix.Features
{
    /// <summary>
    /// 奥维跳转：与谷歌跳转相同的选区读取与 KML 生成（KmlActions），生成的文件交给奥维互动地图 omap.exe 打开。
    /// omap.exe 的路径保存在 %AppData%\TableGIS\aowei_settings.json。
    /// </summary>
    internal static class AoweiActions
    {
        private const string SETTINGS_FILE = "aowei_settings.json";
        private const string APP_NAME = "奥维互动地图";

        private class AoweiSettings
        {
            public string OmapPath { get; set; } = "";
        }

        private static string GetSettingsPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS");
            // Creating the folder here means both the read and the later write find an existing
            // directory.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, SETTINGS_FILE);
        }

        /// <summary>文件不存在或读取失败时返回默认设置（路径为空）。</summary>
        private static AoweiSettings LoadSettings()
        {
            try
            {
                string path = GetSettingsPath();
                // A file holding a JSON null deserializes to null, so it also falls back to
                // defaults.
                if (File.Exists(path)) return new JavaScriptSerializer().Deserialize<AoweiSettings>(File.ReadAllText(path)) ?? new AoweiSettings();
            }
            catch { }
            return new AoweiSettings();
        }

        public static void AoweiPointFromSelection()
        {
            string exe = GetOmapOrAsk();
            if (exe != null) KmlActions.GoogleOpenKML(f => OpenInOmap(exe, f));
        }

        public static void AoweiSectorFromSelection()
        {
            string exe = GetOmapOrAsk();
            if (exe != null) KmlActions.GenerateSectorKML(f => OpenInOmap(exe, f), APP_NAME);
        }

        public static void AoweiCircleFromSelection()
        {
            string exe = GetOmapOrAsk();
            if (exe != null) KmlActions.GenerateCoverageCircleKML(f => OpenInOmap(exe, f), APP_NAME);
        }

        public static void AoweiShowSettings()
        {
            var s = LoadSettings();
            string path = InputDialog.Show("奥维设置", "请输入奥维互动地图程序 omap.exe 的完整路径：", s.OmapPath);
            if (path == null) return;
            // Surrounding quotes are removed so a path pasted in quoted form still passes
            // File.Exists.
            path = path.Trim().Trim('"');
            if (!File.Exists(path)) { MessageBox.Show("文件不存在：" + path, "TableGIS"); return; }
            s.OmapPath = path;
            try { File.WriteAllText(GetSettingsPath(), new JavaScriptSerializer().Serialize(s)); }
            catch { }
            MessageBox.Show("奥维设置已保存。\nomap.exe：" + path, "TableGIS");
        }

        /// <summary>删除插件写在 %TEMP% 的临时 KML（TableGIS_*.kml），删不掉的（如正被打开）跳过。</summary>
        public static void AoweiClearTemp()
        {
            int n = 0;
            // Only files with the TableGIS_ prefix are matched, and n counts just the files
            // actually deleted.
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), "TableGIS_*.kml"))
            {
                try { File.Delete(f); n++; } catch { }
            }
            MessageBox.Show($"已清理 {n} 个临时 KML 文件。", "TableGIS");
        }

        public static void AoweiOmapJump()
        {
            string exe = GetOmapOrAsk();
            if (exe == null) return;
            try { FileHelper.LaunchExternalExe(exe); }
            catch (Exception ex) { MessageBox.Show("启动" + APP_NAME + "失败：" + ex.Message, "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private static void OpenInOmap(string exe, string kmlPath)
        {
            // Quoting keeps a temp path that contains spaces as a single argument.
            FileHelper.LaunchExternalExe(exe, "\"" + kmlPath + "\"");
        }

        /// <summary>已设置且存在的 omap.exe 路径；没有时提示并打开设置，返回 null。</summary>
        private static string GetOmapOrAsk()
        {
            string exe = LoadSettings().OmapPath;
            if (!string.IsNullOrEmpty(exe) && File.Exists(exe)) return exe;
            MessageBox.Show("尚未设置奥维互动地图 omap.exe 的路径，请先设置。", "TableGIS");
            // Returns null even after the dialog, so the calling action stops here.
            AoweiShowSettings();
            return null;
        }
    }
}
