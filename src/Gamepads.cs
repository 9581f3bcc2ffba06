/*
 * Counts the game controllers that the Windows multimedia joystick API reports as responding. It
 * probes at most the first 16 device ids and polls each one once.
 */
using System;
using System.Runtime.InteropServices;

namespace AmigaWinLauncher
{
    internal static class Gamepads
    {
        [DllImport("winmm.dll")]
        private static extern int joyGetNumDevs();

        [DllImport("winmm.dll")]
        private static extern int joyGetPosEx(int id, ref JOYINFOEX info);

        public static int Count()
        {
            int n = 0;
            try
            {
                // A device counts only when joyGetPosEx returns 0, so ids with nothing attached
                // are skipped.
                for (int i = 0; i < Math.Min(joyGetNumDevs(), 16); i++)
                {
                    var j = new JOYINFOEX { dwSize = Marshal.SizeOf(typeof(JOYINFOEX)), dwFlags = PadWatcher.JOY_RETURNALL };
                    if (joyGetPosEx(i, ref j) == 0) n++;
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// The field order and 4-byte ints mirror the native JOYINFOEX, which is why dwSize is set
        /// from Marshal.SizeOf.
        /// </summary>
        private struct JOYINFOEX
        {
            public int dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            public int dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
        }
    }
}
