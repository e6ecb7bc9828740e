/*
 * The first updater window, where the check runs and its result is shown. It registers itself in
 * SystemInfo, starts the checkUpdate callback on a background thread once it is shown, and runs
 * startUpdate from the update button. All three buttons start hidden. The restart button launches
 * a fresh copy of the updater with "mutil=1" and then exits.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DRARELOR.CPF.Update.Config;
using DRARELOR.PrintScreen.Core.Util;

namespace DRARELOR.CPF.Update
{
    /// <summary>
    /// 检查更新主窗口
    /// </summary>
    public class FrmCheckUpdate : Form
    {
        public Action checkUpdate;
        public Action startUpdate;

        public Label LblInfo { get; } = new Label { Text = "正在检查更新，请稍候...", Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
        /// <summary>
        /// 加载动画的位置（空白占位）
        /// </summary>
        public Panel GifContainer { get; } = new Panel { Dock = DockStyle.Top, Height = 40 };
        public Panel ContainerPanel { get; } = new Panel { Dock = DockStyle.Fill };
        public Button UpdateButton { get; } = new Button { Text = "立即更新", Visible = false };
        public Button CloseButton { get; } = new Button { Text = "关闭", Visible = false };
        public Button RestartButton { get; } = new Button { Text = "重新更新", Visible = false };

        public FrmCheckUpdate()
        {
            // Registered in SystemInfo so that code outside this form can reach it.
            SystemInfo.ContainerForm = this;
            Text = "软件更新";
            ClientSize = new Size(420, 240);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            // With RightToLeft flow the first control added sits rightmost, so the order is close,
            // update, restart, counted from the right edge.
            buttons.Controls.AddRange(new Control[] { CloseButton, UpdateButton, RestartButton });
            // Docking is laid out from the last-added control back to the first. So the button bar
            // takes the bottom, LblInfo the top edge, GifContainer sits under it and
            // ContainerPanel fills what is left.
            Controls.Add(ContainerPanel);
            Controls.Add(GifContainer);
            Controls.Add(LblInfo);
            Controls.Add(buttons);
            UpdateButton.Click += (s, e) => startUpdate?.Invoke();
            CloseButton.Click += (s, e) => Close();
            RestartButton.Click += (s, e) =>
            {
                // Relaunches the updater's own exe from UpdateDirectory. "mutil=1" makes Main skip
                // its single-instance mutex check, which this process still holds while it exits.
                ToolProcess.Start(Paths.Combine(Paths.UpdateDirectory, Path.GetFileName(typeof(FrmCheckUpdate).Assembly.Location)), "mutil=1");
                Application.Exit();
            };
            // checkUpdate runs off the UI thread, so it must marshal any change to controls. As a
            // background thread it does not keep the process alive after the window closes.
            Shown += (s, e) => new Thread(() => checkUpdate?.Invoke()) { IsBackground = true }.Start();
        }

        public void DefaultUpdate()
        {
            // Makes Enter trigger the update button.
            AcceptButton = UpdateButton;
        }
    }
}
