/*
 * Resolve reads the variable on every call, so nothing is cached. Only https addresses are
 * rewritten, and a trailing '/' on the base is trimmed so that the join has exactly one slash.
 */
using System;

namespace NorleRix
{
    /// <summary>
    /// 服务地址：设置了环境变量 TABLEGIS_SERVICE_BASE（如 http://127.0.0.1:8765）时，
    /// https://host/path?query 改为 base/host/path?query；未设置时原样返回。
    /// </summary>
    internal static class ServiceUrl
    {
        public static string Resolve(string url)
        {
            string env = Environment.GetEnvironmentVariable("TABLEGIS_SERVICE_BASE");
            if (string.IsNullOrEmpty(env) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;
            return env.TrimEnd('/') + "/" + url.Substring("https://".Length);
        }
    }
}
