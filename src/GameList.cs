using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    // Owner-drawn game list: a cover thumbnail, the game's name, its developers, a favourite
    // star and an update marker. Titles missing local data are drawn greyed out.
    //
    // Covers are loaded lazily on first paint; titles without art get a placeholder tile.
    // Loaded thumbnails are kept for the list's lifetime, so returning to the list is instant.
    internal sealed class GameList : ListBox
    {
        private const int ThumbW = 42, ThumbH = 56;

        // Resolves an entry to its cover file (or null) - wired by the launcher so this
        // control doesn't need to know where art lives on disk.
        public Func<LibraryEntry, string> CoverPath;

        // Non-null entries (thumbnail loaded), null = looked up and absent, key absent = not looked up.
        private readonly Dictionary<string, Image> thumbs = new Dictionary<string, Image>();

        public Func<LibraryEntry, bool> IsFavourite;

        public GameList()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            // 5px top margin + 56px thumbnail + 5px bottom margin.
            ItemHeight = 66;
            BorderStyle = BorderStyle.None;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text1;
            // Lets the list fill its area instead of shrinking to whole rows.
            IntegralHeight = false;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        // Drops a cached thumbnail so it is loaded again on the next paint.
        public void ForgetThumb(string key)
        {
            // Removing the key, not storing null, marks it as never looked up, so the cover path
            // is resolved again. The dropped bitmap is disposed.
            if (thumbs.TryGetValue(key, out Image old)) old?.Dispose();
            thumbs.Remove(key);
            Invalidate();
        }

        // Per-entry update info (version) wired by the launcher.
        public Func<LibraryEntry, string> UpdateFor;

        private Image Thumb(LibraryEntry e)
        {
            Image img;
            if (thumbs.TryGetValue(e.Key, out img)) return img;          // null included = no art
            Image result = null;
            string path = CoverPath != null ? CoverPath(e) : null;
            if (path != null)
            {
                // Covers come in all shapes; composite onto the tile colour and fit rather
                // than squishing or cropping.
                using (Image src = ArtService.Load(path))
                    if (src != null)
                    {
                        result = new Bitmap(ThumbW, ThumbH);
                        using (Graphics g = Graphics.FromImage(result))
                        {
                            g.Clear(Theme.Panel);
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(src, Theme.Fit(src.Size, new Rectangle(0, 0, ThumbW, ThumbH)));
                        }
                    }
            }
            thumbs[e.Key] = result;   // negative results cached too - no re-scanning folders each paint
            return result;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // ListBox can ask to draw index -1, e.g. when empty; nothing to paint then.
            if (e.Index < 0 || e.Index >= Items.Count) return;
            LibraryEntry entry = (LibraryEntry)Items[e.Index];
            Graphics g = e.Graphics;
            bool sel = (e.State & DrawItemState.Selected) != 0;

            using (var bg = new SolidBrush(sel ? Theme.Select : Theme.Panel))
                g.FillRectangle(bg, e.Bounds);
            if (sel)
                using (var bar = new SolidBrush(Ui.White))
                    g.FillRectangle(bar, e.Bounds.X, e.Bounds.Y, 4, e.Bounds.Height);

            Rectangle thumb = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 5, ThumbW, ThumbH);
            Image cover = Thumb(entry);
            if (cover != null) g.DrawImage(cover, thumb);
            else Theme.DrawPlaceholder(g, thumb, entry.Title, 16f);

            // Text column starts 10px right of the thumbnail: X + 10 + 42 + 10 = X + 62.
            int textLeft = thumb.Right + 10;
            int right = e.Bounds.Right - 6;

            // Trailing markers: favourite star, then the update arrow.
            if (!entry.Missing && IsFavourite != null && IsFavourite(entry))
            {
                // Keeps title text clear of the star, drawn in the last 24px of the row.
                right -= 20;
                TextRenderer.DrawText(g, "★", Font,
                    new Rectangle(e.Bounds.Right - 24, e.Bounds.Y + 9, 20, 22),
                    sel ? Ui.SelInk : Color.Gold, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
            // Update available for this game - orange arrow.
            if (!entry.Missing && UpdateFor != null && !string.IsNullOrEmpty(UpdateFor(entry)))
            {
                // Reserves 26px for the arrow, which sits just left of the star when one is drawn
                // (Right-52) and otherwise at the edge (Right-30).
                right -= 26;
                using (Font f = UiFont.Strong(14, GraphicsUnit.Point))
                    TextRenderer.DrawText(g, "⬆", f,
                        new Rectangle(e.Bounds.Right - (IsFavourite != null && IsFavourite(entry) ? 52 : 30), e.Bounds.Y + 6, 26, 28),
                        sel ? Ui.SelInk : Ui.Orange, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);
            }

            // Text width between thumbnail and markers; e.g. Bounds.X 0, Right 400, favourite with
            // update: 394-20-26-62 = 286.
            int textWidth = right - textLeft;

            using (Font title = UiFont.Strong(10.5f, GraphicsUnit.Point))
            {
                // Rank prefix only for positive ranks, e.g. Rank 3 gives "3.  Title".
                string t = entry.Rank > 0 ? string.Format("{0}.  {1}", entry.Rank, entry.Title) : entry.Title;
                Color tc = sel ? Ui.SelInk : (entry.Missing ? Theme.Text2 : Theme.Text1);
                TextRenderer.DrawText(g, t, title,
                    new Rectangle(textLeft, e.Bounds.Y + 9, textWidth, 22), tc,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                TextRenderer.DrawText(g, entry.SubLine, Font,
                    new Rectangle(textLeft, e.Bounds.Y + 33, textWidth, 20),
                    sel ? Ui.SelInk2 : Theme.Text2,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
        }
    }
}
