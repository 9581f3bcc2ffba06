/*
 * Draws Text with PixelText at a whole-number scale and keeps the control sized to the measured
 * text, so it behaves like an auto-sized label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    /// <summary>Label drawn with the blocky Amiga bitmap font.</summary>
    sealed class PixelLabel : Control {
        public PixelLabel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }
        int pixelScale = 1;
        public int PixelScale {
            get { return pixelScale; }
            // The scale is clamped to at least 1, so 0 or −3 become 1. Empty text is measured as
            // one space so the control keeps its height.
            set { pixelScale = Math.Max(1, value); Size = PixelText.Measure(Text.Length == 0 ? " " : Text, pixelScale); Invalidate(); }
        }
        protected override void OnTextChanged(EventArgs e) {
            base.OnTextChanged(e);
            Size = PixelText.Measure(Text.Length == 0 ? " " : Text, PixelScale);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) {
            // Empty text draws nothing, leaving only the transparent background.
            if (Text.Length == 0) return;
            PixelText.Draw(e.Graphics, Text, 0, 0, ForeColor, PixelScale);
        }
    }
}
