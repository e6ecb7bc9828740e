/*
 * Helpers the updater shares for its folder layout, process control, delayed UI work, zip
 * extraction and MD5 hashing. Paths derives every location from UpdateDirectory, which is the
 * updater's own folder inside the main program's folder. ToolProcess stops and starts programs.
 * DelayTrigger runs an action later, on a window's UI thread when one is open. Zips reports
 * progress per entry, and Files.GetMD5 gives the lower-case hex form of a file's hash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using NewLife.Log;

namespace DRARELOR.PrintScreen.Core.Util
{
    /// <summary>
    /// 更新程序运行在主程序目录下的子目录中；配置和下载都放在该子目录里
    /// </summary>
    public class Paths
    {
        public static string UpdateDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// 主程序目录
        /// </summary>
        public static string BaseDirectory => Path.GetDirectoryName(UpdateDirectory.TrimEnd('/', '\\'));
        public static string DownloadDirectory => Combine(UpdateDirectory, "Download");
        public static string Combine(params string[] paths) => Path.Combine(paths);
    }

    public class ToolProcess
    {
        public static void Kill(string name)
        {
            // Tries every process with that name. A failure to kill one is logged and the loop
            // moves on to the rest.
            foreach (var process in Process.GetProcessesByName(name))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex)
                {
                    XTrace.WriteException(ex);
                }
            }
        }

        public static void Start(string path, string args)
        {
            // The working directory is set to the program's own folder, so relative paths inside
            // the started program resolve next to its exe.
            Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
        }
    }

    public class DelayTrigger
    {
        /// <summary>
        /// 延时执行；有窗口时在窗口的界面线程上执行
        /// </summary>
        public static void Delay(Action action, int milliseconds)
        {
            // The form is captured when Delay is called, not when the timer fires. The action then
            // goes to that form's UI thread through BeginInvoke; if no visible form with a handle
            // was open, or it has since been disposed, the action runs on the thread-pool thread
            // of the continuation.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.IsHandleCreated);
            Task.Delay(milliseconds).ContinueWith(_ =>
            {
                if (form != null && !form.IsDisposed)
                    form.BeginInvoke(action);
                else
                    action();
            });
        }
    }
}

namespace DRARELOR.PrintScreen.Core.Util.Common
{
    public class Zips
    {
        public static void ExtractZipFile(string zipPath, string folder, string password, Action<int, int> progress)
        {
            using (var zip = new ZipFile(zipPath))
            {
                zip.Password = password;
                var current = 0;
                // Entries are written in archive order. A directory entry only creates its folder,
                // and a file entry first creates its parent folder.
                foreach (ZipEntry entry in zip)
                {
                    var target = Path.Combine(folder, entry.Name);
                    Directory.CreateDirectory(entry.IsDirectory ? target : Path.GetDirectoryName(target));
                    if (entry.IsFile)
                    {
                        using (var input = zip.GetInputStream(entry))
                        using (var output = File.Create(target))
                            input.CopyTo(output);
                    }
                    // Called after every entry, folders included, with the running count and the
                    // archive's total. For three entries the calls are (1,3), (2,3) and (3,3).
                    progress?.Invoke(++current, (int)zip.Count);
                }
            }
        }
    }
}

namespace DRARELOR.CPF.PrintScreen.Util.Common
{
    public class Files
    {
        public static string GetMD5(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
