/*
 * Derives trial status only from the stored trial-end text. A missing, empty or unparsable value
 * means no trial, so IsFreeTrialActive gives false and GetRemainingTrialDays gives 0.
 */
using System;

namespace NorleRix.License
{
    /// <summary>
    /// 免费试用：试用结束时间由授予方写入 LicenseStorage，插件自己从不开始试用。没有记录即没有试用。
    /// </summary>
    internal static class TrialManager
    {
        public static bool IsFreeTrialActive()
        {
            DateTime end;
            return TryGetTrialEnd(out end) && DateTime.UtcNow < end;
        }

        /// <summary>剩余天数，与其他天数一样向上取整；没有试用或已结束为 0。</summary>
        public static int GetRemainingTrialDays()
        {
            DateTime end;
            if (!TryGetTrialEnd(out end)) return 0;
            // Example: an end 1.2 days ahead gives Ceiling(1.2) = 2; an end already past gives a
            // negative span, which is clamped to 0.
            return Math.Max(0, (int)Math.Ceiling((end - DateTime.UtcNow).TotalDays));
        }

        private static bool TryGetTrialEnd(out DateTime end)
        {
            end = DateTime.MinValue;
            string s = LicenseStorage.LoadTrialEnd();
            // AdjustToUniversal converts a time with an offset to UTC so that it compares with
            // UtcNow; a time with no offset is taken unchanged.
            return !string.IsNullOrEmpty(s) && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out end);
        }
    }
}
