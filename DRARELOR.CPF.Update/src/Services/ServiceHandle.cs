/*
 * CheckUpdate calls MainBusiness.SetVersion and shows a network error on failure. It returns
 * quietly when an update is needed, and otherwise shows the success message. StartMainUpdate wires
 * MainHandle's check and start callbacks into the update form, then shows the update prompt.
 */
using DRARELOR.PrintScreen.Core.Util;
using DRARELOR.CPF.Update.Util;
using DRARELOR.PrintScreen.Core;
using NewLife.Log;
using DRARELOR.CPF.Update.Config;


namespace DRARELOR.CPF.Update.Services
{
    public class ServiceHandle
    {
        public static void CheckUpdate()
        {
            if (MainBusiness.SetVersion())
            {
                if (MainBusiness.IsNeedUpdate)
                {
                    return;
                }
                Messages.ShowUpdateSuccess();
            }
            else
            {
                Messages.ShowNetworkError();
            }
        }

        /// <summary>
        /// PC主程序开始升级
        /// </summary>
        public static void StartMainUpdate()
        {
            // The existing container form is reused when it is a FrmCheckUpdate; otherwise a new
            // one is created for the callbacks.
            var updateForm = Config.SystemInfo.ContainerForm as FrmCheckUpdate ?? new FrmCheckUpdate();

            updateForm.checkUpdate = MainHandle.ShowUpdate;
            updateForm.startUpdate = MainHandle.StartUpdate;
            
            
            Messages.ShowUpdate(null, MainBusiness.IsForce);
        }
    }
}
