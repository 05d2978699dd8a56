/*
 * Holds one license-server reply as parsed by LicenseApi; NetworkError is true only when a
 * verification request itself failed.
 */
namespace NorleRix.License
{
    internal class ApiResult
    {
        public bool   Ok { get; set; }
        public string Msg { get; set; }
        public string DeviceToken { get; set; }
        public string ActivatedAt { get; set; }
        public string ExpiresAt { get; set; }
        public bool   Expired { get; set; }
        public string NewToken { get; set; }
        public bool   NetworkError { get; set; }
    }
}
