using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AmigaWinLauncher
{
    /// Paths are stored against the folder the launcher sits in, so they still work when the
    /// launcher is moved or its drive gets another letter.  A path under that folder is stored
    /// relative to it, a path elsewhere on the same drive is stored with a drive token in place
    /// of the drive, and anything else is stored as the absolute path it was handed over as.
    /// Resolve() turns a stored path back into a full one.
    internal static class Portable
    {
        private const string DriveToken = "%DRIVE%\\";

        private static string AppDir
        {
            // Ends with exactly one backslash, so a prefix test stops at a folder boundary:
            // "C:\Launcher2\x" does not match "C:\Launcher\".
            get { return AppSettings.AppDir.TrimEnd('\\') + "\\"; }
        }

        public static string Store(string path)
        {
            if (string.IsNullOrEmpty(path)) return path ?? "";
            try
            {
                string full = Path.GetFullPath(path);
                string app = AppDir;

                // The launcher folder itself, given without a trailing backslash, is stored as "."
                // and resolved back to the folder.
                if (full.Equals(app.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return ".";
                if (full.StartsWith(app, StringComparison.OrdinalIgnoreCase))
                    return full.Substring(app.Length);

                string appRoot = Path.GetPathRoot(app) ?? "";
                // Only a three-character root such as "C:\" gets the token. Under "D:\Tools\App\",
                // "D:\Games\a.adf" becomes "%DRIVE%\Games\a.adf", while other drives and UNC paths
                // stay absolute.
                if (appRoot.Length == 3 && full.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase))
                    return DriveToken + full.Substring(3);

                return full;
            }
            catch { return path; }
        }

        public static string Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return path ?? "";

            if (path.StartsWith(DriveToken, StringComparison.OrdinalIgnoreCase))
                return Path.GetPathRoot(AppDir) + path.Substring(DriveToken.Length);
            if (path == ".") return AppDir.TrimEnd('\\');

            // Absolute paths come back unchanged, and a path that cannot be resolved comes back as
            // given.
            try { return Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppDir, path)); }
            catch { return path; }
        }

        public static List<string> Store(IEnumerable<string> paths) { return paths.Select(Store).ToList(); }
        public static List<string> Resolve(IEnumerable<string> paths) { return paths.Select(Resolve).ToList(); }

        /// For a copy of WinUAE inside the launcher's folder, puts an empty winuae.ini beside it
        /// (when there is none yet) so that WinUAE keeps its settings in that file next to itself.
        public static void MakeWinUaePortable(string winuaeExe)
        {
            try
            {
                if (string.IsNullOrEmpty(winuaeExe) || !File.Exists(winuaeExe)) return;
                // A WinUAE outside the launcher folder is left alone.
                if (!Path.GetFullPath(winuaeExe).StartsWith(AppDir, StringComparison.OrdinalIgnoreCase))
                    return;
                string ini = Path.Combine(Path.GetDirectoryName(winuaeExe), "winuae.ini");
                // An existing winuae.ini is never overwritten.
                if (!File.Exists(ini)) File.WriteAllText(ini, "");
            }
            catch { }
        }
    }
}
