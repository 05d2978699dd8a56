/*
 * Builds a fixed-width sidebar panel with product, version and license status, contact rows that
 * each have a copy button, a QR image fetched in the background, and a small feedback chat.
 * InitializeComponents creates and places every child control once, moving a running vertical
 * offset down the panel, so each block's height step decides where the next block starts. Copy
 * buttons go through CopyToClipboard, which shows a short-lived confirmation on the button. The
 * feedback box and send button go through BtnSend_Click, which echoes the text into the read-only
 * chat log via AppendChatMessage and posts it as a form-encoded request. Both network calls run
 * off the UI thread and hand results back with Invoke or BeginInvoke.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using WinForms = System.Windows.Forms;
using System.Diagnostics;
using NorleRix.License;

namespace NorleRix.UI
{
    /// <summary>
    /// 关于我们侧拉控件
    /// </summary>
    internal class AboutSidebarControl : WinForms.UserControl
    {
        // 控件声明
        private WinForms.Label lblTitle;
        private WinForms.Label lblDesc;
        private WinForms.Label lblVersion;
        private WinForms.Label lblLicense;
        private WinForms.LinkLabel lblDownloadUrl;
        private WinForms.Label lblEmailLabel;
        private WinForms.Label lblEmail;
        private WinForms.Button btnCopyEmail;
        private WinForms.Label lblWechatLabel;
        private WinForms.Label lblWechat;
        private WinForms.Button btnCopyWechat;
        private WinForms.Label lblQQLabel;
        private WinForms.Label lblQQ;
        private WinForms.Button btnCopyQQ;
        /// <summary>
        /// The feedback input, send button and chat log are the state shared by the KeyDown
        /// handler, BtnSend_Click and the network continuation that reports the outcome.
        /// </summary>
        private WinForms.TextBox txtFeedback;
        private WinForms.Button btnSend;
        private WinForms.RichTextBox rtbChat;
        private WinForms.Label lblFeedbackTitle;

        public AboutSidebarControl()
        {
            // Width must be set before InitializeComponents, because the inner width and the
            // copy-button positions are computed from it once and stay fixed after creation.
            Width = 320;
            BackColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("Microsoft YaHei", 9F);
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // With Width 320 and pad 16, innerW is 288, which is the width used by the separators,
            // the license label and the chat log. y is the running top edge that each block
            // advances.
            int pad = 16;
            int innerW = Width - pad * 2;
            int y = 12;

            // ===== 标题区 =====
            lblTitle = new WinForms.Label
            {
                Text = "TableGIS",
                Location = new System.Drawing.Point(pad, y),
                AutoSize = true,
                Font = new System.Drawing.Font("Microsoft YaHei", 14F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(102, 126, 234)
            };
            // Each y step is roughly the block's text height plus spacing, so changing one step
            // shifts every block below it.
            y += 28;

            lblDesc = new WinForms.Label
            {
                Text = "通信工程师的地理数据处理工具箱",
                Location = new System.Drawing.Point(pad, y),
                AutoSize = true,
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font("Microsoft YaHei", 9F)
            };
            y += 22;

            lblVersion = new WinForms.Label
            {
                Text = "版本: 1.0.0",
                Location = new System.Drawing.Point(pad, y),
                AutoSize = true,
                ForeColor = System.Drawing.Color.FromArgb(102, 126, 234),
                Font = new System.Drawing.Font("Microsoft YaHei", 9F)
            };
            y += 20;

            // The license status text is read once, at construction, so the label does not change
            // until the control is created again.
            lblLicense = new WinForms.Label
            {
                Text = "授权: " + License.LicenseManager.GetStatusText(),
                Location = new System.Drawing.Point(pad, y),
                Size = new System.Drawing.Size(innerW, 18),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font("Microsoft YaHei", 8.5F)
            };
            y += 24;

            // 分隔线
            var sep1 = new WinForms.Panel
            {
                Location = new System.Drawing.Point(pad, y),
                Size = new System.Drawing.Size(innerW, 1),
                BackColor = System.Drawing.Color.FromArgb(238, 238, 238)
            };
            y += 8;

            // 联系信息区
            var lblContactTitle = new WinForms.Label
            {
                Text = "联系信息",
                Location = new System.Drawing.Point(pad, y),
                AutoSize = true,
                Font = new System.Drawing.Font("Microsoft YaHei", 9F, System.Drawing.FontStyle.Bold)
            };
            y += 22;

            lblDownloadUrl = new WinForms.LinkLabel
            {
                Text = "www.maps-tool.example",
                Location = new System.Drawing.Point(pad, y),
                AutoSize = true,
                LinkColor = System.Drawing.Color.FromArgb(102, 126, 234),
                Font = new System.Drawing.Font("Microsoft YaHei", 8.5F)
            };
            lblDownloadUrl.LinkClicked += (s, e) =>
            {
                // Any failure to start the URL handler is swallowed, and the click then does
                // nothing.
                try { Process.Start("https://www.maps-tool.example/"); } catch { }
            };
            y += 20;

            lblEmailLabel = new WinForms.Label { Text = "邮箱:", Location = new System.Drawing.Point(pad, y), AutoSize = true, ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font("Microsoft YaHei", 8.5F) };
            lblEmail = new WinForms.Label { Text = "contact@maps-tool.example", Location = new System.Drawing.Point(pad + 36, y), AutoSize = true, Font = new System.Drawing.Font("Microsoft YaHei", 8.5F) };
            // Copy buttons sit at Width - 52, which is x = 268 for a 320-wide control, so a
            // 36-pixel button ends 16 pixels from the right edge, matching pad. They are raised 2
            // pixels to centre on the 20-pixel row.
            btnCopyEmail = new WinForms.Button { Text = "复制", Location = new System.Drawing.Point(Width - 52, y - 2), Size = new System.Drawing.Size(36, 20), Font = new System.Drawing.Font("Microsoft YaHei", 7.5F), BackColor = System.Drawing.Color.FromArgb(102, 126, 234), ForeColor = System.Drawing.Color.White, FlatStyle = WinForms.FlatStyle.Flat };
            btnCopyEmail.FlatAppearance.BorderSize = 0;
            // The lambda reads lblEmail.Text when the click happens, so whatever the label shows
            // at that moment is what gets copied.
            btnCopyEmail.Click += (s, e) => CopyToClipboard(lblEmail.Text, btnCopyEmail);
            y += 22;

            lblWechatLabel = new WinForms.Label { Text = "微信:", Location = new System.Drawing.Point(pad, y), AutoSize = true, ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font("Microsoft YaHei", 8.5F) };
            lblWechat = new WinForms.Label { Text = "demo_contact", Location = new System.Drawing.Point(pad + 36, y), AutoSize = true, Font = new System.Drawing.Font("Microsoft YaHei", 8.5F) };
            btnCopyWechat = new WinForms.Button { Text = "复制", Location = new System.Drawing.Point(Width - 52, y - 2), Size = new System.Drawing.Size(36, 20), Font = new System.Drawing.Font("Microsoft YaHei", 7.5F), BackColor = System.Drawing.Color.FromArgb(102, 126, 234), ForeColor = System.Drawing.Color.White, FlatStyle = WinForms.FlatStyle.Flat };
            btnCopyWechat.FlatAppearance.BorderSize = 0;
            btnCopyWechat.Click += (s, e) => CopyToClipboard(lblWechat.Text, btnCopyWechat);
            y += 22;

            lblQQLabel = new WinForms.Label { Text = "QQ群:", Location = new System.Drawing.Point(pad, y), AutoSize = true, ForeColor = System.Drawing.Color.Gray, Font = new System.Drawing.Font("Microsoft YaHei", 8.5F) };
            // This value label is offset by 42 rather than 36, giving the longer caption on its
            // left more room.
            lblQQ = new WinForms.Label { Text = "100000001", Location = new System.Drawing.Point(pad + 42, y), AutoSize = true, Font = new System.Drawing.Font("Microsoft YaHei", 8.5F) };
            btnCopyQQ = new WinForms.Button { Text = "复制", Location = new System.Drawing.Point(Width - 52, y - 2), Size = new System.Drawing.Size(36, 20), Font = new System.Drawing.Font("Microsoft YaHei", 7.5F), BackColor = System.Drawing.Color.FromArgb(102, 126, 234), ForeColor = System.Drawing.Color.White, FlatStyle = WinForms.FlatStyle.Flat };
            btnCopyQQ.FlatAppearance.BorderSize = 0;
            btnCopyQQ.Click += (s, e) => CopyToClipboard(lblQQ.Text, btnCopyQQ);
            y += 22;

            // 微信二维码
            var picQr = new WinForms.PictureBox
            {
                Location = new System.Drawing.Point(pad + (innerW - 90) / 2, y),
                Size = new System.Drawing.Size(90, 90),
                SizeMode = WinForms.PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.Transparent,
                Visible = false
            };
            Controls.Add(picQr);
            // The 94-pixel step reserves room for the 90-pixel image even while it is hidden, so
            // nothing below moves when it appears.
            y += 94;

            // The task is started and not awaited. Any exception, including a download error or a
            // failing Invoke, ends in the empty catch, and the picture stays hidden.
            _ = Task.Run(async () =>
            {
                try
                {
                    byte[] imgData;
                    using (var wc = new WebClient())
                    {
                        imgData = await wc.DownloadDataTaskAsync(ServiceUrl.Resolve("https://www.maps-tool.example/weixin.png"));
                    }
                    // An empty or null response leaves the picture hidden.
                    if (imgData == null || imgData.Length == 0) return;
                    // Image creation and assignment run on the UI thread through Invoke, because
                    // picQr is a UI control.
                    Invoke(new WinForms.MethodInvoker(() =>
                    {
                        using (var ms = new System.IO.MemoryStream(imgData))
                        using (var img = System.Drawing.Image.FromStream(ms))
                        {
                            // A Bitmap copy is taken because an image from Image.FromStream needs
                            // its stream to stay open. The copy lets both the stream and the
                            // source image be disposed when the using blocks end.
                            picQr.Image = new System.Drawing.Bitmap(img);
                            picQr.Visible = true;
                        }
                    }));
                }
                catch { /* 图片加载失败不影响主功能 */ }
            });

            // 分隔线
            var sep2 = new WinForms.Panel
            {
                Location = new System.Drawing.Point(pad, y),
                Size = new System.Drawing.Size(innerW, 1),
                BackColor = System.Drawing.Color.FromArgb(238, 238, 238)
            };
            y += 8;

            // ===== 反馈区 =====
            lblFeedbackTitle = new WinForms.Label
            {
                Text = "意见反馈",
                Location = new System.Drawing.Point(pad, y),
                AutoSize = true,
                Font = new System.Drawing.Font("Microsoft YaHei", 9F, System.Drawing.FontStyle.Bold)
            };
            y += 22;

            rtbChat = new WinForms.RichTextBox
            {
                Location = new System.Drawing.Point(pad, y),
                Size = new System.Drawing.Size(innerW, 100),
                BackColor = System.Drawing.Color.FromArgb(245, 245, 245),
                BorderStyle = WinForms.BorderStyle.None,
                ReadOnly = true,
                Font = new System.Drawing.Font("Microsoft YaHei", 8.5F)
            };
            // The log opens with a greeting from the non-user side, styled by AppendChatMessage
            // with isUser false.
            AppendChatMessage("T", "欢迎反馈！请告诉我们遇到的问题或改进建议。", false);
            y += 104;

            // The box is innerW - 70 = 218 wide and ends at x 234. The 64-wide send button starts
            // at 16 + 288 - 64 = 240, leaving a 6-pixel gap.
            txtFeedback = new WinForms.TextBox
            {
                Location = new System.Drawing.Point(pad, y),
                Size = new System.Drawing.Size(innerW - 70, 36),
                Font = new System.Drawing.Font("Microsoft YaHei", 8.5F),
                Multiline = true
            };
            // The gray placeholder is ordinary Text, so the focus handlers and BtnSend_Click all
            // compare against this same literal.
            txtFeedback.Text = "请输入反馈内容...";
            txtFeedback.ForeColor = System.Drawing.Color.Gray;
            // The box is cleared only when it holds exactly the placeholder, so real input
            // survives a refocus.
            txtFeedback.GotFocus += (s, e) => { if (txtFeedback.Text == "请输入反馈内容...") { txtFeedback.Text = ""; txtFeedback.ForeColor = System.Drawing.SystemColors.WindowText; } };
            // The placeholder comes back when the box is left empty or whitespace-only.
            txtFeedback.LostFocus += (s, e) => { if (string.IsNullOrWhiteSpace(txtFeedback.Text)) { txtFeedback.Text = "请输入反馈内容..."; txtFeedback.ForeColor = System.Drawing.Color.Gray; } };

            btnSend = new WinForms.Button
            {
                Text = "发送",
                Location = new System.Drawing.Point(pad + innerW - 64, y),
                Size = new System.Drawing.Size(64, 36),
                Font = new System.Drawing.Font("Microsoft YaHei", 8.5F, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(102, 126, 234),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = WinForms.FlatStyle.Flat
            };
            btnSend.FlatAppearance.BorderSize = 0;
            btnSend.Click += BtnSend_Click;
            y += 40;

            var lblHint = new WinForms.Label
            {
                Text = "Ctrl+Enter 发送",
                Location = new System.Drawing.Point(pad, y),
                AutoSize = true,
                ForeColor = System.Drawing.Color.LightGray,
                Font = new System.Drawing.Font("Microsoft YaHei", 7.5F)
            };

            txtFeedback.KeyDown += (s, e) =>
            {
                // Ctrl+Enter sends. SuppressKeyPress keeps the newline out of the multiline box,
                // and the Enabled check blocks a second send while a request is in flight.
                if (e.Control && e.KeyCode == WinForms.Keys.Return) { e.SuppressKeyPress = true; if (btnSend.Enabled) BtnSend_Click(s, e); }
            };

            // All remaining controls are added here in one batch; picQr was already added on its
            // own.
            Controls.AddRange(new WinForms.Control[]
            {
                lblTitle, lblDesc, lblVersion, lblLicense,
                sep1,
                lblContactTitle,
                lblDownloadUrl, lblEmailLabel, lblEmail, btnCopyEmail,
                lblWechatLabel, lblWechat, btnCopyWechat,
                lblQQLabel, lblQQ, btnCopyQQ,
                sep2,
                lblFeedbackTitle, rtbChat, txtFeedback, btnSend, lblHint
            });
        }

        /// <summary>
        /// Puts the text on the clipboard, then turns the button green with a confirmation caption.
        /// After 1200 ms a one-shot timer restores the caption and blue colour and disposes itself.
        /// Clipboard.SetText throws on an empty string or when the clipboard cannot be opened; the
        /// empty catch then leaves the button unchanged.
        /// </summary>
        private void CopyToClipboard(string text, WinForms.Button btn)
        {
            try
            {
                WinForms.Clipboard.SetText(text);
                btn.Text = "已复制";
                btn.BackColor = System.Drawing.Color.FromArgb(76, 175, 80);
                // Each click creates its own timer, so rapid clicks schedule several restores, and
                // whichever fires first resets the button.
                var timer = new WinForms.Timer { Interval = 1200 };
                timer.Tick += (s, e) =>
                {
                    timer.Stop(); timer.Dispose();
                    btn.Text = "复制";
                    btn.BackColor = System.Drawing.Color.FromArgb(102, 126, 234);
                };
                timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// The caret moves to the end and the colour and font are set as the selection style before
        /// AppendText, so only the new line takes that style. The prefix and bold weight depend
        /// only on isUser.
        /// </summary>
        private void AppendChatMessage(string avatar, string text, bool isUser)
        {
            string prefix = isUser ? "我: " : "T: ";
            System.Drawing.Color color = isUser ? System.Drawing.Color.FromArgb(102, 126, 234) : System.Drawing.Color.FromArgb(80, 80, 80);
            rtbChat.SelectionStart = rtbChat.TextLength;
            rtbChat.SelectionColor = color;
            rtbChat.SelectionFont = new System.Drawing.Font("Microsoft YaHei", 8.5F, isUser ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
            rtbChat.AppendText(prefix + text + "\n");
            // Keeps the newest message in view.
            rtbChat.ScrollToCaret();
        }

        /// <summary>
        /// Ignores blank input and the placeholder, echoes the message, and disables the button. It
        /// then builds the form body and posts it without waiting. The button is re-enabled either
        /// in the continuation or in the catch, if something throws before the post is started.
        /// </summary>
        private void BtnSend_Click(object sender, EventArgs e)
        {
            string content = txtFeedback.Text.Trim();
            // Trimming happens first, so whitespace-only input counts as empty.
            if (string.IsNullOrEmpty(content) || content == "请输入反馈内容...") return;
            AppendChatMessage("我", content, true);
            txtFeedback.Text = "";
            btnSend.Enabled = false;
            btnSend.Text = "发送中";

            try
            {
                // This is a process-wide setting, applied before the request is created.
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11;
                var hwInfo = HardwareFingerprint.GetHardwareInfo();
                string hardwareHash = HardwareFingerprint.HashForLicense(hwInfo);
                var licData = LicenseStorage.LoadLicense();
                string licCode = licData?.Code ?? "";
                // statusType is "activated" only when a stored license has a non-empty code. A
                // null license gives an empty code and "trial".
                string statusType = licData != null && !string.IsNullOrEmpty(licData.Code) ? "activated" : "trial";
                // Every value is escaped with Uri.EscapeDataString so that ampersands or equals
                // signs cannot split the form fields; for example, feedback a&b is sent as a%26b.
                string body = $"content={Uri.EscapeDataString(content)}&source=excel_plugin&platform=excel&hardware_hash={Uri.EscapeDataString(hardwareHash)}&license_code={Uri.EscapeDataString(licCode)}&status_type={Uri.EscapeDataString(statusType)}";
                var clientHttp = new System.Net.Http.HttpClient();
                // A request that runs past ten seconds ends as a cancelled task, which the
                // continuation reports as failure.
                clientHttp.Timeout = TimeSpan.FromSeconds(10);
                var httpContent = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
                // PostAsync is not awaited: the handler returns at once, and ContinueWith runs
                // when the request finishes, fails or times out.
                clientHttp.PostAsync(ServiceUrl.Resolve("https://www.maps-tool.example/upload/api/feedback.php"), httpContent)
                    .ContinueWith(t =>
                    {
                        // The client is disposed only in the continuation, after the request has
                        // ended.
                        clientHttp.Dispose();
                        try
                        {
                            // Button and log updates are posted back to the UI thread. If that
                            // throws ObjectDisposedException, the outcome is dropped.
                            BeginInvoke(new Action(() =>
                            {
                                btnSend.Enabled = true;
                                btnSend.Text = "发送";
                                // Success needs a task that completed without fault or
                                // cancellation and a 2xx status. t.Result is read only after the
                                // fault and cancel checks pass.
                                if (t.IsCompleted && !t.IsFaulted && !t.IsCanceled && t.Result != null && t.Result.IsSuccessStatusCode)
                                {
                                    AppendChatMessage("T", "感谢您的反馈！我们会认真处理您的建议。", false);
                                }
                                else
                                {
                                    AppendChatMessage("T", "发送失败，请稍后再试。", false);
                                }
                            }));
                        }
                        catch (ObjectDisposedException) { }
                    });
            }
            catch { btnSend.Enabled = true; btnSend.Text = "发送"; AppendChatMessage("T", "发送失败，请检查网络连接。", false); }
        }
    }
}
