/*
 * Builds a ranked list of up to 100 games from the LEMON vote list, taken either from the live
 * page or from a page saved as html or mht, and caches it as tab-separated lines in the library
 * folder. Parse turns page text into items. DownloadAsync and ImportFile save a parsed list only
 * when it has at least 50 entries, and Load reads the cache back. ImportNewest uses the cache
 * file's write time to skip saved pages that are not newer. Same matches list titles to library
 * titles through LibraryEntry.TitleKey.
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

namespace AmigaWinLauncher
{
    /// <summary>The all-time-best list on LEMON, downloaded from the site or
    /// read from a page the user saved, and cached in the library folder.</summary>
    internal static class LemonTop
    {
        public sealed class Item
        {
            public int Rank;
            public string Title = "";
            public string Id = "";
            public string Score = "";
            /// <summary>
            /// An all-digit Id comes from the older details.php page shape, and any other Id is a
            /// slug from a /game/ link.
            /// </summary>
            public string Page => Id.All(char.IsDigit)
                ? "https://www.lemonamiga.com/games/details.php?id=" + Id
                : "https://www.lemonamiga.com/game/" + Id;
        }

        public const string Url = "https://www.lemonamiga.com/games/votes_list.php";
        public const string Site = "https://www.lemonamiga.com/games/";

        static string CacheFile(AppSettings s)
            => Path.Combine(s.LibraryFolder, "_lemon-top100.txt");

        /// <summary>
        /// A missing cache gives a very early time here rather than an error, so ImportNewest also
        /// checks that the file exists.
        /// </summary>
        public static DateTime Updated(AppSettings s)
        { try { return File.GetLastWriteTime(CacheFile(s)); } catch { return default; } }

        public static List<Item> Load(AppSettings s)
        {
            var list = new List<Item>();
            try
            {
                foreach (var ln in File.ReadAllLines(CacheFile(s), Encoding.UTF8))
                {
                    var c = ln.Split('\t');
                    // Lines with fewer than three columns or a non-numeric rank are skipped, and
                    // the score column is optional; a missing or unreadable cache yields an empty
                    // list.
                    if (c.Length >= 3 && int.TryParse(c[0], out int r))
                        list.Add(new Item { Rank = r, Id = c[1], Title = c[2],
                            Score = c.Length > 3 ? c[3] : "" });
                }
            }
            catch { }
            return list;
        }

        static void Save(AppSettings s, List<Item> list)
        {
            Directory.CreateDirectory(s.LibraryFolder);
            // Columns go rank, id, title, score, the order Load reads them back in.
            File.WriteAllLines(CacheFile(s), list.Select(i =>
                $"{i.Rank}\t{i.Id}\t{i.Title}\t{i.Score}").ToArray(), Encoding.UTF8);
        }

        public static List<Item> Parse(string html)
        {
            // Pages saved by a browser as .mht arrive quoted-printable.
            if (html.Contains("Content-Transfer-Encoding: quoted-printable"))
            {
                // Soft breaks are removed first so that encoded pairs split across lines join up;
                // then each =XX becomes the character with that code, so "=3D" becomes "=".
                var body = html.Replace("=\r\n", "").Replace("=\n", "");
                html = Regex.Replace(body, "=([0-9A-F]{2})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            }
            string Clean(string t) => WebUtility.HtmlDecode(
                Regex.Replace(t, "<[^>]+>", "")).Trim();

            var list = new List<Item>();
            // Holds ids already taken, so a game linked twice gets only its first rank.
            var seen = new HashSet<string>();

            // Each entry sits in its own container; its heading links to the game.
            foreach (var block in Regex.Split(html,
                         @"<div class=""votes-list-game-container").Skip(1))
            {
                // Group 1 is the slug after /game/, and group 2 is the link's inner markup, which
                // Clean turns into the title.
                var m = Regex.Match(block,
                    @"<h3[^>]*>\s*<a [^>]*href=""[^""]*/game/([^""/?#]+)""[^>]*>(.*?)</a>",
                    RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (!m.Success || !seen.Add(m.Groups[1].Value)) continue;
                var sc = Regex.Match(block, @"votes-list-score[^>]*>\s*([0-9.]+)");
                // Rank counts accepted entries, so skipped blocks leave no gaps in the numbering.
                list.Add(new Item { Rank = list.Count + 1, Id = m.Groups[1].Value,
                    Title = Clean(m.Groups[2].Value), Score = sc.Success ? sc.Groups[1].Value : "" });
                if (list.Count == 100) break;
            }
            // The older pattern runs only when the newer one found nothing.
            if (list.Count > 0) return list;

            // Older page shape: an image link followed by the link with the title.
            foreach (Match m in Regex.Matches(html,
                @"details\.php\?id=(\d+)[^>]*>((?:\s*<(?!/a)[^>]+>)*)\s*([^<]{2,100}?)\s*<",
                RegexOptions.IgnoreCase))
            {
                // An image-only link fails to match because no text follows it before the closing
                // tag, so the text link for the same id supplies the title.
                string id = m.Groups[1].Value, title = Clean(m.Groups[3].Value);
                if (title.Length < 2 || !seen.Add(id)) continue;
                list.Add(new Item { Rank = list.Count + 1, Id = id, Title = title });
                if (list.Count == 100) break;
            }

            return list;
        }

        /// <summary>Newest saved page in a folder, when it is newer than the cache.</summary>
        public static List<Item> ImportNewest(AppSettings s, IEnumerable<string> folders)
        {
            var have = Updated(s);
            foreach (var dir in folders)
            {
                string[] all;
                try { all = Directory.GetFiles(dir); } catch { continue; }
                foreach (var f in all
                             .Where(f => Regex.IsMatch(f, @"\.(html?|mht|mhtml)$", RegexOptions.IgnoreCase)
                                      && f.IndexOf("Lemon", StringComparison.OrdinalIgnoreCase) >= 0)
                             .OrderByDescending(File.GetLastWriteTime))
                {
                    // Files come newest first, so once one is no newer than the cache, the rest of
                    // this folder are not either; the break ends only this folder. With no cache,
                    // every candidate is tried.
                    if (File.Exists(CacheFile(s)) && File.GetLastWriteTime(f) <= have) break;
                    var l = ImportFile(s, f);
                    // A file that gives no usable list is passed over and the next older one is
                    // tried.
                    if (l != null) return l;
                }
            }
            return null;
        }

        /// <summary>
        /// A shorter list counts as a failed parse and never replaces the cache.
        /// </summary>
        static bool Usable(List<Item> l) => l.Count >= 50;

        public static async Task<List<Item>> DownloadAsync(AppSettings s, CancellationToken ct)
        {
            string html = null;
            // A network failure or a cancellation gives null, just as an unusable page does.
            try { html = await Web.GetStringAsync(Url, ct); }
            catch { }
            if (html == null) return null;
            var list = Parse(html);
            if (!Usable(list)) return null;
            Save(s, list);
            return list;
        }

        /// <summary>Whether two titles name the same game.</summary>
        public static bool Same(string a, string b)
        {
            // A release can run a little longer than the list's name.
            var ka = LibraryEntry.TitleKey(a);
            var kb = LibraryEntry.TitleKey(b);
            if (ka.Length == 0 || kb.Length == 0) return false;
            if (ka == kb) return true;
            var (shorter, longer) = ka.Length < kb.Length ? (ka, kb) : (kb, ka);
            // A key of at least 8 characters matches any longer key that starts with it, while a
            // 7-character key matches only itself.
            return shorter.Length >= 8 && longer.StartsWith(shorter);
        }

        /// <summary>Reads a saved page and keeps its list when it is usable.</summary>
        public static List<Item> ImportFile(AppSettings s, string path)
        {
            try
            {
                // Files over 20,000,000 bytes are refused before reading, and a page that never
                // mentions lemon is not parsed.
                if (new FileInfo(path).Length > 20_000_000) return null;
                var html = File.ReadAllText(path);
                if (html.IndexOf("lemon", StringComparison.OrdinalIgnoreCase) < 0) return null;
                var list = Parse(html);
                if (!Usable(list)) return null;
                Save(s, list);
                return list;
            }
            catch { return null; }
        }
    }
}
