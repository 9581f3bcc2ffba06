/*
 * Lets the user choose which copy to use for each game that exists in more than one place. The
 * constructor adds a title label and a drop-down of that game's options for every conflict, and
 * keeps each conflict paired with its box. Use these stores every current choice through
 * Copies.Remember, saves the settings once and ends the dialog with OK. Cancel ends it without
 * storing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    /// <summary>
    /// Games found in more than one place: the copy to use, one choice per game. The choice is
    /// remembered in the settings, so each game is asked about once.
    /// </summary>
    internal sealed class CopiesForm : Form {
        public CopiesForm(AppSettings s, List<CopyConflict> conflicts) {
            Text = "Games found twice - which copy to use";
            BackColor = Ui.Blue;
            ForeColor = Ui.White;
            Font = UiFont.Text(9.75f, GraphicsUnit.Point);
            Cursor = AmigaUi.Pointer;
            ClientSize = new Size(760, 460);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // The rows stack top to bottom without wrapping and scroll when there are more
            // conflicts than fit.
            var rows = new FlowLayoutPanel { Bounds = new Rectangle(12, 12, 736, 380), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            var choices = new List<(CopyConflict Conflict, ComboBox Box)>();
            foreach (var c in conflicts) {
                // Mnemonics are off, so an ampersand in a title shows as text.
                rows.Controls.Add(new Label { Text = c.Title + (c.Identical ? "  (the same files)" : ""), AutoSize = true, ForeColor = Ui.Orange, UseMnemonic = false, Margin = new Padding(0, 8, 0, 2) });
                var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 700 };
                // Each option shows its kind, location, size in whole KB (integer division by
                // 1024) and short date.
                foreach (var o in c.Options) box.Items.Add(string.Format("{0}: {1}  ({2:N0} KB, {3:d})", o.Kind, o.Place, o.Size / 1024, o.Modified));
                // The stored choice is clamped into range. A Chosen of -1 selects the first
                // option, and 5 with three options selects the last.
                box.SelectedIndex = Math.Max(0, Math.Min(c.Chosen, c.Options.Count - 1));
                rows.Controls.Add(box);
                choices.Add((c, box));
            }

            var use = new Button { Text = "Use these", Width = 110, Height = 34, BackColor = Ui.Orange, Location = new Point(516, 408) };
            AmigaUi.StyleButton(use, false);
            use.Click += (_, __) => {
                // Every conflict is remembered, including ones the user left at the preselected
                // option.
                foreach (var (c, box) in choices) Copies.Remember(s, c, box.SelectedIndex);
                s.Save();
                // Setting DialogResult closes a form shown with ShowDialog and returns this
                // result.
                DialogResult = DialogResult.OK;
            };
            var cancel = new Button { Text = "Cancel", Width = 110, Height = 34, BackColor = Ui.Blue, Location = new Point(638, 408) };
            AmigaUi.StyleButton(cancel, false);
            cancel.Click += (_, __) => DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { rows, use, cancel });
            // Esc triggers Cancel.
            CancelButton = cancel;
        }
    }
}
