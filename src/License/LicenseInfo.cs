/*
 * Holds the saved license fields as plain strings; LicenseStorage writes and reads the whole
 * object as JSON, so the property names are the JSON keys.
 */
namespace NorleRix.License
{
    /// <summary>本机保存的授权信息（license.json）。</summary>
    internal class LicenseInfo
    {
        public string Code { get; set; }
        public string DeviceToken { get; set; }
        public string ActivatedAt { get; set; }
        public string ExpiresAt { get; set; }
        public string LastVerify { get; set; }
    }
}
