using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;

namespace NordeVan
{
    /// <summary>
    /// One update run of the game folder: the manifest, the launcher itself, a scan of the files,
    /// a wait for the game to exit and the download of what is stale. MainForm reads the public
    /// fields from the UI thread while Run works on a pool thread.
    /// </summary>
    internal class Updater
    {
        // Placeholder: set the update server's address; settings.ini's url overrides it.
        const string DefaultUrl = "http://update.invalid";

        public readonly string Root;
        public Manifest Manifest;
        public Phase Phase;
        public bool FullCheck;
        // Files while scanning, bytes while downloading; read with Interlocked.
        public long Done, Total;
        public string CurrentFile;
        public int FilesToDownload;
        public string OfflineReason;
        readonly Options opts;
        static readonly object logLock = new object();

        public Updater(string root, Options opts)
        {
            Root = root;
            this.opts = opts;
        }

        static string Url
        {
            get { return (Settings.Get("url") ?? DefaultUrl).TrimEnd('/'); }
        }

        /// <summary>The manifest's site, else the scheme and host of the update server.</summary>
        public static string SiteFor(Manifest manifest)
        {
            if (manifest != null && !string.IsNullOrEmpty(manifest.Site)) return manifest.Site;
            return new Uri(Url).GetLeftPart(UriPartial.Authority);
        }

        public Outcome Run(CancellationToken token)
        {
            string url = Url;
            string self = typeof(Updater).Assembly.Location;
            // The launcher that a self-update replaced could not be deleted while it ran. It may
            // still be closing, and then a later run deletes it.
            try
            {
                File.Delete(self + ".old");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            try
            {
                Phase = Phase.Manifest;
                try
                {
                    Manifest = ReadJson<Manifest>(url + "/manifest.json");
                }
                catch (WebException ex)
                {
                    OfflineReason = ex.Message;
                    Log("offline: " + url + ": " + ex.Message);
                    return Outcome.Offline;
                }

                Manifest.Entry launcher = Manifest.Launcher;
                if (launcher != null && !HasMd5(self, launcher))
                {
                    Phase = Phase.SelfUpdate;
                    Start(launcher.Size);
                    Fetch(url, launcher, self + ".part", token);
                    // A running exe cannot be overwritten on Windows, but it can be renamed.
                    File.Move(self, self + ".old");
                    File.Move(self + ".part", self);
                    Log("launcher updated, restarting");
                    Process.Start(self, (opts.RestartArgs() + " --dir \"" + Root + "\"").Trim());
                    return Outcome.Restarting;
                }

                Phase = Phase.Scan;
                Start(Manifest.Files.Length);
                List<Manifest.Entry> stale = new List<Manifest.Entry>();
                foreach (Manifest.Entry f in Manifest.Files)
                {
                    token.ThrowIfCancellationRequested();
                    CurrentFile = f.Path;
                    FileInfo file = new FileInfo(Local(f.Path));
                    if (!file.Exists || file.Length != f.Size
                        || FullCheck && !HasMd5(file.FullName, f))
                        stale.Add(f);
                    Interlocked.Increment(ref Done);
                }
                FilesToDownload = stale.Count;

                // The game holds its files open, so they are replaced only once it has exited.
                string game = Path.GetFileNameWithoutExtension(Manifest.Exe);
                while (stale.Count > 0 && Process.GetProcessesByName(game).Length > 0)
                {
                    Phase = Phase.WaitGame;
                    token.WaitHandle.WaitOne(1000);
                    token.ThrowIfCancellationRequested();
                }

                Phase = Phase.Download;
                Start(stale.Sum(delegate(Manifest.Entry f) { return f.Size; }));
                foreach (Manifest.Entry f in stale)
                {
                    CurrentFile = f.Path;
                    string path = Local(f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    Fetch(url, f, path + ".part", token);
                    File.Delete(path);
                    File.Move(path + ".part", path);
                    Log("downloaded " + f.Path);
                }
                Phase = Phase.Done;
                return Outcome.Done;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log("no write access: " + ex.Message);
                throw new UpdateException(Strings.T("upd.access", Root), true);
            }
        }

        void Start(long total)
        {
            Interlocked.Exchange(ref Done, 0);
            Interlocked.Exchange(ref Total, total);
        }

        string Local(string path)
        {
            return Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>Downloads a manifest entry to part, counting bytes in Done, and checks its md5.</summary>
        void Fetch(string url, Manifest.Entry entry, string part, CancellationToken token)
        {
            using (WebResponse response = WebRequest.Create(url + "/" + entry.Path).GetResponse())
            using (Stream from = response.GetResponseStream())
            using (FileStream to = File.Create(part))
            {
                byte[] buffer = new byte[65536];
                int n;
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    to.Write(buffer, 0, n);
                    Interlocked.Add(ref Done, n);
                }
            }
            if (!HasMd5(part, entry))
            {
                File.Delete(part);
                throw new UpdateException(Strings.T("upd.md5", entry.Path));
            }
        }

        /// <summary>Whether the file's md5 is the one the manifest gives, in either case.</summary>
        static bool HasMd5(string path, Manifest.Entry entry)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream s = File.OpenRead(path))
                return string.Equals(BitConverter.ToString(md5.ComputeHash(s)).Replace("-", ""), entry.Md5, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Reads a JSON document with the framework's serializer.</summary>
        public static T ReadJson<T>(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 15000;
            using (WebResponse response = request.GetResponse())
            using (Stream s = response.GetResponseStream())
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);
        }

        /// <summary>Appends a time-stamped line to launcher.log beside settings.ini; never throws.</summary>
        public void Log(string text)
        {
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Settings.Folder);
                    File.AppendAllText(Path.Combine(Settings.Folder, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }
    }
}
