/*
 * Drives the updater's dialogs. ShowUpdate runs the check and either shows the update prompt with
 * the force flag or, in manual mode, reports no update and restarts the main program after 1000
 * ms. StartUpdate opens the modal download dialog with MainBusiness's file list and runs
 * UpgradePlugin when it completes. Once the dialog returns Yes, it reports the first SystemInfo
 * failure flag set, or on success relaunches the main program after 2500 ms.
 */
using System;
using DRARELOR.CPF.Update.Util;
using DRARELOR.PrintScreen.Core;
using NewLife.Log;
using DRARELOR.PrintScreen.Core.Model;
using DRARELOR.PrintScreen.Core.Util;
using System.Windows.Forms;


namespace DRARELOR.CPF.Update.Services
{
    public class MainHandle
    {
       public static void ShowUpdate()
       {
            ServiceHandle.CheckUpdate();

           if (MainBusiness.IsNeedUpdate)
           {
               Messages.ShowUpdate(isForceUpdate: MainBusiness.IsForce);
            }
           else
           {
               // In auto mode nothing is shown and the main program isn't relaunched here.
               if (!Config.SystemInfo.IsAutoUpate)
               {
                   Messages.ShowNoUpdate();
                   DelayTrigger.Delay(() =>
                   {
                       // The main program is started with the FromClosed argument and this updater
                       // exits.
                       ToolProcess.Start(PluginConsts.MainPath, RunFromOfMainEnum.FromClosed.ToString());
                       Application.Exit();
                    }, 1000);
                }
           }
       }

       public static void StartUpdate()
       {
            try
            {
                var fDownLoad = new FrmDownloadProcess()
                {
                    DownLoadFiles = MainBusiness.DownloadFiles,
                };
                // The handler is attached before ShowDialog because the download and upgrade run
                // while the modal dialog is open.
                fDownLoad.DownLoadCompleted += MainBusiness.UpgradePlugin;
                fDownLoad.SetData(MainBusiness.ServerVersion, MainBusiness.VersionRemark, MainBusiness.IsForce);

                // Any result other than Yes exits the updater without a message.
                if (fDownLoad.ShowDialog() == DialogResult.Yes)
                {
                    // Only the first flag set is reported, in this order: network error, invalid
                    // file, file in use.
                    if (Config.SystemInfo.NetworkError)
                    {
                        Messages.ShowUpdateError("网络未连接或者程序出错，主程序升级未完成，请稍后再试。");
                    }
                    else if (Config.SystemInfo.IsFileInvalid)
                    {
                        Messages.ShowUpdateError("更新文件未通过验证，程序升级未完成，请重新更新。");
                    }
                    else if(Config.SystemInfo.IsInUse)
                    {
                        Messages.ShowUpdateError("文件被占用，程序升级未完成，请重新更新。");
                    }
                    else
                    {
                        Messages.ShowUpdateSuccess();
                        DelayTrigger.Delay(() =>
                        {
                            ToolProcess.Start(PluginConsts.MainPath, RunFromOfMainEnum.FromUpdate.ToString());
                            Application.Exit();
                        }, 2500);
                    }
                    // This runs on both error and success paths, and on success before the delayed
                    // exit fires.
                    Config.SystemInfo.ContainerForm.ControlBox = true;
                }
                else
                {
                    Application.Exit();
                }
            }
            catch (Exception ex)
            {
                // Failures from the dialog or upgrade are logged and shown with the same message
                // as a network error.
                XTrace.WriteException(new Exception("下载文件异常" + ex.ToString()));
                Messages.ShowUpdateError("网络未连接或者程序出错，主程序升级未完成，请稍后再试。");
                Config.SystemInfo.ContainerForm.ControlBox = true;
            }
        }
    }
}
