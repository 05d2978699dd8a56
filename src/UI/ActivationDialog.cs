/*
 * Builds the activation form, whose size follows the screen DPI, and shows the license state, the
 * stored code, a hash of the machine's hardware, and a QR image that is downloaded once the form
 * is on screen. The constructor lays out controls top to bottom with a running y offset.
 * TxtCode_TextChanged regroups whatever is typed into dash-separated blocks of four.
 * BtnActivate_Click checks the code's shape before passing it to LicenseManager.Activate, and sets
 * DialogResult.OK only when activation succeeds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using NorleRix.License;

namespace NorleRix.UI
{
    internal class ActivationDialog : Form
    {
        private TextBox txtCode;
        private Button btnActivate;
        private Button btnCancel;
        private Label lblError;
        private PictureBox picQr;

        // DPI缩放因子
        private readonly float _dpiScale;

        // 基础尺寸（96 DPI下的设计尺寸）
        private const int BASE_WIDTH = 380;
        private const int BASE_HEIGHT = 410;

        public ActivationDialog()
        {
            // 获取DPI缩放因子
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // DpiX is measured against the 96 DPI baseline, so a 144 DPI screen gives 1.5.
                _dpiScale = g.DpiX / 96.0f;
            }

            // 限制缩放范围
            float scale = Math.Max(0.8f, Math.Min(_dpiScale, 2.5f));

            // DPI缩放辅助方法
            int S(int value)
            {
                // Uses the clamped scale rather than _dpiScale and truncates, so at 1.5 S(20) is
                // 30 and S(25) is 37.
                return (int)(value * scale);
            }

            // 获取屏幕信息
            Rectangle screen = Screen.FromPoint(Cursor.Position).WorkingArea;

            // 计算窗体大小
            int width = (int)(BASE_WIDTH * scale);
            // At scale 1.5 the form asks for 570 by 615 before it is capped to the screen.
            int height = (int)(BASE_HEIGHT * scale);

            // 限制在屏幕范围内
            int maxWidth = (int)(screen.Width * 0.8);
            // Caps are taken from the working area of the monitor under the cursor, not the
            // primary screen.
            int maxHeight = (int)(screen.Height * 0.85);
            width = Math.Min(width, maxWidth);
            height = Math.Min(height, maxHeight);

            // 保持最小尺寸
            width = Math.Max(width, 300);
            // Floors are applied after the caps, so even a tiny working area yields at least 300
            // by 180.
            height = Math.Max(height, 180);

            Text = "TableGIS 授权激活";
            ClientSize = new Size(width, height);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 9.5f);
            BackColor = Color.White;

            // Controls are positioned with S() offsets from y, independently of the capped height
            // computed above.
            int m = S(20); // margin
            int contentW = width - m * 2;
            // y is the running top edge; each block below is placed at y and then advances it by
            // its height plus a gap.
            int y = S(14);

            // 授权信息
            string version = LicenseManager.GetLicenseInfo();
            var lblVersion = new Label
            {
                Text = version,
                Location = new Point(m, y),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(22, 119, 255)
            };
            y += S(24);

            // 当前激活码
            LicenseInfo info = LicenseStorage.LoadLicense();
            // A missing license or an empty Code both show the placeholder text.
            string currentCode = info != null && !string.IsNullOrEmpty(info.Code) ? info.Code : "（空）";
            var lblCurrentCode = new Label
            {
                Text = $"当前激活码：{currentCode}",
                Location = new Point(m, y),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9f),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            y += S(22);

            // 机器码
            var hwInfo = HardwareFingerprint.GetHardwareInfo();
            // A null hash becomes an empty string, so the label is blank instead of failing.
            string hwHash = HardwareFingerprint.HashForLicense(hwInfo) ?? "";
            var lblHw = new Label
            {
                Text = hwHash,
                Location = new Point(m, y),
                AutoSize = true,
                Font = new Font("Consolas", 8f),
                ForeColor = Color.FromArgb(180, 180, 180)
            };
            y += S(20);

            // 公众号
            var lblWx = new Label
            {
                Text = "加群领激活码",
                Location = new Point(m, y),
                AutoSize = false,
                Size = new Size(contentW, S(20)),
                ForeColor = Color.FromArgb(220, 53, 69),
                Font = new Font("Microsoft YaHei", 9f, FontStyle.Bold)
            };
            // This label is added here, while the other labels are added together in the AddRange
            // call at the end.
            Controls.Add(lblWx);
            y += S(20);

            // 微信二维码图片框
            picQr = new PictureBox
            {
                Location = new Point(m + (contentW - S(120)) / 2, y),
                Size = new Size(S(120), S(120)),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Visible = false
            };
            Controls.Add(picQr);
            // Space for the image is reserved even while it is hidden, so the layout below does
            // not move when it appears.
            y += S(122);

            // 授权码输入框
            txtCode = new TextBox
            {
                Location = new Point(m, y),
                Size = new Size(contentW, S(28)),
                Font = new Font("Consolas", 12f),
                MaxLength = 19,
                CharacterCasing = CharacterCasing.Upper
            };
            // Enter clears the gray placeholder only if it is still unchanged, and Leave restores
            // it when the box is left empty.
            txtCode.Enter += (s, e) => { if (txtCode.Text == "XXXX-XXXX-XXXX-XXXX") { txtCode.Text = ""; txtCode.ForeColor = Color.Black; } };
            txtCode.Leave += (s, e) => { if (string.IsNullOrEmpty(txtCode.Text)) { txtCode.Text = "XXXX-XXXX-XXXX-XXXX"; txtCode.ForeColor = Color.Gray; } };
            // The placeholder is assigned before TextChanged is subscribed on the next line, so it
            // is not reformatted at startup. MaxLength 19 is 16 characters plus 3 dashes, but it
            // limits only user typing.
            txtCode.Text = "XXXX-XXXX-XXXX-XXXX";
            txtCode.ForeColor = Color.Gray;
            txtCode.TextChanged += TxtCode_TextChanged;
            y += S(34);

            // 错误提示
            lblError = new Label
            {
                Location = new Point(m, y),
                Size = new Size(contentW, S(20)),
                ForeColor = Color.Red,
                Font = new Font("Microsoft YaHei", 9f),
                Visible = false
            };
            y += S(22);

            // 分隔线
            var divider = new Panel
            {
                Location = new Point(m, y),
                Size = new Size(contentW, 1),
                BackColor = Color.FromArgb(238, 238, 238)
            };
            y += S(14);

            // 两个按钮并排居中
            int btnW = S(90);
            int btnH = S(36);
            int btnSpacing = S(20);
            int totalBtnW = btnW * 2 + btnSpacing;
            // Centers both buttons on the full width: at scale 1, the pair is 200 wide and starts
            // at (380 - 200) / 2 = 90.
            int btnStartX = (width - totalBtnW) / 2;

            btnActivate = new Button
            {
                Text = "激  活",
                Location = new Point(btnStartX, y),
                Size = new Size(btnW, btnH),
                Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(102, 126, 234),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnActivate.FlatAppearance.BorderSize = 0;
            btnActivate.Click += BtnActivate_Click;
            btnCancel = new Button
            {
                Text = "取  消",
                Location = new Point(btnStartX + btnW + btnSpacing, y),
                Size = new Size(btnW, btnH),
                Font = new Font("Microsoft YaHei", 9.5f)
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { lblVersion, lblCurrentCode, lblHw, txtCode, lblError, divider, btnActivate, btnCancel });
            // Enter triggers activation and Esc triggers cancel.
            AcceptButton = btnActivate;
            CancelButton = btnCancel;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Started here so the dialog is already visible during the download. It is async void
            // and not awaited, so OnShown returns immediately.
            LoadQrCodeAsync();
        }

        private async void LoadQrCodeAsync()
        {
            try
            {
                using (var wc = new WebClient())
                {
                    // The query parameter changes with Environment.TickCount, so each request URL
                    // differs.
                    byte[] data = await wc.DownloadDataTaskAsync(ServiceUrl.Resolve("https://www.qr-images.example/weixin.png?t=" + Environment.TickCount));
                    if (data != null && data.Length > 0)
                    {
                        using (var ms = new System.IO.MemoryStream(data))
                        {
                            var origImg = Image.FromStream(ms);
                            // GDI+ needs the source stream to stay open for as long as an
                            // Image.FromStream image is used. Copying into a new Bitmap lets the
                            // MemoryStream be disposed safely.
                            picQr.Image = new Bitmap(origImg);
                            picQr.Visible = true;
                        }
                    }
                }
            }
            catch { }
        }

        private void TxtCode_TextChanged(object sender, EventArgs e)
        {
            // Dashes and spaces are stripped and the text is cut to 16 characters; for example,
            // typing "ABCDE" becomes "ABCD-E".
            string clean = txtCode.Text.Replace("-", "").Replace(" ", "");
            if (clean.Length > 16) clean = clean.Substring(0, 16);

            // With four or fewer clean characters the text is not reassigned, so something typed
            // like "AB-" stays as it is.
            if (clean.Length > 12)
                txtCode.Text = clean.Substring(0, 4) + "-" + clean.Substring(4, 4) + "-" + clean.Substring(8, 4) + "-" + clean.Substring(12);
            else if (clean.Length > 8)
                txtCode.Text = clean.Substring(0, 4) + "-" + clean.Substring(4, 4) + "-" + clean.Substring(8);
            else if (clean.Length > 4)
                txtCode.Text = clean.Substring(0, 4) + "-" + clean.Substring(4);

            // Assigning Text moves the caret, so it is put back at the end; an edit in the middle
            // therefore jumps the caret to the end.
            txtCode.SelectionStart = txtCode.Text.Length;
        }

        private void BtnActivate_Click(object sender, EventArgs e)
        {
            string code = txtCode.Text.Trim();
            // Only the total length and the number of dash groups are checked, not the characters
            // themselves.
            if (code.Length != 19 || code.Split('-').Length != 4)
            {
                lblError.Text = "授权码格式错误，应为 XXXX-XXXX-XXXX-XXXX";
                lblError.Visible = true;
                return;
            }

            // The button is disabled and relabeled while Activate runs, and both are restored on
            // every failure path below.
            btnActivate.Enabled = false;
            btnActivate.Text = "激活中...";
            lblError.Visible = false;

            try
            {
                // On failure, Activate's message is shown as it is and the user can retry with the
                // same dialog.
                var (success, message) = LicenseManager.Activate(code);
                if (success)
                {
                    MessageBox.Show("激活成功！感谢您的支持。", "TableGIS", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    lblError.Text = message;
                    lblError.Visible = true;
                    btnActivate.Enabled = true;
                    btnActivate.Text = "激  活";
                }
            }
            catch (Exception ex)
            {
                // An exception is reported the same way as a refused code, with its message
                // prefixed.
                lblError.Text = $"激活失败: {ex.Message}";
                lblError.Visible = true;
                btnActivate.Enabled = true;
                btnActivate.Text = "激  活";
            }
        }
    }
}
