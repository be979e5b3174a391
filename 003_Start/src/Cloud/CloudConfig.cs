/*
 * Holds the cloud server address and whether requests go through the local helper, both read from
 * cloud.json under Dir the first time either property is read. A missing or unreadable file, or a
 * bad value, leaves the defaults in place. Load can be called again to re-read the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Start.Cloud
{
    /// <summary>云端配置：%APPDATA%\Start\cloud.json（与 StartCloudAgent 优先读取的文件相同）。</summary>
    public static class CloudConfig
    {
        private const string DefaultBaseUrl = "https://cloud.example/api/v1";
        private static bool _loaded;
        private static string _baseUrl = DefaultBaseUrl;
        private static bool _useAgent = true;

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Start"); }
        }

        public static string BaseUrl { get { if (!_loaded) Load(); return _baseUrl; } }

        /// <summary>是否经本机 StartCloudAgent 管道转发请求。</summary>
        public static bool UseAgent { get { if (!_loaded) Load(); return _useAgent; } }

        /// <summary>
        /// Every read or parse error is swallowed. Only a JSON boolean replaces the useAgent
        /// default of true, and a missing baseUrl leaves url null so Normalize picks the default.
        /// </summary>
        public static void Load()
        {
            string url = null;
            bool agent = true;
            try
            {
                var path = Path.Combine(Dir, "cloud.json");
                if (File.Exists(path))
                {
                    var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                    object v;
                    if (o != null && o.TryGetValue("baseUrl", out v) && v != null) url = v.ToString();
                    if (o != null && o.TryGetValue("useAgent", out v) && v is bool) agent = (bool)v;
                }
            }
            catch { }
            _baseUrl = Normalize(url);
            _useAgent = agent;
            _loaded = true;
        }

        // 与 Agent 相同：http 仅限本机地址，其余升级为 https；空值用默认地址
        private static string Normalize(string url)
        {
            string raw = (url ?? "").Trim().TrimEnd('/');
            if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return raw;
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                string rest = raw.Substring(7);
                int slash = rest.IndexOf('/');
                string host = (slash >= 0 ? rest.Substring(0, slash) : rest).Split(':')[0];
                if (host == "127.0.0.1" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return raw;
                return "https://" + rest;
            }
            return DefaultBaseUrl;
        }
    }
}
