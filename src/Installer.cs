using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Web.Script.Serialization;

namespace RalroTix {
    // Что сайт сейчас раздаёт: версия игры с её архивом и сам лаунчер.
    class Release {
        public string Version = "", File = "", Sha256 = "", LauncherSha256 = "";
        public long Size, LauncherSize;
    }

    class Installer {
        public static string DefaultRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelraDor"); } }

        public static string ServerUrl(string path) { return ServerConfig.Url + "/" + path; }

        public static WebClient MakeClient() { return new WebClient(); }

        public static Release FetchRelease() {
            string raw;
            using (var client = MakeClient()) {
                client.Encoding = System.Text.Encoding.UTF8;
                raw = client.DownloadString(ServerUrl("launcher/release.json?t=" + DateTime.UtcNow.Ticks));
            }
            var f = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
            if (f == null) throw new InvalidDataException("Сайт прислал непонятные сведения о версии");
            return new Release {
                Version = SiteNews.Text(f, "version"), File = SiteNews.Text(f, "file"), Sha256 = SiteNews.Text(f, "sha256").ToLowerInvariant(),
                LauncherSha256 = SiteNews.Text(f, "launcherSha256").ToLowerInvariant(), Size = Number(f, "size"), LauncherSize = Number(f, "launcherSize")
            };
        }

        static long Number(Dictionary<string, object> f, string key) { long n; return long.TryParse(SiteNews.Text(f, key), out n) ? n : 0; }

        readonly string root;

        public Installer(string root) { this.root = root; }

        public string GameDir { get { return Path.Combine(root, "Game"); } }
        string VersionFile { get { return Path.Combine(root, "installed.txt"); } }

        public string InstalledVersion { get { return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : ""; } }

        public string DownloadPath(Release release) { return Path.Combine(root, release.File); }

        // Архив, который не совпал с опубликованным размером или хешем, не ставится.
        public void Verify(Release release, string archive) {
            if (new FileInfo(archive).Length != release.Size || SelfUpdate.Hash(archive) != release.Sha256)
                throw new InvalidDataException("Архив игры скачался с ошибкой — попробуйте ещё раз");
        }

        public void Extract(string archive, Action<long, long> progress) {
            using (ZipArchive zip = ZipFile.OpenRead(archive)) {
                long total = 0, done = 0;
                foreach (ZipArchiveEntry entry in zip.Entries) total += entry.Length;
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    string target = Path.Combine(GameDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Запись без имени — это папка.
                    if (entry.Name.Length == 0) continue;
                    entry.ExtractToFile(target, true);
                    done += entry.Length;
                    if (progress != null) progress(done, total);
                }
            }
        }

        public void MarkInstalled(Release release) { File.WriteAllText(VersionFile, release.Version); }
    }

    // Настройки лаунчера: пока только папка, куда ставится игра.
    class Settings {
        public string Root = Installer.DefaultRoot;

        static string FilePath { get { return Path.Combine(Installer.DefaultRoot, "settings.txt"); } }

        public static Settings Load() {
            var settings = new Settings();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                    if (line.StartsWith("root=") && line.Length > 5) settings.Root = line.Substring(5);
            return settings;
        }

        public void Save() {
            Directory.CreateDirectory(Installer.DefaultRoot);
            File.WriteAllText(FilePath, "root=" + Root + Environment.NewLine);
        }
    }
}
