/*
 * Runs a per-user background process that relays requests from a local named pipe to an HTTP
 * backend and writes each result back as one JSON line. With "--ensure", Main only checks that a
 * CorelDRW process exists and that no agent answers a ping, then starts a hidden copy of itself;
 * otherwise it takes a per-user mutex and enters RunServer. RunServer secures the pipe, starts a
 * monitor thread that ends the process once CorelDRW has been gone for a while, and then serves
 * one client connection at a time. Each connection carries one request: Handle answers PING
 * locally, sends DOWNLOAD to a base64 GET, and forwards any other method as given. The base URL is
 * read again from the config file on every forwarded call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StartCloudAgent
{
    internal static class Program
    {
        /// <summary>
        /// Prefixes the pipe name, the mutex name and the log folder, so a change makes a running
        /// agent unreachable by Ping and no longer blocked by the mutex.
        /// </summary>
        const string AppName = "StartCloudAgent";

        /// <summary>
        /// No length cap applies to request parsing or response serialization, so a DOWNLOAD reply
        /// carries the whole file in base64 (3 bytes become 4 chars).
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue
        };

        /// <summary>
        /// Gives the current user's SID string, or the user name if the identity can't be read, so
        /// every user gets a separate pipe and mutex.
        /// </summary>
        static string UserSid()
        {
            try { return WindowsIdentity.GetCurrent().User.Value; }
            catch { return Environment.UserName; }
        }

        static string PipeName()
        {
            return AppName + "-" + UserSid();
        }

        static string MutexName()
        {
            // The "Local\" prefix puts the mutex in the current session's namespace.
            return "Local\\" + AppName + "-" + UserSid();
        }

        static string ExeDir()
        {
            return Path.GetDirectoryName(typeof(Program).Assembly.Location);
        }

        /// 优先加载 %APPDATA%\Start\cloud.json，其次读 agent/ 目录下的 agent.json。
        static string ConfigPath()
        {
            // If neither file exists this still returns the AppData path, so callers must check
            // that it exists, as BaseUrl does.
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Start", "cloud.json");
            if (File.Exists(appData)) return appData;
            string local = Path.Combine(ExeDir(), "agent.json");
            return File.Exists(local) ? local : appData;
        }

        /// <summary>
        /// Any read error, a missing file or an empty baseUrl falls back to the default; config
        /// edits apply to the next request without a restart.
        /// </summary>
        static string BaseUrl()
        {
            try
            {
                string path = ConfigPath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    string url = Extract(json, "baseUrl");
                    if (!string.IsNullOrEmpty(url)) return NormalizeBaseUrl(url);
                }
            }
            catch { }
            return "https://cloud.example/api/v1";
        }

        static string NormalizeBaseUrl(string url)
        {
            string raw = (url ?? "").Trim().TrimEnd('/');
            if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return raw;
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                // Plain http is kept only for local hosts; everything else is upgraded to https
                string rest = raw.Substring(7);
                int slash = rest.IndexOf('/');
                string hostPort = slash >= 0 ? rest.Substring(0, slash) : rest;
                string host = hostPort.Split(':')[0];
                if (host == "127.0.0.1" || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return raw;
                return "https://" + rest;
            }
            // A value with no scheme or another scheme is replaced by the default rather than
            // used.
            return "https://cloud.example/api/v1";
        }

        /// <summary>
        /// Scans the text instead of parsing JSON: it finds the first quoted key, the next colon,
        /// and takes whatever lies between the next two double quotes, with no escape handling; a
        /// missing key or quote, or any exception, gives null.
        /// </summary>
        static string Extract(string json, string key)
        {
            try
            {
                int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
                if (i < 0) return null;
                int colon = json.IndexOf(':', i);
                int q1 = json.IndexOf('"', colon + 1);
                int q2 = json.IndexOf('"', q1 + 1);
                if (q1 < 0 || q2 < 0) return null;
                return json.Substring(q1 + 1, q2 - q1 - 1);
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends a timestamped line to agent.log under %APPDATA%\StartCloudAgent in UTF-8 without
        /// BOM; all failures are swallowed so logging never throws into callers.
        /// </summary>
        static void Log(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "agent.log");
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }

        /// 探测 Agent 是否已在当前用户会话运行。
        static bool Ping()
        {
            try
            {
                // A missing pipe or a busy server makes Connect time out after 250 ms and throw,
                // which gives false.
                using (var client = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut, PipeOptions.None))
                {
                    client.Connect(250);
                    using (var r = new StreamReader(client, new UTF8Encoding(false)))
                    using (var w = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true })
                    {
                        w.WriteLine("{\"method\":\"PING\"}");
                        string line = r.ReadLine();
                        // The reply is Write's envelope with the pong object escaped inside
                        // "body", so this only looks for the substring "pong" anywhere in the
                        // line.
                        return !string.IsNullOrEmpty(line) && line.IndexOf("pong", StringComparison.Ordinal) >= 0;
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts the same executable with no arguments, so the child takes Main's mutex path and
        /// becomes the server.
        /// </summary>
        static void StartBackground()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    WorkingDirectory = ExeDir(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
            }
            catch (Exception ex) { Log("start background failed: " + ex.Message); }
        }

        /// <summary>
        /// The CorelDRW check comes first so no agent starts without it; Ping prevents a second
        /// launch, and the child's mutex covers a race between two ensures.
        /// </summary>
        static void Ensure()
        {
            if (!IsCdrRunning()) { Log("ensure skipped: no CorelDRAW running"); return; }
            if (Ping()) return;
            StartBackground();
        }

        static bool IsCdrRunning()
        {
            try
            {
                // Any CorelDRW process that hasn't exited counts; processes that can't be queried
                // are skipped.
                foreach (var p in Process.GetProcessesByName("CorelDRW"))
                {
                    try { if (!p.HasExited) return true; } catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// One check every 5 seconds; gaps counts consecutive checks without CorelDRW, and any
        /// sighting resets it. At 4 gaps (about 20 seconds) Environment.Exit ends the whole
        /// process, including the blocked server loop.
        /// </summary>
        static void StartCdrMonitor()
        {
            var th = new Thread(() =>
            {
                int gaps = 0;
                while (true)
                {
                    Thread.Sleep(5000);
                    if (IsCdrRunning())
                    {
                        gaps = 0;
                        continue;
                    }
                    gaps++;
                    if (gaps >= 4)
                    {
                        Log("all CorelDRAW closed, agent exit");
                        Environment.Exit(0);
                    }
                }
            });
            // As a background thread it doesn't keep the process alive by itself.
            th.IsBackground = true;
            th.Start();
        }

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // This path never takes the mutex, so it can run while a server is already
                // running.
                if (args.Length > 0 && string.Equals(args[0], "--ensure", StringComparison.OrdinalIgnoreCase))
                {
                    Ensure();
                    return;
                }

                bool createdNew;
                // With initiallyOwned true, a new mutex is owned at once; if it already existed
                // createdNew is false and this process exits.
                using (var mutex = new Mutex(true, MutexName(), out createdNew))
                {
                    if (!createdNew) return; // 已有单例在运行
                    // RunServer loops forever, so the release only runs if RunServer throws before
                    // its loop.
                    try { RunServer(); }
                    finally { try { mutex.ReleaseMutex(); } catch { } }
                }
            }
            catch (Exception ex) { Log("fatal: " + ex); }
        }

        static void RunServer()
        {
            // The OR adds TLS 1.2 to the enabled protocols without removing any.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            string pipeName = PipeName();
            // Grants the current user read/write and new-instance rights and LocalSystem full
            // control; if this fails, the error is logged and the pipe is created with whatever
            // rules were already added.
            PipeSecurity pipeSec = new PipeSecurity();
            try
            {
                SecurityIdentifier userSid = WindowsIdentity.GetCurrent().User;
                pipeSec.AddAccessRule(new PipeAccessRule(
                    userSid,
                    PipeAccessRights.ReadData | PipeAccessRights.WriteData
                    | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                    | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                    | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                    AccessControlType.Allow));
                pipeSec.AddAccessRule(new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }
            catch (Exception ex) { Log("pipe acl failed: " + ex.Message); }

            Log("agent started, base=" + BaseUrl() + ", user=" + UserSid());
            StartCdrMonitor();

            while (true)
            {
                try
                {
                    // One instance at a time, created again on each pass, so clients are served
                    // one after another and others wait until the next instance exists; on errors
                    // the 200 ms pause keeps the loop from spinning.
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None, 65536, 65536, pipeSec))
                    {
                        server.WaitForConnection();
                        Handle(server);
                    }
                }
                catch (Exception ex) { Log("pipe loop: " + ex.Message); Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// One request line in, one reply line out per connection; the stream is disposed by
        /// RunServer's using, not here.
        /// </summary>
        static void Handle(Stream stream)
        {
            var reader = new StreamReader(stream, new UTF8Encoding(false));
            var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };

            string line = reader.ReadLine();
            if (string.IsNullOrEmpty(line)) return;

            Dictionary<string, object> req;
            // Malformed JSON, or JSON that isn't an object, gets a 400 reply.
            try { req = Json.Deserialize<Dictionary<string, object>>(line); }
            catch { Write(writer, 400, "{\"ok\":false,\"code\":\"BAD_REQUEST\",\"message\":\"Agent 请求格式错误\"}"); return; }

            string method = Str(req, "method");
            // PING is answered before path checks, so it needs no path and makes no HTTP call.
            if (string.Equals(method, "PING", StringComparison.OrdinalIgnoreCase))
            {
                Write(writer, 200, "{\"ok\":true,\"pong\":true}");
                return;
            }

            string path = Str(req, "path");
            string body = Str(req, "body");
            string token = Str(req, "token");
            string machine = Str(req, "machine");
            // A missing method means GET; other values go to HttpWebRequest unchanged.
            if (string.IsNullOrEmpty(method)) method = "GET";

            // The path is appended to the base URL, so it must start with exactly one slash; "//x"
            // and "x" are rejected.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/") || path.StartsWith("//"))
            {
                Write(writer, 400, "{\"ok\":false,\"code\":\"BAD_REQUEST\",\"message\":\"Agent 路径不合法\"}");
                return;
            }

            // Example: 2500 is kept; 45000 is out of range and becomes 8000; "abc" or 2500.5 fails
            // TryParse, which sets 0, which also resets to 8000.
            int timeoutMs = 8000;
            object t;
            if (req.TryGetValue("timeoutMs", out t) && t != null)
            {
                int.TryParse(t.ToString(), out timeoutMs);
                if (timeoutMs <= 0 || timeoutMs > 30000) timeoutMs = 8000;
            }

            if (string.Equals(method, "DOWNLOAD", StringComparison.OrdinalIgnoreCase))
            {
                ForwardDownload(writer, path, token, machine, timeoutMs);
                return;
            }

            Forward(writer, method, path, body, token, machine, timeoutMs);
        }

        /// 二进制下载：后端资源以 base64 返回，UTF-8 文本协议承载无损。
        static void ForwardDownload(StreamWriter writer, string path, string token, string machine, int timeoutMs)
        {
            // -1 means no HTTP status was obtained.
            int status = -1;
            string b64 = "";
            try
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(BaseUrl() + path);
                http.Method = "GET";
                http.Timeout = timeoutMs;
                http.ReadWriteTimeout = timeoutMs;
                http.UserAgent = "StartCloudAgent/1.0";
                http.KeepAlive = false;
                if (!string.IsNullOrEmpty(token)) http.Headers["Authorization"] = "Bearer " + token;
                if (!string.IsNullOrEmpty(machine)) http.Headers["X-Start-Machine"] = machine;

                using (HttpWebResponse res = (HttpWebResponse)http.GetResponse())
                using (Stream s = res.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    status = (int)res.StatusCode;
                    // The whole body is buffered in memory before encoding.
                    if (s != null) s.CopyTo(ms);
                    b64 = Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (WebException wex)
            {
                try
                {
                    HttpWebResponse eres = wex.Response as HttpWebResponse;
                    if (eres != null) { status = (int)eres.StatusCode; eres.Close(); }
                }
                catch { status = -1; }
            }
            catch { status = -1; }

            // Same envelope as Write plus a base64 field, with body always empty; it is written
            // directly instead of through Write.
            Dictionary<string, object> resp = new Dictionary<string, object>();
            resp["status"] = status;
            resp["body"] = "";
            resp["base64"] = b64;
            writer.WriteLine(Json.Serialize(resp));
        }

        /// <summary>
        /// Sends method, path and body to the backend and passes back its status and text body;
        /// error replies that carry a response keep their real status and body.
        /// </summary>
        static void Forward(StreamWriter writer, string method, string path, string body, string token, string machine, int timeoutMs)
        {
            int status = -1;
            string responseBody = "";
            try
            {
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(BaseUrl() + path);
                http.Method = method;
                http.Timeout = timeoutMs;
                http.ReadWriteTimeout = timeoutMs;
                // The JSON content type is sent even when there is no body.
                http.ContentType = "application/json; charset=utf-8";
                http.UserAgent = "StartCloudAgent/1.0";
                http.KeepAlive = false;
                if (!string.IsNullOrEmpty(token)) http.Headers["Authorization"] = "Bearer " + token;
                if (!string.IsNullOrEmpty(machine)) http.Headers["X-Start-Machine"] = machine;

                // A body is sent only if non-empty, and ContentLength is its UTF-8 byte count, so
                // "é" counts as 2.
                if (!string.IsNullOrEmpty(body))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    http.ContentLength = bytes.Length;
                    using (Stream os = http.GetRequestStream()) { os.Write(bytes, 0, bytes.Length); }
                }

                using (HttpWebResponse res = (HttpWebResponse)http.GetResponse())
                {
                    status = (int)res.StatusCode;
                    responseBody = ReadAll(res);
                }
            }
            catch (WebException wex)
            {
                try
                {
                    HttpWebResponse eres = wex.Response as HttpWebResponse;
                    if (eres != null)
                    {
                        status = (int)eres.StatusCode;
                        responseBody = ReadAll(eres);
                    }
                    else
                    {
                        status = -1;
                        // No HTTP response at all (DNS, connect or timeout failure) gives status
                        // -1 and a NETWORK body.
                        responseBody = "{\"ok\":false,\"code\":\"NETWORK\",\"message\":\"网络不可达\"}";
                    }
                }
                catch
                {
                    status = -1;
                    responseBody = "{\"ok\":false,\"code\":\"NETWORK\",\"message\":\"网络不可达\"}";
                }
            }
            catch (Exception ex)
            {
                status = -1;
                // Backslashes are doubled and double quotes turned into single quotes so this
                // hand-built JSON still parses.
                responseBody = "{\"ok\":false,\"code\":\"NETWORK\",\"message\":\"" + ex.Message.Replace("\\", "\\\\").Replace("\"", "'") + "\"}";
            }
            Write(writer, status, responseBody);
        }

        /// <summary>
        /// Always decodes as UTF-8, whatever charset the response declares.
        /// </summary>
        static string ReadAll(HttpWebResponse r)
        {
            using (Stream s = r.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                if (s != null) s.CopyTo(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// The body goes in as a string, so a JSON body from the backend arrives escaped inside
        /// "body" and must be parsed a second time.
        /// </summary>
        static void Write(StreamWriter writer, int status, string body)
        {
            var resp = new Dictionary<string, object>();
            resp["status"] = status;
            resp["body"] = body ?? "";
            writer.WriteLine(Json.Serialize(resp));
        }

        /// <summary>
        /// Gives null for a null dictionary, a missing key or a null value; other values go through
        /// ToString, so a number 5 becomes "5".
        /// </summary>
        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return null;
            return v.ToString();
        }
    }
}
