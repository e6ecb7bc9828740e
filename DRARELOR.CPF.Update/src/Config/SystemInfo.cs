/*
 * Static state shared by the updater's services and forms. It holds flags the upgrade steps set
 * (file in use, invalid package, network error), which MainHandle reads after the download dialog
 * closes, plus references to the container and download forms. The Set methods marshal label,
 * progress-bar and version-list changes onto DownloadForm's UI thread with Invoke, so DownloadForm
 * must be assigned before any of them is called.
 */
using System.Windows.Forms;
using DRARELOR.PrintScreen.Core;
using DRARELOR.CPF.PrintScreen.Util.Common;
using DRARELOR.PrintScreen.Core.Model;
using DRARELOR.PrintScreen.Core.Util;
using System;

namespace DRARELOR.CPF.Update.Config
{
    public class SystemInfo
    {
        /// <summary>
        /// 升级模式。
        /// true：自动
        /// flase：手动
        /// </summary>
        public static bool IsAutoUpate { get; set; } = false;
        /// <summary>
        /// MainHandle sets ControlBox back to true on this form once an update attempt ends, and
        /// ServiceHandle reuses it when it is a FrmCheckUpdate.
        /// </summary>
        public static Form ContainerForm { get; set; }
        /// <summary>
        /// 启动更新是否文件正在被使用
        /// </summary>
        public static bool IsInUse { get; set; } = false;
        /// <summary>
        /// 升级包文件验证未通过
        /// </summary>
        public static bool IsFileInvalid { get; set; } = false;
        /// <summary>
        /// 下载更新窗口
        /// </summary>
        public static FrmDownloadProcess DownloadForm { get; set; }
        /// <summary>
        /// 设备网络异常
        /// </summary>
        public static bool NetworkError { get; set; } = false;
        /// <summary>
        /// 提示升级成功
        /// </summary>
        public static bool UpateSuccess { get; set; } = false;
        public static string Message { get; set; }

        /// <summary>
        /// 设置版本标签
        /// </summary>
        /// <param name="str"></param>
        public static void SetLabelUpgradeProgres(string str)
        {
            // Invoke runs the delegate on the thread that owns the form's handle and waits for it,
            // so worker threads can call this safely.
            DownloadForm.Invoke(new Action(() =>
            {
                DownloadForm.LabelUpgradeProgres.Text = str;

            }));
        }

        /// <summary>
        /// 初始化进度条
        /// </summary>
        public static void SetUpgradeProgresInit()
        {
            DownloadForm.Invoke(new Action(() =>
            {
                // Resetting to a 0–100 range lets later SetUpgradeProgresVauleAdd calls work as
                // percentage steps.
                DownloadForm.CurrentProgress.Maximum = 100;
                DownloadForm.CurrentProgress.Value = 0;
            }));
        }

        /// <summary>
        /// 更新进度条
        /// </summary>
        /// <param name="value"></param>
        public static void SetUpgradeProgresVauleAdd(int value)
        {
            DownloadForm.Invoke(new Action(() =>
            {
                var tmp = DownloadForm.CurrentProgress.Value + value;
                // Clamps to Maximum because a ProgressBar throws when Value exceeds it, e.g. Value
                // 95 plus 10 gives 105, which is stored as 100.
                if (tmp > DownloadForm.CurrentProgress.Maximum)
                {
                    tmp = DownloadForm.CurrentProgress.Maximum;
                }
                DownloadForm.CurrentProgress.Value = tmp;
            }));
        }

        /// <summary>
        /// 设置版本文字
        /// </summary>
        /// <param name="version"></param>
        /// <param name="content"></param>
        public static void SetVersion(string version, string content)
        {
            DownloadForm.Invoke(new Action(() =>
            {
                DownloadForm.LblVersion.Text = version;
                // Clearing first leaves only the latest content in the list.
                DownloadForm.LsvContent.Items.Clear();
                DownloadForm.LsvContent.Items.Add(content);
            }));
        }
    }
}
