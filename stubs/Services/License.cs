namespace Services
{
    /// <summary>The licence server: it refuses every activation and every verification, whatever it is sent.</summary>
    [Hosts("license.example")]
    internal static class License
    {
        public static Reply Handle(Call c)
        {
            switch (c.Path)
            {
                case "/api/activate.php": return Reply.Json(new { ok = false, msg = "激活码无效" });
                case "/api/verify.php": return Reply.Json(new { ok = false, msg = "授权校验失败" });
            }
            return null;
        }
    }
}
