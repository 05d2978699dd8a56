using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Services
{
    /// <summary>The update service: the highest build published for the platform in data/updates.json.</summary>
    [Hosts("updates.example")]
    internal static class Updates
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/api/version.php") return null;
            var published = new JavaScriptSerializer().Deserialize<Dictionary<string, int[]>>(
                File.ReadAllText(Path.Combine(Program.Data, "updates.json")));
            string platform = c["platform"] ?? "";
            if (!published.TryGetValue(platform, out int[] builds) || builds.Length == 0)
                return Reply.Json(new { ok = false, msg = "未发布的平台: " + platform }, 400);
            return Reply.Json(new { platforms = new Dictionary<string, object> { { platform, new { build = builds.Max() } } } });
        }
    }
}
