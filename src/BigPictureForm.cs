/*
 * Shows a full-screen, pad-driven browser over the main window's game lists. Pad, ProcessCmdKey
 * and the mouse handlers all end in MoveTo, SwitchList, Search or calls back into the MainForm.
 * The current list, the search text and the selection live in shared fields. Reload rebuilds them,
 * and MoveTo keeps the visible rows and the picture slideshow in step with the selection. A 50 ms
 * timer advances a frame counter that drives the picture rotation, the backdrop animation and the
 * idle switch to attract mode. OnPaint draws everything from that state and records poster boxes
 * so mouse clicks can map back to list indexes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Full-screen mode for the pad and the TV: the current list as a grid of posters on the
    /// theme's backdrop, the selected game's details and pictures beside it.
    /// </summary>
    internal sealed class BigPictureForm : Form
    {
        /// <summary>
        /// The grid is five posters wide. Up and Down, the row arithmetic in MoveTo and the painted
        /// layout all step by this count.
        /// </summary>
        const int Cols = 5;
        /// <summary>
        /// There are 37 characters, so the board has rows of 13, 13 and 11. PadSearch refuses any
        /// move that would leave the string.
        /// </summary>
        const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 ";   // the search's letter board, 13 a row
        readonly MainForm main;
        readonly AppSettings settings;
        /// <summary>
        /// At 20 ticks a second, a picEvery of 60 ticks shows each screenshot for 3 seconds.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 50 };
        /// <summary>
        /// The ball is redrawn pixel by pixel whenever the Boing scene paints, and is disposed when
        /// the form closes.
        /// </summary>
        readonly Bitmap ball = new Bitmap(64, 64);
        /// <summary>
        /// Covers are cached per entry, including null results, so a game without a cover is not
        /// searched for again on every paint. The cache is emptied on each Reload and on close.
        /// </summary>
        readonly Dictionary<LibraryEntry, Image> covers = new Dictionary<LibraryEntry, Image>();
        /// <summary>
        /// The poster boxes from the last paint, each paired with its index in games, are used by
        /// HitAt.
        /// </summary>
        readonly List<(Rectangle Box, int Index)> hits = new List<(Rectangle, int)>();
        List<ViewItem> views = new List<ViewItem>();
        List<LibraryEntry> games = new List<LibraryEntry>();
        /// <summary>
        /// sel indexes games, and firstRow is the top visible grid row. frame counts timer ticks.
        /// picIndex indexes pics, which change every picEvery ticks. letter is the highlighted
        /// position in Letters.
        /// </summary>
        int sel, firstRow, frame, picIndex, picEvery = 60, letter;
        string search = "";
        /// <summary>
        /// While this is true, pad commands go to PadSearch and typed letters go into the search.
        /// </summary>
        bool picking;
        /// <summary>
        /// The entry the current pics belong to. MoveTo compares it with the selection so pictures
        /// are loaded only when the game changes.
        /// </summary>
        LibraryEntry picsOf;
        BpTheme theme;
        Image titleArt, shot;
        List<string> pics = new List<string>();
        string status = "";
        /// <summary>
        /// Every input updates this through Touch, and Tick compares it with the 3-minute idle
        /// limit.
        /// </summary>
        DateTime lastInput = DateTime.Now;
        AttractForm attract;

        public BigPictureForm(MainForm main, AppSettings settings)
        {
            this.main = main;
            this.settings = settings;
            Text = "Big Picture";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.Manual;
            // The form covers the whole screen of the monitor that shows the main window.
            Bounds = Screen.FromControl(main).Bounds;
            BackColor = Color.Black;
            DoubleBuffered = true;
            // The theme is set before Reload, because painting reads theme colours.
            SetTheme(BpTheme.Get(settings.BigPictureTheme));
            // The form is unsubscribed in FormClosed so the main window stops calling into a
            // closed form.
            main.StatusShown += OnStatus;
            timer.Tick += (_, __) => Tick();
            timer.Start();
            FormClosed += (_, __) =>
            {
                main.StatusShown -= OnStatus;
                timer.Dispose();
                ball.Dispose();
                attract?.Close();
                DropImages();
                titleArt?.Dispose();
                shot?.Dispose();
                // On close, the game that was selected is shown in the main window, unless it is
                // missing.
                if (Selected != null && !Selected.Missing) main.ShowGame(Selected);
            };
            // A double click also raises MouseClick for its first click, so the poster is selected
            // before the double-click handler plays it.
            MouseClick += (_, e) => { int i = HitAt(e.Location); if (i >= 0) { Touch(); MoveTo(i); } };
            MouseDoubleClick += (_, e) => { if (HitAt(e.Location) >= 0) Pad(PadCommand.Accept); };
            Reload();
        }

        /// <summary>
        /// This is null when the list is empty or when sel is -1, which SwitchList sets before
        /// reloading.
        /// </summary>
        LibraryEntry Selected => sel >= 0 && sel < games.Count ? games[sel] : null;

        void OnStatus(string text) { status = text; Invalidate(); }

        /// <summary>Rebuilds the lists and the current one, keeping the selected game.</summary>
        public void Reload()
        {
            // The selection is captured before games is replaced. If the game is not in the new
            // list, IndexOf gives -1 and MoveTo clamps to the first poster.
            LibraryEntry was = Selected;
            views = Lists();
            // If the stored list no longer exists or is now empty, the "all" list is used instead.
            if (!views.Any(v => v.Key == settings.View)) settings.View = "all";
            games = GameSearch.Filter(main.ViewEntries(settings.View), search, main.GenreLine);
            DropImages();
            picsOf = null;   // pictures taken in a game show on the way back
            // The scroll position starts at the top, and MoveTo then scrolls just far enough to
            // show the selection.
            firstRow = 0;
            MoveTo(was != null ? games.IndexOf(was) : 0);
        }

        /// <summary>Back from a game: that game is selected again.</summary>
        public void GameEnded(LibraryEntry e)
        {
            Reload();
            // The game is selected again explicitly, since it may not have been the selection when
            // Reload ran. Touch then restarts the idle timer so attract mode does not start
            // straight away.
            if (games.Contains(e)) MoveTo(games.IndexOf(e));
            Touch();
        }

        public void StartAttract()
        {
            if (attract != null || main.GameRunning) return;
            // All returns true for an empty library too, so attract mode needs at least one entry
            // that is not missing.
            if (main.Library.Entries.All(e => e.Missing)) return;
            attract = new AttractForm(main, settings, main.Library.Entries);
            // Clearing the field lets StartAttract and Tick start attract mode again, and Touch
            // delays the next idle start.
            attract.FormClosed += (_, __) => { attract = null; Touch(); };
            attract.Show();
            attract.Activate();
        }

        public void Pad(PadCommand cmd)
        {
            Touch();
            if (picking) { PadSearch(cmd); return; }
            LibraryEntry e = Selected;
            switch (cmd)
            {
                case PadCommand.Left: MoveTo(sel - 1); break;
                case PadCommand.Right: MoveTo(sel + 1); break;
                // MoveTo clamps the result. For example, Up from index 2 asks for -3 and lands on
                // 0.
                case PadCommand.Up: MoveTo(sel - Cols); break;
                case PadCommand.Down: MoveTo(sel + Cols); break;
                // A page is the number of visible rows times 5 posters.
                case PadCommand.PageUp: MoveTo(sel - Cols * VisibleRows); break;
                case PadCommand.PageDown: MoveTo(sel + Cols * VisibleRows); break;
                case PadCommand.PrevList: SwitchList(-1); break;
                case PadCommand.NextList: SwitchList(1); break;
                case PadCommand.Accept:
                case PadCommand.Start:
                    // The "new:get" entry starts a new-release check instead of a game, and the
                    // returned task is not awaited.
                    if (e?.Key == "new:get") _ = main.CheckNewReleases(false);
                    else if (e != null) main.PlayFromBigPicture(e, false);
                    break;
                case PadCommand.Continue: if (e != null && !e.Missing) main.PlayFromBigPicture(e, true); break;
                case PadCommand.Pictures: if (e != null) { main.ToggleFavourite(e); Invalidate(); } break;
                case PadCommand.Random: main.PlayRandom(games); break;
                case PadCommand.BigPicture: StartAttract(); break;
                case PadCommand.Music: picking = true; Invalidate(); break;   // the pad's Back / Select button
                // The first Back clears an active search, and only a second Back closes the form.
                case PadCommand.Back: if (search.Length > 0) Search(""); else Close(); break;
            }
        }

        // The letter board: the d-pad moves, A picks, B deletes (and leaves on empty), X is done.
        void PadSearch(PadCommand cmd)
        {
            // Up and Down move one board row of 13. From letter 30, Down asks for 43, which is
            // past 36, so the highlight stays. Left from 13 goes to 12, the end of the row above.
            int step = cmd == PadCommand.Left ? -1 : cmd == PadCommand.Right ? 1 : cmd == PadCommand.Up ? -13 : cmd == PadCommand.Down ? 13 : 0;
            if (letter + step >= 0 && letter + step < Letters.Length) letter += step;
            if (cmd == PadCommand.Accept) Search(search + Letters[letter]);
            else if (cmd == PadCommand.Back && search.Length > 0) Search(search.Substring(0, search.Length - 1));
            else if (cmd == PadCommand.Back || cmd == PadCommand.Continue) picking = false;
            Invalidate();
        }

        /// <summary>
        /// Each change re-filters the list at once, so results narrow letter by letter.
        /// </summary>
        void Search(string text) { search = text; Reload(); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            PadCommand cmd;
            // Keys.A to Keys.Z, D0 to D9 and Space share their values with the uppercase ASCII
            // characters, so the cast below yields the typed character. A key with a modifier held
            // has extra bits set, falls outside these ranges and goes to the switch.
            if (picking && (keyData >= Keys.A && keyData <= Keys.Z || keyData >= Keys.D0 && keyData <= Keys.D9 || keyData == Keys.Space))
            {
                Touch();
                Search(search + (char)keyData);
                return true;
            }
            switch (keyData)
            {
                case Keys.Left: cmd = PadCommand.Left; break;
                case Keys.Right: cmd = PadCommand.Right; break;
                case Keys.Up: cmd = PadCommand.Up; break;
                case Keys.Down: cmd = PadCommand.Down; break;
                case Keys.PageUp: cmd = PadCommand.PageUp; break;
                case Keys.PageDown: cmd = PadCommand.PageDown; break;
                // Shift+Tab arrives as one combined value, so it is matched before the plain Tab.
                case Keys.Tab | Keys.Shift: cmd = PadCommand.PrevList; break;
                case Keys.Tab: cmd = PadCommand.NextList; break;
                case Keys.Enter: cmd = picking ? PadCommand.Continue : PadCommand.Accept; break;
                case Keys.C: cmd = PadCommand.Continue; break;
                case Keys.F: cmd = PadCommand.Pictures; break;
                case Keys.R: cmd = PadCommand.Random; break;
                case Keys.D: cmd = PadCommand.BigPicture; break;
                case Keys.S: cmd = PadCommand.Music; break;
                case Keys.M: Touch(); main.MusicButton(); return true;
                // In search mode these keys reach PadSearch as Back, so Backspace deletes a
                // letter.
                case Keys.Escape: case Keys.Back: case Keys.F11: cmd = PadCommand.Back; break;
                case Keys.T:
                    Touch();
                    // Themes cycle in order and wrap round. If the current theme is not in the
                    // array, IndexOf gives -1 and the first theme is picked.
                    SetTheme(BpTheme.All[(Array.IndexOf(BpTheme.All, theme) + 1) % BpTheme.All.Length]);
                    return true;
                case Keys.F1: Touch(); main.ShowAbout(); return true;
                default: return base.ProcessCmdKey(ref msg, keyData);
            }
            Pad(cmd);
            return true;
        }

        // Empty lists are left out; the ones not counted (Top 100, new releases) stay.
        List<ViewItem> Lists() => main.ViewList().Where(v => v.Count != 0).ToList();

        void Touch() => lastInput = DateTime.Now;

        void SwitchList(int step)
        {
            // Counts may have changed since the last reload (a new favourite).
            views = Lists();
            // With every list empty there is nothing to switch to.
            if (views.Count == 0) return;
            int i = views.FindIndex(v => v.Key == settings.View);
            // The index wraps both ways. With 4 lists, step 1 from index 3 gives (3 + 1 + 4) % 4 =
            // 0, and step -1 from 0 gives 3.
            settings.View = views[(i + step + views.Count) % views.Count].Key;
            settings.Save();
            // With sel at -1 Reload finds no selected game, so the new list opens at its first
            // poster.
            sel = -1;
            Reload();
        }

        async void SetTheme(BpTheme t)
        {
            theme = t;
            // The settings are written only when the theme actually changes.
            if (settings.BigPictureTheme != t.Key) { settings.BigPictureTheme = t.Key; settings.Save(); }
            titleArt?.Dispose();
            titleArt = BpTheme.LoadTitle(settings, t);
            Invalidate();
            // A title screen not yet cached is fetched once and shown when it arrives.
            if (titleArt == null && await BpTheme.FetchTitleAsync(settings, t) && theme == t && !IsDisposed)
            {
                titleArt = BpTheme.LoadTitle(settings, t);
                Invalidate();
            }
        }

        void MoveTo(int i)
        {
            // With no games, sel is 0 but Selected is still null, because the count is 0.
            if (games.Count == 0) { sel = 0; Invalidate(); return; }
            sel = Math.Max(0, Math.Min(games.Count - 1, i));
            // Scrolling is the minimum needed. With 3 visible rows and firstRow 0, selecting index
            // 17 (row 3) sets firstRow to 1.
            if (sel / Cols < firstRow) firstRow = sel / Cols;
            if (sel / Cols >= firstRow + VisibleRows) firstRow = sel / Cols - VisibleRows + 1;
            // Reload sets picsOf to null, so the pictures are rebuilt even when the same game
            // stays selected.
            if (Selected != picsOf) LoadPictures();
            Invalidate();
        }

        void LoadPictures()
        {
            // picsOf is updated first, so the next MoveTo to the same game does not reload.
            LibraryEntry e = picsOf = Selected;
            pics = new List<string>();
            picIndex = 0;
            if (e != null && !e.Missing)
            {
                // A recorded preview clip plays at its own speed; otherwise the screenshots take
                // turns every 3 seconds.
                string clip = Previews.ClipFolder(settings, e.Title);
                // Clip frames are ordered by file name, which sets the playback order.
                if (settings.BigPictureVideo && Directory.Exists(clip)) pics = Directory.GetFiles(clip, "*.png").OrderBy(f => f).ToList();
                // The ticks per clip frame are 1000 / ClipFps / 50. At 10 frames a second that is
                // 2 ticks. This is computed before the screenshot fallback, so screenshots keep 60
                // ticks.
                picEvery = pics.Count > 0 ? 1000 / Previews.ClipFps / timer.Interval : 60;
                if (pics.Count == 0 && settings.BigPictureShots) pics = ArtService.ShotFiles(settings, e.Title, 8);
            }
            // This runs even with no pictures, so the previous game's picture is disposed and
            // cleared.
            ShowPicture();
        }

        void ShowPicture()
        {
            // The old image is disposed before it is replaced, because only this field holds it.
            shot?.Dispose();
            shot = pics.Count > 0 ? ArtService.Load(pics[picIndex]) : null;
            Invalidate();
        }

        void DropImages()
        {
            // Entries can hold null, because games without covers are cached as null.
            foreach (Image im in covers.Values) im?.Dispose();
            covers.Clear();
        }

        void Tick()
        {
            // Nothing moves behind a running game.
            if (main.GameRunning || !Visible) return;
            frame++;
            // A single picture is never reloaded. The modulo on the tick count spaces the changes
            // picEvery ticks apart.
            if (pics.Count > 1 && frame % picEvery == 0)
            {
                picIndex = (picIndex + 1) % pics.Count;
                ShowPicture();
            }
            // Only the animated Workbench scene repaints every tick. Other themes repaint only on
            // input or state changes.
            if (settings.BigPictureEffects && theme.Scene == SceneKind.Workbench) Invalidate();
            // Attract mode starts only while this form has focus, for example not while a dialog
            // is open over it.
            if (settings.AttractWhenIdle && attract == null && ActiveForm == this && DateTime.Now - lastInput > TimeSpan.FromMinutes(3))
                StartAttract();
        }

        // ---- layout and painting ----
        Rectangle Grid => new Rectangle(ClientSize.Width / 24, ClientSize.Height / 8, ClientSize.Width * 7 / 12, ClientSize.Height * 3 / 4);
        /// <summary>
        /// Posters split the width across 5 columns with 20-pixel gaps and are 4:3 tall. At 1120
        /// wide that gives (1120 - 120) / 5 = 200 by 266.
        /// </summary>
        Size Poster => new Size((Grid.Width - 20 * (Cols + 1)) / Cols, (Grid.Width - 20 * (Cols + 1)) / Cols * 4 / 3);
        /// <summary>
        /// With the example above, (810 - 20) / 286 = 2 rows. At least one row is always shown.
        /// </summary>
        int VisibleRows => Math.Max(1, (Grid.Height - 20) / (Poster.Height + 20));

        /// <summary>
        /// The index of the first poster box under the point, or -1 when there is none.
        /// </summary>
        int HitAt(Point p) => hits.Where(h => h.Box.Contains(p)).Select(h => h.Index).DefaultIfEmpty(-1).First();

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            int w = ClientSize.Width, h = ClientSize.Height;
            // The backdrop is painted first, and everything after it draws on top.
            PaintBackdrop(g, w, h);

            // Font sizes follow the screen height. At 1080 pixels, the heading is 36 pixels and
            // the body text is 22.5.
            using (var big = UiFont.Display(h / 30f, GraphicsUnit.Pixel))
            using (var text = UiFont.Text(h / 48f, GraphicsUnit.Pixel))
            using (var accent = new SolidBrush(theme.Accent))
            using (var ink = new SolidBrush(Color.Gainsboro))
            using (var white = new SolidBrush(Color.White))
            {
                // The list's name, with the buttons that change it.
                ViewItem view = views.FirstOrDefault(v => v.Key == settings.View);
                g.DrawString("◄ LB    " + (view?.ToString() ?? "") + "    RB ►" + (search.Length > 0 ? "    Search: " + search : ""), big, accent, Grid.X, h / 40);

                // The pane behind the posters, then the posters of the visible rows.
                Rectangle grid = Grid;
                Size p = Poster;
                using (var pane = new SolidBrush(Color.FromArgb(170, theme.Inside)))
                    g.FillRectangle(pane, grid.X, grid.Y, grid.Width, VisibleRows * (p.Height + 20) + 20);
                // The hit boxes are rebuilt on every paint, so clicks always match what is shown.
                hits.Clear();
                // Only posters from firstRow through the last visible row are drawn and made
                // clickable.
                for (int i = firstRow * Cols; i < Math.Min(games.Count, (firstRow + VisibleRows) * Cols); i++)
                {
                    int row = i / Cols - firstRow, col = i % Cols;
                    var box = new Rectangle(grid.X + 20 + col * (p.Width + 20), grid.Y + 20 + row * (p.Height + 20), p.Width, p.Height);
                    hits.Add((box, i));
                    PaintPoster(g, games[i], box, text, i == sel);
                }
                if (games.Count == 0) g.DrawString("No games in this list.", big, white, grid.X + 20, grid.Y + 20);

                // The selected game: title, sub-line, genres, then its picture.
                LibraryEntry e = Selected;
                // The detail column sits right of the grid with a w/24 right margin. At 1920 wide
                // it starts at 1264 and is 576 wide.
                var info = new Rectangle(grid.Right + w / 30, grid.Y, w - grid.Right - w / 30 - w / 24, grid.Height);
                if (e != null)
                {
                    string title = (main.IsFavourite(e) ? "★ " : "") + e.Title;
                    // The text is measured at the column width so long titles wrap, and the next
                    // line starts below the wrapped height.
                    SizeF ts = g.MeasureString(title, big, info.Width);
                    g.DrawString(title, big, white, new RectangleF(info.X, info.Y, info.Width, ts.Height));
                    int y = info.Y + (int)ts.Height + 8;
                    // Missing games show no genre line.
                    string sub = e.SubLine + (e.Missing ? "" : "\n" + main.GenreLine(e));
                    SizeF ss = g.MeasureString(sub, text, info.Width);
                    g.DrawString(sub, text, ink, new RectangleF(info.X, y, info.Width, ss.Height));
                    y += (int)ss.Height + 16;
                    // A running clip or screenshot takes the place of the cover.
                    Image pic = shot ?? Cover(e);
                    if (pic != null) g.DrawImage(pic, Theme.Fit(pic.Size, new Rectangle(info.X, y, info.Width, info.Bottom - y)));
                }

                // The search's letter board over the bottom of the posters, the chosen letter lit.
                if (picking)
                {
                    // The glyph scale fills about half a cell. A cell of 86 pixels gives scale 5,
                    // so a 40-pixel letter. The board is four cells tall: one for the search line
                    // and three for the letters.
                    int cell = grid.Width / 13, scale = Math.Max(1, cell / 16), top = grid.Bottom - 4 * cell;
                    using (var pane = new SolidBrush(Color.FromArgb(255, theme.Inside))) g.FillRectangle(pane, grid.X, top, grid.Width, 4 * cell);
                    AmigaFont.Draw(g, "SEARCH: " + search + "_", grid.X + cell / 4, top + cell / 4, theme.Accent2, scale);
                    for (int i = 0; i < Letters.Length; i++)
                    {
                        // The + 1 skips the cell row used by the search line.
                        int x = grid.X + i % 13 * cell, y = top + (i / 13 + 1) * cell;
                        if (i == letter) g.FillRectangle(accent, x + 2, y + 2, cell - 4, cell - 4);
                        // Each letter is centred in its cell using its 8 * scale size.
                        AmigaFont.Draw(g, Letters[i].ToString(), x + (cell - 8 * scale) / 2, y + (cell - 8 * scale) / 2, Color.White, scale);
                    }
                }

                // The bottom line: the buttons, then the launcher's last message.
                g.DrawString(KeyLine, text, ink, Grid.X, h - h / 12);
                g.DrawString(status, text, white, Grid.X, h - h / 12 + text.Height + 4);
            }
        }

        /// <summary>
        /// The scroller reuses this text, so it always lists the keys for the current mode.
        /// </summary>
        string KeyLine => picking
            ? "d-pad + A / type: letter   B / Backspace delete   X / Enter done   B on empty: leave the search"
            : "A / Enter play   X / C continue   Y / F favourite   B / Esc back   LB RB / Tab lists   Back / S search   R random   D attract   T theme: " + theme.Name;

        void PaintBackdrop(Graphics g, int w, int h)
        {
            var all = new Rectangle(0, 0, w, h);
            if (titleArt != null)
            {
                // The title screen fills the screen, softened by the theme's dark colour.
                g.DrawImage(titleArt, all);
                // A semi-transparent layer of the theme's dark colour keeps text readable over the
                // title art.
                using (var soft = new SolidBrush(Color.FromArgb(150, theme.Back1))) g.FillRectangle(soft, all);
            }
            else
                using (var back = new LinearGradientBrush(all, theme.Back1, theme.Back2, 90f)) g.FillRectangle(back, all);
            if (!settings.BigPictureEffects || theme.Scene != SceneKind.Workbench) return;
            // Stars drifting left, and copper bars swinging up and down behind everything.
            var rnd = new Random(7);
            for (int i = 0; i < 120; i++)
            {
                // Speed is 1, 2 or 3. The fastest stars are also the largest and white.
                int speed = 1 + i % 3;
                // In C#, % keeps the sign of a negative result, so negative values are wrapped
                // back. With w 1000, a start of 100, frame 100 and speed 2, 100 - 400 is -300,
                // which is drawn at 700.
                int x = (rnd.Next(w) - frame * speed * 2) % w;
                g.FillRectangle(speed == 3 ? Brushes.White : Brushes.Gray, x < 0 ? x + w : x, rnd.Next(h), speed, speed);
            }
            for (int i = 0; i < (theme.Copper?.Length ?? 0); i++)
            {
                // Each bar swings h/3 above and below the middle. i * 0.8 offsets the bars' phases
                // so they do not overlap.
                int y = (int)(h / 2 + Math.Sin(frame / 20.0 + i * 0.8) * h / 3);
                var bar = new Rectangle(0, y, w, h / 40);
                using (var b = new LinearGradientBrush(bar, Color.FromArgb(0, theme.Copper[i]), theme.Copper[i], 90f))
                {
                    // The gradient runs from transparent to the bar colour. The triangular blend
                    // peaks at the centre, so each bar fades out at both edges.
                    b.SetBlendTriangularShape(0.5f);
                    g.FillRectangle(b, bar);
                }
            }
            // The Boing Ball bounces across the screen, its red and white checks rolling with it.
            if (theme.Boing)
            {
                // bx is a triangle wave between span and 0, so the ball goes back and forth. With
                // span 1000, frame 0 gives 1000 and frame 100 gives |600 - 1000| = 400. The
                // absolute sine makes by bounce up from a floor at three quarters of the height.
                int r = h / 10, span = Math.Max(1, w - 2 * r), bx = Math.Abs(frame * 6 % (2 * span) - span), by = h * 3 / 4 - r - (int)(Math.Abs(Math.Sin(frame / 10.0)) * h / 2);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Pixels map to -1..1 on a unit disc, and nz is the squared depth. Pixels
                        // outside the disc are skipped and keep the bitmap's earlier content.
                        double nx = (x - 31.5) / 32, ny = (y - 31.5) / 32, nz = 1 - nx * nx - ny * ny;
                        if (nz <= 0) continue;
                        // Longitude (atan2, shifted by bx / r) and latitude (asin) are each cut
                        // into bands of pi / 8. The parity of their sum gives the checks, and the
                        // shift makes them roll as the ball moves sideways.
                        int check = (int)Math.Floor((Math.Atan2(nx, Math.Sqrt(nz)) + (double)bx / r) * 8 / Math.PI) + (int)Math.Floor(Math.Asin(ny) * 8 / Math.PI);
                        ball.SetPixel(x, y, (check & 1) == 0 ? Color.Red : Color.White);
                    }
                // A dark ellipse offset by r / 3 serves as the shadow.
                using (var shade = new SolidBrush(Color.FromArgb(90, 0, 0, 0))) g.FillEllipse(shade, bx + r / 3, by + r / 3, 2 * r, 2 * r);
                g.DrawImage(ball, bx, by, 2 * r, 2 * r);
            }
            // The scroller: the selected game and the keys, waving along the bottom in the Amiga font.
            string msg = (Selected == null ? "" : Selected.Title + " - " + Selected.SubLine.Replace('·', '-') + "   ***   ") + KeyLine + "   ***   ";
            // The text starts at the right edge and moves 4 * scale pixels a frame. It wraps after
            // its own width plus w, so it fully leaves the screen before starting again. At a
            // height of 1080, scale is 2.
            int scale = Math.Max(1, h / 400), left = w - frame * 4 * scale % (AmigaFont.Measure(msg, scale).Width + w);
            for (int i = 0; i < msg.Length; i++)
            {
                int x = left + i * 8 * scale;
                // Only characters at least partly on screen are drawn. Each is raised or lowered
                // by a sine of its x position to make the wave.
                if (x > -8 * scale && x < w) AmigaFont.Draw(g, msg[i].ToString(), x, h - h / 9 + (int)(Math.Sin(x * 6.0 / w + frame / 5.0) * h / 80) - 4 * scale, Color.FromArgb(200, theme.Accent2), scale);
            }
        }

        void PaintPoster(Graphics g, LibraryEntry e, Rectangle box, Font font, bool selected)
        {
            // Covers come from the per-entry cache.
            Image cover = Cover(e);
            if (cover != null) g.DrawImage(cover, Theme.Fit(cover.Size, box));
            else
            {
                // A card with the title for a game without a cover.
                using (var card = new SolidBrush(theme.Inside)) g.FillRectangle(card, box);
                using (var ink = new SolidBrush(theme.Accent2))
                    g.DrawString(e.Title, font, ink, Rectangle.Inflate(box, -8, -8), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                using (var edge = new Pen(theme.Frame, 2)) g.DrawRectangle(edge, box);
            }
            // Games not in the library are dimmed.
            if (e.Missing) using (var dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0))) g.FillRectangle(dim, box);
            if (selected)
                using (var glow = new Pen(theme.Accent, 6)) g.DrawRectangle(glow, Rectangle.Inflate(box, 5, 5));
        }

        Image Cover(LibraryEntry e)
        {
            // A cached null returns at once as well, so a missing cover is looked up only once per
            // Reload.
            if (covers.TryGetValue(e, out Image im)) return im;
            // Top 100 and new-release entries may bring their own picture.
            im = e.ImageFile.Length > 0 ? ArtService.Load(e.ImageFile) : ArtService.Load(ArtService.CoverFile(settings, e.Title));
            covers[e] = im;
            return im;
        }
    }
}
