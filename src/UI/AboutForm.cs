/*
 * Shows the about panel in a fixed-size, centred dialog. The client size is computed from the
 * panel's child controls before the panel is added.
 */
using System.Windows.Forms;

namespace NorleRix.UI
{
    /// <summary>关于 / 联系反馈窗口：整个内容就是 AboutSidebarControl。</summary>
    internal class AboutForm : Form
    {
        public AboutForm()
        {
            var panel = new AboutSidebarControl { Dock = DockStyle.Fill };
            Text = "关于 TableGIS";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // 控件没有设定高度：窗口按内容最低处定高
            int bottom = 0;
            // Only direct children are measured. The width is the panel's own, because docking has
            // not applied yet. Example: a lowest bottom of 300 gives a client height of 312.
            foreach (Control c in panel.Controls) bottom = System.Math.Max(bottom, c.Bottom);
            ClientSize = new System.Drawing.Size(panel.Width, bottom + 12);
            Controls.Add(panel);
        }
    }
}
