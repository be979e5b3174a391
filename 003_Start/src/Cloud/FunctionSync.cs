/*
 * Compares the server's package list against DLLs in a custom folder beside this assembly and
 * downloads whatever differs. Pending fetches the list and keeps the entries that name a bare .dll
 * whose local copy fails the SHA-256 comparison. PendingCount reports how many entries that gives.
 * Sync downloads each one to a temporary file, verifies its hash, and only then replaces the local
 * file. Both public methods catch exceptions rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Start.Cloud
{
    /// <summary>
    /// 功能包同步：GET /functions 列出服务端功能包（file、url、sha256），
    /// 本机 custom\ 下缺失或 SHA256 不同的即待同步；Sync 下载校验后放进 custom\。
    /// </summary>
    public static class FunctionSync
    {
        public class Result
        {
            public bool Ok;
            public string Message;
        }

        private static string CustomDir
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(FunctionSync).Assembly.Location), "custom"); }
        }

        // 服务端清单中需要下载的条目；请求失败时 error 非空
        private static List<Dictionary<string, object>> Pending(out string error)
        {
            error = null;
            var list = new List<Dictionary<string, object>>();
            var r = CloudClient.Get("/functions", CloudSession.Token, 8000);
            // Uses the server's message, or "HTTP <status>" if there is none. A transport failure
            // supplies the synthetic network message from CloudClient.
            if (!r.Ok) { error = r.Message ?? ("HTTP " + r.Status); return list; }
            var arr = r.Arr("functions");
            if (arr == null) return list;
            foreach (var o in arr)
            {
                var d = o as Dictionary<string, object>;
                var file = Str(d, "file");
                // 只接受纯文件名的 .dll，落在 custom\ 目录内
                if (file == "" || Path.GetFileName(file) != file || !file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                if (!UpdateService.Sha256Equals(Path.Combine(CustomDir, file), Str(d, "sha256"))) list.Add(d);
            }
            return list;
        }

        /// <summary>待同步的功能包个数（失败按 0）。</summary>
        public static int PendingCount()
        {
            try { string err; return Pending(out err).Count; }
            catch { return 0; }
        }

        public static Result Sync()
        {
            var res = new Result();
            try
            {
                string err;
                var list = Pending(out err);
                if (err != null) { res.Message = "同步失败：" + err; return res; }
                // An empty list counts as success, so Ok is true when nothing needs syncing.
                if (list.Count == 0) { res.Ok = true; res.Message = "功能包已是最新"; return res; }
                Directory.CreateDirectory(CustomDir);
                int done = 0;
                var failed = new List<string>();
                foreach (var d in list)
                {
                    var file = Str(d, "file");
                    var dest = Path.Combine(CustomDir, file);
                    // Downloading to a ".part" file means a failed or corrupt download never
                    // overwrites the DLL already in place.
                    var part = dest + ".part";
                    try
                    {
                        Fetch(Str(d, "url"), part);
                        if (!UpdateService.Sha256Equals(part, Str(d, "sha256"))) throw new InvalidOperationException("SHA256 校验失败");
                        // File.Move here does not overwrite, so the old file is deleted first. If
                        // that delete throws, the entry is recorded as failed and its .part file
                        // is removed.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(part, dest);
                        done++;
                    }
                    catch (Exception ex)
                    {
                        try { if (File.Exists(part)) File.Delete(part); } catch { }
                        failed.Add(file + "（" + ex.Message + "）");
                    }
                }
                // Ok is true when at least one package was installed, even if others failed; it is
                // false only when every download failed.
                res.Ok = done > 0;
                res.Message = "已同步 " + done + " 个功能包" + (failed.Count > 0 ? "；失败：" + string.Join("，", failed) : "");
                return res;
            }
            catch (Exception ex) { res.Message = "同步异常：" + ex.Message; return res; }
        }

        private static void Fetch(string url, string savePath)
        {
            using (var wc = new WebClient())
            {
                // The Authorization header is sent only when a session token exists.
                if (!string.IsNullOrEmpty(CloudSession.Token)) wc.Headers["Authorization"] = "Bearer " + CloudSession.Token;
                wc.DownloadFile(UpdateService.ResolveUrl(url), savePath);
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? v.ToString() : "";
        }
    }
}
