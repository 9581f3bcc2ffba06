using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Is there a newer WHDLoad install of this game on whdload.de?
    ///
    /// The index (all.html) lists every archive and the day it last changed, so a quick check
    /// only fetches the pages of archives that changed after the installed slave was made.
    /// An archive's page lists its slaves with their names and install versions, which is
    /// what is compared.
    /// </summary>
    internal static class WhdUpdates
    {
        private const string Site = "https://www.whdload.de/games/";
        private static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private static readonly object pendingLock = new object();

        /// <summary>Month name prefixes in several languages.</summary>
        private static readonly string[][] Months =
        {
            new[] { "jan", "janv", "jän", "gen", "ene" },
            new[] { "feb", "févr", "fevr", "fév", "fev" },
            new[] { "mar", "mars", "mär", "maer" }, new[] { "apr", "avr", "abr" },
            new[] { "may", "mai", "mag" }, new[] { "jun", "juin", "giu" },
            new[] { "jul", "juil", "lug" }, new[] { "aug", "août", "aout", "ago" },
            new[] { "sep", "sept", "set" }, new[] { "oct", "okt", "ott" },
            new[] { "nov" }, new[] { "dec", "déc", "dez", "dic" }
        };

        public sealed class Update
        {
            public string Archive = "";      // the .lha to fetch
            public string SlaveFile = "";    // the .slave inside it
            public string Version = "";
            public string Mine = "";
            public string Page { get { return Site + Archive + ".html"; } }
        }

        // -------------------------------------------------------------- storage

        // When an update of a game was found, its version is remembered for the entry so the
        // information is still there the next time the game is opened.
        private static Dictionary<string, string> pending;
        private static string Db(AppSettings s) { return Path.Combine(s.LibraryFolder, "_db"); }
        private static string PendingFile(AppSettings s) { return Path.Combine(Db(s), "whdload-updates.txt"); }

        private static Dictionary<string, string> Pending(AppSettings s)
        {
            // The file is loaded once, then changed in memory and written back; callers hold
            // pendingLock. Lines that are not exactly key, tab, version are skipped, and a later
            // duplicate key wins. A read error keeps what was read so far.
            if (pending != null) return pending;
            pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(PendingFile(s)))
                    foreach (var l in File.ReadAllLines(PendingFile(s)))
                    {
                        var p = l.Split('\t');
                        if (p != null && p.Length == 2) pending[p[0]] = p[1];
                    }
            }
            catch { }
            return pending;
        }

        public static string PendingFor(AppSettings s, LibraryEntry e)
        {
            lock (pendingLock)
            {
                string v;
                return Pending(s).TryGetValue(e.Key, out v) ? v : "";
            }
        }

        public static void Remember(AppSettings s, LibraryEntry e, Update u)
        {
            lock (pendingLock)
            {
                var p = Pending(s);
                // With nothing found, the remembered version is dropped. The file is rewritten
                // only if there was one.
                if (u == null) { if (!p.Remove(e.Key)) return; }
                else p[e.Key] = Short(u.Version);
                try
                {
                    Directory.CreateDirectory(Db(s));
                    // The whole list is written each time. A failed write leaves the change only
                    // in memory.
                    File.WriteAllLines(PendingFile(s), p.Select(kv => kv.Key + "\t" + kv.Value).ToArray());
                }
                catch { }
            }
        }

        public static string Short(string v)
        {
            // "V1.3a (2003)" gives "1.3a". Text with no digits is returned as it is.
            var m = Regex.Match(v ?? "", @"\d+(\.\d+)*\w?");
            return m.Length > 0 ? m.Value : v ?? "";
        }

        public static List<string> SlavesOf(AppSettings s, LibraryEntry e)
        {
            var found = new List<string>();
            try
            {
                foreach (var src in e.Sources)
                {
                    if (Directory.Exists(src)) found.AddRange(Directory.GetFiles(src, "*.slave", SearchOption.AllDirectories));
                    else if (src.EndsWith(".slave", StringComparison.OrdinalIgnoreCase) && File.Exists(src))
                        found.Add(src);
                }

                // The work directory's "files" folder is searched only when no source gave a
                // slave.
                if (found.Count == 0)
                {
                    var w = Path.Combine(Scanner.WorkDirFor(e.Sources, s.LibraryFolder, e.Title), "files");
                    if (Directory.Exists(w)) found.AddRange(Directory.GetFiles(w, "*.slave", SearchOption.AllDirectories));
                }
            }
            catch { }

            // Keeps at most eight, in the order found.
            return found.Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
        }

        /// <summary>All archives on whdload.de: the name, the title and the day it last changed.
        /// The downloaded list is kept for a week.</summary>
        private static List<(string name, string title, string changed)> index;
        private static async Task<List<(string name, string title, string changed)>> IndexAsync(AppSettings s)
        {
            if (index != null) return index;
            // The wait runs on a pool thread, so the awaiting caller is not blocked while another
            // caller fills the index.
            await TaskEx.Run(() => gate.Wait());
            try
            {
                // Another caller may have loaded the list while this one waited.
                if (index != null) return index;
                var path = Path.Combine(Db(s), "whdload-installs.txt");
                if (!File.Exists(path) || DateTime.Now - File.GetLastWriteTime(path) > TimeSpan.FromDays(7))
                {
                    var text = await Web.GetStringAsync(Site + "all.html");
                    if (text != null)
                    {
                        var rows = Regex.Matches(text,
                            "<A HREF=\"([^\"/]+)\\.lha\">([^<]+)</A></TD><TD><A HREF=\"[^\"]+\">Info</A></TD>" +
                            "<TD ALIGN=RIGHT>\\d+</TD><TD ALIGN=CENTER>(\\d{4}-\\d\\d-\\d\\d)",
                            RegexOptions.IgnoreCase).Cast<Match>()
                            .Select(m => m.Groups[1].Value + "\t" + WebUtility.HtmlDecode(m.Groups[2].Value) + "\t" + m.Groups[3].Value)
                            .ToArray();
                        // Unless more than 500 rows were read, the file on disc is kept and read
                        // below, even when it is older than a week.
                        if (rows.Length > 500) { Directory.CreateDirectory(Db(s)); File.WriteAllLines(path, rows); }
                    }
                }

                // The result is held for the life of the process, even when it is an empty list.
                index = File.Exists(path)
                    ? File.ReadAllLines(path).Select(l => l.Split('\t')).Where(p => p.Length == 3)
                          .Select(p => (p[0], p[1], p[2])).ToList()
                    : new List<(string, string, string)>();
                return index;
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// "Lemmings 2: The Tribes" gives "lemmings2thetribes". Letters outside a-z are dropped
        /// too.
        /// </summary>
        private static string Norm(string s) { return Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", ""); }

        /// <summary>The archives to look at for this installer, best first, at most four.</summary>
        private static List<string> Candidates(List<(string name, string title, string changed)> idx, WhdSlave slave, string slavePath)
        {
            var list = new List<string>();
            // When nothing matches, FirstOrDefault on value tuples gives a default tuple whose
            // name is null. So add skips null as well as names already listed, ignoring case.
            Action<string> add = n => { if (n != null && !list.Contains(n, StringComparer.OrdinalIgnoreCase)) list.Add(n); };

            // the folder and the file name are usually the archive and the installer
            var folder = Path.GetFileName(Path.GetDirectoryName(slavePath) ?? "");
            foreach (var n in new[] { folder, Path.GetFileNameWithoutExtension(slavePath) })
                add(idx.FirstOrDefault(x => x.name.Equals(n, StringComparison.OrdinalIgnoreCase)).name);

            // The title without the disk, chipset and language words, with and without a
            // leading "the", matched against the archive titles and names; then archives whose
            // name starts the folder's name, the longest first.
            var stripped = Regex.Replace(slave.Name,
                @"\b(ECS|OCS|AGA|CD32|CDTV|NTSC|PAL|\d+\s?(MB|KB)|German|Deutsch|French|Fran[cç]ais|Italian|Spanish|De|Fr|It|Es|Uk|Us|Demo|Preview)\b|[\(\)\[\]]",
                " ", RegexOptions.IgnoreCase);
            // "The Settlers AGA (De)" gives "thesettlers" and "settlers".
            var want = new[] { Norm(stripped), Norm(Regex.Replace(stripped, @"^\s*the\s+", "", RegexOptions.IgnoreCase)) };
            foreach (var m in want)
            {
                // Such a name is too short to match a title by.
                if (m.Length < 3) continue;
                foreach (var x in idx.Where(x => Norm(x.title) == m || Norm(x.name) == m)) add(x.name);
            }

            // Takes archive names that begin the folder's name, such as "Lemmings" for folder
            // "Lemmings2". The name must be at least five characters, and only the two longest are
            // kept.
            foreach (var x in idx.Where(x => Norm(folder).StartsWith(Norm(x.name)) && Norm(x.name).Length >= 5)
                                 .OrderByDescending(x => x.name.Length).Take(2)) add(x.name);
            // Earlier additions come first, so exact folder and file name matches outrank title
            // matches.
            return list.Take(4).ToList();
        }

        /// <summary>One archive's own page on whdload.de: the slaves in it, their names and
        /// install versions. The page is kept for a week.</summary>
        private static async Task<List<(string slave, string title, string install)>> PageAsync(AppSettings s, string archive)
        {
            var dir = Path.Combine(Db(s), "whdload-pages");
            var path = Path.Combine(dir, archive + ".html");
            var text = File.Exists(path) && DateTime.Now - File.GetLastWriteTime(path) < TimeSpan.FromDays(7)
                ? File.ReadAllText(path) : null;
            if (text == null)
            {
                text = await Web.GetStringAsync(Site + archive + ".html");
                if (text == null) return new List<(string, string, string)>();   // offline: nothing changed, nothing recorded
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, text);
            }

            var list = new List<(string slave, string title, string install)>();
            // The page is cut before each bold .slave name. The first piece is the page head,
            // before any slave.
            foreach (var block in Regex.Split(text, @"(?=<b>[^<]+\.slave</b>)", RegexOptions.IgnoreCase).Skip(1))
            {
                // Reads the cell that follows a label cell with this text, or gives empty when the
                // label is absent.
                string Cell(string key) { return Regex.Match(block, ">" + key + "</td><td[^>]*>(.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value; }
                var sl = Regex.Match(block, @"^<b>([^<]+\.slave)</b>", RegexOptions.IgnoreCase).Groups[1].Value;
                if (sl.Length > 0) list.Add((sl, PlainText(Cell("info name")), PlainText(Cell("info install"))));
            }
            return list;
        }

        /// <summary>
        /// &lt;br&gt; becomes a newline before the tags are stripped. A multi-line install cell
        /// then keeps its lines, and VersionText can fall back to the last one.
        /// </summary>
        internal static string PlainText(string v) { return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(v, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase), @"<[^>]+>", "")).Trim(); }
        internal static string SlaveKey(string f) { return Norm(Path.GetFileNameWithoutExtension(f)); }

        // -------------------------------------------------------------- the check

        public static async Task<Update> CheckAsync(AppSettings s, WhdSlave slave, string slavePath, bool quick = false)
        {
            if (slave.Name.Trim().Length == 0) return null;

            var idx = await IndexAsync(s);
            if (idx.Count == 0) return null;
            var mydate = Date(slave.Info);

            foreach (var archive in Candidates(idx, slave, slavePath))
            {
                // the index notes the day each archive changed: if this archive has not changed
                // since the install that is on the disc, its slave has not either.
                if (quick && mydate != null)
                {
                    DateTime d;
                    // This allows two days of slack. An install dated 2020-05-10 skips an archive
                    // changed 2020-05-12 but fetches one changed 2020-05-13. Candidate names are
                    // taken from the index, so First finds the row.
                    if (DateTime.TryParse(idx.First(x => x.name == archive).changed, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) &&
                        d <= mydate.Value.AddDays(2)) continue;
                }

                var page = await PageAsync(s, archive);
                if (page.Count == 0) continue;
                // archives hold variant slaves, so only those with this game's title are
                // taken, and one of them must clearly be this installer.
                var named = page.Where(x => Norm(x.title) == Norm(slave.Name)).ToList();
                if (named.Count == 0) continue;
                var pick = Pick(named, Path.GetFileNameWithoutExtension(slavePath));
                if (pick.slave == null)
                {
                    Log.Write(string.Format("whdload.de: {0} - {1}.lha has {2} slaves of that name, none clearly this one",
                        slave.Name, archive, named.Count));
                    // An unclear pick ends the whole check with no update; the next archive is not
                    // tried.
                    return null;
                }

                var mine = VersionText(slave.Info);
                var theirs = VersionText(pick.install);
                bool newer;
                var nb = Ver(theirs); var my = Ver(mine);
                // Version compares each part as a number, so V1.10 is newer than V1.2. If either
                // side does not parse, their install must be dated more than 30 days after mine.
                if (nb != null && my != null) newer = nb > my;
                else
                    newer = Date(pick.install) is DateTime nd && Date(slave.Info) is DateTime md && nd > md.AddDays(30);

                Log.Write("whdload.de: " + slave.Name + " - mine \"" + mine + "\"" +
                          ", " + archive + ".lha has \"" + theirs + "\"" + (newer ? " (newer)" : ""));
                // The first archive with a clear pick decides, newer or not, and later candidates
                // are not fetched.
                return newer ? new Update { Archive = archive, SlaveFile = pick.slave, Version = theirs, Mine = mine } : null;
            }

            return null;
        }

        private static (string slave, string title, string install) Pick(List<(string slave, string title, string install)> named, string mine)
        {
            var m = Norm(mine);
            // This is the tag at the end of my own normalized name, so "lemmingsaga" gives "aga".
            // Any candidate that does not end the same way is dropped.
            var variant = Regex.Match(m, "(cdtv|cd32|ntsc|pal|aga|ecs|ocs|de|fr|it|es|uk|us|\\d+mb|\\d+kb)$").Value;
            named = named.Where(x =>
            {
                var n = SlaveKey(x.slave);
                if (n == m) return true;
                // the same title with a different cache/look tag on the end is a different build
                if (variant.Length > 0 && !n.EndsWith(variant)) return false;
                // a name that is only the start of mine lacks my tag
                return !(m.StartsWith(n) && m.Length > n.Length);
            }).ToList();
            if (named.Count == 0) return (null, null, null);
            if (named.Count == 1) return named[0];
            var exact = named.Where(x => SlaveKey(x.slave) == m).ToList();
            if (exact.Count == 1) return exact[0];
            // Otherwise the one whose name shares the longest ending with mine, if that is
            // at least four characters and clearly ahead of the next.
            int tail(string a) { int i = 0; while (i < a.Length && i < m.Length && a[a.Length - 1 - i] == m[m.Length - 1 - i]) i++; return i; }
            var byTail = named.Select(x => new { x, t = tail(SlaveKey(x.slave)) }).OrderByDescending(t => t.t).ToList();
            // Only two or more slaves reach here, so a second entry exists. The longest shared
            // ending must be at least four characters and strictly longer than the next one's.
            // Endings of 6 and 3 pick the first; endings of 6 and 6 pick none.
            if (byTail[0].t >= 4 && byTail[0].t > byTail[1].t) return byTail[0].x;
            return (null, null, null);
        }

        // -------------------------------------------------------------- everything in the library

        /// <summary>Every installer in the library roots and the library folder.</summary>
        public static List<string> AllSlaves(AppSettings s)
        {
            var found = new List<string>();
            var roots = s.LibraryRoots ?? new List<string>();
            // Library folders whose names start with "_", such as _db, are left out.
            foreach (var r in roots.Concat(Directory.Exists(s.LibraryFolder)
                ? Directory.GetDirectories(s.LibraryFolder).Where(d => !Path.GetFileName(d).StartsWith("_"))
                : new string[0]))
            {
                if (!Directory.Exists(r)) continue;
                try { found.AddRange(Directory.GetFiles(r, "*.slave", SearchOption.AllDirectories)); }
                catch { }
            }
            return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Check every WHDLoad game in the library against whdload.de and, when
        /// asked, replace each installer that has a newer version there.</summary>
        public static async Task<(int total, List<string> done)> UpdateAllAsync(AppSettings s, IList<LibraryEntry> library, bool apply, IProgress<string> progress)
        {
            var all = library.Where(e => !e.Missing && e.Kind == EntryKind.WhdLoad).ToList();
            var done = new List<string>();
            int total = 0, seen = 0;

            foreach (var e in all)
            {
                seen++;
                progress?.Report(string.Format("Looking at {0} ({1} of {2}) …", e.Title, seen, all.Count));
                Update hit = null;
                var slaves = await TaskEx.Run(() => SlavesOf(s, e));
                foreach (var path in slaves)
                {
                    WhdSlave slave;
                    try { slave = WhdSlave.Read(File.ReadAllBytes(path)); } catch { continue; }
                    if (slave == null) continue;
                    total++;
                    try
                    {
                        var u = await CheckAsync(s, slave, path, quick: true);
                        if (u == null) continue;
                        // After a replacement, hit stays null, so the remembered update is cleared
                        // below. The pause spaces out the downloads.
                        if (apply) { await ApplyAsync(s, u, slave, path); await TaskEx.Delay(300); }
                        else if (hit == null) hit = u;     // looking only: the update is worth remembering
                        if (!done.Contains(e.Title)) done.Add(e.Title);
                    }
                    catch (Exception ex) { Log.Write("whdload.de: " + slave.Name + ": " + ex.Message); }
                }
                // Null clears the remembered update for the entry; otherwise the first update
                // found is kept.
                Remember(s, e, hit);
            }
            return (total, done);
        }

        private static string VersionText(string info)
        {
            // The last "Version" or "V" match wins, taken to the end of its line: "…\nV1.3
            // (01.02.2003)" gives "V1.3 (01.02.2003)". With no match, the last line of the text is
            // used.
            var m = Regex.Matches(info ?? "", @"\b(?:Version|V)\s*\d+(?:\.\d+)*[^\n]*", RegexOptions.IgnoreCase);
            return m.Count > 0 ? m[m.Count - 1].Value.Trim() : (info ?? "").Split('\n').LastOrDefault()?.Trim() ?? "";
        }

        /// <summary>The number after "Version" or "V": up to four parts; a single number
        /// gets ".0" added.</summary>
        private static Version Ver(string text)
        {
            var m = Regex.Match(text, @"\b(?:Version|V)\s*(\d+(?:\.\d+){0,3})", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            var v = m.Groups[1].Value;
            // Version.TryParse needs at least two parts, so "V2" is read as 2.0.
            if (v.IndexOf('.') < 0) v += ".0";
            Version r;
            return Version.TryParse(v, out r) ? r : null;
        }

        /// <summary>The date in the text: yyyy-mm-dd, dd.mm.yyyy (or a two-digit year), or a
        /// day, a month name and a year.</summary>
        private static DateTime? Date(string text)
        {
            var m = text ?? "";
            DateTime? Make(int y, int mo, int day)
            {
                // Two-digit years below 70 are 20xx and the rest are 19xx, so "05" gives 2005 and
                // "98" gives 1998.
                if (y < 100) y += y < 70 ? 2000 : 1900;
                // A day past the month's end becomes its last day, so 31.02.2001 gives 28
                // February. A month outside 1 to 12, a day outside 1 to 31, or any other failure
                // gives null.
                try { return mo < 1 || mo > 12 || day < 1 || day > 31 ? null as DateTime? : new DateTime(y, mo, Math.Min(day, DateTime.DaysInMonth(y, mo))); } catch { return null as DateTime?; }
            }
            var ymd = Regex.Match(m, @"\b(\d{4})[./-](\d{1,2})[./-](\d{1,2})\b");
            if (ymd.Success) return Make(int.Parse(ymd.Groups[1].Value), int.Parse(ymd.Groups[2].Value), int.Parse(ymd.Groups[3].Value));
            var dmy = Regex.Match(m, @"\b(\d{1,2})[./-](\d{1,2})[./-](\d{4}|\d\d)\b");
            if (dmy.Success) return Make(int.Parse(dmy.Groups[3].Value), int.Parse(dmy.Groups[2].Value), int.Parse(dmy.Groups[1].Value));
            // "12. Okt. 1999" is read here as 12 October 1999.
            var wordy = Regex.Match(m, @"\b(\d{1,2})[ .-]+([a-zäéèû]+)\.?[ .-]+(\d{4}|\d\d)\b", RegexOptions.IgnoreCase);
            if (wordy.Success)
            {
                var name = wordy.Groups[2].Value.ToLowerInvariant();
                // The first month with a prefix that starts the word wins, so "okt" and "octobre"
                // both give October.
                var mo = Array.FindIndex(Months, ms => ms.Any(x => name.StartsWith(x)));
                if (mo >= 0) return Make(int.Parse(wordy.Groups[3].Value), mo + 1, int.Parse(wordy.Groups[1].Value));
            }
            return null;
        }

        // -------------------------------------------------------------- repair

        /// <summary>Put the archive's installer in place of the one on the disc, keeping the
        /// old one beside it as .old. Only a slave of the same game is taken.</summary>
        public static async Task<string> ApplyAsync(AppSettings s, Update u, WhdSlave mine, string slavePath)
        {
            // Each call gets a fresh folder, removed with its contents at the end. A failed
            // removal is ignored.
            var tmp = Path.Combine(Path.GetTempPath(), "awl-whd-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            try
            {
                var lha = Path.Combine(tmp, u.Archive + ".lha");
                if (!await Web.TryDownloadAsync(Site + u.Archive + ".lha", lha) || !File.Exists(lha))
                    throw new IOException("whdload.de did not send the install.");

                var lhaBytes = File.ReadAllBytes(lha);
                // Entry names may use '/', so only the file name is compared; the first match is
                // taken.
                var file = Lha.Read(lhaBytes).FirstOrDefault(e =>
                                Path.GetFileName(e.Name.Replace('/', '\\')).Equals(u.SlaveFile, StringComparison.OrdinalIgnoreCase))
                           ?? throw new IOException(u.SlaveFile + " is not in the install.");
                var bytes = Lha.Decode(lhaBytes, file);
                // The decoded bytes must match the CRC-16 stored for the entry.
                if (Lha.Crc16(bytes) != file.Crc)
                    throw new InvalidDataException("The download is damaged (CRC).");

                var slave = WhdSlave.Read(bytes);
                if (slave == null || Norm(slave.Name) != Norm(mine.Name))
                    throw new InvalidDataException("The slave in the install is not the same game.");

                var old = slavePath + ".old";
                // File.Copy here does not overwrite, so a previous .old is removed first. The copy
                // is made before the new bytes are written.
                if (File.Exists(old)) File.Delete(old);
                File.Copy(slavePath, old);
                File.WriteAllBytes(slavePath, bytes);
                Log.Write("whdload.de: " + mine.Name + " updated to \"" + u.Version + "\" from " + u.Archive + ".lha (" + u.SlaveFile + "); old slave kept as " + Path.GetFileName(old));
                return mine.Name + ": WHDLoad install updated to " + u.Version + ". The old one is kept as " + Path.GetFileName(old) + ".";
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }
    }
}
