/*
 * Holds the state of one main-program upgrade. GetLocalConfig reads the installed version, and
 * SetVersion asks MainCheck for the channel's remote version, records the target version, remark
 * and force flag, and queues one download entry. After FrmDownloadProcess finishes, UpgradePlugin
 * runs as its completion handler. It checks the package MD5, clears the base directory's files,
 * extracts the zip there with progress shown, applies delete.txt and saves the new version to the
 * config. SetVersion must run before UpgradePlugin, which relies on MainVersionRemote and
 * SavePathMainApp.
 */
using System;
using System.Collections.Generic;
using DRARELOR.PrintScreen.Core;
using System.IO;
using NewLife.Log;
using DRARELOR.PrintScreen.Core.Model;
using DRARELOR.PrintScreen.Core.Util;
using DRARELOR.CPF.Update.Util;

namespace DRARELOR.CPF.Update.Services
{
    /// <summary>
    /// 主应用程序主操作
    /// </summary>
    public class MainBusiness
    {
        /// <summary>
        /// 是否需要更新
        /// </summary>
        public static bool IsNeedUpdate { get; private set; }
        /// <summary>
        /// 强制升级为True，否则非强制
        /// </summary>
        public static bool IsForce { get; private set; }
        /// <summary>
        /// 升级版本请求数据对象
        /// </summary>
        public static VersionCheckResponse MainVersionRemote { get; private set; }
        /// <summary>
        /// 下载文件MD5
        /// </summary>
        public static string FileMd5 { get; private set; }
        /// <summary>
        /// 保存路径
        /// </summary>
        public static string SavePathMainApp { get; private set; }
        /// <summary>
        /// 当前版本
        /// </summary>
        public static string CurrentMainVersion { get; private set; }
        /// <summary>
        /// 服务器端版本
        /// </summary>
        public static string ServerVersion { get; private set; }
        public static string VersionRemark { get; private set; }
        /// <summary>
        /// 本地配置数据对象
        /// </summary>
        public static MainConfig CurrentPluginsConfig { get; private set; }
        /// <summary>
        /// 需要下载的文件
        /// </summary>
        public static List<FileEntity> DownloadFiles { get; private set; } = new List<FileEntity>();
        /// <summary>
        /// 返回
        /// </summary>
        public static MainConfig GetLocalConfig()
        {

            // If the config can't be loaded, the method logs and returns null, leaving
            // CurrentMainVersion unchanged.
            CurrentPluginsConfig = MainConfigOffline.Load();
            if (CurrentPluginsConfig == null)
            {
                XTrace.WriteLine("未正确读取到主程序配置");
                return null;
            }
            CurrentMainVersion = CurrentPluginsConfig.Version;

            return CurrentPluginsConfig;
        }

        /// <summary>
        /// 设置设备主程序版本信息和远程检测版本
        /// </summary>
        public static bool SetVersion()
        {
            try
            {
                MainVersionRemote = MainCheck.Check(GlobalSetting.Channel);
                // When the server reports status false, this still returns true, so callers see a
                // successful check. IsNeedUpdate then keeps its previous value, false by default.
                if (MainVersionRemote.status == false)
                {
                    return true;
                }
                // Whether to update is decided by MainCheck for the channel, not by comparing the
                // versions stored here.
                IsNeedUpdate = MainCheck.IsNeedUpdate(GlobalSetting.Channel);
                ServerVersion = MainVersionRemote.result.version_num;
                CurrentMainVersion = ServerVersion;
                VersionRemark = MainVersionRemote.result.update_explain;
                IsForce = MainVersionRemote.result.force_update;
                // Path.GetFileName keeps the text after the last separator, e.g.
                // ".../pkg/main.zip" gives "main.zip", saved under Paths.DownloadDirectory. A null
                // name throws, and the catch below turns that into false.
                string fileName = Path.GetFileName(MainVersionRemote.result.download_address);
                SavePathMainApp = Path.Combine(Paths.DownloadDirectory, fileName ?? throw new InvalidOperationException());
                DownloadFiles.Add(new FileEntity()
                {
                    Path = MainVersionRemote.result.download_address,
                    Size = 1000000,
                    SavePath = SavePathMainApp
                });

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a network error from the check, is logged and reported as
                // false, which CheckUpdate shows as a network error.
                XTrace.WriteLine("获取主程序版本异常" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// 升级插件
        /// </summary>
        public static void UpgradePlugin()
        {
            // The hex digests are compared ignoring case. On mismatch it flags IsFileInvalid and
            // returns before anything is deleted, so the installed files stay as they were.
            if (!string.Equals(MainVersionRemote.result.hashcode, DRARELOR.CPF.PrintScreen.Util.Common.Files.GetMD5(SavePathMainApp), StringComparison.CurrentCultureIgnoreCase))
            {
                Config.SystemInfo.IsFileInvalid = true;
                return;
            }
            // Only top-level files are removed before extraction; subdirectories are left for the
            // zip to overwrite.
            DeleteAllFiles();
            //解压文件
            DRARELOR.PrintScreen.Core.Util.Common.Zips.ExtractZipFile(SavePathMainApp, Paths.BaseDirectory, null, (current, total) => Config.SystemInfo.DownloadForm.Invoke(new Action(() =>
            {
                // Called on each extraction progress report, it sets Maximum to the total and
                // Value to the current count on the UI thread.
                Config.SystemInfo.DownloadForm.LabelUpgradeProgres.Text = "2/2 正在解压主程序文件...";
                Config.SystemInfo.DownloadForm.CurrentProgress.Maximum = total;
                Config.SystemInfo.DownloadForm.CurrentProgress.Value = current;
            })));
            // Runs after extraction so a delete.txt shipped in the package is applied to the new
            // file set.
            DeleteFiles();
            //保存版本
            MainConfig mainConfig = MainConfigOffline.Load() ?? CurrentPluginsConfig;
            mainConfig.VersionId = MainVersionRemote.result.revision_id;
            mainConfig.Version = MainVersionRemote.result.version_num;
            MainConfigOffline.SaveMain(mainConfig);
        }

        public static void DeleteFiles()
        {
            try
            {
                // delete.txt lists one path per line, relative to the base directory. Every listed
                // file is deleted, then the list itself, so it isn't applied again. An exception
                // stops the remaining deletions and is only logged.
                var deleteFilePath = Paths.Combine(Paths.BaseDirectory, "delete.txt");
                if (!File.Exists(deleteFilePath))
                {
                    return;
                }
                var arrFiles = File.ReadAllLines(deleteFilePath);
                foreach (var file in arrFiles)
                {
                    File.Delete(Paths.Combine(Paths.BaseDirectory, file));
                }
                File.Delete(deleteFilePath);
            }
            catch (Exception ex)
            {
                XTrace.WriteException(ex);
            }
        }

        public static void DeleteAllFiles()
        {
            var dicInfo = new DirectoryInfo(Paths.BaseDirectory);
            // GetFiles lists the top directory only, and a file that cannot be deleted throws out
            // of this method.
            foreach (var info in dicInfo.GetFiles())
            {
                info.Delete();
            }
        }
    }
}
