using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SelviVik.Tests
{
    public class UpdaterTests
    {
        private static List<string> Run(Updater u)
        {
            var status = new List<string>();
            u.Status += status.Add;
            u.Progress += p => { };
            u.Run();
            return status;
        }

        [Fact]
        public void LocalFolder_AppliesInVersionOrder_StripsWrapper_AndFlagsLauncher()
        {
            string src = Helpers.NewDir(), game = Helpers.NewDir();
            Helpers.Zip(Path.Combine(src, "p1.zip"), "v1/GameData/a.txt", "a", "v1/launcher.exe", "old");
            string outside = Path.Combine(Helpers.NewDir(), "out.txt");
            Helpers.Zip(Path.Combine(src, "p2.zip"), "launcher.exe", "new", outside, "x");
            File.WriteAllText(Path.Combine(src, "list.txt"), "2|p2.zip|1\n# 註解\n1|p1.zip|0\n");

            var status = Run(new Updater(game, src, "list.txt", "ver.dat"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(game, "GameData", "a.txt")));
            Assert.False(File.Exists(Path.Combine(game, "launcher.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(game, "launcher.exe.new")));
            Assert.Equal("2", File.ReadAllText(Path.Combine(game, "ver.dat")));
            Assert.False(File.Exists(outside));
            Assert.Equal("更新成功", status[status.Count - 1]);

            // 已是最新版本：不再套用
            File.Delete(Path.Combine(game, "launcher.exe.new"));
            var u = new Updater(game, src, "list.txt", "ver.dat");
            var details = new List<string>();
            u.Detail += details.Add;
            status = Run(u);
            Assert.Equal("更新成功", status[status.Count - 1]);
            Assert.Empty(details);
            Assert.False(File.Exists(Path.Combine(game, "launcher.exe.new")));
        }

        [Fact]
        public void Http_DownloadsAndApplies_KeepsKnownTopFolder_And404IsNoUpdate()
        {
            string game = Helpers.NewDir(), zip = Path.Combine(Helpers.NewDir(), "p1.zip");
            Directory.CreateDirectory(Path.Combine(game, "GameData"));
            Helpers.Zip(zip, "GameData/b.txt", "b");
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            string baseUrl = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
            tcp.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(baseUrl);
            http.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); } catch { return; }
                    string path = c.Request.Url.AbsolutePath;
                    byte[] body = path == "/list.txt" ? Encoding.UTF8.GetBytes("1|p1.zip|0") : path == "/p1.zip" ? File.ReadAllBytes(zip) : null;
                    if (body == null) c.Response.StatusCode = 404;
                    else c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                var status = Run(new Updater(game, baseUrl, "list.txt", "ver.dat"));
                Assert.Equal("更新成功", status[status.Count - 1]);
                Assert.Equal("b", File.ReadAllText(Path.Combine(game, "GameData", "b.txt")));
                Assert.Equal("1", File.ReadAllText(Path.Combine(game, "ver.dat")));

                status = Run(new Updater(game, baseUrl, "missing.txt", "ver.dat"));
                Assert.Equal("未發佈更新", status[status.Count - 1]);
            }
            finally { http.Stop(); }
        }

        [Fact]
        public void ZipWithoutFiles_Fails_AndKeepsVersion()
        {
            string src = Helpers.NewDir(), game = Helpers.NewDir();
            Helpers.Zip(Path.Combine(src, "p2.zip"), "empty/", "");
            File.WriteAllText(Path.Combine(src, "list.txt"), "2|p2.zip|0");
            File.WriteAllText(Path.Combine(game, "ver.dat"), "1");

            var u = new Updater(game, src, "list.txt", "ver.dat");
            var status = Run(u);
            Assert.True(u.Failed);
            Assert.Contains("p2.zip", u.LastError);
            Assert.Equal("更新失敗", status[status.Count - 1]);
            Assert.Equal("1", File.ReadAllText(Path.Combine(game, "ver.dat")));
        }
    }
}
