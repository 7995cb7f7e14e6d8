/*
 * Runs the launcher executable under Mono with its command-line switches against the site process,
 * checking printed output, exit codes and files. It also calls Installer's Verify and Extract
 * directly on small zip archives built by the Zip helper. The site is restarted with another
 * version between runs to move what the launcher sees as current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace RalroTix.Tests
{
    // The command-line modes, and the installer's checks under them.
    public class CommandLineTests : IDisposable
    {
        readonly Machine machine = new Machine();

        public void Dispose() { machine.Dispose(); }

        [Fact]
        public void InstallPutsTheSitesVersionInPlace()
        {
            string root = Path.Combine(machine.Dir, "games");
            int code;
            machine.StartSite("1.0.0");
            // --install takes a root folder and unpacks the game into root/Game. The first run
            // reports that nothing is installed yet.
            string first = machine.Run(Machine.Launcher, out code, "--install", root);
            Assert.Equal(0, code);
            Assert.Contains("site: 1.0.0, installed: none", first);
            Assert.Contains("installed 1.0.0 into " + Path.Combine(root, "Game"), first);
            // A second run at the same site version must report that it is already up to date and
            // install nothing.
            Assert.Contains("up to date", machine.Run(Machine.Launcher, out code, "--install", root));

            machine.StartSite("1.1.0");
            Assert.Contains("installed 1.1.0", machine.Run(Machine.Launcher, out code, "--install", root));
            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(root, "Game", "version.txt")));
            // After updating, the downloaded archive must not be left behind in the root.
            Assert.False(File.Exists(Path.Combine(root, "TelraDor-1.1.0.zip")));
        }

        [Fact]
        public void UpdateSelfReplacesACopyWithTheSitesLauncher()
        {
            string copy = machine.CopyLauncher();
            int code;
            machine.StartSite("1.0.0");
            // The first check must find nothing to replace.
            Assert.Contains("launcher up to date", machine.Run(copy, out code, "--update-self"));

            string served = Path.Combine(machine.Dir, "served.exe");
            File.Copy(Machine.Launcher, served);
            File.AppendAllText(served, "\n");
            machine.StartSite("1.0.0", served);
            // The output names the new launcher's hash, which must equal the served file's.
            Assert.Contains("launcher updated: " + SelfUpdate.Hash(served), machine.Run(copy, out code, "--update-self"));
            Assert.Equal(0, code);
            Assert.Equal(SelfUpdate.Hash(served), SelfUpdate.Hash(copy));
            // A repeat run must now find the copy current.
            Assert.Contains("launcher up to date", machine.Run(copy, out code, "--update-self"));
        }

        [Fact]
        public void AccountCheckPassesAgainstTheSiteAndLeavesTheRealAccount()
        {
            // Seeds a real session file in the default root. --account-check writes to the file it
            // is given and must leave this one untouched.
            string real = Path.Combine(Installer.DefaultRoot, "session.dat");
            Directory.CreateDirectory(Installer.DefaultRoot);
            File.WriteAllText(real, "the user's own");
            machine.StartSite("1.0.0");
            int code;
            string output = machine.Run(Machine.Launcher, out code, "--account-check", Path.Combine(machine.Dir, "check.dat"));
            Assert.Equal(0, code);
            string[] lines = output.Trim().Split('\n');
            // Expects six checks, each line ending in " ok" with an optional note in parentheses.
            Assert.Equal(6, lines.Length);
            foreach (string line in lines) Assert.Matches(@" ok( \(.+\))?$", line.TrimEnd());
            Assert.Contains("Неверный логин или пароль.", output);
            Assert.Equal("the user's own", File.ReadAllText(real));
        }

        /// <summary>
        /// Each key becomes an entry name and each value its text. A key ending in "/", such as
        /// "sounds/", makes a directory entry.
        /// </summary>
        static string Zip(string path, Dictionary<string, string> entries)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry.Key).Open())) writer.Write(entry.Value);
            return path;
        }

        [Fact]
        public void VerifyRefusesAnArchiveOfAnotherSizeOrHash()
        {
            var installer = new Installer(machine.Dir);
            string archive = Zip(Path.Combine(machine.Dir, "a.zip"), new Dictionary<string, string> { { "TelraDor.exe", "game" } });
            var release = new Release { Size = new FileInfo(archive).Length, Sha256 = SelfUpdate.Hash(archive) };
            installer.Verify(release, archive);
            // A size one byte over the file's real size must be refused, and so must the next
            // case's hash, which differs from the file's.
            Assert.Throws<InvalidDataException>(() => installer.Verify(new Release { Size = release.Size + 1, Sha256 = release.Sha256 }, archive));
            Assert.Throws<InvalidDataException>(() => installer.Verify(new Release { Size = release.Size, Sha256 = new string('0', 64) }, archive));
        }

        [Fact]
        public void ExtractUnpacksOverAnOlderVersionAndReportsProgress()
        {
            var installer = new Installer(machine.Dir);
            // A null progress callback must be accepted.
            installer.Extract(Zip(Path.Combine(machine.Dir, "old.zip"), new Dictionary<string, string> { { "TelraDor.exe", "old" }, { "maps/north.map", "n" } }), null);
            var seen = new List<long[]>();
            installer.Extract(Zip(Path.Combine(machine.Dir, "new.zip"), new Dictionary<string, string> { { "TelraDor.exe", "newer" }, { "sounds/", "" }, { "maps/south.map", "s" } }),
                (done, total) => seen.Add(new[] { done, total }));
            Assert.Equal("newer", File.ReadAllText(Path.Combine(installer.GameDir, "TelraDor.exe")));
            Assert.Equal("s", File.ReadAllText(Path.Combine(installer.GameDir, "maps", "south.map")));
            Assert.True(Directory.Exists(Path.Combine(installer.GameDir, "sounds")));
            // Progress counts uncompressed bytes of the new archive: "newer" 5 + "" 0 + "s" 1 = 6.
            // The last report must therefore be 6 of 6.
            Assert.Equal(new long[] { 6, 6 }, seen[seen.Count - 1]);
        }
    }
}
