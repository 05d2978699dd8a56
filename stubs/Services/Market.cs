// Stand-in for the feature market (market.example/lanhanup/market/features/...). It publishes
// data/market/features.json with the files beside it: index.js and each manifest are built on
// request, with every DLL's and host program's sha256 and size computed from the file served.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Services
{
    [Hosts("market.example")]
    internal static class Market
    {
        private const string Prefix = "/lanhanup/market/features/";

        public static Reply Handle(Call c)
        {
            if (!c.Path.StartsWith(Prefix)) return null;
            string[] p = c.Path.Substring(Prefix.Length).Split('/');
            var index = Index();
            if (p.Length == 1 && p[0] == "index.js")
                return Reply.Text("window.TB_FEATURE_INDEX = " + new JavaScriptSerializer().Serialize(index) + ";\n", "application/javascript; charset=utf-8");
            // _hosts/<host>/<ver>/<file>
            var hosts = index["hosts"] as Dictionary<string, object> ?? new Dictionary<string, object>();
            if (p.Length == 4 && p[0] == "_hosts")
                return hosts.TryGetValue(p[1], out object h) && Is(h, "ver", p[2]) && Is(h, "file", p[3]) ? Send(p[3]) : null;
            var item = ((IEnumerable)index["items"]).OfType<Dictionary<string, object>>().FirstOrDefault(i => Is(i, "id", p[0]));
            if (item == null) return null;
            if (p.Length == 2 && p[1] == "manifest.json") return Reply.Json(item);
            // <id>/<ver>/icon.png and <id>/<ver>/<dll>
            if (p.Length != 3 || !Is(item, "ver", p[1])) return null;
            if (p[2] == "icon.png") return Send("icon.png");
            return item.TryGetValue("excel", out object ex) && Is(ex, "dll", p[2]) ? Send(p[2]) : null;
        }

        /// <summary>features.json with dllSha256 and size added to each excel section, sha256 and size to each host.</summary>
        private static Dictionary<string, object> Index()
        {
            var index = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Program.Data, "market", "features.json")));
            foreach (var item in ((IEnumerable)index["items"]).OfType<Dictionary<string, object>>())
                if (item.TryGetValue("excel", out object ex)) Describe((Dictionary<string, object>)ex, "dll", "dllSha256");
            if (index.TryGetValue("hosts", out object hosts))
                foreach (Dictionary<string, object> h in ((Dictionary<string, object>)hosts).Values) Describe(h, "file", "sha256");
            return index;
        }

        private static void Describe(Dictionary<string, object> d, string fileKey, string shaKey)
        {
            string path = Path.Combine(Program.Data, "market", d[fileKey].ToString());
            if (!File.Exists(path)) return;
            byte[] bytes = File.ReadAllBytes(path);
            using (var sha = SHA256.Create()) d[shaKey] = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
            d["size"] = bytes.LongLength;
        }

        private static bool Is(object section, string key, string value)
        {
            return section is Dictionary<string, object> d && d.TryGetValue(key, out object v) && v != null && v.ToString() == value;
        }

        private static Reply Send(string name)
        {
            string path = Path.Combine(Program.Data, "market", name);
            return File.Exists(path) ? new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(path) } : null;
        }
    }
}
