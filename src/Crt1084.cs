using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>
    /// The "Amiga 1084 CRT (15 kHz)" look: every Amiga line gets as many whole screen rows as fit
    /// (scanlines between them), and the picture may be up to 8 % narrower than 4:3 before a row
    /// is given up. A phosphor-stripe mask goes into WinUAE's plugins\masks folder.
    /// </summary>
    internal sealed class Crt1084
    {
        public const string Mask = "awl-1084.png";
        public int Lines { get; private set; }     // Amiga lines shown: 256 PAL, 240 NTSC (with overscan)
        public int Rows { get; private set; }      // screen rows per Amiga line
        public Size Picture { get; private set; }  // the picture on the screen

        public string Text
        {
            get { return string.Format("1084 CRT: {0} screen rows per Amiga line, picture {1} x {2}", Rows, Picture.Width, Picture.Height); }
        }

        public static Crt1084 For(AppSettings s, GameOptions o, bool ntsc)
        {
            var scr = Screen.PrimaryScreen.Bounds.Size;
            var area = o.Screen == ScreenMode.Window ? UaeConfig.WindowSize(scr.Width, scr.Height) : scr;
            int lines = ntsc ? 240 : 256;
            int rows = Math.Max(1, area.Height / lines);
            // For example 1280 x 1024, PAL: 4 rows give 1024 high, 4:3 would be 1365 wide; 1280 is
            // 6 % narrower, so 4 rows stay and the picture fills the screen.
            while (rows > 1 && lines * rows * 4 / 3.0 * 0.92 > area.Width) rows--;
            int h = lines * rows;
            return new Crt1084 { Lines = lines, Rows = rows, Picture = new Size(Math.Min(area.Width, h * 4 / 3), h) };
        }

        /// <summary>Writes the display keys; the line-doubled hires frame (720 wide, 2 x Lines
        /// high) is zoomed to Picture.</summary>
        public static void Write(Action<string, object> K, Crt1084 c, string winuaeDir)
        {
            K("gfx_linemode", c.Rows >= 2 ? "scanlines" : "double");
            K("gfx_filter_scanlines", c.Rows >= 2 ? 35 : 0);
            K("gfx_filter_bilinear", "true");
            K("gfx_filter_autoscale", "manual");
            K("gfx_filter_keep_aspect", "false");
            K("gfx_filter_horiz_zoom_multf", (c.Picture.Width / 720.0).ToString("0.000000", CultureInfo.InvariantCulture));
            K("gfx_filter_vert_zoom_multf", (c.Picture.Height / (2.0 * c.Lines)).ToString("0.000000", CultureInfo.InvariantCulture));
            if (WriteMask(Path.Combine(winuaeDir, "plugins", "masks"))) K("gfx_filter_mask", Mask);
        }

        /// <summary>An aperture-grille mask: red, green and blue columns, slightly dimmed. False
        /// when it cannot be written (no WinUAE folder, read-only).</summary>
        static bool WriteMask(string dir)
        {
            string file = Path.Combine(dir, Mask);
            if (File.Exists(file)) return true;
            try
            {
                Directory.CreateDirectory(dir);
                using (var bmp = new Bitmap(3, 1))
                {
                    bmp.SetPixel(0, 0, Color.FromArgb(255, 170, 170));
                    bmp.SetPixel(1, 0, Color.FromArgb(170, 255, 170));
                    bmp.SetPixel(2, 0, Color.FromArgb(170, 170, 255));
                    bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                }
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>The primary display: its size, refresh rate and whether it offers 50 Hz at that size.</summary>
    internal sealed class DisplayInfo
    {
        public Size Size { get; private set; }
        public int Hz { get; private set; }             // 0 when Windows does not say
        public bool Supports50Hz { get; private set; }

        public string Summary
        {
            get { return string.Format("{0} x {1}{2}, 50 Hz {3}", Size.Width, Size.Height, Hz > 0 ? " at " + Hz + " Hz" : "", Supports50Hz ? "available" : "not offered"); }
        }

        public static DisplayInfo Primary(AppSettings s)
        {
            var d = new DisplayInfo { Size = Screen.PrimaryScreen.Bounds.Size };
            try
            {
                var m = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                if (EnumDisplaySettings(null, -1, ref m)) d.Hz = m.dmDisplayFrequency;   // ENUM_CURRENT_SETTINGS
                for (int i = 0; !d.Supports50Hz && EnumDisplaySettings(null, i, ref m); i++)
                    d.Supports50Hz = m.dmDisplayFrequency == 50 && m.dmPelsWidth == d.Size.Width && m.dmPelsHeight == d.Size.Height;
            }
            catch { }   // no user32 (Mono): the size alone
            return d;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
    }
}
