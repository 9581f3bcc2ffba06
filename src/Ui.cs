using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Which look the launcher wears. <c>"wb13"</c> (Workbench 1.3) and <c>"wb31"</c>
    /// (Workbench 2.0/3.1) are fixed palettes; <c>"desktop"</c> reads your Windows theme
    /// instead — your accent colour, and dark mode where you use it. Everything is drawn from
    /// the palette fields below, so one switch re-dresses the whole app.
    /// </summary>
    internal static class Ui
    {
        public const string Wb13 = "wb13";
        public const string Wb31 = "wb31";
        public const string Desktop = "desktop";

        /// <summary>The options, in the order the Theme menu lists them.</summary>
        public static readonly (string Key, string Name)[] All =
        {
            (Wb13,    "Workbench 1.3 (blue)"),
            (Wb31,    "Workbench 2.0 / 3.1 (grey)"),
            (Desktop, "Like my Windows desktop (light / dark, accent colour)"),
        };

        // The active palette. These are the Workbench 1.3 colours; Use and UseDesktop
        // overwrite every field for the other looks.
        public static Color Blue = AmigaUi.Blue;
        public static Color DarkBlue = AmigaUi.DarkBlue;
        public static Color White = AmigaUi.White;
        public static Color Black = AmigaUi.Black;
        public static Color Orange = AmigaUi.Orange;
        public static Color Grey = AmigaUi.Grey;
        /// <summary>Ink for text on a surface drawn in <see cref="Black"/>.</summary>
        public static Color Light = Color.White;
        /// <summary>Ink for text on the <see cref="TitleBar"/> strip.</summary>
        public static Color TitleInk = AmigaUi.Blue;
        /// <summary>Warning colour.</summary>
        public static Color Warn = Color.FromArgb(255, 204, 0);
        /// <summary>The toolbar strip behind its text.</summary>
        public static Color TitleBar = Color.White;
        /// <summary>Ink for text on the <see cref="Orange"/> selection colour.</summary>
        public static Color SelInk = AmigaUi.Black;
        /// <summary>Secondary ink on the selection colour.</summary>
        public static Color SelInk2 = AmigaUi.DarkBlue;

        /// <summary>
        /// Starts as Wb13, which matches the initial field values above.
        /// </summary>
        public static string Current { get; private set; } = Wb13;
        public static bool Flat => Current == Desktop;

        /// <summary>Whether the desktop palette was built in dark mode.</summary>
        public static bool DarkDesktop { get; private set; }
        /// <summary>
        /// The mode and accent the desktop palette was built from, compared by DesktopChanged;
        /// empty until UseDesktop runs.
        /// </summary>
        private static string desktopSeen = "";

        public static void Use(string look)
        {
            // Any other value, null included, falls back to Workbench 1.3.
            Current = look == Wb31 ? Wb31 : look == Desktop ? Desktop : Wb13;
            if (Current == Wb31)
            {
                Blue = Color.FromArgb(170, 170, 170);          // mid-grey screen
                DarkBlue = Color.FromArgb(153, 153, 153);
                // The fields name roles, not colours: White is the primary ink, so here it is
                // black.
                White = Color.Black;
                Black = Color.FromArgb(0, 0, 0);
                Orange = Color.FromArgb(34, 68, 136);          // selection blue
                Grey = Color.FromArgb(51, 51, 68);
                Light = Color.White;
                TitleBar = Color.FromArgb(102, 136, 187);
                TitleInk = Color.Black;
                SelInk = Color.White;
                SelInk2 = Color.FromArgb(204, 214, 235);
                Warn = Color.FromArgb(153, 34, 0);
                return;
            }
            if (Current == Desktop)
            {
                UseDesktop();
                return;
            }
            // Every field is reset, so switching back from another look leaves none of its colours
            // behind.
            Blue = AmigaUi.Blue;
            DarkBlue = AmigaUi.DarkBlue;
            White = AmigaUi.White;
            Black = AmigaUi.Black;
            Orange = AmigaUi.Orange;
            Grey = AmigaUi.Grey;
            Light = Color.White;
            TitleInk = AmigaUi.Blue;
            Warn = Color.FromArgb(255, 204, 0);
            TitleBar = Color.White;                            // the toolbar sits on white here
            SelInk = AmigaUi.Black;
            SelInk2 = AmigaUi.DarkBlue;
        }

        // ---- the Windows desktop --------------------------------------------

        /// <summary>Your Windows dark/light mode and accent colour (the accent if the OS holds one).</summary>
        private static (bool Dark, Color Accent) ReadDesktop()
        {
            bool dark = false;
            Color accent = SystemColors.Highlight;          // fallback when no accent is stored
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object v = k?.GetValue("AppsUseLightTheme");
                    // With a missing key or a non-DWORD value the light mode stays.
                    if (v is int lt) dark = lt == 0;        // 0 = apps use the dark theme
                }
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM"))
                {
                    // AccentColor is stored as 0xAABBGGRR; ColorizationColor, the older value,
                    // as 0xAARRGGBB.
                    object v = k?.GetValue("AccentColor");
                    // DWORDs come back as int, so values with the top bit set are negative; the
                    // shifts are masked, so the result is unaffected. Alpha is dropped.
                    if (v is int a)
                    {
                        accent = Color.FromArgb(a & 0xff, (a >> 8) & 0xff, (a >> 16) & 0xff);
                    }
                    else if ((v = k?.GetValue("ColorizationColor")) is int p)
                    {
                        // Example: 0x80112233 gives R 0x11, G 0x22, B 0x33; the alpha byte is
                        // ignored.
                        int c = p & 0xffffff;
                        accent = Color.FromArgb((c >> 16) & 0xff, (c >> 8) & 0xff, c & 0xff);
                    }
                }
            }
            catch { /* defaults hold */ }
            return (dark, accent);
        }

        /// <summary>
        /// Repaints the palette from the Windows desktop; <paramref name="forceDark"/>, when
        /// given, overrides the desktop's dark/light mode.
        /// </summary>
        internal static void UseDesktop(bool? forceDark = null)
        {
            Current = Desktop;
            var (dark, accent) = ReadDesktop();
            // For example "dark" followed by the accent's ARGB value as a signed decimal. Taken
            // before a forced mode, so DesktopChanged compares Windows with Windows.
            desktopSeen = (dark ? "dark" : "light") + accent.ToArgb();
            // Only the mode is forced; the accent is still read from Windows.
            if (forceDark.HasValue) dark = forceDark.Value;
            DarkDesktop = dark;

            // Blue and DarkBlue must be set before the accent is fitted below, since Readable
            // tests against them.
            if (dark)
            {
                Blue = Color.FromArgb(32, 32, 32);                    // screen
                DarkBlue = Color.FromArgb(43, 43, 43);                // cards, just above the screen
                White = Color.FromArgb(240, 240, 240);                // primary text
                Grey = Color.FromArgb(170, 170, 170);                 // secondary text
                Black = Color.FromArgb(80, 80, 80);                   // edges
                Light = Color.FromArgb(240, 240, 240);
                Warn = Color.FromArgb(255, 200, 80);
            }
            else
            {
                Blue = Color.FromArgb(243, 243, 243);
                DarkBlue = Color.White;
                White = Color.FromArgb(28, 28, 28);
                Grey = Color.FromArgb(96, 96, 96);
                Black = Color.FromArgb(190, 190, 190);
                Light = Color.FromArgb(28, 28, 28);
                Warn = Color.FromArgb(176, 40, 20);
            }
            // The accent, brightened or darkened until it reads against the screen and the cards.
            Orange = Readable(accent, dark ? Color.White : Color.Black, Blue, DarkBlue);
            // The toolbar strip shows the accent itself, with whichever of black or white reads best on it.
            TitleBar = accent;
            // On a tie between black and white, white wins.
            TitleInk = InkFor(accent);
            // Selection ink.
            SelInk = InkFor(Orange);
            // A quarter of the way from the ink toward the selection colour: white ink on (0, 90,
            // 160) gives (191, 213, 231), truncated.
            SelInk2 = Mix(SelInk, Orange, 0.25);
        }

        /// <summary>True when the Windows mode or accent differ from what the desktop palette was built from.</summary>
        public static bool DesktopChanged()
        {
            // Other looks never report a change, since they do not depend on Windows.
            if (!Flat) return false;
            var (dark, accent) = ReadDesktop();
            return desktopSeen != (dark ? "dark" : "light") + accent.ToArgb();
        }

        // ---- colour -----------------------------------------------------------

        /// <summary>WCAG relative luminance, 0 (black) .. 1 (white).</summary>
        private static double Lum(Color c)
        {
            // sRGB to linear light; the 0.03928 threshold is the one WCAG uses.
            double C(int v) { double x = v / 255.0; return x <= .03928 ? x / 12.92 : Math.Pow((x + .055) / 1.055, 2.4); }
            return .2126 * C(c.R) + .7152 * C(c.G) + .0722 * C(c.B);
        }
        public static double Contrast(Color a, Color b)
        {
            double x = Lum(a), y = Lum(b);
            // The ratio runs from 1 (same colour) to 21 (black on white: 1.05 / 0.05).
            return (Math.Max(x, y) + .05) / (Math.Min(x, y) + .05);
        }
        /// <summary>
        /// t = 0 gives a and t = 1 gives b; the result is always opaque and each channel is
        /// truncated.
        /// </summary>
        private static Color Mix(Color a, Color b, double t) => Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        private static Color InkFor(Color back) =>
            Contrast(back, Color.White) >= Contrast(back, Color.Black) ? Color.White : Color.Black;

        /// <summary>
        /// The nearest step from <paramref name="c"/> — walking toward <paramref name="toward"/> —
        /// that reads as text on every one of <paramref name="backs"/> (4.5:1 is WCAG AA for
        /// body copy). If no step clears all of them, <paramref name="toward"/> itself is returned.
        /// </summary>
        private static Color Readable(Color c, Color toward, params Color[] backs)
        {
            // Walks in steps of 0.05, so the first colour that passes is the one nearest the
            // accent.
            for (double t = 0; t <= 1.0; t += .05)
            {
                var m = Mix(c, toward, t);
                if (System.Linq.Enumerable.All(backs, b => Contrast(m, b) >= 4.5)) return m;
            }
            return toward;
        }

        /// <summary>
        /// Ink for what sits on a surface of the palette: <see cref="Black"/>,
        /// <see cref="Orange"/> and <see cref="Light"/> get their own ink, anything else
        /// <see cref="White"/>.
        /// </summary>
        public static Color InkOn(Color back)
        {
            // Compared by ARGB because Color equality also weighs the colour's name, so a named
            // and a built colour with the same value would differ.
            if (back.ToArgb() == Black.ToArgb()) return Light;
            if (back.ToArgb() == Orange.ToArgb()) return SelInk;
            if (back.ToArgb() == Light.ToArgb())
                return Flat ? Blue
                    : Current == Wb31 ? Color.Black
                    : AmigaUi.Black;
            return White;
        }

        /// <summary>
        /// Under the dark desktop palette on Windows 10 and later, gives each open form a dark
        /// title bar and dark scrollbars, once, as forms appear.
        /// </summary>
        public static void FollowDarkMode()
        {
            // With another look or on Windows before 10 this does nothing.
            if (!(Flat && DarkDesktop && Environment.OSVersion.Version.Major >= 10)) return;
            // Runs on every idle, so forms opened after this call are caught too; the set makes
            // sure each form is treated once.
            Application.Idle += (_, _) =>
            {
                foreach (Form f in Application.OpenForms)
                    if (!themed.Contains(f) && f.IsHandleCreated
                        && !(f is BigPictureForm) && !(f is AttractForm))   // these two are left as they are
                    {
                        themed.Add(f);
                        // Dropping closed forms keeps the set from holding on to them.
                        f.FormClosed += (_, _) => themed.Remove(f);
                        DarkTitle(f.Handle);
                        Dark(f);
                    }
            };
        }

        // Forms already given the dark treatment.
        private static readonly HashSet<Form> themed = new HashSet<Form>();

        // Asked for by value (see https://learn.microsoft.com/windows/win32/api/dwmapi/
        // ne-dwmapi-dwmwindowattribute): 20 on Windows 10 2004 and later, 19 before.
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        // The system dark title bar, where the build supports it.
        private static void DarkTitle(IntPtr hwnd)
        {
            try
            {
                // The size is 4, the byte count of the int passed by reference.
                int on = 1;
                // A nonzero HRESULT means this build does not know attribute 20, so 19 is tried.
                if (DwmSetWindowAttribute(hwnd, 20, ref on, 4) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref on, 4);
            }
            catch { }
        }

        // Gives scrolling controls the dark Explorer theme, down the whole control tree and
        // for controls added later.
        private static void Dark(Control c)
        {
            // ScrollableControl also takes in forms and panels.
            if (c is ListBox or ListView or TreeView or TextBoxBase or ScrollableControl or DataGridView)
            {
                if (c.IsHandleCreated) Scrollbars(c);
                else c.HandleCreated += (_, _) => Scrollbars(c);
            }
            // Hooks each container so controls added later get the same treatment, down their own
            // trees too.
            c.ControlAdded += (_, e) => Dark(e.Control);
            foreach (Control k in c.Controls) Dark(k);
        }

        private static void Scrollbars(Control c)
        {
            // Failures are swallowed; such a control keeps its light scrollbars.
            try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
        }
    }
}
