/*
 * Checks for updates against release info hosted on the server. Fetch downloads one channel's
 * version.json and stamps it with the normalised base URL. Choose takes the prod and test results
 * plus the local version code and fills a ManifestInfo, using the stamped baseUrl to make relative
 * download links absolute. The field readers turn missing, null or mistyped values into 0 or empty
 * strings instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Upgrade
{
    /// <summary>托管发布信息（/upgrade/&lt;目录&gt;/version.json）的检测结论。</summary>
    public sealed class ManifestInfo
    {
        /// <summary>
        /// Checked stays false when neither channel returned release info, and the other fields
        /// then keep their defaults.
        /// </summary>
        public bool Checked, NeedUpdate, Force;
        public string LatestName = "", Changelog = "", DownloadUrl = "";
    }

    /// <summary>
    /// 服务端托管的发布信息：按通道拉 version.json，并与本机版本号比较。
    /// 字段：versionCode、versionName、changelog、force、exeUrl（缺省为同目录下的 setup.exe）。
    /// </summary>
    public static class UpgradeManifest
    {
        /// <summary>通道在 /upgrade/ 下的目录：test → test，其余 → prod。</summary>
        public static string HostedDir(string channel)
        {
            // Only the exact lowercase "test" maps to test; null or "Test" map to prod.
            return "test".Equals(channel) ? "test" : "prod";
        }

        /// <summary>拉取 baseUrl/upgrade/&lt;目录&gt;/version.json，并附回 baseUrl；读不到返回 null。</summary>
        public static JObject Fetch(string baseUrl, string channel)
        {
            string server = (baseUrl ?? "").Trim().TrimEnd('/');
            if (server.Length == 0) return null;
            try
            {
                var http = (HttpWebRequest)WebRequest.Create(server + "/upgrade/" + HostedDir(channel) + "/version.json");
                http.Timeout = 8000;
                http.ReadWriteTimeout = 8000;
                using (var resp = (HttpWebResponse)http.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    JObject hosted = JObject.Parse(reader.ReadToEnd());
                    hosted["baseUrl"] = server;   // 用于把相对下载地址拼成绝对地址
                    return hosted;
                }
            }
            catch (Exception)
            {
                // Any failure, including an 8-second timeout, an HTTP error status or invalid
                // JSON, yields null.
                return null;
            }
        }

        /// <summary>
        /// 与前台预检同一规则：先用正式通道，读不到再用测试通道；
        /// 本机版本低于 versionCode 且有下载地址才需要更新，版本不高于 force 时为强制升级。
        /// </summary>
        public static ManifestInfo Choose(JObject prod, JObject test, int localCode)
        {
            ManifestInfo mi = new ManifestInfo();
            JObject hosted = prod ?? test;
            if (hosted == null) return mi;   // 两个通道都没有发布信息
            int latest = Int(hosted, "versionCode");
            int force = Int(hosted, "force");
            mi.Checked = true;
            mi.LatestName = Str(hosted, "versionName");
            mi.Changelog = Str(hosted, "changelog");
            mi.DownloadUrl = Url(hosted, prod != null ? "prod" : "test");
            // Example: local 5 with versionCode 7 and force 6 gives NeedUpdate and Force. Local 6
            // with force 5 updates but is not forced. Force 0 never forces.
            mi.NeedUpdate = localCode < latest && mi.DownloadUrl.Length != 0;
            mi.Force = mi.NeedUpdate && force > 0 && localCode <= force;
            return mi;
        }

        private static int Int(JObject hosted, string field)
        {
            JToken v = hosted[field];
            if (v == null || v.Type == JTokenType.Null) return 0;
            try { return v.Value<int>(); }
            catch (Exception) { return 0; }
        }

        private static string Str(JObject hosted, string field)
        {
            JToken v = hosted[field];
            if (v == null || v.Type == JTokenType.Null) return "";
            try { return (v.Value<string>() ?? "").Trim(); }
            catch (Exception) { return ""; }
        }

        private static string Url(JObject hosted, string channel)
        {
            JToken urlToken = hosted["exeUrl"];
            // Without exeUrl, the default setup.exe path of the chosen channel is used. Manifests
            // not stamped by Fetch have no baseUrl, so their relative paths stay relative.
            string url = urlToken == null || urlToken.Type == JTokenType.Null
                    ? "/upgrade/" + HostedDir(channel) + "/setup.exe" : Str(hosted, "exeUrl");
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;
            return Str(hosted, "baseUrl") + url;   // 相对 URL 拼上 baseUrl
        }
    }
}
