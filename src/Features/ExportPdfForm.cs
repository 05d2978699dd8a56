/*
 * Dialog that lists sheet names as checkboxes, all checked at start, next to a read-only text box
 * showing the preview string for one sheet. Each checkbox change reruns ShowPreview, and the
 * select-all and select-none buttons change every box at once. The caller passes the names and a
 * name-to-preview map, shows the form, then reads SelectedSheets. That property is set only in
 * OnFormClosed: on OK it holds the checked names in the names list's order, and otherwise it is an
 * empty list.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NorleRix.Features
{
    /// <summary>"选 sheet 导出 PDF" 弹窗。</summary>
    internal class ExportPdfForm : Form
    {
        /// <summary>
        /// Keeps the caller's order. OnFormClosed walks this list, not the checkbox map, to build
        /// SelectedSheets.
        /// </summary>
        private readonly List<string> _names;
        private readonly Dictionary<string, string> _previews;
        private readonly TextBox _preview;
        private readonly Button _btnExport;
        internal List<string> SelectedSheets { get; private set; }

        /// <summary>
        /// Maps each sheet name to its checkbox. If a name appears twice, the later checkbox
        /// replaces the earlier one here, though both stay on the panel.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _checks = new Dictionary<string, CheckBox>();

        internal ExportPdfForm(List<string> names, Dictionary<string, string> previews)
        {
            _names = names;
            _previews = previews;

            Text = "导出 PDF";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9f);
            // The child sizes below are derived from this 560x520 client area: the list panel is
            // 420 high, the preview is 390 high, the buttons sit at y=470 and the export button at
            // x=370.
            ClientSize = new Size(560, 520);

            var lbl = new Label { AutoSize = true, Location = new Point(14, 12),
                Text = "选择要导出的 sheet（全选=整个工作簿一个 PDF；部分=每个 sheet 单独一个 PDF）" };
            Controls.Add(lbl);

            // 左：复选框列表
            var list = new Panel { Location = new Point(14, 40),
                Size = new Size(260, ClientSize.Height - 100), AutoScroll = true,
                BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(list);
            // Checkboxes are stacked 28 pixels apart starting at y=8; AutoScroll adds a scrollbar
            // once they run past the panel's height.
            int y = 8;
            foreach (var n in names)
            {
                var cb = new CheckBox { AutoSize = true, Text = n, Checked = true,
                    Location = new Point(10, y), Width = 240 };
                // Any toggle refreshes the pane, so it follows the focused box, or the first
                // checked sheet when no box has focus.
                cb.CheckedChanged += (_s, _e) => ShowPreview();
                list.Controls.Add(cb);
                _checks[n] = cb;
                y += 28;
            }

            // 右：预览
            var pl = new Label { AutoSize = true, Location = new Point(290, 44), Text = "预览（前 8 行）：" };
            Controls.Add(pl);
            _preview = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, Location = new Point(290, 64),
                Size = new Size(256, ClientSize.Height - 130), Font = new Font("Consolas", 9f) };
            Controls.Add(_preview);

            // 按钮
            var btnAll = new Button { Text = "全选", Location = new Point(14, ClientSize.Height - 50),
                Size = new Size(80, 30) };
            btnAll.Click += (_s, _e) => SetAll(true);
            var btnNone = new Button { Text = "全不选", Location = new Point(102, ClientSize.Height - 50),
                Size = new Size(80, 30) };
            btnNone.Click += (_s, _e) => SetAll(false);
            // This DialogResult closes a dialog shown with ShowDialog, and it is the value
            // OnFormClosed checks before collecting the selection.
            _btnExport = new Button { Text = "导出 PDF", Size = new Size(160, 30),
                Location = new Point(ClientSize.Width - 190, ClientSize.Height - 50),
                DialogResult = DialogResult.OK };
            Controls.Add(btnAll);
            Controls.Add(btnNone);
            Controls.Add(_btnExport);

            // Escape closes the dialog as cancelled, so nothing is exported.
            KeyPreview = true;
            KeyDown += (_s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
            // Fills the pane once at start; with every box checked and none focused, it shows the
            // first checked entry in the map.
            if (names.Count > 0) ShowPreview();
        }

        /// <summary>
        /// Setting a box to the value it already has raises no CheckedChanged, so ShowPreview runs
        /// once per box that actually changes.
        /// </summary>
        private void SetAll(bool v)
        {
            foreach (var cb in _checks.Values) cb.Checked = v;
        }

        /// <summary>
        /// A focused checkbox wins over checked ones, so unchecking a box still shows that box's
        /// preview. A sheet missing from the preview map shows an empty pane, and with nothing
        /// focused or checked the pane is cleared.
        /// </summary>
        private void ShowPreview()
        {
            // 显示第一个被选中的（焦点或第一个勾选）
            foreach (var kv in _checks)
            {
                if (kv.Value.Focused) { _preview.Text = _previews.TryGetValue(kv.Key, out var t) ? t : ""; return; }
            }
            foreach (var kv in _checks)
            {
                if (kv.Value.Checked) { _preview.Text = _previews.TryGetValue(kv.Key, out var t) ? t : ""; return; }
            }
            _preview.Text = "";
        }

        /// <summary>
        /// Runs after the form has closed, so SelectedSheets stays null while the dialog is open;
        /// Escape or the title-bar close leaves a non-OK result and an empty list.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (DialogResult == DialogResult.OK)
            {
                var sel = new List<string>();
                // Example: names [A, B, C] with B unchecked gives [A, C] in list order, whatever
                // order the boxes were toggled.
                foreach (var n in _names)
                    if (_checks.TryGetValue(n, out var cb) && cb.Checked) sel.Add(n);
                SelectedSheets = sel;
            }
            else
            {
                SelectedSheets = new List<string>();
            }
        }
    }
}
