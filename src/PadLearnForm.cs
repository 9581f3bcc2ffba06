using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>Teaches the launcher a pad: asks for each button in turn, watches the pad's raw
    /// state for what changes, and builds the SDL mapping ("a:b1,b:b2,...,dpup:h0.1").</summary>
    internal sealed class PadLearnForm : Form
    {
        static readonly (string Key, string Where)[] Steps = {
            ("a", "the bottom face button"), ("b", "the right face button"), ("x", "the left face button"), ("y", "the top face button"),
            ("leftshoulder", "the left shoulder button"), ("rightshoulder", "the right shoulder button"),
            ("lefttrigger", "the left trigger"), ("righttrigger", "the right trigger"),
            ("back", "Back / Select / Share"), ("start", "Start / Options"),
            ("leftstick", "the left stick (click it)"), ("rightstick", "the right stick (click it)"),
            ("dpup", "D-pad up"), ("dpdown", "D-pad down"), ("dpleft", "D-pad left"), ("dpright", "D-pad right") };
        readonly Timer timer = new Timer { Interval = 30 };
        readonly Label prompt = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        readonly Label progress = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleCenter };
        readonly List<string> pairs = new List<string>();
        readonly int slot;
        readonly PadStyle style;
        PadWatcher.Raw rest;
        int step;
        bool waitRelease = true;

        /// <summary>The learned SDL mapping; set when the dialog ends with OK.</summary>
        public string Mapping { get; private set; }

        public PadLearnForm(int slot, PadProfile profile)
        {
            this.slot = slot;
            style = profile?.Style ?? PadStyle.Generic;
            Text = "Teach the gamepad - " + (profile?.Name ?? "Gamepad");
            BackColor = Theme.Bg; ForeColor = Theme.Text1;
            Font = UiFont.Text(9.75f, GraphicsUnit.Point);
            Cursor = AmigaUi.Pointer;
            ClientSize = new Size(520, 240);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            prompt.Font = UiFont.Strong(14f, GraphicsUnit.Point);
            progress.ForeColor = Theme.Text2;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 8) };
            var cancel = new Button { Text = "Cancel", Width = 110, Height = 34, BackColor = Theme.Edge };
            var skip = new Button { Text = "Not on this pad", Width = 150, Height = 34, BackColor = Theme.Edge };
            AmigaUi.StyleButton(cancel); AmigaUi.StyleButton(skip);
            cancel.Click += (_, __) => DialogResult = DialogResult.Cancel;
            skip.Click += (_, __) => { step++; Ask(); };
            buttons.Controls.AddRange(new Control[] { cancel, skip });
            Controls.Add(prompt); Controls.Add(progress); Controls.Add(buttons);
            CancelButton = cancel;

            // The pad as it lies untouched: a press is whatever differs from this.
            PadWatcher.ReadRaw(slot, out rest);
            timer.Tick += (_, __) => Poll();
            FormClosed += (_, __) => timer.Dispose();
            timer.Start();
            Ask();
        }

        void Ask()
        {
            if (step >= Steps.Length)
            {
                timer.Stop();
                Mapping = string.Join(",", pairs.ToArray());
                DialogResult = DialogResult.OK;
                return;
            }
            prompt.Text = "Press " + Steps[step].Where + "\n(" + PadProfile.Labels(style, Steps[step].Key) + ")";
            progress.Text = string.Format("{0} of {1} - leave the other buttons and the sticks alone", step + 1, Steps.Length);
        }

        void Poll()
        {
            if (!PadWatcher.ReadRaw(slot, out var raw)) return;
            string got = Pressed(raw);
            // Each answer needs the pad let go first, so one press is not taken for two buttons.
            if (waitRelease) { waitRelease = got != null; return; }
            if (got == null) return;
            pairs.Add(Steps[step].Key + ":" + got);
            step++; waitRelease = true;
            Ask();
        }

        /// <summary>What differs from the pad at rest, in SDL terms: a button "bN", a hat direction
        /// "h0.1/2/4/8", or an axis pushed well to one side "+aN" / "-aN"; null when nothing.</summary>
        string Pressed(PadWatcher.Raw r)
        {
            int b = r.Buttons & ~rest.Buttons;
            if (b != 0) return "b" + Enumerable.Range(0, 32).First(i => (b >> i & 1) != 0);
            if (r.Pov != rest.Pov && r.Pov >= 0 && r.Pov < 36000) return "h0." + (1 << ((r.Pov + 4500) / 9000 % 4));
            int[] now = { r.X, r.Y, r.Z, r.R, r.U, r.V }, was = { rest.X, rest.Y, rest.Z, rest.R, rest.U, rest.V };
            for (int i = 0; i < now.Length; i++)
                if (Math.Abs(now[i] - was[i]) > 20000) return (now[i] > was[i] ? "+a" : "-a") + i;
            return null;
        }
    }
}
