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
            ClientSize = new System.Drawing.Size(panel.Width, panel.Height);
            Controls.Add(panel);
        }
    }
}
