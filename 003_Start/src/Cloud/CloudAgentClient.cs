/*
 * Talks to a local helper process over a named pipe that is specific to the current Windows user,
 * one JSON line out and one JSON line back per connection. Call is the single transport that every
 * other member goes through. IsRunning sends a PING; EnsureRunning and Restart start the helper
 * executable that sits beside this assembly. Download asks the helper to fetch a file and return
 * it base64-encoded. Connection and parse failures come back as null or false instead of
 * exceptions, except for errors while decoding or writing a downloaded file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Start.Cloud
{
    /// <summary>本机 StartCloudAgent 的管道客户端（每请求一行 JSON，应答一行 {status, body}）。</summary>
    public static class CloudAgentClient
    {
        private const string AgentName = "StartCloudAgent";

        /// <summary>
        /// Builds "StartCloudAgent-" plus the user's SID, or the user name if the SID cannot be
        /// read, so each Windows user reaches only their own helper.
        /// </summary>
        private static string PipeName()
        {
            string sid;
            try { sid = WindowsIdentity.GetCurrent().User.Value; }
            catch { sid = Environment.UserName; }
            return AgentName + "-" + sid;
        }

        /// <summary>发送一行请求并读回一行应答；连不上或读不到返回 null。</summary>
        internal static Dictionary<string, object> Call(Dictionary<string, object> req, int connectTimeoutMs)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut, PipeOptions.None))
                {
                    // The connect wait is clamped to 250–5000 ms: a request for 100 ms waits 250,
                    // and one for 30000 ms waits 5000. This clamp applies only to connecting, not
                    // to reading the reply.
                    pipe.Connect(Math.Max(250, Math.Min(connectTimeoutMs, 5000)));
                    // UTF-8 without a BOM keeps a byte-order mark from being prepended to the JSON
                    // line. AutoFlush pushes the request through before ReadLine blocks; without
                    // it, both sides would wait on each other.
                    using (var r = new StreamReader(pipe, new UTF8Encoding(false)))
                    using (var w = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true })
                    {
                        w.WriteLine(new JavaScriptSerializer().Serialize(req));
                        var line = r.ReadLine();
                        // A closed pipe or an empty reply gives null, and any parse error is
                        // caught below and also gives null.
                        return string.IsNullOrEmpty(line) ? null : CloudClient.Parse<Dictionary<string, object>>(line);
                    }
                }
            }
            catch { return null; }
        }

        public static bool IsRunning()
        {
            var r = Call(new Dictionary<string, object> { { "method", "PING" } }, 250);
            object v;
            // Counts as running only when a reply arrives and its body contains "pong" in an
            // ordinal, case-sensitive match.
            return r != null && r.TryGetValue("body", out v) && v != null && v.ToString().IndexOf("pong", StringComparison.Ordinal) >= 0;
        }

        /// <summary>未运行时以 --ensure 拉起 Agent（仅 UseAgent）。</summary>
        public static void EnsureRunning()
        {
            try
            {
                // When the helper is turned off in config, nothing is started.
                if (!CloudConfig.UseAgent || IsRunning()) return;
                Launch();
            }
            catch { }
        }

        /// <summary>结束本会话内的 Agent 并重新拉起，等待其应答 PING。</summary>
        public static bool Restart()
        {
            try
            {
                // Only helper processes in this logon session are killed, so helpers belonging to
                // other sessions keep running.
                int session = Process.GetCurrentProcess().SessionId;
                foreach (var p in Process.GetProcessesByName(AgentName))
                {
                    try { if (p.SessionId == session) { p.Kill(); p.WaitForExit(2000); } } catch { }
                }
                // Launch only starts the process. Readiness is confirmed by polling PING up to 15
                // times at 200 ms intervals, which is roughly 3 seconds, before giving up.
                if (!Launch()) return false;
                for (int i = 0; i < 15; i++)
                {
                    Thread.Sleep(200);
                    if (IsRunning()) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>经 Agent 下载（DOWNLOAD，base64 回传）并写入 savePath。</summary>
        public static bool Download(string path, string savePath, int timeoutMs)
        {
            var r = Call(new Dictionary<string, object>
            {
                { "method", "DOWNLOAD" }, { "path", path }, { "machine", CloudClient.MachineCode() },
                { "timeoutMs", Math.Min(timeoutMs, 30000) }
            }, timeoutMs);
            object s, b;
            if (r == null || !r.TryGetValue("status", out s) || s == null) return false;
            int status = Convert.ToInt32(s);
            // The file bytes are read from a top-level "base64" key rather than from "body". A
            // non-2xx status or a missing key returns false without touching savePath.
            if (status < 200 || status >= 300 || !r.TryGetValue("base64", out b) || b == null) return false;
            // Overwrites any existing file. Invalid base64 or a write error throws out of this
            // method.
            File.WriteAllBytes(savePath, Convert.FromBase64String(b.ToString()));
            return true;
        }

        private static bool Launch()
        {
            // The helper executable is expected in the same folder as this assembly. If it is
            // missing, Launch returns false.
            var exe = Path.Combine(Path.GetDirectoryName(typeof(CloudAgentClient).Assembly.Location), AgentName + ".exe");
            if (!File.Exists(exe)) return false;
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "--ensure",
                WorkingDirectory = Path.GetDirectoryName(exe),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            return true;
        }
    }
}
