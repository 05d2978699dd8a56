/*
 * Wraps the WinForms clipboard. CopyAndNotify writes text and reports the outcome in a message
 * box, and GetText reads plain text back or null.
 */
using System;
using System.Windows.Forms;

namespace NorleRix.ExcelIntegration
{
    /// <summary>
    /// 剪贴板操作辅助类——使用 WinForms 原生 Clipboard API。
    /// </summary>
    internal static class ClipboardHelper
    {
        /// <summary>
        /// 将文本写入剪贴板，完成后弹消息提示。
        /// </summary>
        /// <param name="text">要复制的文本</param>
        /// <param name="successMessage">成功提示文本（可选）</param>
        public static void CopyAndNotify(string text, string successMessage = null)
        {
            // Any exception while setting the clipboard is caught and shown with its message. The
            // caller never sees it and gets no return value that tells success from failure.
            try
            {
                Clipboard.SetText(text);
                MessageBox.Show(
                    successMessage ?? "结果已复制到剪贴板，请直接粘贴。",
                    "完成",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "复制失败：" + ex.Message,
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// 读取剪贴板纯文本。返回 null 表示剪贴板无文本。
        /// </summary>
        public static string GetText()
        {
            try
            {
                // Both "no text on the clipboard" and a failed read give null, so callers cannot
                // tell the two apart.
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
