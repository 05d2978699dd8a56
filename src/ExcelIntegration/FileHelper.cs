/*
 * Locates files shipped with the add-in, writes KML to the temp folder, and starts files or
 * programs through the shell. FindExecutable builds on GetAddonDirectory, searching that directory
 * first and then its parent. The launch methods accept any path, such as one returned by
 * FindExecutable or SaveKmlToTemp.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace NorleRix.ExcelIntegration
{
    /// <summary>
    /// 文件操作辅助类。管理 Addon 目录、临时文件、外部程序启动等。
    /// </summary>
    internal static class FileHelper
    {
        /// <summary>
        /// 获取 TableGIS 加载项自身所在目录。
        /// 用于查找自带的文件。
        /// </summary>
        public static string GetAddonDirectory()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The AppDomain base directory is used when it is set and exists. The executing
            // assembly's folder is the fallback.
            if (!string.IsNullOrEmpty(baseDir) && Directory.Exists(baseDir))
                return baseDir;

            // 兜底：使用本程序集所在目录
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            return Path.GetDirectoryName(asm.Location);
        }

        /// <summary>
        /// 在加载项目录下查找指定文件。
        /// </summary>
        /// <param name="relativePath">相对路径，如 "tools/uwp-phone.exe"</param>
        public static string FindExecutable(string relativePath)
        {
            var addonDir = GetAddonDirectory();

            // 先找 addon 自己下面
            var fullPath = Path.Combine(addonDir, relativePath);
            if (File.Exists(fullPath)) return fullPath;

            // 再找上级目录（兼容 bin/ 结构）
            fullPath = Path.Combine(Path.GetDirectoryName(addonDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), relativePath);
            // This second path was built from the parent directory. Trailing separators are
            // trimmed first so GetDirectoryName really steps up: "C:\a\bin\" becomes "C:\a\bin"
            // and then "C:\a". Without the trim it would return "C:\a\bin" again.
            if (File.Exists(fullPath)) return fullPath;

            // Null means neither directory holds the file, and callers must handle it.
            return null;
        }

        /// <summary>
        /// 写入 KML 临时文件并返回路径。
        /// </summary>
        public static string SaveKmlToTemp(string kmlContent, string fileName = null)
        {
            // The default name is stamped to the second. Two saves within the same second
            // therefore share one file, and the later write replaces the earlier one.
            if (fileName == null)
                fileName = $"TableGIS_{DateTime.Now:yyyyMMdd_HHmmss}.kml";
            var tempPath = Path.Combine(Path.GetTempPath(), fileName);
            // The file is written as UTF-8, and an existing file of the same name is overwritten.
            File.WriteAllText(tempPath, kmlContent, System.Text.Encoding.UTF8);
            return tempPath;
        }

        /// <summary>
        /// 打开文件（静默、不弹出命令行窗口）。
        /// </summary>
        public static void OpenFileNoPopup(string filePath)
        {
            // With UseShellExecute the file opens in the program associated with its type, so a
            // .kml path opens in whatever handles KML.
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal
            });
        }

        /// <summary>
        /// 运行外部 EXE（不弹出命令行）。
        /// </summary>
        public static void LaunchExternalExe(string exePath)
        {
            // Both overloads start the program through the shell and return at once, without
            // waiting for it to exit.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// 运行外部 EXE 并传参。
        /// </summary>
        public static void LaunchExternalExe(string exePath, string arguments)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments,
                UseShellExecute = true
            });
        }
    }
}
