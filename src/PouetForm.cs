/*
 * Shows a window of Amiga productions fetched from Pouët, either pages of the best-rated list or
 * one search's results. From there the user can download the ticked ones or open a production's
 * page through the openUrl callback. Load fetches a batch, merges it into the shown list, and
 * Refill rebuilds the ListView rows from that list. The page and searching fields tie "Next 25" to
 * the last Load, and Downloaded decides the dialog result when the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>
    /// A desktop window for browsing Amiga demos on pouet.net: the best-rated ones page by page, or a search, with the
    /// ticked ones downloaded into Games\Demos and a demo's Pouët page opened on a double-click.
    /// </summary>
    sealed class PouetForm : Form
    {
        /// <summary>
        /// Becomes true after the first download that returns a non-null result, and nothing sets
        /// it back to false.
        /// </summary>
        public bool Downloaded { get; private set; }

        private readonly ListView list = new ListView();
        private readonly TextBox query = new TextBox();
        private readonly Label status = new Label();
        /// <summary>
        /// Holds every listed prod in load order: paging appends to it, a reset Load empties it
        /// first, and each row's Tag points back into it.
        /// </summary>
        private readonly List<Pouet.Prod> shown = new List<Pouet.Prod>();
        /// <summary>
        /// One-based page of the best-rated list last requested; only "Next 25" raises it, and a
        /// reset puts it back to 1.
        /// </summary>
        private int page = 1;
        /// <summary>
        /// True when the last Load ran a search; while it is set, "Next 25" does nothing.
        /// </summary>
        private bool searching;

        public PouetForm(Action<string> openUrl)
        {
            Text = "Amiga demos - pouet.net";
            BackColor = Ui.Blue;
            ForeColor = Ui.White;
            Font = UiFont.Text(9.75f);
            // The height is capped by the working area less 80 pixels, so a 768-pixel working area
            // gives 688 instead of 720.
            ClientSize = new Size(940, Math.Min(720, Screen.PrimaryScreen.WorkingArea.Height - 80));
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;

            var hint = new Label
            {
                Dock = DockStyle.Top, Height = 50, Padding = new Padding(14, 10, 14, 0), ForeColor = Ui.Grey,
                Text = "Pouët (pouet.net) lists the demoscene's productions; the best-rated Amiga ones come first. Downloads come from the " +
                       "groups' own links, mostly scene.org, into Games\\Demos. Double-click opens a demo's Pouët page (comments, videos, more links)."
            };

            var find = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 4, 12, 0) };
            query.Width = 300;
            query.BackColor = Ui.DarkBlue;
            query.ForeColor = Ui.White;
            query.BorderStyle = BorderStyle.FixedSingle;
            query.Font = UiFont.Text(11f);
            Button search = Btn("Search", Ui.Blue, 90);
            search.Height = 28;
            search.Click += async (s, e) => await Load(true);
            // Return runs the search, and SuppressKeyPress stops the key from being handled
            // further by the text box.
            query.KeyDown += async (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await Load(true); } };
            Button best = Btn("Best rated", Ui.Blue, 110);
            best.Height = 28;
            best.Click += async (s, e) => { query.Text = ""; await Load(true); };
            find.Controls.Add(new Label { Text = "Find a demo or group:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            find.Controls.AddRange(new Control[] { query, search, best });

            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.CheckBoxes = true;
            list.BackColor = Ui.DarkBlue;
            list.ForeColor = Ui.White;
            list.BorderStyle = BorderStyle.None;
            // The last, untitled column holds the downloaded mark that Refill fills in.
            foreach (var c in new[] { ("Demo", 260), ("Group", 190), ("Type", 80), ("Year", 50), ("Platform", 140), ("Thumbs up", 80), ("", 100) })
                list.Columns.Add(c.Item1, c.Item2);
            list.DoubleClick += (s, e) => { if (list.SelectedItems.Count > 0) openUrl(((Pouet.Prod)list.SelectedItems[0].Tag).Page); };

            var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 54, Padding = new Padding(12, 8, 12, 6) };
            Button close = Btn("Close", Ui.Blue, 100);
            // Setting DialogResult closes the form when it is shown as a dialog; OK tells the
            // caller that at least one demo arrived.
            close.Click += (s, e) => { DialogResult = Downloaded ? DialogResult.OK : DialogResult.Cancel; };
            Button get = Btn("Download ticked", Ui.Orange, 160);
            get.Click += async (s, e) =>
            {
                var chosen = list.CheckedItems.Cast<ListViewItem>().Select(i => (Pouet.Prod)i.Tag).ToList();
                // With nothing ticked, the selected row stands in as the only choice.
                if (chosen.Count == 0 && list.SelectedItems.Count > 0) chosen.Add((Pouet.Prod)list.SelectedItems[0].Tag);
                if (chosen.Count == 0) { status.Text = "Tick the demos to download (or select one)."; return; }
                // The button stays disabled for the whole loop, so a second click cannot start an
                // overlapping run.
                get.Enabled = false;
                int done = 0;
                var none = new List<Pouet.Prod>();
                var failed = new List<string>();
                foreach (var p in chosen)
                {
                    // For example, after 2 downloads, 1 prod with no file and 1 failure, this reads
                    // "5 of N".
                    status.Text = $"Downloading {p.Name} ({done + none.Count + failed.Count + 1} of {chosen.Count})...";
                    // A null result means Pouët has no file for that prod; an exception is kept for
                    // the summary, and the loop goes on to the next prod.
                    try { if (await Pouet.DownloadAsync(p) != null) { done++; Downloaded = true; } else none.Add(p); }
                    catch (Exception ex) { failed.Add(p.Name + ": " + ex.Message); }
                }
                status.Text = done + " downloaded into Games\\Demos" + (none.Count > 0 ? "; no file on Pouët for " + string.Join(", ", none.Select(p => p.Name).ToArray()) + " - their pages have the links." : ".")
                    + (failed.Count > 0 ? " Failed: " + string.Join("; ", failed.ToArray()) : "");
                get.Enabled = true;
                // Rebuilding the rows refreshes the downloaded mark, and the new items start
                // unticked.
                Refill();
            };
            Button more = Btn("Next 25", Ui.Blue, 100);
            // The page is raised before Load, so the fetch asks for the following page and appends
            // it to the rows already shown.
            more.Click += async (s, e) => { if (!searching) { page++; await Load(false); } };
            Button openPage = Btn("Open its page", Ui.Blue, 130);
            openPage.Click += (s, e) => { if (list.SelectedItems.Count > 0) openUrl(((Pouet.Prod)list.SelectedItems[0].Tag).Page); };
            status.AutoSize = true;
            status.MaximumSize = new Size(380, 0);
            status.ForeColor = Ui.Grey;
            status.Margin = new Padding(0, 4, 14, 0);
            foot.Controls.AddRange(new Control[] { close, get, more, openPage, status });

            // Docking is laid out from the last added control backwards, so foot and hint take
            // their edges first, find sits under hint, and list, added first, fills the rest.
            Controls.Add(list);
            Controls.Add(find);
            Controls.Add(hint);
            Controls.Add(foot);
            // Escape presses Close, so leaving by keyboard still sets the dialog result.
            CancelButton = close;
            // The first best-rated page is fetched once the window is on screen.
            Shown += async (s, e) => await Load(true);
        }

        private async Task Load(bool reset)
        {
            // "Next 25" (no reset) pages the best-rated list, whatever the search box holds.
            var q = reset ? query.Text.Trim() : "";
            // A reset drops earlier results and restarts paging at page 1.
            if (reset) { shown.Clear(); page = 1; }
            // This is recomputed on every call, so a non-reset Load always leaves it false.
            searching = q.Length > 0;
            status.Text = searching ? "Searching Pouët for \"" + q + "\"..." : "Reading the best-rated Amiga demos from Pouët...";
            try
            {
                var found = searching ? await Pouet.SearchAsync(q) : await Pouet.TopAsync(page, false);
                // Only prods whose Id is not already listed are added, so an overlapping page adds
                // no duplicate rows.
                shown.AddRange(found.Where(p => shown.All(x => x.Id != p.Id)));
                // A search reports how many results Pouet returned, while the best-rated list
                // reports the rows shown across all loaded pages.
                status.Text = searching
                    ? found.Count + " Amiga productions found."
                    : "Best rated: " + shown.Count + " shown - \"Next 25\" for more.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
            // This also runs after a failure, so the rows already in shown stay listed while the
            // error message stays in the status.
            Refill();
        }

        private void Refill()
        {
            // BeginUpdate and EndUpdate hold off redrawing while every row is replaced.
            list.BeginUpdate();
            list.Items.Clear();
            // Each row keeps its prod in Tag, which the double-click, "Open its page" and the
            // download handler read back.
            foreach (var p in shown)
                list.Items.Add(new ListViewItem(new[] { p.Name, p.Group, p.Type, p.Year, p.Platform, p.Thumbs, Pouet.Have(p) ? "✓ downloaded" : "" }) { Tag = p });
            list.EndUpdate();
        }

        private static Button Btn(string text, Color c, int width)
        {
            // The default height is 34, and Search and Best rated shrink theirs to 28 after
            // creation.
            var b = new Button { Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = c, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Margin = new Padding(8, 3, 0, 3) };
            AmigaUi.StyleButton(b);
            return b;
        }
    }
}
