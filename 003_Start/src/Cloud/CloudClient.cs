/*
 * Sends API requests either as JSON lines through the local helper pipe or directly over HTTP to
 * BaseUrl plus path, depending on the config flag. File uploads always go direct. Every outcome is
 * wrapped in Resp. A transport failure becomes Status -1 with a synthetic error body, so callers
 * read Ok, Code and Message the same way whether the server or the network failed. Resp parses its
 * body as JSON on first access only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Start.Cloud
{
    /// <summary>云端 API 调用：UseAgent 时经 StartCloudAgent 管道，否则直连 BaseUrl + path。</summary>
    public static class CloudClient
    {
        /// <summary>
        /// Shaped like a server error reply, so a failed transport still gives Resp.Ok false and
        /// Resp.Code "NETWORK".
        /// </summary>
        private const string NetworkBody = "{\"ok\":false,\"code\":\"NETWORK\",\"message\":\"网络不可达\"}";

        public class Resp
        {
            private Dictionary<string, object> _json;
            /// <summary>
            /// Set before parsing is attempted, so a body that is not valid JSON is tried only once
            /// and Json then stays null.
            /// </summary>
            private bool _parsed;

            /// <summary>HTTP 状态码；-1 表示没有拿到应答。</summary>
            public int Status { get; set; }
            public string Body { get; set; }

            public Dictionary<string, object> Json
            {
                get
                {
                    if (!_parsed)
                    {
                        _parsed = true;
                        try { _json = Parse<Dictionary<string, object>>(Body); } catch { _json = null; }
                    }
                    return _json;
                }
            }

            /// <summary>2xx 且正文没有声明 ok:false。</summary>
            public bool Ok
            {
                get
                {
                    if (Status < 200 || Status >= 300) return false;
                    object v;
                    // A 2xx status fails only on an explicit JSON boolean false. For example, 200
                    // with {"ok":false} is false, 200 with a non-JSON body is true, and 200 with
                    // "ok":"false" as a string is true.
                    return Json == null || !Json.TryGetValue("ok", out v) || !(v is bool) || (bool)v;
                }
            }

            public string Code { get { return Get("code"); } }
            public string Message { get { return Get("message"); } }

            public string Get(string key)
            {
                object v;
                if (Json == null || !Json.TryGetValue(key, out v) || v == null) return null;
                // Invariant culture keeps numbers such as 1.5 formatted with a dot whatever the
                // machine's locale.
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            }

            public Dictionary<string, object> Obj(string key)
            {
                object v;
                // Returns null when the key is missing or its value is not a JSON object.
                return Json != null && Json.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
            }

            public ArrayList Arr(string key)
            {
                object v;
                // Returns null when the key is missing or its value did not deserialize as an
                // ArrayList.
                return Json != null && Json.TryGetValue(key, out v) ? v as ArrayList : null;
            }
        }

        internal static T Parse<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            // An empty or null string returns default(T), which is null for classes. The length
            // limit is raised so large payloads, such as base64 replies from the helper, are not
            // rejected by the serializer's default cap.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(json);
        }

        internal static string MachineCode()
        {
            // Any failure yields an empty string, which Create treats as having no machine code.
            try { return MachineFingerprint.Get().MachineCode ?? ""; } catch { return ""; }
        }

        public static Resp Get(string path, string token, int timeoutMs)
        {
            return Send("GET", path, null, token, timeoutMs);
        }

        public static Resp Post(string path, string jsonBody, string token, int timeoutMs)
        {
            // A null body becomes "". On the direct path Send then writes no request body, because
            // it skips empty bodies.
            return Send("POST", path, jsonBody ?? "", token, timeoutMs);
        }

        private static Resp Send(string method, string path, string body, string token, int timeoutMs)
        {
            if (CloudConfig.UseAgent)
            {
                // The same timeoutMs both bounds the pipe connect inside Call and is forwarded for
                // the helper's own request.
                var line = CloudAgentClient.Call(new Dictionary<string, object>
                {
                    { "method", method }, { "path", path }, { "body", body ?? "" }, { "token", token ?? "" },
                    { "machine", MachineCode() }, { "timeoutMs", timeoutMs }
                }, timeoutMs);
                if (line == null) return new Resp { Status = -1, Body = NetworkBody };
                object s, b;
                // A reply without a status gets -1, but its body is still kept.
                var status = line.TryGetValue("status", out s) && s != null ? Convert.ToInt32(s) : -1;
                return new Resp { Status = status, Body = line.TryGetValue("body", out b) && b != null ? b.ToString() : "" };
            }
            try
            {
                var http = Create(method, path, token, timeoutMs);
                http.ContentType = "application/json; charset=utf-8";
                if (!string.IsNullOrEmpty(body))
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    // ContentLength must be the UTF-8 byte count, not the character count: a
                    // single Chinese character takes 3 bytes.
                    http.ContentLength = bytes.Length;
                    using (var os = http.GetRequestStream()) os.Write(bytes, 0, bytes.Length);
                }
                return Read(http);
            }
            catch { return new Resp { Status = -1, Body = NetworkBody }; }
        }

        /// <summary>multipart/form-data 上传单个文件（字段名 file），直连服务端。</summary>
        public static Resp PostFile(string path, string filePath, string mime, string token, int timeoutMs)
        {
            try
            {
                // A fresh GUID-based boundary makes a collision with the file's own bytes
                // practically impossible.
                var boundary = "----Start" + Guid.NewGuid().ToString("N");
                var http = Create("POST", path, token, timeoutMs);
                http.ContentType = "multipart/form-data; boundary=" + boundary;
                var head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" +
                    Path.GetFileName(filePath).Replace("\"", "") + "\"\r\nContent-Type: " + (string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime) + "\r\n\r\n");
                var tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                var data = File.ReadAllBytes(filePath);
                // The total length is set before opening the request stream, as HttpWebRequest
                // requires when ContentLength is used.
                http.ContentLength = head.Length + data.Length + tail.Length;
                using (var os = http.GetRequestStream())
                {
                    os.Write(head, 0, head.Length);
                    os.Write(data, 0, data.Length);
                    os.Write(tail, 0, tail.Length);
                }
                return Read(http);
            }
            catch { return new Resp { Status = -1, Body = NetworkBody }; }
        }

        private static HttpWebRequest Create(string method, string path, string token, int timeoutMs)
        {
            // Plain concatenation: BaseUrl has trailing slashes trimmed, so path is expected to
            // begin with "/".
            var http = (HttpWebRequest)WebRequest.Create(CloudConfig.BaseUrl + path);
            http.Method = method;
            http.Timeout = timeoutMs;
            http.ReadWriteTimeout = timeoutMs;
            http.UserAgent = "Start/1.0";
            // Each request opens a new connection instead of reusing a pooled one.
            http.KeepAlive = false;
            if (!string.IsNullOrEmpty(token)) http.Headers["Authorization"] = "Bearer " + token;
            var mc = MachineCode();
            // The machine header is added only when a non-empty machine code was obtained.
            if (!string.IsNullOrEmpty(mc)) http.Headers["X-Start-Machine"] = mc;
            return http;
        }

        private static Resp Read(HttpWebRequest http)
        {
            HttpWebResponse res;
            try { res = (HttpWebResponse)http.GetResponse(); }
            catch (WebException wex)
            {
                // For 4xx and 5xx replies the WebException still carries the response, whose body,
                // such as the server's error JSON, is read below. Only when there is no response
                // at all does it become -1.
                res = wex.Response as HttpWebResponse;
                if (res == null) return new Resp { Status = -1, Body = NetworkBody };
            }
            using (res)
            using (var s = res.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                if (s != null) s.CopyTo(ms);
                // The body is always decoded as UTF-8, whatever charset the response declares.
                return new Resp { Status = (int)res.StatusCode, Body = Encoding.UTF8.GetString(ms.ToArray()) };
            }
        }
    }
}
