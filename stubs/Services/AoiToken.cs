using System;

namespace Services
{
    /// <summary>
    /// The AOI tool's token service: POST hardware_hash and platform; a fresh random token and nonce,
    /// expires_at one hour ahead in unix seconds as a quoted string.
    /// </summary>
    [Hosts("addin-service.example")]
    internal static class AoiToken
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/lanhanup/api/aoi_token.php") return null;
            if (string.IsNullOrEmpty(c["hardware_hash"])) return Reply.Json(new { ok = false, msg = "缺少 hardware_hash" }, 400);
            long expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            return Reply.Json(new { ok = true, token = Guid.NewGuid().ToString("N"), expires_at = expires.ToString(), nonce = Guid.NewGuid().ToString("N").Substring(0, 16) });
        }
    }
}
