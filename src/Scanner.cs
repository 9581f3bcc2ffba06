/*
 * Turns what the user picked (CD images, a folder, archives, WHDLoad slaves or disk images) into a
 * work folder under the library and a list of ranked game candidates. Import first reuses a game
 * folder the sources already sit in, otherwise names one from a hash of the sources, then scans CD
 * images or a single folder in place, or unpacks archives into a files folder guarded by a
 * completion marker. Detect then runs fixed passes over the file list (slaves, WHD archives, hard
 * files, floppy groups, a plain-folder fallback), adds notes and sorts by score. The only shared
 * state is the three read-only extension tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AmigaWinLauncher;

/// <summary>
/// Finds game installs in a folder or archive and builds candidates.
/// </summary>
static class Scanner
{
    /// <summary>
    /// Extensions are compared against the lowercased Path.GetExtension, so matching ignores case;
    /// Detect groups these files through GroupFloppies.
    /// </summary>
    static readonly string[] FloppyExt = { ".adf", ".dms", ".ipf", ".scp", ".fdi" };
    /// <summary>
    /// Detect treats these as WHDLoad archive candidates; .lzx is never indexed, so it always
    /// yields one candidate with no known slave.
    /// </summary>
    static readonly string[] ArchiveExt = { ".lha", ".lzh", ".lzx" };
    /// <summary>
    /// Each file with one of these extensions becomes its own HardFile candidate scoring 200.
    /// </summary>
    static readonly string[] HardExt = { ".hdf", ".hdz", ".vhd" };

    /// <summary>Anything Import understands — used to widen the file picker.</summary>
    public static bool IsSupported(string path)
    {
        // .zip, .adz and .gz are accepted here only because Import unpacks them; Detect never
        // lists them as candidates.
        return CdImage.IsCdFile(path)
               || Directory.Exists(path)
               || new[] { ".zip", ".adz", ".gz" }.Concat(FloppyExt)
                   .Concat(ArchiveExt).Concat(HardExt)
                   .Contains(Path.GetExtension(path).ToLowerInvariant());
    }

    /// <summary>If every source is a file inside one existing library\&lt;game&gt;\files\
    /// folder, that is the game folder to reuse (so multi-file games and loose
    /// WHD files inside one aren't duplicated on rescan).</summary>
    static string? OwningWorkDir(IList<string> sources, string library)
    {
        // Any exception while resolving paths returns null, so Import falls back to a freshly
        // named work folder.
        try
        {
            // The trailing separator keeps "C:\Lib" from matching "C:\Lib2\...". After it, parts
            // must be at least game folder, "files" and a file name.
            string lib = Path.GetFullPath(library).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Holds the game folder of the first source; every later source must resolve to the
            // same one.
            string? found = null;
            foreach (string s in sources)
            {
                string full = Path.GetFullPath(s);
                // One source outside the library rules out reuse for the whole set.
                if (!full.StartsWith(lib, StringComparison.OrdinalIgnoreCase)) return null;
                // Example: library C:\Lib and source C:\Lib\Game [x]\files\d1.adf give parts "Game
                // [x]", "files", "d1.adf".
                string[] parts = full.Substring(lib.Length).Split(Path.DirectorySeparatorChar);
                if (parts.Length < 3 || !LibraryIndex.IsWorkDir(parts[0])
                    || !parts[1].Equals("files", StringComparison.OrdinalIgnoreCase)) return null;
                string wd = lib + parts[0];
                // Sources spread over two game folders return null.
                if (found != null && !found.Equals(wd, StringComparison.OrdinalIgnoreCase)) return null;
                found = wd;
            }
            // An empty source list also returns null, since the loop never sets found.
            return found;
        }
        catch { return null; }
    }

    /// <summary>Import whatever the user pointed us at: a .cue, an archive,
    /// a .slave folder tree, a floppy, or a folder of floppies.</summary>
    public static ImportResult Import(string source, string library, bool forceFresh = false)
        => Import(new[] { source }, library, forceFresh: forceFresh);

    /// <summary>
    /// With no name, the first source's file name without extension is used, after trailing slashes
    /// are trimmed so a folder path keeps its own name.
    /// </summary>
    static string SafeName(IList<string> sources, string? name)
    {
        // Each run of characters other than word characters, hyphen, dot, space and parentheses
        // becomes a single underscore.
        string n = Regex.Replace(name ?? Path.GetFileNameWithoutExtension(sources[0].TrimEnd('\\', '/')), @"[^\w\-. ()]+", "_");
        // Only names cut to 48 characters are trimmed, since the cut can leave a trailing space.
        return n.Length > 48 ? n.Substring(0, 48).Trim() : n;
    }
    /// <summary>Deterministic folder for a source set — independent of candidate
    /// detection, so slave-only and ADG-only choices land in the same place.</summary>
    public static string WorkDirFor(IList<string> sources, string library, string name)
    {
        // The first 8 hex digits of a SHA-1 over Stamp, so the same source set always maps to the
        // same folder name.
        string h = Compat.Hex(Compat.Sha1(System.Text.Encoding.UTF8.GetBytes(Stamp(sources)))).Substring(0, 8);
        return Path.Combine(library, SafeName(sources, name) + " [" + h + "]");
    }
    /// <summary>
    /// One line per source, in the given order: a folder gives its Portable.Store form lowercased,
    /// a file gives its lowercased name and byte length (0 if it does not exist), so moving a file
    /// elsewhere keeps the same stamp.
    /// </summary>
    static string Stamp(IList<string> sources)
    {
        return string.Join("\n", sources.Select(s => Directory.Exists(s)
            ? Portable.Store(s!).ToLowerInvariant() : $"{Path.GetFileName(s).ToLowerInvariant()}|{(File.Exists(s) ? new FileInfo(s).Length : 0)}").ToArray());
    }
    public static ImportResult Import(IList<string> sources, string library, string? name = null, bool forceFresh = false)
    {
        // Sources already inside a library game folder are rescanned where they are, with no
        // hashing or unpacking.
        string reuse = OwningWorkDir(sources, library);
        if (reuse != null)
        {
            string fd = Path.Combine(reuse, "files");
            var existing = Directory.GetFiles(fd, "*", SearchOption.AllDirectories);
            return new ImportResult { Source = sources[0], WorkDir = reuse, FilesDir = fd, Candidates = Detect(fd, existing) };
        }

        // A single existing folder is scanned in place rather than copied.
        bool dirDirect = sources.Count == 1 && Directory.Exists(sources[0]);

        string workDir = WorkDirFor(sources, library, name);
        string safeName = SafeName(sources, name);
        string stamp = Stamp(sources);
        if (!Directory.Exists(workDir))
        {
            // Earlier folders were named from the raw lowercased folder path instead of
            // Portable.Store; such a folder is renamed to the current name so the earlier import
            // is found again.
            var legacyStamp = string.Join("\n", sources.Select(s => Directory.Exists(s)
                ? s.ToLowerInvariant() : $"{Path.GetFileName(s).ToLowerInvariant()}|{(File.Exists(s) ? new FileInfo(s).Length : 0)}"));
            string legacy = Path.Combine(library, safeName + " [" + Compat.Hex(Compat.Sha1(System.Text.Encoding.UTF8.GetBytes(legacyStamp))).Substring(0, 8) + "]");
            if (legacy != workDir && Directory.Exists(legacy))
                try { Directory.Move(legacy, workDir); } catch { workDir = legacy; }
        }
        Directory.CreateDirectory(workDir);
        // The Count check matters because All is true for an empty list, and sources[0] would then
        // throw.
        if (sources.Count > 0 && sources.All(CdImage.IsCdFile))
        {
            // The .cue is preferred, so a cue imported together with its track files loads through
            // the cue.
            string load = sources.FirstOrDefault(f => f.EndsWith(".cue", StringComparison.OrdinalIgnoreCase)) ?? sources[0];
            // Nothing is copied: FilesDir is the folder holding the CD image.
            return new ImportResult { Source = load, WorkDir = workDir, FilesDir = Path.GetDirectoryName(load)!,
                   Candidates = new List<GameCandidate> { CdImage.Candidate(load) } };
        }
        if (dirDirect)
        {
            string fd = sources[0];
            return new ImportResult { Source = fd, WorkDir = workDir, FilesDir = fd, Candidates = Detect(fd) };
        }

        // Slaves are used where they lie; every other source goes to Unpack, which copies types it
        // cannot unpack.
        var slaves = sources.Where(s => s.EndsWith(".slave", StringComparison.OrdinalIgnoreCase)).ToList();
        var archives = sources.Except(slaves).ToList();

        // With slaves only, the files folder is the first slave's own folder; otherwise it is
        // workDir\files.
        string filesDir = slaves.Count > 0 && archives.Count == 0
            ? Path.GetDirectoryName(slaves[0])! : Path.Combine(workDir, "files");
        if (archives.Count > 0)
        {
            // The marker is written only after every archive and nested archive has been unpacked.
            // If it is missing, an earlier run stopped partway, and the files folder is wiped and
            // rebuilt; so it is when the files folder itself is gone.
            string markPath = Path.Combine(workDir, ".extracted");
            // forceFresh removes both the folder and the marker, so the rebuild below always runs.
            if (forceFresh && Directory.Exists(filesDir)) { Directory.Delete(filesDir, true); File.Delete(markPath); }
            if (!File.Exists(markPath) || !Directory.Exists(filesDir))
            {
                // Leftovers from a stopped run are wiped so unpacking starts from an empty folder.
                if (Directory.Exists(filesDir)) Directory.Delete(filesDir, true);
                Directory.CreateDirectory(filesDir);
                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string a in archives)
                {
                    // Sources sharing a file name are unpacked only once; later ones are skipped
                    // by name.
                    if (!used.Add(Path.GetFileName(a))) continue;
                    // With several archives, each zip gets its own subfolder named after it so
                    // same-named entries cannot overwrite each other; a lone zip and other types
                    // unpack straight into filesDir.
                    string dest = Path.GetExtension(a).ToLowerInvariant() == ".zip" && archives.Count > 1
                        ? Directory.CreateDirectory(Path.Combine(filesDir, Path.GetFileNameWithoutExtension(a))).FullName
                        : filesDir;
                    Unpack(a, dest);
                }
                // nested archives are worth expanding too
                ExpandNested(filesDir);
                // The marker holds the stamp, though only its existence is checked above.
                File.WriteAllText(markPath, stamp);
            }
        }

        // With archives, detection covers every file in the files folder plus the slave paths;
        // with slaves only, just the slaves.
        var all = (archives.Count > 0 ? Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories) : new string[0]).Concat(slaves).ToArray();
        return new ImportResult { Source = sources[0], WorkDir = workDir, FilesDir = filesDir,
                                  Candidates = Detect(filesDir, all) };
    }

    /// <summary>
    /// Types not handled below, and .lha or .lzh when TryLha fails, are copied into dest under
    /// their own name, replacing any file already there.
    /// </summary>
    static void Unpack(string src, string dest)
    {
        string ext = Path.GetExtension(src).ToLowerInvariant();
        if (ext == ".zip") { ExtractZip(src, dest); return; }
        if (ext is ".lha" or ".lzh" && TryLha(src, dest)) return;
        // .adz unpacks to a .adf of the same base name; .gz only loses its suffix, so
        // "game.adf.gz" becomes "game.adf".
        if (ext is ".adz" or ".gz") { Gunzip(src, Path.Combine(dest, Path.GetFileNameWithoutExtension(src) + (ext == ".adz" ? ".adf" : ""))); return; }
        File.Copy(src, Path.Combine(dest, Path.GetFileName(src)), true);
    }

    /// <summary>Safe extraction: entries that would escape the destination
    /// folder (zip-slip) are skipped.</summary>
    static void ExtractZip(string zip, string dest)
    {
        // The trailing separator makes the prefix test below match only paths inside dest itself.
        string root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
        using var a = ZipReader.OpenRead(zip);
        foreach (var e in a.Entries)
        {
            // GetFullPath resolves ".." segments, so an entry like "../x" lands outside root and
            // is skipped.
            string target = Path.GetFullPath(Path.Combine(dest, e.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            // Entries ending in a slash are folders; file entries get their parent folders created
            // first and overwrite existing files.
            if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) Directory.CreateDirectory(target);
            else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); e.ExtractToFile(target, true); }
        }
    }

    /// <summary>
    /// Returns false on any failure, so Unpack falls back to copying the archive and ExpandNested
    /// keeps it.
    /// </summary>
    static bool TryLha(string src, string dest)
    {
        // staged extraction; the staging folder is cleaned even on failure
        // instead of being left behind
        string staging = dest + "_lha" + Guid.NewGuid().ToString("N").Substring(0, 6);
        try
        {
            Lha.Extract(src, staging);
            // A folder that an earlier archive already put there gets this archive's files added.
            foreach (string d in Directory.GetDirectories(staging))
                if (!Directory.Exists(Path.Combine(dest, Path.GetFileName(d)))) Directory.Move(d, Path.Combine(dest, Path.GetFileName(d)));
                else foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
                {
                    // Re-roots the path under dest: staging\Game\data\x becomes dest\Game\data\x.
                    string t = Path.Combine(dest, f.Substring(staging.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(t)!);
                    Compat.MoveOverwrite(f, t);
                }
            // Top-level files are moved last, replacing same-named files in dest.
            foreach (string f in Directory.GetFiles(staging))
                Compat.MoveOverwrite(f, Path.Combine(dest, Path.GetFileName(f)));
            Directory.Delete(staging, true);
            return true;
        }
        catch { try { Directory.Delete(staging, true); } catch { } return false; }
    }

    /// <summary>
    /// The whole decompressed stream goes into dest, which is created or overwritten.
    /// </summary>
    static void Gunzip(string src, string dest)
    {
        using var i = new System.IO.Compression.GZipStream(File.OpenRead(src), System.IO.Compression.CompressionMode.Decompress);
        using var o = File.Create(dest); i.CopyTo(o);
    }

    /// <summary>Find WHD slaves, WHD archives, hard files, loose floppies and,
    /// failing all of those, a folder holding an Amiga program.</summary>
    public static List<GameCandidate> Detect(string dir)
        => Detect(dir, Directory.GetFiles(dir, "*", SearchOption.AllDirectories));

    /// <summary>Detect over a known file list, so callers that already enumerated
    /// the folder (e.g. to route a drop) don't pay for two enumerations.</summary>
    public static List<GameCandidate> Detect(string dir, string[] all)
    {
        // Pass order matters: the floppy pass uses the WHDLoad candidates already added to leave
        // out disks inside those games.
        var found = new List<GameCandidate>();

        // WHDLoad slaves: only those whose header can be read are kept.
        foreach (string s in all.Where(f => f.EndsWith(".slave", StringComparison.OrdinalIgnoreCase)))
        {
            WhdSlave? slave;
            // A file that cannot be read or parsed is skipped without a note.
            try { slave = WhdSlave.Read(File.ReadAllBytes(s)); } catch { slave = null; }
            if (slave == null) continue;
            var gdir = Path.GetDirectoryName(s)!;
            var c = new GameCandidate
            {
                Id = "whd:" + Rel(dir, s), Kind = GameKind.WhdLoad, Path = s,
                GameDir = gdir, Slave = slave, Score = 300,
            };
            FillFromSlave(c, slave, Path.GetFileName(c.GameDir));
            // When a folder holds several slaves, each candidate is labelled with its own slave
            // file name.
            int sib = all.Count(f => f.EndsWith(".slave", StringComparison.OrdinalIgnoreCase)
                                  && Path.GetDirectoryName(f) == gdir);
            if (sib > 1) c.Variant = Path.GetFileNameWithoutExtension(s);
            found.Add(c);
        }

        // .lha/.lzx archives whose index shows a .slave, or whose index
        // could not be read.
        foreach (string a in all.Where(f => ArchiveExt.Contains(Path.GetExtension(f).ToLowerInvariant())))
        {
            // .lzx archives are never indexed, so they always take the no-index path below.
            var entries = Path.GetExtension(a).Equals(".lzx", StringComparison.OrdinalIgnoreCase)
                ? new List<string>() : LhaIndex.List(a);
            var slaves = entries.Where(n => n.EndsWith(".slave", StringComparison.OrdinalIgnoreCase)).ToList();
            // A readable index without a slave means this is not a WHDLoad archive; an empty index
            // (unreadable or empty) falls through.
            if (entries.Count > 0 && slaves.Count == 0) continue;

            var p = ParsedName.Parse(Path.GetFileName(a));
            // Each listed slave gives one candidate whose GameDir is the slave's path inside the
            // archive; with none listed, DefaultIfEmpty gives one candidate with an empty GameDir.
            foreach (string gd in slaves.DefaultIfEmpty(""))
            {
                var c = new GameCandidate
                {
                    Id = "lha:" + Rel(dir, a) + "|" + gd,
                    Kind = GameKind.WhdLoadArchive, Path = a, GameDir = gd,
                    Score = 280,
                    Title = p.Title, Year = p.Year, Publisher = p.Publisher,
                    Aga = p.Aga, Ntsc = p.Ntsc,
                };
                // Variant labels appear only when the archive holds more than one slave.
                if (slaves.Count > 1) c.Variant = Path.GetFileNameWithoutExtension(gd);
                if (gd == "") c.Notes.Add("Could not read the archive index; the slave is located at boot.");
                found.Add(c);
            }
        }

        foreach (string f in all.Where(f => HardExt.Contains(Path.GetExtension(f).ToLowerInvariant())))
        {
            var p = ParsedName.Parse(Path.GetFileName(f));
            found.Add(new GameCandidate
            {
                Id = "hdf:" + Rel(dir, f), Kind = GameKind.HardFile, Path = f, Score = 200,
                Title = p.Title, Year = p.Year, Publisher = p.Publisher, Aga = p.Aga, Ntsc = p.Ntsc,
            });
        }

        // Disk images inside a WHDLoad game folder are left out, as they belong to that install.
        var floppies = all.Where(f => FloppyExt.Contains(Path.GetExtension(f).ToLowerInvariant())
                                      && !IsInside(f, found)).ToList();
        found.AddRange(GroupFloppies(dir, floppies));

        // The folder fallback runs only when no other pass found anything and at least one file
        // carries the HUNK header.
        if (found.Count == 0 && all.Any(IsAmigaExecutable))
        {
            // a plain folder of Amiga files; collapse a single wrapping directory
            var name = new DirectoryInfo(dir).Name;
            var subs = Directory.GetDirectories(dir);
            // A dir holding exactly one subfolder and no files uses that subfolder: dir\Game\...
            // gives GameDir dir\Game; this reads the disk, not the all list.
            var gdir = subs.Length == 1 && Directory.GetFiles(dir).Length == 0 ? subs[0] : dir;
            found.Add(new GameCandidate { Id = "dir:" + Rel(dir, gdir), Kind = GameKind.Folder,
                GameDir = gdir, Path = gdir, Score = 50, Title = ParsedName.Parse(Path.GetFileName(gdir)).Title });
        }

        foreach (var c in found) Annotate(c);

        // Scores put slaves (300) ahead of WHD archives (280), hard files (200), floppy sets (100
        // adjusted) and plain folders (50); equal scores sort by title.
        return found.OrderByDescending(c => c.Score).ThenBy(c => c.Title).ToList();
    }

    static void FillFromSlave(GameCandidate c, WhdSlave s, string folderName)
    {
        // The slave's own name/copy block is what the game's makers wrote.
        // Where it exists it beats every heuristic over the folder name.
        string fromSlave = LibraryIndex.CleanSlaveName(s.Name);
        var p = ParsedName.Parse(folderName);
        c.Title = fromSlave.Length > 0 ? fromSlave : p.Title;

        // Takes the first four-digit run beginning 19 or 20 anywhere in the copy block.
        var yr = Regex.Match(s.Copy, @"(19|20)\d\d");
        if (yr.Success) c.Year = yr.Value;

        // first copy-block line is usually "YEAR name" or "YEAR publisher"
        string line = System.Text.RegularExpressions.Regex.Replace(s.Copy.Split('\n')[0], @"[\d,\-/&]+(?=\s)|^\s*\d{4}\s*", "");
        // Gaps of two or more spaces become " / " and edge punctuation is trimmed; only results
        // from 1 to 59 characters are kept as the publisher.
        line = System.Text.RegularExpressions.Regex.Replace(line, @"\s{2,}", " / ").Trim(' ', ',', '-', '/');
        if (line.Length > 0 && line.Length < 60) c.Publisher = line;

        // AGA is set if the slave requires it, the folder name says so, or the title contains the
        // word AGA.
        c.Aga = s.ReqAga || p.Aga || Regex.IsMatch(c.Title, @"\bAGA\b");
        c.Ntsc = p.Ntsc;
    }

    /// <summary>Turn groups of loose ADFs into game candidates: a numbered
    /// sequence of titles becomes one floppy set (plus any save disk); unnumbered
    /// files become one candidate each.</summary>
    static List<GameCandidate> GroupFloppies(string root, List<string> files)
    {
        var found = new List<GameCandidate>();
        // Files are grouped by their parsed title, compared lowercased.
        foreach (var group in files.Select(f => (f, p: ParsedName.Parse(Path.GetFileName(f))))
                                   .GroupBy(p => p.p.Title.ToLowerInvariant()))
        {
            var items = group.ToList();
            // Save disks are save-flagged files without a disk number; numbered files have DiskNo
            // above 0; the rest are others.
            var saves = items.Where(i => i.p.IsSave && i.p.DiskNo == 0).ToList();
            var numbered = items.Where(i => i.p.DiskNo > 0).ToList();
            var others = items.Except(saves).Except(numbered).ToList();

            // With no numbered files, each other file becomes a single-disk game labelled Disk 1,
            // sharing the group's save disks; labels are added only when the group holds more than
            // one file.
            if (numbered.Count == 0)
            {
                foreach (var o in others)
                    found.Add(MakeFloppy(root, new List<(int, string, ParsedName)> { (1, o.f, o.p) }, saves, o.p, Variant(o.p, items.Count > 1)));
                continue;
            }
            // Set size is the larger of the highest declared disk count and the highest disk
            // number: files numbered 1, 2 and 4 with no counts give 4.
            int total = Math.Max(numbered.Max(i => i.p.DiskCount), numbered.Max(i => i.p.DiskNo));
            // variants (different crack stretches of the same set) are grouped per
            // game-family: "Game Women [!] 1-3" and "Game Women [a1] 1-3" are two sets
            foreach (var variant in numbered.GroupBy(i => i.p.SetKey))
            {
                // For each disk number in this variant, the file with the lowest penalty is kept.
                var best = variant.GroupBy(i => i.p.DiskNo).ToDictionary(g => g.Key, g => g.OrderBy(i => i.p.Penalty).First());
                var disks = new List<(int, string, ParsedName)>();
                for (int n = 1; n <= total; n++)
                {
                    if (best.TryGetValue(n, out var d)) { disks.Add((n, d.f, d.p)); continue; }
                    var firstOfSet = variant.First().p;
                    // A missing disk is borrowed from another variant, preferring the same Prefix,
                    // then the lowest penalty; the default tuple has a null path, so nothing is
                    // added when no file has that number.
                    var alt = numbered.Where(i => i.p.DiskNo == n).OrderByDescending(i => i.p.Prefix == firstOfSet.Prefix).ThenBy(i => i.p.Penalty).FirstOrDefault();
                    if (alt.f != null) disks.Add((n, alt.f, alt.p));
                }
                // Unnumbered files follow the numbered ones, numbered on from the current disk
                // count.
                foreach (var o in others) disks.Add((disks.Count + 1, o.f, o.p));
                var lead = variant.OrderBy(i => i.p.DiskNo).First().p;
                var game = MakeFloppy(root, disks, saves, lead, Variant(lead, numbered.Select(i => i.p.SetKey).Distinct().Count() > 1));
                // Annotate compares this against the non-save disks to note a short set.
                game.ExpectedDisks = total;
                // Example: a complete set whose worst penalty is 2 scores 100 + 20 - 2 = 118; an
                // incomplete set with no penalty scores 100.
                game.Score += best.Count == total ? 20 : 0;     // complete flavour wins inside a set
                game.Score -= variant.Max(i => i.p.Penalty);    // clean names over [!]/[a1]
                found.Add(game);
            }
        }
        return found;
    }

    /// <summary>The bracketed part of a filename, in plain language, for variant labels.</summary>
    static string Variant(ParsedName n, bool needed)
    {
        // No label is made when the group has only one variant.
        if (!needed) return "";
        // "Game [!]", "Game [a1]", "Game [t1]+[h1]+[bp1]" -> tidy labels
        var tags = Regex.Matches(n.SetKey, @"\[[^\]]*\]").Cast<Match>().Select(m => m.Value).ToList();
        // A set key without bracket tags is labelled "Original".
        if (tags.Count == 0) return "Original";
        // Tags keep their order: "[!]" then "[a1]" gives "verified alternate [a1]"; unrecognised
        // tags pass through unchanged.
        return string.Join(" ", tags.Select(f => f == "[!]" ? "verified" : f.StartsWith("[a") ? "alternate " + f
            : f.StartsWith("[t") ? "trainer " + f : f.StartsWith("[cr") ? "crack " + f : f.StartsWith("[b") ? "bad dump " + f : f.StartsWith("[h") ? "hacked " + f : f));
    }

    static GameCandidate MakeFloppy(string root, List<(int n, string f, ParsedName p)> disks,
                                    List<(string f, ParsedName p)> saves, ParsedName lead, string variant)
    {
        var c = new GameCandidate
        {
            Id = "adf:" + string.Join("|", disks.Select(d => Rel(root, d.f))),
            Kind = GameKind.Floppy, Score = 100,
            Title = lead.Title, Year = lead.Year, Publisher = lead.Publisher, Variant = variant,
            Aga = disks.Any(d => d.p.Aga), Ntsc = disks.Any(d => d.p.Ntsc), MachineTag = lead.Machine,
        };
        // An ECS-tagged lead with no machine tag defaults to A500+.
        if (lead.Ecs && c.MachineTag == "") c.MachineTag = "A500+";
        foreach (var (n, f, _) in disks)
            c.Disks.Add(new DiskImage { Path = f, Label = $"Disk {n}", Adf = AdfInfo.Read(f) });
        foreach (var (f, _) in saves)
            c.Disks.Add(new DiskImage { Path = f, Label = "Save disk", Adf = AdfInfo.Read(f), IsSave = true });
        // The candidate's path is the first disk, or empty when there are none.
        c.Path = disks.Count > 0 ? disks[0].f : "";
        return c;
    }

    static void Annotate(GameCandidate c)
    {
        if (c.Kind == GameKind.Floppy)
        {
            // Save disks are left out of the count.
            int have = c.Disks.Count(d => !d.IsSave);
            if (c.ExpectedDisks > have)
                c.Notes.Add($"Only {have} of {c.ExpectedDisks} disks are in this archive.");
            // only the boot disk matters
            if (c.Disks.Count > 0 && c.Disks[0].Adf.Format == DiskFormat.AmigaDos && !c.Disks[0].Adf.Bootable)
                c.Notes.Add("Disk 1 has no boot block — it may need Workbench to start.");
        }
        // Only candidates built from a readable slave header carry one.
        if (c.Slave is { } s)
        {
            if (s.Kick.Length > 0)
                c.Notes.Add($"Uses kickstart image \"{s.Kick}\" from Devs:Kickstarts.");
            if (s.Version > 16) c.Notes.Add($"This slave was written for WHDLoad {s.Version}+.");
        }
    }

    /// <summary>
    /// Appending the separator stops a folder "Game" from claiming "Game2\x.adf".
    /// </summary>
    static bool IsInside(string file, List<GameCandidate> list) =>
        list.Any(c => c.Kind == GameKind.WhdLoad && file.StartsWith(c.GameDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    static bool IsAmigaExecutable(string f)
    {
        try
        {
            // HUNK header ($000003F3) — the magic every loadable Amiga binary has
            using var s = File.OpenRead(f);
            byte[] b = new byte[4];
            // Files shorter than four bytes, and files that cannot be opened, count as not
            // executable.
            return s.Read(b, 0, 4) == 4 && b[0] == 0x00 && b[1] == 0x00 && b[2] == 0x03 && b[3] == 0xF3;
        }
        catch { return false; }
    }

    /// <summary>
    /// Forward slashes keep ids alike whichever separator the relative path uses.
    /// </summary>
    static string Rel(string root, string path) =>
        Compat.RelativePath(root, path).Replace('\\', '/');

    static void ExpandNested(string dir, int depth = 0)
    {
        // Calls run at depths 0, 1 and 2; a zip found at depth 2 is unpacked, but its contents are
        // not expanded further.
        if (depth > 2) return;
        // The file list is taken before anything is extracted, so new files are revisited only
        // through the recursive call for zips; output from LHA or gunzip is not examined again.
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            // Each file is handled on its own: an exception leaves that file in place and the loop
            // goes on.
            try
            {
                if (ext == ".zip")
                {
                    var sub = Path.Combine(Path.GetDirectoryName(f)!, Path.GetFileNameWithoutExtension(f));
                    // The zip is deleted only after its extraction finishes without an exception.
                    Directory.CreateDirectory(sub); ExtractZip(f, sub); File.Delete(f);
                    ExpandNested(sub, depth + 1);
                }
                else if (ext == ".lha" || ext == ".lzh")
                {
                    // If LHA extraction fails, the archive is kept.
                    if (TryLha(f, Path.GetDirectoryName(f)!)) File.Delete(f);
                }
                else if (ext == ".adz") { Gunzip(f, Path.ChangeExtension(f, ".adf")!); File.Delete(f); }
                else if (ext == ".gz" && f.EndsWith(".adf.gz", StringComparison.OrdinalIgnoreCase))
                {
                    // Dropping the last three characters removes ".gz", leaving the .adf name.
                    Gunzip(f, f.Substring(0, f.Length - 3)); File.Delete(f);
                }
            }
            catch { }
        }
    }
}
