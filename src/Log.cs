using System;
using System.IO;
using System.Linq;

namespace AmigaWinLauncher
{
    /// <summary>
    /// The launcher's own log, kept in <see cref="AppSettings.AppDir"/> and appended to
    /// from any thread.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// One lock for writers and Tail, so a rollover never interleaves with an append or a read.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>The launcher's own log file.</summary>
        public static string FilePath =>
            Path.Combine(AppSettings.AppDir, "launcher.log");

        public static void Write(string text)
        {
            try
            {
                lock (gate)
                {
                    string path = FilePath;
                    // One generation, not a ring: this is diagnostics, not a journal.
                    if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                    {
                        // Rolls over above 512 KiB (524,288 bytes). The old copy is deleted first
                        // because File.Move fails when the target exists.
                        string old = Path.Combine(AppSettings.AppDir, "launcher.old.log");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                    // Local time, one line per entry with CRLF endings.
                    File.AppendAllText(path,
                        string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}\r\n", DateTime.Now, text));
                }
            }
            catch { /* The log must never be the thing that throws. */ }
        }

        /// <summary>
        /// The stack trace follows on the next lines, so one entry can span several lines.
        /// </summary>
        public static void Error(string where, Exception e) =>
            Write("ERROR in " + where + ": " + e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);

        /// <summary>The last lines, for pasting in with a bug report.</summary>
        public static string Tail(int lines)
        {
            try
            {
                // Reads the whole file; asking for zero or fewer lines gives an empty string.
                lock (gate)
                    return File.Exists(FilePath)
                        ? string.Join("\r\n", File.ReadAllLines(FilePath).Reverse().Take(lines).Reverse().ToArray())
                        : "(no log yet)";
            }
            catch (Exception e) { return "(log not readable: " + e.Message + ")"; }
        }
    }
}
