using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>
    /// The attract mode: a full-screen demo loop showing one random game after another with
    /// PRESS FIRE TO PLAY. Fire plays the game shown; any other input ends the loop.
    /// </summary>
    internal sealed class AttractForm : Form
    {
        readonly MainForm main;
        readonly AppSettings settings;
        readonly IList<LibraryEntry> library;
        readonly Random rng = new Random();
        readonly Timer timer = new Timer { Interval = 500 };
        LibraryEntry shown;
        Image picture;
        int ticks;

        /// <summary>
        /// The next game to show or play: any entry with files except the previous one, unless it
        /// is the only one; null when no entry has files.
        /// </summary>
        public static LibraryEntry Next(IList<LibraryEntry> library, Random rng, LibraryEntry previous)
        {
            List<LibraryEntry> pool = library.Where(e => !e.Missing).ToList();
            if (pool.Count > 1) pool.Remove(previous);
            return pool.Count == 0 ? null : pool[rng.Next(pool.Count)];
        }

        public AttractForm(MainForm main, AppSettings settings, IList<LibraryEntry> library)
        {
            this.main = main;
            this.settings = settings;
            this.library = library;
            Text = "Attract mode";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.FromControl(main).Bounds;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.Black;
            DoubleBuffered = true;
            ShowNext();
            // Half-second ticks blink the prompt; every 8 seconds the next game comes on.
            timer.Tick += (_, __) =>
            {
                if (main.GameRunning) return;
                if (++ticks % 16 == 0) ShowNext();
                Invalidate();
            };
            timer.Start();
            MouseClick += (_, __) => Close();
            FormClosed += (_, __) => { timer.Dispose(); picture?.Dispose(); };
        }

        void ShowNext()
        {
            shown = Next(library, rng, shown);
            picture?.Dispose();
            picture = null;
            if (shown == null) return;
            // A screenshot when there is one (with screenshots on), else the cover.
            string shot = settings.BigPictureShots ? ArtService.ShotFiles(settings, shown.Title, 8).FirstOrDefault() : null;
            picture = ArtService.Load(shot ?? ArtService.CoverFile(settings, shown.Title));
            Invalidate();
        }

        public void Pad(PadCommand cmd)
        {
            if (cmd == PadCommand.Accept || cmd == PadCommand.Start) Play();
            else Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter || keyData == Keys.Space) Play();
            else Close();
            return true;
        }

        void Play()
        {
            LibraryEntry e = shown;
            Close();
            if (e != null) main.PlayFromBigPicture(e, false);
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            int w = ClientSize.Width, h = ClientSize.Height;
            if (picture != null) g.DrawImage(picture, Theme.Fit(picture.Size, new Rectangle(w / 10, h / 12, w * 8 / 10, h * 6 / 10)));
            var centre = new StringFormat { Alignment = StringAlignment.Center };
            using (var big = UiFont.Display(h / 18f, GraphicsUnit.Pixel))
            using (var text = UiFont.Text(h / 36f, GraphicsUnit.Pixel))
            using (var orange = new SolidBrush(AmigaUi.Orange))
            {
                if (shown != null)
                {
                    g.DrawString(shown.Title, big, Brushes.White, new RectangleF(0, h * 71 / 100, w, big.Height * 1.2f), centre);
                    g.DrawString(shown.SubLine, text, Brushes.LightGray, new RectangleF(0, h * 71 / 100 + big.Height * 1.3f, w, text.Height * 1.2f), centre);
                }
                if (ticks % 2 == 0) g.DrawString("PRESS FIRE TO PLAY", big, orange, new RectangleF(0, h * 85 / 100, w, big.Height * 1.2f), centre);
            }
        }
    }
}
