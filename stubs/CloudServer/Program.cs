// Stand-in for the Start cloud API (an account, sign-in and licence service: a plain stand-in).
// Listens on 127.0.0.1:<port> under /api/v1. Serves what needs no licence from JSON files in its
// data folder: GET /news (news.json), GET /client/version (version.json) and GET /files/<name>
// (the bytes of files/<name>, e.g. an update package). Sign-in and
// registration are refused (403); licence refresh, heartbeat, logout and every call that needs a
// licence answer 401; both in the client's shape {ok:false, code, message}. It issues no tokens.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Start.Stubs.CloudServer
{
    public static class Program
    {
        const string Prefix = "/api/v1";

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: CloudServer.exe <port> <data-folder>");
                return 2;
            }
            var listener = Start(port, args[1]);
            Console.WriteLine("cloud stand-in on http://127.0.0.1:" + port + Prefix + "  data=" + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
            GC.KeepAlive(listener);
            return 0;
        }

        /// <summary>Starts listening and serving in the background; Stop() the listener to end.</summary>
        public static HttpListener Start(int port, string dataDir)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var thread = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch { break; }
                    try { Handle(ctx, dataDir); }
                    catch { try { ctx.Response.Abort(); } catch { } }
                }
            }) { IsBackground = true };
            thread.Start();
            return listener;
        }

        static void Handle(HttpListenerContext ctx, string dataDir)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (path.StartsWith(Prefix, StringComparison.Ordinal)) path = path.Substring(Prefix.Length);
            string method = ctx.Request.HttpMethod;

            if (method == "GET" && path == "/news") { ServeFile(ctx, Path.Combine(dataDir, "news.json")); return; }
            if (method == "GET" && path == "/client/version") { ServeFile(ctx, Path.Combine(dataDir, "version.json")); return; }
            if (method == "GET" && path.StartsWith("/files/", StringComparison.Ordinal))
            {
                string file = Path.Combine(dataDir, "files", Path.GetFileName(path));
                if (!File.Exists(file)) { Reply(ctx, 404, "{\"ok\":false,\"code\":\"NOT_FOUND\",\"message\":\"文件不存在\"}"); return; }
                Send(ctx, 200, "application/octet-stream", File.ReadAllBytes(file));
                return;
            }
            if (path.StartsWith("/auth/", StringComparison.Ordinal))
            {
                Reply(ctx, 403, "{\"ok\":false,\"code\":\"LOGIN_REFUSED\",\"message\":\"本地替身服务器不提供登录和注册\"}");
                return;
            }
            foreach (var p in new[] { "/session/", "/license/", "/account/", "/chat", "/library/", "/price/", "/functions", "/news/vote" })
            {
                if (path.StartsWith(p, StringComparison.Ordinal))
                {
                    Reply(ctx, 401, "{\"ok\":false,\"code\":\"UNAUTHORIZED\",\"message\":\"未登录或授权无效\"}");
                    return;
                }
            }
            Reply(ctx, 404, "{\"ok\":false,\"code\":\"NOT_FOUND\",\"message\":\"接口不存在\"}");
        }

        static void ServeFile(HttpListenerContext ctx, string file)
        {
            if (!File.Exists(file)) { Reply(ctx, 404, "{\"ok\":false,\"code\":\"NOT_FOUND\",\"message\":\"数据文件不存在\"}"); return; }
            Reply(ctx, 200, File.ReadAllText(file, Encoding.UTF8));
        }

        static void Reply(HttpListenerContext ctx, int status, string json)
        {
            Send(ctx, status, "application/json; charset=utf-8", new UTF8Encoding(false).GetBytes(json));
        }

        static void Send(HttpListenerContext ctx, int status, string type, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
