/*
 * Keeps the update channel, the main program's path, JSON writing, the local MainConfig.json and
 * the server version check. MainCheck loads the local config on every call to find UpdateServer,
 * downloads the channel's version reply and compares its version_num with the local Version.
 * Because of this, MainConfig.json must exist before a check runs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using DRARELOR.PrintScreen.Core.Model;
using DRARELOR.PrintScreen.Core.Util;
using NewLife.Serialization;

namespace DRARELOR.PrintScreen.Core
{
    public class GlobalSetting
    {
        /// <summary>
        /// 更新渠道
        /// </summary>
        public static string Channel { get; set; }
    }

    public class PluginConsts
    {
        /// <summary>
        /// 主程序路径
        /// </summary>
        public static string MainPath => Paths.Combine(Paths.BaseDirectory, "PrintScreen.exe");
    }

    public class Jsons
    {
        /// <summary>
        /// Passing true to NewLife's ToJson makes it write indented JSON, so the saved
        /// MainConfig.json stays readable.
        /// </summary>
        public static string Serialize(object value) => value.ToJson(true);
    }

    /// <summary>
    /// 本地配置文件（更新程序目录下的 MainConfig.json）
    /// </summary>
    public class MainConfigOffline
    {
        private static string ConfigPath => Paths.Combine(Paths.UpdateDirectory, "MainConfig.json");

        public static MainConfig Load()
        {
            // Returns null when MainConfig.json is missing, so any caller that reads the result's
            // properties needs the file to be present.
            return File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath).ToJsonEntity<MainConfig>() : null;
        }

        public static void SaveMain(MainConfig config)
        {
            File.WriteAllText(ConfigPath, Jsons.Serialize(config));
        }
    }

    /// <summary>
    /// 向更新服务器检查版本
    /// </summary>
    public class MainCheck
    {
        public static VersionCheckResponse Check(string channel)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // TrimEnd stops a trailing slash in UpdateServer from doubling, so a server value
                // ending in '/' and one without both give .../version?channel=release.
                // EscapeDataString keeps channel names with reserved characters intact in the
                // query.
                var url = MainConfigOffline.Load().UpdateServer.TrimEnd('/') + "/version?channel=" + Uri.EscapeDataString(channel);
                return client.DownloadString(url).ToJsonEntity<VersionCheckResponse>();
            }
        }

        public static bool IsNeedUpdate(string channel)
        {
            var remote = Check(channel);
            // status is tested first, so result is read only when the server reported success.
            // Version compares each part as a number, so "1.10.0" counts as newer than "1.9.0",
            // where a string comparison would get it wrong.
            return remote.status && new Version(remote.result.version_num) > new Version(MainConfigOffline.Load().Version);
        }
    }
}
