/*
 * Keeps license state in small files under a per-user application-data folder: the whole license
 * object as JSON, and the expiry time, the last successful verification, an expired marker and the
 * trial end each as one text value. Reads give null for a missing, empty, whitespace-only or
 * unreadable file. Writes and deletes give up silently on failure. Callers therefore cannot tell a
 * failed save from a good one and must treat null as "not known".
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace NorleRix.License
{
    /// <summary>
    /// 授权信息落盘：%AppData%\TableGIS\ 下的小文件。授权为 JSON，其余为纯文本；读写失败一律吞掉。
    /// </summary>
    internal static class LicenseStorage
    {
        private static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS"); }
        }

        private static string LicensePath { get { return Path.Combine(Dir, "license.json"); } }
        private static string ExpiresAtPath { get { return Path.Combine(Dir, "license_expires.txt"); } }
        private static string LastVerifyPath { get { return Path.Combine(Dir, "license_last_verify.txt"); } }
        private static string ExpiredMarkPath { get { return Path.Combine(Dir, "license_expired.flag"); } }
        private static string TrialEndPath { get { return Path.Combine(Dir, "trial_end.txt"); } }

        /// <summary>没有保存过授权（或文件损坏）时返回 null。</summary>
        public static LicenseInfo LoadLicense()
        {
            try
            {
                if (!File.Exists(LicensePath)) return null;
                // Malformed JSON throws, and the catch turns that into null; JSON that lacks some
                // keys still yields an object, with those properties left null.
                return new JavaScriptSerializer().Deserialize<LicenseInfo>(File.ReadAllText(LicensePath));
            }
            catch { return null; }
        }

        public static void SaveLicense(LicenseInfo info)
        {
            try { WriteText(LicensePath, new JavaScriptSerializer().Serialize(info)); } catch { }
        }

        public static string LoadExpiresAtFromFile() { return ReadText(ExpiresAtPath); }
        public static void SaveExpiresAtToFile(string expiresAt) { WriteText(ExpiresAtPath, expiresAt); }

        public static string LoadLastVerifySuccess() { return ReadText(LastVerifyPath); }
        public static void SaveLastVerifySuccess(string time) { WriteText(LastVerifyPath, time); }

        /// <summary>
        /// The UTC round-trip timestamp stored here is never read back: IsLicenseExpiredMarked only
        /// tests whether the file exists.
        /// </summary>
        public static void MarkLicenseExpired() { WriteText(ExpiredMarkPath, DateTime.UtcNow.ToString("o")); }
        public static void ClearLicenseExpired() { Delete(ExpiredMarkPath); }
        public static bool IsLicenseExpiredMarked()
        {
            try { return File.Exists(ExpiredMarkPath); } catch { return false; }
        }

        /// <summary>试用结束时间：由授予试用的一方（安装程序或授权服务）写入，插件只读。</summary>
        public static string LoadTrialEnd() { return ReadText(TrialEndPath); }

        /// <summary>删除保存的授权；keepExpiresAt 为 false 时到期时间一并删除。</summary>
        public static void ClearLicense(bool keepExpiresAt)
        {
            Delete(LicensePath);
            // The last-verify time and the expired marker are never removed here, so they outlive
            // a cleared license.
            if (!keepExpiresAt) Delete(ExpiresAtPath);
        }

        private static string ReadText(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string s = File.ReadAllText(path).Trim();
                return s.Length == 0 ? null : s;
            }
            catch { return null; }
        }

        private static void WriteText(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Null is written as an empty file, which ReadText reports as null, so saving null
                // reads back as if nothing had been saved.
                File.WriteAllText(path, text ?? "");
            }
            catch { }
        }

        private static void Delete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
