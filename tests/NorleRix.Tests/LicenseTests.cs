/*
 * Tests the licensing gate, the activation dialog, status texts, the feedback form and startup
 * logging against the local fake service from StartServices, whose request log (Output) the
 * assertions search. Each test starts and ends in Dispose, which clears the rejection flag, the
 * service address override and the license files in app data, so no test depends on the state
 * another one left. Ribbon clicks and dialogs go through Host.Run, which returns one string for
 * each window it saw during the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Control = System.Windows.Forms.Control;
using WF = System.Windows.Forms;
using ExcelDna.Integration.CustomUI;
using NorleRix.License;
using NorleRix.UI;
using Xunit;
using static NorleRix.Tests.Host;

namespace NorleRix.Tests
{
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// Only Id is ever set; Tag and Context always return null.
        /// </summary>
        internal class Ctl : IRibbonControl { public string Id { get; set; } public string Tag => null; public object Context => null; }

        /// <summary>
        /// Calling Dispose here removes anything a previous test or run left behind before this
        /// test begins.
        /// </summary>
        public LicenseTests() { Dispose(); }

        public void Dispose()
        {
            // The flag is static, so it would otherwise carry over from the server-refusal case
            // into later tests.
            LicenseManager.LastOnlineRejected = false;
            // Removes the unreachable address that the offline-grace case sets.
            Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", null);
            // Deleting each of these files when it exists leaves no license, no stored expiry, no
            // verify time, no expired mark and no trial end.
            foreach (var f in new[] { "license.json", "license_expires.txt", "license_last_verify.txt", "license_expired.flag", "trial_end.txt" })
                if (File.Exists(AppData(f))) File.Delete(AppData(f));
        }

        /// <summary>
        /// Round-trip ISO 8601 text for now plus d days, so Days(-8) means eight days ago and
        /// Days(2.5) means two and a half days ahead.
        /// </summary>
        private static string Days(double d) { return DateTime.UtcNow.AddDays(d).ToString("o"); }
        /// <summary>
        /// Uses a fixed, well-formed code. Token and expiry default to null, so Store() alone saves
        /// a license that has neither.
        /// </summary>
        private static void Store(string token = null, string expires = null) { LicenseStorage.SaveLicense(new LicenseInfo { Code = "ABCD-EFGH-JKLM-NPQR", DeviceToken = token, ExpiresAt = expires }); }
        private static List<string> Click(string id) { return Run(() => new TableGisRibbon().OnAction(new Ctl { Id = id })); }
        /// <summary>
        /// Joins the text of every control on the form, so an assertion can find a message wherever
        /// the form shows it.
        /// </summary>
        private static string Texts(Control f) { return string.Join(" ", AllControls(f).Select(c => c.Text)); }

        [Fact]
        public void GatedId_OpensActivationDialog_ActionDoesNotRun()
        {
            // A two-row selection gives the gated feature real input. The cleared clipboard, still
            // null at the end, shows the feature never ran.
            Select(Sheet(Row("a"), Row("b")), 1, 1, 2, 1);
            ClearClipboard();
            using (StartServices())
                Assert.StartsWith("TableGIS 授权激活", Assert.Single(Click("btnUniqueValue")));
            Assert.Null(Clipboard);
        }

        [Fact]
        public void ActivationDialog_RejectsBadFormat_ShowsServiceRefusal()
        {
            using (var s = StartServices())
            {
                var d = new ActivationDialog();
                // The second argument is the typed answer. A four-character code fails the local
                // format check, so no activate request reaches the service.
                Run(() => d.ShowDialog(), "AB12");
                Assert.Contains("授权码格式错误", Texts(d));
                Assert.DoesNotContain(s.Output, l => l.Contains("activate.php"));
                // Sixteen letters with no dashes are sent grouped 4-4-4-4 with dashes. The fake
                // service refuses the code, so no license is saved.
                Run(() => d.ShowDialog(), "ABCDEFGHJKLMNPQR");
                Assert.Contains("激活码无效", Texts(d));
                Assert.Contains(s.Output, l => l.Contains("activate.php") && l.Contains("code=ABCD-EFGH-JKLM-NPQR"));
                Assert.Null(LicenseStorage.LoadLicense());
            }
        }

        [Fact]
        public void ActivateClick_WithStoredToken_VerifiesThenOpensDialogOnRefusal()
        {
            // With a stored token, the activate button first verifies that token. Only after the
            // service refuses it does the dialog open.
            Store("tok");
            using (var s = StartServices())
            {
                Assert.StartsWith("TableGIS 授权激活", Assert.Single(Click("btnActivate")));
                Assert.Contains(s.Output, l => l.Contains("verify.php") && l.Contains("token=tok"));
            }
        }

        [Fact]
        public void IsLicensed_StoredExpiry_OfflineGrace_RefusalAndExpiredMark()
        {
            Assert.False(LicenseManager.IsLicensed());
            // A stored expiry three days ahead grants a license without any token.
            // ClearLicense(false) then removes it before the token cases.
            LicenseStorage.SaveExpiresAtToFile(Days(3));
            Assert.True(LicenseManager.IsLicensed());
            LicenseStorage.ClearLicense(false);

            // 验证不可达：7 天离线宽限
            Store("tok");
            // Nothing listens on port 1, so verification is unreachable and the last successful
            // verify time decides: six days ago is inside the seven-day grace, eight days ago is
            // not.
            Environment.SetEnvironmentVariable("TABLEGIS_SERVICE_BASE", "http://127.0.0.1:1");
            LicenseStorage.SaveLastVerifySuccess(Days(-6));
            Assert.True(LicenseManager.IsLicensed());
            LicenseStorage.SaveLastVerifySuccess(Days(-8));
            Assert.False(LicenseManager.IsLicensed());

            // 服务器拒绝：宽限期内也不放行
            LicenseStorage.SaveLastVerifySuccess(Days(-1));
            // This time the fake service answers and refuses the token. That blocks the license
            // even one day into the grace period and sets LastOnlineRejected, which is cleared
            // before the next step.
            using (StartServices()) Assert.False(LicenseManager.IsLicensed());
            Assert.True(LicenseManager.LastOnlineRejected);
            LicenseManager.LastOnlineRejected = false;

            // 本地到期：标记过期，标记在最后一次成功验证 7 天后生效
            Store(null, Days(-1));
            Assert.False(LicenseManager.IsLicensed());
            Assert.True(LicenseStorage.IsLicenseExpiredMarked());
            Store(null, Days(30));
            Assert.True(LicenseManager.IsLicensed());
            // Moving the last success back eight days makes the earlier expired mark enforced. The
            // status then reads expired even though the stored expiry is 30 days ahead.
            LicenseStorage.SaveLastVerifySuccess(Days(-8));
            Assert.True(LicenseManager.IsLocalExpiredEnforced());
            Assert.Equal("已过期（输入激活码）", LicenseManager.GetStatusText());
        }

        [Fact]
        public void StatusTexts()
        {
            // With no license, trial or expiry files, the status asks to activate and the info
            // text reports the trial as ended.
            Assert.Equal("激活插件", LicenseManager.GetStatusText());
            Assert.Equal("试用期已结束（输入激活码）", LicenseManager.GetLicenseInfo());
            Directory.CreateDirectory(AppData());
            // A trial end 1.5 days ahead is shown as 2 days left, so partial days count as whole
            // days.
            File.WriteAllText(AppData("trial_end.txt"), Days(1.5));
            Assert.Equal("试用剩 2 天（输入激活码）", LicenseManager.GetStatusText());
            Assert.Equal("试用期 剩余 2 天（输入激活码）", LicenseManager.GetLicenseInfo());
            Store();
            Assert.Equal("已激活（输入激活码）", LicenseManager.GetStatusText());
            // An expiry 2.5 days ahead shows 3 days. An expiry half a day past shows the due-today
            // text rather than expired.
            Store(null, Days(2.5));
            Assert.Equal("剩余 3 天（输入激活码）", LicenseManager.GetStatusText());
            Assert.Equal("已激活 剩余 3 天（输入激活码）", LicenseManager.GetLicenseInfo());
            Store(null, Days(-0.5));
            Assert.Equal("今日到期（输入激活码）", LicenseManager.GetStatusText());
            // An expiry two days past, with the trial file still present, falls back to the trial
            // text. Deleting the trial file leaves only the expired text.
            Store(null, Days(-2));
            Assert.Equal("试用剩 2 天（输入激活码）", LicenseManager.GetStatusText());
            File.Delete(AppData("trial_end.txt"));
            Assert.Equal("已过期（输入激活码）", LicenseManager.GetStatusText());
        }

        [Fact]
        public void Feedback_AboutWindowSendsAndThanks_BlankNotSent()
        {
            // The feedback button opens the about window even with no license.
            Assert.StartsWith("关于 TableGIS", Assert.Single(Click("btnContactFeedback")));
            using (var s = StartServices())
            using (var f = new AboutForm())
            {
                f.Show();
                var box = AllControls(f).OfType<WF.TextBox>().Single();
                var send = AllControls(f).OfType<WF.Button>().Single(b => b.Text == "发送");
                // A whitespace-only message is not sent: exactly one feedback request appears in
                // Output, and it is for the second message.
                box.Text = "  ";
                send.PerformClick();
                box.Text = "希望支持更多坐标系";
                send.PerformClick();
                // The thank-you text appears asynchronously, so messages are pumped for up to 100
                // × 50 ms, about 5 s, until it shows.
                for (int i = 0; i < 100 && !Texts(f).Contains("感谢"); i++) { WF.Application.DoEvents(); Thread.Sleep(50); }
                Assert.Contains("感谢您的反馈", Texts(f));
                Assert.Single(s.Output, l => l.Contains("feedback.php"));
                Assert.Contains(s.Output, l => l.StartsWith("feedback") && l.EndsWith("希望支持更多坐标系"));
            }
        }

        [Fact]
        public void AutoOpen_AppendsStartupLine_SendsStartupEvent()
        {
            string log = AppData("plugin_startup.log");
            // Dispose does not delete the startup log, so the test counts lines before and expects
            // exactly one more.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            using (var s = StartServices())
            {
                new global::NorleRix.AddIn.NorleRix().AutoOpen();
                Assert.Equal(before + 1, File.ReadAllLines(log).Length);
                // The startup event arrives in the background, so Output is polled for up to 5 s.
                for (int i = 0; i < 100 && !s.Output.Any(l => l.StartsWith("event plugin_startup")); i++) Thread.Sleep(50);
                Assert.Contains(s.Output, l => l.StartsWith("event plugin_startup platform=excel"));
            }
        }
    }
}
