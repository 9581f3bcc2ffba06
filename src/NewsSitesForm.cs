/*
 * Edits the settings' list of extra news sites in place. The list view mirrors s.NewsSites and is
 * rebuilt by Fill after each change, while the address box, name box and kind dropdown form the
 * entry that Add stores. Try resolves the typed address to a feed through NewsFeeds and reads it,
 * and Add stores an entry only when Try found posts. Changes are written by s.Save on Add, on
 * Close and again when the form closes, so removals are saved too.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    /// <summary>Lets the user add their own news sites to the 'New games' and 'New
    /// demos' lists: paste an address, name it, pick which list it belongs in. The
    /// address may be an RSS or Atom feed, or a page that names its feed.</summary>
    internal sealed class NewsSitesForm : Form {
        /// <summary>
        /// The caller's settings object; the form edits its NewsSites list directly.
        /// </summary>
        readonly AppSettings s;
        /// <summary>
        /// Set after any add or remove, so the caller can tell whether the site list was edited.
        /// </summary>
        public bool Changed { get; private set; }

        readonly ListView list = new ListView();
        readonly TextBox address = new TextBox(), name = new TextBox();
        readonly ComboBox kind = new ComboBox();
        readonly Label status = new Label();

        public NewsSitesForm(AppSettings settings) {
            s = settings;
            // Makes sure a list exists, so Fill, Add and Remove never meet a null collection.
            if (s.NewsSites == null) s.NewsSites = new System.Collections.Generic.List<NewsSite>();
            Text = "My news sites - New games and New demos";
            BackColor = Ui.Blue; ForeColor = Ui.White;
            Font = UiFont.Text(9.75f);
            Cursor = AmigaUi.Pointer;
            // On narrow screens the dialog stays 20 pixels clear of each side; otherwise it is 760
            // wide.
            ClientSize = new Size(Math.Min(760, Screen.PrimaryScreen.WorkingArea.Width - 40), 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;

            int w = ClientSize.Width - 32, y = 12;
            Controls.Add(new Label { Text = "Besides itch.io, Aminet, Indie Retro News, Pouët and amigapd.com, the launcher " +
                "reads these sites. Paste a site's address - its RSS or Atom feed, or just the page, when it names " +
                "its feed (most news sites and blogs do).", ForeColor = Ui.Grey,
                Location = new Point(16, 12), Size = new Size(w, 40) });

            list.Bounds = new Rectangle(16, 58, w, 210);
            list.View = View.Details; list.FullRowSelect = true;
            list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            list.BackColor = Ui.DarkBlue; list.ForeColor = Ui.White;
            list.BorderStyle = BorderStyle.FixedSingle;
            // The address column takes the remaining width: with a 760-wide client, w is 728 and
            // the column gets 728 - 170 - 90 - 6 = 462.
            list.Columns.Add("Name", 170); list.Columns.Add("For", 90); list.Columns.Add("Address", w - 170 - 90 - 6);
            Controls.Add(list);
            y = 282;
            Controls.Add(new Label { Text = "Address", ForeColor = Ui.Grey, AutoSize = true, Location = new Point(16, y + 4) });
            Field(address, new Rectangle(96, y, w - 80, 26));
            y += 36;
            Controls.Add(new Label { Text = "Name", ForeColor = Ui.Grey, AutoSize = true, Location = new Point(16, y + 4) });
            Field(name, new Rectangle(96, y, 250, 26));
            kind.DropDownStyle = ComboBoxStyle.DropDownList;
            kind.Items.AddRange(new object[] { "New games", "New demos" });
            kind.SelectedIndex = 0;
            kind.Bounds = new Rectangle(360, y, 140, 26);
            Controls.Add(kind);
            y += 40;
            // Add runs Try first, so one click both checks the address and stores it.
            Btn("Add", Ui.Orange, 16, y).Click += async (_, _) => await Add();
            Btn("Try it", Ui.Blue, 132, y).Click += async (_, _) => await Try();
            Btn("Remove", Ui.Blue, 248, y).Click += (_, _) => {
                // Each row's Tag is the NewsSite it shows, so removal works on the settings list
                // itself.
                foreach (ListViewItem it in list.SelectedItems) s.NewsSites.Remove((NewsSite)it.Tag);
                Changed = true; Fill();
            };
            var close = Btn("Close", Ui.Blue, ClientSize.Width - 126, y);
            close.Click += (_, _) => { s.Save(); DialogResult = DialogResult.OK; };
            // Escape triggers the same Close handler, so it saves as well.
            CancelButton = close;

            status.ForeColor = Ui.Grey;
            status.Bounds = new Rectangle(16, y + 44, w, 40);
            Controls.Add(status);

            // Saves even when the window is closed from its title bar rather than by Close.
            FormClosed += (_, _) => s.Save();
            list.SelectedIndexChanged += (_, _) => {
                // Only a single selection copies its entry into the fields; adding it again with
                // the same address then updates it.
                if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is NewsSite n) {
                    address.Text = n.Url; name.Text = n.Name;
                    kind.SelectedIndex = n.Demos ? 1 : 0;
                }
            };
            Fill();
        }

        void Field(TextBox t, Rectangle r) {
            t.Bounds = r; t.BackColor = Ui.DarkBlue; t.ForeColor = Ui.White;
            t.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(t);
        }
        Button Btn(string text, Color c, int x, int y) {
            var b = new Button { Text = text, Bounds = new Rectangle(x, y, 110, 34), BackColor = c };
            AmigaUi.StyleButton(b);
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// A row falls back to the host name when the site has no name.
        /// </summary>
        void Fill() {
            list.Items.Clear();
            foreach (NewsSite n in s.NewsSites)
                list.Items.Add(new ListViewItem(new[] { n.Name.Length > 0 ? n.Name : NewsFeeds.HostOf(n.Url),
                    n.Demos ? "New demos" : "New games", n.Url }) { Tag = n });
        }

        /// <summary>The address as typed, with a scheme added when it is missing, or
        /// null when the box holds nothing that looks like a site.</summary>
        string Address() {
            string url = address.Text.Trim();
            if (url.Length > 0 && !url.Contains("://")) url = "https://" + url;
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u) && (u.Scheme == "http" || u.Scheme == "https") ? url : null;
        }

        /// <summary>
        /// Returns true only when a feed was found and held at least one post, and the status line
        /// reports each outcome. UseWaitCursor is reset in finally, even if reading throws.
        /// </summary>
        async Task<bool> Try() {
            string url = Address();
            if (url == null) { status.Text = "Type or paste the site's address first."; return false; }
            status.Text = "Reading " + url + " ...";
            UseWaitCursor = true;
            try {
                (string feed, string actual) = await NewsFeeds.FeedAsync(url);
                if (feed == null) {
                    status.Text = "No feed found there. Try the site's RSS or Atom address (often ending in /feed, /rss or .xml).";
                    return false;
                }
                // Posts are read from the resolved feed address, not from the page that was typed.
                var posts = await NewsFeeds.ReadAsync(new NewsSite { Url = actual, Name = name.Text.Trim() });
                status.Text = posts.Count == 0
                    ? "The feed was found but has no posts."
                    : $"Found {posts.Count} posts" + (actual != url ? $" (feed: {actual})" : "") + ". Newest: " + posts[0].Title;
                if (actual != url) address.Text = actual; // remember the feed itself, not the page it was found on
                return posts.Count > 0;
            } finally { UseWaitCursor = false; }
        }

        async Task Add() {
            if (!await Try()) return;
            // Read after Try, which may have replaced the box with the discovered feed, so the
            // stored Url is the feed itself.
            string url = Address();
            // Matching ignores case, so adding an address already listed updates its name and list
            // instead of adding a duplicate.
            NewsSite n = s.NewsSites.FirstOrDefault(x => x.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
            if (n == null) s.NewsSites.Add(n = new NewsSite { Url = url });
            n.Name = name.Text.Trim();
            n.Demos = kind.SelectedIndex == 1;
            Changed = true; s.Save(); Fill();
            address.Text = name.Text = "";
        }
    }
}
