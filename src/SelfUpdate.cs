/*
 * Replaces the running launcher with the build the server publishes. IsNeeded compares the
 * release's SHA-256 with the running exe. Apply downloads to a .new file beside it, checks it and
 * swaps names. StartNew launches the result with --updated, and DeleteOldSoon clears away the
 * set-aside .old file in the background.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace RalroTix {
    static class SelfUpdate {
        public static string Self { get { return Path.GetFullPath(typeof(SelfUpdate).Assembly.Location); } }
        static string Fresh { get { return Self + ".new"; } }
        static string Old { get { return Self + ".old"; } }

        /// <summary>
        /// Returns lowercase hex without dashes, 64 characters, so it can be compared as a string
        /// with LauncherSha256.
        /// </summary>
        public static string Hash(string file) {
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        public static bool IsNeeded(Release release) {
            // An empty published hash means no update; the comparison is case-sensitive, so the
            // release hash must be lowercase hex.
            return release.LauncherSha256.Length > 0 && release.LauncherSha256 != Hash(Self);
        }

        // Скачать, проверить по хешу и подменить себя. Windows не даёт удалить запущенный exe,
        // но позволяет переименовать — поэтому старый уезжает в сторону, а новый занимает его место.
        public static void Apply(Release release, Action<long, long> progress) {
            // File.Move fails if the target exists, so a leftover .old from an earlier update is
            // removed first.
            if (File.Exists(Old)) File.Delete(Old);
            try {
                using (var client = Installer.MakeClient()) {
                    // When the server sends no length, the total is -1, and the release's size is
                    // used instead.
                    if (progress != null) client.DownloadProgressChanged += (s, e) => progress(e.BytesReceived, e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : release.LauncherSize);
                    var address = new Uri(Installer.ServerUrl("download/RalroTix.exe?v=" + release.LauncherSha256));
                    try {
                        // Wait makes the download blocking; unwrapping lets callers see the
                        // WebException or IO error itself.
                        client.DownloadFileTaskAsync(address, Fresh).Wait();
                    } catch (AggregateException e) { throw e.InnerException; }
                }
                // && binds before ||, so the size is checked only when the release gives one, but
                // the hash is always checked.
                if (release.LauncherSize > 0 && new FileInfo(Fresh).Length != release.LauncherSize || Hash(Fresh) != release.LauncherSha256)
                    throw new InvalidDataException("Новый лаунчер скачался не целиком");
                File.Move(Self, Old);
                // If the second rename fails, the old exe is moved back so a launcher stays under
                // the original name.
                try { File.Move(Fresh, Self); }
                catch (Exception) { File.Move(Old, Self); throw; }
            } finally {
                // Removes the download after a failed download or check; after a successful swap
                // it has already been moved away.
                try { if (File.Exists(Fresh)) File.Delete(Fresh); } catch (Exception) { }
            }
        }

        // Запускает обновлённый exe; false — если не вышло.
        public static bool StartNew() {
            try {
                var info = new ProcessStartInfo(Self, "--updated");
                info.WorkingDirectory = Path.GetDirectoryName(Self);
                Process.Start(info);
                return true;
            } catch (Exception) { return false; }
        }

        // exe.old может быть ещё залочен старым процессом — несколько попыток с паузой
        public static void DeleteOldSoon() {
            ThreadPool.QueueUserWorkItem(delegate {
                // At most 20 tries with a 500 ms pause only after a failed delete, about 10
                // seconds in all; it stops as soon as the file is gone.
                for (int attempt = 0; attempt < 20 && File.Exists(Old); attempt++) {
                    try { File.Delete(Old); } catch (Exception) { Thread.Sleep(500); }
                }
            });
        }
    }
}
