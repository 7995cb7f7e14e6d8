// Stand-in for the game TelraDor, which can't be had here: the site stand-in packs it into the
// game's archive as TelraDor.exe with a version.txt. Started, it says so with its version and
// arguments, on the console and in started.log beside it, and ends.
using System;
using System.IO;

static class Game
{
    static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string version = File.ReadAllText(Path.Combine(here, "version.txt")).Trim();
        string line = DateTime.Now.ToString("s") + " TelraDor " + version + " started with: " + string.Join(" ", args);
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(here, "started.log"), line + Environment.NewLine);
        return 0;
    }
}
