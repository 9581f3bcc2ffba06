using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace AmigaWinLauncher;

/// <summary>
/// App-wide settings, read from and written whole to one JSON file beside the launcher.
/// </summary>
internal sealed class AppSettings
{
    public bool LibraryInitialized { get; set; }   // library folders seeded once, not forever
    public bool SetupDismissed { get; set; }       // first-run banner gone for good
    public DateTime LastWatchScan { get; set; }    // Downloads already checked for new games
    public string WindowsOverride { get; set; }
    public bool? WindowsOverride64 { get; set; }
    public int PadDefaultsVersion { get; set; }    // old pad defaults migrated once
    public DateTime LastBackup { get; set; }       // last settings backup taken
    public bool BootScreenFloppy { get; set; }     // show the boot screen before floppy games
    public bool BootScreenCd { get; set; }         // ...before CD games

    public string WinUaePath { get; set; } = "";
    public string RomFolder { get; set; } = "";
    public string WorkbenchFolder { get; set; } = "";
    public string LibraryFolder { get; set; } = "";
    public GameOptions Defaults { get; set; } = new();
    public List<string> LibraryRoots { get; set; } = new();
    public List<string> Recent { get; set; } = new();
    public bool DownloadArt { get; set; } = true;
    public bool WindowMaximized { get; set; }     // restore maximized on next launch
    public bool AutoUpdateWhd { get; set; }       // install WHDLoad updates without asking
    public DateTime LastWhdSweep { get; set; }    // throttles the install-time update sweep
    public DateTime LastUpdateCheck { get; set; } // throttles the self-update check
    public List<WebLink> Links { get; set; } = new();   // favourite websites
    public bool WatchDownloads { get; set; } = true;
    // Watched folder — Downloads by default.
    public string WatchFolder { get; set; } =
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
    public bool MusicOn { get; set; } = true;
    public string MusicFolder { get; set; } = "";          // your own music overrides the built-ins

    /// <summary>
    /// These lookups key on LibraryEntry.TitleKey(title). A dictionary left null by the file gives
    /// 0 or "" rather than throwing.
    /// </summary>
    public int RatingOf(string title) =>
        Ratings != null && Ratings.TryGetValue(LibraryEntry.TitleKey(title), out int r) ? r : 0;

    public string NotesOf(string title) =>
        GameNotes != null && GameNotes.TryGetValue(LibraryEntry.TitleKey(title), out string? n) ? n : "";

    /// <summary>
    /// Meant for ratings 1–5. A rating of 3 gives "★★★☆☆", and 0 or less gives an empty string.
    /// </summary>
    public static string Stars(int rating) => rating > 0
        ? new string('★', rating) + new string('☆', 5 - rating) : "";

    /// <summary>
    /// A missing or zero time shows nothing, not "under a minute".
    /// </summary>
    public string PlayTimeText(string title) =>
        PlaySeconds != null && PlaySeconds.TryGetValue(LibraryEntry.TitleKey(title), out long s) && s > 0
            ? TimeText(s) : "";

    /// <summary>
    /// Seconds round down to whole minutes. 59 gives "under a minute", and 3725 is 62 min, shown as
    /// "1 h 02 min".
    /// </summary>
    public static string TimeText(long sec)
    {
        long m = sec / 60;
        return m < 1 ? "under a minute"
             : m < 60 ? $"{m} min"
             : $"{m / 60} h {m % 60:00} min";
    }
    public bool PadShortcuts { get; set; } = true;   // F-key chords from a controller
    // Default pad bindings — used only when a pad joins. In-game changes
    // save here so the next session remembers them too.
    public Dictionary<string, string> PadDefaults { get; set; } = PadLayout.StandardDefaults();
    // The learned layout per controller model — switching pads in a session
    // swaps the whole set instead of carrying one pad's layout to the next.
    public Dictionary<string, string> PadLayouts { get; set; } = new();
    public List<string> PadsSeen { get; set; } = new();   // controllers this PC has met
    public Dictionary<string, string> CopyChoices { get; set; } = new();   // option clusters already asked about
    public bool DownloadDocs { get; set; } = true;        // game text & manual with pictures, for offline reading
    public List<string> Favorites { get; set; } = new();   // favourite game keys
    public Dictionary<string, string> Played { get; set; } = new();   // game key → when, for "Recently played"
    public Dictionary<string, long> PlaySeconds { get; set; } = new();   // time actually spent in a game
    public Dictionary<string, int> Ratings { get; set; } = new();        // 1–5 stars
    public Dictionary<string, string> GameNotes { get; set; } = new();   // the player's notes per game
    public bool StartBigPicture { get; set; }     // skip the window, straight into Big Picture
    public bool BigPictureShots { get; set; } = true;   // screenshot faces cycle on the posters
    public bool AutoScreenshots { get; set; } = true;
    public bool BigPictureVideo { get; set; } = true;   // video-clip faces with sound on the posters
    public bool BigPictureEffects { get; set; } = true;   // animated Big Picture backdrops
    public string BigPictureTheme { get; set; } = "workbench";   // the backdrop's look
    public bool AttractWhenIdle { get; set; } = true;   // the show starts itself when idle
    public string LauncherLook { get; set; } = "wb13";   // wb13 · wb31 · wb11 — the Workbench look
    public string BackupFolder { get; set; } = "";       // where the manual folder backup goes
    public List<NewsSite> NewsSites { get; set; } = new();   // configurable News sources
    public bool CheckWhdUpdates { get; set; } = true;        // check for WHDLoad updates
    public string WindowBounds { get; set; } = "";           // main window place, e.g. 980x720+40+30
    public bool PauseWhenInactive { get; set; } = true;   // freeze the game while Alt-tabbed away
    public bool AutoPressAfterSwap { get; set; } = true;       // do the disk's job after a floppy swap
    public bool CheckUpdates { get; set; } = true;   // the launcher looks for updates
    public string LatestVersion { get; set; } = "";  // what the last check found waiting online
    public string View { get; set; } = "all";            // all | games | installed

    public bool ShowControls { get; set; } = true;   // the controls panel under the posters

    public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Kept beside the executable so the settings move with a portable folder.
    /// </summary>
    private static string FilePath => System.IO.Path.Combine(AppDir, "AmigaWinLauncher.settings.json");

    public static AppSettings Load()
    {
        AppSettings s;
        // A missing, unreadable or unparseable file starts from defaults without an error.
        try { s = MiniJson.Deserialize<AppSettings>(System.IO.File.ReadAllText(FilePath)) ?? new(); }
        catch { s = new(); }

        // Portable mode: paths that point at this drive's own folders are
        // stored as markers and re-anchored here, wherever the drive is now.
        s.WinUaePath = Portable.Resolve(s.WinUaePath);
        s.RomFolder = Portable.Resolve(s.RomFolder);
        s.WorkbenchFolder = Portable.Resolve(s.WorkbenchFolder);
        s.LibraryFolder = Portable.Resolve(s.LibraryFolder);
        s.MusicFolder = Portable.Resolve(s.MusicFolder);
        s.WatchFolder = Portable.Resolve(s.WatchFolder);
        s.LibraryRoots = Portable.Resolve(s.LibraryRoots);
        // Markers must be resolved before the WatchFolder check below and before AutoDetect,
        // because both test these as real paths.
        s.Recent = Portable.Resolve(s.Recent);
        // A Downloads folder that isn't there anymore falls back to the default.
        if (!System.IO.Directory.Exists(s.WatchFolder))
            s.WatchFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        // A file without Defaults gets fresh ones, and older saved values are upgraded here before
        // anything uses them.
        s.Defaults = (s.Defaults ?? new GameOptions()).Upgrade();
        // The profiles get their own case-insensitive copy, so a controller model matches whatever
        // the casing of its name.
        PadProfiles.Learned = new Dictionary<string, string>(
            s.PadLayouts ?? new(), StringComparer.OrdinalIgnoreCase);

        // Pad defaults saved before the fixed defaults shipped are swept up
        // once: your changes survive, except on the buttons the fixed
        // defaults reserve and on unbound slots.
        if (s.PadDefaultsVersion < 2)
        {
            // Starts from the fixed defaults and lays the old bindings over them. b, y, x,
            // rightstick and any "None" entry keep the fixed value. Raising the version to 2 stops
            // this from running again.
            var old = s.PadDefaults ?? new();
            var fresh = PadLayout.StandardDefaults();
            foreach (var kv in old)
                if (kv.Key is not "b" and not "y" and not "x" and not "rightstick" && kv.Value != "None")
                    fresh[kv.Key] = kv.Value;    // keep what you chose, any safe slot
            s.PadDefaults = fresh;
            s.PadDefaultsVersion = 2;
        }
        // Runs on every load, after resolving. Paths carried over from another PC that are missing
        // here get looked for again.
        s.AutoDetect();     // only fills in what's still unset
        return s;
    }

    public void Save()
    {
        // Portable mode: paths into this drive are stored as markers, so the
        // drive can be moved or plugged into another PC and still find them.
        var p = (AppSettings)MemberwiseClone();
        p.WinUaePath = Portable.Store(WinUaePath);
        p.RomFolder = Portable.Store(RomFolder);
        p.WorkbenchFolder = Portable.Store(WorkbenchFolder);
        p.LibraryFolder = Portable.Store(LibraryFolder);
        p.MusicFolder = Portable.Store(MusicFolder);
        p.WatchFolder = Portable.Store(WatchFolder);
        p.LibraryRoots = Portable.Store(LibraryRoots);
        p.Recent = Portable.Store(Recent);
        // A failed write is dropped silently and the session carries on.
        try { System.IO.File.WriteAllText(FilePath, MiniJson.Serialize(p)); }
        catch { }
    }

    // WinUAE, the ROM key and a Workbench are large downloads most people
    // already have somewhere on the PC. Find them once so setup can start at
    // placing games instead of asking for the same common files again.
    public void AutoDetect() => AutoDetect(false);

    public void AutoDetect(bool deep)
    {
        List<string> roots = SearchRoots(deep);

        // A deep scan visits more places (every removable and fixed drive);
        // a quick one stays where the likely folders are. A deep scan is
        // capped by count and time so it can't stall the launcher.
        dirBudget = deep ? 60000 : int.MaxValue;
        dirClock  = Stopwatch.StartNew();
        dirSeconds = deep ? 40 : 3600;

        // Only winuae64.exe or winuae.exe outside Temp qualify. A "64" in the name wins, then the
        // highest file version, with an unreadable version counting as 0.0. If nothing is found,
        // the path is "".
        if (!System.IO.File.Exists(WinUaePath))
        {
            WinUaePath = FindFiles(roots, depth: deep ? 4 : 2,
                    f => System.IO.Path.GetFileName(f).Equals("winuae64.exe", StringComparison.OrdinalIgnoreCase)
                      || System.IO.Path.GetFileName(f).Equals("winuae.exe",   StringComparison.OrdinalIgnoreCase))
                .Where(f => !InTemp(f))
                .OrderByDescending(f => System.IO.Path.GetFileName(f).Contains("64"))  // prefer x64
                .ThenByDescending(f => { try { return new Version(FileVersionInfo.GetVersionInfo(f).FileVersion ?? "0.0"); } catch { return new Version(0, 0); } })
                .FirstOrDefault() ?? "";
        }

        // A folder is kept only if it exists and still yields a ROM. Otherwise it is cleared, and
        // the first folder with a recognized ROM, shallowest first, wins; if none has one, it
        // stays "".
        if (!System.IO.Directory.Exists(RomFolder) || RomScanner.Scan(RomFolder).Count == 0)
        {
            RomFolder = "";
            foreach (string dir in Dirs(roots, deep ? 5 : 3))
            {
                bool hasRom;
                // The cheap check for any .rom file comes first, so the full scan runs only where
                // one exists. An unreadable folder is skipped.
                try { hasRom = System.IO.Directory.EnumerateFiles(dir, "*.rom").Take(40).Any(); }
                catch { continue; }
                if (hasRom && RomScanner.Scan(dir).Count > 0) { RomFolder = dir; break; }
            }
        }

        if (!IsWorkbench(WorkbenchFolder))
        {
            // Always walks three levels, even on a deep scan. A Workbench with WHDLoad in its C
            // folder beats the first one found.
            var bench = Dirs(roots, 3).Where(IsWorkbench).ToList();
            WorkbenchFolder = bench.FirstOrDefault(IsWorkbenchWithWhdLoad)
                           ?? bench.FirstOrDefault() ?? "";
        }

        // Library folder: empty is as broken as one on a missing drive.
        if (string.IsNullOrEmpty(LibraryFolder) ||
            !System.IO.Directory.Exists(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(LibraryFolder))))
            LibraryFolder = System.IO.Path.Combine(AppDir, "Library");

        // First run only: game folders beside the launcher join the library
        // roots; afterwards the player adds folders deliberately.
        if (!LibraryInitialized)
        {
            // Set before the walk, so this runs once even if it finds nothing.
            LibraryInitialized = true;
            // The trim lets the launcher's own folder yield its name, so a launcher sitting in a
            // folder named Games counts too. Folders already under a root are not added again.
            foreach (string dir in Dirs(new List<string> { AppDir.TrimEnd('\\') }, 2))
                if (System.Text.RegularExpressions.Regex.IsMatch(System.IO.Path.GetFileName(dir),
                        @"^(games?|whdload.*|adfs?|amiga.?games|roms?|disks?)$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    && !LibraryRoots.Any(r => dir.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                    && LibraryIndex.HasGames(dir))
                    LibraryRoots.Add(dir);
        }
    }

    // An extracted Workbench has these; the launcher's own tools and a
    // WHDLoad game dir are not taken for one.
    public static bool IsWorkbench(string dir) =>
        !string.IsNullOrEmpty(dir) &&
        System.IO.File.Exists(System.IO.Path.Combine(dir, "C", "Assign")) &&
        System.IO.Directory.Exists(System.IO.Path.Combine(dir, "Libs")) &&
        System.IO.Directory.Exists(System.IO.Path.Combine(dir, "Devs"))
        && !System.IO.Path.GetFullPath(dir).StartsWith(
            System.IO.Path.GetFullPath(ToolSetup.ToolsDir), StringComparison.OrdinalIgnoreCase)
        && !InsideWhdLoadGame(dir);     // game dirs look identical

    // A WHDLoad game dir always holds its .slave next to libs/devs — don't
    // let the scanner mistake it for a Workbench.
    private static bool InsideWhdLoadGame(string dir)
    {
        try
        {
            var d = new System.IO.DirectoryInfo(dir);
            // Checks the folder and up to two parents, so Libs or Devs inside a game dir are
            // caught. An unreadable folder counts as not a game.
            for (int i = 0; i < 3 && d != null; i++, d = d.Parent)
                if (d.GetFiles("*.slave").Length > 0) return true;
        }
        catch { }
        return false;
    }

    // A Workbench that also has WHDLoad in its C folder is preferred.
    public static bool IsWorkbenchWithWhdLoad(string dir) =>
        IsWorkbench(dir) && System.IO.File.Exists(System.IO.Path.Combine(dir, "C", "WHDLoad"));

    private static List<string> SearchRoots(bool deep = false)
    {
        var roots = new List<string>();

        // The launcher's own folder, its parents, and its siblings —
        // this is how a portable WinUAE package is usually laid out.
        var dir = new System.IO.DirectoryInfo(AppDir);
        // The launcher's folder and up to two parents; Dirs reaches the siblings from those.
        for (int i = 0; i < 3 && dir != null; i++, dir = dir.Parent)
            roots.Add(dir.FullName);

        // A variable this system lacks is skipped.
        foreach (string env in new[] { "ProgramFiles", "ProgramFiles(x86)" })
            if (Environment.GetEnvironmentVariable(env) is { } p)
            {
                roots.Add(System.IO.Path.Combine(p, "WinUAE"));
                roots.Add(System.IO.Path.Combine(p, "Cloanto"));
            }

        roots.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Amiga Files"));
        if (Environment.GetEnvironmentVariable("PUBLIC") is { } pub)
            roots.Add(System.IO.Path.Combine(pub, "Documents\\Amiga Files"));
        roots.Add(@"C:\WinUAE");

        if (deep)
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                // removable and fixed drives; a drive that vanishes while
                // being checked would otherwise throw out of IsReady and
                // abort the whole scan, hence the catch.
                try
                {
                    if (drive.IsReady &&
                        drive.DriveType is System.IO.DriveType.Removable or System.IO.DriveType.Fixed)
                        roots.Add(drive.RootDirectory.FullName);
                }
                catch { }
            }

        // Roots that don't exist are dropped. Duplicates that differ only in case are walked once,
        // for example when the launcher sits in C:\WinUAE.
        return roots.Where(System.IO.Directory.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool InTemp(string path)
    {
        try
        {
            // A path that can't be resolved counts as outside Temp.
            return System.IO.Path.GetFullPath(path).StartsWith(
                System.IO.Path.GetFullPath(System.IO.Path.GetTempPath()), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // Directories to consider, shallowest first, never diving into system noise
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
        { "Windows", "ProgramData", "System Volume Information", "AppData", "node_modules",
          ".git", "Recovery", "steamapps", "WindowsApps", "Microsoft", "Temp", "$Recycle.Bin",
          "PerfLogs", "Library", "Intel", "AMD", "NVIDIA" };   // never data folders

    // Count and wall-clock budget for a scan, set by AutoDetect
    [System.ThreadStatic] private static int dirBudget;
    [System.ThreadStatic] private static int dirSeconds;
    [System.ThreadStatic] private static Stopwatch? dirClock;

    private static IEnumerable<string> Dirs(List<string> roots, int depth)
    {
        // Deeper structures stay reachable as long as we keep moderate; the
        // visited set breaks junction-point loops and keeps traversal bounded.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in roots)
        {
            var q = new Queue<(string dir, int depth)>();
            q.Enqueue((root, 0));
            while (q.Count > 0)
            {
                var (dir, d) = q.Dequeue();
                if (!seen.Add(dir)) continue;
                // bound the walk — the scan stops here; later ones retry
                if (dirBudget > 0 && (seen.Count > dirBudget || (dirClock?.Elapsed.TotalSeconds > dirSeconds)))
                    yield break;
                yield return dir;
                // Depth counts from each root: 2 means the root, its children and its
                // grandchildren.
                if (d >= depth) continue;

                string[] subs;
                try { subs = System.IO.Directory.GetDirectories(dir); } catch { continue; }
                // hidden/system folders: a data folder can be marked hidden but
                // is still the player's own files; the system ones are in SkipDirs
                foreach (string s in subs)
                {
                        string name = System.IO.Path.GetFileName(s);
                        // Names beginning with '$' and those in SkipDirs are never entered,
                        // wherever they sit. That includes the launcher's own Library folder.
                        if (!Compat.StartsWith(name, '$') && !SkipDirs.Contains(name))
                            q.Enqueue((s, d + 1));
                }
            }
        }
    }

    private static IEnumerable<string> FindFiles(List<string> roots, int depth, Func<string, bool> match)
    {
        foreach (string dir in Dirs(roots, depth))
        {
            string[] files;
            // Only .exe files reach the match, so the predicate never sees other file types.
            try { files = System.IO.Directory.GetFiles(dir, "*.exe"); } catch { continue; }
            foreach (string f in files)
                if (match(f)) yield return f;
        }
    }
}

// A favourite website
internal sealed class WebLink
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

// A News source
internal sealed class NewsSite
{
    public bool Demos { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
