/*
 * Data shapes for the local config file and the server's version reply. The lower-case property
 * names of the reply types follow the reply's JSON keys.
 */
namespace DRARELOR.PrintScreen.Core.Model
{
    public class MainConfig
    {
        public string Version { get; set; }
        public int VersionId { get; set; }
        /// <summary>
        /// 更新服务器地址
        /// </summary>
        public string UpdateServer { get; set; }
    }

    public class VersionCheckResponse
    {
        public bool status { get; set; }
        public VersionResult result { get; set; }
    }

    public class VersionResult
    {
        /// <summary>
        /// Parsed with System.Version in IsNeedUpdate, so it must be dotted numbers such as
        /// "2.1.0", the same form as MainConfig.Version.
        /// </summary>
        public string version_num { get; set; }
        public string update_explain { get; set; }
        public bool force_update { get; set; }
        public string download_address { get; set; }
        public string hashcode { get; set; }
        public int revision_id { get; set; }
    }

    public enum RunFromOfMainEnum
    {
        FromClosed,
        FromUpdate
    }
}
