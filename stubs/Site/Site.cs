// Stand-in for the game's site, which can't be reached here: a small HTTP server on 127.0.0.1 that
// serves the launcher's files from data/, the release it makes at start (the game stand-in packed
// as TelraDor-VERSION.zip, and the launcher file it is given), the game servers' heartbeats, and a
// plain sign-in service (api/register, login, me, logout) that keeps users and sessions in memory.
// Usage: Site.exe PORT VERSION [LAUNCHER-FILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

static class Site
{
    class User
    {
        public long Id;
        public byte[] Salt, Hash;
    }

    static readonly Dictionary<string, User> users = new Dictionary<string, User>();
    static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
    static readonly Dictionary<string, byte[]> made = new Dictionary<string, byte[]>();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static string data;

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Site.exe PORT VERSION [LAUNCHER-FILE]");
            return 2;
        }
        string here = AppDomain.CurrentDomain.BaseDirectory;
        data = Path.Combine(here, "data");
        string version = args[1], file = "TelraDor-" + version + ".zip";
        byte[] game = Archive(File.ReadAllBytes(Path.Combine(here, "TelraDor.exe")), version);
        byte[] launcher = args.Length > 2 ? File.ReadAllBytes(args[2]) : new byte[0];
        made["game/" + file] = game;
        if (launcher.Length > 0) made["download/RalroTix.exe"] = launcher;
        made["launcher/release.json"] = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> {
            { "version", version }, { "file", file }, { "size", game.Length }, { "sha256", Hex(game) },
            { "launcherSize", launcher.Length }, { "launcherSha256", launcher.Length > 0 ? Hex(launcher) : "" } }));

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("site stand-in on http://127.0.0.1:" + args[0] + ", game " + version + (launcher.Length > 0 ? ", launcher " + args[2] : ""));
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
        }
    }

    static byte[] Archive(byte[] exe, string version)
    {
        using (var buffer = new MemoryStream())
        {
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                using (Stream entry = zip.CreateEntry("TelraDor.exe").Open()) entry.Write(exe, 0, exe.Length);
                using (var entry = new StreamWriter(zip.CreateEntry("version.txt").Open())) entry.Write(version);
            }
            return buffer.ToArray();
        }
    }

    static string Hex(byte[] bytes)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    static void Answer(HttpListenerContext context)
    {
        // The query string (?t=, ?v=) only defeats caches, so the path alone picks the answer.
        string path = context.Request.Url.AbsolutePath.TrimStart('/');
        int status = 200;
        byte[] body;
        try
        {
            string file = Path.Combine(data, path);
            if (context.Request.HttpMethod == "POST" && path.StartsWith("api/"))
            {
                string raw = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var request = json.DeserializeObject(raw) as Dictionary<string, object> ?? new Dictionary<string, object>();
                body = Encoding.UTF8.GetBytes(json.Serialize(Account(path.Substring(4), request, out status)));
            }
            else if (made.TryGetValue(path, out body)) { }
            else if (path.Contains("..") || !File.Exists(file))
            {
                status = 404;
                body = Encoding.UTF8.GetBytes("not found");
            }
            else if (path.StartsWith("servers/") && path != "servers/list.json")
            {
                // Each server's status as its heartbeat would write it: stamped now.
                var server = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(file));
                server["updated"] = DateTime.UtcNow.ToString("s") + "Z";
                body = Encoding.UTF8.GetBytes(json.Serialize(server));
            }
            else body = File.ReadAllBytes(file);
        }
        catch (Exception e)
        {
            status = 500;
            body = Encoding.UTF8.GetBytes(e.Message);
        }
        context.Response.StatusCode = status;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    static Dictionary<string, object> Account(string call, Dictionary<string, object> request, out int status)
    {
        string login = Text(request, "login"), password = Text(request, "password"), session = Text(request, "session");
        status = 200;
        lock (users)
        {
            User user;
            switch (call)
            {
                case "register":
                    if (!Regex.IsMatch(login, @"^[\p{L}\d_-]{3,20}$")) return Error(400, "Логин — от 3 до 20 букв, цифр, «_» и «-».", out status);
                    if (password.Length < 8 || password.Length > 26) return Error(400, "Пароль — от 8 до 26 знаков.", out status);
                    if (users.ContainsKey(login)) return Error(409, "Этот логин уже занят.", out status);
                    user = new User { Id = users.Count + 1, Salt = Guid.NewGuid().ToByteArray() };
                    user.Hash = Hash(password, user.Salt);
                    users[login] = user;
                    return Open(login, user);
                case "login":
                    if (!users.TryGetValue(login, out user) || Convert.ToBase64String(Hash(password, user.Salt)) != Convert.ToBase64String(user.Hash))
                        return Error(401, "Неверный логин или пароль.", out status);
                    return Open(login, user);
                case "me":
                case "logout":
                    if (!sessions.TryGetValue(session, out login)) return Error(401, "Сессия закончилась — войдите снова.", out status);
                    if (call == "logout") sessions.Remove(session);
                    return new Dictionary<string, object> { { "login", login }, { "id", users[login].Id } };
            }
        }
        return Error(404, "Нет такого вызова.", out status);
    }

    static Dictionary<string, object> Open(string login, User user)
    {
        string session = Guid.NewGuid().ToString("N");
        sessions[session] = login;
        return new Dictionary<string, object> { { "session", session }, { "login", login }, { "id", user.Id } };
    }

    static byte[] Hash(string password, byte[] salt)
    {
        using (var derive = new Rfc2898DeriveBytes(password, salt, 10000)) return derive.GetBytes(32);
    }

    static Dictionary<string, object> Error(int code, string text, out int status)
    {
        status = code;
        return new Dictionary<string, object> { { "error", text } };
    }

    static string Text(Dictionary<string, object> request, string key)
    {
        object value;
        return request.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
    }
}
