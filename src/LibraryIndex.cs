using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AmigaWinLauncher;

sealed class LibraryIndex
{
    public List<LibraryEntry> Entries { get; set; } = new();
    public DateTime Scanned { get; set; }
    public List<CopyConflict> Conflicts = new();

    /// <summary>Zip/LHA headers already read, keyed by path|size|mtime, so a big collection is NOT
    /// re-parsed on every launch. Persisted with the index.</summary>
    public Dictionary<string, string> ZipChecks { get; set; } = new();
    /// <summary>
    /// Static and concurrent, so every index instance shares one cache; entries are only added
    /// here.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> zipCache = new();

    static readonly string[] Disk = { ".adf", ".adz", ".dms", ".ipf" };
    static readonly string[] Arch = { ".zip", ".lha", ".lzh", ".lzx" };
    static readonly string[] Hard = { ".hdf", ".hdz" };

    public static string FilePath(AppSettings s) => Path.Combine(s.LibraryFolder, "library.json");

    public static LibraryIndex Load(AppSettings s)
    {
        LibraryIndex idx;
        try
        {
            var text = File.ReadAllText(FilePath(s));
            // A missing or unreadable file, or a null result, gives an empty index.
            idx = MiniJson.Deserialize<LibraryIndex>(text) ?? new();
        }
        catch { idx = new LibraryIndex(); }
        // Drive letters may have moved since last time - re-find any file that's gone missing.
        foreach (var e in idx.Entries) e.Sources = Portable.Resolve(e.Sources);
        // TryAdd keeps any result already in memory over the one loaded from disk.
        foreach (var kv in idx.ZipChecks) zipCache.TryAdd(kv.Key, kv.Value);
        return idx;
    }

    public void Save(AppSettings s)
    {
        try
        {
            // The static cache holds results from every scan this run, so it is snapshotted into
            // the persisted dictionary just before serialising.
            ZipChecks = new(zipCache);
            var folder = s.LibraryFolder;
            Directory.CreateDirectory(folder);
            // Paths go out relative to this drive, and come back absolute in whatever letter it has now.
            var saved = Entries.Select(e => e.Sources).ToList();
            // Entries must keep their order until the finally block, since saved sources are
            // restored by index, even if the write throws.
            foreach (var e in Entries) e.Sources = Portable.Store(e.Sources);
            try { File.WriteAllText(FilePath(s), MiniJson.Serialize(this)); }
            finally { for (var i = 0; i < Entries.Count; i++) Entries[i].Sources = saved[i]; }
        }
        catch { }      // a failed save is not worth a crash
    }

    /// <summary>
    /// Scan the library roots, the recent items, the games folder and the library folder itself,
    /// and collapse everything into titled entries.
    /// </summary>
    public static LibraryIndex Scan(AppSettings s, Action<string>? progress = null)
    {
        var map = new Dictionary<string, LibraryEntry>();
        // The library folder is kept out of the root walks because it is scanned on its own below.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Full(s.LibraryFolder), Full(s.WorkbenchFolder) };

        foreach (var r in s.LibraryRoots.Where(Directory.Exists)) Walk(r, 0, map, skip, progress);
        foreach (var r in s.Recent)
        {
            if (Directory.Exists(r)) Walk(r, 0, map, skip, progress);
            else if (File.Exists(r)) AddFile(r, map);
        }
        var games = GamesFolder;
        if (Directory.Exists(games) && !s.LibraryRoots.Any(r => Full(r) == Full(games))) Walk(games, 0, map, skip, progress);

        // The library folder itself: work-dirs are only walked through their "files" folder,
        // and WHDLoad work-dirs not at all.
        if (Directory.Exists(s.LibraryFolder))
        {
            var lib = new Dictionary<string, LibraryEntry>();
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(s.LibraryFolder); }
            catch { entries = new string[0]; }
            foreach (var f in entries)
            {
                var name = Path.GetFileName(f);
                // Underscore and dot names and the index file itself are never indexed.
                if (name.StartsWith("_") || name.StartsWith(".") || name.Equals("library.json", StringComparison.OrdinalIgnoreCase)) continue;
                if (File.Exists(f)) AddFile(f, lib);
                else if (IsWorkDir(name))
                {
                    var files = Path.Combine(f, "files");
                    if (!name.StartsWith("WHDLoad", StringComparison.OrdinalIgnoreCase) && Directory.Exists(files))
                        Walk(files, 0, lib, new(StringComparer.OrdinalIgnoreCase), null);
                }
                else Walk(f, 0, lib, new(StringComparer.OrdinalIgnoreCase), progress);
            }
            // Only titles not already found elsewhere are added from the library folder.
            var have = new HashSet<string>(map.Values.Select(e => LibraryEntry.TitleKey(e.Title)));
            foreach (var kv in lib)
                if (!map.ContainsKey(kv.Key) && !have.Contains(LibraryEntry.TitleKey(kv.Value.Title))) map[kv.Key] = kv.Value;
        }

        var conflicts = Copies.Resolve(map, s);

        // Leading "The" or "A" is ignored, so "The Last Game" sorts under L.
        var list = map.Values.OrderBy(e => SortTitle(e.Title), StringComparer.OrdinalIgnoreCase).ToList();
        return new LibraryIndex { Entries = list, Scanned = DateTime.Now, Conflicts = conflicts };
    }

    /// <summary>Scan one file or folder on its own, with no library roots and no recents.</summary>
    public static List<LibraryEntry> EntriesFor(string path, AppSettings s)
    {
        var map = new Dictionary<string, LibraryEntry>();
        if (Directory.Exists(path)) Walk(path, 0, map, new(StringComparer.OrdinalIgnoreCase) { Full(s.LibraryFolder) }, null);
        else if (File.Exists(path)) AddFile(path, map);
        return map.Values.ToList();
    }

    /// <summary>
    /// The placeholder library folder resolves to "?", so nothing under the given folder is
    /// skipped.
    /// </summary>
    public static bool HasGames(string dir) => EntriesFor(dir, new AppSettings { LibraryFolder = "?" }).Count > 0;
    public static string GamesFolder => Path.Combine(AppSettings.AppDir, "Games");

    /// <summary>
    /// A work-dir: "Title [12345678]", a title followed by eight uppercase hex digits in brackets.
    /// </summary>
    public static bool IsWorkDir(string name) => System.Text.RegularExpressions.Regex.IsMatch(name, @" \[[0-9A-F]{8}\]$");

    static string Full(string p)
    {
        // Empty or unresolvable paths all map to "?", so comparisons never throw and such paths
        // match only each other.
        try { return string.IsNullOrEmpty(p) ? "?" : Path.GetFullPath(p).TrimEnd('\\'); }
        catch { return "?"; }
    }

    static string SortTitle(string t) => System.Text.RegularExpressions.Regex.Replace(t, @"^(the|a)\s+", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    static void Walk(string dir, int depth, Dictionary<string, LibraryEntry> map, HashSet<string> skip, Action<string>? progress)
    {
        // Depths 0 to 7 are walked, eight levels in all; the skip test uses the normalised full
        // path, case-insensitively.
        if (depth > 7 || skip.Contains(Full(dir))) return;
        string[] files, dirs;
        try
        {
            files = Directory.GetFiles(dir);
            dirs = Directory.GetDirectories(dir);
        }
        catch { return; }
        // Progress is reported only for the top three levels to keep the callback cheap.
        if (depth <= 2) progress?.Invoke(dir);

        var slaves = files.Where(f => f.EndsWith(".slave", StringComparison.OrdinalIgnoreCase)).ToList();
        if (slaves.Count > 0)
        {
            // WHDLoad packs: one title per .slave, however many jobs share the folder.
            foreach (var slave in slaves)
            {
                WhdSlave? w = null;
                try { w = WhdSlave.Read(File.ReadAllBytes(slave)); } catch { }
                // The slave's own name wins; the folder name is the fallback.
                var parsed = ParsedName.Parse(Path.GetFileName(dir));
                var title = CleanSlaveName(w?.Name);
                // Only a folder name without spaces is split, e.g. "SuperFrog2" becomes "Super
                // Frog 2" and "XMLParser" becomes "XML Parser".
                if (title.Length == 0) title = Compat.Contains(parsed.Title, ' ') ? parsed.Title : System.Text.RegularExpressions.Regex.Replace(parsed.Title, @"(?<=[a-z])(?=[A-Z0-9])|(?<=[A-Z])(?=[A-Z][a-z])|(?<=[A-Za-z])(?=\d)", " ");
                var year = w != null ? System.Text.RegularExpressions.Regex.Match(w.Copy, @"(19|20)\d\d").Value : "";
                var e = Get(map, "whd", title, EntryKind.WhdLoad);
                if (!e.Sources.Contains(slave, StringComparer.OrdinalIgnoreCase)) e.Sources.Add(slave);
                if (e.Year == "") e.Year = year;
                e.Aga |= w?.ReqAga == true || parsed.Aga;
            }
            // Returning here also skips every subfolder below a WHDLoad install.
            return;       // don't double-count disks/.info that live beside a WHDLoad install
        }

        foreach (var f in files) AddFile(f, map);
        foreach (var d in dirs)
        {
            var name = Path.GetFileName(d);
            if (Compat.StartsWith(name, '.') || Compat.StartsWith(name, '$')) continue;
            if (IsWorkDir(name))
            {
                // A work-dir is only walked through its "files" folder, and a WHDLoad one not at all.
                var filesDir = Path.Combine(d, "files");
                if (Directory.Exists(filesDir) && !name.StartsWith("WHDLoad", StringComparison.OrdinalIgnoreCase)) Walk(filesDir, depth + 1, map, skip, progress);
            }
            else Walk(d, depth + 1, map, skip, progress);
        }
    }

    static void AddFile(string f, Dictionary<string, LibraryEntry> map)
    {
        var ext = Path.GetExtension(f).ToLowerInvariant();
        EntryKind kind;
        if (CdImage.IsCdFile(f))
        {
            var cdSystem = CdImage.SystemOf(f);
            // A CD image with no recognised system is not listed.
            if (cdSystem.Length == 0) return;
            var cdName = ParsedName.Parse(Path.GetFileName(f));
            // A leading number such as "01 - " is dropped so numbered CD images share their title.
            var cdTitle = System.Text.RegularExpressions.Regex.Replace(cdName.Title, @"^\d+\s*-\s*", "");
            var e = Get(map, "cd", cdTitle, EntryKind.CD);
            if (!e.Sources.Contains(f, StringComparer.OrdinalIgnoreCase)) e.Sources.Add(f);
            if (e.Year == "") e.Year = cdName.Year;
            e.Aga |= cdSystem == "CD32";
            return;
        }
        if (Disk.Contains(ext)) kind = EntryKind.Floppy;
        else if (Arch.Contains(ext)) kind = EntryKind.Archive;
        else if (Hard.Contains(ext)) kind = EntryKind.HardDisk;
        else return;
        // A floppy extension alone is not enough: the file must look like an Amiga disk too.
        if (kind == EntryKind.Floppy && !LooksLikeAmigaDisk(f)) return;

        var pn = ParsedName.Parse(Path.GetFileName(f));
        var title = pn.Title;
        var year = pn.Year;
        var aga = pn.Aga;
        // Never below 1: "disk 3 of 4" gives 4, and a bare "disk 2" gives at least 2.
        var disks = Math.Max(pn.DiskCount, Math.Max(pn.DiskNo, 1));

        if (ext is ".zip" or ".lha" or ".lzh")
        {
            // Read the archive's own listing (central directory / level-2 headers) - no extraction.
            var c = PeekZip(f);
            // In a catalogue folder an unrecognised archive is still listed, titled from its file
            // name.
            if (c == null && AmigaProgram.IsCatalogFolder(Path.GetFileName(Path.GetDirectoryName(f) ?? ""))) c = new(EntryKind.Archive, 0, false, title, ""); // catalogue folder: title is the point
            if (c == null) return;     // a ZIP of docs/source/save-games, not software

            kind = c.Kind;
            if (c.Title.Length > 0) title = c.Title;
            if (c.Year.Length > 0)  year  = c.Year;
            aga  |= c.Aga;
            disks = Math.Max(disks, c.Disks);
        }

        // The group prefix keeps bare floppies, hard-disk images and archives of one title in
        // separate entries, even when the archive peek says Floppy.
        var entry = Get(map, Disk.Contains(ext) ? "adf" : Hard.Contains(ext) ? "hdf" : "arc", title, kind);
        if (entry.Sources.Contains(f, StringComparer.OrdinalIgnoreCase)) return;
        entry.Sources.Add(f);
        if (entry.Year == "") entry.Year = year;
        if (entry.Publisher == "") entry.Publisher = pn.Publisher;
        entry.Aga |= aga;
        // A set grows to its highest disk count across all files, so finding disk 3 first still
        // reports a 3-disk set.
        if (kind == EntryKind.Floppy) entry.Disks = Math.Max(entry.Disks, disks);    // a disk-set must total its disks
    }

    /// <summary>Checks a floppy image's size or header against what its extension claims.</summary>
    public static bool LooksLikeAmigaDisk(string f)
    {
        try
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            var size = new FileInfo(f).Length;
            var head = new byte[8];
            using (var s = File.OpenRead(f)) s.Read(head, 0, 8);
            var magic = System.Text.Encoding.ASCII.GetString(head);
            switch (ext)
            {
                case ".adf":
                    // 901120 is 80 cylinders x 2 sides x 11 sectors x 512 bytes; headerless "DOS"
                    // images must fall between 880000 and 1840000 bytes.
                    return size is 901120 or 912384 or 1802240 or 1824768
                        || magic.StartsWith("UAE-1ADF") || magic.StartsWith("UAE--ADF")
                        || size >= 880000 && size <= 1840000 && magic.StartsWith("DOS");
                case ".dms": return magic.StartsWith("DMS!");
                case ".ipf": return magic.StartsWith("CAPS");
                // .adz is gzip-packed, so only the gzip signature bytes are checked.
                case ".adz": return head[0] == 0x1F && head[1] == 0x8B;     // gzip
                default: return true;
            }
        }
        catch { return false; }
    }

    /// <summary>Does this nested .zip contain floppy images?</summary>
    static bool NestedHasAmigaDisks(ZipReader.Entry en)
    {
        // Oversized entries are never extracted; the temp file is removed in finally even when the
        // copy or read fails.
        if (en.Length > 8_000_000) return false;      // a downloadable disk is ~1-2 MB
        var tmp = Path.Combine(Path.GetTempPath(), "awl-peek-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".zip");
        try
        {
            using (var s = en.Open())
            using (var o = File.Create(tmp)) s.CopyTo(o);
            using var z = ZipReader.OpenRead(tmp);
            return z.Entries.Any(e =>
                Disk.Contains(Path.GetExtension(e.Name).ToLowerInvariant()) &&
                (!e.Name.EndsWith(".adf", StringComparison.OrdinalIgnoreCase) ||
                 (e.Length is 901120 or 1802240 or 912384 or 1824768)));
        }
        catch { return false; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    sealed record ZipPeek(EntryKind Kind, int Disks, bool Aga, string Title, string Year);

    /// <summary>
    /// Peek a .zip or .lha for what it holds. Results are cached in the index by path+size+mtime,
    /// so an archive is not read again until it changes.
    /// </summary>
    static ZipPeek? PeekZip(string path)
    {
        var fi = new FileInfo(path);
        // The leading tag is part of every persisted key, so changing it makes all cached results
        // miss and re-read; change it whenever the field layout below changes.
        var key = $"v4|{path}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        if (!zipCache.TryGetValue(key, out var cached))
        {
            cached = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? PeekZipUncached(path) : PeekLhaUncached(path);
            zipCache[key] = cached;
        }
        // An empty result is cached too, so an archive judged not to be software is not re-read on
        // later scans.
        if (cached.Length == 0) return null;
        // Layout is Kind|Disks|Aga|Title|Year, e.g. "Floppy|2|0|Some Game|1991"; titles have '|'
        // replaced on the way in, so the split always yields five fields.
        var p = cached.Split('|');
        return new ZipPeek(Compat.ParseEnum<EntryKind>(p[0]), int.Parse(p[1]), p[2] == "1", p[3], p[4]);
    }

    static string PeekLhaUncached(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var entries = Lha.Read(bytes);
            if (entries.Count == 0) return "";
            int disks = entries.Count(e => Disk.Contains(Path.GetExtension(e.Name).ToLowerInvariant()));
            string title = "", year = "";
            bool aga = false;
            // The game's own .slave names it - and a .slave is three-odd kilobytes, so reading
            // one is cheap where opening every disk would not be.
            var slave = entries.FirstOrDefault(e => e.Name.EndsWith(".slave", StringComparison.OrdinalIgnoreCase) && e.OrigSize < 200_000);
            if (slave != null)
            {
                try
                {
                    var w = WhdSlave.Read(Lha.Decode(bytes, slave));
                    if (w != null) { title = CleanSlaveName(w.Name); year = System.Text.RegularExpressions.Regex.Match(w.Copy, @"(19|20)\d\d").Value; aga = w.ReqAga; }
                }
                catch { }
            }
            bool hasInfo = entries.Any(e => e.Name.EndsWith(".info", StringComparison.OrdinalIgnoreCase));
            // A slave makes it WhdLoad; otherwise disks make it Floppy; an archive with only .info
            // files is listed as Archive.
            EntryKind? k = slave != null ? EntryKind.WhdLoad : disks > 0 ? EntryKind.Floppy : hasInfo ? EntryKind.Archive : (EntryKind?)null;
            if (k == null) return "";
            return $"{k}|{disks}|{(aga ? 1 : 0)}|{title.Replace("|", " ")}|{year}";
        }
        catch { return "Archive|0|0||"; }
    }

    static string PeekZipUncached(string path)
    {
        try
        {
            using var z = ZipReader.OpenRead(path);
            int disks = 0; bool hard = false; bool nested = false; bool aga = false;
            string title = "", year = "";
            bool gotSlave = false;

            int infos = 0, total = 0;
            var catalogPkg = new HashSet<string>();
            // Nested ZIPs are extracted to a temp file at most twice per archive; later candidates
            // reuse the last answer so a large pack stays cheap.
            int nestedChecked = 0;
            bool nestedOk = false;
            bool Nested(ZipReader.Entry e)      // at most two are opened; after that the last answer stands
            {
                if (nestedChecked >= 2) return nestedOk;
                nestedChecked++;
                return nestedOk = NestedHasAmigaDisks(e);
            }
            foreach (var en in z.Entries)
            {
                total++;
                var ext = Path.GetExtension(en.Name).ToLowerInvariant();
                if (Disk.Contains(ext)) { disks++;
                    var pn = ParsedName.Parse(en.Name);
                    // Only the first disk whose name has a space supplies title, year and AGA, and
                    // never after a slave was read.
                    if (!gotSlave && title.Length == 0 && Compat.Contains(pn.Title, ' ')) { title = pn.Title; year = pn.Year; aga |= pn.Aga; }   // ONE file's own name, not an invention from several
                }
                else if (Hard.Contains(ext)) hard = true;
                else if (ext is ".lha" or ".lzh" or ".lzx") nested = true;
                else if (ext == ".info") infos++;
                // A nested .zip counts as a disk only when its name looks like a disk or a dated
                // release and it really holds disk images.
                else if (ext == ".zip" && (ParsedName.Parse(en.Name).DiskNo > 0 || System.Text.RegularExpressions.Regex.IsMatch(en.Name, @"\((19|20)\d\d[^)]*\)\(")) && Nested(en)) { disks++;
                    var pn = ParsedName.Parse(Path.GetFileNameWithoutExtension(en.Name));
                    catalogPkg.Add(LibraryEntry.TitleKey(pn.Title));
                    if (!gotSlave && title.Length == 0 && pn.Title.Length > 0) { title = pn.Title; year = pn.Year; aga |= pn.Aga; }
                }
                else if (ext == ".slave" && !gotSlave && en.Length < 200_000)
                {
                    gotSlave = true;
                    using var s = en.Open(); using var m = new MemoryStream(); s.CopyTo(m);
                    var slave = WhdSlave.Read(m.ToArray());
                    // A slave replaces any title, year and AGA flag taken from disk names, since
                    // it is assigned rather than merged.
                    if (slave != null) { title = CleanSlaveName(slave.Name); year = System.Text.RegularExpressions.Regex.Match(slave.Copy, @"(19|20)\d\d").Value; aga = slave.ReqAga; }
                }
            }
            // A catalogue needs under 400 entries with at least one .info per eight entries: 7
            // .info files among 50 entries qualifies (56 >= 50), 6 among 50 does not.
            var catalog = infos > 0 && total < 400 && !(infos * 8 < total);
            // More than three distinct package titles turns the ZIP into a catalogue, discarding
            // the disk count and any title found so far.
            if (catalogPkg.Count > 3) { disks = 0; title = ""; year = ""; }   // a ZIP of ZIP-packages is a catalogue, not a game
            // Order matters: a slave or nested LHA wins over a hard-disk image, which wins over
            // floppies, which win over the catalogue test.
            EntryKind? kind = gotSlave || nested ? EntryKind.WhdLoad : hard ? EntryKind.HardDisk : disks > 0 ? EntryKind.Floppy : catalog ? EntryKind.Archive : (EntryKind?)null;
            if (kind == null) return "";           // looked like a folio: not ours to list
            return $"{kind}|{disks}|{(aga ? 1 : 0)}|{title.Replace("|", " ")}|{year}";
        }
        catch { return ""; }
    }

    static LibraryEntry Get(Dictionary<string, LibraryEntry> map, string group, string title, EntryKind kind)
    {
        var key = group + ":" + LibraryEntry.TitleKey(title);
        if (!map.TryGetValue(key, out var e)) map[key] = e = new LibraryEntry { Key = key, Title = title, Kind = kind };
        return e;
    }

    /// <summary>The slave's own title string, tidied: its first line, with decoration
    /// characters stripped from both ends.</summary>
    public static string CleanSlaveName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Keeps the first line and strips decoration: "** Some Game! **" becomes "Some Game!".
        return System.Text.RegularExpressions.Regex
            .Replace(name.Split('\n')[0], @"^[^\w(]+|[^\w)!+.]+$", "")
            .Trim();
    }
}
