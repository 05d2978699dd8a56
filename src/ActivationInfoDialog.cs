/*
 * Builds a window that shows the current license code, the days left until it expires and this
 * machine's hardware hash, and lets the user enter a replacement code. The constructor lays
 * controls out top to bottom with a running y offset. Each Add*Row helper places its controls at y
 * and returns the next free y, so rows must be added in order. Pixel sizes are multiplied by a
 * clamped DPI factor. Text typed into the new-code box is regrouped with dashes, and the renew
 * button validates it and passes it to LicenseManager.Activate; the dialog's DialogResult tells
 * the caller how it ended.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NorleRix.License;

namespace NorleRix
{
    public class ActivationInfoDialog : Form
    {
        /// <summary>
        /// Screen DPI divided by the 96 DPI baseline, read once in the constructor.
        /// </summary>
        private readonly float _dpiScale;

        /// <summary>
        /// code and expiresAt may be null or empty. A null or empty hardwareHash makes the
        /// constructor compute the hash itself.
        /// </summary>
        public ActivationInfoDialog(string code, string expiresAt, string hardwareHash = null)
        {
            // A Graphics for the desktop (handle zero) gives the system DPI before this form has a
            // window handle of its own.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                _dpiScale = g.DpiX / 96f; // 1.0 / 1.25 / 1.5
            }
            // Clamps the factor to 0.8–2.5 so extreme DPI readings don't produce tiny or huge
            // windows. At 144 DPI the factor is 1.5 and the window starts at 720 x 765 pixels.
            float scale = Math.Max(0.8f, Math.Min(_dpiScale, 2.5f));

            Text = "TableGIS 授权信息";
            Size = new Size((int)(480 * scale), (int)(510 * scale));
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size((int)(420 * scale), (int)(460 * scale));
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            AutoScroll = true;
            BackColor = Color.White;

            int padding = (int)(20 * scale);
            int gap = (int)(14 * scale);
            // y is the top edge for the next control. Each section below advances it by the height
            // it used plus gap.
            int y = padding;

            // ── 标题 ──
            var titleLabel = new Label
            {
                Text = "TableGIS 授权信息",
                Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(padding, y)
            };
            Controls.Add(titleLabel);
            y += titleLabel.Height + gap;

            // ── 当前激活码 ──
            y = AddCodeRow(this, padding, y, scale, "当前激活码", code);
            y += gap;

            // ── 剩余时间 ──
            string remainText = "未知";
            // Gray and the unknown text remain when expiresAt is missing or can't be parsed.
            Color? remainColor = Color.Gray;
            if (!string.IsNullOrEmpty(expiresAt)
                && DateTime.TryParse(expiresAt, out var expiryUtc))
            {
                // Partial days round up: 2.1 days left shows 3, and 0.5 shows 1. Any time at or
                // past expiry gives 0 or less (Ceiling of -0.5 is 0), which takes the expired
                // branch.
                var days = (int)Math.Ceiling((expiryUtc - DateTime.UtcNow).TotalDays);
                if (days > 0)
                {
                    remainText = days + " 天";
                    // Fewer than 7 days left uses the same color as the expired state.
                    remainColor = days < 7 ? Color.FromArgb(220, 53, 69) : Color.FromArgb(40, 167, 69);
                }
                else
                {
                    remainText = "已过期";
                    remainColor = Color.FromArgb(220, 53, 69);
                }
            }
            y = AddInfoRow(this, padding, y, scale, "剩余时间", remainText, remainColor);
            y += gap;

            // ── 硬件指纹 ──
            if (string.IsNullOrEmpty(hardwareHash))
            {
                // A failure to read or hash the hardware info shows a placeholder text instead of
                // stopping the dialog from opening.
                try { hardwareHash = HardwareFingerprint.HashForLicense(HardwareFingerprint.GetHardwareInfo()); }
                catch { hardwareHash = "无法获取"; }
            }
            y = AddHashRow(this, padding, y, scale, hardwareHash);
            y += gap;

            // ── 分隔线 ──
            var line = new Panel
            {
                Location = new Point(padding, y),
                Size = new Size(ClientSize.Width - 2 * padding, 1),
                BackColor = Color.FromArgb(230, 230, 230)
            };
            // This 1-pixel-high panel is the divider. Its width, like the other full-width
            // controls, comes from ClientSize at construction. No Anchor is set, so resizing the
            // window doesn't stretch it.
            Controls.Add(line);
            y += gap;

            // ── 更换激活码 ──
            var renewLabel = new Label
            {
                Text = "更换激活码（保持空则不更换）",
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(padding, y)
            };
            Controls.Add(renewLabel);
            y += renewLabel.Height + 6;

            int inputW = ClientSize.Width - 2 * padding;
            // MaxLength 19 fits 16 code characters plus three dashes. TxtNewCode_TextChanged
            // inserts the dashes.
            txtNewCode = new TextBox
            {
                Location = new Point(padding, y),
                Width = inputW,
                Font = new Font("Consolas", 12f),
                MaxLength = 19,
                CharacterCasing = CharacterCasing.Upper
            };
            txtNewCode.TextChanged += TxtNewCode_TextChanged;
            Controls.Add(txtNewCode);
            y += txtNewCode.Height + 8;

            // This label is both the format hint and the error display; BtnRenew_Click overwrites
            // its text and color.
            lblStatus = new Label
            {
                Text = "格式：XXXX-XXXX-XXXX-XXXX",
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoSize = false,
                Width = inputW,
                Height = (int)(20 * scale),
                Location = new Point(padding, y)
            };
            Controls.Add(lblStatus);
            y += lblStatus.Height + gap;

            // ── 按钮（贴在最底部）──
            int btnW  = (int)(180 * scale);
            int btnH  = (int)(38  * scale);
            int btnGap = (int)(16 * scale);
            // The buttons are placed from the bottom edge of the client area at construction, not
            // from y.
            int btnY  = ClientSize.Height - padding - btnH;

            btnRenew = new Button
            {
                Text = "更换激活码",
                Location = new Point(padding, btnY),
                Width = btnW,
                Height = btnH,
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10f),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnRenew.FlatAppearance.BorderSize = 0;
            btnRenew.Click += BtnRenew_Click;
            Controls.Add(btnRenew);

            btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(padding + btnW + btnGap, btnY),
                Width = btnW,
                Height = btnH,
                BackColor = Color.FromArgb(102, 126, 234),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10f),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            btnClose.FlatAppearance.BorderSize = 0;
            // This handler runs after the button has applied its own Cancel result, so a click
            // ends with OK. Closing from the title bar leaves Cancel.
            btnClose.Click += (s, e) => { DialogResult = DialogResult.OK; this.Close(); };
            Controls.Add(btnClose);

            // Because Close is both the Accept and the Cancel button, Enter and Esc both act as a
            // click on it.
            AcceptButton = btnClose;
            CancelButton = btnClose;
        }

        /// <summary>
        /// These fields are assigned in the constructor and used by the event handlers below.
        /// </summary>
        private TextBox txtNewCode;
        private Button btnRenew;
        private Button btnClose;
        private Label lblStatus;

        // ── 简易动态布局 ──────────────────────────────────────────────────────

        private int AddInfoRow(Form form, int padding, int y, float scale, string title, string value, Color? valueColor = null)
        {
            // rowGap separates the caption from the value, and labelGap follows the value.
            int rowGap = (int)(6 * scale);
            int labelGap = (int)(6 * scale);

            var captionLabel = new Label
            {
                Text = title,
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(padding, y)
            };
            form.Controls.Add(captionLabel);

            y += captionLabel.Height + rowGap;

            // AutoSize is off so the text can wrap within the client width. MaximumSize height 0
            // sets no height limit, and the height is measured below.
            var valueLabel = new Label
            {
                Text = value ?? string.Empty,
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
                ForeColor = valueColor ?? Color.Black,
                AutoSize = false,
                Width = form.ClientSize.Width - 2 * padding,
                Location = new Point(padding, y),
                MaximumSize = new Size(form.ClientSize.Width - 2 * padding, 0)
            };
            // Measures the text wrapped to the label width with unlimited height, then adds 4
            // pixels of slack. A measured height of 20.3 gives a label height of 25.
            using (Graphics g = form.CreateGraphics())
            {
                SizeF size = g.MeasureString(valueLabel.Text, valueLabel.Font,
                    new SizeF(valueLabel.Width, float.MaxValue));
                valueLabel.Height = (int)Math.Ceiling(size.Height) + 4;
            }

            form.Controls.Add(valueLabel);
            y += valueLabel.Height + labelGap;

            // The returned y sits below the value plus labelGap, ready for the caller's next row.
            return y;
        }

        private int AddCodeRow(Form form, int padding, int y, float scale, string title, string code)
        {
            int rowGap = (int)(6 * scale);
            int labelGap = (int)(6 * scale);

            var captionLabel = new Label
            {
                Text = title,
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Color.Gray,
                AutoSize = true,
                Location = new Point(padding, y)
            };
            form.Controls.Add(captionLabel);
            y += captionLabel.Height + rowGap;

            // tbHeight sizes only the copy button. The text box keeps the height its font gives
            // it, and y advances by that actual height.
            int tbWidth = (int)(300 * scale);
            int tbHeight = (int)(26 * scale);

            var tbCode = new TextBox
            {
                Text = code ?? string.Empty,
                ReadOnly = true,
                Font = new Font("Consolas", 11f),
                Location = new Point(padding, y),
                Width = tbWidth,
                TextAlign = HorizontalAlignment.Center
            };
            form.Controls.Add(tbCode);

            // The copy button sits right of the box, one pixel above its top and two pixels taller
            // than tbHeight.
            var copyBtn = new Button
            {
                Text = "复制",
                Location = new Point(padding + tbWidth + rowGap, y - 1),
                Width = (int)(60 * scale),
                Height = tbHeight + 2,
                BackColor = Color.FromArgb(23, 162, 184),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            copyBtn.FlatAppearance.BorderSize = 0;

            // The handler copies this captured value, the code the dialog was opened with, not the
            // text box contents.
            string captured = code ?? string.Empty;
            copyBtn.Click += (s, e) =>
            {
                try
                {
                    // Clipboard.SetText throws on an empty string and when another process holds
                    // the clipboard. Both cases land in the catch below.
                    System.Windows.Forms.Clipboard.SetText(captured);
                    copyBtn.Text = "已复制";
                    copyBtn.BackColor = Color.FromArgb(40, 167, 69);
                    // This timer restores the button after 1.5 seconds. Each click starts a new
                    // timer.
                    var t = new System.Windows.Forms.Timer { Interval = 1500 };
                    t.Tick += (s2, e2) =>
                    {
                        copyBtn.Text = "复制";
                        copyBtn.BackColor = Color.FromArgb(23, 162, 184);
                        // Stopping in the first Tick makes the reset run once.
                        t.Stop();
                    };
                    t.Start();
                }
                catch
                {
                    MessageBox.Show("复制失败，请手动选中复制", "提示");
                }
            };
            form.Controls.Add(copyBtn);

            y += tbCode.Height + labelGap;

            return y;
        }

        private int AddHashRow(Form form, int padding, int y, float scale, string hashValue)
        {
            int rowGap = (int)(6 * scale);

            var hashLabel = new Label
            {
                Text = hashValue ?? string.Empty,
                Font = new Font("Consolas", 9f),
                ForeColor = Color.FromArgb(150, 150, 150),
                AutoSize = false,
                Width = form.ClientSize.Width - 2 * padding,
                Location = new Point(padding, y),
                MaximumSize = new Size(form.ClientSize.Width - 2 * padding, 0)
            };

            // Uses the same measurement as AddInfoRow with 2 pixels of slack, so a long hash wraps
            // to as many lines as it needs.
            using (Graphics g = form.CreateGraphics())
            {
                SizeF size = g.MeasureString(hashLabel.Text, hashLabel.Font,
                    new SizeF(hashLabel.Width, float.MaxValue));
                hashLabel.Height = (int)Math.Ceiling(size.Height) + 2;
            }

            form.Controls.Add(hashLabel);
            y += hashLabel.Height + rowGap;

            return y;
        }

        // ── 更换激活码事件 ──────────────────────────────────────────────────

        private void TxtNewCode_TextChanged(object sender, EventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;

            int caretPos = tb.SelectionStart;
            // Removes the dashes and spaces the user or this handler inserted, so grouping starts
            // from the raw characters. Other characters are kept.
            string code = (tb.Text ?? string.Empty).Replace("-", "").Replace(" ", "").ToUpper();
            // Input is capped at 16 characters, so pasting 20 keeps the first 16.
            if (code.Length > 16) code = code.Substring(0, 16);

            string formatted;
            // A dash follows a full block of 4 only when more characters come after it. 8
            // characters give ABCD-EFGH, and 9 give ABCD-EFGH-I.
            if (code.Length > 12)
                formatted = code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8, 4) + "-" + code.Substring(12);
            else if (code.Length > 8)
                formatted = code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8);
            else if (code.Length > 4)
                formatted = code.Substring(0, 4) + "-" + code.Substring(4);
            else
                formatted = code;

            // Assigning Text raises TextChanged again. That second pass produces the same string
            // and stops at this check, so the handler doesn't loop.
            if (formatted != tb.Text)
            {
                tb.Text = formatted;
                // The caret moves right by the total number of dashes in the result, capped at the
                // text end. Typing the fifth character with the caret at 5 gives ABCD-E and a
                // caret of 6.
                tb.SelectionStart = Math.Min(formatted.Length, caretPos + (formatted.Length - code.Length));
            }
        }

        private void BtnRenew_Click(object sender, EventArgs e)
        {
            string code = (txtNewCode.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(code))
            {
                lblStatus.Text = "请输入新激活码";
                lblStatus.ForeColor = Color.FromArgb(220, 53, 69);
                txtNewCode.Focus();
                return;
            }
            // With the formatter in place, only a complete 16-character entry reaches length 19
            // with four dash-separated parts. The characters themselves are not checked here.
            if (code.Length != 19 || code.Split('-').Length != 4)
            {
                lblStatus.Text = "格式错误，应为 XXXX-XXXX-XXXX-XXXX";
                lblStatus.ForeColor = Color.FromArgb(220, 53, 69);
                txtNewCode.Focus();
                return;
            }

            // Both buttons stay disabled while Activate runs synchronously on the UI thread.
            btnRenew.Enabled = false;
            btnClose.Enabled = false;
            string originalText = btnRenew.Text;
            btnRenew.Text = "更换中...";
            lblStatus.Text = string.Empty;
            lblStatus.ForeColor = Color.Gray;
            try
            {
                // Activate returns a success flag and a message. The message is shown only on
                // failure.
                var (ok, msg) = LicenseManager.Activate(code);
                if (ok)
                {
                    MessageBox.Show("更换成功！新激活码已生效。", "TableGIS",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Yes marks a successful change for the caller, distinct from the OK or Cancel
                    // that the Close paths give.
                    DialogResult = DialogResult.Yes;
                    this.Close();
                }
                else
                {
                    lblStatus.Text = msg;
                    lblStatus.ForeColor = Color.FromArgb(220, 53, 69);
                    // A rejected code restores the buttons and caption so the user can retry.
                    btnRenew.Enabled = true;
                    btnClose.Enabled = true;
                    btnRenew.Text = originalText;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from Activate go to the status label with the same restore steps as a
                // rejected code.
                lblStatus.Text = "更换失败: " + ex.Message;
                lblStatus.ForeColor = Color.FromArgb(220, 53, 69);
                btnRenew.Enabled = true;
                btnClose.Enabled = true;
                btnRenew.Text = originalText;
            }
        }
    }
}
