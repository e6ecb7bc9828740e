/*
 * The window that downloads the update files and then installs them. Shown starts DownLoad on a
 * background thread. DownLoad fetches each entry of DownLoadFiles in order, stops at the first
 * failure, raises DownLoadCompleted only if every download succeeded, and records the outcome in
 * SystemInfo's NetworkError and IsInUse flags. It ends by setting DialogResult to Yes on the UI
 * thread. SetData must be called before the window is shown, because DownLoad reads the version
 * and remark it stores.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DRARELOR.CPF.Update.Config;
using DRARELOR.CPF.Update.Util;
using NewLife.Log;

namespace DRARELOR.CPF.Update
{
    /// <summary>
    /// 下载并安装更新的窗口
    /// </summary>
    public class FrmDownloadProcess : Form
    {
        private string version;
        private string remark;

        public List<FileEntity> DownLoadFiles { get; set; } = new List<FileEntity>();
        public event Action DownLoadCompleted;

        public Label LblVersion { get; } = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
        public ListBox LsvContent { get; } = new ListBox { Dock = DockStyle.Fill };
        public Label LabelUpgradeProgres { get; } = new Label { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleLeft };
        public ProgressBar CurrentProgress { get; } = new ProgressBar { Dock = DockStyle.Bottom, Height = 22 };

        public FrmDownloadProcess()
        {
            // Registered so the SystemInfo progress setters can reach this form.
            SystemInfo.DownloadForm = this;
            Text = "正在更新";
            ClientSize = new Size(420, 220);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Controls.Add(LsvContent);
            Controls.Add(LblVersion);
            Controls.Add(LabelUpgradeProgres);
            Controls.Add(CurrentProgress);
            Shown += (s, e) => new Thread(DownLoad) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 设置版本、说明；强制更新不能取消
        /// </summary>
        public void SetData(string version, string remark, bool force)
        {
            this.version = version;
            this.remark = remark;
            // With force set, the title bar loses its close button, so the user cannot cancel a
            // forced update.
            ControlBox = !force;
        }

        private void DownLoad()
        {
            SystemInfo.SetVersion(version, remark);
            SystemInfo.SetLabelUpgradeProgres("1/2 正在下载主程序文件...");
            SystemInfo.SetUpgradeProgresInit();
            // The total size of all files is handed to each Downloads instance together with that
            // file's own size.
            var total = DownLoadFiles.Sum(file => file.Size);
            foreach (var file in DownLoadFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.SavePath));
                // A Status other than 1 counts as failure; the rest of the files are skipped.
                if (new Downloads(total, file.Size).Download(file.Path, file.SavePath, true).Status != 1)
                {
                    SystemInfo.NetworkError = true;
                    break;
                }
            }
            // This reads the shared flag, so a true value set before DownLoad ran also skips
            // DownLoadCompleted.
            if (!SystemInfo.NetworkError)
            {
                try
                {
                    DownLoadCompleted?.Invoke();
                }
                catch (Exception ex)
                {
                    // 文件被占用时无法替换
                    SystemInfo.IsInUse = ex is IOException || ex is UnauthorizedAccessException;
                    // An IO or access error sets IsInUse and leaves NetworkError false. Any other
                    // exception sets NetworkError instead.
                    SystemInfo.NetworkError = !SystemInfo.IsInUse;
                    XTrace.WriteException(ex);
                }
            }
            // DialogResult must be set on the UI thread, hence Invoke. On a form opened with
            // ShowDialog, setting it also closes the form.
            Invoke(new Action(() => DialogResult = DialogResult.Yes));
        }
    }
}
