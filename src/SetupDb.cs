/*
 * Keeps a local index of WHDLoad game setup data and a per-game settings file taken from OpenRetro
 * pages, and merges both into hints for a game candidate. EnsureAsync loads the existing index
 * into two lookup tables. If the index is missing or older than 30 days, it downloads the JSON
 * database, has BuildIndex rewrite it as pipe-delimited lines, and reloads. Load swaps both tables
 * under a shared lock, and For reads them under that lock, matching by folder name first and then
 * by slave file name. For only sees OpenRetro settings once FetchOpenRetroAsync has written the
 * key=value file into the game's work directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Game setup data from two sources: the Amiberry WHDLoad database
    /// (upstream JSON, refreshed monthly) for WHDLoad games, and OpenRetro
    /// game pages for disk images, matched by file fingerprint.
    /// </summary>
    internal static class SetupDb
    {
        private const string WhdDbUrl = "https://raw.githubusercontent.com/BlitterStudio/amiberry/master/whdboot/game-data/whdload_db.json";
        public const string WhdDbPage = "https://github.com/BlitterStudio/amiberry/tree/master/whdboot/game-data";
        /// <summary>
        /// Guards the swap of bySlave and bySubpath in Load and the lookups in For, so a lookup
        /// sees both tables from the same load.
        /// </summary>
        private static readonly object gate = new object();

        private static string Dir(AppSettings s) { return Path.Combine(s.LibraryFolder, "_db"); }
        private static string IndexFile(AppSettings s) { return Path.Combine(Dir(s), "whdload_hints2.txt"); }
        /// <summary>
        /// Stays false until Load has read an index file at least once.
        /// </summary>
        public static bool WhdReady { get { return bySlave != null; } }

        /// <summary>
        /// Rebuild a small per-game index off the UI thread once a month and
        /// load it. Matched by slave filename or archive folder name at lookup.
        /// </summary>
        public static async Task EnsureAsync(AppSettings s)
        {
            string idx = IndexFile(s);
            // Loads whatever index is already on disk first, so hints work even when the refresh
            // below stops early; Load does nothing if the file is missing.
            await TaskEx.Run(() => Load(idx));
            // The age check uses the index file's write time. An index written 10 days ago returns
            // here without any network access.
            if (File.Exists(idx) && File.GetLastWriteTime(idx) >= DateTime.Now.AddDays(-30)) return;
            if (!await TaskEx.Run(() => Web.SecureAvailable())) return;
            string tmp = Path.Combine(Dir(s), "whdload_db.download");
            Directory.CreateDirectory(Dir(s));
            if (!await Web.TryDownloadAsync(WhdDbUrl, tmp, CancellationToken.None)) return;
            // Parse or write errors are swallowed. If BuildIndex throws before writing, the old
            // index stays loaded and keeps its old timestamp, so the next call tries again. The
            // temporary download is deleted either way.
            await TaskEx.Run(() => { try { BuildIndex(tmp, idx); Load(idx); } catch { } finally { try { File.Delete(tmp); } catch { } } });
        }

        /// <summary>
        /// Reads the upstream DB with a real JSON parser (it has nested
        /// objects) and writes one pipe-delimited line per game/slave:
        /// slaveLower|subpathLower|gameName|hardware k=v joined by ;|
        /// custom controls k=v joined by , Only what we use is kept.
        /// </summary>
        private static void BuildIndex(string json, string idx)
        {
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            // The root must be an object holding a games array; otherwise the cast or key lookup
            // throws and EnsureAsync swallows the error.
            var root = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(json, Encoding.UTF8));
            var sb = new StringBuilder();
            foreach (var item in (object[])root["games"])
            {
                var g = item as Dictionary<string, object>;
                Func<string, string> S = delegate(string key)
                {
                    object v; return g.TryGetValue(key, out v) && v != null ? Clean(v.ToString()) : "";
                };
                // The S helper is declared before this check but only called after it, so items
                // that are not JSON objects are skipped safely.
                if (g == null) continue;
                object o;
                // Null hardware values are dropped. Clean turns any ';' inside a key or value into
                // ',', so Load can split the joined string back on ';' without misaligning pairs.
                string hw = g.TryGetValue("hardware", out o) && o as Dictionary<string, object> != null
                    ? string.Join(";", ((Dictionary<string, object>)o).Where(kv => kv.Value != null).Select(kv => Clean(kv.Key) + "=" + Clean(kv.Value.ToString())).ToArray())
                    : "";
                // one row per slave filename the game lists
                List<string> slaves = g.TryGetValue("slaves", out o) && o is object[]
                    ? ((object[])o).OfType<Dictionary<string, object>>()
                        .Select(x => { object f; return x.TryGetValue("filename", out f) ? Clean(f == null ? "" : f.ToString()) : ""; })
                        .Where(x => x.Length > 0).ToList()
                    : new List<string>();
                // The fallback slave_default may be empty. Load then leaves that row out of the
                // slave table but can still index it by subpath.
                if (slaves.Count == 0) slaves.Add(S("slave_default"));
                // Custom-control info (e.g. joyport1_custom_none_button_2=Jump)
                string custom = g.TryGetValue("custom_controls", out o) && o is object[]
                    ? string.Join(",", ((object[])o).Select(x => (x == null ? "" : x.ToString()))
                        .Where(x => x.StartsWith("joyport1_") && x.Contains("_custom_none_") && x.Contains("="))
                        .Select(x => x.Substring(x.LastIndexOf("_custom_none_", StringComparison.Ordinal) + 13))
                        .Select(x => Clean(x).Replace(",", " ")).ToArray()) : "";
                // Custom controls keep only the text after the last _custom_none_ marker (13
                // characters), so joyport1_custom_none_button_2=Jump becomes button_2=Jump. Commas
                // inside a value become spaces to match Load's comma split. Distinct stops a slave
                // listed twice from producing two rows.
                foreach (string slave in slaves.Distinct())
                    sb.Append(slave.ToLowerInvariant()).Append('|')
                      .Append(S("subpath").ToLowerInvariant()).Append('|')
                      .Append(S("name")).Append('|')
                      .Append(hw).Append('|')
                      .Append(custom).Append('\n');
            }
            // The whole index is rewritten each time, with '\n' line endings.
            File.WriteAllText(idx, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Strips the index's field separators from text: "A|B;C" becomes "A B,C", and line breaks
        /// are removed. Commas are kept here; the controls field replaces them separately.
        /// </summary>
        private static string Clean(string s) { return s.Replace("|", " ").Replace(";", ",").Replace("\n", " ").Replace("\r", ""); }

        /// <summary>
        /// Each value holds the game name, its hardware settings and its custom controls. Both
        /// tables are null until the first successful Load.
        /// </summary>
        private static Dictionary<string, Tuple<string, Dictionary<string, string>, Dictionary<string, string>>> bySlave, bySubpath;
        private static void Load(string idx)
        {
            if (!File.Exists(idx)) return;
            var slave = new Dictionary<string, Tuple<string, Dictionary<string, string>, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
            var sub = new Dictionary<string, Tuple<string, Dictionary<string, string>, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(idx, Encoding.UTF8))
            {
                string[] p = line.Split('|');
                // A row needs at least slave, subpath, name and hardware fields; shorter lines are
                // ignored.
                if (p.Length < 4) continue;
                var hw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each pair is split at its first '=', and pairs with an empty key or no '=' are
                // dropped. A repeated key keeps its last value.
                foreach (string kv in p[3].Split(';')) { int i = kv.IndexOf('='); if (i > 0) hw[kv.Substring(0, i)] = kv.Substring(i + 1); }
                var ctrl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (p.Length > 4) foreach (string kv in p[4].Split(',')) { int i = kv.IndexOf('='); if (i > 0) ctrl[kv.Substring(0, i)] = kv.Substring(i + 1); }
                var v = Tuple.Create(p[2], hw, ctrl);
                // Keys compare case-insensitively, and the first row for a given slave or subpath
                // wins.
                if (p[0].Length > 0 && !slave.ContainsKey(p[0])) slave[p[0]] = v;
                if (p[1].Length > 0 && !sub.ContainsKey(p[1])) sub[p[1]] = v;
            }
            // Both tables are fully built before this swap, so a lookup never sees a half-filled
            // table.
            lock (gate) { bySlave = slave; bySubpath = sub; }
        }

        /// <summary>Match the candidate against the local WHDLoad index.</summary>
        public static GameHints For(GameCandidate c, string workDir)
        {
            var h = new GameHints();
            // Slave information is applied first, then the WHDLoad database row, then OpenRetro
            // settings.
            if (c.Slave != null) h.FromSlave(c.Slave);
            if ((c.Kind == GameKind.WhdLoad || c.Kind == GameKind.Lha) && bySlave != null)
            {
                // WhdLoad candidates use their own path and Lha candidates use their game
                // directory. For "A/Game/Run.slave", file is "Run.slave" and dir is "Game", the
                // parent folder name only.
                string rel = (c.Kind == GameKind.WhdLoad ? c.Path : c.GameDir).Replace('\\', '/');
                string file = rel.Substring(rel.LastIndexOf('/') + 1);
                string dir = rel.Contains("/") ? rel.Substring(0, rel.LastIndexOf('/')) : "";
                dir = dir.Substring(dir.LastIndexOf('/') + 1);
                Tuple<string, Dictionary<string, string>, Dictionary<string, string>> row = null;
                lock (gate)
                {
                    Tuple<string, Dictionary<string, string>, Dictionary<string, string>> d;
                    // A folder-name match takes priority. The slave file name is tried only when
                    // there is no parent folder or no subpath row for it.
                    if (dir.Length > 0 && bySubpath.TryGetValue(dir, out d)) row = d;
                    else if (bySlave.TryGetValue(file, out d)) row = d;
                }
                if (row != null) h.FromWhdDb(row.Item2, row.Item3);
            }
            // The OpenRetro file is read for every candidate kind, not only WHDLoad ones.
            string ovFile = OpenRetroFile(workDir);
            if (File.Exists(ovFile))
            {
                var d = ReadKv(ovFile);
                h.FromOpenRetro(d);
                string v;
                // The #variant line written by FetchOpenRetroAsync carries the matched variant
                // name.
                if (d.TryGetValue("#variant", out v)) h.KnownVersion = v;
            }
            return h;
        }

        public static string OpenRetroFile(string workDir) { return Path.Combine(workDir, "openretro-setup.txt"); }

        private static Dictionary<string, string> ReadKv(string file)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Lines without '=' or starting with '=' are skipped, a later duplicate key overwrites
            // an earlier one, and a read error leaves the dictionary empty.
            try { foreach (string ln in File.ReadAllLines(file, Encoding.UTF8)) { int i = ln.IndexOf('='); if (i > 0) d[ln.Substring(0, i)] = ln.Substring(i + 1); } } catch { }
            return d;
        }

        /// <summary>
        /// One page fetch per game, cached by slug. Kept: the game's settings,
        /// plus those of the variant whose floppy_list or file_list carries
        /// this candidate's fingerprints. Never the host-specific
        /// base_directory paths.
        /// </summary>
        private static readonly string[] Wanted = { "amiga_model", "chipset", "chip_memory", "fast_memory", "slow_memory", "video_standard", "tags", "players", "joystick_port_0_mode", "joystick_port_1_mode", "floppy_drive_count", "kickstart", "variant_warning", "game_notice", "joy_emu_conflict" };
        public static async Task<bool> FetchOpenRetroAsync(string slug, GameCandidate c, string workDir, CancellationToken ct)
        {
            string file = OpenRetroFile(workDir);
            // A file already fetched for the same slug skips the network and returns false, so
            // false does not always mean failure.
            if (File.Exists(file) && ReadKv(file).TryGetValue("#slug", out string cached) && cached == slug) return false;
            // Any previous file is removed first, so a failed fetch leaves no settings from an
            // earlier slug.
            try { File.Delete(file); } catch { }
            string html = await Web.GetStringAsync(ArtService.PageOf(slug) + "/edit", ct);
            if (html == null) return false;
            // Each key-value table becomes a label-to-value dictionary. The value cell loses its
            // overridden or inherited span markers and all other tags, then is HTML-decoded and
            // trimmed. A label repeated within one table keeps its first value.
            var tables = Regex.Matches(html, "<table class='key-value-table'>(.*?)</table>", RegexOptions.Singleline).Cast<Match>()
                .Select(m => Regex.Matches(m.Groups[1].Value, "<td style='width: 180px[^>]*>([^<]+)</td>\\s*<td[^>]*><div>(.*?)</div></td>", RegexOptions.Singleline).Cast<Match>()
                    .GroupBy(x => x.Groups[1].Value.Trim())
                    .ToDictionary(g => g.Key, g => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(g.First().Groups[2].Value, "<span class='(overridden|inherited)'>.*?</span>", "", RegexOptions.Singleline), "<[^>]+>", "")).Trim()))
                .ToList();
            // The game-level table is the first one containing game_name; if none exists, an empty
            // dictionary is used.
            var global = tables.FirstOrDefault(t => t.ContainsKey("game_name")) ?? new Dictionary<string, string>();
            var mine = await TaskEx.Run(() => Fingerprints(c));
            // The chosen variant is the first table with variant_name whose floppy_list or
            // file_list contains any fingerprint as a case-insensitive substring.
            var variant = tables.FirstOrDefault(t => t.ContainsKey("variant_name") && ((t.TryGetValue("floppy_list", out string fl) && mine.Any(m => fl.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) || (t.TryGetValue("file_list", out string fs) && mine.Any(m => fs.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))));
            var sb = new StringBuilder();
            sb.Append("#slug=").Append(slug).Append("\r\n");
            if (variant != null) { string v; sb.Append("#variant=").Append(variant.TryGetValue("variant_name", out v) ? v : "").Append("\r\n"); }
            var outKv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The game table is applied before the variant, so a variant value overwrites the
            // game-level value for the same key. Only Wanted keys with non-empty values are kept,
            // flattened to one line each.
            foreach (var t in variant == null ? new[] { global } : new[] { global, variant })
                foreach (string k in Wanted)
                {
                    string v;
                    if (t.TryGetValue(k, out v) && v.Length > 0) outKv[k] = v.Replace("\r", " ").Replace("\n", " ");
                }
            foreach (var kv in outKv) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
            Directory.CreateDirectory(workDir);
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
            // The file is written even with no settings, because its #slug line lets the next call
            // with the same slug skip the fetch.
            return outKv.Count > 0;
        }

        private static List<string> Fingerprints(GameCandidate c)
        {
            var l = new List<string>();
            // Save disks and generated disks are skipped, along with files of 4,000,000 bytes or
            // more and files that cannot be read.
            foreach (var d in c.Disks.Where(d => !d.IsSave && !d.Generated))
                try { if (new FileInfo(d.Path).Length < 4000000) l.Add(Compat.Hex(Compat.Sha1(File.ReadAllBytes(d.Path))).ToLowerInvariant()); } catch { }
            // WHDLoad and LHA candidates add their last path segment wrapped as "/name" followed
            // by a double quote. For "Game", the substring searched for is /Game".
            if (c.Kind == GameKind.WhdLoad || c.Kind == GameKind.Lha) { string rel = (c.Kind == GameKind.WhdLoad ? c.Path : c.GameDir).Replace('\\', '/'); l.Add("/" + rel.Substring(rel.LastIndexOf('/') + 1) + "\""); }
            return l;
        }
    }
}
