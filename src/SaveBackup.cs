using System;
using System.Collections.Generic;
using System.IO;

namespace AmigaWinLauncher
{
    // Copies of the saves, kept in a folder of the player's own choosing (a cloud sync folder in
    // practice), so that losing the computer does not also lose the saved games.
    //
    // What is backed up: the fixed save files of each game folder, files written while the game
    // ran, and the launcher's settings file.
    internal static class SaveBackup
    {
        public const string Root = "AmigaWin Launcher saves";

        public static int AfterGame(AppSettings s, string workDir, string filesDir, DateTime started)
        {
            if (!Ready(s)) return 0;
            int copied = 0;
            // TrimEnd matters: with a trailing backslash GetFileName returns "", and the game's
            // files would land straight in the root.
            string dest = Path.Combine(s.BackupFolder, Root, Path.GetFileName(workDir.TrimEnd('\\')));

            // the fixed save files first, then whatever changed during the run, in the game folder
            // and in the game's files folder
            foreach (var f in SaveFiles(workDir)) copied += Copy(f, workDir, dest);
            foreach (var tree in new[] { (From: workDir, To: dest), (From: filesDir, To: Path.Combine(dest, "game files")) })
            {
                if (tree.From.Length == 0 || !Directory.Exists(tree.From)) continue;
                // a files folder inside the game folder is already covered by the game folder's lap
                if (tree.To != dest && (filesDir + Path.DirectorySeparatorChar).StartsWith(workDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                int found = 0;
                foreach (var f in SafeFiles(tree.From))
                {
                    // At most 5000 files are looked at per tree; the rest of a larger folder is
                    // passed over.
                    if (++found > 5000) break;
                    var rel = f.Substring(tree.From.Length).TrimStart('\\', '/');
                    // rel has no leading separator, so these tests see the first folder or file
                    // name. Dot-names and the music folder are never copied.
                    if (rel.StartsWith(".") || rel.StartsWith("music" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    if (rel.EndsWith(".uae", StringComparison.OrdinalIgnoreCase)) continue; // the generated settings, not the game's
                    // Files written from two seconds before the start onwards count as written
                    // during the run.
                    try { if (File.GetLastWriteTime(f) >= started.AddSeconds(-2)) copied += Copy(f, tree.From, tree.To); }
                    catch { }
                }
            }
            copied += Settings(s);
            // Set even when nothing was copied.
            s.LastBackup = DateTime.Now;
            Log.Write($"backup: {copied} files copied to {dest}");
            return copied;
        }

        // Every game in the library, for the "back them all up now" button.
        public static int Everything(AppSettings s)
        {
            if (!Ready(s)) return 0;
            int copied = 0;
            foreach (var dir in Directory.GetDirectories(s.LibraryFolder))
            {
                var name = Path.GetFileName(dir);
                // Only folders directly under the library. Names starting with "_" or "." are left
                // out.
                if (name.StartsWith("_") || name.StartsWith(".")) continue;
                foreach (var f in SaveFiles(dir)) copied += Copy(f, dir, Path.Combine(s.BackupFolder, Root, name));
            }
            copied += Settings(s);
            s.LastBackup = DateTime.Now;
            Log.Write($"backup of every game: {copied} files copied");
            return copied;
        }

        static bool Ready(AppSettings s)
        {
            if (string.IsNullOrEmpty(s.BackupFolder)) return false;
            if (Directory.Exists(s.BackupFolder)) return true;
            Log.Write("backup skipped: the backup folder is not there (drive not connected?)");
            return false;
        }

        // the launcher's own settings file
        static int Settings(AppSettings s)
        {
            var f = Path.Combine(AppSettings.AppDir, "AmigaWinLauncher.settings.json");
            // Goes to the top of the backup root, beside the game folders.
            return File.Exists(f) ? Copy(f, AppSettings.AppDir, Path.Combine(s.BackupFolder, Root)) : 0;
        }

        // one file, skipped if the backup copy has the same size and the same UTC write time
        static int Copy(string file, string fromDir, string toDir)
        {
            try
            {
                // The path relative to fromDir is kept, so file has to lie inside fromDir.
                var dest = Path.Combine(toDir, file.Substring(fromDir.Length).TrimStart('\\', '/'));
                var src = new FileInfo(file); var dst = new FileInfo(dest);
                if (dst.Exists && dst.Length == src.Length && dst.LastWriteTimeUtc == src.LastWriteTimeUtc) return 0;
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Overwrite is on, so an older copy is replaced.
                File.Copy(file, dest, true);
                // carried over, so the comparison above finds the copy current next time
                File.SetLastWriteTimeUtc(dest, src.LastWriteTimeUtc);
                return 1;
            }
            catch (Exception e) { Log.Write("backup: " + Path.GetFileName(file) + " not copied: " + e.Message); return 0; }
        }

        // a folder that cannot be read yields nothing instead of failing
        static IEnumerable<string> SafeFiles(string dir)
        {
            string[] all; try { all = Directory.GetFiles(dir, "*", SearchOption.AllDirectories); } catch { yield break; }
            foreach (var f in all) yield return f;
        }

        // the fixed save files and save folders of a game folder
        static IEnumerable<string> SaveFiles(string workDir)
        {
            foreach (var f in new[] { "options.json", "Save disk.adf", "cd32.nvr", "cdtv.nvr" })
                if (File.Exists(Path.Combine(workDir, f))) yield return Path.Combine(workDir, f);
            foreach (var sub in new[] { "states", Path.Combine("boot", "Saves") })
            {
                var dir = Path.Combine(workDir, sub);
                if (!Directory.Exists(dir)) continue;
                // Unlike SafeFiles, an unreadable save folder here throws through to the caller.
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) yield return f;
            }
        }
    }
}
