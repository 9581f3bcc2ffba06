/*
 * Builds a WinUAE release's zip file name, download URL and display label from its dotted Version
 * and X64 flag.
 */
using System;

namespace AmigaWinLauncher
{
    internal sealed class WinUaeBuild
    {
        public bool X64;

        public string File
        {
            // Version "4.10" with X64 set gives "WinUAE4100_x64.zip".
            get { return "WinUAE" + Version.Replace(".", "") + "0" + (X64 ? "_x64" : "") + ".zip"; }
        }

        public string Url
        {
            get { return "http://download.abime.net/winuae/releases/" + File; }
        }

        public string Label
        {
            get { return "WinUAE " + Version + " (" + (X64 ? "64-bit" : "32-bit") + ")"; }
        }

        public string Version = "";
    }
}
