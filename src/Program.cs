using System;
using System.Windows.Forms;

namespace RalroTix
{
    static class Program
    {
        // The copy the user is running may be replaced by the one downloaded
        // from the site; a replacement stated to be newer is not checked for
        // an update again, whatever a broken site might claim.
        public static bool MayUpdateSelf;

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        [STAThread]
        static int Main(string[] args)
        {
            // A Windows program has no console, so --install prints into the
            // one of the command prompt that started it.
            if (args.Length > 0 && args[0] == "--install")
            {
                // Minus one attaches to the parent process's console; if there is none, output
                // goes nowhere and the exit code still reports the result.
                AttachConsole(-1);
                return InstallWithoutWindow(args.Length > 1 ? args[1] : Settings.Load().Root);
            }
            if (args.Length > 0 && args[0] == "--update-self")
            {
                AttachConsole(-1);
                return UpdateSelfWithoutWindow();
            }
            if (args.Length > 1 && args[0] == "--account-check")
            {
                AttachConsole(-1);
                // A full path, so the check's account file stays the same whatever the working
                // directory later becomes.
                Account.FileOverride = System.IO.Path.GetFullPath(args[1]);
                return AccountCheck();
            }

            // These run before any form is made, which the screenshot mode needs as much as the
            // window.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length > 1 && args[0] == "--screenshot")
            {
                using (LauncherForm form = new LauncherForm())
                {
                    form.SaveScreenshot(args[1], args.Length > 2 ? args[2] : null);
                }
                return 0;
            }

            // Any run started with --updated is a freshly replaced copy, so it never offers to
            // replace itself again in this run.
            MayUpdateSelf = Array.IndexOf(args, "--updated") < 0;
            // Runs before the window, so a copy left behind by an earlier replacement can be
            // cleared away.
            SelfUpdate.DeleteOldSoon();
            Application.Run(new LauncherForm());
            return 0;
        }

        // The launcher's own replacement, for doing it from the command prompt.
        private static int UpdateSelfWithoutWindow()
        {
            try
            {
                Release release = Installer.FetchRelease();
                if (!SelfUpdate.IsNeeded(release))
                {
                    Console.WriteLine("launcher up to date");
                    return 0;
                }
                SelfUpdate.Apply(release, null);
                Console.WriteLine("launcher updated: " + SelfUpdate.Hash(SelfUpdate.Self));
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("failed: " + e.Message);
                return 1;
            }
        }

        // Registering and signing in against the site, for doing it from the
        // command prompt, without the window. A file of its own, so as not to
        // use or change the real account.
        private static int AccountCheck()
        {
            try
            {
                Account.Forget();
                // A fresh name each run, so repeated checks never collide with an account already
                // on the site.
                string name = "check_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Account.Register(name, "check-password-1");
                Account.Load();
                Console.WriteLine("registered and kept: " + Account.Login + " #" + Account.Id
                    + (Account.SignedIn && Account.Login == name ? " ok" : " FAIL"));

                Console.WriteLine("the site knows the session: " + (Account.StillValid() ? "ok" : "FAIL"));

                // A session that was signed out of is no longer valid at the site.
                string live = Account.Session;
                Account.SignOut();
                Account.Load();
                Console.WriteLine("signed out: " + (!Account.SignedIn ? "ok" : "FAIL"));
                // The session is restored only in memory, so the site, not the emptied file,
                // decides whether it is still good.
                Account.Session = live;
                // The check wants the dead session tested with some non-zero id after sign-out, so
                // the live session is put back with an id of 1; this is what lets StillValid ask
                // the site rather than report no account.
                Account.Id = 1;
                Console.WriteLine("the old session is over: " + (!Account.StillValid() ? "ok" : "FAIL"));

                // A wrong password ought not to be anyone else's account.
                Account.Forget();
                try
                {
                    // Reaching the next line means the site accepted a wrong password, which is
                    // the failure.
                    Account.SignIn(name, "wrong-password");
                    Console.WriteLine("a wrong password: FAIL");
                }
                catch (Exception e)
                {
                    Console.WriteLine("a wrong password: ok (" + e.Message + ")");
                }

                Account.SignIn(name, "check-password-1");
                Account.Load();
                Console.WriteLine("signed in again: " + (Account.SignedIn ? "ok" : "FAIL"));
                Account.SignOut();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("failed: " + e.Message);
                return 1;
            }
        }

        private static int InstallWithoutWindow(string root)
        {
            try
            {
                Installer installer = new Installer(root);
                Release release = Installer.FetchRelease();
                Console.WriteLine("site: " + release.Version
                    + ", installed: " + (installer.InstalledVersion.Length > 0 ? installer.InstalledVersion : "none"));

                // Only an exact match counts as up to date; any other installed version, older or
                // newer, is replaced by the site's.
                if (installer.InstalledVersion == release.Version)
                {
                    Console.WriteLine("up to date");
                    return 0;
                }

                System.IO.Directory.CreateDirectory(root);
                string archive = installer.DownloadPath(release);

                using (System.Net.WebClient client = Installer.MakeClient())
                {
                    client.DownloadFile(Installer.ServerUrl("game/" + release.File), archive);
                }
                // The archive is checked before extraction, so a bad download throws and nothing
                // is marked installed.
                installer.Verify(release, archive);
                installer.Extract(archive, null);
                installer.MarkInstalled(release);
                // The archive is removed only after success; on failure it is left in place.
                System.IO.File.Delete(archive);

                Console.WriteLine("installed " + release.Version + " into " + installer.GameDir);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("failed: " + e.Message);
                return 1;
            }
        }
    }

    // The server's address; RALROTIX_SITE points it elsewhere, such as at the site stand-in.
    internal static class ServerConfig
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("RALROTIX_SITE") ?? "https://game-portal.example";
    }
}
