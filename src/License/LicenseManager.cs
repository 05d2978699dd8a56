/*
 * Decides whether the add-in may run and builds its status text from a free trial, a stored
 * license checked online, and a seven-day offline grace period. IsLicensed is the only path that
 * contacts the server; it updates the stored license, the last-success time and the expired mark,
 * and sets LastOnlineRejected. The status methods read that state later without verifying again.
 * An expired mark is enforced only once seven days have passed since the last server reply, so one
 * clock governs both grace and lockout.
 */
using System;

namespace NorleRix.License
{
    internal static class LicenseManager
    {
        /// <summary>
        /// Static for the process lifetime; true after the server rejected or expired the license,
        /// false after an accepted verify or a successful Activate.
        /// </summary>
        internal static bool LastOnlineRejected = false;
        private const long OFFLINE_GRACE_MS = 7L * 24 * 60 * 60 * 1000;

        public static bool IsLicensed()
        {
            // An active trial wins before any stored license is read or verified.
            if (TrialManager.IsFreeTrialActive())
                return true;

            LicenseInfo license = LicenseStorage.LoadLicense();
            if (license == null || string.IsNullOrEmpty(license.Code))
            {
                // Without a stored code, a saved expiry date still in the future is enough; an
                // unparsable or past date denies.
                string expiresAt = LicenseStorage.LoadExpiresAtFromFile();
                if (!string.IsNullOrEmpty(expiresAt) &&
                    DateTime.TryParse(expiresAt, out DateTime exp) &&
                    DateTime.UtcNow < exp)
                    return true;
                return false;
            }

            if (!string.IsNullOrEmpty(license.DeviceToken))
            {
                try
                {
                    ApiResult result = LicenseApi.Verify(license.Code, license.DeviceToken);

                    // The license is saved on every completed call, so a new token or expiry sent
                    // with a rejection is kept too.
                    if (!string.IsNullOrEmpty(result.ExpiresAt))
                    {
                        license.ExpiresAt = result.ExpiresAt;
                        LicenseStorage.SaveExpiresAtToFile(result.ExpiresAt);
                    }
                    if (!string.IsNullOrEmpty(result.NewToken))
                    {
                        license.DeviceToken = result.NewToken;
                    }
                    LicenseStorage.SaveLicense(license);

                    string now = DateTime.UtcNow.ToString("o");
                    // Any reply from the server, accepted or not, counts as contact and restarts
                    // the seven-day window; only a send or read failure does not.
                    if (!result.NetworkError)
                        LicenseStorage.SaveLastVerifySuccess(now);

                    if (result.Ok)
                    {
                        LastOnlineRejected = false;
                        LicenseStorage.ClearLicenseExpired();
                        return true;
                    }

                    // Expired is checked after Ok, so a reply carrying both counts as licensed.
                    if (result.Expired)
                    {
                        LastOnlineRejected = true;
                        LicenseStorage.MarkLicenseExpired();
                        return false;
                    }

                    if (result.NetworkError)
                        return CheckOfflineGrace(license);

                    // A reply that is neither ok, expired nor a network failure is a rejection.
                    LastOnlineRejected = true;
                    return false;
                }
                catch
                {
                    // Any exception from verifying or saving falls to offline grace rather than
                    // denying outright.
                    return CheckOfflineGrace(license);
                }
            }
            else
            {
                return CheckOfflineGrace(license);
            }
        }

        /// <summary>
        /// True only when the expired mark is set and the last server contact is missing,
        /// unparsable or at least seven days old; within seven days of contact the mark is not
        /// enforced.
        /// </summary>
        internal static bool IsLocalExpiredEnforced()
        {
            if (!LicenseStorage.IsLicenseExpiredMarked())
                return false;

            string lastVerify = LicenseStorage.LoadLastVerifySuccess();
            if (string.IsNullOrEmpty(lastVerify))
                return true;

            if (!DateTime.TryParse(lastVerify, out DateTime lv))
                return true;

            return (DateTime.UtcNow - lv).TotalMilliseconds >= OFFLINE_GRACE_MS;
        }

        /// <summary>
        /// Order: enforced expiry, then the stored expiry date, which sets the mark once passed,
        /// then the grace window. Example: last success three days ago and expiry next month gives
        /// true; eight days ago gives false, and no recorded success at all gives false.
        /// </summary>
        private static bool CheckOfflineGrace(LicenseInfo license)
        {
            if (IsLocalExpiredEnforced())
                return false;

            string expiresAt = license != null && !string.IsNullOrEmpty(license.ExpiresAt)
                ? license.ExpiresAt
                : LicenseStorage.LoadExpiresAtFromFile();

            if (!string.IsNullOrEmpty(expiresAt) &&
                DateTime.TryParse(expiresAt, out DateTime exp) &&
                DateTime.UtcNow >= exp)
            {
                LicenseStorage.MarkLicenseExpired();
                return false;
            }

            string lastVerify = LicenseStorage.LoadLastVerifySuccess();
            if (!string.IsNullOrEmpty(lastVerify) &&
                DateTime.TryParse(lastVerify, out DateTime lv))
            {
                return (DateTime.UtcNow - lv).TotalMilliseconds < OFFLINE_GRACE_MS;
            }

            return false;
        }

        public static (bool ok, string msg) Activate(string code)
        {
            LicenseInfo existing = LicenseStorage.LoadLicense();
            string existingToken = existing != null ? existing.DeviceToken ?? "" : "";

            ApiResult result = LicenseApi.Activate(code, existingToken);
            if (!result.Ok)
                return (false, result.Msg);

            string token = !string.IsNullOrEmpty(result.NewToken) ? result.NewToken : result.DeviceToken;
            if (string.IsNullOrEmpty(token))
                return (false, "服务器响应异常，缺少设备标识");

            // Recording now as the last success means an expired mark cannot be enforced for the
            // next seven days, even before the server is asked again.
            string now = DateTime.UtcNow.ToString("o");
            LastOnlineRejected = false;
            var info = new LicenseInfo
            {
                Code = code,
                DeviceToken = token,
                ActivatedAt = result.ActivatedAt ?? now,
                ExpiresAt = result.ExpiresAt ?? "",
                LastVerify = now
            };
            LicenseStorage.SaveLicense(info);
            LicenseStorage.SaveLastVerifySuccess(now);
            LicenseStorage.ClearLicenseExpired();
            if (!string.IsNullOrEmpty(result.ExpiresAt))
                LicenseStorage.SaveExpiresAtToFile(result.ExpiresAt);

            return (true, "激活成功！");
        }

        public static void Uninstall()
        {
            LicenseStorage.ClearLicense(false);
        }

        /// <summary>
        /// Reads only local state and LastOnlineRejected and never contacts the server. A stored
        /// license outranks the trial here, the reverse of IsLicensed.
        /// </summary>
        public static string GetStatusText()
        {
            if (IsLocalExpiredEnforced())
                return "已过期（输入激活码）";

            if (LastOnlineRejected)
                return "已过期（输入激活码）";

            LicenseInfo license = LicenseStorage.LoadLicense();
            bool licenseExpired = false;
            if (license != null && !string.IsNullOrEmpty(license.Code))
            {
                string expiresAt = !string.IsNullOrEmpty(license.ExpiresAt)
                    ? license.ExpiresAt
                    : LicenseStorage.LoadExpiresAtFromFile();

                if (!string.IsNullOrEmpty(expiresAt) &&
                    DateTime.TryParse(expiresAt, out DateTime exp))
                {
                    // Days are rounded up: 1.2 days left shows 2, 0.3 shows 1, and half a day past
                    // expiry gives ceil(-0.5) = 0, so the expires-today text shows until a full
                    // day has passed.
                    int days = (int)Math.Ceiling((exp - DateTime.UtcNow).TotalDays);
                    if (days > 0) return $"剩余 {days} 天（输入激活码）";
                    if (days == 0) return "今日到期（输入激活码）";
                    licenseExpired = true;
                }
                else
                {
                    return "已激活（输入激活码）";
                }
            }

            if (TrialManager.IsFreeTrialActive())
            {
                int temp = TrialManager.GetRemainingTrialDays();
                return $"试用剩 {temp} 天（输入激活码）";
            }

            // With no stored code and no trial the activate prompt is shown; a passed expiry shows
            // the expired text.
            if (!licenseExpired)
                return "激活插件";

            return "已过期（输入激活码）";
        }

        /// <summary>
        /// Same decision order as GetStatusText with longer wording; with no license and no trial
        /// it reports the trial as ended instead of prompting to activate.
        /// </summary>
        public static string GetLicenseInfo()
        {
            if (IsLocalExpiredEnforced())
                return "已过期（输入激活码）";

            if (LastOnlineRejected)
                return "已过期（输入激活码）";

            LicenseInfo license = LicenseStorage.LoadLicense();
            bool licenseExpired = false;
            if (license != null && !string.IsNullOrEmpty(license.Code))
            {
                string expiresAt = !string.IsNullOrEmpty(license.ExpiresAt)
                    ? license.ExpiresAt
                    : LicenseStorage.LoadExpiresAtFromFile();

                if (!string.IsNullOrEmpty(expiresAt) &&
                    DateTime.TryParse(expiresAt, out DateTime exp))
                {
                    int days = (int)Math.Ceiling((exp - DateTime.UtcNow).TotalDays);
                    if (days > 0) return $"已激活 剩余 {days} 天（输入激活码）";
                    if (days == 0) return "今日到期（输入激活码）";
                    licenseExpired = true;
                }
                else
                {
                    return "已激活（输入激活码）";
                }
            }

            if (TrialManager.IsFreeTrialActive())
            {
                int temp = TrialManager.GetRemainingTrialDays();
                return $"试用期 剩余 {temp} 天（输入激活码）";
            }

            if (!licenseExpired)
                return "试用期已结束（输入激活码）";

            return "已过期（输入激活码）";
        }
    }
}
