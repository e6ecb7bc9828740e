/*
 * Content panels for each state of the update window. Every one is a single centred label filling
 * the control, and the subclasses differ only in their text.
 */
using System.Drawing;
using System.Windows.Forms;
using DRARELOR.CPF.Update.Services;

namespace DRARELOR.CPF.Update.UserControls
{
    /// <summary>
    /// 更新窗口中各状态的提示内容
    /// </summary>
    public class UCMessage : UserControl
    {
        public UCMessage(string text)
        {
            Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }
    }

    public class UCNetworkError : UCMessage
    {
        public UCNetworkError() : base("网络连接失败，无法检查更新。") { }
    }

    public class UCNoUpdateInfo : UCMessage
    {
        public UCNoUpdateInfo() : base("当前已是最新版本。") { }
    }

    public class UCNewVersion : UCMessage
    {
        /// <summary>
        /// ?? binds looser than +, so the whole joined string is the fallback. With labelText null,
        /// ServerVersion "2.0.1" and remark "fixes" the text is "发现新版本：2.0.1", a line break, then
        /// "fixes".
        /// </summary>
        public UCNewVersion(string labelText) : base(labelText ?? "发现新版本：" + MainBusiness.ServerVersion + "\r\n" + MainBusiness.VersionRemark) { }
    }

    public class UCUpdateSuccess : UCMessage
    {
        public UCUpdateSuccess() : base("更新成功！") { }
    }

    public class UCUpdateError : UCMessage
    {
        /// <summary>
        /// Shows the caller's text as given.
        /// </summary>
        public UCUpdateError(string info) : base(info) { }
    }

    public class UCUpdateInfo : UCMessage
    {
        public UCUpdateInfo() : base("正在更新，请稍候...") { }
    }
}
