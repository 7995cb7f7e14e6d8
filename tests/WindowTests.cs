/*
 * Opens the real LauncherForm in this process against the site process and checks what the window
 * shows and does. It covers news, server and link lists, the news dialog, install, update and
 * play, and starting the game with the site down. It also checks how the main button's caption
 * follows the installed and offered versions, and pixels in screenshots the launcher writes from
 * the command line. Tests that need the site start it before OpenWindow. The game folder's
 * started.log is the sign that the game actually ran.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RalroTix.Tests
{
    // The main window as Program makes it, against the site stand-in.
    public class WindowTests : IDisposable
    {
        readonly Machine machine = new Machine();

        public void Dispose() { machine.Dispose(); }

        static string GameLog(LauncherForm form) { return Path.Combine(form.GameFolder, "started.log"); }

        [Fact]
        public void OpensWithTheSitesNewsServersAndLinks()
        {
            machine.StartSite("1.0.0");
            using (LauncherForm form = Machine.OpenWindow())
            {
                // Line group 0 of the card holds the news titles and group 1 the servers.
                Assert.Equal(new[] { "Зимнее обновление", "Небольшое исправление", "TelraDor открыт для всех" }, form.card.Lines[0].ConvertAll(l => l.Text));
                Assert.NotNull(form.card.Picture);
                var servers = form.card.Lines[1];
                Assert.Equal(new[] { "Север", "Юг" }, servers.ConvertAll(l => l.Text));
                Assert.Equal("137/500", servers[0].Note);
                Assert.Equal("не в сети", servers[1].Note);
                // An online and an offline server must get different status dots.
                Assert.NotEqual(servers[0].Dot, servers[1].Dot);
                form.links.PerformClick();
                Assert.Equal(new[] { "сайт", "форум", "поддержка" }, new[] { form.menu.Items[0].Text, form.menu.Items[1].Text, form.menu.Items[2].Text });
                Assert.Equal("Установить", form.main.Text);
                Assert.Equal("", form.status.Text);
            }
        }

        [Fact]
        public void ANewsLineOpensItsTextLaidOutAndScrolling()
        {
            machine.StartSite("1.0.0");
            using (LauncherForm form = Machine.OpenWindow())
            {
                bool seen = false;
                machine.WhenOpen<NewsForm>(news =>
                {
                    NewsText body = null;
                    foreach (Control child in news.Controls) if (child is NewsText) body = (NewsText)child;
                    Assert.Equal("ЗИМНЕЕ ОБНОВЛЕНИЕ", news.Title);
                    Assert.StartsWith("**Что нового**", body.AccessibleName);
                    // One wheel notch down, a delta of -120, must move the text's scroll offset
                    // from 0 to 48.
                    Machine.Call(body, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));
                    Assert.Equal(48, Machine.Field<int>(body, "scroll"));
                    seen = true;
                    news.Close();
                });
                // A left click at (300, 60) on the card lands on the first news line and opens its
                // dialog modally.
                Machine.Call(form.card, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 300, 60, 0));
                Assert.True(seen);
            }
        }

        [Fact]
        public void InstallsThenUpdatesThenPlays()
        {
            machine.StartSite("1.0.0");
            using (LauncherForm form = Machine.OpenWindow())
            {
                string progress = "";
                // Records the bar's accessible name on every text change, so passing progress
                // captions can be checked after the install ends.
                form.bar.TextChanged += delegate { progress += form.bar.AccessibleName + ";"; };
                form.main.PerformClick();
                // The download runs in the background, so the window must report busy as soon as
                // the click returns.
                Assert.True(form.Busy);
                Machine.Pump(() => !form.Busy);
                // The archive is tiny, so both sizes round to 0.0 MB.
                Assert.Contains("Загрузка игры (0.0 MB/0.0 MB)", progress);
                Assert.Equal("Установлена версия 1.0.0", form.status.Text);
                Assert.Equal("Играть", form.main.Text);
            }
            // A second window against a newer site version must offer an update over the 1.0.0
            // install.
            machine.StartSite("1.1.0");
            using (LauncherForm form = Machine.OpenWindow())
            {
                Assert.Equal("Обновить", form.main.Text);
                form.main.PerformClick();
                Machine.Pump(() => !form.Busy);
                Assert.Equal("Играть", form.main.Text);
                form.main.PerformClick();
                Machine.Pump(() => File.Exists(GameLog(form)));
                Assert.Contains("TelraDor 1.1.0 started", File.ReadAllText(GameLog(form)));
            }
        }

        [Fact]
        public void WithoutTheSiteAnInstalledGameStillStarts()
        {
            machine.StartSite("1.0.0");
            int code;
            // With no root given, --install uses the default root, which the window then finds.
            machine.Run(Machine.Launcher, out code, "--install");
            // With the site stopped, the window must still load, show a warning and allow play.
            machine.StopSite();
            using (LauncherForm form = Machine.OpenWindow())
            {
                Assert.StartsWith("Сайт недоступен", form.status.Text);
                Assert.Equal(Theme.Warn, form.status.Ink);
                Assert.Equal("Играть", form.main.Text);
                form.main.PerformClick();
                Machine.Pump(() => File.Exists(GameLog(form)));
            }
        }

        [Fact]
        public void MainButtonFollowsTheInstalledAndTheSitesVersion()
        {
            // Needs no site: MainText is derived from form.release and the version marked
            // installed under the settings root.
            using (var form = new LauncherForm())
            {
                var installer = new Installer(Settings.Load().Root);
                form.release = new Release { Version = "2.0" };
                // Nothing is marked installed yet, so it offers to install.
                Assert.Equal("Установить", form.MainText);
                Directory.CreateDirectory(Settings.Load().Root);
                installer.MarkInstalled(new Release { Version = "2.0" });
                Assert.Equal("Играть", form.MainText);
                // Any mismatch between the installed and offered versions means update, even when
                // the installed one is newer.
                installer.MarkInstalled(new Release { Version = "2.1" });
                Assert.Equal("Обновить", form.MainText);
                // With no site release known, an installed game can only be played.
                form.release = null;
                Assert.Equal("Играть", form.MainText);
            }
        }

        [Fact]
        public void ScreenshotsHoldTheControls()
        {
            machine.StartSite("1.0.0");
            string window = Path.Combine(machine.Dir, "window.png"), settings = Path.Combine(machine.Dir, "settings.png");
            int code;
            machine.Run(Machine.Launcher, out code, "--screenshot", window);
            Assert.Equal(0, code);
            machine.Run(Machine.Launcher, out code, "--screenshot", settings, "settings");
            using (var picture = new Bitmap(window))
            {
                // The main window is captured at 960 by 580 pixels.
                Assert.Equal(new Size(960, 580), picture.Size);
                // The middle of the main button, a child control, is yellow.
                Assert.Equal(Theme.Yellow.ToArgb(), picture.GetPixel(804, 416).ToArgb());
            }
            using (var picture = new Bitmap(settings))
            {
                Assert.Equal(new Size(560, 400), picture.Size);
                // The settings screenshot is 560 by 400, and this point must fall on a yellow
                // button.
                Assert.Equal(Theme.Yellow.ToArgb(), picture.GetPixel(250, 356).ToArgb());
            }
        }
    }
}
