/*
 * Runs the updater against a small HTTP server on loopback that serves a JSON manifest and the
 * listed files, and checks downloads, size and MD5 checks, offline handling, server status and how
 * the site address is chosen. Each Site points the shared settings url at itself, so Updater and
 * SiteFor calls made while it is open talk to it. Tests that need no server point the url at a
 * port nothing listens on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace NordeVan
{
    public class UpdateTests
    {
        [Fact]
        public void MissingFileIsDownloaded()
        {
            using (new Site(new Dictionary<string, string> { { "data/a.txt", "hello" } }))
            {
                string root = Home.NewDir();
                Updater u = new Updater(root, new Options(new string[0]));
                Assert.Equal(Outcome.Done, u.Run(CancellationToken.None));
                // Only a.txt is listed and it is absent, so exactly one file is counted for
                // download.
                Assert.Equal(1, u.FilesToDownload);
                Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "data", "a.txt")));
            }
        }

        [Fact]
        public void DamagedFileOfTheSameSizeIsReplacedOnlyByAFullCheck()
        {
            using (new Site(new Dictionary<string, string> { { "a.txt", "hello" } }))
            {
                string root = Home.NewDir();
                // "jello" has the same byte count as "hello", so a run without a full check is
                // expected to keep it; setting FullCheck makes the run compare MD5 and fetch the
                // listed content.
                File.WriteAllText(Path.Combine(root, "a.txt"), "jello");
                Updater u = new Updater(root, new Options(new string[0]));
                u.Run(CancellationToken.None);
                Assert.Equal("jello", File.ReadAllText(Path.Combine(root, "a.txt")));
                u.FullCheck = true;
                u.Run(CancellationToken.None);
                Assert.Equal("hello", File.ReadAllText(Path.Combine(root, "a.txt")));
            }
        }

        [Fact]
        public void DownloadThatFailsItsMd5IsAnErrorAndLeavesNoFile()
        {
            using (Site site = new Site(new Dictionary<string, string> { { "a.txt", "hello" } }))
            {
                // The manifest was built from "hello", so the served bytes no longer match its
                // MD5.
                site.Files["a.txt"] = Encoding.UTF8.GetBytes("jello");
                string root = Home.NewDir();
                Updater u = new Updater(root, new Options(new string[0]));
                Assert.Throws<UpdateException>(() => u.Run(CancellationToken.None));
                // Only the top level of root is listed, where a.txt would have been written.
                Assert.Empty(Directory.GetFiles(root));
            }
        }

        [Fact]
        public void UnreachableServerIsOfflineWithTheReason()
        {
            Home.Use();
            Settings.Set("url", "http://127.0.0.1:" + FreePort());
            Updater u = new Updater(Home.NewDir(), new Options(new string[0]));
            Assert.Equal(Outcome.Offline, u.Run(CancellationToken.None));
            Assert.False(string.IsNullOrEmpty(u.OfflineReason));
        }

        [Fact]
        public void ServerStatusIsReadOrNull()
        {
            using (Site site = new Site(new Dictionary<string, string>()))
            {
                site.Files["status.json"] = Encoding.UTF8.GetBytes("{\"login\": true, \"game\": false, \"launch\": \"2030-01-02 03:04\"}");
                ServerStatus s = ServerStatus.Fetch(Updater.SiteFor(null));
                Assert.True(s.LoginOnline);
                Assert.False(s.GameOnline);
                // status.json has no online count, so -1 is expected.
                Assert.Equal(-1, s.Online);
                Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 0), s.LaunchAt);
            }
            Assert.Null(ServerStatus.Fetch("http://127.0.0.1:" + FreePort()));
        }

        [Fact]
        public void SiteIsTheManifestsElseTheUpdateServersHost()
        {
            Home.Use();
            // SiteFor keeps only the scheme, host and port of this url, dropping the /updates/
            // path, unless the manifest names its own Site.
            Settings.Set("url", "http://127.0.0.1:8765/updates/");
            Assert.Equal("http://127.0.0.1:8765", Updater.SiteFor(null));
            Assert.Equal("http://127.0.0.1:8765", Updater.SiteFor(new Manifest()));
            Assert.Equal("https://site.test", Updater.SiteFor(new Manifest { Site = "https://site.test" }));
        }

        /// <summary>
        /// Binds port 0 to learn a free loopback port, then releases it so connections to it are
        /// expected to fail.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>An update server on 127.0.0.1 with a manifest of the given files, set as settings' url.</summary>
        sealed class Site : IDisposable
        {
            /// <summary>
            /// Keyed by URL path without the leading slash; public so a test can replace a file's
            /// bytes after the manifest was built.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            readonly HttpListener listener = new HttpListener();

            public Site(Dictionary<string, string> files)
            {
                string url = "http://127.0.0.1:" + FreePort();
                listener.Prefixes.Add(url + "/");
                listener.Start();
                Home.Use();
                Settings.Set("url", url);
                // Each entry gives the path, the UTF-8 byte count and the MD5 as uppercase hex
                // without dashes; for "hello" the size is 5.
                string entries = string.Join(",", files.Select(f => string.Format(
                    "{{\"path\":\"{0}\",\"size\":{1},\"md5\":\"{2}\"}}", f.Key, Encoding.UTF8.GetByteCount(f.Value),
                    BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(f.Value))).Replace("-", ""))));
                Files["manifest.json"] = Encoding.UTF8.GetBytes("{\"exe\":\"system/game.exe\",\"files\":[" + entries + "]}");
                foreach (KeyValuePair<string, string> f in files) Files[f.Key] = Encoding.UTF8.GetBytes(f.Value);
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                // Dispose closes the listener, which makes GetContext throw; the catch then ends
                // the thread quietly.
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        byte[] body;
                        // A path not in Files leaves body null, so the 404 response goes out with
                        // no body.
                        c.Response.StatusCode = Files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out body) ? 200 : 404;
                        if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
