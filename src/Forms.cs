/*
 * Dark dialogs for an update notice and a news article, plus the loading of remote news, links and
 * server status. UpdateNoticeForm and NewsForm are fixed-size DarkDialog windows with PillButton
 * controls. NewsForm hosts NewsText, a custom-painted scrolling control that turns light markup
 * into headings, bulleted lines and plain lines. SiteNews downloads JSON and text through a
 * WebClient supplied by the caller and appends the results to its public lists, so calling a Load
 * method again adds to what is already there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalroTix {

internal class UpdateNoticeForm : DarkDialog {
    public const string Message = "Обнаружено обновление загрузчика. Установите его.";

    public UpdateNoticeForm() : base(472, 274) {
        Title = "СИСТЕМНОЕ УВЕДОМЛЕНИЕ";
        Text = "Системное уведомление";
        var quit = PillButton.Dark("Выйти");
        // Setting both DialogResult.Cancel and CancelButton makes Escape close the dialog the same
        // way as this button.
        quit.DialogResult = DialogResult.Cancel; quit.SetBounds(24, 210, 204, 38);
        var yes = new PillButton { Text = "Обновить", DialogResult = DialogResult.OK };
        yes.SetBounds(244, 210, 204, 38);
        Controls.AddRange(new Control[] { quit, yes });
        AcceptButton = yes; CancelButton = quit; ActiveControl = yes;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // The message is painted rather than placed in a label, centred and wrapped inside 24 px
        // side margins.
        Theme.Text(e.Graphics, Message, Theme.Font(10F, "Regular"), new Rectangle(24, 96, Width - 48, 64), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}

internal class NewsText : Control {
    /// <summary>
    /// One non-empty source line; Arrange fills Top and Height in unscrolled content pixels.
    /// </summary>
    private class Part {
        public string Text = "";
        public string Bullet = "";
        public bool Heading;
        public int Top;
        public int Height;
    }
    /// <summary>
    /// Indent is the left column that holds bullets; ScrollBar is the width reserved on the right
    /// and is also the extra gap added above every heading except the first.
    /// </summary>
    private const int Indent = 18, ScrollBar = 12;
    private readonly List<Part> parts = new List<Part>();
    /// <summary>
    /// scroll is the pixel offset of the view into the content; length is the total content height
    /// and stays 0 until the first layout.
    /// </summary>
    private int scroll, length;

    public NewsText(string text) {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Card;
        // Carriage returns are removed so CRLF text splits cleanly, and blank lines are dropped.
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n')) {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var p = new Part();
            // "**Fixes**" becomes the heading "Fixes"; the Length > 4 check keeps "****" from
            // becoming an empty heading. Any other stray ** markers are removed from the line.
            if (line.StartsWith("**") && line.EndsWith("**") && line.Length > 4) { p.Heading = true; p.Text = line.Substring(2, line.Length - 4); }
            else if (line.StartsWith("•")) { p.Bullet = "•"; p.Text = line.Substring(1).Trim().Replace("**", ""); }
            else p.Text = line.Replace("**", "");
            parts.Add(p);
        }
        AccessibleName = text;
    }
    private static Font FontOf(Part p) { return p.Heading ? Theme.Font(12F, "Bold") : Theme.Font(10.5F, "Regular"); }
    /// <summary>
    /// Lays parts out top to bottom using wrapped text heights. With the 580 px body in NewsForm,
    /// lines wrap at 550 px and headings at 568 px. A heading is followed by a 6 px gap and any
    /// other line by 5 px.
    /// </summary>
    private void Arrange() {
        int width = Width - ScrollBar - Indent;
        int y = 0;
        foreach (var p in parts) {
            if (p.Heading && y > 0) y += ScrollBar;
            p.Top = y;
            p.Height = TextRenderer.MeasureText(p.Text, FontOf(p), new Size(p.Heading ? width + Indent : width, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
            y += p.Height + (p.Heading ? 6 : 5);
        }
        length = y;
        // Clamps the scroll offset when a resize changes the content or view height.
        scroll = Math.Max(0, Math.Min(scroll, length - Height));
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        // Lays out on the first paint if no resize has happened yet; with no parts, length stays 0
        // and this runs again on each paint.
        if (length == 0) Arrange();
        int width = Width - ScrollBar - Indent;
        foreach (var p in parts) {
            int y = p.Top - scroll;
            // Skips parts that lie entirely above or below the visible area.
            if (y + p.Height < 0 || y > Height) continue;
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            if (p.Heading) Theme.Text(g, p.Text, FontOf(p), new Rectangle(0, y, width + Indent, p.Height), Color.White, flags);
            else {
                if (p.Bullet.Length > 0) Theme.Text(g, p.Bullet, FontOf(p), new Rectangle(2, y, Indent, p.Height), Theme.Yellow, TextFormatFlags.NoPadding);
                Theme.Text(g, p.Text, FontOf(p), new Rectangle(Indent, y, width, p.Height), Color.FromArgb(214, 214, 220), flags);
            }
        }
        // The thumb size is in proportion to the visible share of the content. With Height 364 and
        // length 728, the thumb is 182 px and sits at 182 px once scroll reaches its maximum of
        // 364. Max(24) keeps the thumb large enough to grab, and Max(1) prevents division by zero.
        if (length > Height) {
            var rail = new Rectangle(Width - 4, 0, 3, Height);
            using (var trail = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillRectangle(trail, rail);
            int thumb = Math.Max(24, Height * Height / length);
            int thumbY = (Height - thumb) * scroll / Math.Max(1, length - Height);
            using (var pin = new SolidBrush(Color.FromArgb(160, 255, 255, 255)))
                g.FillRectangle(pin, rail.X, thumbY, rail.Width, thumb);
        }
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        // Each wheel event moves 48 px in the direction of its delta, whatever the delta's size,
        // and the result is clamped to the range 0 to length minus Height.
        scroll = Math.Max(0, Math.Min(Math.Max(0, length - Height), scroll - Math.Sign(e.Delta) * 48));
        Invalidate();
    }
    /// <summary>
    /// Takes focus on hover so that mouse wheel input reaches this control.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Focus(); }
}

internal class NewsForm : DarkDialog {
    public NewsForm(string title, string when, string text) : base(640, 540) {
        Title = title.ToUpperInvariant(); Text = title;
        var date = new Label { Text = when, ForeColor = Theme.Muted, BackColor = Theme.Card,
            TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Font(9.5F, "Regular") };
        date.SetBounds(24, 56, Width - 48, 20);
        var body = new NewsText(text);
        // Leaves 84 px below the body for the close button.
        body.SetBounds(36, 92, Width - 60, Height - 92 - 84);
        var ok = new PillButton { Text = "Закрыть", DialogResult = DialogResult.OK };
        // Centres the button horizontally, 24 px above the bottom edge.
        ok.SetBounds((Width - 180) / 2, Height - 24 - 40, 180, 40);
        Controls.AddRange(new Control[] { date, body, ok });
        AcceptButton = ok; CancelButton = ok; ActiveControl = ok;
    }
}

internal class SiteNews {
    public class Item { public string Version = "", Date = "", Title = "", Text = "", Image = ""; }
    public class Server { public string Name = ""; public bool Online; public int Players, MaxPlayers; }
    public readonly List<Item> News = new List<Item>();
    public readonly List<KeyValuePair<string, string>> Links = new List<KeyValuePair<string, string>>();
    public readonly List<Server> Servers = new List<Server>();
    public Image Picture;

    private static string Fetch(WebClient client, string path) {
        client.Encoding = System.Text.Encoding.UTF8;
        // The tick-count query string makes each URL unique so that a cached copy is not returned.
        return client.DownloadString(Installer.ServerUrl(path + "?t=" + DateTime.UtcNow.Ticks));
    }
    public void LoadNews(WebClient client) {
        // A top-level JSON array is expected; any other shape yields no items, and entries that
        // are not objects are skipped.
        var items = new JavaScriptSerializer().DeserializeObject(Fetch(client, "launcher/news.json")) as object[];
        if (items == null) return;
        foreach (var raw in items) {
            var f = raw as Dictionary<string, object>;
            if (f != null) News.Add(new Item { Version = Text(f, "version"), Date = Text(f, "date"), Title = Text(f, "title"), Text = Text(f, "text"), Image = Text(f, "image") });
        }
        // Only the first item's image is downloaded. It is copied into a new Bitmap so the stream
        // can be closed, and any failure leaves Picture null.
        if (News.Count > 0 && News[0].Image.Length > 0) {
            try { using (var s = new MemoryStream(client.DownloadData(Installer.ServerUrl(News[0].Image))))
                  using (var source = Image.FromStream(s)) Picture = new Bitmap(source); } catch (Exception) { }
        }
    }
    /// <summary>
    /// Reads key=url lines, skipping # comments and lines with no key. Keys are lower-cased, only
    /// http and https URLs are kept, and duplicate keys are kept in file order.
    /// </summary>
    public void LoadLinks(WebClient client) {
        var text = Fetch(client, "launcher/links.txt");
        foreach (var raw in text.Split('\n')) {
            var line = raw.Trim(); int eq = line.IndexOf('=');
            if (line.StartsWith("#") || eq <= 0) continue;
            string key = line.Substring(0, eq).Trim().ToLowerInvariant(), url = line.Substring(eq + 1).Trim();
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                Links.Add(new KeyValuePair<string, string>(key, url));
        }
    }
    public void LoadServers(WebClient client) {
        var serializer = new JavaScriptSerializer();
        var entries = serializer.DeserializeObject(Fetch(client, "servers/list.json")) as object[];
        if (entries == null) return;
        foreach (var raw in entries) {
            var f = raw as Dictionary<string, object>;
            if (f == null) continue;
            var s = new Server { Name = Text(f, "name") };
            // This prefix is removed from the start of server names before they are displayed.
            const string prefix = "TelraDor — ";
            if (s.Name.StartsWith(prefix)) s.Name = s.Name.Substring(prefix.Length);
            try {
                string status = Text(f, "status");
                // status names a file under servers/, and names containing ".." or "/" are not
                // fetched.
                var data = status.Length > 0 && !status.Contains("..") && !status.Contains("/")
                    ? serializer.DeserializeObject(Fetch(client, "servers/" + status)) as Dictionary<string, object> : null;
                if (data != null) {
                    // A server counts as online only if its status was updated less than 2 minutes
                    // ago and online converts to "True", which is what a JSON true gives. Any
                    // error leaves the server offline with 0 players, but it is still listed.
                    DateTime updated; bool fresh = DateTime.TryParse(Text(data, "updated"), null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out updated)
                        && (DateTime.UtcNow - updated).TotalMinutes < 2;
                    s.Online = fresh && Text(data, "online") == "True";
                    s.Players = Number(data, "players"); s.MaxPlayers = Number(data, "maxPlayers");
                }
            } catch (Exception) { }
            Servers.Add(s);
        }
    }
    internal static string Text(Dictionary<string, object> item, string key) {
        // A missing or null value gives "". Invariant culture keeps number conversion independent
        // of the machine's locale.
        object value; return item.TryGetValue(key, out value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : "";
    }
    /// <summary>
    /// Values that are not integers, such as "12.5" or "", give 0.
    /// </summary>
    private static int Number(Dictionary<string, object> item, string key) { int n; return int.TryParse(Text(item, key), out n) ? n : 0; }
}
}
