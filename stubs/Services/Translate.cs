// Stand-in for the three translation services the add-in calls (MyMemory, Baidu, Youdao): the same
// requests and replies, signatures checked against data/translate_accounts.json, texts translated
// with the small Chinese–English glossary in data/glossary.txt.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Services
{
    /// <summary>The glossary and the accounts the translation routes share.</summary>
    internal static class Glossary
    {
        /// <summary>
        /// Longest glossary entry first at each position (English entries case-insensitive and on
        /// word bounds); anything the glossary does not know passes through unchanged.
        /// </summary>
        public static string Translate(string q, bool fromZh)
        {
            var pairs = File.ReadAllLines(Path.Combine(Program.Data, "glossary.txt"), Encoding.UTF8)
                .Select(l => l.Split('\t')).Where(p => p.Length == 2).ToList();
            var sb = new StringBuilder();
            for (int i = 0; i < q.Length;)
            {
                string[] best = null;
                foreach (var p in pairs)
                {
                    string from = fromZh ? p[0] : p[1];
                    int end = i + from.Length;
                    if ((best == null || from.Length > (fromZh ? best[0] : best[1]).Length) && end <= q.Length
                        && string.Compare(q, i, from, 0, from.Length, true) == 0
                        && (fromZh || ((i == 0 || !char.IsLetter(q[i - 1])) && (end == q.Length || !char.IsLetter(q[end])))))
                        best = p;
                }
                if (best == null) { sb.Append(q[i++]); continue; }
                sb.Append(fromZh ? " " + best[1] + " " : best[0]);
                i += (fromZh ? best[0] : best[1]).Length;
            }
            string s = sb.ToString();
            return fromZh ? Regex.Replace(s, " +", " ").Trim() : Regex.Replace(s, @"(?<=[\u3400-\u9fff]) (?=[\u3400-\u9fff])", "");
        }

        /// <summary>The key or secret of an account (null for an unknown id).</summary>
        public static string Secret(string service, string id)
        {
            var all = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(
                File.ReadAllText(Path.Combine(Program.Data, "translate_accounts.json")));
            string secret;
            return all[service].TryGetValue(id ?? "", out secret) ? secret : null;
        }

        public static string Hex(HashAlgorithm algorithm, string s)
        {
            using (algorithm)
                return string.Concat(algorithm.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>MyMemory: GET /get?q=&amp;langpair=zh-CN|en (or en|zh-CN), no key.</summary>
    [Hosts("api.mymemory.translated.net")]
    internal static class MyMemory
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/get") return null;
            string text = Glossary.Translate(c["q"] ?? "", (c["langpair"] ?? "").StartsWith("zh"));
            return Reply.Json(new { responseData = new { translatedText = text, match = 1 }, responseStatus = 200 });
        }
    }

    /// <summary>Baidu: sign = md5(appid + q + salt + key); a wrong sign gives error 54001.</summary>
    [Hosts("fanyi-api.baidu.com")]
    internal static class Baidu
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/api/trans/vip/translate") return null;
            string q = c["q"] ?? "", key = Glossary.Secret("baidu", c["appid"]);
            if (key == null || Glossary.Hex(MD5.Create(), c["appid"] + q + c["salt"] + key) != c["sign"])
                return Reply.Json(new { error_code = "54001", error_msg = "Invalid Sign" });
            string dst = Glossary.Translate(q, c["from"] == "zh");
            return Reply.Json(new { from = c["from"], to = c["to"], trans_result = new[] { new { src = q, dst } } });
        }
    }

    /// <summary>
    /// Youdao: sign = sha256(appKey + input + salt + curtime + secret), input being q, or for q
    /// longer than 20 characters its first 10, its length and its last 10; a wrong sign gives 202.
    /// </summary>
    [Hosts("openapi.youdao.com")]
    internal static class Youdao
    {
        public static Reply Handle(Call c)
        {
            if (c.Path != "/api") return null;
            string q = c["q"] ?? "", secret = Glossary.Secret("youdao", c["appKey"]);
            string input = q.Length > 20 ? q.Substring(0, 10) + q.Length + q.Substring(q.Length - 10) : q;
            if (secret == null || !Glossary.Hex(SHA256.Create(), c["appKey"] + input + c["salt"] + c["curtime"] + secret).Equals(c["sign"], System.StringComparison.OrdinalIgnoreCase))
                return Reply.Json(new { errorCode = "202" });
            return Reply.Json(new { errorCode = "0", query = q, translation = new[] { Glossary.Translate(q, c["from"] == "zh-CHS") }, l = c["from"] + "2" + c["to"] });
        }
    }
}
