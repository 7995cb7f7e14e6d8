using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RalroTix {
    // Главное окно: новости и серверы сайта, ссылки, аккаунт, установка и запуск игры.
    class LauncherForm : Form {
        const string GameExe = "TelraDor.exe";

        internal readonly PillButton main = new PillButton { Text = "Установить" };
        internal readonly PillButton account = PillButton.Dark("Войти");
        internal readonly PillButton settings = PillButton.Dark("Настройки");
        internal readonly PillButton links = PillButton.Dark("Ссылки");
        internal readonly NewsCard card = new NewsCard();
        internal readonly StatusLine status = new StatusLine();
        internal readonly DownloadBar bar = new DownloadBar { Visible = false };
        internal SiteNews site = new SiteNews();
        internal Release release;
        internal bool loaded;
        internal DarkMenu menu;

        public bool Busy { get; private set; }

        public LauncherForm() {
            Text = "TelraDor";
            ClientSize = new Size(960, 580);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(14, 15, 19);
            ForeColor = Color.White;
            Font = Theme.Font(10);
            DoubleBuffered = true;

            links.SetBounds(500, 24, 130, 36);
            settings.SetBounds(644, 24, 130, 36);
            account.SetBounds(788, 24, 140, 36);
            card.SetBounds(32, 280, 620, 160);
            main.SetBounds(680, 392, 248, 48);
            status.SetBounds(32, 448, 896, 28);
            bar.SetBounds(32, 486, 896, 70);
            links.Enabled = false;

            main.Click += (s, e) => OnMain();
            account.Click += (s, e) => OnAccount();
            settings.Click += (s, e) => { using (var form = new SettingsForm(this)) form.ShowDialog(this); UpdateButton(); };
            links.Click += (s, e) => {
                NewMenu();
                foreach (var link in site.Links) { string url = link.Value; menu.Add(link.Key, () => Open(url)); }
                menu.Show(links, new Point(0, links.Height));
            };
            card.LineClicked += line => {
                var item = (SiteNews.Item)line.Tag;
                using (var form = new NewsForm(item.Title, item.Date, item.Text)) form.ShowDialog(this);
            };
            Controls.AddRange(new Control[] { links, settings, account, card, status, main, bar });

            Account.Load();
            ShowLogin();
            UpdateButton();
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            status.Text = "Связь с сайтом…";
            ThreadPool.QueueUserWorkItem(delegate {
                var news = new SiteNews();
                Release fetched = null;
                string error = null;
                bool valid = true;
                try {
                    fetched = Installer.FetchRelease();
                    using (var client = Installer.MakeClient()) { news.LoadNews(client); news.LoadLinks(client); news.LoadServers(client); }
                    valid = Account.StillValid();
                } catch (Exception x) { error = x.Message; }
                Later(delegate { Loaded(fetched, news, valid, error); });
            });
        }

        void Loaded(Release fetched, SiteNews news, bool valid, string error) {
            release = fetched; site = news;
            if (!valid) Account.Forget();
            ShowLogin();
            Say(error == null ? "" : "Сайт недоступен: " + error, error != null);

            foreach (var item in news.News) card.Lines[0].Add(new NewsCard.Line { Tag = item, Text = item.Title, Note = item.Date });
            foreach (var server in news.Servers)
                card.Lines[1].Add(new NewsCard.Line {
                    Text = server.Name, Dot = server.Online ? Color.FromArgb(74, 222, 128) : Color.FromArgb(110, 110, 118),
                    Note = server.Online ? server.Players + "/" + server.MaxPlayers : "не в сети"
                });
            if (news.News.Count > 0) {
                card.Picture = news.Picture;
                card.PictureTitle = "ВЕРСИЯ " + news.News[0].Version;
                card.PictureText = news.News[0].Title;
            }
            card.Changed();
            links.Enabled = news.Links.Count > 0;
            UpdateButton();
            Invalidate();
            loaded = true;
            if (release != null && Program.MayUpdateSelf && SelfUpdate.IsNeeded(release)) OfferSelfUpdate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (site.Picture != null) {
                Theme.DrawCover(e.Graphics, site.Picture, ClientRectangle);
                Theme.Shade(e.Graphics, ClientRectangle, true, Color.FromArgb(120, 14, 15, 19), Color.FromArgb(235, 14, 15, 19));
            }
            Theme.Text(e.Graphics, "TELRADOR", Theme.Font(28f, "Black"), new Rectangle(32, 18, 400, 50), Color.White, TextFormatFlags.VerticalCenter);
        }

        // Результат фоновой работы возвращается в поток окна; закрытое окно его уже не ждёт.
        void Later(MethodInvoker action) {
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        void Say(string text, bool error) {
            status.Ink = error ? Theme.Warn : Color.White;
            status.Text = text;
        }

        void ShowLogin() { account.Text = Account.SignedIn ? Account.Login : "Войти"; }

        Installer Game { get { return new Installer(Settings.Load().Root); } }

        // Нет игры — «Установить», версия не та, что на сайте, — «Обновить», иначе «Играть».
        internal string MainText {
            get {
                string installed = Game.InstalledVersion;
                if (installed.Length == 0) return "Установить";
                return release != null && installed != release.Version ? "Обновить" : "Играть";
            }
        }

        void UpdateButton() {
            main.Text = MainText;
            main.Enabled = !Busy;
        }

        void OnMain() {
            Installer installer = Game;
            if (MainText != "Играть") { Install(installer); return; }
            try { Process.Start(new ProcessStartInfo(Path.Combine(installer.GameDir, GameExe)) { WorkingDirectory = installer.GameDir }); }
            catch (Exception x) { Say("Игра не запустилась: " + x.Message, true); }
        }

        void Working(bool busy) {
            Busy = busy;
            bar.Visible = busy;
            if (busy) bar.ShowProgress("Подготовка…", "", 0, "", "");
            UpdateButton();
        }

        void Progress(string caption, long done, long total, SpeedMeter meter) {
            if (meter != null) meter.Add(done);
            string speed = meter != null ? meter.Speed : "", left = meter != null ? meter.TimeLeft(done, total) : "";
            Later(delegate { bar.ShowProgress(caption, SpeedMeter.Sizes(done, total), total > 0 ? (double)done / total : 0, speed, left); });
        }

        // Те же шаги, что у установки из командной строки, только с полосой загрузки.
        void Install(Installer installer) {
            Working(true);
            Say("", false);
            Release known = release;
            ThreadPool.QueueUserWorkItem(delegate {
                string error = null;
                Release target = known;
                try {
                    if (target == null) target = Installer.FetchRelease();
                    string archive = installer.DownloadPath(target);
                    Directory.CreateDirectory(Path.GetDirectoryName(archive));
                    var meter = new SpeedMeter();
                    using (var client = Installer.MakeClient()) {
                        client.DownloadProgressChanged += (s, e) => Progress("Загрузка игры", e.BytesReceived, e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : target.Size, meter);
                        try { client.DownloadFileTaskAsync(new Uri(Installer.ServerUrl("game/" + target.File)), archive).Wait(); }
                        catch (AggregateException x) { throw x.InnerException; }
                    }
                    installer.Verify(target, archive);
                    installer.Extract(archive, (done, total) => Progress("Распаковка", done, total, null));
                    installer.MarkInstalled(target);
                    File.Delete(archive);
                } catch (Exception x) { error = x.Message; }
                Later(delegate {
                    if (error == null) release = target;
                    Working(false);
                    Say(error == null ? "Установлена версия " + target.Version : "Не удалось: " + error, error != null);
                });
            });
        }

        void OfferSelfUpdate() {
            using (var notice = new UpdateNoticeForm())
                if (notice.ShowDialog(this) != DialogResult.OK) { Close(); return; }
            Working(true);
            Release target = release;
            var meter = new SpeedMeter();
            ThreadPool.QueueUserWorkItem(delegate {
                string error = null;
                try { SelfUpdate.Apply(target, (done, total) => Progress("Обновление лаунчера", done, total, meter)); }
                catch (Exception x) { error = x.Message; }
                Later(delegate {
                    Working(false);
                    if (error == null && SelfUpdate.StartNew()) { Close(); return; }
                    Say(error ?? "Обновлённый лаунчер не запустился", true);
                });
            });
        }

        void OnAccount() {
            if (!Account.SignedIn) {
                using (var form = new AccountForm())
                    if (form.ShowDialog(this) == DialogResult.OK) ShowLogin();
                return;
            }
            NewMenu();
            menu.Add(Account.Login, null);
            menu.Add("Выйти из аккаунта", () => { Account.SignOut(); ShowLogin(); });
            menu.Show(account, new Point(0, account.Height));
        }

        // Меню одно на окно: новое заменяет прежнее.
        void NewMenu() {
            if (menu != null) menu.Dispose();
            menu = new DarkMenu();
        }

        void Open(string address) {
            try { Process.Start(address); } catch (Exception x) { Say("Не открылось: " + x.Message, true); }
        }

        // Для окна настроек.
        public string GameFolder { get { return Game.GameDir; } }
        public bool Installed { get { return Game.InstalledVersion.Length > 0; } }

        public string SpaceText {
            get {
                try {
                    var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(GameFolder)));
                    return "Свободно на диске " + drive.Name + ": " + (drive.AvailableFreeSpace / 1073741824.0).ToString("0.0") + " ГБ";
                } catch (Exception) { return ""; }
            }
        }

        static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TelraDor.url"); } }

        static string StartMenuLink {
            get {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                if (folder.Length == 0) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu");
                return Path.Combine(folder, "Programs", "TelraDor.url");
            }
        }

        public bool DesktopShortcut { get { return File.Exists(DesktopLink); } }
        public bool StartMenuShortcut { get { return File.Exists(StartMenuLink); } }

        public void SetShortcuts(bool desktop, bool startMenu) {
            Shortcut(DesktopLink, desktop);
            Shortcut(StartMenuLink, startMenu);
        }

        // Ярлык — файл .url на сам лаунчер: его открывает Windows, и COM для него не нужен.
        static void Shortcut(string path, bool wanted) {
            if (!wanted) { if (File.Exists(path)) File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(SelfUpdate.Self).AbsoluteUri + "\r\n");
        }

        public string AboutText {
            get {
                string installed = Game.InstalledVersion;
                return "Лаунчер RalroTix, сборка " + typeof(LauncherForm).Assembly.GetName().Version + "\n"
                    + (installed.Length > 0 ? "Установлена игра TelraDor " + installed : "Игра не установлена");
            }
        }

        // Игра стоит — открыть её папку; нет — выбрать, куда её ставить.
        public void OnFolderButton() {
            if (Installed) { Open(GameFolder); return; }
            using (var dialog = new FolderBrowserDialog { Description = "Куда установить игру" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var chosen = Settings.Load();
                chosen.Root = dialog.SelectedPath;
                chosen.Save();
            }
            UpdateButton();
        }

        // Снимок окна, каким его видит игрок после загрузки сайта, или одного из диалогов.
        public void SaveScreenshot(string file, string what) {
            StartPosition = FormStartPosition.Manual;
            Location = Point.Empty;
            Show();
            while (!loaded) { Application.DoEvents(); Thread.Sleep(10); }
            Form shown = what == null ? this : Dialog(what);
            if (shown != this) { shown.StartPosition = FormStartPosition.Manual; shown.Location = Location; shown.Show(this); }
            // DrawToBitmap под Mono не рисует дочерние элементы, поэтому снимается сам экран.
            for (int i = 0; i < 25; i++) { Application.DoEvents(); Thread.Sleep(20); }
            Rectangle area = shown.RectangleToScreen(shown.ClientRectangle);
            using (var picture = new Bitmap(area.Width, area.Height)) {
                using (Graphics g = Graphics.FromImage(picture)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                picture.Save(file, ImageFormat.Png);
            }
            if (shown != this) shown.Dispose();
        }

        Form Dialog(string what) {
            switch (what) {
                case "settings": return new SettingsForm(this);
                case "account": return new AccountForm();
                case "update": return new UpdateNoticeForm();
                case "news":
                    var item = site.News.Count > 0 ? site.News[0] : new SiteNews.Item();
                    return new NewsForm(item.Title, item.Date, item.Text);
            }
            throw new ArgumentException("Нет такого окна: " + what);
        }
    }
}
