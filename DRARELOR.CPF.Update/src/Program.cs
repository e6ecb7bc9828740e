using System;
using System.Linq;
using DRARELOR.CPF.Update.Config;
using System.Windows.Forms;
using System.Threading;
using DRARELOR.CPF.Update.Services;
using NewLife;
using DRARELOR.PrintScreen.Core;
using DRARELOR.PrintScreen.Core.Util;
using NewLife.Log;

namespace DRARELOR.CPF.Update
{
    static class Program
    {
        /// <summary>
        /// Static so the named "Update" mutex stays referenced while the update form runs.
        /// </summary>
        private static Mutex mutex;

        /// <summary>
        /// 程序入口
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                mutex = new Mutex(true, "Update");
                // Single-instance check: a case-insensitive "mutil=1" argument skips it; otherwise
                // WaitOne(0) returns false at once if another process already owns the mutex.
                if (!Environment.GetCommandLineArgs().Any(arg => arg.EqualIgnoreCase("mutil=1")) && !mutex.WaitOne(0, false))
                {
                    MessageBox.Show("安检机客户端运行中！", "提示信息", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    Application.Exit();
                    return;
                }

                // Ends any running PrintScreen process before loading config and showing the form.
                ToolProcess.Kill("PrintScreen");
                MainBusiness.GetLocalConfig();
                GlobalSetting.Channel = "release";
                XTrace.WriteLine("环境" + GlobalSetting.Channel);
                // Reuses SystemInfo.ContainerForm when it is an FrmCheckUpdate, else creates one;
                // both delegates are assigned before Application.Run starts the message loop.
                var updateForm = SystemInfo.ContainerForm as FrmCheckUpdate ?? new FrmCheckUpdate();
                updateForm.checkUpdate = MainHandle.ShowUpdate;
                updateForm.startUpdate = MainHandle.StartUpdate;

                Application.Run(updateForm);
            }
            catch (Exception ex)
            {
                // Runs a blocking message loop, so the exception is logged only after this box
                // closes.
                Application.Run(new FrmMessageBox("更新发生错误：" + ex.Message));
                XTrace.WriteException(new Exception("更新发生错误" + ex.ToString()));
            }
        }
    }
}
