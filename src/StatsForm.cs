/*
 * Builds a modal statistics dialog from the settings' play times, played marks and ratings,
 * together with the game library. The library is cut down to one present entry per title key. From
 * these the constructor computes the totals, a most-played list, a top-rated list and an
 * alphabetical never-started list once. Fig lays out the number tiles across the top, and the
 * local Column function puts a heading and a list into each of three table columns. Picking a row
 * by double-click or Enter sets Chosen and closes with OK, so a caller should read Chosen only
 * after that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    /// <summary>
    /// The "My games" window: how much played, the top rated, and the games
    /// never opened yet. Double-click a line (or select it and press Enter) to
    /// choose that game.
    /// </summary>
    internal sealed class StatsForm : Form {
        /// <summary>The game chosen to jump to, or null.</summary>
        public LibraryEntry Chosen { get; private set; }

        public StatsForm(AppSettings s, IList<LibraryEntry> library) {
            Text = "My games - statistics";
            BackColor = Ui.Blue;
            ForeColor = Ui.White;
            Font = UiFont.Text(9.75f, System.Drawing.GraphicsUnit.Point);
            Cursor = AmigaUi.Pointer;
            // Height is 640 or the work area minus 80, whichever is smaller, so the dialog fits on
            // short screens.
            ClientSize = new System.Drawing.Size(980, Math.Min(640, Screen.PrimaryScreen.WorkingArea.Height - 80));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form see Escape even while a list box has focus.
            KeyPreview = true;
            KeyDown += (a, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // one item per game (clones count once), only the games that are present
            var games = library.Where(e => !e.Missing)
                               .GroupBy(e => LibraryEntry.TitleKey(e.Title))
                               .Select(g => g.First()).ToList();
            // Sums every stored play time, including titles that are missing or absent from the
            // library, so the total can be larger than the per-game times add up to.
            long totalSec = s.PlaySeconds != null ? s.PlaySeconds.Values.Sum() : 0;
            // Looks up play seconds by the title key and returns 0 when the dictionary is null or
            // has no entry for it.
            long SecOf(LibraryEntry e) {
                long v;
                return (s.PlaySeconds != null && s.PlaySeconds.TryGetValue(LibraryEntry.TitleKey(e.Title), out v)) ? v : 0;
            }
            // A game counts as started if it has play time or a Played entry; never uses the exact
            // negation, so played plus never equals games.Count.
            int played = games.Count(e => SecOf(e) > 0 || s.Played.ContainsKey(LibraryEntry.TitleKey(e.Title)));
            // Only games with play time, the longest first, cut to 25.
            var mostPlayed = games.Where(e => SecOf(e) > 0).OrderByDescending(SecOf).Take(25).ToList();
            // Sorted by stars, with ties broken by play time, cut to 25.
            var rated      = games.Where(e => s.RatingOf(e.Title) > 0).OrderByDescending(e => s.RatingOf(e.Title)).ThenByDescending(SecOf).Take(25).ToList();
            // Every never-started game is listed, sorted by title with case ignored.
            var never      = games.Where(e => !(SecOf(e) > 0 || s.Played.ContainsKey(LibraryEntry.TitleKey(e.Title)))).OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList();

            // --- the figures -----------------------------------------------------------
            var top = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(18, 12, 18, 0) };
            var figures = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // A total under one minute shows as 0 min instead of going through TimeText.
            Fig(totalSec < 60 ? "0 min" : AppSettings.TimeText(totalSec), "played in all", figures);
            Fig(string.Format("{0} of {1}", played, games.Count), "games started", figures);
            // Divides the grand total by the started count, with Math.Max keeping the divisor at
            // least 1: 7200 s over 3 started games gives 2400 s. With no timed game the tile shows
            // a dash.
            Fig(mostPlayed.Count > 0 ? AppSettings.TimeText(totalSec / Math.Max(1, played)) : "-", "per game played, on average", figures);
            Fig(string.Format("{0}", never.Count), "never started yet", figures);
            top.Controls.Add(figures);

            // --- three lists side by side ------------------------------------------------
            var cols = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(14, 6, 14, 6) };
            // Three equal percentage columns; row 0 sizes to the headings and row 1 takes the rest
            // of the height for the lists.
            for (int i = 0; i < 3; i++) cols.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            cols.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            cols.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Column(0, "Most played",
                mostPlayed.Select(e => (game: e, text: string.Format("{0,-14}  {1}", AppSettings.TimeText(SecOf(e)), e.Title))),
                "Nothing played yet.");
            Column(1, "Top rated by me",
                rated.Select(e => (game: e, text: AppSettings.Stars(s.RatingOf(e.Title)) + "  " + e.Title)),
                "No ratings yet - rate a game under its title.");
            Column(2, string.Format("Never started ({0})", never.Count),
                never.Select(e => (game: e, text: e.Title)),
                "You have started every game!");

            // --- bottom bar --------------------------------------------------------------
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 52, Padding = new Padding(12, 6, 12, 6) };
            var close = new Button { Text = "Close", Width = 110, Height = 34, BackColor = Ui.Orange };
            AmigaUi.StyleButton(close, false); close.Click += (a, b) => Close();
            var hint = new Label { Text = "Double-click a game to go to it.", ForeColor = Ui.Grey, AutoSize = true, Margin = new Padding(3, 12, 20, 0) };
            bottom.Controls.AddRange(new Control[] { close, hint });

            // The Fill table is added before the docked bars, so the bars are laid out first and
            // the table gets the space between them.
            Controls.Add(cols); Controls.Add(top); Controls.Add(bottom);
            CancelButton = close;

            // A local function, callable from above because local functions can be used anywhere
            // in their scope; it captures cols and sets Chosen.
            void Column(int c, string title,
                        IEnumerable<(LibraryEntry game, string text)> rows, string empty) {
                cols.Controls.Add(new Label { Text = title, Font = UiFont.Strong(11f, System.Drawing.GraphicsUnit.Point), ForeColor = Ui.Orange, AutoSize = true, Margin = new Padding(3, 6, 3, 4) }, c, 0);
                var list = new ListBox {
                    Dock = DockStyle.Fill, BackColor = Ui.DarkBlue, ForeColor = Ui.White, BorderStyle = BorderStyle.FixedSingle,
                    IntegralHeight = false, Font = UiFont.Text(10f, System.Drawing.GraphicsUnit.Point),
                    Margin = new Padding(3, 0, 6, 3)
                };
                // Made into a list so that list box indexes match items indexes for the lookup in
                // go.
                var items = rows.ToList();
                foreach (var r in items) list.Items.Add(r.text);
                // An empty column shows a disabled placeholder line, and go ignores it because its
                // index is not below items.Count.
                if (items.Count == 0) { list.Items.Add(empty); list.Enabled = false; }
                // Only a valid selection picks a game; setting DialogResult then closes the modal
                // form.
                Action go = () => { if (list.SelectedIndex >= 0 && list.SelectedIndex < items.Count) { Chosen = items[list.SelectedIndex].game; DialogResult = DialogResult.OK; } };
                list.DoubleClick += (a, e) => go();
                list.KeyDown += (a, e) => { if (e.KeyCode == Keys.Return) go(); };
                cols.Controls.Add(list, c, 1);
            }
        }

        /// <summary>
        /// Adds one tile with a large value over a small caption to the figure row.
        /// </summary>
        private static void Fig(string big, string small, FlowLayoutPanel row) {
            var p = new Panel { Width = 230, Height = 76, Margin = new Padding(0, 0, 12, 0), BackColor = Ui.DarkBlue };
            p.Controls.Add(new Label { Text = big, Font = UiFont.Display(20f, System.Drawing.GraphicsUnit.Point), ForeColor = Ui.Orange, AutoSize = true, Location = new System.Drawing.Point(10, 6), UseMnemonic = false });
            p.Controls.Add(new Label { Text = small, ForeColor = Ui.Grey, AutoSize = true, Location = new System.Drawing.Point(12, 50) });
            row.Controls.Add(p);
        }
    }
}
