/*
 * Checks whether a newer build is available: CheckSync reads the local build from version.json in
 * the application folder, posts the platform name to an update service and pulls a build number
 * out of the response text. The results are kept in static properties for other code to read.
 * Calls within five minutes of the last attempt are skipped, and failures or an unparsed response
 * clear LastCheck so the next call retries. The HTTP call blocks the caller for up to eight
 * seconds.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace NorleRix
{
    /// <summary>
    /// 全局静默检查是否有更新，结果缓存在静态字段。
    /// </summary>
    internal static class UpdateIconState
    {
        /// <summary>
        /// Set only after a check gets that far; stays false when the local build is unknown.
        /// </summary>
        public static bool HasUpdate { get; private set; }
        public static int LocalBuild { get; private set; }
        public static int ServerBuild { get; private set; }
        public static long LastCheck { get; private set; }

        /// <summary>
        /// Created on first use and reused by later checks.
        /// </summary>
        private static HttpClient _http;

        private static HttpClient GetClient()
        {
            if (_http == null)
            {
                try
                {
                    // Enables TLS 1.2 and 1.1 for the whole process before the first request; an
                    // error here is ignored.
                    System.Net.ServicePointManager.SecurityProtocol =
                        System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11;
                }
                catch { }
                _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            }
            return _http;
        }

        /// <summary>
        /// 300000 ms, five minutes.
        /// </summary>
        private const long DEBOUNCE_MS = 5 * 60 * 1000;

        /// <summary>同步检查。</summary>
        public static void CheckSync(string platform)
        {
            try
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Example: a check at time t makes a call at t+120000 return at once, while a call
                // at t+300000 runs.
                if (LastCheck > 0 && (now - LastCheck) < DEBOUNCE_MS) { Log("[UpdateIconState] skipped (debounce)"); return; }
                // Stamped before the request; the failure paths below reset it to 0.
                LastCheck = now;
                Log("[UpdateIconState] ======== CheckSync start platform=" + platform);

                // 本地 build
                LocalBuild = ReadLocalBuild(platform);
                Log($"[UpdateIconState] LocalBuild={LocalBuild}");

                // 请求
                var url = ServiceUrl.Resolve("https://updates.example/api/version.php");
                Log("[UpdateIconState] POST " + url + " platform=" + platform);
                var content = new StringContent("platform=" + platform, Encoding.UTF8, "application/x-www-form-urlencoded");
                // Blocks on the task; a timeout or network error throws and is handled by the
                // catch below.
                var resp = GetClient().PostAsync(url, content).Result;
                // An error status leaves nothing to parse, so it ends as ServerBuild=0 below.
                var json = resp.IsSuccessStatusCode ? resp.Content.ReadAsStringAsync().Result : "";
                Log($"[UpdateIconState] response {resp.StatusCode} ({json.Length} chars) preview={json.Substring(0, Math.Min(150, json.Length))}");

                // platforms.X 里的 build
                int serverBuild = ExtractPlatformBuild(json, platform);
                Log($"[UpdateIconState] ExtractPlatformBuild={serverBuild}");

                // 回退：顶层 build
                if (serverBuild <= 0)
                {
                    // Takes the first "build" key anywhere in the response text.
                    serverBuild = ExtractTopBuild(json);
                }
                Log($"[UpdateIconState] ExtractTopBuild={serverBuild}");

                ServerBuild = serverBuild;

                // Example: server 120 and local 118 give true; local 0 gives false whatever the
                // server reports.
                HasUpdate = ServerBuild > LocalBuild && LocalBuild > 0;
                Log($"[UpdateIconState] ServerBuild={ServerBuild} LocalBuild={LocalBuild} HasUpdate={HasUpdate}");

                // 如果 ServerBuild=0（解析失败），重置 debounce 让下次重试
                if (ServerBuild == 0)
                {
                    LastCheck = 0;
                    Log("[UpdateIconState] ServerBuild=0, reset LastCheck for retry");
                }
            }
            catch (Exception ex)
            {
                Log($"[UpdateIconState] FAILED: {ex.Message}");
                // Any exception clears the debounce so the next call tries again.
                LastCheck = 0;
            }
        }

        /// <summary>
        /// Write errors are swallowed so that logging never breaks a check.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "telnodex_updateicon.log"),
                    msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// "excel" reads excel_build and any other platform reads wps_build; this is a regex text
        /// match, returning 0 for a missing file, no match or a number too large for int.
        /// </summary>
        private static int ReadLocalBuild(string platform)
        {
            try
            {
                var vj = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
                if (!File.Exists(vj)) return 0;
                var txt = File.ReadAllText(vj);
                var key = platform == "excel" ? "excel_build" : "wps_build";
                var m = Regex.Match(txt, "\"" + key + "\"\\s*:\\s*(\\d+)");
                if (m.Success && int.TryParse(m.Groups[1].Value, out var n)) return n;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Finds "platforms": and then the first "&lt;platform&gt;": after it, cuts at the next '}'
        /// and searches only that slice for build, so keys must have no space before the colon;
        /// e.g. {"platforms":{"excel":{"build":120}}} gives 120.
        /// </summary>
        private static int ExtractPlatformBuild(string json, string platform)
        {
            try
            {
                var platformsKey = "\"platforms\":";
                var pIdx = json.IndexOf(platformsKey, StringComparison.Ordinal);
                if (pIdx < 0) return 0;
                var platformKey = "\"" + platform + "\":";
                var keyIdx = json.IndexOf(platformKey, pIdx, StringComparison.Ordinal);
                if (keyIdx < 0) return 0;
                var blockEnd = json.IndexOf('}', keyIdx);
                if (blockEnd < 0) return 0;
                var block = json.Substring(keyIdx, blockEnd - keyIdx);
                var m = Regex.Match(block, "\"build\"\\s*:\\s*(\\d+)");
                if (m.Success && int.TryParse(m.Groups[1].Value, out var n)) return n;
            }
            catch { }
            return 0;
        }

        private static int ExtractTopBuild(string json)
        {
            // Returns 0 when there is no match or the digits overflow int.
            var m = Regex.Match(json, "\"build\"\\s*:\\s*(\\d+)");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n)) return n;
            return 0;
        }
    }
}
