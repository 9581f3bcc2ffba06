/*
 * Shows a modal window for one catalogue group, with one card per AmigaProgram in that group. Each
 * card tells the user whether the program is already in the library and has a link button, plus a
 * Download button for free entries. A successful download, or an optional extra action that
 * returns true, sets Downloaded, and Close or the window's closing then returns DialogResult.OK so
 * the owner knows to reload its library.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    // A catalogue, not a picker: every program in the group with an honest note on
    // what it is and where it comes from, free ones with a download that fills
    // Games\<category>.
    internal sealed class ProgramsForm : Form {
        /// <summary>
        /// The owner reads this after the dialog closes. It only ever goes from false to true.
        /// </summary>
        public bool Downloaded { get; private set; }

        // more: an extra button for the window's owner; when its action returns
        // true the library counts as changed.
        public ProgramsForm(CatalogGroup group, IEnumerable<LibraryEntry> library,
                Action<string> openUrl, bool haveWorkbench, (string Caption, Func<bool> Run)? more = null) {
            // The window title and the note text below pick their wording from the group, and
            // anything other than Demos or PdGames counts as Programs.
            Text = group == CatalogGroup.Demos ? "Amiga demos"
                 : group == CatalogGroup.PdGames ? "Public-domain and freeware games" : "Amiga programs";
            BackColor = Ui.Blue; ForeColor = Ui.White; Font = UiFont.Text(9.75f);
            Cursor = AmigaUi.Pointer;
            // The height is capped at 720, or at the screen's working height minus 80 when that is
            // smaller, so the window fits on small screens.
            ClientSize = new Size(800, Math.Min(720, Screen.PrimaryScreen.WorkingArea.Height - 80));
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;

            // The note is 20 pixels taller only when the extra Workbench warning is added. That
            // happens when there is no Workbench folder and at least one entry in this group needs
            // it, and it uses the same test as the text below.
            var note = new Label {
                Dock = DockStyle.Top, Height = !haveWorkbench && Array.Exists(AmigaProgram.All, p => p.Group == group && p.NeedsWorkbench) ? 84 : 64,
                Padding = new Padding(18, 12, 18, 0), ForeColor = Ui.Grey,
                Text = (group == CatalogGroup.Demos
                    ? "Classics of the Amiga demoscene - free to share. They download from Aminet (aminet.net), the Amiga's own archive, into Games\\Demos, and start like any game."
                    : group == CatalogGroup.PdGames
                    ? "Public-domain and freeware games from Aminet (aminet.net), the Amiga's own archive, into Games\\PD Games. They start on your Workbench."
                    : "Programs start on your Workbench, with the program as a second drive. Free ones download from Aminet (aminet.net), the Amiga's own software archive, into Games\\Programs; for the others the button shows where to get them legally.")
                    + (!haveWorkbench && Array.Exists(AmigaProgram.All, p => p.Group == group && p.NeedsWorkbench)
                        ? "\n\nYou have no Workbench folder yet (Settings): get Workbench with Amiga Forever or AmigaOS 3.2 for the ones that need it." : "")
            };

            var catalogue = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(14, 4, 14, 8) };
            // Cards are 60 pixels narrower than the client area. The right-hand status and buttons
            // are placed from this width, at inner-280 and inner-142.
            var inner = ClientSize.Width - 60;
            // The library is copied to a list once, because Found goes over it again for every
            // card.
            var lib = library.ToList();
            foreach (var p in Array.FindAll(AmigaProgram.All, delegate(AmigaProgram q) { return q.Group == group; })) {
                var have = p.Found(lib);
                var card = new Panel { Width = inner, Height = 74, Margin = new Padding(0, 4, 0, 4), BackColor = Ui.DarkBlue };
                card.Controls.Add(new Label { Text = p.Name, Font = UiFont.Strong(11), ForeColor = Ui.Orange, AutoSize = true, Location = new Point(12, 8), UseMnemonic = false });
                // Only free demos and games that come as .lha archives get the "(Workbench)" tag,
                // since programs always need Workbench and the note already says so.
                card.Controls.Add(new Label { Text = p.What + (p.Free && p.NeedsWorkbench && group != CatalogGroup.Programs ? "  (Workbench)" : ""), ForeColor = Ui.White, AutoSize = false, Location = new Point(12, 32), Size = new Size(inner - 300, 38), UseMnemonic = false });
                var state = new Label { Text = have ? "✓ In your library" : p.Free ? "Free - not downloaded" : "Not on this PC", ForeColor = have ? Color.FromArgb(120, 230, 120) : Ui.Grey, AutoSize = true, Location = new Point(inner - 280, 10) };
                card.Controls.Add(state);
                var link = Btn(p.Free ? "Aminet page" : "Where to get it", Ui.Blue, 130);
                link.Location = new Point(inner - 280, 34);
                var tip = new ToolTip(); tip.SetToolTip(link, p.LinkText + "\n" + p.Link);
                // Each tooltip is disposed of together with its button, so closing the window does
                // not leave tooltips behind.
                link.Disposed += delegate { tip.Dispose(); };
                link.Click += delegate { openUrl(p.Link); };
                card.Controls.Add(link);
                if (p.Free) {
                    var get = Btn(have ? "Download again" : "Download", Ui.Orange, 130);
                    get.Location = new Point(inner - 142, 34);
                    // The button stays disabled while downloading and after a success, so only one
                    // download per card can run at once. It is enabled again only after a failure,
                    // so the user can retry.
                    get.Click += async delegate {
                        get.Enabled = false;
                        state.Text = "Downloading from Aminet...";
                        try {
                            var path = await p.DownloadAsync();
                            state.Text = "✓ Downloaded: " + System.IO.Path.GetFileName(path);
                            state.ForeColor = Color.FromArgb(120, 230, 120);
                            Downloaded = true;
                        } catch (Exception ex) { state.Text = "Not downloaded: " + ex.Message; get.Enabled = true; }
                    };
                    card.Controls.Add(get);
                }
                catalogue.Controls.Add(card);
            }

            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 54, Padding = new Padding(12, 8, 12, 6) };
            var close = Btn("Close", Ui.Orange, 120);
            // Setting DialogResult on a modal form closes it.
            close.Click += delegate { DialogResult = Downloaded ? DialogResult.OK : DialogResult.Cancel; };
            actions.Controls.Add(close);
            if (more.HasValue) {
                var extraAction = more.Value;
                var extra = Btn(extraAction.Caption, Ui.Blue, 330);
                // The owner's action decides whether the library changed, and a false result
                // leaves Downloaded as it was.
                extra.Click += delegate { if (extraAction.Run()) Downloaded = true; };
                actions.Controls.Add(extra);
            }

            // WinForms docks the controls that were added last first, so the note and the button
            // bar take their edges and the catalogue fills the space left between them.
            Controls.Add(catalogue); Controls.Add(note); Controls.Add(actions);
            // Escape clicks Close, so it gives the same dialog result; so does the title bar's close.
            CancelButton = close;
            // The title bar's close and Escape both leave Cancel, and this turns that into OK once
            // anything was downloaded.
            FormClosing += delegate { if (Downloaded) DialogResult = DialogResult.OK; };
        }

        /// <summary>
        /// All buttons are flat and 32 pixels tall, with a left margin that spaces them apart in
        /// the right-to-left button bar.
        /// </summary>
        static Button Btn(string text, Color c, int width) {
            var b = new Button { Text = text, Width = width, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = c, ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Margin = new Padding(8, 3, 0, 3) };
            AmigaUi.StyleButton(b);
            return b;
        }
    }
}
