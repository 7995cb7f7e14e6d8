/*
 * Keeps the signed-in account in shared static state, saved for the current Windows user with
 * DPAPI, and provides the dialog that signs in or registers. Go reads the fields on the UI thread,
 * runs Account.SignIn or Account.Register on a pool thread, and returns to the UI thread with
 * BeginInvoke. Both calls go through Post, which turns non-200 replies into exceptions carrying
 * the server's error text. They then go through Keep, which stores the returned session, login and
 * id in memory and on disk. Load restores that state, StillValid asks the server whether it still
 * holds, and SignOut clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalroTix {
    static class Account {
        /// <summary>
        /// Load, Keep and Forget always set these three together; any code reading them sees one
        /// account or none.
        /// </summary>
        public static string Session, Login;
        public static long Id;
        public static string FileOverride;

        static readonly byte[] Entropy = Encoding.ASCII.GetBytes("TelraDorSession");
        /// <summary>
        /// A non-null FileOverride replaces the default session.dat under Installer.DefaultRoot.
        /// </summary>
        static string FilePath { get { return FileOverride ?? Path.Combine(Installer.DefaultRoot, "session.dat"); } }
        /// <summary>
        /// Needs both a non-empty session and a positive id, so the zeroed state left by Forget or
        /// a failed Load reads as signed out.
        /// </summary>
        public static bool SignedIn { get { return !string.IsNullOrEmpty(Session) && Id > 0; } }

        // Запомненный на клиенте аккаунт. Пароль не хранится — только случайный код, запечатанный DPAPI.
        public static void Load() {
            // Clearing first means a missing file leaves the signed-out state rather than whatever
            // was in memory.
            Login = null; Session = null; Id = 0;
            try {
                if (!File.Exists(FilePath)) return;
                // Decryption uses the same entropy and CurrentUser scope as Keep, so a file from
                // another Windows user or an altered file throws and ends in the catch below.
                string raw = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser));
                var saved = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>;
                // A payload that is not a JSON object gives null here and leaves the cleared
                // state.
                if (saved == null) return;
                Session = Convert.ToString(saved["session"]);
                Login = Convert.ToString(saved["login"]);
                // A missing key or a non-numeric id throws, and the catch resets all three fields,
                // so a half-read account is never kept.
                Id = Convert.ToInt64(saved["id"]);
            } catch (Exception) { Login = null; Session = null; Id = 0; }
        }

        /// <summary>
        /// The answer must contain session, login and id; the fields are set in memory before the
        /// file is written, and the directory is created in case nothing has been installed there
        /// yet.
        /// </summary>
        static void Keep(Dictionary<string, object> answer) {
            Session = Convert.ToString(answer["session"]);
            Login = Convert.ToString(answer["login"]);
            Id = Convert.ToInt64(answer["id"]);
            var saved = new Dictionary<string, object> { { "session", Session }, { "login", Login }, { "id", Id } };
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(saved)), Entropy, DataProtectionScope.CurrentUser));
        }

        public static void Forget() {
            Login = null; Session = null; Id = 0;
            // Delete errors are ignored; memory is already cleared, so this run counts as signed
            // out either way.
            try { File.Delete(FilePath); } catch (Exception) { }
        }

        // POST JSON на сайт; отвечает JSON, ошибка — {"error":"..."} с кодом
        static Dictionary<string, object> Post(string path, Dictionary<string, object> body, out int status) {
            using (var client = Installer.MakeClient()) {
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                client.Encoding = Encoding.UTF8;
                string raw;
                try {
                    raw = client.UploadString(Installer.ServerUrl("api" + path), "POST", new JavaScriptSerializer().Serialize(body));
                    // UploadString throws WebException for any non-success status, so reaching
                    // this line means the server replied 200.
                    status = (int)HttpStatusCode.OK;
                } catch (WebException e) {
                    var answer = e.Response as HttpWebResponse;
                    // No response object means the server never answered (no connection, name
                    // lookup failed); status is left unset and the caller gets this message.
                    if (answer == null) throw new Exception("Сайт не отвечает — проверьте интернет");
                    status = (int)answer.StatusCode;
                    // Error replies still carry a body, read here so its "error" field can become
                    // the exception text.
                    using (var reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8)) raw = reader.ReadToEnd();
                }
                Dictionary<string, object> data = null;
                // A body that is not a JSON object leaves data null, which is handled below rather
                // than thrown here.
                try { data = new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string, object>; } catch (Exception) { }
                if (status != (int)HttpStatusCode.OK) {
                    object text;
                    // Example: a 409 with {"error":"..."} throws that text; a 500 with an HTML
                    // page throws "Сайт ответил 500".
                    throw new Exception(data != null && data.TryGetValue("error", out text) ? Convert.ToString(text) : "Сайт ответил " + status);
                }
                // A 200 with an empty or non-object body yields an empty dictionary; Keep then
                // fails on the missing keys.
                return data ?? new Dictionary<string, object>();
            }
        }

        public static void SignIn(string login, string password) {
            int status;
            // Any failure propagates to the caller, which for the form becomes the message under
            // the fields.
            Keep(Post("/login", new Dictionary<string, object> { { "login", login }, { "password", password } }, out status));
        }

        public static void Register(string login, string password) {
            int status;
            Keep(Post("/register", new Dictionary<string, object> { { "login", login }, { "password", password } }, out status));
        }

        // Сессия всё ещё действительна? Нет — пора войти заново
        public static bool StillValid() {
            if (!SignedIn) return false;
            // Stays 0 when Post throws before the server answers, since the out value is never
            // assigned on that path.
            int status = 0;
            try { Post("/me", new Dictionary<string, object> { { "session", Session } }, out status); return true; }
            catch (Exception) { return status != (int)HttpStatusCode.Unauthorized; }
        }

        public static void SignOut() {
            // The server call is best-effort and its errors are swallowed, so Forget always runs.
            try { int status; Post("/logout", new Dictionary<string, object> { { "session", Session ?? "" } }, out status); }
            catch (Exception) { }
            Forget();
        }
    }

    /// <summary>
    /// One dialog serves sign-in and registration; the registering flag decides which call Go makes
    /// and which limits apply.
    /// </summary>
    class AccountForm : DarkDialog {
        const int MaxPassword = 26;

        bool registering = false;
        readonly TextBox loginBox = new TextBox();
        readonly TextBox passwordBox = new TextBox();
        readonly TextBox repeatBox = new TextBox();
        readonly Label repeatLabel = new Label();
        readonly Label note = new Label();
        readonly PillButton go = new PillButton();
        readonly LinkLabel switcher = new LinkLabel();

        public AccountForm() : base(440, 440) {
            Text = "Аккаунт TelraDor";

            var loginLabel = MakeLabel("Логин", 74);
            var passwordLabel = MakeLabel("Пароль", 142);
            repeatLabel.Text = "Пароль ещё раз";
            repeatLabel.ForeColor = Theme.Muted; repeatLabel.BackColor = Theme.Card; repeatLabel.AutoSize = true;
            repeatLabel.Location = new Point(34, 210);

            // Each row is the top of a rounded frame drawn in OnPaint; the box sits 9 px lower and
            // 12 px further in, so the login text at 107 lies inside the frame spanning 98 to 138.
            int[] rows = { 98, 166, 234 };
            TextBox[] boxes = { loginBox, passwordBox, repeatBox };
            for (int i = 0; i < boxes.Length; i++) {
                boxes[i].BorderStyle = BorderStyle.None;
                boxes[i].BackColor = Theme.Field; boxes[i].ForeColor = Color.White;
                boxes[i].Font = Theme.Font(11f);
                boxes[i].SetBounds(46, rows[i] + 9, this.Width - 92, 22);
            }
            loginBox.MaxLength = 20;
            passwordBox.UseSystemPasswordChar = true;
            repeatBox.UseSystemPasswordChar = true;

            note.SetBounds(34, 282, this.Width - 68, 44);
            note.BackColor = Theme.Card; note.Font = Theme.Font(9.5f);

            switcher.SetBounds(34, 326, this.Width - 68, 22);
            switcher.BackColor = Theme.Card;
            switcher.LinkColor = Theme.Yellow; switcher.ActiveLinkColor = Color.White;
            switcher.LinkBehavior = LinkBehavior.HoverUnderline;
            // Flipping the mode keeps whatever the user has already typed in the boxes.
            switcher.LinkClicked += (s, e) => SetMode(!registering);

            var cancel = PillButton.Dark("Отмена");
            cancel.DialogResult = DialogResult.Cancel;
            // Both buttons sit 24 px above the bottom edge and are 40 px high, cancel on the left
            // and go on the right.
            cancel.SetBounds(24, this.Height - 24 - 40, 186, 40);
            go.SetBounds(this.Width - 24 - 186, this.Height - 24 - 40, 186, 40);
            go.Click += (s, e) => Go();

            Controls.AddRange(new Control[] { loginLabel, loginBox, passwordLabel, passwordBox, repeatLabel, repeatBox, note, switcher, cancel, go });
            // Enter runs Go, and Esc closes with Cancel.
            AcceptButton = go; CancelButton = cancel;
            SetMode(false);
        }

        static Label MakeLabel(string text, int top) {
            return new Label { Text = text, ForeColor = Theme.Muted, BackColor = Theme.Card, AutoSize = true, Location = new Point(34, top) };
        }

        public void SetMode(bool register) {
            registering = register;
            Title = register ? "НОВЫЙ АККАУНТ" : "ВХОД";
            repeatLabel.Visible = repeatBox.Visible = register;
            // MaxLength does not trim text that is already typed, so switching from sign-in (up to
            // 128) to registration can leave a longer password, which Go rejects.
            passwordBox.MaxLength = register ? MaxPassword : 128;
            repeatBox.MaxLength = MaxPassword;
            go.Text = register ? "Создать" : "Войти";
            switcher.Text = register ? "Уже есть аккаунт? Войти" : "Нет аккаунта? Регистрация";
            note.ForeColor = Theme.Muted;
            note.Text = register
                ? "Логин — от 3 до 20 букв, цифр, «_» и «-». Пароль — от 8 до 26 знаков."
                : "Аккаунт нужен, чтобы играть на серверах. Один и тот же — здесь и на game-portal.example.";
            // Repaints so OnPaint adds or removes the frame of the repeat box when its visibility
            // changes.
            this.Invalidate();
        }

        // Рамка вокруг каждого поля
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var brush = new SolidBrush(Theme.Field))
            using (var pen = new Pen(Theme.Edge))
                foreach (TextBox box in new[] { loginBox, passwordBox, repeatBox }) {
                    // The hidden repeat box in sign-in mode gets no frame.
                    if (!box.Visible) continue;
                    // The frame is 40 px high and starts 9 px above the box, with a corner radius
                    // of 10.
                    using (var shape = Shapes.Rounded(new Rectangle(34, box.Top - 9, this.Width - 68, 40), 10)) {
                        e.Graphics.FillPath(brush, shape); e.Graphics.DrawPath(pen, shape);
                    }
                }
        }

        void Go() {
            // The login is trimmed, but the password is sent exactly as typed.
            string login = loginBox.Text.Trim();
            string password = passwordBox.Text;
            // The length check happens here too because a password typed before switching modes
            // can exceed MaxPassword.
            if (registering && password.Length > MaxPassword) { Say("Пароль — от 8 до 26 знаков."); return; }
            if (registering && password != repeatBox.Text) { Say("Пароли не совпадают."); return; }

            // Stays disabled until the reply so a second click cannot start a parallel request.
            go.Enabled = false;
            note.ForeColor = Theme.Muted;
            note.Text = registering ? "Создаю аккаунт…" : "Вхожу…";
            // The switcher stays active during the request, so the mode is copied now and the
            // worker uses the mode from the moment of the click.
            bool register = registering;
            ThreadPool.QueueUserWorkItem(delegate {
                string error = null;
                // The network call runs off the UI thread; login and password were read from the
                // controls above, on the UI thread.
                try { if (register) Account.Register(login, password); else Account.SignIn(login, password); }
                catch (Exception e) { error = e.Message; }
                // Control updates must run on the UI thread, hence BeginInvoke.
                BeginInvoke(new MethodInvoker(delegate {
                    go.Enabled = true;
                    if (error != null) { Say(error); return; }
                    // OK is returned only after Keep succeeded, so the caller can read Account's
                    // fields.
                    DialogResult = DialogResult.OK;
                    Close();
                }));
            });
        }

        /// <summary>
        /// Uses the warning colour; SetMode and Go's progress text put the note back to Muted.
        /// </summary>
        void Say(string text) { note.ForeColor = Theme.Warn; note.Text = text; }
    }
}
