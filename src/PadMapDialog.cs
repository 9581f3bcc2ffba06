using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>
    /// What each pad button does in a game: one row per button of PadLayout.Buttons with a choice
    /// of PadLayout.Actions(). For one game (defaultsMode false) the rows start from the base
    /// layout with the game's overrides on top, and Result holds only what differs from the base
    /// ("None" where a base binding is taken away). For the defaults, Result is every bound button.
    /// </summary>
    internal sealed class PadMapDialog : Form
    {
        readonly Dictionary<string, ComboBox> boxes = new Dictionary<string, ComboBox>();
        readonly Dictionary<string, List<(string Value, string Text)>> choices = new Dictionary<string, List<(string, string)>>();

        public Dictionary<string, string> Result { get; private set; }

        public PadMapDialog(string title, Dictionary<string, string> baseLayout, Dictionary<string, string> overrides, bool defaultsMode, bool shortcuts)
        {
            Text = defaultsMode ? "Gamepad buttons for every game" : "Gamepad buttons - " + title;
            BackColor = Theme.Bg; ForeColor = Theme.Text1;
            Font = UiFont.Text(9.75f, GraphicsUnit.Point);
            Cursor = AmigaUi.Pointer;
            ClientSize = new Size(520, 600);
            MinimumSize = new Size(420, 360);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;

            var note = new Label
            {
                Dock = DockStyle.Top, Height = 64, ForeColor = Theme.Text2, Padding = new Padding(12, 10, 12, 0),
                Text = PadProfiles.L("a") + " is fire, the stick and the D-pad steer the joystick."
                    + (shortcuts ? "  " + PadProfiles.L("back") + " is kept for the launcher's shortcuts (" + PadProfiles.L("back") + " + another button)." : "")
                    + (defaultsMode ? "  A game's own setup can change these." : ""),
            };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12, 4, 12, 4) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var actions = PadLayout.Actions();
            foreach (var (key, caption) in PadLayout.Buttons)
            {
                string label = PadProfiles.L(key);
                string now = overrides.TryGetValue(key, out var o) ? o : baseLayout.TryGetValue(key, out var b) ? b : PadLayout.Nothing;
                var list = actions.ToList();
                // A value the list does not offer (from a game's setup) stays choosable as it is.
                if (!list.Any(a => a.Value.Equals(now, StringComparison.OrdinalIgnoreCase))) list.Add((now, now));
                var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text1 };
                box.Items.AddRange(list.Select(a => (object)a.Text).ToArray());
                box.SelectedIndex = list.FindIndex(a => a.Value.Equals(now, StringComparison.OrdinalIgnoreCase));
                box.Enabled = !(shortcuts && key == "back");
                boxes[key] = box; choices[key] = list;
                int row = grid.RowCount++;
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                grid.Controls.Add(new Label { Text = caption + (label != caption && label != key.ToUpperInvariant() ? "  (" + label + ")" : ""), AutoSize = true, Margin = new Padding(3, 7, 3, 3) }, 0, row);
                grid.Controls.Add(box, 1, row);
            }

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 8) };
            var ok = new Button { Text = "OK", Width = 110, Height = 34, BackColor = Theme.Go };
            var cancel = new Button { Text = "Cancel", Width = 110, Height = 34, BackColor = Theme.Edge };
            AmigaUi.StyleButton(ok, true); AmigaUi.StyleButton(cancel);
            ok.Click += (_, __) =>
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in boxes)
                {
                    string chosen = choices[kv.Key][kv.Value.SelectedIndex].Value;
                    string was = baseLayout.TryGetValue(kv.Key, out var b) ? b : PadLayout.Nothing;
                    if (defaultsMode ? chosen != PadLayout.Nothing : !chosen.Equals(was, StringComparison.OrdinalIgnoreCase)) result[kv.Key] = chosen;
                }
                Result = result;
                DialogResult = DialogResult.OK;
            };
            cancel.Click += (_, __) => DialogResult = DialogResult.Cancel;
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            // The Fill grid goes in first so it takes only the space between the note and the buttons.
            Controls.Add(grid); Controls.Add(note); Controls.Add(buttons);
            AcceptButton = ok; CancelButton = cancel;
        }
    }
}
