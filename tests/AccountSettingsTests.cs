/*
 * Drives the launcher window in this process, and for self-update drives a separate Mono process
 * through xdotool, against the site process Machine starts for each test. Each test starts the
 * site before opening the window, because OpenWindow pumps until the form reports it has loaded.
 * Dialogs are modal, so their actions are queued with WhenOpen before the click that opens them.
 * The callback then runs inside the dialog's own message loop, and the opening click returns only
 * after the dialog closes. Field and Call reach private controls and protected handlers by
 * reflection, so renaming those members in the forms breaks these tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RalroTix.Tests
{
    // The window's account, settings and self-update, as the user reaches them.
    public class AccountSettingsTests : IDisposable
    {
        /// <summary>
        /// A new Machine per test gives a fresh temporary folder, XDG paths pointed into it and the
        /// site address in the environment. Disposing it kills the site, deletes the folder and
        /// rethrows any failure caught inside a dialog callback.
        /// </summary>
        readonly Machine machine = new Machine();

        /// <summary>
        /// xUnit builds one instance per test, so this runs after each test, and an assertion that
        /// failed inside a dialog surfaces here.
        /// </summary>
        public void Dispose() { machine.Dispose(); }

        // Fills the account dialog and presses its main button; the note says what came of it.
        static string Submit(AccountForm dialog, string login, string password, string repeat)
        {
            Machine.Field<TextBox>(dialog, "loginBox").Text = login;
            Machine.Field<TextBox>(dialog, "passwordBox").Text = password;
            Machine.Field<TextBox>(dialog, "repeatBox").Text = repeat;
            var go = Machine.Field<PillButton>(dialog, "go");
            go.PerformClick();
            // The click can leave the button disabled while the request runs. Pumping until it is
            // enabled again, or until a successful submit hides the dialog, means the note read
            // next reflects this attempt. Pump fails the test after 30 seconds.
            Machine.Pump(() => go.Enabled || !dialog.Visible);
            return Machine.Field<Label>(dialog, "note").Text;
        }

        [Fact]
        public void RegistersSignsOutAndSignsInAgain()
        {
            machine.StartSite("1.0.0");
            using (LauncherForm form = Machine.OpenWindow())
            {
                string mismatch = null, wrong = null;
                machine.WhenOpen<AccountForm>(dialog =>
                {
                    // Raises the switcher link's protected click handler. The password-mismatch
                    // note asserted below only appears after this switch.
                    Machine.Call(Machine.Field<LinkLabel>(dialog, "switcher"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
                    // Differing passwords must leave a note and keep the dialog open, so the next
                    // submit goes to the same dialog.
                    mismatch = Submit(dialog, "tester_1", "password-1", "password-2");
                    Submit(dialog, "tester_1", "password-1", "password-1");
                });
                // This click blocks in the modal dialog until the callback's last submit closes
                // it, so the asserts below see the results of both submits.
                form.account.PerformClick();
                Assert.Equal("Пароли не совпадают.", mismatch);
                Assert.Equal("tester_1", form.account.Text);

                // Once signed in, the account button opens a menu instead of the dialog. Its first
                // item shows the login and its second signs out.
                form.account.PerformClick();
                Assert.Equal("tester_1", form.menu.Items[0].Text);
                form.menu.Items[1].PerformClick();
                Assert.Equal("Войти", form.account.Text);

                machine.WhenOpen<AccountForm>(dialog =>
                {
                    // No switcher click this time, so the dialog works as a sign-in form and the
                    // repeat field stays empty.
                    wrong = Submit(dialog, "tester_1", "wrong-password", "");
                    // A refused sign-in must leave the dialog up. If this fails, WhenOpen closes
                    // the dialog and the failure is thrown from Dispose.
                    Assert.True(dialog.Visible);
                    Submit(dialog, "tester_1", "password-1", "");
                });
                form.account.PerformClick();
                Assert.Equal("Неверный логин или пароль.", wrong);
                Assert.Equal("tester_1", form.account.Text);
            }
        }

        [Fact]
        public void SettingsShowTheFolderMoveItAndToggleShortcuts()
        {
            machine.StartSite("1.0.0");
            // Both shortcut paths follow the XDG variables Machine sets: the desktop one lives
            // under XDG_DESKTOP_DIR and the menu one under XDG_CONFIG_HOME.
            string desktopLink = Path.Combine(machine.Dir, "desktop", "TelraDor.url");
            string menuLink = Path.Combine(machine.Dir, "config", "Microsoft", "Windows", "Start Menu", "Programs", "TelraDor.url");
            string chosen = Path.Combine(machine.Dir, "games");
            using (LauncherForm form = Machine.OpenWindow())
            {
                machine.WhenOpen<SettingsForm>(dialog =>
                {
                    Assert.Equal(form.GameFolder, Machine.Field<Label>(dialog, "folder").Text);
                    Assert.StartsWith("Свободно на диске", Machine.Field<Label>(dialog, "space").Text);
                    Assert.Contains("Игра не установлена", Machine.Field<Label>(dialog, "about").Text);
                    var desktop = Machine.Field<Tick>(dialog, "desktop");
                    var startMenu = Machine.Field<Tick>(dialog, "startMenu");
                    // Each Tick click toggles its shortcut file. Two clicks create both files, and
                    // a third click on the desktop tick removes only that file.
                    Machine.Call(desktop, "OnClick", EventArgs.Empty);
                    Machine.Call(startMenu, "OnClick", EventArgs.Empty);
                    Assert.True(File.Exists(desktopLink) && File.Exists(menuLink));
                    Machine.Call(desktop, "OnClick", EventArgs.Empty);
                    Assert.False(File.Exists(desktopLink));
                    Assert.True(File.Exists(menuLink));

                    var folderButton = Machine.Field<PillButton>(dialog, "folderButton");
                    Assert.Equal("Изменить…", folderButton.Text);
                    // The folder browser is a modal Form opened from the settings dialog. WhenOpen
                    // searches newest first, so it finds the browser rather than the settings
                    // dialog. The browser's private owner field holds the FolderBrowserDialog
                    // whose path is set before accepting.
                    machine.WhenOpen<Form>(browser =>
                    {
                        ((FolderBrowserDialog)Machine.Field<CommonDialog>(browser, "owner")).SelectedPath = chosen;
                        ((Button)browser.AcceptButton).PerformClick();
                    });
                    Machine.Call(folderButton, "OnClick", EventArgs.Empty);
                    // The game folder becomes a Game subfolder of the chosen path, for example
                    // games turns into games/Game.
                    Assert.Equal(Path.Combine(chosen, "Game"), Machine.Field<Label>(dialog, "folder").Text);
                    dialog.Close();
                });
                form.settings.PerformClick();

                // Starts the install before reopening settings. While the window is busy, the
                // folder button and the desktop tick must both be disabled.
                form.main.PerformClick();
                bool blocked = false;
                machine.WhenOpen<SettingsForm>(dialog =>
                {
                    blocked = !Machine.Field<PillButton>(dialog, "folderButton").Enabled && !Machine.Field<Tick>(dialog, "desktop").Enabled;
                    dialog.Close();
                });
                form.settings.PerformClick();
                Assert.True(blocked);
                // Waits for the background install, which must land in the folder chosen earlier.
                Machine.Pump(() => !form.Busy);
                Assert.True(File.Exists(Path.Combine(chosen, "Game", "TelraDor.exe")));
                string open = null;
                machine.WhenOpen<SettingsForm>(dialog => { open = Machine.Field<PillButton>(dialog, "folderButton").Text; dialog.Close(); });
                form.settings.PerformClick();
                // With the game present, the folder button switches from changing the folder to
                // opening it.
                Assert.Equal("Открыть", open);
            }
        }

        // Clicks the launcher's button of that caption in another process, as a user would; under
        // Mono each control is an X window named by its text.
        static void Click(string caption)
        {
            // Polls every 200 ms for up to 30 seconds, since the other process needs time to
            // create its windows.
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 30)
            {
                // "search --name ." lists every named window, one id per line. The Length check
                // skips the empty entry after the last newline.
                foreach (string window in Xdotool("search --name .").Split('\n'))
                {
                    if (window.Length > 0 && Xdotool("getwindowname " + window).Trim() == caption)
                    {
                        // Clicks 20 by 15 pixels inside the matched window, relative to its
                        // corner.
                        Xdotool("mousemove --window " + window + " 20 15 click 1");
                        return;
                    }
                }
                System.Threading.Thread.Sleep(200);
            }
            Assert.Fail(caption + " never showed");
        }

        static string Xdotool(string args)
        {
            int code;
            // Only the output matters here, so the exit code is dropped.
            return Machine.Capture("xdotool", args, out code);
        }

        [Fact]
        public void OffersTheSitesLauncherThenQuitsOrRestartsIntoIt()
        {
            // Works on a copy so self-update replaces a file in the test folder, not the build
            // output.
            string copy = machine.CopyLauncher();
            string served = Path.Combine(machine.Dir, "served.exe");
            File.Copy(Machine.Launcher, served);
            // One extra byte changes the served file's hash while leaving it runnable, so the site
            // offers a launcher that differs from the copy.
            File.AppendAllText(served, "\n");
            machine.StartSite("1.0.0", served);
            string before = SelfUpdate.Hash(copy);

            using (Process launcher = machine.Start(copy))
            {
                // Choosing quit must end the process and leave the copy unchanged, as the hash
                // check below confirms.
                Click("Выйти");
                Assert.True(launcher.WaitForExit(20000));
            }
            Assert.Equal(before, SelfUpdate.Hash(copy));

            using (Process launcher = machine.Start(copy))
            {
                // Choosing update must replace the copy with the served file and exit.
                Click("Обновить");
                Assert.True(launcher.WaitForExit(20000));
            }
            Assert.Equal(SelfUpdate.Hash(served), SelfUpdate.Hash(copy));
            // The new copy runs with --updated and clears the old one away.
            Machine.Pump(() => !File.Exists(copy + ".old"));
            // pkill exits 0 only when it matched a process. This proves the replaced launcher is
            // running with --updated, and it also stops that launcher.
            using (Process kill = Process.Start("pkill", "-f \"" + copy + " --updated\""))
            {
                kill.WaitForExit();
                Assert.Equal(0, kill.ExitCode);
            }
        }
    }
}
