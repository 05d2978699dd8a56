/*
 * Sends a named usage event as a form-encoded POST on a thread-pool task, so the caller neither
 * waits nor sees an error. The POST carries the event name, a fixed platform, a hash from
 * HardwareFingerprint and BuildInfo.Get(). The target goes through ServiceUrl.Resolve, and a
 * shared HttpClient with a 5-second timeout bounds each attempt.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace NorleRix.License
{
    /// <summary>使用统计：后台发送事件，不阻塞调用方，任何错误都吞掉。</summary>
    internal static class TelemetryReporter
    {
        private const string EVENT_URL = "https://addin-service.example/lanhanup/api/event.php";
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        public static void ReportEvent(string name)
        {
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        string hash = HardwareFingerprint.HashForLicense(HardwareFingerprint.GetHardwareInfo());
                        string body = "event=" + Uri.EscapeDataString(name ?? "") + "&platform=excel&hardware_hash=" +
                                      Uri.EscapeDataString(hash) + "&build=" + BuildInfo.Get();
                        var content = new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                        // Wait blocks only the pool thread. A timeout or network failure surfaces
                        // here as an exception that the inner catch swallows, and the response is
                        // discarded.
                        _http.PostAsync(ServiceUrl.Resolve(EVENT_URL), content).Wait();
                    }
                    catch { }
                });
            }
            catch { }
        }
    }
}
