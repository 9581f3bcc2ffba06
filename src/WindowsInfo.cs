/*
 * Picks the Windows release and bitness to target, preferring AppSettings overrides over detection
 * from Environment.OSVersion, and maps the release to a display name and a Direct3D renderer
 * value.
 */
using System;

namespace AmigaWinLauncher
{
    internal static class WindowsInfo
    {
        public static WinVer Detect()
        {
            Version v = Environment.OSVersion.Version;
            if (v.Major < 6) return WinVer.XP;
            if (v.Major == 6 && v.Minor == 0) return WinVer.Vista;
            if (v.Major == 6 && v.Minor == 1) return WinVer.Win7;
            if (v.Major == 6) return WinVer.Win8;
            // Windows 11 still reports major version 10, so build 22000 or later is what separates
            // it from 10.
            return v.Build >= 22000 ? WinVer.Win11 : WinVer.Win10;
        }

        public static bool Is64 { get { return Environment.Is64BitOperatingSystem; } }

        public static WinVer Current(AppSettings s)
        {
            // Enum.IsDefined on a string checks member names, so a null or unknown override falls
            // back to detection.
            if (s.WindowsOverride != null && Enum.IsDefined(typeof(WinVer), s.WindowsOverride))
                return Compat.ParseEnum<WinVer>(s.WindowsOverride);
            return Detect();
        }

        public static bool Current64(AppSettings s)
        {
            return s.WindowsOverride64 ?? Is64;
        }

        public static string Name(WinVer w)
        {
            switch (w)
            {
                case WinVer.XP: return "Windows XP";
                case WinVer.Vista: return "Windows Vista";
                case WinVer.Win7: return "Windows 7";
                case WinVer.Win8: return "Windows 8 / 8.1";
                case WinVer.Win10: return "Windows 10";
                default: return "Windows 11";
            }
        }

        public static string GfxApi(AppSettings s)
        {
            // Compares the underlying enum values, so any member numbered at or above Win8 gets
            // direct3d11.
            return (int)Current(s) >= (int)WinVer.Win8 ? "direct3d11" : "direct3d";
        }
    }
}
