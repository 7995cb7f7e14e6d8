/*
 * Settings dialog with no state of its own: it shows and edits values kept on the LauncherForm
 * passed in. Reload copies the folder, the space text, the shortcut flags and the about text from
 * the owner. It enables the controls only while the owner is not busy, and runs at construction
 * and after the folder button acts. Each shortcut tick sends both current flags to
 * owner.SetShortcuts whenever it changes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RalroTix {
    class SettingsForm : DarkDialog {
        readonly LauncherForm owner;
        readonly Label folder = new Label(), space = new Label(), about = new Label();
        readonly PillButton folderButton = PillButton.Dark("");
        readonly Tick desktop = new Tick { Text = "Ярлык на рабочем столе" };
        readonly Tick startMenu = new Tick { Text = "Ярлык в меню «Пуск»" };

        public SettingsForm(LauncherForm owner) : base(560, 400) {
            this.owner = owner;
            Title = "НАСТРОЙКИ";
            Text = "Настройки";

            var folderLabel = new Label { Text = "Папка игры", ForeColor = Theme.Muted, BackColor = Theme.Card, AutoSize = true, Location = new Point(32, 76) };
            folder.SetBounds(32, 100, 370, 24);
            folder.AutoEllipsis = true;
            folder.ForeColor = Color.White; folder.BackColor = Theme.Card;
            folder.TextAlign = ContentAlignment.MiddleLeft;
            folderButton.SetBounds(414, 94, 114, 36);
            // Reloading after the owner acts makes the folder path and button label reflect any
            // change it made.
            folderButton.Click += (s, e) => { owner.OnFolderButton(); Reload(); };
            space.SetBounds(32, 130, 496, 22);
            space.ForeColor = Theme.Muted; space.BackColor = Theme.Card;
            space.Font = Theme.Font(9f);

            desktop.SetBounds(32, 172, 300, 30);
            startMenu.SetBounds(32, 206, 300, 30);
            // Both handlers pass the full pair of flags, so the owner always receives the current
            // state of both ticks.
            desktop.CheckedChanged += () => owner.SetShortcuts(desktop.Checked, startMenu.Checked);
            startMenu.CheckedChanged += () => owner.SetShortcuts(desktop.Checked, startMenu.Checked);

            about.SetBounds(32, 254, 496, 44);
            about.ForeColor = Theme.Muted; about.BackColor = Theme.Card;
            about.Font = Theme.Font(9f);

            var done = new PillButton { Text = "Готово", DialogResult = DialogResult.OK };
            done.SetBounds((this.Width - 180) / 2, this.Height - 24 - 40, 180, 40);

            Controls.AddRange(new Control[] { folderLabel, folder, folderButton, space, desktop, startMenu, about, done });
            // The same button is accept and cancel, so Enter and Esc both close with OK.
            AcceptButton = done; CancelButton = done; ActiveControl = done;
            Reload();
        }

        public void Reload() {
            folder.Text = owner.GameFolder;
            // Only the label depends on Installed; what the click does is decided by
            // owner.OnFolderButton.
            folderButton.Text = owner.Installed ? "Открыть" : "Изменить…";
            folderButton.Enabled = !owner.Busy;
            space.Text = owner.SpaceText;
            desktop.ShowValue(owner.DesktopShortcut);
            startMenu.ShowValue(owner.StartMenuShortcut);
            // While the owner is busy, the folder and shortcut settings cannot be changed.
            desktop.Enabled = startMenu.Enabled = !owner.Busy;
            about.Text = owner.AboutText;
        }
    }
}
