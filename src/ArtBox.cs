/*
 * Supplies the picture surfaces for game artwork: a shared colour scheme with geometry helpers, a
 * box that shows an image or a fallback, a borderless full-screen viewer, and a dialog that
 * searches for a match. Theme.Fit is the aspect-preserving scaler that both ArtBox and ImageViewer
 * use. Theme.DrawPlaceholder renders the seed card that ArtBox shows when it has a title but no
 * image. MatchDialog runs ArtService.SearchAsync when it is shown and on each Search click. Once
 * DialogResult is OK, it reports either a chosen Slug or a Clear request through its properties.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    /// <summary>
    /// Colour roles map onto the Ui palette, so several roles share one value: Accent, Select, Go
    /// and Warn all return Ui.Orange, and Bg and Edge both return Ui.Blue. To change one role, edit
    /// only its getter.
    /// </summary>
    static class Theme {
        // Tile colours for seed cards: dark shell blues and oranges.
        static readonly Color[] Tiles = {
            Color.FromArgb(0, 34, 102), Color.FromArgb(204, 102, 0),
            Color.FromArgb(0, 51, 136), Color.FromArgb(170, 85, 0),
            Color.FromArgb(0, 68, 153), Color.FromArgb(136, 68, 0)
        };

        public static Color Bg { get { return Ui.Blue; } }
        public static Color Panel { get { return Ui.DarkBlue; } }  // field background
        public static Color Edge { get { return Ui.Blue; } }       // neutral outlines & buttons
        public static Color Text1 { get { return Ui.White; } }
        public static Color Text2 { get { return Ui.Grey; } }
        public static Color Accent { get { return Ui.Orange; } }   // selection
        public static Color Select { get { return Ui.Orange; } }
        public static Color Go { get { return Ui.Orange; } }
        public static Color Stop { get { return Ui.Black; } }
        public static Color Warn { get { return Ui.Orange; } }

        /// <summary>
        /// Picks the tile from the sum of the title's character codes, so a given title always gets
        /// the same tile: "Ab" sums to 65 + 98 = 163, and 163 % 6 = 1 selects the second colour.
        /// The letter is the first letter or digit after any leading blanks, and a title with none
        /// gets "?".
        /// </summary>
        public static void DrawPlaceholder(Graphics g, Rectangle r, string title, float fontSize) {
            char letter = title.TrimStart().FirstOrDefault(char.IsLetterOrDigit);
            int n = title.Sum(c => (int)c);
            Color bg = Tiles[n % Tiles.Length];
            using (var b = new SolidBrush(bg)) g.FillRectangle(b, r);
            Color ink = Ui.Flat ? Color.White : Ui.Light;
            using (var p = new Pen(ink))
                g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);
            // Blocky Amiga letterform dropped in the middle of the tile.
            string s = letter == '\0' ? "?" : letter.ToString().ToUpperInvariant();
            // Zoom is a sixth of the font size, truncated and at least 1: a fontSize of 20 gives
            // 3, 12 gives 2, and anything under 12 gives 1.
            int zoom = Math.Max(1, (int)(fontSize / 6));
            Size ms = PixelText.Measure(s, zoom);
            // Centres the measured glyph in r; integer division can leave it up to one pixel left
            // of or above the true centre.
            PixelText.Draw(g, s, r.X + (r.Width - ms.Width) / 2, r.Y + (r.Height - ms.Height) / 2, ink, zoom);
        }

        /// <summary>
        /// Returns the largest rectangle with the image's aspect ratio that fits in box, centred
        /// there; it scales up as well as down. A 320×200 image in a 100×100 box gives k = 0.3125,
        /// a size of 100×62 and a top offset of (100 − 62) / 2 = 19.
        /// </summary>
        public static Rectangle Fit(Size img, Rectangle box) {
            // A zero-sized image returns box unchanged, which also keeps the next line from
            // dividing by zero.
            if (img.Width == 0 || img.Height == 0) return box;
            float k = Math.Min((float)box.Width / img.Width, (float)box.Height / img.Height);
            int w = (int)(img.Width * k), h = (int)(img.Height * k);
            return new Rectangle(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        }
    }

    /// <summary>
    /// Shows the Image if there is one, else a seed card for PlaceholderTitle, else the Placeholder
    /// text. The two public fields are read at the next repaint, and setting them does not trigger
    /// one.
    /// </summary>
    sealed class ArtBox : Control {
        Image image;
        public string Placeholder = "";       // when there is no picture
        public string PlaceholderTitle;       // if set, draw a seed card instead
        public bool PixelArt;                  // nearest-neighbour when scaled up
        bool hover;

        public ArtBox() {
            // Self-painted and double-buffered; ResizeRedraw makes the fitted image be recomputed
            // on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text2;
        }

        /// <summary>
        /// Hidden from designer serialisation, so the forms designer does not write the image into
        /// generated code.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Image Image {
            get { return image; }
            // Invalidates so the change shows at once; null drops back to the placeholder branches
            // in OnPaint.
            set { image = value; Cursor = AmigaUi.Pointer; Invalidate(); }
        }

        /// <summary>
        /// Hover changes only the border colour and width, and only while an image is shown.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(BackColor);
            var r = ClientRectangle;
            if (image != null) {
                // Inset by 2 pixels so the picture stays clear of the border, which is 2 pixels
                // wide while hovered.
                var dest = Theme.Fit(image.Size, Rectangle.Inflate(r, -2, -2));
                // Nearest-neighbour is used only for pixel art drawn at its own width or larger;
                // any shrinking uses bicubic.
                g.InterpolationMode = PixelArt && dest.Width >= image.Width
                    ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(image, dest);
            } else if (PlaceholderTitle != null) {
                // The font size passed on is a fifth of the box height, but at least 12, so short
                // boxes still get a zoom of 2.
                Theme.DrawPlaceholder(g, Rectangle.Inflate(r, -2, -2), PlaceholderTitle,
                    Math.Max(12f, r.Height / 5f));
            } else {
                TextRenderer.DrawText(g, Placeholder, Font, r, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }
            using (var p = new Pen(hover && image != null ? Theme.Accent : Theme.Edge, hover && image != null ? 2 : 1))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>Full-screen picture viewer with arrow-key browsing.</summary>
    sealed class ImageViewer : Form {
        /// <summary>
        /// Holds the caller's list itself, not a copy; Step keeps index within 0 to Count − 1.
        /// </summary>
        readonly System.Collections.Generic.List<Image> images;
        readonly string caption;
        int index;

        /// <summary>
        /// start is used as given and OnPaint indexes with it directly, so it must already be a
        /// valid index. KeyPreview lets the form's KeyDown handler see keys first.
        /// </summary>
        public ImageViewer(System.Collections.Generic.List<Image> images, int start, string caption) {
            this.images = images;
            this.caption = caption;
            index = start;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Ui.Black;
            KeyPreview = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            KeyDown += (_, e) => {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) Close();
                else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageDown) Step(1);
                else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Up || e.KeyCode == Keys.PageUp) Step(-1);
            };
            // A right click always steps back, even with a single image, where it only repaints
            // the same one. With more than one image, other clicks in the outer fifth on either
            // side browse, and clicks anywhere else close.
            MouseClick += (_, e) => {
                if (e.Button == MouseButtons.Right) Step(-1);
                else if (images.Count > 1 && e.X > Width * 0.8) Step(1);
                else if (images.Count > 1 && e.X < Width * 0.2) Step(-1);
                else Close();
            };
            // Scrolling the wheel toward the user (negative Delta) moves forward.
            MouseWheel += (_, e) => Step(e.Delta < 0 ? 1 : -1);
        }

        void Step(int d) {
            // Adding Count before the modulo keeps the left operand non-negative, because C# %
            // keeps the sign: at index 0 of 5, stepping back gives (0 − 1 + 5) % 5 = 4.
            index = (index + d + images.Count) % images.Count;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            var img = images[index];
            // Leaves 40-pixel side margins, 30 above and 60 below, where the caption strip at
            // Height − 50 is drawn.
            var area = new Rectangle(40, 30, Width - 80, Height - 90);
            var dest = Theme.Fit(img.Size, area);
            if (dest.Width > img.Width) {
                // only exact integer zoom for small images, keeps pixels crisp
                int k = Math.Max(1, Math.Min(area.Width / img.Width, area.Height / img.Height));
                if (k >= 2) dest = Theme.Fit(img.Size, new Rectangle(
                    area.X + (area.Width - img.Width * k) / 2,
                    area.Y + (area.Height - img.Height * k) / 2,
                    img.Width * k, img.Height * k));
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
            } else {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            }
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(img, dest);
            string label = images.Count > 1
                ? string.Format("{0}   ·   {1} / {2}   ·   ← → to browse, Esc to close", caption, index + 1, images.Count)
                : caption + "   ·   Esc to close";
            TextRenderer.DrawText(g, label, UiFont.Text(11f), new Rectangle(0, Height - 50, Width, 40), Theme.Text2,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>Lets the user search the game database for the right artwork match.</summary>
    sealed class MatchDialog : Form {
        /// <summary>
        /// Set only by Pick; it stays null when the dialog ends through No artwork or Cancel.
        /// </summary>
        public string Slug { get; private set; }
        /// <summary>
        /// True only after No artwork, so an OK result carries either this flag or a Slug.
        /// </summary>
        public bool Clear { get; private set; }
        readonly TextBox query = new TextBox();
        readonly ListBox results = new ListBox();
        readonly Label info = new Label();

        /// <summary>
        /// title only pre-fills the query box.
        /// </summary>
        public MatchDialog(string title) {
            Text = "Find artwork";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text1;
            Font = UiFont.Text(9.75f);
            Cursor = AmigaUi.Pointer;
            ClientSize = new Size(520, 430);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // Column 0 stretches and column 1 sizes to the Search button; row 2, the results list,
            // takes whatever height the other rows leave.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(14) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var lbl = new Label { Text = "Search the OpenRetro game database for:", AutoSize = true, ForeColor = Theme.Text2, Margin = new Padding(3, 0, 3, 6) };
            root.Controls.Add(lbl, 0, 0); root.SetColumnSpan(lbl, 2);
            query.Text = title;
            query.Dock = DockStyle.Fill;
            query.BackColor = Theme.Panel; query.ForeColor = Theme.Text1; query.BorderStyle = BorderStyle.FixedSingle;
            root.Controls.Add(query, 0, 1);
            // Each click starts a new search; any earlier one still running discards its hits when
            // it finishes.
            var go = Btn("Search", Theme.Edge); go.Click += async (_, __) => await Search();
            root.Controls.Add(go, 1, 1);

            results.Dock = DockStyle.Fill;
            results.BackColor = Theme.Panel; results.ForeColor = Theme.Text1; results.BorderStyle = BorderStyle.None;
            results.IntegralHeight = false;
            results.Margin = new Padding(3, 8, 3, 8);
            results.DoubleClick += (_, __) => Pick();
            root.Controls.Add(results, 0, 2);
            root.SetColumnSpan(results, 2);

            // RightToLeft flow places the first control added at the right edge, so "Use this"
            // sits far right and the info label lands leftmost.
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var ok = Btn("Use this", Theme.Go);
            ok.Click += (_, __) => Pick();
            var cancel = Btn("Cancel", Theme.Edge);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            var none = Btn("No artwork", Theme.Edge);
            // Reports OK with Clear set and leaves Slug untouched.
            none.Click += (_, __) => { Clear = true; DialogResult = DialogResult.OK; };
            info.AutoSize = true;
            info.ForeColor = Theme.Text2;
            info.Margin = new Padding(3, 12, 12, 3);
            row.Controls.AddRange(new Control[] { ok, cancel, none, info });
            root.Controls.Add(row, 0, 3);
            root.SetColumnSpan(row, 2);

            // Enter runs a search rather than accepting a hit; Escape cancels.
            AcceptButton = go; CancelButton = cancel;
            // Searches once as soon as the dialog appears, using the pre-filled title.
            Shown += async (_, __) => await Search();
        }

        /// <summary>
        /// Counts the searches started; each call keeps its own number so it can tell afterwards
        /// whether a newer one began.
        /// </summary>
        int searches;
        async System.Threading.Tasks.Task Search() {
            info.Text = "Searching…";
            // Old results are cleared before the await, so the list stays empty until the new hits
            // arrive; hits of a search that a newer one has replaced are dropped.
            results.Items.Clear();
            int mine = ++searches;
            var hits = await ArtService.SearchAsync(query.Text.Trim());
            // When searches overlap, the earlier one returns here without touching the list or
            // label, and "Searching…" stays until the later one finishes.
            if (mine != searches) return;
            foreach (var h in hits) results.Items.Add(h);
            // Each hit is listed by its Title property.
            results.DisplayMember = "Title";
            // Pre-selecting the first hit lets "Use this" work without a click.
            if (results.Items.Count > 0) results.SelectedIndex = 0;
            info.Text = hits.Count == 0 ? "Nothing found — try fewer words." : string.Format("{0} found", hits.Count);
        }

        void Pick() {
            // If nothing is selected, or the item is not a Hit, the dialog stays open.
            var hit = results.SelectedItem as ArtService.Hit;
            if (hit == null) return;
            Slug = hit.Slug;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shared button factory: borderless flat buttons with white text and a 96×32 minimum size;
        /// AmigaUi.StyleButton runs after these settings.
        /// </summary>
        static Button Btn(string text, Color c) {
            var b = new Button { Text = text, AutoSize = true, MinimumSize = new Size(96, 32), FlatStyle = FlatStyle.Flat,
                BackColor = c, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Margin = new Padding(6, 3, 0, 3) };
            AmigaUi.StyleButton(b);
            return b;
        }
    }
}
