/*
 * Installs the external tools into a Tools folder under the app directory, each from a download or
 * from a file the user picked. Each Download method saves to a temp file, passes it to the
 * matching Install method, and deletes the temp file in a finally block whether or not the install
 * succeeds. The Install methods are also the entry points for local files, and they tell archives
 * from bare program files by extension and file name. Progress is reported as (message, percent)
 * pairs. PrepareBoot reads the installed WHDLoad files and the given ROM list to fill a _boot
 * folder inside the library.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AmigaWinLauncher {
    /// <summary>Downloads and installs the external tools the launcher builds on:
    /// WinUAE, WHDLoad (plus the kickstart tables) and the music player. Everything
    /// is installed under the app's Tools folder — either fetched from the net or
    /// picked from a local file (so an offline PC can be set up from another computer).</summary>
    static class ToolSetup {
        public const string WinUaePage = "https://www.winuae.net/download/";
        public const string WinUaeOldPage = "https://www.winuae.net/download-old-versions/";
        // Fallback when the download page can't be read.
        const string LatestKnown = "6.0.3";

        public const string WhdLoadPage = "https://www.whdload.de/";
        public const string WhdLoadFile = "WHDLoad_usr.lha";
        /// <summary>
        /// DownloadWhdLoad tries these in array order and stops at the first that succeeds.
        /// </summary>
        public static readonly string[] WhdLoadUrls = { "https://www.whdload.de/whdload/WHDLoad_usr_small.lha", "http://aminet.net/dev/misc/WHDLoad_usr.lha" };
        public const string WhdLoadAminetPage = "http://aminet.net/package/dev/misc/WHDLoad_usr";
        public const string RtbFile = "skick346.lha";
        public const string RtbUrl = "http://aminet.net/util/boot/skick346.lha";
        public const string RtbPage = "http://aminet.net/package/util/boot/skick346";

        public const string MusicPlayerVersion = "0.8.9";
        public const string MusicPlayerPage = "https://lib.openmpt.org/libopenmpt/download/";

        public static string ToolsDir { get { return Path.Combine(AppSettings.AppDir, "Tools"); } }
        public static string WhdDir { get { return Path.Combine(ToolsDir, "WHDLoad"); } }

        /// <summary>
        /// Only the C\WHDLoad program is checked, so a folder with the program but no prefs or
        /// kickstart tables still counts as installed.
        /// </summary>
        public static bool HasWhdLoad { get { return File.Exists(Path.Combine(WhdDir, "C", "WHDLoad")); } }
        // A Workbench folder that already holds WHDLoad will do as well.
        public static bool WhdLoadReady(AppSettings s) {
            // The Workbench check runs first, so an installed copy under Tools is not needed when
            // the Workbench folder qualifies.
            return AppSettings.IsWorkbenchWithWhdLoad(s.WorkbenchFolder) || HasWhdLoad;
        }

        // Safe defaults: an older 32-bit build on old Windows, the newest build otherwise.
        public static WinUaeBuild Recommended(WinVer w, bool x64, string latest = null) {
            // Vista or older always gets the fixed 32-bit 4.2.1 build, and the latest and x64
            // arguments are ignored.
            if (w <= WinVer.Vista) return new WinUaeBuild { Version = "4.2.1", X64 = false };
            // A null latest, which is what LatestVersion returns when the page can't be read,
            // falls back to LatestKnown.
            return new WinUaeBuild { Version = latest ?? LatestKnown, X64 = x64 };
        }

        // Is this build worth offering for the system?
        public static List<WinUaeBuild> Compatible(WinVer w, bool x64, string latest = null) {
            var list = new List<WinUaeBuild>();
            // Distinct removes the duplicate when latest is null or equals LatestKnown; with
            // latest null the list starts LatestKnown, 5.3.1, 4.10.1 and so on, in that order.
            foreach (var v in new[] { latest ?? LatestKnown, LatestKnown, "5.3.1", "4.10.1", "4.9.1", "4.2.1" }.Distinct()) {
                if (w <= WinVer.Vista && v != "4.2.1") continue; // an older machine: show what it can run
                // X64 is set only when the caller asked for it and the system is newer than Vista.
                list.Add(new WinUaeBuild { Version = v, X64 = x64 && w > WinVer.Vista });
            }
            return list;
        }

        // Reads the download page and picks the highest version among the
        // "WinUAE<digits>_x64.zip" links.
        public static async Task<string> LatestVersion(CancellationToken ct) {
            // Returns null without a request when Web.SecureAvailable is false, and the callers
            // then use LatestKnown.
            if (!Web.SecureAvailable()) return null;
            var page = await Web.GetStringAsync(WinUaePage, ct);
            if (page == null) return null;
            // Each captured digit run is right-padded to five digits to form a sort key: "603"
            // gives key 60300 and reads "6.0.3", while "41010" keeps key 41010 and reads "4.10.1"
            // (the fifth digit is not shown). So 60300 sorts above 41010.
            var versions = Regex.Matches(page, @"WinUAE(\d+)_x64\.zip").Cast<Match>().Select(m => m.Groups[1].Value)
                .Select(d => (Key: int.Parse(d.PadRight(5, '0')), V: d.Length == 5 ? $"{d[0]}.{d.Substring(1, 2).TrimStart('0')}.{d[3]}" : $"{d[0]}.{d[1]}.{d[2]}"))
                .OrderByDescending(x => x.Key);
            // With no matching link, FirstOrDefault yields the default tuple, whose V is null, so
            // the method returns null.
            return versions.FirstOrDefault().V;
        }

        public static async Task<string> DownloadWinUae(WinUaeBuild build, IProgress<(string, int)> progress, CancellationToken ct) {
            var tmp = TempFile(".zip");
            progress.Report(($"Downloading {build.Label}…", 0));
            // The callback receives the bytes done (d) and the total (t): 5242880 of 10485760
            // shows "5.0 MB of 10.0 MB" and 50 percent. An unknown total (0) shows only the
            // running size and keeps the percent at 0.
            await Web.DownloadAsync(build.Url, tmp, (d, t) => progress.Report(
                ($"Downloading {build.Label}…  {d / 1048576.0:0.0} MB" + (t > 0 ? $" of {t / 1048576.0:0.0} MB" : ""), t > 0 ? (int)(d * 100 / t) : 0)), ct);
            try {
                // The temp zip is deleted by the finally block after extraction, because
                // InstallWinUae copies its contents into the Tools folder.
                return InstallWinUae(tmp);
            } finally { TryDelete(tmp); }
        }

        // Accept the official zip or the installed winuae.exe itself.
        public static string InstallWinUae(string file) {
            var dir = Path.Combine(ToolsDir, "WinUAE");
            Directory.CreateDirectory(dir);
            // Zip entries are unpacked over any earlier install, since ExtractToFile is called
            // with overwrite set.
            if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) {
                using (var zr = ZipReader.OpenRead(file))
                    foreach (var entry in zr.Entries) {
                        // Directory entries (names ending in "/") and any entry whose name
                        // contains ".." are skipped; every other path is recreated below the
                        // target folder with backslashes.
                        if (entry.FullName.EndsWith("/") || entry.FullName.Contains("..")) continue;
                        var target = Path.Combine(dir, entry.FullName.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
            } else if (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
                // The installer exe and any other exe not named winuae… are refused by file name
                // before anything is used.
                if (Path.GetFileName(file).StartsWith("Install", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("That is the WinUAE installer — run it first, then pick the installed winuae.exe (or download the .zip instead).");
                if (!Path.GetFileName(file).StartsWith("winuae", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Please pick winuae.exe / winuae64.exe or the WinUAE .zip file.");
                // A picked exe is used where it already lies: nothing is copied into the Tools
                // folder and MakeWinUaePortable is not called.
                return file;
            } else throw new InvalidDataException("Please pick the WinUAE .zip file (or winuae.exe).");
            // The 64-bit exe is preferred, and the whole folder tree is searched for it, including
            // subfolders from the zip.
            var exe = Directory.GetFiles(dir, "winuae64.exe", SearchOption.AllDirectories).FirstOrDefault()
                   ?? Directory.GetFiles(dir, "winuae.exe", SearchOption.AllDirectories).FirstOrDefault()
                   ?? throw new InvalidDataException("No winuae.exe inside that file.");
            // Make the unpacked copy portable.
            Portable.MakeWinUaePortable(exe);
            return exe;
        }

        public static async Task DownloadWhdLoad(IProgress<(string, int)> progress, CancellationToken ct) {
            var tmp = TempFile(".lha");
            try {
                // ok becomes true on the first successful source; the loop breaks there, so later
                // URLs are only tried after a failure.
                var ok = false;
                // HTTPS source first; plain aminet as fallback.
                foreach (var url in WhdLoadUrls) {
                    progress.Report(("Downloading WHDLoad…", 30));
                    if (await Web.TryDownloadAsync(url, tmp, ct)) { ok = true; break; }
                }
                // Failure of every WHDLoad source aborts before the kickstart tables are fetched.
                if (!ok) throw new IOException("WHDLoad could not be downloaded.");
                InstallWhdLoad(tmp);
            } finally { TryDelete(tmp); }
            // The kickstart tables are optional: a failed TryDownloadAsync is skipped without
            // error, and WHDLoad stays installed.
            var rtb = TempFile(".lha");
            try {
                progress.Report(("Downloading kickstart tables…", 80));
                if (await Web.TryDownloadAsync(RtbUrl, rtb, ct)) InstallRtb(rtb);
            } finally { TryDelete(rtb); }
        }

        // Accept the archive (whdload.de / aminet file) — unpacks C/WHDLoad and its S prefs.
        public static void InstallWhdLoad(string file) {
            Directory.CreateDirectory(Path.Combine(WhdDir, "C"));
            Directory.CreateDirectory(Path.Combine(WhdDir, "S"));
            // Any file that is neither .lha nor .lzh must be the program itself, named exactly
            // WHDLoad in any letter case.
            if (!file.EndsWith(".lha", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".lzh", StringComparison.OrdinalIgnoreCase)) {
                // Or the program file itself.
                if (!Path.GetFileName(file).Equals("WHDLoad", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Please pick WHDLoad_usr.lha (or the WHDLoad program file itself).");
                // A bare program file installs only C\WHDLoad; an existing S\WHDLoad.prefs is left
                // as it is.
                File.Copy(file, Path.Combine(WhdDir, "C", "WHDLoad"), true); return;
            }
            // Each extraction gets its own temp folder, named with 8 hex characters of a new GUID,
            // and the finally block removes it, ignoring any error.
            var tmp = Path.Combine(Path.GetTempPath(), "awl-whd-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try {
                // Only names containing "/C/WHDLoad" or ending in "/S/WHDLoad.prefs" are
                // extracted, which keeps the temp folder small.
                Lha.Extract(file, tmp, n => n.IndexOf("/C/WHDLoad", StringComparison.OrdinalIgnoreCase) >= 0 || n.EndsWith("/S/WHDLoad.prefs", StringComparison.OrdinalIgnoreCase));
                // The parent folder must be named exactly "C" (the comparison is case-sensitive),
                // so a file called WHDLoad in another folder is not taken.
                var exe = Directory.GetFiles(tmp, "WHDLoad", SearchOption.AllDirectories).FirstOrDefault(f => Path.GetFileName(Path.GetDirectoryName(f)) == "C")
                          ?? throw new InvalidDataException("That archive does not contain C/WHDLoad.");
                File.Copy(exe, Path.Combine(WhdDir, "C", "WHDLoad"), true);
                var prefs = Directory.GetFiles(tmp, "WHDLoad.prefs", SearchOption.AllDirectories).FirstOrDefault();
                // A missing prefs file is not an error; only the program is required.
                if (prefs != null) File.Copy(prefs, Path.Combine(WhdDir, "S", "WHDLoad.prefs"), true);
            } finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        // The .RTB/.PAT tables are dropped into WHDLoad Devs\Kickstarts.
        public static void InstallRtb(string lha) {
            var dest = Path.Combine(WhdDir, "Devs", "Kickstarts");
            Directory.CreateDirectory(dest);
            var tmp = Path.Combine(Path.GetTempPath(), "awl-rtb-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try {
                // Only .RTB and .PAT files are extracted.
                Lha.Extract(lha, tmp, n => n.EndsWith(".RTB", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".PAT", StringComparison.OrdinalIgnoreCase));
                // The archive's folders are flattened: files are copied by name alone, so two
                // files with the same name in different folders leave the one copied last.
                foreach (var f in Directory.GetFiles(tmp, "*", SearchOption.AllDirectories))
                    File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
            } finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        // ----- Music player (libopenmpt) -----
        // Older Windows gets the retro XP build, newer Windows the VS2022 build.
        public static string MusicDir { get { return Path.Combine(ToolsDir, "MusicPlayer"); } }
        public static bool HasMusicPlayer { get { return File.Exists(Path.Combine(MusicDir, "libopenmpt.dll")); } }
        /// <summary>
        /// Vista or older gets the winxp retro zip, and everything newer gets the vs2022 zip.
        /// </summary>
        public static string MusicPlayerFile(WinVer w) { return w <= WinVer.Vista ? "libopenmpt-0.8.9+release.dev.windows.retro.winxp.zip" : "libopenmpt-0.8.9+release.dev.windows.vs2022.zip"; }
        public static string MusicPlayerUrl(WinVer w, bool secure = true) {
            // With secure set to false, the same file is requested over plain http.
            return (secure ? "https" : "http") + "://lib.openmpt.org/files/libopenmpt/dev/" + MusicPlayerFile(w);
        }

        public static async Task DownloadMusicPlayer(WinVer w, IProgress<(string, int)> progress, CancellationToken ct) {
            var tmp = TempFile(".zip");
            try {
                progress.Report(("Downloading the music player (libopenmpt)…", 0));
                await Web.DownloadAsync(MusicPlayerUrl(w), tmp, (d, t) => progress.Report(
                    ($"Downloading the music player…  {d / 1048576.0:0.0} MB" + (t > 0 ? $" of {t / 1048576.0:0.0} MB" : ""), t > 0 ? (int)(d * 100 / t) : 0)), ct);
                // Installation runs inside the try, so the temp zip is removed even when the zip
                // holds no usable DLL.
                InstallMusicPlayer(tmp);
            } finally { TryDelete(tmp); }
        }

        // Accept the libopenmpt zip ("dev" package) or libopenmpt.dll itself.
        public static void InstallMusicPlayer(string file) {
            Directory.CreateDirectory(MusicDir);
            // A library the player has loaded is removed before the new one is written, so on Linux the loaded
            // copy stays intact; on Windows the delete reports the lock, as the overwrite did.
            string Fresh(string to) { File.Delete(to); return to; }
            if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
                // Only the main DLL can be picked; its sibling libopenmpt* and openmpt-* DLLs from
                // the same folder are then copied as well.
                if (!Path.GetFileName(file).Equals("libopenmpt.dll", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Please pick libopenmpt.dll (32-bit) or the libopenmpt .zip file.");
                // The modules next to it (openmpt-*.dll) come too.
                foreach (var d in Directory.GetFiles(Path.GetDirectoryName(file), "*.dll"))
                    if (Path.GetFileName(d).StartsWith("libopenmpt", StringComparison.OrdinalIgnoreCase) ||
                        Path.GetFileName(d).StartsWith("openmpt-", StringComparison.OrdinalIgnoreCase))
                        File.Copy(d, Fresh(Path.Combine(MusicDir, Path.GetFileName(d))), true);
                // Installing from a DLL copies no LICENSE.txt.
                return;
            }
            if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Please pick the libopenmpt .zip file (the \"dev\" package) or libopenmpt.dll.");
            // 32-bit only — a "/x86/" folder first, then any other x86 path.
            using (var zip = ZipReader.OpenRead(file)) {
                // Entries are sorted so that a path with a "/x86/" folder comes first and any
                // other path containing "x86" comes next. FirstOrDefault then requires "x86"
                // somewhere in the path, so a zip with only x64 or ARM builds throws.
                var dll = zip.Entries.Where(e => e.FullName.EndsWith("/libopenmpt.dll", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(e => e.FullName.IndexOf("/x86/", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ThenByDescending(e => e.FullName.IndexOf("x86", StringComparison.OrdinalIgnoreCase) >= 0)
                    .FirstOrDefault(e => e.FullName.IndexOf("x86", StringComparison.OrdinalIgnoreCase) >= 0) ?? throw new InvalidDataException("No 32-bit libopenmpt.dll in that zip - use the \"dev\" package from lib.openmpt.org.");
                // dir keeps the trailing slash: "bin/x86/libopenmpt.dll" gives "bin/x86/".
                var dir = dll.FullName.Substring(0, dll.FullName.LastIndexOf('/') + 1);
                foreach (var e in zip.Entries) {
                    // Only DLLs directly in that folder are taken. "bin/x86/openmpt-mpg123.dll" is
                    // extracted, but "bin/x86/sub/a.dll" has a slash after the prefix and is
                    // skipped.
                    if (e.FullName.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && e.FullName.IndexOf('/', dir.Length) < 0)
                        e.ExtractToFile(Fresh(Path.Combine(MusicDir, e.Name)), true);
                    else if (e.FullName.Equals("LICENSE.txt", StringComparison.OrdinalIgnoreCase))
                        e.ExtractToFile(Path.Combine(MusicDir, "LICENSE.txt"), true);
                }
            }
        }

        /// <summary>
        /// The "awl-" prefix with 8 GUID hex characters gives each download its own temp name.
        /// </summary>
        static string TempFile(string ext) { return Path.Combine(Path.GetTempPath(), "awl-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext); }
        /// <summary>
        /// Errors are swallowed so that cleanup in a finally block can never replace the exception
        /// from the install.
        /// </summary>
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        // ----- Build a boot folder with the matching kickstart ROMs -----
        // <library>\_boot gets C\WHDLoad, S\WHDLoad.prefs, the installed RTB/PAT tables
        // and, under Devs\Kickstarts, the ROM files named the way WHDLoad expects them.
        public static string PrepareBoot(AppSettings s, List<RomInfo> roms) {
            // The boot folder is rebuilt in place on each call, and CopyIfNewer skips files that
            // are already current.
            var dir = Path.Combine(s.LibraryFolder, "_boot");
            var kicks = Path.Combine(dir, "Devs", "Kickstarts");
            Directory.CreateDirectory(Path.Combine(dir, "C"));
            Directory.CreateDirectory(Path.Combine(dir, "S"));
            Directory.CreateDirectory(kicks);
            // Missing sources are skipped by CopyIfNewer, so a boot folder can be prepared before
            // WHDLoad is installed; it then simply lacks C\WHDLoad.
            CopyIfNewer(Path.Combine(WhdDir, "C", "WHDLoad"), Path.Combine(dir, "C", "WHDLoad"));
            CopyIfNewer(Path.Combine(WhdDir, "S", "WHDLoad.prefs"), Path.Combine(dir, "S", "WHDLoad.prefs"));
            // Carry over the installed RTB/PAT tables.
            var whdKicks = Path.Combine(WhdDir, "Devs", "Kickstarts");
            if (Directory.Exists(whdKicks)) foreach (var f in Directory.GetFiles(whdKicks)) CopyIfNewer(f, Path.Combine(kicks, Path.GetFileName(f)));
            // Pick each ROM by version and revision, preferring an exact model match.
            foreach (var (file, ver, rev, model) in KickNames) {
                // A table row with an empty model accepts any ROM. Otherwise a ROM matches when
                // its model equals the row's or is empty. For kick40068.A1200, ROMs 40.68 marked
                // "A4000" and "" leave only the "" one, while an "A1200" ROM would sort first.
                var best = roms.Where(r => r.Version == ver && r.Revision == rev && (model == "" || r.Model == model || r.Model == ""))
                               .OrderByDescending(r => r.Model == model).FirstOrDefault();
                // Rows with no matching ROM are skipped, and a file left from an earlier run stays
                // in Kickstarts.
                if (best != null) CopyIfNewer(best.Path, Path.Combine(kicks, file));
            }
            return dir;
        }

        // file name -> (version, revision, model)
        static readonly (string Name, int Ver, int Rev, string Model)[] KickNames = {
            ("kick33180.A500", 33, 180, ""), ("kick34005.A500", 34, 5, "A500"), ("kick37175.A500", 37, 175, "A500+"),
            ("kick40063.A600", 40, 63, ""), ("kick40068.A1200", 40, 68, "A1200"), ("kick40068.A4000", 40, 68, "A4000")
        };

        /// <summary>
        /// The destination is rewritten unless it already has the same length and a last-write time
        /// at least as recent as the source's.
        /// </summary>
        static void CopyIfNewer(string src, string dst) {
            if (!File.Exists(src)) return;
            if (File.Exists(dst) && new FileInfo(dst).Length == new FileInfo(src).Length
                && File.GetLastWriteTimeUtc(dst) >= File.GetLastWriteTimeUtc(src)) return;
            File.Copy(src, dst, true);
        }
    }
}
