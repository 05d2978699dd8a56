/*
 * Starts the add-in's companion executables, passing a feature name or licence data on the command
 * line where a tool needs one. Most entry points go through LaunchTool, which looks the exe up
 * with FileHelper.FindExecutable and turns a missing file or a launch exception into a message
 * box. The file tools first ask DynFeatureLoader for a host exe and fall back to the bundled one.
 * The AOI tool first obtains a hardware hash and a token from a web service. The address converter
 * prefers a copy under the user's AppData folder.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using NorleRix.ExcelIntegration;
using NorleRix.License;

namespace NorleRix.Features
{
    internal static class ExternalToolActions
    {
        /// <summary>
        /// Goes through the two-argument LaunchTool, which passes null, so the exe starts with no
        /// arguments.
        /// </summary>
        public static void LaunchGeoTools()
        {
            LaunchTool(@"geotools\SytavioTools.exe", "匹配工具");
        }

        /// <summary>SytavioTools 是单 exe、菜单项复用它，所以按 feature 启动时要把目标 feature
        /// 作为参数透传给 exe。</summary>
        public static void LaunchGeoToolPage(string feature)
        {
            LaunchTool(@"geotools\SytavioTools.exe", "匹配工具", feature);
        }

        /// <summary>拉起文件工具宿主：ResolveHostExe 非空就直接启动它，exe 参数 = feature；
        /// 否则先预取再回落到内置 filetools/SytavioFileTools.exe。</summary>
        public static void LaunchFileToolPage(string feature)
        {
            // A null or empty host path takes the else branch, which requests a prefetch and then
            // launches the bundled exe in the same call.
            string hostPath = DynFeatureLoader.ResolveHostExe("filetools");
            if (!string.IsNullOrEmpty(hostPath))
            {
                try
                {
                    // A null or empty feature starts the host with no argument at all, rather than
                    // with an empty one.
                    if (string.IsNullOrEmpty(feature))
                        FileHelper.LaunchExternalExe(hostPath);
                    else
                        FileHelper.LaunchExternalExe(hostPath, feature);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("启动文件工具失败：" + ex.Message, "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                DynFeatureLoader.PrefetchHost("filetools");
                LaunchTool(@"filetools\SytavioFileTools.exe", "文件工具", feature);
            }
        }

        public static void LaunchXlsx2Csv()
        {
            // xlsx2csv 和 ImgSize 一样，复用 SytavioFileTools 单 exe 按 feature 路由
            LaunchFileToolPage("xlsx2csv");
        }

        public static void LaunchImgSize()
        {
            // SytavioFileTools.exe 是多功能文件工具，ImgSize 只是其中一个功能
            LaunchFileToolPage("imgsize");
        }

        /// <summary>
        /// This SytavioTools.exe is found under kml\drivetest, a separate relative path from the
        /// one under geotools.
        /// </summary>
        public static void LaunchBatchKml()
        {
            LaunchTool(@"kml\drivetest\SytavioTools.exe", "批量KML工具");
        }

        public static void LaunchAzimuthCompass()
        {
            LaunchTool(@"azimuth\AzimuthCompass.exe", "方位角罗盘");
        }

        public static void LaunchTelecomTools()
        {
            LaunchTool(@"telecom\TelecomTools.exe", "通信工具");
        }

        public static void LaunchAoiTools()
        {
            // hwHash stays null if reading or hashing the hardware info throws, and the tool then
            // starts with no arguments.
            string hwHash = null;
            try
            {
                string hwInfo = HardwareFingerprint.GetHardwareInfo();
                hwHash = HardwareFingerprint.HashForLicense(hwInfo);
            }
            catch { }

            // The argument string takes one of three shapes. With no hash it is empty. With a hash
            // but no token it is "<hash> excel". With a token it becomes "<hash> excel <token>
            // <expiresAt> <nonce>", all separated by spaces.
            string args = string.IsNullOrEmpty(hwHash) ? "" : hwHash + " excel";
            if (!string.IsNullOrEmpty(hwHash))
            {
                // This is a blocking network call. On any failure it returns null and the launch
                // keeps the two-word form.
                AoiTokenResult tokenResult = FetchAoiTokenSync(hwHash, "excel");
                if (tokenResult != null)
                {
                    args = hwHash + " excel " + tokenResult.Token + " " + tokenResult.ExpiresAt + " " + tokenResult.Nonce;
                }
            }


            LaunchTool(@"aoitools\tablegis.exe", "AOI边界工具", args);
        }

        /// <summary>
        /// Holds the fields read from the token endpoint's reply. Token and Nonce default to empty,
        /// and ExpiresAt defaults to 0 when its field is missing or not numeric.
        /// </summary>
        private class AoiTokenResult
        {
            public string Token { get; set; }
            public long ExpiresAt { get; set; }
            public string Nonce { get; set; }
        }

        /// <summary>
        /// Sends hardware_hash and platform as an escaped form body with WebClient.UploadData,
        /// which uses POST. Any exception, including a network error, ends in a null result.
        /// </summary>
        private static AoiTokenResult FetchAoiTokenSync(string hwHash, string platform)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    var sb = new StringBuilder();
                    sb.Append("hardware_hash=").Append(Uri.EscapeDataString(hwHash));
                    sb.Append("&platform=").Append(Uri.EscapeDataString(platform));
                    var data = client.UploadData(ServiceUrl.Resolve("https://addin-service.example/lanhanup/api/aoi_token.php"), Encoding.UTF8.GetBytes(sb.ToString()));
                    string response = Encoding.UTF8.GetString(data);
                    // Parse JSON manually (no external lib)
                    if (response.Contains("\"ok\":true") && response.Contains("\"token\":\""))
                    {
                        // expires_at is read only when sent as a quoted string.
                        // "expires_at":"1700" gives 1700, while an unquoted number finds no match
                        // and becomes 0.
                        return new AoiTokenResult
                        {
                            Token = ExtractJsonString(response, "token") ?? "",
                            ExpiresAt = long.TryParse(ExtractJsonString(response, "expires_at") ?? "0", out var e) ? e : 0,
                            Nonce = ExtractJsonString(response, "nonce") ?? ""
                        };
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Finds the first "key":" and returns the text up to the next quote. For example,
        /// {"token":"ab12","nonce":"x"} with key token yields ab12. It returns null when the key or
        /// the closing quote is missing.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string search = "\"" + key + "\":\"";
            int idx = json.IndexOf(search);
            if (idx < 0) return null;
            idx += search.Length;
            int end = json.IndexOf("\"", idx);
            if (end < 0) return null;
            return json.Substring(idx, end - idx);
        }

        public static void LaunchStr2LonLat()
        {
            // The per-user AppData copy takes precedence, and FindExecutable is consulted only
            // when that file is absent.
            string exePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TableGIS", "str2lonlat", "str2lonlat.exe");
            if (!System.IO.File.Exists(exePath))
            {
                exePath = FileHelper.FindExecutable(@"str2lonlat\str2lonlat.exe");
            }
            // Both a null result from FindExecutable and a returned path that no longer exists end
            // here. The message always shows the AppData location, whichever lookup was tried
            // last.
            if (exePath == null || !System.IO.File.Exists(exePath))
            {
                string expectedPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "TableGIS", "str2lonlat", "str2lonlat.exe");
                MessageBox.Show("未找到地址经纬度互转工具。\n\n预期路径：" + expectedPath + "\n\n请重新安装插件。", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                FileHelper.LaunchExternalExe(exePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动地址经纬度互转失败：" + ex.Message, "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resolves the relative path with FileHelper.FindExecutable and warns when nothing is
        /// found. Launch exceptions are reported in an error box instead of being rethrown, so
        /// callers never see a failure.
        /// </summary>
        private static void LaunchTool(string relativePath, string displayName, string arguments)
        {
            string exePath = FileHelper.FindExecutable(relativePath);
            if (exePath == null)
            {
                MessageBox.Show("找不到 " + displayName + " 程序。\n请确认插件目录下存在 " + relativePath, "TableGIS",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // Empty arguments, such as the AOI case without a hash, use the no-argument
                // overload.
                if (string.IsNullOrEmpty(arguments))
                    FileHelper.LaunchExternalExe(exePath);
                else
                    FileHelper.LaunchExternalExe(exePath, arguments);
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动 " + displayName + " 失败：" + ex.Message, "TableGIS",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static void LaunchTool(string relativePath, string displayName)
        {
            LaunchTool(relativePath, displayName, null);
        }
    }
}
