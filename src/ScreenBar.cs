/*
 * Paints two self-drawn controls: a 22-pixel bar docked at the top that shows Text, and a zoomable
 * title that draws Text over a shadow with a row of coloured bars beneath it. ScreenBar repaints
 * when Text changes. AmigaLogo sizes itself from its text and Zoom and refits only when Zoom
 * changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    /// <summary>
    /// Amiga shell title bar across the top of the window. Classic style draws the
    /// Workbench gadgets at the right end of the bar.
    /// </summary>
    sealed class ScreenBar : Control {
        public ScreenBar() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            Height = 22;
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            // When Ui.Flat is set, the bar is plain: a filled background, a one-pixel bottom line,
            // and the text in a font that is created and disposed on each paint.
            if (Ui.Flat) {
                g.Clear(Ui.Blue);
                using (var line = new Pen(Ui.Black)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
                using (var body = UiFont.Text(9f)) {
                    TextRenderer.DrawText(g, Text, body, new Rectangle(6, 0, Width - 12, Height),
                        Ui.Grey, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
                return;
            }
            // Otherwise the bar has a 2-pixel black bottom edge, pixel-font text at scale 1, and
            // gadgets packed into the last 46 pixels.
            g.Clear(Ui.Light);
            using (var blue = new SolidBrush(Ui.Blue))
            using (var black = new SolidBrush(Ui.Black))
            using (var light = new SolidBrush(Ui.Light)) {
                g.FillRectangle(black, 0, Height - 2, Width, 2);
                PixelText.Draw(g, Text, 6, 2, Ui.TitleInk, 1);

                // Gadget positions are offsets from right = Width − 46, so they stay pinned to the
                // right edge: at a Width of 800, the first separator starts at x = 752.
                int right = Width - 46;
                g.FillRectangle(blue, right - 2, 0, 2, Height - 2);
                g.FillRectangle(blue, right + 4, 4, 10, 8);
                g.FillRectangle(light, right + 6, 6, 6, 4);
                g.FillRectangle(black, right + 8, 8, 8, 7);
                g.FillRectangle(blue, right + 21, 0, 2, Height - 2);
                g.FillRectangle(black, right + 27, 4, 10, 8);
                g.FillRectangle(blue, right + 31, 8, 8, 7);
            }
        }
    }

    /// <summary>Title screen wordmark, drawn with black shadow, light fill and a rainbow bar.</summary>
    sealed class AmigaLogo : Control {
        int zoom = 3;
        public AmigaLogo(string text) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Text = text;
            Fit();
        }
        /// <summary>
        /// Only a changed value triggers a refit and repaint.
        /// </summary>
        public int Zoom { get { return zoom; } set { if (value != zoom) { zoom = value; Fit(); Invalidate(); } } }
        /// <summary>
        /// Adds 4 pixels of width and 10 of height to the measured text, leaving room below the
        /// text for the bars drawn at Height − 5.
        /// </summary>
        void Fit() { var n = PixelText.Measure(Text, zoom); Size = new Size(n.Width + 4, n.Height + 10); }
        protected override void OnPaint(PaintEventArgs e) {
            // The shadow is drawn first, offset one zoom step right and down, and the light fill
            // is then drawn over it at the origin.
            PixelText.Draw(e.Graphics, Text, zoom, zoom, Ui.Black, zoom);
            PixelText.Draw(e.Graphics, Text, 0, 0, Ui.Light, zoom);
            var bar = new[] {
                Color.FromArgb(230, 60, 60), Ui.Orange, Color.FromArgb(250, 210, 40),
                Color.FromArgb(60, 170, 80), Color.FromArgb(40, 120, 220)
            };
            // Five 14-pixel segments at 16-pixel steps span 78 pixels and do not scale with Zoom.
            for (int i = 0; i < bar.Length; i++) {
                using (var b = new SolidBrush(bar[i]))
                    e.Graphics.FillRectangle(b, i * 16, Height - 5, 14, 4);
            }
        }
    }
}
