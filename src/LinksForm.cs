using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Edits the list of game websites kept in the settings: a name and a web address per row.
    /// </summary>
    internal sealed class LinksForm : Form
    {
        /// <summary>
        /// The caller's settings object. Only Save writes to it, by replacing Links as a whole.
        /// </summary>
        private readonly AppSettings s;
        private readonly DataGridView grid = new DataGridView();

        public LinksForm(AppSettings settings)
        {
            s = settings;
            Text = "Game sites";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text1;
            Font = UiFont.Text(9.75f, GraphicsUnit.Point);
            Cursor = AmigaUi.Pointer;
            ClientSize = new Size(680, 400);
            MinimumSize = new Size(520, 300);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;

            var note = new Label
            {
                Dock = DockStyle.Top,
                Height = 56,
                ForeColor = Theme.Text2,
                Padding = new Padding(12, 10, 12, 0),
                Text = "Add the websites you get Amiga games from. They open in your normal " +
                       "browser — anything you download is picked up from your Downloads folder " +
                       "and added to My Games automatically.",
            };

            grid.Dock = DockStyle.Fill;
            grid.BackgroundColor = Theme.Panel;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Edge;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Text1;
            grid.DefaultCellStyle.BackColor = Theme.Panel;
            grid.DefaultCellStyle.ForeColor = Theme.Text1;
            grid.DefaultCellStyle.SelectionBackColor = Theme.Select;
            grid.GridColor = Theme.Edge;
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = true;
            grid.AllowUserToDeleteRows = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 30 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Web address (https://…)", FillWeight = 70 });
            foreach (var l in s.Links)
                grid.Rows.Add(l.Name, l.Url);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 52,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10, 8, 10, 8),
            };
            var save = Btn("Save", Theme.Go);
            save.Click += (_, _) => Save();
            var cancel = Btn("Cancel", Theme.Edge);
            // Setting DialogResult on a modal form closes it, leaving the settings as they were.
            cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
            var remove = Btn("Remove selected", Theme.Edge);
            remove.Click += (_, _) =>
            {
                // The grid's empty placeholder row for new entries can't be removed, so it is
                // passed over.
                foreach (DataGridViewRow r in grid.SelectedRows)
                    if (!r.IsNewRow) grid.Rows.Remove(r);
                // With no whole row selected, the row holding the current cell goes instead.
                var current = grid.CurrentRow;
                if (current != null && !current.IsNewRow && grid.SelectedRows.Count == 0)
                    grid.Rows.Remove(current);
            };
            // Right-to-left flow puts the first control at the right edge: Save, then Cancel, then
            // Remove.
            buttons.Controls.AddRange(new Control[] { save, cancel, remove });

            // Docking runs from the last-added control back to the first. Adding the Fill grid
            // first lets it take only the space that the note and button bar leave.
            Controls.Add(grid);
            Controls.Add(note);
            Controls.Add(buttons);
            CancelButton = cancel;
        }

        private void Save()
        {
            // Commits a cell still being typed in, so its text is not lost.
            grid.EndEdit();
            var links = new List<WebLink>();
            foreach (DataGridViewRow r in grid.Rows)
            {
                if (r.IsNewRow) continue;
                // An empty cell's Value can be null, so a non-string value reads as "".
                string name = (r.Cells[0].Value as string ?? "").Trim();
                string url = (r.Cells[1].Value as string ?? "").Trim();
                // A row with no address is dropped silently, even if it has a name.
                if (url.Length == 0) continue;
                if (!url.Contains("://")) url = "https://" + url;   // people type the bare host
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u)
                    || (u.Scheme != "http" && u.Scheme != "https"))
                {
                    MessageBox.Show(this, "\"" + url + "\" is not a web address.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Stops at the first bad row with the form still open. Links has not been
                    // touched at this point.
                    return;
                }
                links.Add(new WebLink
                {
                    Name = name.Length > 0 ? name : u.Host,   // a site with no name keeps its host as the label
                    Url = u.ToString(),
                });
            }
            s.Links = links;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Builds a flat button with white text that grows to fit its text but is never smaller
        /// than 96×32. StyleButton runs after these properties are set.
        /// </summary>
        private static Button Btn(string text, Color c)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(96, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = c,
                ForeColor = Color.White,
                FlatAppearance = { BorderSize = 0 },
                Margin = new Padding(6, 3, 0, 3),
            };
            AmigaUi.StyleButton(b, false);
            return b;
        }
    }
}
