/*
 * Translates every non-blank selected cell through one of three web APIs and copies the results to
 * the clipboard in the selection's layout, with tabs between columns and newlines between rows.
 * Translate picks the direction for each cell from whether it contains CJK ideographs, then calls
 * Request; any exception or empty result counts as a failure. The two keyed providers load their
 * id and secret through GetKey, which prompts once and stores them in a per-user JSON file.
 * DropKey removes them after a run in which every cell failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NorleRix.ExcelIntegration;
using NorleRix.UI;

namespace NorleRix.Features
{
    /// <summary>
    /// 选区翻译：含中文的单元格译为英文，其余译为中文，结果按选区排列复制到剪贴板。
    /// 接口：mymemory（免费）、baidu、youdao（后两者需要用户自己的 id 和密钥）。
    /// </summary>
    internal static class TranslateActions
    {
        /// <summary>
        /// One client is shared by all requests. The 15-second timeout bounds each call, and every
        /// cell waits on .Result in turn.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private const string KEYS_FILE = "translate_keys.json";

        /// <summary>百度、有道的应用 id 和密钥，按接口名存于 %AppData%\TableGIS\translate_keys.json。</summary>
        private class ApiKey
        {
            public string Id { get; set; }
            public string Key { get; set; }
        }

        public static void Translate(string provider)
        {
            var data = SelectionHelper.ReadSelection();
            if (data == null)
            {
                MessageBox.Show("请先选择数据区域！", "TableGIS");
                return;
            }

            ApiKey key = null;
            // mymemory needs no key, so key stays null and key != null later means a keyed
            // provider.
            if (provider != "mymemory")
            {
                key = GetKey(provider);
                if (key == null) return;
            }

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            int ok = 0, fail = 0;
            var lines = new string[rows];
            for (int r = 0; r < rows; r++)
            {
                var cells = new string[cols];
                for (int c = 0; c < cols; c++)
                {
                    string text = Convert.ToString(data[r, c]);
                    // 空单元格原样留空，粘贴后与选区对齐
                    if (string.IsNullOrWhiteSpace(text)) { cells[c] = ""; continue; }
                    string result = null;
                    // The range covers CJK Extension A and the unified ideographs: a match
                    // translates to English, anything else to Chinese. Any exception, including
                    // timeouts and missing JSON fields, is swallowed and counted as a failure.
                    try { result = Request(provider, key, text, Regex.IsMatch(text, @"[\u3400-\u9fff]")); } catch { }
                    if (string.IsNullOrEmpty(result)) { cells[c] = "翻译失败"; fail++; }
                    else { cells[c] = result; ok++; }
                }
                lines[r] = string.Join("\t", cells);
            }

            string msg = $"翻译完成！\n成功 {ok} 个";
            if (fail > 0) msg += $"，失败 {fail} 个";
            // Only a keyed run in which nothing succeeded drops the key. A mix of successes and
            // failures keeps it.
            if (key != null && ok == 0 && fail > 0)
            {
                // 全部失败多半是 id 或密钥不对：清除已保存的，下次运行重新询问
                DropKey(provider);
                msg += "\n已清除保存的 id 和密钥，下次运行时将重新询问。";
            }
            msg += "\n结果已复制到剪贴板，请在右侧空白列直接粘贴即可。";
            ClipboardHelper.CopyAndNotify(string.Join("\n", lines), msg);
        }

        /// <summary>调用接口翻译一段文字，失败返回 null 或抛出异常。</summary>
        private static string Request(string provider, ApiKey key, string q, bool zh)
        {
            // The tick count serves as the salt that both signed providers include in their
            // signatures.
            string salt = DateTime.Now.Ticks.ToString();
            dynamic d;
            switch (provider)
            {
                case "mymemory":
                    d = Get("https://api.mymemory.translated.net/get?q=" + Uri.EscapeDataString(q)
                        + "&langpair=" + Uri.EscapeDataString(zh ? "zh-CN|en" : "en|zh-CN"));
                    // Indexing the deserialized dictionary throws when a field is absent, and
                    // Translate catches that.
                    return d["responseData"]["translatedText"];
                case "baidu":
                    d = Post("https://fanyi-api.baidu.com/api/trans/vip/translate",
                        "q", q, "from", zh ? "zh" : "en", "to", zh ? "en" : "zh", "appid", key.Id, "salt", salt,
                        "sign", Hex(MD5.Create(), key.Id + q + salt + key.Key));
                    // 失败时返回 error_code、error_msg，没有 trans_result
                    return d["trans_result"][0]["dst"];
                case "youdao":
                    string curtime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                    // 签名的 input：超过 20 个字符时取前 10 个字符 + 长度 + 后 10 个字符
                    string input = q.Length > 20 ? q.Substring(0, 10) + q.Length + q.Substring(q.Length - 10) : q;
                    d = Post("https://openapi.youdao.com/api",
                        "q", q, "from", zh ? "zh-CHS" : "en", "to", zh ? "en" : "zh-CHS", "appKey", key.Id, "salt", salt,
                        "curtime", curtime, "signType", "v3", "sign", Hex(SHA256.Create(), key.Id + input + salt + curtime + key.Key));
                    // errorCode is compared as a string, and any value other than "0" is a
                    // failure.
                    if (d["errorCode"] != "0") return null;
                    return d["translation"][0];
            }
            return null;
        }

        private static object Get(string url)
        {
            // The body is parsed into nested dictionaries and object arrays, which Request indexes
            // dynamically.
            return new JavaScriptSerializer().DeserializeObject(_httpClient.GetStringAsync(ServiceUrl.Resolve(url)).Result);
        }

        /// <summary>表单 POST，fields 为 名, 值, 名, 值 …</summary>
        private static object Post(string url, params string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            // Fields are read as name/value pairs, and a trailing unpaired name is ignored.
            for (int i = 0; i + 1 < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            var resp = _httpClient.PostAsync(ServiceUrl.Resolve(url), new FormUrlEncodedContent(form)).Result;
            return new JavaScriptSerializer().DeserializeObject(resp.Content.ReadAsStringAsync().Result);
        }

        private static string Hex(HashAlgorithm algorithm, string s)
        {
            // The using block disposes the algorithm passed in, so each call needs a fresh
            // instance, as Request's Create calls give it.
            using (algorithm)
                return string.Concat(algorithm.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        /// <summary>从 translate_keys.json 删除某接口的 id 和密钥，其他接口的保留。</summary>
        private static void DropKey(string provider)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS", KEYS_FILE);
            var ser = new JavaScriptSerializer();
            try
            {
                var keys = ser.Deserialize<Dictionary<string, ApiKey>>(File.ReadAllText(path));
                // The file is rewritten only if the provider's entry existed. A missing or
                // unreadable file leaves everything unchanged.
                if (keys.Remove(provider)) File.WriteAllText(path, ser.Serialize(keys));
            }
            catch { }
        }

        /// <summary>
        /// 读取已保存的 id 和密钥；没有时弹窗询问一次（格式 id,密钥）并保存。取消返回 null。
        /// </summary>
        private static ApiKey GetKey(string provider)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TableGIS");
            string path = Path.Combine(dir, KEYS_FILE);
            var ser = new JavaScriptSerializer();
            Dictionary<string, ApiKey> keys = null;
            // A missing or unreadable file leaves keys null, and it is then treated as an empty
            // store.
            try { keys = ser.Deserialize<Dictionary<string, ApiKey>>(File.ReadAllText(path)); } catch { }
            keys = keys ?? new Dictionary<string, ApiKey>();

            ApiKey key;
            if (keys.TryGetValue(provider, out key)) return key;

            // Only baidu and youdao reach this point, because mymemory skips GetKey.
            string name = provider == "baidu" ? "百度" : "有道";
            string input = InputDialog.Show(name + "翻译", $"请输入{name}翻译的应用 ID 和密钥，用英文逗号分隔：\nid,密钥", "");
            if (input == null) return null;
            // Splitting into at most two parts keeps any commas that are part of the secret.
            var parts = input.Split(new[] { ',' }, 2);
            if (parts.Length < 2 || parts[0].Trim() == "" || parts[1].Trim() == "")
            {
                MessageBox.Show("格式不正确，应为：id,密钥", "TableGIS");
                return null;
            }

            key = new ApiKey { Id = parts[0].Trim(), Key = parts[1].Trim() };
            keys[provider] = key;
            try
            {
                Directory.CreateDirectory(dir);
                // Other providers' entries are written back unchanged. If saving fails, the key is
                // still used for this run and is asked for again next time.
                File.WriteAllText(path, ser.Serialize(keys));
            }
            catch { }
            return key;
        }
    }
}
