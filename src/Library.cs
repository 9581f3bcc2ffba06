using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace AmigaWinLauncher {
    internal sealed class ViewItem {
        public string Key = "", Name = "";
        public int Count;
        /// <summary>
        /// A negative count shows the bare name; otherwise "Name  (3)".
        /// </summary>
        public override string ToString() { return Count < 0 ? Name : string.Format("{0}  ({1})", Name, Count); }
    }

    /// <summary>Tags and player count of a game from the game database, once per game and
    /// cached in the artwork folder as meta.txt (tags=, players=).</summary>
    internal static class GameMeta {
        /// <summary>
        /// Genres stays null until first asked for, then holds the mapped names for good.
        /// </summary>
        private sealed class Info { public string[] Tags = new string[0]; public int Players; public List<string> Genres; }
        /// <summary>
        /// A key that maps to null means the game was looked up and has no meta; that is different
        /// from a missing key, which means not looked up yet.
        /// </summary>
        private static readonly Dictionary<string, Info> Cache = new Dictionary<string, Info>();
        private static readonly object Gate = new object();
        /// <summary>
        /// loaded is set before the read, so a failing read is never retried and leaves Ready
        /// false.
        /// </summary>
        private static bool loaded, dirty;
        private static Task preload;

        /// <summary>Genres in display order with the database tags that map to each; a game
        /// may have several.</summary>
        private static readonly (string Name, string[] Tags)[] GenreMap = {
            ("Action", new[] {"action", "actionadventure", "gauntlet", "commando", "run'n'gun", "runandgun"}),
            ("Shoot 'em up", new[] {"shooter", "shootemup", "shmup", "fps"}),
            ("Platform", new[] {"platform", "platformer"}),
            ("Beat 'em up / Fighting", new[] {"beatemup", "fighting", "martialarts", "boxing", "wrestling"}),
            ("Racing", new[] {"racing", "car", "motorbike", "motorcycle", "supersprint"}),
            ("Sports", new[] {"sports", "golf", "minigolf", "football", "soccer", "tennis", "pool", "snooker", "multievent", "basketball", "icehockey", "athletics"}),
            ("Puzzle", new[] {"puzzle", "boulderdash", "logic", "tetris"}),
            ("Adventure", new[] {"adventure", "clicker", "pointandclick", "textadventure", "detective", "graphicadventure"}),
            ("Role-playing", new[] {"rpg", "dungeoncrawler", "roleplaying"}),
            ("Strategy", new[] {"strategy", "wargame", "trading", "management", "spacemanagement", "godgame", "realtimestrategy", "turnbased", "economic"}),
            ("Simulation", new[] {"simulator", "simulation", "flight", "flightsim", "helicopters", "submarine", "tank"}),
            ("Arcade", new[] {"arcade", "maze", "breakout", "pinball"}),
            ("3D", new[] {"3d", "firstperson", "vector", "filledvector"})
        };

        private static string FileOf(AppSettings s, string title) { return Path.Combine(ArtService.Folder(s, title), "meta.txt"); }
        /// <summary>One cache for everything scraped so the start does not read a file from
        /// every game folder: a single file under the library holds the tags, the player
        /// count and whether there is a manual for every game.</summary>
        private static string CacheFile(AppSettings s) { return Path.Combine(s.LibraryFolder, "_db", "game-meta.txt"); }

        /// <summary>True once the cache file has been read or the preload has finished;
        /// before that a cache miss does not read the game's meta.txt.</summary>
        public static bool Ready { get; private set; }
        private static void EnsureLoaded(AppSettings s) {
            lock (Gate) {
                if (loaded) return;
                // Wherever both locks are held, manuals is always taken inside Gate, never the
                // other way round.
                loaded = true;
                try {
                    string f = CacheFile(s);
                    if (!File.Exists(f)) return;
                    foreach (string line in File.ReadAllLines(f)) {
                        var t = line.Split('\t');
                        // A row has four tab-separated fields: key, tags, players, manual.
                        if (t.Length < 4) continue;
                        // A "-" in the tags field restores a game that has no meta as null; a
                        // "?" (meta never looked for) leaves it out, so its meta.txt is still read.
                        if (t[1] != "?") Cache[t[0]] = t[1] == "-" ? null : new Info {
                            Tags = t[1].Split(',').Where(x => x.Length > 0).ToArray(),
                            Players = int.TryParse(t[2], out int p) ? p : 0
                        };
                        // "?" or any other value leaves the manual state unknown.
                        if (t[3] == "1" || t[3] == "0") lock (manuals) manuals[t[0]] = t[3] == "1";
                    }
                    // Set only when the file existed and was read without error.
                    Ready = true;
                }
                catch { }
            }
        }

        /// <summary>Write the cache file when anything new was learned since the last save.</summary>
        public static void SaveCache(AppSettings s) {
            string[] lines;
            lock (Gate) {
                if (!dirty) return;
                dirty = false;
                Dictionary<string, bool> m;
                lock (manuals) m = new Dictionary<string, bool>(manuals);
                // A key can come from either map; a tags 2, manual true row is written as
                // "key\tplatform,arcade\t2\t1", and a key with no meta entry gets "?" for its tags.
                lines = Cache.Keys.Concat(m.Keys).Distinct().Select(k => {
                    Info i; bool seen = Cache.TryGetValue(k, out i);
                    return k + "\t" + (!seen ? "?" : i == null ? "-" : string.Join(",", i.Tags)) + "\t" + (i != null ? i.Players : 0) + "\t" + (m.TryGetValue(k, out bool man) ? (man ? "1" : "0") : "?");
                }).ToArray();
            }
            // The lines are built under the locks but written outside them; write errors are
            // ignored.
            try { Directory.CreateDirectory(Path.GetDirectoryName(CacheFile(s))); File.WriteAllLines(CacheFile(s), lines); } catch { }
        }

        /// <summary>Load the meta and the manual state of every library game in the
        /// background, then save the cache.</summary>
        public static Task PreloadAsync(AppSettings s, IList<string> titles) {
            EnsureLoaded(s);
            // Only the first call starts a pass; later calls get the same task and their titles
            // are not used.
            return preload ?? (preload = TaskEx.Run(() => {
            // disk is forced to true, so every game's meta.txt and document folder are read
            // whatever Ready says.
            foreach (string t in titles) { Get(s, t, true); HasManual(s, t, true); }
                // Ready is set after the pass, so from then on cache misses go to disk.
                Ready = true;
                SaveCache(s);
            }));
        }
        /// <summary>
        /// With no preload started this is an already finished task.
        /// </summary>
        public static Task WhenReady { get { return preload ?? TaskEx.FromResult(0); } }
        /// <summary>
        /// Before Ready a miss returns null without touching the disk, and nothing is stored.
        /// </summary>
        private static Info Get(AppSettings s, string title) { return Get(s, title, Ready); }
        private static Info Get(AppSettings s, string title, bool disk) {
            EnsureLoaded(s);
            string k = LibraryEntry.TitleKey(title);
            lock (Gate) { if (Cache.TryGetValue(k, out var hit)) return hit; }
            if (!disk) return null;
            Info info = null;
            try {
                string file = FileOf(s, title);
                if (File.Exists(file)) {
                    info = new Info();
                    foreach (string line in File.ReadAllLines(file)) {
                        int i = line.IndexOf('=');
                        if (i < 0) continue;
                        string v = line.Substring(i + 1).Trim();
                        switch (line.Substring(0, i)) {
                            case "tags": info.Tags = v.Split(',').Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0).ToArray(); break;
                            // The largest number in the value counts, so "1-4" gives 4 and text
                            // without digits gives 0; a digit run too big for int throws and
                            // leaves no meta.
                            case "players": info.Players = Regex.Matches(v, @"\d+").Cast<Match>().Select(m => int.Parse(m.Value)).DefaultIfEmpty(0).Max(); break;
                        }
                    }
                }
            }
            catch { info = null; }
            // Even a null result is stored, so a missing meta.txt is looked for only once until
            // FetchAsync drops the entry.
            lock (Gate) { Cache[k] = info; dirty = true; }
            return info;
        }

        /// <summary>True when this game's meta is known (FetchAsync has written its meta.txt).</summary>
        public static bool Known(AppSettings s, string title) { return Get(s, title) != null; }
        /// <summary>The genre names of a game (empty if unknown or none of its tags has a
        /// mapping).</summary>
        public static List<string> Genres(AppSettings s, string title) {
            Info i = Get(s, title);
            if (i == null) return NoGenres;
            // The list is computed once and shared with callers, in GenreMap order; tags
            // "puzzle,platform" give Platform, then Puzzle.
            return i.Genres ?? (i.Genres = GenreMap.Where(g => g.Tags.Any(t => i.Tags.Contains(t))).Select(g => g.Name).ToList());
        }
        public static IEnumerable<string> AllGenres { get { return GenreMap.Select(g => g.Name); } }
        private static readonly List<string> NoGenres = new List<string>();
        /// <summary>Whether the game can be played by two persons at the same time: more than
        /// one player in the database or a two-player/cooperative tag.</summary>
        public static bool TwoPlayers(AppSettings s, string title) {
            Info i = Get(s, title);
            return i != null && (i.Players >= 2 || i.Tags.Any(t => t == "competitive" || t == "cooperative" || t == "hotseat" || t == "twoplayer"));
        }
        /// <summary>Whether the game has the cooperative tag (subset of TwoPlayers).</summary>
        public static bool Coop(AppSettings s, string title) {
            Info i = Get(s, title);
            return i != null && i.Tags.Contains("cooperative");
        }
        /// <summary>Whether the game carries any of these database tags.</summary>
        public static bool Tagged(AppSettings s, string title, string[] tags) {
            Info i = Get(s, title);
            return i != null && i.Tags.Any(tags.Contains);
        }
        private static readonly Dictionary<string, bool> manuals = new Dictionary<string, bool>();
        /// <summary>Whether the game's document folder holds at least one file; false for a
        /// game not in the cache until the preload has looked.</summary>
        public static bool HasManual(AppSettings s, string title) { return HasManual(s, title, Ready); }
        private static bool HasManual(AppSettings s, string title, bool disk) {
            EnsureLoaded(s);
            string key = LibraryEntry.TitleKey(title);
            lock (manuals) { if (manuals.TryGetValue(key, out bool hit)) return hit; }
            if (!disk) return false;
            // Only files directly in the folder count; subfolders alone give false.
            bool has; try { string d = DocService.Folder(s, title); has = Directory.Exists(d) && Directory.GetFiles(d).Length > 0; } catch { has = false; }
            lock (manuals) manuals[key] = has;
            lock (Gate) dirty = true;
            return has;
        }
        /// <summary>
        /// The stale state is dropped and the folder read again at once, even before Ready.
        /// </summary>
        public static void ManualsChanged(AppSettings s, string title) { lock (manuals) manuals.Remove(LibraryEntry.TitleKey(title)); HasManual(s, title, true); }

        private static string TableValue(string key, string table) {
            // The value cell of the key's row, without its "overridden" and "inherited"
            // parts and without markup.
            var m = Regex.Match(table, "<td style='width: 180px[^>]*>" + key + "</td>\\s*<td[^>]*><div>(.*?)</div></td>", RegexOptions.Singleline);
            // Spans go first, then the remaining markup, and entities are decoded last so an
            // encoded "<" is not taken for a tag. An absent row gives "".
            return m.Success ? System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(m.Groups[1].Value, @"<span class='(overridden|inherited)'>.*?</span>", "", RegexOptions.Singleline), "<[^>]+>", "")).Trim() : "";
        }

        /// <summary>Fetch tags and player count of a game from the edit page of the entry
        /// its artwork came from and write them to the game's meta.txt.</summary>
        public static async Task<bool> FetchAsync(AppSettings s, string title, CancellationToken ct) {
            var info = ArtService.Cached(s, title);
            // Only a game whose artwork lookup found an entry with a slug can be fetched.
            if (info == null || !info.Found || info.Slug.Length == 0) return false;
            string html = await Web.GetStringAsync(ArtService.PageOf(info.Slug) + "/edit", ct);
            if (html == null) return false;

            // The key-value table that holds game_name carries the fields.
            string table = Regex.Matches(html, "<table class='key-value-table'>(.*?)</table>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).FirstOrDefault(t => t.Contains(">game_name<")) ?? "";
            string content = "tags=" + TableValue("tags", table) + "\r\nplayers=" + TableValue("players", table) + "\r\n";
            try { Directory.CreateDirectory(ArtService.Folder(s, title)); File.WriteAllText(FileOf(s, title), content); }
            catch { return false; }
            // Dropping the entry makes the next Get read the new meta.txt and mark the cache for
            // saving.
            lock (Gate) Cache.Remove(LibraryEntry.TitleKey(title));
            return true;
        }
    }
}
