using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Artwork from openretro.org, cached per game in &lt;library&gt;\_art\&lt;title&gt;: info.json
    /// (ArtInfo), cover.png and shot1.png, shot2.png ... Pictures taken while playing (play-*.png
    /// from the screenshot key, auto-*.png from AutoShots) sit beside them and survive a refetch.
    /// </summary>
    internal static class ArtService
    {
        public sealed class Hit
        {
            public string Title { get; set; } = "";
            public string Slug { get; set; } = "";
        }

        const string Site = "https://openretro.org";

        public static string Folder(AppSettings s, string title)
        {
            // Each run of characters Windows forbids in file names, with the spaces around it,
            // becomes one space: "Lotus: Turbo" gives "Lotus Turbo".
            return Path.Combine(s.LibraryFolder, "_art", Regex.Replace(title, "\\s*[\\\\/:*?\"<>|]+\\s*", " ").Trim());
        }

        public static string PageOf(string slug) { return Site + "/amiga/" + slug; }

        /// <summary>The stored lookup result; null when the game was never looked up.</summary>
        public static ArtInfo Cached(AppSettings s, string title)
        {
            try { return MiniJson.Deserialize<ArtInfo>(File.ReadAllText(Path.Combine(Folder(s, title), "info.json"))); }
            catch { return null; }
        }

        /// <summary>The cover's path, null when there is none.</summary>
        public static string CoverFile(AppSettings s, string title)
        {
            string dir = Folder(s, title);
            return new[] { "cover.png", "cover.jpg" }.Select(n => Path.Combine(dir, n)).FirstOrDefault(File.Exists);
        }

        /// <summary>Up to max screenshots: the player's own (newest first), the fetched ones, then
        /// the automatic ones.</summary>
        public static List<string> ShotFiles(AppSettings s, string title, int max)
        {
            string dir = Folder(s, title);
            if (!Directory.Exists(dir)) return new List<string>();
            var files = Directory.GetFiles(dir).Where(f => Regex.IsMatch(Path.GetFileName(f), "^(play-|shot\\d|auto-).*\\.(png|jpg)$", RegexOptions.IgnoreCase)).ToList();
            List<string> Of(string prefix) => files.Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            return Enumerable.Reverse(Of("play-")).Concat(Of("shot")).Concat(Of("auto-")).Take(max).ToList();
        }

        /// <summary>Taken while playing (screenshot key or automatic): never deleted by a fetch.</summary>
        public static bool IsFromPlay(string file)
        {
            return Regex.IsMatch(Path.GetFileName(file), "^(play|auto)-", RegexOptions.IgnoreCase);
        }

        /// <summary>A free file name for a screenshot taken now; the folder may not exist yet.</summary>
        public static string NewOwnShot(AppSettings s, string title)
        {
            string stem = Path.Combine(Folder(s, title), "play-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            string path = stem + ".png";
            for (int n = 2; File.Exists(path); n++) path = stem + "-" + n + ".png";
            return path;
        }

        /// <summary>The picture in memory, so the file stays free; null when missing or unreadable.
        /// The caller disposes it.</summary>
        public static Image Load(string path)
        {
            try { return Image.FromStream(new MemoryStream(File.ReadAllBytes(path))); }
            catch { return null; }
        }

        public static async Task<List<Hit>> SearchAsync(string query, CancellationToken ct = default(CancellationToken))
        {
            string html = await Web.GetStringAsync(SearchUrl(query), ct);
            return html == null ? new List<Hit>() : ParseSearch(html);
        }

        static string SearchUrl(string query) { return Site + "/browse/amiga?q=" + Uri.EscapeDataString(query); }

        /// <summary>Game links of a search page, first of each slug.</summary>
        internal static List<Hit> ParseSearch(string html)
        {
            var hits = new List<Hit>();
            foreach (Match m in Regex.Matches(html, "href=\"/amiga/([a-z0-9\\-]+)\"[^>]*>([^<]+)</a>"))
                if (!hits.Any(h => h.Slug == m.Groups[1].Value))
                    hits.Add(new Hit { Slug = m.Groups[1].Value, Title = WebUtility.HtmlDecode(m.Groups[2].Value).Trim() });
            return hits;
        }

        /// <summary>The game's name, cover and screenshots (title screen first) from the game
        /// table of its edit page: game_name, front_sha1, title_sha1, screen1_sha1 ...</summary>
        internal static (string Title, string Cover, List<string> Shots) ParseGame(string html)
        {
            var kv = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(html, "<td style='width: 180px[^>]*>([^<]+)</td>\\s*<td[^>]*><div>(.*?)</div></td>", RegexOptions.Singleline))
            {
                // The first table, the game's own, wins over the variants.
                string k = m.Groups[1].Value.Trim();
                if (!kv.ContainsKey(k))
                    kv[k] = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(m.Groups[2].Value, "<span class='(overridden|inherited)'>.*?</span>", "", RegexOptions.Singleline), "<[^>]+>", "")).Trim();
            }
            string Sha(string k) => kv.TryGetValue(k, out string v) && Regex.IsMatch(v, "^[0-9a-f]{40}$") ? v : "";
            var shots = new[] { "title_sha1", "screen1_sha1", "screen2_sha1", "screen3_sha1", "screen4_sha1", "screen5_sha1" }
                .Select(Sha).Where(v => v.Length > 0).ToList();
            return (kv.TryGetValue("game_name", out string name) ? name : "", Sha("front_sha1"), shots);
        }

        /// <summary>The hit whose name, without bracketed tags, is the title's; the AGA one for an
        /// AGA game. Null when none matches.</summary>
        internal static Hit Pick(List<Hit> hits, string title, bool aga)
        {
            string Key(string t) => GameSearch.Normalize(Regex.Replace(t, @"\(.*?\)|\[.*?\]|\bAGA\b", ""));
            var same = hits.Where(h => Key(h.Title) == Key(title)).ToList();
            return same.FirstOrDefault(h => Regex.IsMatch(h.Title, @"\bAGA\b") == aga) ?? same.FirstOrDefault();
        }

        /// <summary>Deletes the fetched pictures, keeping those taken while playing.</summary>
        internal static void ClearFetched(string dir)
        {
            foreach (string f in Directory.GetFiles(dir).Where(f => Regex.IsMatch(f, "\\.(png|jpg)$", RegexOptions.IgnoreCase) && !IsFromPlay(f)))
                File.Delete(f);
        }

        /// <summary>
        /// Looks the game up (by slug, or by searching its title) and caches its cover, screenshots
        /// and info.json. Null when a page could not be fetched (nothing is cached then, so a later
        /// call tries again); an ArtInfo with Found false when the search matched nothing.
        /// </summary>
        public static async Task<ArtInfo> FetchAsync(AppSettings s, string title, bool aga, string slug, CancellationToken ct)
        {
            var info = new ArtInfo { Fetched = DateTime.Now };
            if (slug == null)
            {
                string page = await Web.GetStringAsync(SearchUrl(Regex.Replace(title, @"\(.*?\)|\[.*?\]", "").Trim()), ct);
                if (page == null) return null;
                slug = Pick(ParseSearch(page), title, aga)?.Slug;
            }
            string dir = Folder(s, title);
            Directory.CreateDirectory(dir);
            if (slug != null)
            {
                string html = await Web.GetStringAsync(PageOf(slug) + "/edit", ct);
                if (html == null) return null;
                var game = ParseGame(html);
                ClearFetched(dir);
                if (game.Cover.Length > 0) await Web.TryDownloadAsync(Site + "/image/" + game.Cover, Path.Combine(dir, "cover.png"), ct);
                foreach (string sha in game.Shots)
                    if (await Web.TryDownloadAsync(Site + "/image/" + sha, Path.Combine(dir, "shot" + (info.Shots + 1) + ".png"), ct)) info.Shots++;
                info.Slug = slug;
                info.Found = true;
                info.MatchedTitle = game.Title.Length > 0 ? game.Title : title;
            }
            File.WriteAllText(Path.Combine(dir, "info.json"), MiniJson.Serialize(info));
            return info;
        }
    }
}
