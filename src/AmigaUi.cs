using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    // The one piece of proper Workbench character in the launcher: every button gets
    // the chiselled 3D bevel, and any window can adopt the same colours.
    internal static class AmigaUi
    {
        public static readonly Color Blue = Color.FromArgb(0, 85, 170);
        public static readonly Color DarkBlue = Color.FromArgb(0, 51, 119);
        public static readonly Color White = Color.White;
        public static readonly Color Black = Color.FromArgb(0, 0, 34);
        public static readonly Color Orange = Color.FromArgb(255, 136, 0);
        public static readonly Color Grey = Color.FromArgb(170, 204, 255);

        // A form drawn on the Workbench blue, with the Topaz font and the custom
        // pointer (when it is on).
        public static void StyleForm(Form f)
        {
            f.BackColor = Ui.Blue; f.ForeColor = Ui.White;
            f.Font = UiFont.Text(9f, GraphicsUnit.Point); f.Cursor = Pointer;
        }

        // The Workbench arrow belongs to the chrome, not only the launcher window: anything
        // that turns Classic on (the Settings window as much as the launcher) gets it, and
        // switching off puts every window back to the system cursor.
        public static Cursor Pointer { get { return Ui.Flat ? Cursors.Default : AmigaPointer; } }

        /// <summary>
        /// Built on first use and kept for the life of the process; every later read returns the
        /// same Cursor.
        /// </summary>
        private static Cursor pointer;
        public static Cursor AmigaPointer { get { return pointer ?? (pointer = MakePointer()); } }
        private static Cursor MakePointer()
        {
            // One character per pixel: k, r and w pick the colours below, anything else is
            // transparent. Twelve by twelve, doubled to 24x24 inside the 32x32 bitmap, leaving the
            // right and bottom edges clear.
            string[] rows = {
                "kk..........", "kwrk........", ".kwrrk......", ".kwrrrrk....",
                "..kwrrrrrk..", "..kwrrrrrrrk", "...kwrrrrk..", "...kwrrrrk..",
                "....kwrkrrk.", "....kwk.krrk", ".....k...krk", "..........k."
            };
            try
            {
                // the pointer drawn at 32px (every pixel two of them), scaled down in the cursor
                using (Bitmap bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    for (int r = 0; r < rows.Length; r++)
                        for (int c = 0; c < rows[r].Length; c++)
                        {
                            Color col;
                            switch (rows[r][c])
                            {
                                case 'k': col = Color.FromArgb(255, 0, 0, 0); break;
                                case 'r': col = Color.FromArgb(255, 221, 34, 0); break;
                                case 'w': col = Color.FromArgb(255, 255, 204, 170); break;
                                default: col = Color.Transparent; break;
                            }
                            for (int dy = 0; dy < 2; dy++)
                                for (int dx = 0; dx < 2; dx++)
                                    bmp.SetPixel(c * 2 + dx, r * 2 + dy, col);
                        }
                    IntPtr hicon = bmp.GetHicon();
                    ICONINFO ii;
                    // Clearing fIcon and putting the hotspot at 0,0 turns the icon's bitmaps into
                    // a cursor whose hot point is the top-left pixel.
                    GetIconInfo(hicon, out ii);
                    ii.fIcon = false; ii.xHotspot = 0; ii.yHotspot = 0;
                    IntPtr cur = CreateIconIndirect(ref ii);
                    // The temporary icon is freed once CreateIconIndirect has built the cursor
                    // from its bitmaps, and so are the copies of them GetIconInfo handed out.
                    DestroyIcon(hicon);
                    DeleteObject(ii.hbmMask); DeleteObject(ii.hbmColor);
                    // A failed cursor, like any exception below, leaves the system arrow instead.
                    return cur != IntPtr.Zero ? new Cursor(cur) : Cursors.Default;
                }
            }
            catch { return Cursors.Default; }
        }
        /// <summary>
        /// Field order must match the Win32 ICONINFO; bool marshals as a four-byte BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot, yHotspot;
            public IntPtr hbmMask, hbmColor;
        }
        [DllImport("user32.dll")] private static extern bool GetIconInfo(IntPtr icon, out ICONINFO info);
        [DllImport("user32.dll")] private static extern IntPtr CreateIconIndirect(ref ICONINFO info);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);

        // A gadget with the Workbench look, and pressable
        public static void StyleButton(Button b, bool primary = false)
        {
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            if (primary) b.BackColor = Ui.Orange;
            else if (b.BackColor == SystemColors.Control) b.BackColor = Ui.Blue;
            b.ForeColor = Ui.InkOn(b.BackColor);
            b.Paint += (_, e) => PaintGadget(e.Graphics, b);
            // Tag carries the pressed state ("down" or null), so a styled button cannot use Tag
            // for anything else.
            b.MouseDown += (_, __) => { b.Tag = "down"; b.Invalidate(); };
            b.MouseUp += (_, __) => { b.Tag = null; b.Invalidate(); };
            // Leaving while held clears the pressed look so the gadget does not stay sunken; it
            // always repaints to drop the hover shade.
            b.MouseLeave += (_, __) => { if (b.Tag != null) { b.Tag = null; } b.Invalidate(); };
            // Checked once at styling time: a button styled while Ui.Flat is false never gets the
            // hover repaint.
            if (Ui.Flat)
                b.MouseEnter += (_, __) => b.Invalidate();
        }

        // A colour pulled toward white (on dark) or black (on light), for the
        // hover and press states of the flat gadget
        private static Color Shade(Color c, double t)
        {
            // Blue (0,85,170) has brightness 0.33, so it moves toward white; t = 0.16 gives
            // (40,112,183). Orange's brightness is exactly 0.5, not above it, so it lightens too.
            Color target = c.GetBrightness() > 0.5f ? Color.Black : Color.White;
            return Color.FromArgb((int)(c.R + (target.R - c.R) * t),
                (int)(c.G + (target.G - c.G) * t), (int)(c.B + (target.B - c.B) * t));
        }

        public static void PaintGadget(Graphics g, Button b)
        {
            Rectangle r = b.ClientRectangle;
            bool down = b.Tag as string == "down";
            if (Ui.Flat)
            {
                // Flat: a plain border round the button's colour, the face shaded under
                // the pointer and more when it is held.
                Color face = b.Enabled ? b.BackColor : Ui.DarkBlue;
                // Hover is read from the mouse position at paint time, which is why MouseEnter and
                // MouseLeave invalidate.
                bool over = b.Enabled && b.ClientRectangle.Contains(b.PointToClient(Control.MousePosition));
                if (down || over) face = Shade(face, down ? 0.16 : 0.08);
                using (SolidBrush fb = new SolidBrush(face)) g.FillRectangle(fb, r);
                using (Pen border = new Pen(Ui.Black))
                    g.DrawRectangle(border, 0, 0, r.Width - 1, r.Height - 1);
                // Button text writes "&&" for one ampersand; NoPrefix draws it literally, so the
                // pair is collapsed by hand.
                TextRenderer.DrawText(g, b.Text.Replace("&&", "&"), b.Font, r,
                    b.Enabled ? b.ForeColor : Ui.Grey,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                return;
            }
            using (SolidBrush fb = new SolidBrush(b.Enabled ? b.BackColor : Ui.DarkBlue))
                g.FillRectangle(fb, r);
            // light on the top and left when up, black there when pressed (and the usual flip underneath)
            using (Pen hi = new Pen(down ? Ui.Black : Ui.Light, 2f))
            {
                // A 2 px pen straddles its line, so y = 1 covers rows 0 and 1, and the line at
                // Height - 1 covers the last two rows.
                g.DrawLine(hi, 0, 1, r.Width, 1);
                g.DrawLine(hi, 1, 0, 1, r.Height);
            }
            using (Pen lo = new Pen(down ? Ui.Light : Ui.Black, 2f))
            {
                g.DrawLine(lo, 0, r.Height - 1, r.Width, r.Height - 1);
                g.DrawLine(lo, r.Width - 1, 0, r.Width - 1, r.Height);
            }
            // The pressed label shifts one pixel down and right to match the sunken bevel.
            if (down) r.Offset(1, 1);
            // the label, in the button's own font
            TextRenderer.DrawText(g, b.Text.Replace("&&", "&"), b.Font, r,
                b.Enabled ? b.ForeColor : Ui.Grey,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // Pixel text for the Workbench window title bars; the drawing is done by AmigaFont.
    internal static class PixelText
    {
        /// <summary>
        /// Plain pass-throughs to AmigaFont with the same arguments.
        /// </summary>
        public static Size Measure(string text, int scale) { return AmigaFont.Measure(text, scale); }
        public static void Draw(Graphics g, string text, int x, int y, Color color, int scale)
        {
            AmigaFont.Draw(g, text, x, y, color, scale);
        }

    }

    // A window in the Workbench look: blue, drawn border, the pixel close/depth
    // gadgets in its title bar.
    internal sealed class WbWindow : Panel
    {
        public const int Bar = 20;
        private string title;
        public WbWindow(string title)
        {
            this.title = title;
            // Own painting with double buffering; ResizeRedraw because the border and right-hand
            // gadgets depend on the current size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Blue; ForeColor = Ui.White;
            // The 24 px top padding keeps child controls below the 20 px title strip.
            Padding = new Padding(6, 24, 6, 6); Margin = new Padding(0, 0, 0, 6);
            Dock = DockStyle.Fill;
        }
        /// <summary>
        /// Setting the title repaints at once.
        /// </summary>
        public string Title { get { return title; } set { title = value; Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int w = Width, h = Height;
            if (Ui.Flat)
            {
                // Flat: the ordinary Workbench window (a drawn border, no separate title bar,
                // its name at the top).
                using (Pen border = new Pen(Ui.Black)) e.Graphics.DrawRectangle(border, 0, 0, w - 1, h - 1);
                // Drawn in the top Bar-high strip and ellipsised when wider than the window less
                // 16 px.
                if (title.Length > 0)
                    using (Font tf = UiFont.Strong(9f, GraphicsUnit.Point))
                        TextRenderer.DrawText(g, title, tf, new Rectangle(8, 0, w - 16, Bar), Ui.Orange,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                return;
            }
            using (SolidBrush light = new SolidBrush(Ui.Light), blue = new SolidBrush(Ui.Blue),
                   black = new SolidBrush(Ui.Black), orange = new SolidBrush(Ui.Orange))
            {
                // chiselled border: light down both sides and along the bottom
                g.FillRectangle(light, 0, 0, 2, h);
                g.FillRectangle(light, w - 2, 0, 2, h);
                g.FillRectangle(light, 0, h - 2, w, 2);
                using (SolidBrush bar = new SolidBrush(Ui.TitleBar)) g.FillRectangle(bar, 0, 0, w, Bar);

                // close gadget (left), sunken; depth gadget (right) raised
                g.FillRectangle(blue, 22, 0, 2, Bar);
                g.FillRectangle(blue, 7, 6, 8, 8);
                g.FillRectangle(light, 9, 8, 4, 4);
                g.FillRectangle(orange, 10, 9, 2, 2);
                // At a width of 300, gx is 256 and gx2 277; the separators sit at 254 and 275.
                int gx = w - 40 - 4;       // the depth gadgets, 40 px in from the right edge
                g.FillRectangle(blue, gx - 2, 0, 2, Bar); g.FillRectangle(blue, gx + Bar - 1, 0, 2, Bar);
                g.FillRectangle(blue, gx + 4, 4, 10, 8);
                g.FillRectangle(light, gx + 6, 6, 6, 4);
                g.FillRectangle(black, gx + 8, 8, 8, 7);
                int gx2 = gx + 21;
                g.FillRectangle(black, gx2 + 4, 4, 10, 8);
                g.FillRectangle(blue, gx2 + 8, 8, 8, 7);

                if (title.Length > 0)
                    PixelText.Draw(g, title, 30, 2, Ui.TitleInk, 1);
            }
        }
    }
}
