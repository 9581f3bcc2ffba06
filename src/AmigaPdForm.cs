/*
 * Lists the public-domain disks and games fetched from the site, narrows them by search words and
 * downloads the ticked ones. When the form is shown, AmigaPd.GetAsync reads the list online,
 * falling back to AmigaPd.Load on any exception. The result goes into the shared field all, and
 * Fill rebuilds the ListView from it whenever the filter text changes or a download batch ends.
 * Each row's Tag holds its AmigaPd.Disk, which the double-click, open-page and download handlers
 * read back. Downloaded decides whether Close returns OK or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    // Browser for the amigapd.com games: search every game, tick several,
    // download them into the shared PD games folder, and open a game's page. The note
    // asks for donations to Mencap for the PD library.
    internal sealed class AmigaPdForm : Form
    {
        /// <summary>
        /// Set only after a pick downloads successfully and never reset, so one success makes the
        /// dialog report OK even if later picks fail.
        /// </summary>
        public bool Downloaded { get; private set; }
        private readonly ListView list = new ListView();
        private readonly TextBox filter = new TextBox();
        private readonly Label status = new Label();
        private List<AmigaPd.Disk> all = new List<AmigaPd.Disk>();

        public AmigaPdForm(AppSettings s, Action<string> openUrl)
        {
            Text = "Amiga public-domain games - amigapd.com";
            BackColor = Ui.Blue; ForeColor = Ui.White;
            Font = UiFont.Text(9.75f, GraphicsUnit.Point);
            // The height is capped at 720 and kept 80 px under the primary screen's working area,
            // e.g. a 768 px work area gives 688.
            ClientSize = new Size(900, Math.Min(720, Screen.PrimaryScreen.WorkingArea.Height - 80));
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false;

            var note = new Label
            {
                Dock = DockStyle.Top, Height = 66, ForeColor = Ui.Grey,
                Padding = new Padding(14, 10, 14, 0),
                Text = "The Assassins PD games collection (260 disks, the games on each are listed) " +
                       "and single PD games, from amigapd.com. Downloads are free and go into Games\\PD Games. " +
                       "amigapd.com is charityware: if you enjoy the games, it asks for a donation to Mencap - " +
                       "about £1 per disk, as a PD library charged back then."
            };
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 4, 12, 0)
            };
            filter.Width = 320; filter.BackColor = Ui.DarkBlue; filter.ForeColor = Ui.White;
            filter.BorderStyle = BorderStyle.FixedSingle; filter.Font = UiFont.Text(11f, GraphicsUnit.Point);
            // Each keystroke rebuilds every row from all.
            filter.TextChanged += (a, b) => Fill();
            bar.Controls.Add(new Label { Text = "Find a game:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
            bar.Controls.Add(filter);
            var link = new LinkLabel
            {
                Text = "Donate to Mencap (JustGiving)", AutoSize = true,
                LinkColor = Ui.Orange, ActiveLinkColor = Ui.White,
                Margin = new Padding(24, 7, 0, 0)
            };
            link.LinkClicked += (a, b) => openUrl("http://www.justgiving.com/amigapd");
            bar.Controls.Add(link);

            list.Dock = DockStyle.Fill; list.View = View.Details; list.FullRowSelect = true;
            list.CheckBoxes = true; list.BackColor = Ui.DarkBlue; list.ForeColor = Ui.White;
            list.BorderStyle = BorderStyle.None;
            list.Columns.Add("Disk / game", 230); list.Columns.Add("Games on it / about", 520); list.Columns.Add("", 110);
            list.DoubleClick += (a, b) =>
            {
                if (list.SelectedItems.Count > 0)
                {
                    var d = list.SelectedItems[0].Tag as AmigaPd.Disk;
                    if (d != null) openUrl(d.Page);
                }
            };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 54,
                Padding = new Padding(12, 8, 12, 6)
            };
            // OK means at least one download succeeded while the dialog was open.
            var close = Btn("Close", Ui.Blue, 110); close.Click += (a, b) => DialogResult = Downloaded ? DialogResult.OK : DialogResult.Cancel;
            var get = Btn("Download ticked", Ui.Orange, 160); get.Click += async (a, b) =>
            {
                // Ticked rows take priority; the highlighted row is used only when nothing is
                // ticked.
                var picked = list.CheckedItems.Cast<ListViewItem>().Select(i => (AmigaPd.Disk)i.Tag).ToList();
                if (picked.Count == 0 && list.SelectedItems.Count > 0) picked.Add((AmigaPd.Disk)list.SelectedItems[0].Tag);
                if (picked.Count == 0) { status.Text = "Tick the disks or games to download (or select one)."; return; }
                // Disabled for the whole batch so a second click cannot start another loop while
                // this one awaits.
                get.Enabled = false;
                int ok = 0;
                var failed = new List<string>();
                foreach (var d in picked)
                {
                    // The position comes from results so far: with 3 picks and the first failed,
                    // the second shows "(2 of 3)".
                    status.Text = string.Format("Downloading {0} ({1} of {2})...", d.Name, ok + failed.Count + 1, picked.Count);
                    // A failure is kept for the summary and the loop goes on to the next pick; ok
                    // counts only successes.
                    try { await AmigaPd.DownloadAsync(d); ok++; Downloaded = true; }
                    catch (Exception e) { failed.Add(d.Name + ": " + e.Message); }
                }
                status.Text = string.Format("{0} downloaded into Games\\PD Games - they are in the \"PD games\" list.", ok)
                    + (failed.Count > 0 ? " Failed: " + string.Join("; ", failed.ToArray()) : "");
                // Refilling updates the downloaded mark in the third column; because the items are
                // recreated, all ticks are cleared.
                get.Enabled = true; Fill();
            };
            var open = Btn("Open its page", Ui.Blue, 130);
            open.Click += (a, b) =>
            {
                if (list.SelectedItems.Count > 0)
                {
                    var d = list.SelectedItems[0].Tag as AmigaPd.Disk;
                    if (d != null) openUrl(d.Page);
                }
            };
            // Wraps within the row, so a long summary (failures included) stays in sight.
            status.AutoSize = true; status.ForeColor = Ui.Grey; status.MaximumSize = new Size(400, 0);
            status.Margin = new Padding(0, 10, 20, 0);
            // RightToLeft flow puts close at the right edge, then get, open and status further
            // left.
            buttons.Controls.AddRange(new Control[] { close, get, open, status });

            // Docking is laid out from the last-added control back, so buttons take the bottom,
            // note the top, bar sits under note and list fills what is left.
            Controls.Add(list); Controls.Add(bar); Controls.Add(note); Controls.Add(buttons);
            CancelButton = close;

            Shown += async (a, b) =>
            {
                status.Text = "Reading amigapd.com...";
                try { all = await AmigaPd.GetAsync(s); }
                catch { all = AmigaPd.Load(s); }
                // An empty result, whether read online or from the fallback, shows the unreachable
                // message.
                status.Text = all.Count == 0 ? "amigapd.com could not be reached."
                    : string.Format("{0} Assassins disks and {1} games.",
                        all.Count(d => d.Assassins), all.Count(d => !d.Assassins));
                Fill();
            };
        }

        private void Fill()
        {
            string f = filter.Text.Trim();
            list.BeginUpdate(); list.Items.Clear();
            foreach (var d in all)
            {
                string hay = GameSearch.Normalize(d.Name + " " + d.Games + " " + d.About);
                // Both the query and the text go through GameSearch.Normalize, and every
                // space-separated word must appear somewhere in the name, games or about text. For
                // example, "boulder 2" keeps only entries that contain both words.
                if (f.Length > 0 && !GameSearch.Normalize(f).Split(' ').All(w => hay.Contains(w))) continue;
                // Assassins disks show their game list and single games show their description;
                // the year is added only when it is non-empty.
                var item = new ListViewItem(new[]
                {
                    d.Name + (d.Year.Length > 0 ? " (" + d.Year + ")" : ""),
                    d.Assassins ? d.Games : d.About,
                    AmigaPd.Have(d) ? "✓ downloaded" : ""
                }) { Tag = d };
                list.Items.Add(item);
            }
            list.EndUpdate();
        }

        private static Button Btn(string text, Color c, int width)
        {
            var b = new Button { Text = text, Width = width, Height = 34,
                FlatStyle = FlatStyle.Flat, BackColor = c, ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 }, Margin = new Padding(8, 3, 0, 3) };
            // StyleButton keeps the colour set here, because it replaces only
            // SystemColors.Control. It then sets ForeColor from Ui.InkOn, which overrides the
            // white given above.
            AmigaUi.StyleButton(b);
            return b;
        }
    }
}
