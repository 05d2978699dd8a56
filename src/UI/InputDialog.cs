/*
 * Modal text prompt with a wrapping message, one text box and OK/Cancel buttons, mapped to Enter
 * and Escape through AcceptButton and CancelButton. The static Show creates, shows and disposes a
 * dialog, returning the text on OK and null otherwise. An instance shown directly exposes the text
 * through InputValue once it closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NorleRix.UI
{
    internal class InputDialog : Form
    {
        private readonly System.Windows.Forms.TextBox _input;
        private readonly System.Windows.Forms.Button _ok;
        private readonly System.Windows.Forms.Button _cancel;

        public string InputValue { get; private set; }

        internal InputDialog(string title, string message, string defaultValue)
        {
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Text = title;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9.0f);
            ClientSize = new System.Drawing.Size(420, 130);

            var lbl = new System.Windows.Forms.Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(14, 14),
                MaximumSize = new System.Drawing.Size(390, 0),
                Text = message
            };
            Controls.Add(lbl);

            _input = new System.Windows.Forms.TextBox
            {
                Location = new System.Drawing.Point(14, 56),
                Width = 390,
                Text = defaultValue ?? ""
            };
            Controls.Add(_input);

            _ok = new System.Windows.Forms.Button
            {
                Text = "确定",
                DialogResult = System.Windows.Forms.DialogResult.OK,
                Location = new System.Drawing.Point(230, 90),
                Size = new System.Drawing.Size(80, 28)
            };
            _cancel = new System.Windows.Forms.Button
            {
                Text = "取消",
                DialogResult = System.Windows.Forms.DialogResult.Cancel,
                Location = new System.Drawing.Point(322, 90),
                Size = new System.Drawing.Size(80, 28)
            };
            Controls.Add(_ok);
            Controls.Add(_cancel);

            AcceptButton = _ok;
            CancelButton = _cancel;
        }

        internal static string Show(string title, string message, string defaultValue)
        {
            using (var dlg = new InputDialog(title, message, defaultValue))
            {
                var result = dlg.ShowDialog();
                // The text is read before the using block disposes the dialog. Cancel, Escape or
                // closing the window returns null.
                return result == System.Windows.Forms.DialogResult.OK ? dlg._input.Text : null;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // InputValue is set only on OK, so it stays null after a cancel.
            if (DialogResult == System.Windows.Forms.DialogResult.OK)
                InputValue = _input.Text;
        }
    }
}
