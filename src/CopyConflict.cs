using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AmigaWinLauncher
{
    /// <summary>One place a piece came from, sized and dated for the chooser.</summary>
    internal sealed class CopyOption
    {
        public List<string> Sources = new();
        public string Kind = "";
        public long Size;
        public DateTime Modified;
        public string Place { get
            {
                if (Sources.Count == 0) return "";
                if (!Sources[0].EndsWith(".slave", StringComparison.OrdinalIgnoreCase)) return Sources[0];
                var d = Path.GetDirectoryName(Sources[0]);
                return d != null ? d : Sources[0];
            } }
    }

    /// <summary>Two or more copies of the same piece.</summary>
    internal sealed class CopyConflict
    {
        /// <summary>Set when the copies hold the same bytes.</summary>
        public bool Identical;
        public int Chosen;
        /// <summary>Set when the choice comes from a saved answer.</summary>
        public bool Resolved;
        public string Key = "";
        public string Title = "";
        public List<CopyOption> Options = new();
    }

    /// <summary>
    /// Scan results that put the same piece in more than one place, and the
    /// answer for each.
    /// </summary>
    internal static class Copies
    {
        static readonly Dictionary<string, string> idCache = new(StringComparer.OrdinalIgnoreCase);
        static bool idsLoaded;
        static int idsLearned;

        static string IdsFile(AppSettings s)
            => Path.Combine(s.LibraryFolder, "_db", "copy-ids.txt");

        static void LoadIds(AppSettings s)
        {
            lock (idCache)
            {
                if (idsLoaded) return;
                // Set before reading, so a failed read is not retried in this process.
                idsLoaded = true;
                try
                {
                    if (File.Exists(IdsFile(s)))
                        foreach (var ln in File.ReadAllLines(IdsFile(s)))
                        {
                            var c = ln.Split('\t');
                            if (c is { Length: 2 }) idCache[c[0]] = c[1];
                        }
                }
                catch { }
            }
        }

        /// <summary>Writes what this scan learned, so a rescan need not hash again.</summary>
        static void SaveIds(AppSettings s, IEnumerable<string> inUse)
        {
            string[] lines;
            lock (idCache)
            {
                // With nothing newly hashed the file is left as it is.
                if (idsLearned == 0) return;
                idsLearned = 0;
                // Only what this library still has gets to stay on disk.
                var keep = new HashSet<string>(inUse, StringComparer.OrdinalIgnoreCase);
                // Cache keys start with the path before the first '|', so only entries for paths
                // still in use are written.
                lines = idCache.Where(kv => keep.Contains(kv.Key.Split('|')[0]))
                               .Select(kv => kv.Key + "\t" + kv.Value).ToArray();
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(IdsFile(s))!);
                File.WriteAllLines(IdsFile(s), lines);
            }
            catch { }
        }

        /// <summary>
        /// Catches a title that arrived under two different keys, and the same
        /// file copied into two scanned folders.
        /// </summary>
        public static List<CopyConflict> Resolve(Dictionary<string, LibraryEntry> map, AppSettings s)
        {
            var conflicts = new List<CopyConflict>();
            var choices = s.CopyChoices ?? new();
            LoadIds(s);

            // Same title, two entries: WHDLoad first, then archives, then disk images.
            foreach (var g in map.Values.GroupBy(e => LibraryEntry.TitleKey(e.Title)).Where(g =>
                         g.Key.Length > 0 && g.Count() > 1).ToList())
            {
                // Option 0 is the default, so WHDLoad wins unless a saved answer says otherwise.
                // OrderBy is stable, so entries of one kind keep their order.
                var copies = g.OrderBy(e => e.Kind == EntryKind.WhdLoad ? 0
                                           : e.Kind == EntryKind.Archive ? 1
                                           : e.Kind == EntryKind.Floppy ? 2 : 3).ToList();
                var c = new CopyConflict { Key = "title:" + g.Key, Title = copies[0].Title };
                foreach (var e in copies) c.Options.Add(Option(e.Sources, Kind(e)));
                Choose(c, choices);

                // The groups were copied to a list, so removing the other entries from the map
                // here does not disturb the loop. Only the chosen entry stays.
                var keep = copies[c.Chosen];
                foreach (var e in copies) if (!ReferenceEquals(e, keep)) map.Remove(e.Key);
                conflicts.Add(c);
            }

            // One entry with the same bytes in two places keeps one copy.
            foreach (var e in map.Values.Where(e => e.Sources.Count > 1).ToList())
                foreach (var same in e.Sources.GroupBy(Identity, StringComparer.Ordinal)
                    .Where(g => g.Key.Length > 0 && g.Count() > 1).ToList())
                {
                    // The key adds the first 12 characters of the identity, its kind letter and 11
                    // hex digits, so a saved choice applies only to the same content.
                    var c = new CopyConflict { Key = e.Key + "#" + same.Key[..Math.Min(12, same.Key.Length)],
                                               Title = e.Title, Identical = true };
                    // Sorting the paths keeps option 0, the default, the same from scan to scan.
                    foreach (var x in same.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        c.Options.Add(Option(new List<string> { x }, Kind(e)));
                    Choose(c, choices);

                    var keep = c.Options[c.Chosen].Sources[0];
                    // Keeps the chosen path and every source outside this group, in their old
                    // order.
                    e.Sources = e.Sources.Where(x => x == keep || !same.Contains(x)).ToList();
                    conflicts.Add(c);
                }

            SaveIds(s, map.Values.SelectMany(e => e.Sources));
            return conflicts;
        }

        static string Kind(LibraryEntry e) => e.Kind == EntryKind.WhdLoad ? "WHDLoad"
            : e.Kind == EntryKind.Floppy ? (e.Disks > 1 ? $"{e.Disks} disk images" : "disk image")
            : e.Kind == EntryKind.HardDisk ? "hard disk file" : "archive";

        static void Choose(CopyConflict c, Dictionary<string, string> choices)
        {
            if (choices.TryGetValue(c.Key, out var saved))
            {
                var path = Portable.Resolve(saved);
                // A saved path no longer among the options leaves the default in place,
                // unresolved.
                int i = c.Options.FindIndex(o => o.Sources.Any(x => x.Equals(path, StringComparison.OrdinalIgnoreCase)));
                if (i >= 0) { c.Chosen = i; c.Resolved = true; return; }
            }
            c.Chosen = 0;
        }

        /// <summary>Stores the chosen copy in the settings.</summary>
        public static void Remember(AppSettings s, CopyConflict c, int option)
        {
            (s.CopyChoices ??= new())[c.Key] = Portable.Store(c.Options[option].Sources[0]);
            c.Chosen = option;
            c.Resolved = true;
        }

        static CopyOption Option(List<string> sources, string kind)
        {
            // The sources are copied, so later changes to an entry's list leave the option as it
            // was.
            var o = new CopyOption { Sources = sources.ToList(), Kind = kind };
            foreach (var path in sources)
                try
                {
                    if (path.EndsWith(".slave", StringComparison.OrdinalIgnoreCase))
                    {
                        // A WHDLoad option is sized and dated by its whole folder, not by the
                        // slave alone.
                        var (_, sz, when) = Folder(Path.GetDirectoryName(path)!);
                        o.Size += sz;
                        if (when > o.Modified) o.Modified = when;
                    }
                    else
                    {
                        var fi = new FileInfo(path);
                        o.Size += fi.Length;
                        if (fi.LastWriteTime > o.Modified) o.Modified = fi.LastWriteTime;
                    }
                }
                catch { }
            return o;
        }

        /// <summary>File count, total size and newest change under a folder.</summary>
        static (int files, long size, DateTime modified) Folder(string dir)
        {
            int files = 0; long size = 0; var modified = DateTime.MinValue;
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // Counting stops past 20000 files. The count returned is then 20001 and the
                    // size covers the first 20000.
                    if (++files > 20000) break;
                    var fi = new FileInfo(f);
                    size += fi.Length;
                    if (fi.LastWriteTime > modified) modified = fi.LastWriteTime;
                }
            }
            catch { }
            return (files, size, modified);
        }

        /// <summary>
        /// Cached per path and when it last changed, so a rescan does not
        /// have to read every file again.
        /// </summary>
        static string Identity(string src)
        {
            try
            {
                var fi = new FileInfo(src);
                // A missing or unreadable file gives "" and is never cached. An empty identity
                // never forms a group.
                if (!fi.Exists) return "";
                // Length and write time are part of the key, so a changed file is hashed again
                // under a new entry.
                string cacheKey = $"{src}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
                lock (idCache) if (idCache.TryGetValue(cacheKey, out var hit)) return hit;

                string key;
                if (src.EndsWith(".slave", StringComparison.OrdinalIgnoreCase))
                {
                    // A WHDLoad install: the slave's hash plus the folder's
                    // file count and size.
                    var (files, size, _) = Folder(fi.DirectoryName!);
                    // The file count follows the hex digits directly: 37 files of 1048576 bytes
                    // end the key with "37.1048576".
                    key = "w" + Compat.Hex(Compat.Sha1(File.ReadAllBytes(src))) + files + "." + size;
                }
                else
                {
                    using var sha = SHA1.Create();
                    using var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Up to 256MB one full read; past that, the first and
                    // last 4MB plus the length.
                    byte[] hash;
                    // 256L << 20 is 268,435,456 bytes.
                    if (fi.Length <= 256L << 20) hash = sha.ComputeHash(fs);
                    else
                    {
                        // Past 256MB the first 4MB fill the front of the buffer and the last 4MB
                        // go after them; got holds what the reads actually returned.
                        var buf = new byte[8 * 1048576];
                        int got = fs.Read(buf, 0, 4 * 1048576);
                        fs.Seek(-4 * 1048576L, SeekOrigin.End);
                        got += fs.Read(buf, got, 4 * 1048576);
                        hash = sha.ComputeHash(buf, 0, got);
                    }
                    key = "f" + Compat.Hex(hash) + "." + fi.Length;
                }
                lock (idCache) { idCache[cacheKey] = key; idsLearned++; }
                return key;
            }
            catch { return ""; }
        }
    }
}
