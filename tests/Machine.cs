using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RalroTix.Tests
{
    // A fresh user's folders and the site stand-in on 127.0.0.1, for one test.
    public class Machine : IDisposable
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Launcher = Path.Combine(Here, "RalroTix.exe");
        static readonly string SiteExe = Path.GetFullPath(Path.Combine(Here, "../../../../stubs/Site/bin/Debug/net48/Site.exe"));
        // ServerConfig reads the address once per process, so every test's site takes this port.
        static readonly int Port = FreePort();

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ralrotix-" + Guid.NewGuid().ToString("N"));
        Process site;

        public Machine()
        {
            Environment.SetEnvironmentVariable("RALROTIX_SITE", "http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(Dir, "desktop"));
            Directory.CreateDirectory(Dir);
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void StartSite(string version, string launcherFile = null)
        {
            StopSite();
            site = Process.Start(new ProcessStartInfo("mono", Quote(SiteExe, Port.ToString(), version, launcherFile))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.StartsWith("site stand-in on", site.StandardOutput.ReadLine());
        }

        public void StopSite()
        {
            if (site == null) return;
            if (!site.HasExited) site.Kill();
            site.WaitForExit();
            site = null;
        }

        // A copy of the launcher, with what it needs beside it, in a folder of its own.
        public string CopyLauncher()
        {
            string folder = Path.Combine(Dir, "app");
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "RalroTix.exe", "RalroTix.exe.config", "libkernel32stub.so" })
                File.Copy(Path.Combine(Here, file), Path.Combine(folder, file));
            return Path.Combine(folder, "RalroTix.exe");
        }

        public Process Start(string exe, params string[] args)
        {
            return Process.Start(new ProcessStartInfo("mono", Quote(exe) + " " + Quote(args)) { UseShellExecute = false });
        }

        // The launcher as a user starts it from the command prompt: its output and exit code.
        public string Run(string exe, out int code, params string[] args)
        {
            return Capture("mono", Quote(exe) + " " + Quote(args), out code);
        }

        public static string Capture(string program, string args, out int code)
        {
            using (Process run = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                code = run.ExitCode;
                return output;
            }
        }

        static string Quote(params string[] args)
        {
            string line = "";
            foreach (string arg in args) if (arg != null) line += " \"" + arg + "\"";
            return line.Trim();
        }

        public static void Pump(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // The window as Program makes it, once the site has loaded.
        internal static LauncherForm OpenWindow()
        {
            var form = new LauncherForm();
            form.Show();
            Pump(() => form.loaded);
            return form;
        }

        // Acts on the first dialog of type T that opens, as its modal loop runs the timer; a failure
        // closes the dialog and fails the test when it ends.
        public void WhenOpen<T>(Action<T> act) where T : Form
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // The newest first: a dialog opened from a dialog is the one in front.
                for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
                {
                    Form form = Application.OpenForms[i];
                    if (form is T && form.Visible && form.Modal)
                    {
                        timer.Dispose();
                        try { act((T)form); }
                        catch (Exception e) { failure = e; form.Close(); }
                        return;
                    }
                }
            };
            timer.Start();
        }

        Exception failure;

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Call(Control control, string method, EventArgs e)
        {
            control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
        }

        public void Dispose()
        {
            StopSite();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
            if (failure != null) throw failure;
        }
    }
}
