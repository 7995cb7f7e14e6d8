/*
 * Custom-drawn WinForms pieces for a dark window: a check indicator, a shadowed status caption, a
 * download progress card with a speed meter, a tabbed news and servers card, a dark context menu
 * and a borderless dialog. Most controls override a Draw(Graphics) hook from their base class and
 * use Theme and Shapes for fonts, colours, text and rounded paths. SpeedMeter does no drawing. The
 * caller feeds it cumulative byte counts and passes its Speed, TimeLeft and Sizes strings to
 * DownloadBar.ShowProgress. NewsCard keeps tab, scroll and hover state, and its mouse handlers
 * hit-test tab rectangles that Draw records on each paint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace RalroTix
{
    /// <summary>
    /// A square 20 pixel indicator with its own text beside it that toggles on click.
    /// </summary>
    class Tick : Painted
    {
        /// <summary>
        /// Backing value read by Draw to choose the fill, the border and the check mark.
        /// </summary>
        bool on;

        /// <summary>
        /// Raised from the Checked setter, and there only when the value actually changes.
        /// </summary>
        public event Action CheckedChanged;

        public Tick()
        {
            AccessibleRole = AccessibleRole.CheckButton;
            Font = Theme.Font(10.5f);
        }

        public bool Checked
        {
            get { return on; }
            set
            {
                // Assigning the current value returns here, so there is no repaint and no event,
                // and a handler that sets the same value again does not recurse.
                if (on == value)
                {
                    return;
                }
                on = value;
                Invalidate();
                // With no subscribers the delegate is null, so it is tested before it is invoked.
                if (CheckedChanged != null)
                {
                    CheckedChanged();
                }
            }
        }

        /// <summary>
        /// Redraws without raising CheckedChanged.
        /// </summary>
        public void ShowValue(bool value)
        {
            // Unlike the Checked setter, there is no equality test here, so every call
            // invalidates.
            on = value;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            // The change goes through the property so that a click raises CheckedChanged, and
            // base.OnClick runs afterwards so Click handlers already see the new value.
            Checked = !Checked;
            base.OnClick(e);
        }

        protected override void Draw(Graphics g)
        {
            // The 20 pixel box is centred vertically, so a Height of 30 gives Y = 5. The 0.5 x
            // offset places the one pixel border on whole pixels.
            RectangleF box = new RectangleF(0.5f, (Height - 20) / 2f, 20f, 20f);
            // When on, the fill is yellow, or a dimmed olive if disabled. When off, it uses the
            // hover or field colour, and only the off state draws an outline.
            using (GraphicsPath path = Shapes.Rounded(box, 5))
            using (SolidBrush brush = new SolidBrush(on
                ? (Enabled ? Theme.Yellow : Color.FromArgb(150, 145, 70))
                : (Hover ? Theme.GlassHover : Theme.Field)))
            using (Pen pen = new Pen(on ? Color.Transparent : Theme.Edge))
            {
                g.FillPath(brush, path);
                if (!on)
                {
                    g.DrawPath(pen, path);
                }
            }
            if (on)
            {
                using (Pen mark = new Pen(Theme.Ink, 2.2f))
                {
                    mark.StartCap = LineCap.Round;
                    mark.EndCap = LineCap.Round;
                    mark.LineJoin = LineJoin.Round;
                    // The check points are offsets inside the box. For a box at (0.5, 5) they are
                    // (5.5, 15.5), (9, 19) and (15.5, 11.5).
                    g.DrawLines(mark, new[]
                    {
                        new PointF(box.X + 5f, box.Y + 10.5f),
                        new PointF(box.X + 8.5f, box.Y + 14f),
                        new PointF(box.X + 15f, box.Y + 6.5f)
                    });
                }
            }
            // The text starts at x = 30, which leaves a gap of about 10 pixels after the box.
            Rectangle label = new Rectangle(30, 0, Width - 30, Height);
            Theme.Text(g, Text, Font, label, Enabled ? Color.White : Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Right aligned progress caption with a dark shadow.
    /// </summary>
    class StatusLine : Overlay
    {
        /// <summary>
        /// Combined with the fixed flags in Draw, so a caller can switch the caption to left or
        /// centred alignment.
        /// </summary>
        public TextFormatFlags Align = TextFormatFlags.Right;
        public Color Ink = Color.White;

        public StatusLine()
        {
            Font = Theme.Font(10f, "Semibold");
            AccessibleRole = AccessibleRole.StaticText;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // AccessibleName follows the visible text so that assistive tools read the current
            // progress.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void Draw(Graphics g)
        {
            TextFormatFlags flags = Align | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
            // The rectangle is narrowed so the shadow copy, drawn one pixel right and down, still
            // fits. The shadow is drawn first and the ink copy over it.
            Rectangle r = new Rectangle(1, 0, Width - 3, Height - 1);
            Theme.Text(g, Text, Font, new Rectangle(r.X + 1, r.Y + 1, r.Width, r.Height), Color.Black, flags);
            Theme.Text(g, Text, Font, r, Ink, flags);
        }
    }

    /// <summary>
    /// Average speed over the last few seconds and the time remaining at that speed.
    /// </summary>
    class SpeedMeter
    {
        /// <summary>
        /// 1024 × 1024 bytes, used both for speed units and for size formatting.
        /// </summary>
        const double MB = 1048576.0;

        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Pairs of (seconds since construction, cumulative bytes received), oldest first.
        /// </summary>
        readonly Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();
        double bytesPerSecond;

        public void Add(long received)
        {
            // received is a running total, not a delta, because the rate below is the difference
            // between two totals over time.
            double now = clock.Elapsed.TotalSeconds;
            samples.Enqueue(new KeyValuePair<double, long>(now, received));
            // At least two samples are always kept, and older ones are dropped once they are more
            // than 3 seconds older than now, so the rate covers about the last 3 seconds.
            while (samples.Count > 2 && now - samples.Peek().Key > 3)
            {
                samples.Dequeue();
            }
            KeyValuePair<double, long> start = samples.Peek();
            // The rate changes only when the window spans at least 0.5 s. Otherwise the previous
            // rate stays. On the first call start equals now, so the rate stays 0. Example:
            // samples (1.0 s, 0) and (2.0 s, 1,048,576) give 1,048,576 B/s.
            if (now - start.Key >= 0.5)
            {
                // If the total goes down, the rate becomes negative, and Speed and TimeLeft then
                // return empty strings.
                bytesPerSecond = (received - start.Value) / (now - start.Key);
            }
        }

        public string Speed
        {
            get
            {
                // A zero or negative rate yields an empty string, so the caller shows nothing.
                if (bytesPerSecond <= 0)
                {
                    return "";
                }
                // Below 1 MB/s the value is shown in KB. Example: 512,000 B/s gives "500 KB/с",
                // and 3,145,728 B/s gives "3 MB/с". The "0" pattern rounds to whole units.
                if (bytesPerSecond < MB)
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0:0} KB/с", bytesPerSecond / 1024.0);
                }
                return string.Format(CultureInfo.InvariantCulture, "{0:0} MB/с", bytesPerSecond / MB);
            }
        }

        public string TimeLeft(long received, long total)
        {
            // With no rate or an unknown total (zero or less), there is nothing to estimate.
            if (bytesPerSecond <= 0 || total <= 0)
            {
                return "";
            }
            // Remaining seconds are clamped between 0 and 359,999, which is 99:59:59, so hours
            // stay two digits. Example: 500 MB left at 2 MB/s is 250 s, shown as 00:04:10.
            TimeSpan left = TimeSpan.FromSeconds(Math.Min(359999.0, Math.Max(0, (total - received) / bytesPerSecond)));
            // TotalHours is used instead of Hours so that times of 24 hours or more still show all
            // their hours.
            return string.Format("{0:00}:{1:00}:{2:00}", (int)left.TotalHours, left.Minutes, left.Seconds);
        }

        /// <summary>
        /// Sizes with one decimal digit below 10 MB and whole numbers from 10 MB on.
        /// </summary>
        public static string Sizes(long received, long total)
        {
            // The switch compares total bytes with 10 MB. Example: 5,242,880 of 8,388,608 gives
            // "(5.0 MB/8.0 MB)", and 52,428,800 of 104,857,600 gives "(50 MB/100 MB)".
            string format = total < 10 * MB ? "({0:0.0} MB/{1:0.0} MB)" : "({0:0} MB/{1:0} MB)";
            return string.Format(CultureInfo.InvariantCulture, format, received / MB, total / MB);
        }
    }

    /// <summary>
    /// A dark rounded card with a caption, sizes, speed and time left, and a progress bar.
    /// </summary>
    class DownloadBar : Overlay
    {
        /// <summary>
        /// Horizontal inset of both the text line and the progress bar from the card edges.
        /// </summary>
        const int Pad = 20;

        static readonly Color Back = Color.FromArgb(240, 26, 26, 28);
        static readonly Color Edge = Color.FromArgb(46, 46, 50);
        static readonly Color Dots = Color.FromArgb(74, 74, 80);
        static readonly Color Track = Color.FromArgb(34, 34, 38);

        string detail = "";
        string speed = "";
        string timeLeft = "";
        /// <summary>
        /// -1 keeps the bar unfilled until ShowProgress supplies a positive value, and Draw caps
        /// values above 1.
        /// </summary>
        double fraction = -1;

        public DownloadBar()
        {
            AccessibleRole = AccessibleRole.ProgressBar;
        }

        /// <summary>
        /// Called on each update. Null text parts become empty so Draw can test Length. caption is
        /// used as given.
        /// </summary>
        public void ShowProgress(string caption, string sizes, double done, string speedText, string left)
        {
            detail = sizes ?? "";
            fraction = done;
            speed = speedText ?? "";
            timeLeft = left ?? "";
            // Trim removes spaces left at the ends when later parts are empty, but spaces between
            // parts can remain doubled.
            AccessibleName = (caption + " " + detail + " " + speed + " " + timeLeft).Trim();
            // Setting a new Text invalidates through OnTextChanged, and otherwise Invalidate is
            // called directly, so each call leads to one repaint request.
            if (Text != caption)
            {
                Text = caption;
            }
            else
            {
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void Draw(Graphics g)
        {
            Rectangle card = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath shape = Shapes.Rounded(card, 8))
            using (SolidBrush back = new SolidBrush(Back))
            using (Pen edge = new Pen(Edge))
            {
                g.FillPath(back, shape);
                g.DrawPath(edge, shape);
            }

            // The top line is built from right to left: time left and clock icon, a divider, then
            // speed and bolt icon. The caption and sizes then get whatever width is left.
            Rectangle line = new Rectangle(Pad, 14, Width - Pad * 2, 24);
            int middle = line.Y + line.Height / 2;
            int right = line.Right;
            if (timeLeft.Length > 0)
            {
                // DrawToTheLeft returns the left edge of what it drew. The 17 pixels cover the 12
                // pixel clock plus a 5 pixel gap.
                right = DrawToTheLeft(g, timeLeft, right, line);
                right -= 17;
                DrawClock(g, new Rectangle(right, middle - 6, 12, 12));
            }
            if (speed.Length > 0)
            {
                if (timeLeft.Length > 0)
                {
                    // A vertical divider with 10 pixels on each side, drawn only when both speed
                    // and time are shown.
                    right -= 10;
                    using (Pen between = new Pen(Theme.Muted))
                    {
                        g.DrawLine(between, right, middle - 6, right, middle + 6);
                    }
                    right -= 10;
                }
                right = DrawToTheLeft(g, speed, right, line);
                // The 13 pixels cover the 9 pixel bolt plus a 4 pixel gap.
                right -= 13;
                DrawBolt(g, new Rectangle(right, middle - 7, 9, 14));
            }
            Font main = Theme.Font(10.5f, "Bold");
            // Width available for the caption and sizes, keeping a 16 pixel gap before the icons.
            // It can be zero or negative on a narrow card.
            int room = right - line.X - 16;
            // The caption's measured width plus 2 is capped at the room, so a long caption is cut
            // with an ellipsis.
            int width = Math.Min(TextRenderer.MeasureText(g, Text, main, Size.Empty, TextFormatFlags.NoPadding).Width + 2, room);
            Theme.Text(g, Text, main, new Rectangle(line.X, line.Y, width, line.Height), Color.White,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Sizes appear only if more than 40 pixels remain after the caption, and they start 6
            // pixels to its right.
            if (detail.Length > 0 && room - width > 40)
            {
                Theme.Text(g, detail, Theme.Font(9f), new Rectangle(line.X + width + 6, line.Y + 1, room - width - 6, line.Height),
                    Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // An 8 pixel track placed 22 pixels above the bottom edge.
            Rectangle bar = new Rectangle(Pad, Height - 22, Width - Pad * 2, 8);
            using (GraphicsPath path = Shapes.Rounded(bar, 4))
            {
                using (HatchBrush dots = new HatchBrush(HatchStyle.SmallCheckerBoard, Dots, Track))
                {
                    // Anchoring the hatch origin to the bar keeps the checkerboard aligned with
                    // the bar instead of the control's corner.
                    g.RenderingOrigin = bar.Location;
                    g.FillPath(dots, path);
                }
            }
            if (fraction > 0)
            {
                // The fill is at least bar.Height wide, so its radius 4 ends still form a full
                // cap, and fraction is capped at 1. Example: Width 400 gives a 360 pixel bar, so
                // 0.25 fills 90 pixels and 0.01 fills 8 instead of 4.
                int filled = Math.Max(bar.Height, (int)Math.Round(bar.Width * Math.Min(1d, fraction)));
                using (GraphicsPath part = Shapes.Rounded(new Rectangle(bar.X, bar.Y, filled, bar.Height), 4))
                {
                    g.FillPath(Brushes.White, part);
                }
            }
        }

        /// <summary>
        /// Measures the text in the 9 point font, draws it right-aligned so it ends at right, and
        /// returns its left edge for the next item.
        /// </summary>
        int DrawToTheLeft(Graphics g, string text, int right, Rectangle line)
        {
            Font font = Theme.Font(9);
            int width = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPadding).Width + 2;
            Theme.Text(g, text, font, new Rectangle(right - width, line.Y, width, line.Height), Theme.Muted,
                TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return right - width;
        }

        static void DrawBolt(Graphics g, Rectangle r)
        {
            // Each pair is an (x, y) fraction of r's width and height. The loop scales them into
            // the seven polygon points of the bolt.
            float[,] marks = { { 0.62f, 0f }, { 0f, 0.58f }, { 0.44f, 0.58f }, { 0.32f, 1f }, { 1f, 0.38f }, { 0.56f, 0.38f }, { 0.82f, 0f } };
            PointF[] bolt = new PointF[marks.GetLength(0)];
            for (int i = 0; i < bolt.Length; i++)
            {
                bolt[i] = new PointF(r.X + marks[i, 0] * r.Width, r.Y + marks[i, 1] * r.Height);
            }
            using (SolidBrush color = new SolidBrush(Theme.Muted))
            {
                g.FillPolygon(color, bolt);
            }
        }

        static void DrawClock(Graphics g, Rectangle r)
        {
            using (Pen pen = new Pen(Theme.Muted, 1.5f))
            {
                g.DrawEllipse(pen, r);
                PointF center = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
                // Two hands from the centre: one up to 2.5 pixels below the top, one to 3 pixels
                // inside the right edge.
                g.DrawLine(pen, center, new PointF(center.X, r.Y + 2.5f));
                g.DrawLine(pen, center, new PointF(r.Right - 3f, center.Y));
            }
        }
    }

    /// <summary>
    /// A dark card with a picture on the left and tabs of news or servers on the right.
    /// </summary>
    class NewsCard : Overlay
    {
        /// <summary>
        /// One list row. A non-null Tag makes it clickable and lets it highlight. Color.Empty means
        /// no dot, and a non-empty Note is drawn right-aligned.
        /// </summary>
        public class Line
        {
            public object Tag;
            public string Text = "";
            public string Note = "";
            public Color Dot = Color.Empty;
        }

        /// <summary>
        /// Layout: the picture pane takes the left 250 pixels, and the list shows 3 rows of 30
        /// pixels starting at y = 50, so rows occupy y 50 to 139.
        /// </summary>
        const int PictureWidth = 250;
        const int ListTop = 50;
        const int RowHeight = 30;
        const int Rows = 3;

        public string PictureTitle = "";
        public string PictureText = "";
        public Image Picture;

        /// <summary>
        /// Tabs, Lines and Empty are parallel arrays indexed by the tab number.
        /// </summary>
        public readonly string[] Tabs = { "Новости", "Серверы" };
        public readonly List<Line>[] Lines = { new List<Line>(), new List<Line>() };
        public readonly string[] Empty = { "Новостей пока нет", "Сведения о серверах загружаются…" };

        /// <summary>
        /// -1 means nothing is hovered. hoverLine is a visible row index from 0 to Rows - 1, so the
        /// list item is at scroll + hoverLine.
        /// </summary>
        int hoverTab = -1;
        int hoverLine = -1;
        /// <summary>
        /// Rebuilt on each Draw. Until the first paint, TabAt finds no tab.
        /// </summary>
        readonly List<Rectangle> tabBoxes = new List<Rectangle>();

        public event Action<Line> LineClicked;

        int tab;
        public int Tab
        {
            get { return tab; }
            // The value must index Tabs, Lines and Empty. Each assignment, even of the current
            // tab, resets scroll to the top.
            set { tab = value; scroll = 0; Invalidate(); }
        }

        int scroll;

        /// <summary>
        /// Called after a list changes so the scroll still fits.
        /// </summary>
        public void Changed()
        {
            // The largest scroll is Count - Rows. Example: 5 lines allow 0 to 2. Fewer than 3
            // lines give a negative bound, and Max then makes it 0.
            scroll = Math.Max(0, Math.Min(scroll, Lines[tab].Count - Rows));
            Invalidate();
        }

        protected override void Draw(Graphics g)
        {
            Rectangle card = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath shape = Shapes.Rounded(card, 10))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(232, 20, 21, 25)))
            {
                g.FillPath(back, shape);
                // The clip keeps the picture and shading inside the rounded corners. It is reset
                // before the caption text and border are drawn.
                g.SetClip(shape);

                Rectangle pane = new Rectangle(0, 0, PictureWidth, Height);
                if (Picture != null)
                {
                    Theme.DrawCover(g, Picture, pane);
                }
                // Shading covers the lower two thirds of the picture pane. The two colours share
                // RGB and differ in alpha, 0 versus 220.
                Theme.Shade(g, new Rectangle(0, Height / 3, PictureWidth, Height - Height / 3), true,
                    Color.FromArgb(0, 8, 9, 12), Color.FromArgb(220, 8, 9, 12));
                g.ResetClip();
                Theme.Text(g, PictureTitle, Theme.Font(8.5f, "Bold"), new Rectangle(16, Height - 58, PictureWidth - 24, 18), Theme.Yellow,
                    TextFormatFlags.SingleLine);
                Theme.Text(g, PictureText, Theme.Font(14f, "Black"), new Rectangle(14, Height - 42, PictureWidth - 20, RowHeight),
                    Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

                using (Pen edge = new Pen(Theme.GlassEdge))
                {
                    g.DrawPath(edge, shape);
                }

                // Tabs are measured and placed from x = 272 with 22 pixel gaps. The active tab
                // gets a 2 pixel yellow underline one pixel below its box.
                tabBoxes.Clear();
                int x = PictureWidth + 22;
                for (int i = 0; i < Tabs.Length; i++)
                {
                    Font font = Theme.Font(10.5f, "Bold");
                    int width = TextRenderer.MeasureText(g, Tabs[i], font, Size.Empty, TextFormatFlags.NoPadding).Width;
                    Rectangle box = new Rectangle(x, 12, width, 26);
                    tabBoxes.Add(box);
                    Color ink = i == tab ? Color.White : (i == hoverTab ? Color.FromArgb(215, 215, 222) : Theme.Faint);
                    Theme.Text(g, Tabs[i], font, box, ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    if (i == tab)
                    {
                        using (SolidBrush under = new SolidBrush(Theme.Yellow))
                        {
                            g.FillRectangle(under, x, box.Bottom + 1, width, 2);
                        }
                    }
                    x += width + 22;
                }

                List<Line> shown = Lines[tab];
                int left = PictureWidth + 22;
                int right = Width - 22;
                // An empty list shows that tab's placeholder text in the first row's position.
                if (shown.Count == 0)
                {
                    Theme.Text(g, Empty[tab], Theme.Font(10f), new Rectangle(left, ListTop, right - left, RowHeight),
                        Theme.Faint, TextFormatFlags.VerticalCenter);
                }
                // Draws up to Rows items starting at the scroll offset.
                for (int row = 0; row < Rows && scroll + row < shown.Count; row++)
                {
                    Line line = shown[scroll + row];
                    Rectangle band = new Rectangle(left, ListTop + row * RowHeight, right - left, RowHeight);
                    // Only clickable rows brighten under the mouse.
                    bool hot = row == hoverLine && line.Tag != null;
                    int offset = band.X;
                    if (line.Dot != Color.Empty)
                    {
                        using (SolidBrush dot = new SolidBrush(line.Dot))
                        {
                            g.FillEllipse(dot, band.X, band.Y + band.Height / 2 - 4, 8, 8);
                        }
                        offset += 16;
                    }
                    Font font = Theme.Font(10f);
                    // The note is measured first so the main text is narrowed by the note width
                    // plus 12 pixels and ellipsized before it.
                    int noteWidth = line.Note.Length > 0 ? TextRenderer.MeasureText(g, line.Note, font).Width : 0;
                    Theme.Text(g, line.Text, font,
                        new Rectangle(offset, band.Y, band.Right - offset - noteWidth - 12, band.Height), hot ? Color.White : Color.FromArgb(205, 205, 212),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    if (noteWidth > 0)
                    {
                        Theme.Text(g, line.Note, font, new Rectangle(band.Right - noteWidth, band.Y, noteWidth, band.Height), Theme.Faint,
                            TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    }
                }
                // A scrollbar appears only when items exceed the visible rows. The handle is
                // proportional with a 16 pixel minimum. Example: with 6 items the handle is 41
                // pixels, and at scroll 3 its top is 95, so it ends at the track bottom, 136.
                if (shown.Count > Rows)
                {
                    Rectangle track = new Rectangle(Width - 10, 54, 3, 82);
                    using (SolidBrush rail = new SolidBrush(Color.FromArgb(50, 255, 255, 255)))
                    {
                        g.FillRectangle(rail, track);
                    }
                    int handle = Math.Max(16, track.Height * Rows / shown.Count);
                    int top = track.Y + (track.Height - handle) * scroll / Math.Max(1, shown.Count - Rows);
                    using (SolidBrush piece = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
                    {
                        g.FillRectangle(piece, track.X, top, track.Width, handle);
                    }
                }
            }
        }

        int LineAt(Point p)
        {
            int left = PictureWidth + 22;
            // Points left of the list or outside the three row bands miss. There is no right-hand
            // bound.
            if (p.X < left || p.Y < ListTop || p.Y >= ListTop + Rows * RowHeight)
            {
                return -1;
            }
            // Example: y = 95 gives (95 - 50) / 30 = row 1. Rows past the end of the list return
            // -1.
            int row = (p.Y - ListTop) / RowHeight;
            return scroll + row < Lines[tab].Count ? row : -1;
        }

        int TabAt(Point p)
        {
            for (int i = 0; i < tabBoxes.Count; i++)
            {
                if (tabBoxes[i].Contains(p))
                {
                    return i;
                }
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int over = TabAt(e.Location);
            int row = LineAt(e.Location);
            // The hand cursor marks inactive tabs and rows with a Tag.
            bool active = (over >= 0 && over != tab) || (row >= 0 && Lines[tab][scroll + row].Tag != null);
            Cursor = active ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered tab or row changes, not on every move.
            if (over != hoverTab || row != hoverLine)
            {
                hoverTab = over;
                hoverLine = row;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverTab = hoverLine = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int over = TabAt(e.Location);
            if (over >= 0)
            {
                // Tab hits win over rows. Clicking the active tab still resets the scroll through
                // the setter.
                Tab = over;
                return;
            }
            int row = LineAt(e.Location);
            // Rows without a Tag do not raise the event.
            if (row >= 0 && LineClicked != null && Lines[tab][scroll + row].Tag != null)
            {
                LineClicked(Lines[tab][scroll + row]);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event moves one row whatever the delta size, and a positive delta scrolls
            // up. The clamp matches Changed.
            scroll = Math.Max(0, Math.Min(Lines[tab].Count - Rows, scroll - Math.Sign(e.Delta)));
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Taking focus on mouse enter lets wheel messages, which WinForms sends to the focused
            // control, reach OnMouseWheel.
            Focus();
        }
    }

    /// <summary>
    /// A context menu drawn to match the rest of the window.
    /// </summary>
    class DarkMenu : ContextMenuStrip
    {
        /// <summary>
        /// Colour table for the professional renderer. The selected gradient begin and end both use
        /// Field, so the highlight is flat.
        /// </summary>
        class Colors : ProfessionalColorTable
        {
            static readonly Color Field = Color.FromArgb(44, 45, 52);

            public override Color ToolStripDropDownBackground { get { return Theme.Card; } }
            public override Color MenuBorder { get { return Theme.Edge; } }
            public override Color MenuItemBorder { get { return Color.FromArgb(70, 70, 78); } }
            public override Color MenuItemSelected { get { return Field; } }
            public override Color MenuItemSelectedGradientBegin { get { return Field; } }
            public override Color MenuItemSelectedGradientEnd { get { return Field; } }
            public override Color ImageMarginGradientBegin { get { return Theme.Card; } }
            public override Color ImageMarginGradientMiddle { get { return Theme.Card; } }
            public override Color ImageMarginGradientEnd { get { return Theme.Card; } }
            public override Color SeparatorDark { get { return Theme.Edge; } }
            public override Color SeparatorLight { get { return Theme.Card; } }
        }

        public DarkMenu()
        {
            Renderer = new ToolStripProfessionalRenderer(new Colors());
            BackColor = Theme.Card;
            ForeColor = Color.White;
            Font = Theme.Font(10.5f);
            ShowImageMargin = false;
            Padding = new Padding(4);
        }

        /// <summary>
        /// Adds a menu item and returns it. A null action makes a disabled, muted item that cannot
        /// be clicked.
        /// </summary>
        public ToolStripMenuItem Add(string text, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.ForeColor = Color.White;
            item.Padding = new Padding(6, 5, 6, 5);
            if (action != null)
            {
                // The anonymous delegate drops sender and event arguments and just runs the
                // action.
                item.Click += delegate { action(); };
            }
            else
            {
                item.Enabled = false;
                item.ForeColor = Theme.Muted;
            }
            Items.Add(item);
            return item;
        }
    }

    /// <summary>
    /// A borderless, draggable dark dialog with rounded corners and a centered title.
    /// </summary>
    class DarkDialog : Form
    {
        public string Title = "";
        /// <summary>
        /// Set when Theme.RoundCorners reports success. OnPaint then skips drawing its own rounded
        /// border.
        /// </summary>
        bool roundedByWindows;

        public DarkDialog(int width, int height)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(width, height);
            BackColor = Theme.Card;
            ForeColor = Color.White;
            Font = Theme.Font(10);
            DoubleBuffered = true;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // 0x00020000 is the Win32 CS_DROPSHADOW class style, which adds a drop shadow to
                // the borderless window.
                p.ClassStyle |= 0x00020000;
                return p;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            roundedByWindows = Theme.RoundCorners(this, 14);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // For WM_NCHITTEST (0x84), a client-area result (1) is turned into caption (2), so
            // dragging on the bare form moves the window. Child controls get their own hit tests.
            if (m.Msg == 0x84 && (int)m.Result == 1)
            {
                m.Result = (IntPtr)2;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Theme.Smooth(g);
            // Without system rounding, a rounded edge is drawn to outline the card.
            if (!roundedByWindows)
            {
                using (GraphicsPath card = Shapes.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 14))
                using (Pen edge = new Pen(Theme.Edge))
                {
                    g.DrawPath(edge, card);
                }
            }
            // The title is centred across the full width in a band from y 26 to 56.
            Theme.Text(g, Title, Theme.Font(12f, "Bold"), new Rectangle(0, 26, Width, 30), Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
