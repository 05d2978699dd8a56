using System.Collections.Generic;
using System.IO;
using NorleRix.Features;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class TranslateTests
    {
        /// <summary>Translates a Chinese, an English and an empty cell; returns the dialogs of each run.</summary>
        private static List<string>[] Go(string provider, int runs, params string[] answers)
        {
            // Deleting the key file first makes the first run ask for a key, so dialog counts
            // start from a known state.
            File.Delete(AppData("translate_keys.json"));
            Select(Sheet(Row("中国移动基站", "Good morning Beijing city", null)), 1, 1, 1, 3);
            ClearClipboard();
            var seen = new List<string>[runs];
            using (StartServices())
                for (int i = 0; i < runs; i++) seen[i] = Run(() => TranslateActions.Translate(provider), answers);
            return seen;
        }

        [Theory]
        [InlineData("mymemory", "")]
        [InlineData("baidu", "20240501000001,bdKey7Qm2xLp9")]
        [InlineData("youdao", "5a1c9e3f7b2d4e60,ydSecret3Hn8Wq")]
        public void EachProvider_TranslatesBothWays_AsksKeyOnce(string provider, string key)
        {
            var seen = Go(provider, 2, key);
            Assert.Equal("China Mobile base station\t早上好北京城市\t", Clipboard);
            Assert.Contains(seen[0], s => s.Contains("成功 2 个"));
            // mymemory asks for no key and shows only the result; the other providers first show
            // the key dialog.
            Assert.Equal(provider == "mymemory" ? 1 : 2, seen[0].Count);
            // The second run reuses the saved key, so only the result dialog appears.
            Assert.Single(seen[1]);
        }

        [Fact]
        public void WrongBaiduKey_EveryCellFails()
        {
            // A youdao key is saved first so the test can check that a failing baidu key leaves
            // other saved keys in place.
            Go("youdao", 1, "5a1c9e3f7b2d4e60,ydSecret3Hn8Wq");
            List<string> wrong, right;
            using (StartServices())
            {
                wrong = Run(() => TranslateActions.Translate("baidu"), "20240501000001,wrong");
                Assert.Equal("翻译失败\t翻译失败\t", Clipboard);
                // A key that fails every cell is not saved, which is why the next run asks again.
                Assert.DoesNotContain("baidu", File.ReadAllText(AppData("translate_keys.json")));
                right = Run(() => TranslateActions.Translate("baidu"), "20240501000001,bdKey7Qm2xLp9");
            }
            Assert.Contains(wrong, s => s.Contains("失败 2 个") && s.Contains("下次运行时将重新询问"));
            Assert.Equal(2, right.Count); // asked again, then done
            Assert.Equal("China Mobile base station\t早上好北京城市\t", Clipboard);
            string saved = File.ReadAllText(AppData("translate_keys.json"));
            Assert.Contains("bdKey7Qm2xLp9", saved);
            Assert.Contains("ydSecret3Hn8Wq", saved);
        }

        [Fact]
        public void CancelledKeyDialog_DoesNothing()
        {
            // A null answer cancels the key dialog: nothing is copied and no key file is written.
            var seen = Go("youdao", 1, new string[] { null })[0];
            Assert.Single(seen);
            Assert.Null(Clipboard);
            Assert.False(File.Exists(AppData("translate_keys.json")));
        }
    }
}
