/*
 * Checks a server for a newer build, verifies a signed manifest, downloads the package with
 * retries and SHA256 checks, and prunes backups left by earlier updates. Check fetches
 * /client/version, cuts out the framework object with a small hand-written JSON scanner, and
 * verifies an RSA signature over a canonical text of the manifest fields before comparing
 * versions. Download takes the resulting UpdateInfo, resumes into a .part file through
 * DownloadDirect, retries transient failures with delays, and can fall back to an agent download.
 * pending-update.txt in UpdateDir is shared state: while it exists backup pruning is skipped, and
 * MarkStartupHealthy removes it once the running version matches the version it records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Start.Cloud
{
    /// <summary>
    /// 自更新：查 /client/version -> 校验签名清单 -> 下载 dll 或 zip 更新包到本地更新目录并校验 SHA256。
    /// </summary>
    public static class UpdateService
    {
        /// <summary>当前约定版本（v年.月.日.时分，Asia/Shanghai；发版时与 framework.json 的 version 同步）。</summary>
        public const string CurrentVersion = "2026.12.08.2128";
        public static string DisplayVersion { get { return "v" + CurrentVersion; } }
        public static string UpdateDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Start", "update");
            }
        }

        /// <summary>
        /// Used only by VerifyManifestSignature, so only manifests signed with the matching RSA
        /// private key are accepted.
        /// </summary>
        private const string UpdatePublicKeyXml = "<RSAKeyValue><Modulus>owP0UzbzBviqoYbgzFwaNYfer92CaR8fm/Q8TIngpUBhQ7KPhrI9Uj3PBJCcfpqhQV8Ca9l8tmhRC6QQ2nhm8SqwHYiudnmJdpdjPSd/+Dnl7e0rbK+uEVlceQkleL3RzJFSLHcfmAVccZcRz8hRaXaEpPFqJysoc1ad0uCokbh1VX7pOkvKIigTdMgrF0p54PdmnYTr1Ad61HyryvEsjpGNMZyys8nvvcqe4tDoZmnta0Fo5lfOYM3yVFtQJEsnFgClmbzorkHEnBLAp5WOnlNINx2FCNdb/CJZG9qpi8mEjYoqafCKq0zjQQXYBJ7EuM4Ltq2z3rp0krl5e2dC+EYJNjHgOVQnewXPReztgGezysKxJhUzvUsWAH8jSbfXBIWhdS408tHFxRVNtDXwOuavukodXRuW8SYTwTSHIVIge6YNm0FeT4m91LhXPhwx6GnXnNCUVkdSXTw90+1nLXHwyqa2OAbVL1QQ68QUGq2/h/fqHwXO0I3g/bUOrER82EBt0qfDR4H3q0xyuY1WyUDWFZiaBF5pf4ie+t/KEsKp60XT4PZf5GfijrVJEmkt/eFCYNZD2k11KGYdvuSd6HtZoKbcsteclqw1e2DIH94D3a3mlBuUq/N2N8zre/ugu8y+dyjNkqf3k9cZehWH7NW1ucKaAzShGqQHwu/zB6E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// 只保留最近一个上一版可执行文件备份，启动时清掉更旧的残留文件/目录。
        /// 任何 IO 错误都吞掉，绝不影响软件启动。
        /// </summary>
        public static void CleanOldBackups()
        {
            CleanOldBackupsCore();
        }

        public static void MarkStartupHealthy()
        {
            try
            {
                // The marker is deleted only when its recorded version equals CurrentVersion,
                // meaning the build it names is the one now running. Otherwise it stays, and
                // StartupPendingWarning keeps reporting it.
                if (File.Exists(PendingStatePath))
                {
                    string v = ReadStateValue("version");
                    if (string.Equals(v, CurrentVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(PendingStatePath); } catch { }
                    }
                }
            }
            catch { }
            // This runs after the marker check, so when the marker has just been removed, older
            // backups are pruned in the same call.
            CleanOldBackupsCore();
        }

        private static void CleanOldBackupsCore()
        {
            try
            {
                // 存在 pending-update.txt 时保留全部备份；MarkStartupHealthy 确认并清除 pending 后再执行保留最新的清理。
                if (File.Exists(PendingStatePath)) return;

                string dir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    // In the application folder only the newest .bak-update-* file and the newest
                    // .old-* file are kept; in UpdateDir only the newest backup-* directory is
                    // kept.
                    KeepNewestFiles(dir, "*.bak-update-*", 1);
                    KeepNewestFiles(dir, "*.old-*", 1);
                }
                if (Directory.Exists(UpdateDir))
                {
                    KeepNewestDirs(UpdateDir, "backup-*", 1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Parsed form of pending-update.txt. The strings default to empty, and Exists stays false
        /// when the file is absent.
        /// </summary>
        public sealed class PendingUpdateStatus
        {
            public bool Exists;
            public DateTime? Time;
            public string Kind = "";
            public string Version = "";
            public string Backup = "";
            public string Target = "";
            public string Phase = "";
            public string Error = "";
        }

        private static string PendingStatePath
        {
            get { return Path.Combine(UpdateDir, "pending-update.txt"); }
        }

        public static PendingUpdateStatus ReadPendingUpdate()
        {
            PendingUpdateStatus r = new PendingUpdateStatus();
            try
            {
                if (!File.Exists(PendingStatePath)) return r;
                r.Exists = true;
                // The file holds key=value lines with trimmed, case-insensitive keys. Lines with
                // no '=' or with '=' first are skipped, unknown keys are ignored, and a repeated
                // key keeps its last value.
                string[] lines = File.ReadAllLines(PendingStatePath, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                    switch (key.ToLowerInvariant())
                    {
                        case "kind": r.Kind = val; break;
                        case "version": r.Version = val; break;
                        case "backup": r.Backup = val; break;
                        case "target": r.Target = val; break;
                        case "phase": r.Phase = val; break;
                        case "error": r.Error = val; break;
                        case "time":
                            DateTime t;
                            // An unparsable time leaves Time null and does not fail the read.
                            if (DateTime.TryParse(val, out t)) r.Time = t;
                            break;
                    }
                }
            }
            catch { }
            return r;
        }

        public static string StartupPendingWarning()
        {
            try
            {
                PendingUpdateStatus p = ReadPendingUpdate();
                if (!p.Exists) return "";
                // A marker for the running version means the update landed and is only awaiting
                // confirmation, so no warning is shown.
                if (string.Equals(p.Version, CurrentVersion, StringComparison.OrdinalIgnoreCase)) return "";
                string msg = "上次更新到 v" + (p.Version ?? "未知版本") + " 未完成，当前仍运行 " + DisplayVersion + "。旧版本备份已保留";
                if (!string.IsNullOrEmpty(p.Phase)) msg += "（阶段：" + p.Phase + "）";
                msg += "。";
                try { AppGuard.Breadcrumb("检测到未确认更新: " + msg); } catch { }
                return msg;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Unlike ReadPendingUpdate, this returns the value from the first matching line. It gives
        /// null when the file or key is missing.
        /// </summary>
        private static string ReadStateValue(string key)
        {
            try
            {
                if (!File.Exists(PendingStatePath)) return null;
                string[] lines = File.ReadAllLines(PendingStatePath, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return lines[i].Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            return null;
        }

        private static void KeepNewestFiles(string dir, string pattern, int keep)
        {
            try
            {
                string[] files = Directory.GetFiles(dir, pattern);
                if (files.Length <= keep) return;
                // Sorts newest first by last write time, so entries from index keep onward are the
                // older ones. With keep 1 and three matches, the two oldest are deleted.
                Array.Sort(files, delegate(string a, string b)
                {
                    return File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a));
                });
                for (int i = keep; i < files.Length; i++)
                {
                    // Each delete is guarded on its own, so one locked file does not stop the
                    // rest.
                    try { File.Delete(files[i]); } catch { }
                }
            }
            catch { }
        }

        private static void KeepNewestDirs(string dir, string pattern, int keep)
        {
            try
            {
                string[] dirs = Directory.GetDirectories(dir, pattern);
                if (dirs.Length <= keep) return;
                Array.Sort(dirs, delegate(string a, string b)
                {
                    return Directory.GetLastWriteTime(b).CompareTo(Directory.GetLastWriteTime(a));
                });
                for (int i = keep; i < dirs.Length; i++)
                {
                    try { Directory.Delete(dirs[i], true); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Manifest fields from the server's framework object. Check sets HasUpdate only after the
        /// signature has been verified.
        /// </summary>
        public sealed class UpdateInfo
        {
            public string Version = "";
            public string Url = "";
            public string Sha256 = "";
            public string Kind = "dll";   // dll 或 zip
            public string Notes = "";
            public long Size;
            public string Sig = "";
            public bool HasUpdate;
        }

        /// <summary>
        /// 查询服务端 framework 版本（/client/version），校验清单签名后判断是否有新版本。
        /// 服务端未下发 framework 版本时静默返回。
        /// </summary>
        public static UpdateInfo Check(int timeoutMs = 8000)
        {
            // The query carries the running version and a zip capability flag.
            string url = "/client/version?v=" + CurrentVersion + "&cap=zip";
            CloudClient.Resp resp = CloudClient.Get(url, null, timeoutMs);
            if (!resp.Ok)
                throw new InvalidOperationException("检查更新失败：" + (resp.Message ?? ("HTTP " + resp.Status)));

            Dictionary<string, string> fw = ParseFramework(resp.Body);
            if (fw == null)
                throw new InvalidOperationException("服务端没有返回 framework 版本信息");

            UpdateInfo r = new UpdateInfo();
            r.Version = Get(fw, "version");
            r.Url = Get(fw, "url");
            // The hash is uppercased here, so the canonical text and later hash comparisons all
            // use one form.
            r.Sha256 = Get(fw, "sha256").ToUpperInvariant();
            r.Notes = Get(fw, "notes");
            r.Size = ParseLong(Get(fw, "size"));
            r.Sig = Get(fw, "sig");
            r.Kind = Get(fw, "kind").Trim().ToLowerInvariant();
            // A missing kind means dll. It must be set before the canonical text is built, because
            // the two kinds sign different layouts.
            if (string.IsNullOrEmpty(r.Kind)) r.Kind = "dll";

            if (r.Kind != "dll" && r.Kind != "zip")
                throw new InvalidOperationException("服务端更新包类型不支持：" + r.Kind);
            // An empty or "0" version returns with HasUpdate false and skips the url, hash and
            // signature checks.
            if (string.IsNullOrEmpty(r.Version) || r.Version == "0")
                return r;   // 灰度关闭或服务端未下发 framework：静默
            if (string.IsNullOrEmpty(r.Url) || string.IsNullOrEmpty(r.Sha256))
                throw new InvalidOperationException("服务端更新清单缺少 url 或 sha256");

            string canon = ManifestCanonical(r);
            // The signature covers the fields exactly as parsed, so a change to version, url,
            // hash, size or notes makes verification fail.
            if (string.IsNullOrEmpty(r.Sig) || !VerifyManifestSignature(canon, r.Sig))
                throw new InvalidOperationException("更新清单签名无效，已拒绝更新");

            // An update is offered only when the signed version is strictly newer; an equal or
            // older signed version is ignored.
            r.HasUpdate = CompareVersion(r.Version, CurrentVersion) > 0;
            return r;
        }

        /// <summary>
        /// Joins the fields with "\n" in a fixed order. Zip manifests add a "zip" line after the
        /// version, and dll manifests have no kind line. Size is written in decimal and is 0 when
        /// absent; notes come last and may themselves contain newlines.
        /// </summary>
        private static string ManifestCanonical(UpdateInfo info)
        {
            if (string.Equals(info.Kind, "zip", StringComparison.OrdinalIgnoreCase))
            {
                return info.Version + "\n" + "zip" + "\n" + info.Url + "\n" + (info.Sha256 ?? "").ToUpperInvariant()
                    + "\n" + info.Size.ToString() + "\n" + info.Notes;
            }
            return info.Version + "\n" + info.Url + "\n" + (info.Sha256 ?? "").ToUpperInvariant()
                + "\n" + info.Size.ToString() + "\n" + info.Notes;
        }

        public static bool VerifyManifestSignature(string canonical, string signatureBase64)
        {
            try
            {
                // Empty input, bad base64 or any key error gives false instead of an exception.
                if (string.IsNullOrEmpty(canonical) || string.IsNullOrEmpty(signatureBase64)) return false;
                byte[] data = Encoding.UTF8.GetBytes(canonical);
                byte[] sig = Convert.FromBase64String(signatureBase64);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(UpdatePublicKeyXml);
                    // Verifies an RSA PKCS#1 v1.5 signature over the SHA256 of the canonical
                    // text's UTF-8 bytes.
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch { return false; }
        }

        /// <summary>下载更新包到本地更新目录，进度 0..1，返回本地文件路径。</summary>
        public static string Download(UpdateInfo info, Action<double> progress, int timeoutMs = 120000)
        {
            if (info == null || string.IsNullOrEmpty(info.Url))
                throw new InvalidOperationException("更新地址为空");

            Directory.CreateDirectory(UpdateDir);
            string ext = string.Equals(info.Kind, "zip", StringComparison.OrdinalIgnoreCase) ? ".zip" : ".dll";
            // The name depends only on version and kind, e.g. version "1.2.3" of kind zip gives
            // Start-1.2.3.zip, so a later run for the same version finds the earlier file.
            string savePath = Path.Combine(UpdateDir, "Start-" + SafeName(info.Version) + ext);
            string partPath = savePath + ".part";

            // A finished file is reused only when the size is known and both size and hash match.
            // Otherwise it is deleted, while the .part file is kept so DownloadDirect can resume
            // it.
            if (info.Size > 0 && File.Exists(savePath))
            {
                FileInfo fi = new FileInfo(savePath);
                if (fi.Length == info.Size && Sha256Equals(savePath, info.Sha256))
                {
                    if (progress != null) progress(1.0);
                    return savePath;
                }
            }
            TryDelete(savePath);

            Exception last = null;
            // All five attempts write the same partPath, so after a network failure the next
            // attempt continues from the bytes already on disk.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                try
                {
                    DownloadDirect(info, partPath, progress, timeoutMs);
                    if (info.Size > 0)
                    {
                        FileInfo fi = new FileInfo(partPath);
                        // This throws InvalidOperationException, which IsRetryable treats as
                        // retryable.
                        if (fi.Length != info.Size) throw new InvalidOperationException("更新包大小不正确，期望 " + info.Size + " 字节");
                    }
                    if (!Sha256Equals(partPath, info.Sha256))
                    {
                        // A bad hash deletes the part file, so the next attempt starts from zero
                        // instead of appending to bad data.
                        TryDelete(partPath);
                        throw new InvalidOperationException("更新包 SHA256 校验失败，已删除损坏文件");
                    }
                    // Any existing target is removed first, because File.Move throws when the
                    // destination exists.
                    TryDelete(savePath);
                    File.Move(partPath, savePath);
                    if (progress != null) progress(1.0);
                    return savePath;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // Stops after the fifth attempt or on a final error such as HTTP 404. last
                    // keeps that error for the message thrown at the end.
                    if (attempt >= 5 || !IsRetryable(ex)) break;
                    int delay = RetryDelayMs(ex, attempt);
                    // An error response is closed before the next attempt, so it no longer holds
                    // a connection to the host.
                    WebException wex = ex as WebException;
                    if (wex != null && wex.Response != null) wex.Response.Close();
                    Thread.Sleep(delay);
                }
            }

            TryDelete(partPath);
            // When the agent route is configured, it gets one try that writes straight to savePath
            // under the same size and hash checks. On any failure its output is deleted and the
            // error from the direct attempts is thrown.
            if (CloudConfig.UseAgent)
            {
                TryDelete(savePath);
                try
                {
                    if (CloudAgentClient.Download(AgentPath(info.Url), savePath, timeoutMs))
                    {
                        if (info.Size <= 0 || new FileInfo(savePath).Length == info.Size)
                        {
                            if (Sha256Equals(savePath, info.Sha256))
                            {
                                if (progress != null) progress(1.0);
                                return savePath;
                            }
                        }
                    }
                }
                catch { }
                TryDelete(savePath);
            }
            throw new InvalidOperationException("下载失败：" + (last == null ? "未知错误" : last.Message), last);
        }

        /// <summary>
        /// HTTP 400, 403 and 404 are final, while 408, 416, 429 and any 5xx are retried; other
        /// statuses are final. A web error without an HTTP response retries only for timeouts and
        /// for connect, send, receive or closed-connection failures. Otherwise IOException and
        /// InvalidOperationException retry, which covers size or hash mismatches, bad status codes
        /// and short reads.
        /// </summary>
        private static bool IsRetryable(Exception ex)
        {
            WebException wex = ex as WebException;
            if (wex != null)
            {
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    int code = (int)resp.StatusCode;
                    if (code == 400 || code == 403 || code == 404) return false;
                    // A 416 is retried because DownloadDirect has already deleted the part file,
                    // so the next request asks for the whole file.
                    if (code == 408 || code == 416 || code == 429) return true;
                    return code >= 500;
                }
                return wex.Status == WebExceptionStatus.Timeout
                    || wex.Status == WebExceptionStatus.ConnectFailure
                    || wex.Status == WebExceptionStatus.ConnectionClosed
                    || wex.Status == WebExceptionStatus.ReceiveFailure
                    || wex.Status == WebExceptionStatus.SendFailure;
            }
            return ex is IOException || ex is InvalidOperationException;
        }

        private static int RetryDelayMs(Exception ex, int attempt)
        {
            int retryAfter = 0;
            int code = 0;
            WebException wex = ex as WebException;
            if (wex != null && wex.Response is HttpWebResponse)
            {
                HttpWebResponse resp = (HttpWebResponse)wex.Response;
                code = (int)resp.StatusCode;
                int.TryParse((resp.Headers["Retry-After"] ?? "").Trim(), out retryAfter);
            }
            int max;
            // For 429 or 503 the wait is the longer of 10 s and Retry-After, e.g. Retry-After 30
            // gives 30000 ms. A Retry-After given as a date does not parse and counts as 0. Other
            // errors wait 1500 ms per attempt up to 15000, e.g. attempt 3 waits 4500 ms.
            if (code == 429 || code == 503)
                max = Math.Max(10000, retryAfter * 1000);
            else
                max = Math.Min(15000, 1500 * attempt);
            // Adds 0 to 2999 ms of jitter. A fresh Guid seeds each Random, so instances created in
            // quick succession do not share a seed.
            int jitter = new Random(Guid.NewGuid().GetHashCode()).Next(0, 3000);
            return max + jitter;
        }

        public static bool Sha256Equals(string file, string expected)
        {
            // A missing file or an empty expected hash gives false, so an empty manifest hash
            // never matches.
            if (string.IsNullOrEmpty(file) || !File.Exists(file) || string.IsNullOrEmpty(expected)) return false;
            return string.Equals(Sha256File(file), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static string Sha256File(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(file))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Produces 64 uppercase hex chars; Sha256Equals compares them case-insensitively
                // after trimming the expected value.
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Absolute URLs are returned unchanged. A value starting with "/" is joined to the base
        /// URL's scheme and host, which drops the base's own path. Any other relative value is
        /// appended to the full base URL after a "/", e.g. "dl/a.zip" gives base + "/dl/a.zip".
        /// </summary>
        public static string ResolveUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            if (Uri.IsWellFormedUriString(url, UriKind.Absolute)) return url;
            string baseUrl = UpdateBaseUrl();
            try
            {
                if (url.StartsWith("/", StringComparison.Ordinal))
                    return new Uri(baseUrl).GetLeftPart(UriPartial.Authority) + url;
            }
            catch { }
            return baseUrl + (url.StartsWith("/") ? url : "/" + url);
        }

        private static string UpdateBaseUrl()
        {
            string b = CloudConfig.BaseUrl.TrimEnd('/');
            // Plain http is upgraded to https unless the host is one of the loopback names checked
            // by IsLocalUrl.
            if (b.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !IsLocalUrl(b))
                b = "https://" + b.Substring("http://".Length);
            return b;
        }

        private static bool IsLocalUrl(string url)
        {
            try
            {
                string host = new Uri(url).Host.ToLowerInvariant();
                return host == "localhost" || host == "127.0.0.1" || host == "::1";
            }
            catch { return false; }
        }

        /// <summary>
        /// Relative paths are passed through unchanged. Absolute URLs are reduced to path and query
        /// with a leading /api/v1 removed, e.g. "/api/v1/files/a.zip?x=1" becomes
        /// "/files/a.zip?x=1". Unparsable input is returned as is.
        /// </summary>
        private static string AgentPath(string url)
        {
            if (url.StartsWith("/", StringComparison.Ordinal)) return url;
            try
            {
                string p = new Uri(url).PathAndQuery;
                if (p.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase))
                    p = p.Substring("/api/v1".Length);
                return p;
            }
            catch { return url; }
        }

        private static void DownloadDirect(UpdateInfo info, string saveTo, Action<double> progress, int timeoutMs)
        {
            string remote = ResolveUrl(info.Url);
            // The existing part file's length is the resume offset. A file longer than the known
            // size is discarded, and one that is exactly that size needs no request.
            long have = File.Exists(saveTo) ? new FileInfo(saveTo).Length : 0;
            if (info.Size > 0 && have > info.Size)
            {
                TryDelete(saveTo);
                have = 0;
            }
            if (info.Size > 0 && have >= info.Size)
            {
                if (progress != null) progress(1.0);
                return;
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(remote);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = false;
            req.UserAgent = "StartUpdater/1.0";
            req.AllowAutoRedirect = true;
            // Asks only for the bytes from the offset onward.
            if (have > 0) req.AddRange(have);
            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException wex)
            {
                HttpWebResponse r = wex.Response as HttpWebResponse;
                // A 416 means the offset no longer fits the server's file. The part file is
                // deleted before rethrowing, so the retry starts from zero.
                if (r != null && r.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    TryDelete(saveTo);
                throw;
            }
            using (resp)
            {
                int code = (int)resp.StatusCode;
                // A 200 reply to a range request carries the whole file, so resume stays false and
                // the file is recreated instead of appended to.
                bool resume = (code == 206 && have > 0);
                if (code != 200 && code != 206)
                    throw new InvalidOperationException("HTTP " + code);

                long offset = resume ? have : 0;
                long total = info.Size > 0 ? info.Size : 0;
                // With no manifest size, total is the offset plus Content-Length. When both are
                // unknown, total is 0, so no progress is reported and completeness is not checked.
                if (total <= 0) total = resp.ContentLength > 0 ? offset + resp.ContentLength : 0;
                long read = 0;

                using (Stream rs = resp.GetResponseStream())
                using (FileStream fs = new FileStream(saveTo, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    byte[] buf = new byte[81920];
                    while (true)
                    {
                        int n = rs.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        fs.Write(buf, 0, n);
                        read += n;
                        if (progress != null && total > 0)
                            progress(Math.Min(0.99, (double)(offset + read) / total));
                    }
                }
                // Example: size 1000 and resume from 400 with 500 bytes read throws "900/1000".
                // The 900 bytes stay in the part file, and the next attempt resumes from them.
                if (total > 0 && offset + read != total)
                    throw new InvalidOperationException("下载不完整：" + (offset + read) + "/" + total);
            }
        }

        // ---------------- 手写 JSON 片段解析（仅取 framework 对象内的字段） ----------------

        private static Dictionary<string, string> ParseFramework(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Finds the first "framework" key text and the next opening brace, then cuts out that
            // object by brace matching. It reads a fixed set of keys, each defaulting to "" when
            // absent.
            int fwKey = json.IndexOf("\"framework\"", StringComparison.Ordinal);
            if (fwKey < 0) return null;
            int colon = json.IndexOf(':', fwKey);
            if (colon < 0) return null;
            int brace = json.IndexOf('{', colon);
            if (brace < 0) return null;
            int close = MatchingBrace(json, brace);
            if (close < 0) return null;
            string obj = json.Substring(brace, close - brace + 1);
            Dictionary<string, string> map = new Dictionary<string, string>();
            map["version"] = JsonValue(obj, "version");
            map["url"] = JsonValue(obj, "url");
            map["sha256"] = JsonValue(obj, "sha256");
            map["notes"] = JsonValue(obj, "notes");
            map["size"] = JsonValue(obj, "size");
            map["sig"] = JsonValue(obj, "sig");
            map["kind"] = JsonValue(obj, "kind");
            return map;
        }

        private static int MatchingBrace(string json, int open)
        {
            // Counts depth from the opening brace and ignores braces inside strings, tracking
            // backslash escapes. It returns the index of the matching close brace, or -1 when the
            // text ends first.
            int depth = 0;
            bool inStr = false;
            bool esc = false;
            for (int i = open; i < json.Length; i++)
            {
                char c = json[i];
                if (inStr)
                {
                    if (esc) esc = false;
                    else if (c == '\\') esc = true;
                    else if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{') depth++;
                else if (c == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        private static string JsonValue(string json, string key)
        {
            // Uses the first occurrence of the quoted key anywhere in the object text, at any
            // nesting depth.
            int k = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return "";
            int colon = json.IndexOf(':', k);
            if (colon < 0) return "";
            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return "";
            if (json[i] == '"')
            {
                i++;
                StringBuilder sb = new StringBuilder();
                bool esc = false;
                while (i < json.Length)
                {
                    char c = json[i++];
                    if (esc)
                    {
                        switch (c)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case 'u':
                                if (i + 3 < json.Length)
                                {
                                    int v = 0;
                                    bool ok = true;
                                    for (int h = 0; h < 4; h++)
                                    {
                                        char hc = json[i + h];
                                        int d;
                                        if (hc >= '0' && hc <= '9') d = hc - '0';
                                        else if (hc >= 'a' && hc <= 'f') d = hc - 'a' + 10;
                                        else if (hc >= 'A' && hc <= 'F') d = hc - 'A' + 10;
                                        else { ok = false; break; }
                                        v = v * 16 + d;
                                    }
                                    if (ok) { sb.Append((char)v); i += 4; }
                                    else sb.Append('u');
                                }
                                else sb.Append('u');
                                break;
                            default: sb.Append(c); break;
                        }
                        esc = false;
                        continue;
                    }
                    if (c == '\\') { esc = true; continue; }
                    if (c == '"') break;
                    sb.Append(c);
                }
                return sb.ToString();
            }
            // Unquoted values such as numbers, true or null come back as raw text up to a comma,
            // brace or whitespace, e.g. size 1234 gives "1234".
            int start = i;
            while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
            return json.Substring(start, i - start);
        }

        private static string Get(Dictionary<string, string> map, string key)
        {
            string v;
            // A null map, missing key or null value gives "", so callers can call string methods
            // on the result.
            return map != null && map.TryGetValue(key, out v) && v != null ? v : "";
        }

        private static long ParseLong(string s)
        {
            long v;
            // Empty or unparsable text gives 0, which Download treats as an unknown size.
            return long.TryParse((s ?? "").Trim(), out v) ? v : 0;
        }

        /// <summary>简单 x.y.z.… 点分数值比较。</summary>
        private static int CompareVersion(string a, string b)
        {
            // A leading v is trimmed and missing parts count as 0, so "1.2.10" vs "1.2.9" gives 1
            // and "v1.2" vs "1.2.0" gives 0.
            string[] pa = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            string[] pb = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? ParsePart(pa[i]) : 0;
                int y = i < pb.Length ? ParsePart(pb[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static int ParsePart(string s)
        {
            // Non-numeric or overflowing parts count as 0.
            try { return int.Parse((s ?? "").Trim()); } catch { return 0; }
        }

        private static string SafeName(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_') sb.Append(c);
            return sb.Length == 0 ? "latest" : sb.ToString();
        }

        private static void TryDelete(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }
    }
}
