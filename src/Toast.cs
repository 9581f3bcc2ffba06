/*
 * Shows a brief borderless note centred near the top of the primary screen, then hides it when a
 * timer runs out. Flash sets the text and font, shows the form without activating it, and lays it
 * out so the auto-sized width is known. It then centres the note and restarts the timer, so a
 * later Flash replaces the text and extends the display.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>A short note at the top of the screen that never takes focus.</summary>
    internal sealed class Toast : Form
    {
        static readonly Font big = UiFont.Display(16f), small = UiFont.Strong(13f);
        readonly Label label;
        readonly Timer timer = new Timer { Interval = 2200 };

        public Toast()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Ui.Blue;
            Opacity = 0.92;
            Padding = new Padding(18, 10, 18, 10);
            AutoSize = true;                             // shrink to the text, so a two-line one is not clipped
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            label = new Label { AutoSize = true, ForeColor = Color.White, Font = big };
            Controls.Add(label);
            timer.Tick += delegate { timer.Stop(); Hide(); };
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams       // noactivate + toolwindow + transparent + topmost, so it never steals focus
        {
            get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x80 | 0x20 | 0x08; return p; }
        }

        public void Flash(string text, string icon = "") => Flash(text, icon, 2200);

        public void Flash(string text, string icon, int ms)
        {
            if (string.IsNullOrEmpty(text)) return;
            timer.Interval = ms;
            // Multi-line text gets the smaller font, which keeps the auto-sized note compact.
            label.Font = text.Contains('\n') ? small : big;
            label.Text = icon.Length > 0 ? icon + "  " + text : text;
            var screen = Screen.PrimaryScreen.Bounds;
            if (!Visible) Show();
            // Layout has to run before positioning, because Width only fits the new text
            // afterwards; centring first would use the previous size.
            PerformLayout();
            Location = new Point(screen.Left + (screen.Width - Width) / 2, screen.Top + 40);
            // Stopping before starting resets the countdown, so a new note gets its full time even
            // when one is already showing.
            timer.Stop();
            timer.Start();
        }
    }
}
