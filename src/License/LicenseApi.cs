/*
 * Sends activation and verification requests to the license server as URL-encoded form posts and
 * turns the replies into ApiResult. Both calls hash the current hardware, post through one shared
 * HttpClient and block until the reply arrives. Replies are read with plain substring searches,
 * and failures to send or read become an ApiResult with Ok false instead of an exception.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;

namespace NorleRix.License
{
    internal static class LicenseApi
    {
        private const string ACTIVATE_URL = "https://license.example/api/activate.php";
        private const string VERIFY_URL   = "https://license.example/api/verify.php";

        private static readonly HttpClient _http;

        static LicenseApi()
        {
            // Changes the process-wide ServicePointManager setting for every connection, not only
            // this class; flags other than those listed here are cleared.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12 |
                SecurityProtocolType.Tls11 |
                (ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);

            // One client is reused for all calls; a request taking over 15 seconds throws and ends
            // in the catch blocks below.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        public static ApiResult Activate(string code, string existingToken)
        {
            string hardware     = HardwareFingerprint.GetHardwareInfo();
            string hardwareHash = HardwareFingerprint.HashForLicense(hardware);

            var sb = new StringBuilder();
            sb.Append("action=activate");
            sb.Append("&code=").Append(Uri.EscapeDataString(code));
            // Activation sends the raw hardware string as well as its hash; verification sends
            // only the hash.
            sb.Append("&hardware=").Append(Uri.EscapeDataString(hardware));
            sb.Append("&hardware_hash=").Append(Uri.EscapeDataString(hardwareHash));
            sb.Append("&platform=excel");
            if (!string.IsNullOrEmpty(existingToken))
            {
                sb.Append("&old_token=").Append(Uri.EscapeDataString(existingToken));
            }

            try
            {
                var content  = new StringContent(sb.ToString(), Encoding.UTF8, "application/x-www-form-urlencoded");
                // Blocks on the async call; ConfigureAwait(false) keeps the continuation off the
                // caller's synchronization context. The body is parsed whatever the HTTP status
                // code.
                var response = _http.PostAsync(ServiceUrl.Resolve(ACTIVATE_URL), content).ConfigureAwait(false).GetAwaiter().GetResult();
                string body  = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                return ParseApiResult(body);
            }
            catch (Exception ex)
            {
                // NetworkError stays false here, unlike in Verify, so callers of Activate see only
                // Ok false and the message.
                return new ApiResult { Ok = false, Msg = "网络错误: " + ex.Message };
            }
        }

        public static ApiResult Verify(string code, string deviceToken)
        {
            string hardwareHash = HardwareFingerprint.HashForLicense(HardwareFingerprint.GetHardwareInfo());

            var sb = new StringBuilder();
            sb.Append("action=verify");
            sb.Append("&code=").Append(Uri.EscapeDataString(code));
            sb.Append("&token=").Append(Uri.EscapeDataString(deviceToken));
            sb.Append("&hardware_hash=").Append(Uri.EscapeDataString(hardwareHash));
            sb.Append("&platform=excel");
            sb.Append("&build=").Append(BuildInfo.Get());

            try
            {
                var content  = new StringContent(sb.ToString(), Encoding.UTF8, "application/x-www-form-urlencoded");
                var response = _http.PostAsync(ServiceUrl.Resolve(VERIFY_URL), content).ConfigureAwait(false).GetAwaiter().GetResult();
                string body  = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                return ParseApiResult(body);
            }
            catch (Exception ex)
            {
                // NetworkError true is what lets LicenseManager fall back to offline grace instead
                // of treating the failure as a rejection.
                return new ApiResult { Ok = false, Msg = "网络错误: " + ex.Message, NetworkError = true };
            }
        }

        private static ApiResult ParseApiResult(string json)
        {
            var r = new ApiResult();
            // Only the exact spellings "ok":true and "ok": 1 count as success; "ok": true with a
            // space parses as false. The expired flag follows the same rule.
            r.Ok          = json.Contains("\"ok\":true") || json.Contains("\"ok\": 1");
            r.Msg         = ExtractJsonString(json, "msg") ?? "";
            r.DeviceToken = ExtractJsonString(json, "device_token") ?? "";
            r.ActivatedAt = ExtractJsonString(json, "activated_at") ?? "";
            r.ExpiresAt   = ExtractJsonString(json, "expires_at") ?? "";
            r.Expired     = json.Contains("\"expired\":true") || json.Contains("\"expired\": 1");
            r.NewToken    = ExtractJsonString(json, "new_token") ?? "";
            r.NetworkError = false;
            return r;
        }

        /// <summary>
        /// Finds "key":" with no whitespace around the colon and returns the text up to the next
        /// double quote; for {"msg":"hi"} and key msg it returns hi. Returns null when the key is
        /// absent, not a string, or unterminated, which ParseApiResult turns into "".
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
    }
}
