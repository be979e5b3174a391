/*
 * Runs the add-in's cloud client against a local HTTP server that the fixture starts on a free
 * loopback port. The server reads news and version files from a temp data folder, and the client
 * config is written under the same temp root. All tests in the class share one fixture and the
 * static `CloudConfig`, so a test that points the config elsewhere restores it in `finally`
 * through `PointAt`. The tests cover status mapping, refused login, news read states, chat and
 * sync refusals, calls relayed through the agent's named pipe, the update signature check, and a
 * download that resumes after a cut.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Start.Cloud;
using Xunit;

namespace Start.Tests
{
    /// <summary>The add-in's cloud code against the stand-in server on a free loopback port.</summary>
    public sealed class CloudFixture : IDisposable
    {
        /// <summary>
        /// Unique temp folder holding the server data and the redirected config. `Dispose` deletes
        /// it.
        /// </summary>
        public readonly string Root;
        public readonly int Port;
        readonly HttpListener _server;

        public CloudFixture()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each fixture gets its own
            // folder.
            Root = Path.Combine(Path.GetTempPath(), "start-cloud-" + Guid.NewGuid().ToString("N"));
            var data = Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
            // Four items with ids 1 to 4: one each of mustread, force and warn, plus a levelless
            // item with two vote options. The news test depends on these ids and levels.
            File.WriteAllText(Path.Combine(data, "news.json"),
                "{\"ok\":true,\"news\":[" +
                "{\"id\":1,\"level\":\"mustread\",\"title\":\"必读\"}," +
                "{\"id\":2,\"level\":\"force\",\"title\":\"重要\"}," +
                "{\"id\":3,\"level\":\"warn\",\"title\":\"提醒\"}," +
                "{\"id\":4,\"title\":\"投票\",\"voteOptions\":[\"甲\",\"乙\"]}]}");
            // This manifest's sig value is the one the update-check test expects to be refused.
            File.WriteAllText(Path.Combine(data, "version.json"),
                "{\"ok\":true,\"framework\":{\"version\":\"2099.01.01.0000\",\"url\":\"/files/Start.dll\"," +
                "\"sha256\":\"00\",\"size\":0,\"notes\":\"\",\"sig\":\"c3RhbmQtaW4=\"}}");
            // Binding port 0 lets the OS choose a free port. Stopping the listener releases it so
            // the server can bind there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = Start.Stubs.CloudServer.Program.Start(Port, data);
            // %APPDATA% under Mono
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));
            PointAt(Port);
        }

        /// <summary>
        /// Rewrites cloud.json with the given port and the agent off, then reloads it. Without
        /// `Load`, the static `CloudConfig` would keep its old base URL.
        /// </summary>
        public void PointAt(int port)
        {
            Directory.CreateDirectory(CloudConfig.Dir);
            File.WriteAllText(Path.Combine(CloudConfig.Dir, "cloud.json"),
                "{\"baseUrl\":\"http://127.0.0.1:" + port + "/api/v1\",\"useAgent\":false}");
            CloudConfig.Load();
        }

        public void Dispose()
        {
            // Each step swallows its own error, so a failed server stop still lets the folder be
            // deleted.
            try { _server.Stop(); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// xUnit creates one `CloudFixture` for the whole class, so the server, config and files
    /// persist across these tests.
    /// </summary>
    public class CloudTests : IClassFixture<CloudFixture>
    {
        readonly CloudFixture _f;
        public CloudTests(CloudFixture f) { _f = f; }

        [Fact]
        public void Client_maps_status_and_body_and_reports_no_answer()
        {
            Assert.Equal("http://127.0.0.1:" + _f.Port + "/api/v1", CloudConfig.BaseUrl);
            Assert.False(CloudConfig.UseAgent);

            var news = CloudClient.Get("/news", null, 5000);
            Assert.Equal(200, news.Status);
            Assert.True(news.Ok);
            Assert.Equal(4, news.Arr("news").Count);

            // A token the server rejects comes back as a result object (status 401, `Ok` false,
            // code UNAUTHORIZED), not as an exception.
            var chat = CloudClient.Post("/chat/send", "{\"text\":\"hi\"}", "not-a-token", 5000);
            Assert.Equal(401, chat.Status);
            Assert.False(chat.Ok);
            Assert.Equal("UNAUTHORIZED", chat.Code);
            Assert.False(string.IsNullOrEmpty(chat.Message));

            // The port is released at once, so nothing listens there. The call then reports status
            // -1 with code NETWORK instead of throwing.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _f.PointAt(closed);
            try
            {
                var none = CloudClient.Get("/news", null, 3000);
                Assert.Equal(-1, none.Status);
                Assert.False(none.Ok);
                Assert.Equal("NETWORK", none.Code);
            }
            finally { _f.PointAt(_f.Port); }
        }

        [Fact]
        public void Refused_login_keeps_the_licence_gate_closed()
        {
            var r = CloudSession.Login("13800000000", "secret1");
            Assert.False(r.Ok);
            Assert.Equal("LOGIN_REFUSED", r.Code);
            Assert.False(string.IsNullOrEmpty(r.Message));

            // After the refused login, the licence gate and the licence manager both stay closed
            // and the status text reports not logged in.
            Assert.False(LicenseGate.IsAllowed());
            Assert.False(LicenseManager.EnsureLicensed());
            Assert.Equal("未登录", LicenseManager.GetStatusText());
        }

        [Fact]
        public void News_refresh_counts_ids_then_read_and_hide_change_them()
        {
            // Each `New…Id` gives the id of the item of that level not yet handled: 1, 2 and 3
            // here. After the mark calls below they give 0.
            Assert.Equal(4, NewsService.Refresh());
            Assert.Equal(4, NewsService.Unread);
            Assert.Equal(1, NewsService.WarnUnread);
            Assert.Equal(1, NewsService.NewMustReadId());
            Assert.Equal(2, NewsService.NewForceId());
            Assert.Equal(3, NewsService.NewWarnId());
            Assert.Equal(new[] { "甲", "乙" }, NewsService.VoteOptions(NewsService.Item(4)).ToArray());

            // Counts `Changed` events. Of the four calls below, only two raise it, as asserted.
            int changed = 0;
            Action h = () => changed++;
            NewsService.Changed += h;
            try
            {
                NewsService.MarkRead(1);
                NewsService.MarkWarnShown(3);
                NewsService.MarkForceShown(2);
                NewsService.Hide(4);
            }
            finally { NewsService.Changed -= h; }
            Assert.Equal(2, changed);
            Assert.Equal(0, NewsService.NewMustReadId());
            Assert.Equal(0, NewsService.NewForceId());
            Assert.Equal(0, NewsService.NewWarnId());
            Assert.Equal(2, NewsService.Unread);     // 2 and 3 are shown but not read
            Assert.True(NewsService.IsHidden(4));

            // `MyVote` is -1 before any vote. After `SetVote(4, 1)` it returns option index 1.
            Assert.Equal(-1, NewsService.MyVote(NewsService.Item(4)));
            NewsService.SetVote(4, 1);
            Assert.Equal(1, NewsService.MyVote(NewsService.Item(4)));
        }

        [Fact]
        public void Chat_and_function_sync_show_the_servers_refusal()
        {
            // With no login, chat loading and function sync both fail with the server's message.
            // Nothing is pending before the sync.
            var chat = ChatService.Load(0);
            Assert.False(chat.Ok);
            Assert.Equal("未登录或授权无效", chat.Error);
            Assert.Equal(0, FunctionSync.PendingCount());
            var sync = FunctionSync.Sync();
            Assert.False(sync.Ok);
            Assert.Contains("未登录或授权无效", sync.Message);
        }

        [Fact]
        public void Calls_through_the_agent_return_its_replies()
        {
            // the agent's own request handler serves the pipe (its ACL keeps it from listening here)
            var agent = Assembly.Load("StartCloudAgent").GetType("StartCloudAgent.Program");
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            // Takes the agent's private static `PipeName` and `Handle` by reflection, so this test
            // serves the pipe with the agent's own handler.
            var pipe = (string)agent.GetMethod("PipeName", flags).Invoke(null, null);
            var handle = agent.GetMethod("Handle", flags);
            new Thread(() =>
            {
                // the next instance listens before this one answers, so no call finds the pipe gone
                var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 2);
                // Accepts four connections and then stops. A maximum of two server instances lets
                // the next instance exist while the current one is handled.
                for (int i = 0; i < 4; i++)
                {
                    server.WaitForConnection();
                    var next = new NamedPipeServerStream(pipe, PipeDirection.InOut, 2);
                    // `using` disposes each instance after `Handle` returns, which closes that
                    // connection.
                    using (server) handle.Invoke(null, new object[] { server });
                    server = next;
                }
            }) { IsBackground = true }.Start();
            // 7 << 20 is 7,340,032 bytes. Seed 1 makes the content repeatable, and the file goes
            // under data/files so the server can serve /files/Start.zip.
            var package = new byte[7 << 20];  // over the 6 MB a capped reply could carry
            new Random(1).NextBytes(package);
            File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(_f.Root, "data", "files")).FullName, "Start.zip"), package);
            // Setting useAgent to true routes `CloudClient` through the pipe. `PointAt` in
            // `finally` turns it off again.
            File.WriteAllText(Path.Combine(CloudConfig.Dir, "cloud.json"),
                "{\"baseUrl\":\"http://127.0.0.1:" + _f.Port + "/api/v1\",\"useAgent\":true}");
            CloudConfig.Load();
            try
            {
                Assert.True(CloudAgentClient.IsRunning());
                Assert.Equal(4, CloudClient.Get("/news", null, 5000).Arr("news").Count);
                var login = CloudClient.Post("/auth/login", "{}", null, 5000);
                Assert.Equal(403, login.Status);
                Assert.Equal("本地替身服务器不提供登录和注册", login.Message);
                var saved = Path.Combine(_f.Root, "Start.zip");
                // The byte-for-byte comparison shows the full package arrived, not a capped part
                // of it.
                Assert.True(CloudAgentClient.Download("/files/Start.zip", saved, 30000));
                Assert.Equal(package, File.ReadAllBytes(saved));
            }
            finally { _f.PointAt(_f.Port); }
        }

        [Fact]
        public void Update_manifest_with_a_bad_signature_is_refused()
        {
            // `Check` reads version.json, whose sig fails verification, and throws instead of
            // returning update info.
            var ex = Assert.Throws<InvalidOperationException>(() => UpdateService.Check(5000));
            Assert.Contains("签名无效", ex.Message);
        }

        [Fact]
        public void Update_download_with_no_size_resumes_a_cut_response_in_two_requests()
        {
            // 200,000 bytes. The first reply sends only 100,000 of them.
            var body = new byte[200000];
            new Random(19).NextBytes(body);
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int requests = 0;
            var serve = new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var c = server.AcceptTcpClient())
                        using (var s = c.GetStream())
                        {
                            // Range start from "Range: bytes=N-": `Substring(13)` skips the
                            // 13-character prefix and `TrimEnd` drops the dash. With no Range
                            // header, `from` stays 0.
                            int from = 0;
                            var r = new StreamReader(s, Encoding.ASCII);
                            // Reads header lines up to the blank line that ends the request.
                            for (string l; !string.IsNullOrEmpty(l = r.ReadLine());)
                                if (l.StartsWith("Range: bytes=", StringComparison.OrdinalIgnoreCase))
                                    from = int.Parse(l.Substring(13).TrimEnd('-'));
                            // A resumed request at 100,000 gets 206 with "bytes
                            // 100000-199999/200000" and Content-Length 100000. A fresh request
                            // gets 200 with the full length.
                            string head = (from > 0 ? "HTTP/1.1 206 Partial Content\r\nContent-Range: bytes " + from + "-"
                                + (body.Length - 1) + "/" + body.Length : "HTTP/1.1 200 OK")
                                + "\r\nContent-Length: " + (body.Length - from) + "\r\nConnection: close\r\n\r\n";
                            // ASCII writes one byte per character, so `head.Length` is the byte
                            // count.
                            s.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
                            // the first response is cut halfway
                            s.Write(body, from, ++requests == 1 ? body.Length / 2 : body.Length - from);
                        }
                }
                catch { }
            });
            serve.IsBackground = true;
            serve.Start();
            string path = null;
            try
            {
                // `Size` is left unset. The hash is uppercase hex with the hyphens removed, and
                // `Sha256Equals` compares the saved file against it.
                var info = new UpdateService.UpdateInfo
                {
                    Version = "2099.01.01.0019",
                    Url = "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/Start.dll",
                    Sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(body)).Replace("-", "")
                };
                path = UpdateService.Download(info, null, 10000);
                // Two requests means the client resumed once with a Range header after the cut,
                // instead of starting over or giving up.
                Assert.Equal(2, requests);
                Assert.True(UpdateService.Sha256Equals(path, info.Sha256));
            }
            finally
            {
                // Stopping the listener makes `AcceptTcpClient` throw, and the empty catch ends
                // the serving thread.
                server.Stop();
                if (path != null) File.Delete(path);
            }
        }
    }
}
