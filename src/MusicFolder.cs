using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AmigaWinLauncher
{
    // The music folder: the one named in the settings, or "Music" beside the launcher.
    internal static class MusicFolder
    {
        public static string Dir(AppSettings s)
        {
            return string.IsNullOrEmpty(s.MusicFolder) ? System.IO.Path.Combine(AppSettings.AppDir, "Music") : s.MusicFolder;
        }

        // The built-in player only knows ProTracker modules; OpenMPT, when present, adds its own list.
        static readonly string[] BuiltIn = { "mod" };
        /// <summary>
        /// Rebuilt on each read, so the list follows whether OpenMPT is available. Case is ignored,
        /// so "MOD" matches "mod".
        /// </summary>
        static HashSet<string> Known { get { return new HashSet<string>((OpenMptSong.Available ? OpenMptSong.Extensions.Concat(BuiltIn) : BuiltIn), StringComparer.OrdinalIgnoreCase); } }

        // Every file in the folder and its subfolders that is music: matched on the extension
        // ("song.mod") or on the Amiga-style prefix ("mod.song").
        public static List<string> Files(AppSettings s)
        {
            var found = new List<string>();
            string dir = Dir(s);
            if (!System.IO.Directory.Exists(dir)) return found;
            var known = Known;
            string[] all;
            try { all = System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories); }
            catch { return found; }
            foreach (var f in all)
            {
                var name = System.IO.Path.GetFileName(f);
                var ext = System.IO.Path.GetExtension(f).TrimStart('.');
                int dot = name.IndexOf('.');
                // Only the text before the first dot counts as a prefix. A name starting with a
                // dot has none.
                var prefix = dot > 0 ? name.Substring(0, dot) : "";
                if (known.Contains(ext) || known.Contains(prefix)) found.Add(f);
            }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found;
        }

        // "mod.song" plays as "song"; any other name loses its extension: "song.mod" as "song".
        public static string TitleOf(string file)
        {
            var name = System.IO.Path.GetFileName(file);
            var ext = System.IO.Path.GetExtension(name).TrimStart('.');
            int dot = name.IndexOf('.');
            var known = Known;
            // A known extension wins over a known prefix: when "xm" is known, "mod.song.xm" plays
            // as "mod.song". "mod." alone is kept out, since it would leave an empty title.
            if (dot > 0 && name.Length > dot + 1 && known.Contains(name.Substring(0, dot)) && !known.Contains(ext))
                return name.Substring(dot + 1);
            return System.IO.Path.GetFileNameWithoutExtension(name);
        }
    }
}
