/*
 * Switches the content of the update window between the network error, no update, new version,
 * success, error and service action views. The window is SystemInfo.ContainerForm, or a new
 * FrmCheckUpdate when that form is not one. Most show methods go through CreateCheckUpdateForm,
 * which hides the GIF area, empties the content panel and then runs the caller's action on the UI
 * thread to add its view. The remaining methods do the same steps inline. Calls can come from
 * another thread, so control changes go through Invoke, and the window reference is reassigned in
 * a static field on each call.
 */
using System.Windows.Forms;
using DRARELOR.CPF.Update.Config;
using DRARELOR.CPF.Update.Services;
using DRARELOR.CPF.Update.UserControls;

namespace DRARELOR.CPF.Update.Util
{
    /// <summary>
    /// Swaps the content of the update window between its states. Each state's control is kept in a
    /// static field and reused, except the new-version and update-error controls, which are rebuilt on
    /// every call.
    /// </summary>
    public class Messages
    {
        /// <summary>
        /// Reassigned at the start of each show call. HideGifForm and the queued delegates read it,
        /// so it must be set before they run.
        /// </summary>
        private static FrmCheckUpdate frmCheckUpdate;
        private static UCNetworkError frmNetworkError;
        private static UCNoUpdateInfo frmNoUpdateInfo;

        private static UCNewVersion frmNewVersion;
        private static UCUpdateSuccess frmUpdateSuccess;
        private static UCUpdateError frmUpdateError;
        private static UCUpdateInfo frmUpdateInfo;

        /// <summary>
        /// Shows the window and empties and hides the GIF container. Because it touches controls,
        /// callers either Invoke it or call it directly when no invoke is required.
        /// </summary>
        private static void HideGifForm()
        {
            frmCheckUpdate.Visible = true;
            frmCheckUpdate.GifContainer.Controls.Clear();
            frmCheckUpdate.GifContainer.Visible = false;
        }

        /// <summary>
        /// Clearing the panel happens before the action runs, so the action's Add leaves exactly
        /// one view in the panel. Dock is set on the calling thread before the action is invoked.
        /// </summary>
        private static void CreateCheckUpdateForm(UserControl control, System.Action action)
        {
            if (!SystemInfo.IsAutoUpate)
            {
                //供界面显示刷新使用
                System.Threading.Thread.Sleep(1500);
            }
            // The as cast gives null when ContainerForm is null or another type, and in that case
            // a fresh form is used.
            frmCheckUpdate = SystemInfo.ContainerForm as FrmCheckUpdate ?? new FrmCheckUpdate();
            if (frmCheckUpdate.InvokeRequired)
            {
                frmCheckUpdate.Invoke(new System.Action(HideGifForm));
                frmCheckUpdate.Invoke(new System.Action(() =>
                {
                    frmCheckUpdate.ContainerPanel.Controls.Clear();
                }));
            }
            else
            {
                HideGifForm();
                frmCheckUpdate.ContainerPanel.Controls.Clear();
            }
            control.Dock = DockStyle.Fill;
            // When called from the UI thread, Invoke runs the action at once. Otherwise it blocks
            // until the UI thread has run it.
            frmCheckUpdate.Invoke(action);
        }

        public static void ShowNetworkError()
        {
            // Created on first use and reused on every later call.
            if (frmNetworkError == null)
            {
                frmNetworkError = new UCNetworkError();
            }
            CreateCheckUpdateForm(frmNetworkError, delegate
            {
                frmCheckUpdate.LblInfo.Visible = false;
                frmCheckUpdate.ContainerPanel.Controls.Add(frmNetworkError);
            });
        }

        public static void ShowNoUpdate()
        {
            if (!SystemInfo.IsAutoUpate)
            {
                if (frmNoUpdateInfo == null)
                {
                    frmNoUpdateInfo = new UCNoUpdateInfo();
                }
                CreateCheckUpdateForm(frmNoUpdateInfo, delegate
                {
                    frmCheckUpdate.LblInfo.Visible = false;
                    frmCheckUpdate.ContainerPanel.Controls.Add(frmNoUpdateInfo);
                });
            }
            else
            {
                // In automatic mode, finding no update ends the application instead of showing a
                // view.
                Application.Exit();
            }
        }

        public static void ShowUpdate(string labelText = null, bool isForceUpdate = false)
        {
            // Rebuilt on each call so the view carries this call's label text.
            frmNewVersion = new UCNewVersion(labelText);
            CreateCheckUpdateForm(frmNewVersion, delegate
            {
                frmCheckUpdate.LblInfo.Visible = false;
                frmCheckUpdate.UpdateButton.Visible = true;
                frmCheckUpdate.CloseButton.Visible = true;
                frmCheckUpdate.ContainerPanel.Controls.Add(frmNewVersion);
            });
            // Runs after the view is added, because the earlier Invoke blocks. A forced update
            // then hides the title-bar control box and the close button.
            frmCheckUpdate.Invoke(new System.Action(() =>
            {
                frmCheckUpdate.DefaultUpdate();
                if (isForceUpdate)
                {
                    frmCheckUpdate.ControlBox = false;
                    frmCheckUpdate.CloseButton.Visible = false;
                }
            }));
        }

        public static void ShowUpdateSuccess()
        {
            // Unlike the other views, the panel here is cleared and filled on the calling thread.
            // Only the label and buttons are set through Invoke.
            frmCheckUpdate = SystemInfo.ContainerForm as FrmCheckUpdate ?? new FrmCheckUpdate();
            HideGifForm();
            frmCheckUpdate.ContainerPanel.Controls.Clear();
            frmCheckUpdate.ContainerPanel.Visible = true;
            if (frmUpdateSuccess == null)
            {
                frmUpdateSuccess = new UCUpdateSuccess();
            }
            frmUpdateSuccess.Dock = DockStyle.Fill;
            frmCheckUpdate.ContainerPanel.Controls.Add(frmUpdateSuccess);
            frmCheckUpdate.Invoke(new System.Action(() =>
            {
                frmCheckUpdate.LblInfo.Text = MainBusiness.CurrentMainVersion;
                frmCheckUpdate.UpdateButton.Visible = false;
                frmCheckUpdate.CloseButton.Visible = false;
                frmCheckUpdate.LblInfo.Visible = false;
            }));
        }

        public static void ShowUpdateError(string info)
        {
            frmCheckUpdate = SystemInfo.ContainerForm as FrmCheckUpdate ?? new FrmCheckUpdate();
            frmCheckUpdate.Invoke(new System.Action(() =>
            {
                HideGifForm();
                // When the file is invalid or in use, the restart button is shown and becomes the
                // window's Enter-key button. Otherwise all three buttons are hidden.
                if (SystemInfo.IsFileInvalid || SystemInfo.IsInUse)
                {
                    frmCheckUpdate.AcceptButton = frmCheckUpdate.RestartButton;
                    frmCheckUpdate.RestartButton.Visible = true;
                    frmCheckUpdate.UpdateButton.Visible = false;
                    frmCheckUpdate.CloseButton.Visible = false;
                }
                else
                {
                    frmCheckUpdate.RestartButton.Visible = false;
                    frmCheckUpdate.UpdateButton.Visible = false;
                    frmCheckUpdate.CloseButton.Visible = false;
                }
                // Rebuilt on each call so it shows this call's info text.
                frmUpdateError = new UCUpdateError(info);
                frmUpdateError.Dock = DockStyle.Fill;
                frmCheckUpdate.ContainerPanel.Controls.Clear();
                frmCheckUpdate.LblInfo.Visible = false;
                frmCheckUpdate.ContainerPanel.Controls.Add(frmUpdateError);
            }));
        }

        public static void ShowServiceActions(string labelText = null)
        {
            // Reuses the new-version view with the given text. It hides the close button but
            // leaves the update button as it was.
            frmNewVersion = new UCNewVersion(labelText);
            frmCheckUpdate = SystemInfo.ContainerForm as FrmCheckUpdate ?? new FrmCheckUpdate();
            if (frmCheckUpdate.InvokeRequired)
            {
                frmCheckUpdate.Invoke(new System.Action(HideGifForm));
            }
            else
            {
                HideGifForm();
            }
            
           
                // Dock is set before the Invoke that clears the panel and adds the view.
                frmNewVersion.Dock = DockStyle.Fill;
                frmCheckUpdate.Invoke(new System.Action(() =>
                {
                    frmCheckUpdate.ContainerPanel.Controls.Clear();
                    frmCheckUpdate.LblInfo.Visible = false;
                    frmCheckUpdate.CloseButton.Visible = false;
                    frmCheckUpdate.ContainerPanel.Controls.Add(frmNewVersion);
                }));
            }
        }
    }
