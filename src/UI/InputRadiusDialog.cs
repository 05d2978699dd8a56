/*
 * Always-on-top modal dialog that asks for a radius in meters with a spinner limited to 10–50000,
 * storing the value in Radius when OK is chosen. Sizes and offsets are written as 96-DPI base
 * values and multiplied by a clamped scale factor. The dialog size is then limited by the working
 * area of the screen under the cursor. When the dialog is cancelled, Radius keeps its default of
 * 500.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorleRix.UI
{
    /// <summary>
    /// 覆盖圆半径输入对话框
    /// </summary>
    internal class InputRadiusDialog : Form
    {
        public double Radius { get; private set; } = 500;

        private NumericUpDown numRadius;
        private Button btnOK, btnCancel;
        private Label label;

        private readonly float _dpiScale;
        private const int BASE_WIDTH = 320;
        private const int BASE_HEIGHT = 180;

        public InputRadiusDialog()
        {
            // DPI 缩放
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // The scale is the system DPI over 96: 144 DPI gives 1.5, which turns the 320×180
                // base size into 480×270.
                _dpiScale = g.DpiX / 96.0f;
            }
            // Clamped to 0.8–2.5 so unusual DPI values neither shrink nor enlarge the layout past
            // that range.
            float scale = Math.Max(0.8f, Math.Min(_dpiScale, 2.5f));

            var screenBounds = Screen.FromPoint(Cursor.Position).WorkingArea;
            int dialogWidth = (int)(BASE_WIDTH * scale);
            int dialogHeight = (int)(BASE_HEIGHT * scale);
            // The size is capped at 80% of the working-area width and 85% of its height, then
            // floored at 260×150. The floor is applied last, so it wins on a very small screen.
            int maxWidth = (int)(screenBounds.Width * 0.8);
            int maxHeight = (int)(screenBounds.Height * 0.85);
            dialogWidth = Math.Min(dialogWidth, maxWidth);
            dialogHeight = Math.Min(dialogHeight, maxHeight);
            dialogWidth = Math.Max(dialogWidth, 260);
            dialogHeight = Math.Max(dialogHeight, 150);

            this.Text = "覆盖圆半径";
            this.ClientSize = new System.Drawing.Size(dialogWidth, dialogHeight);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei", 9.5f);
            this.BackColor = System.Drawing.Color.White;

            int padX = Scaled(20, scale);
            int innerWidth = dialogWidth - padX * 2;
            int y = Scaled(18, scale);

            label = new Label
            {
                Text = "请输入覆盖圆半径（米）：",
                Location = new System.Drawing.Point(padX, y),
                AutoSize = true,
                Font = new Font("Microsoft YaHei", 9.5f)
            };
            y += Scaled(30, scale);

            numRadius = new NumericUpDown
            {
                Location = new System.Drawing.Point(padX, y),
                Size = new System.Drawing.Size(innerWidth, Scaled(28, scale)),
                Minimum = 10,
                Maximum = 50000,
                Value = 500,
                DecimalPlaces = 0,
                Increment = 100,
                Font = new Font("Microsoft YaHei", 10f)
            };
            y += Scaled(40, scale);

            var separator = new Panel
            {
                Location = new System.Drawing.Point(padX, y),
                Size = new System.Drawing.Size(innerWidth, 1),
                BackColor = System.Drawing.Color.FromArgb(238, 238, 238)
            };
            y += Scaled(14, scale);

            int btnW = Scaled(90, scale), btnH = Scaled(36, scale), btnGap = Scaled(20, scale);
            int totalBtnW = btnW * 2 + btnGap;
            // Centres the button pair: at scale 1 the pair is 90 * 2 + 20 = 200 wide and starts at
            // (320 - 200) / 2 = 60.
            int btnStartX = (dialogWidth - totalBtnW) / 2;
            btnOK = new Button
            {
                Text = "确  定",
                Location = new System.Drawing.Point(btnStartX, y),
                Size = new System.Drawing.Size(btnW, btnH),
                Font = new Font("Microsoft YaHei", 9.5f, FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(102, 126, 234),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Click += (s, e) =>
            {
                // Radius is copied only here. Enter, through AcceptButton, and a click both store
                // it, while every cancel path leaves the earlier value.
                Radius = (double)numRadius.Value;
                DialogResult = DialogResult.OK;
                Close();
            };

            btnCancel = new Button
            {
                Text = "取  消",
                Location = new System.Drawing.Point(btnStartX + btnW + btnGap, y),
                Size = new System.Drawing.Size(btnW, btnH),
                Font = new Font("Microsoft YaHei", 9.5f)
            };
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            this.Controls.AddRange(new Control[] { label, numRadius, separator, btnOK, btnCancel });
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Truncates toward zero; for example, 18 at scale 1.25 gives 22.5, which becomes 22.
        /// </summary>
        private static int Scaled(int v, float scale) => (int)(v * scale);
    }
}
