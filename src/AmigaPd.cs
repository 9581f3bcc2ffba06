using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Public-domain Amiga games from amigapd.com - both its own collection and
    /// the Assassins' Disk archive (one disk, several games). The catalogue is
    /// scraped from the site rather than shipped, so it is always current.
    /// </summary>
    static class AmigaPd
    {
        public const string Site = "https://www.amigapd.com";
        public const string Donate = "http://www.justgiving.com/amigapd";

        public sealed class Disk
        {
            public bool Assassins { get; set; }
            public string Name { get; set; } = "";
            public string Games { get; set; } = "";
            public string File { get; set; } = "";
            public string Page { get; set; } = "";
            public string Year { get; set; } = "";
            public string About { get; set; } = "";
        }

        /// <summary>The last saved scrape, if any.</summary>
        public static List<Disk> Load(AppSettings s)
        {
            // Any read or parse failure gives an empty list, which makes GetAsync scrape again.
            try { return MiniJson.Deserialize<Store>(File.ReadAllText(FilePath(s)))?.Items ?? new List<Disk>(); }
            catch { return new List<Disk>(); }
        }

        static DateTime Fetched(AppSettings s)
        {
            try { return MiniJson.Deserialize<Store>(File.ReadAllText(FilePath(s)))?.Fetched ?? DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        static string FilePath(AppSettings s) => Path.Combine(s.LibraryFolder, "_new", "amigapd.json");

        /// <summary>The catalogue - from the backup while it is under a week old and
        /// a scrape is not forced, otherwise fresh from the site.</summary>
        public static async Task<List<Disk>> GetAsync(AppSettings s, bool force = false)
        {
            var saved = Load(s);
            // A scrape happens when forced, when there is no backup, or when the backup is 7 days
            // old or more. An unreadable file gives MinValue here, so it always counts as stale.
            if (!force && saved.Count > 0 && DateTime.Now - Fetched(s) < TimeSpan.FromDays(7)) return saved;
            var fresh = new List<Disk>();
            var assassins = await Web.GetStringAsync(Site + "/assassins-disk-downloads.html");
            if (assassins != null)
            {
                // Each disk page is fetched once even when it is linked several times.
                var pages = Regex.Matches(assassins, "href=\"(/assassins-game-disks-[^\"]+\\.html)\"").Cast<Match>()
                                 .Select(m => m.Groups[1].Value).Distinct();
                foreach (var p in pages)
                {
                    var html = await Web.GetStringAsync(Site + p);
                    if (html != null) fresh.AddRange(AssassinsDisks(html, Site + p));
                }
            }
            // the main site - the front page and the recent games page link to
            // the games, and each game has its own page with the file on it
            var known = new List<string>();
            foreach (var page in new[] { "/", "/recent-games.html" })
            {
                var html = await Web.GetStringAsync(Site + page);
                if (html == null) continue;
                known.AddRange(Regex.Matches(html, "href=\"(/[a-z0-9\\-]+\\.html)\"").Cast<Match>()
                                    .Select(m => m.Groups[1].Value));
            }
            // reading each page is how the file is found, so it is done in one go here and kept
            foreach (var p in known.Distinct().Where(p => !Regex.IsMatch(p, "^/(assassins|recent-games|interviews|index)")))
            {
                var html = await Web.GetStringAsync(Site + p);
                if (html == null) continue;
                var d = GamePage(html, Site + p);
                if (d != null) fresh.Add(d);
            }
            // An empty scrape means the site gave nothing usable, so the old list is returned and
            // the backup is left as it was rather than overwritten with nothing.
            if (fresh.Count == 0) return saved;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath(s)));
            File.WriteAllText(FilePath(s), MiniJson.Serialize(new Store { Fetched = DateTime.Now, Items = fresh }));
            return fresh;
        }

        // ---------- the stand-alone games ---------------------------------------
        // plain text out of a page - tags removed, entities decoded, whitespace kept
        static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(
            Regex.Replace(html, @"<(script|style)[\s\S]*?</\1>", ""), "<[^>]+>", " ")).Replace('\u200B', ' ');

        // one game off its own page - none if the page carries no download link
        static Disk GamePage(string html, string page)
        {
            var file = Regex.Match(html, @"href=""(/uploads/[^""]+\.(?:zip|adf|dms|adz|lha|lzx))""", RegexOptions.IgnoreCase);
            if (!file.Success) return null;
            // the title is the page's <title>, without the site name
            var title = WebUtility.HtmlDecode(Regex.Replace(Regex.Match(html, "<title>([^<]*)</title>").Groups[1].Value,
                @"\s*-\s*amigapd\s*$", "", RegexOptions.IgnoreCase)).Trim();
            var year = Regex.Match(title, @"\b(19|20)\d\d\b").Value;
            // Only a year at the very end is removed. "Foo - 1994" gives the name "Foo" and the
            // year "1994", and so does "Foo (1994)".
            var name = Regex.Replace(title, @"\s*[-–—]?\s*\(?\b(19|20)\d\d\b\)?\s*$", "").Trim();
            // "About the Game" then the description; cut where it might run far
            var about = Regex.Match(Regex.Replace(Text(html), @"\s+", " "), @"About the Game\s+(.{0,300})").Groups[1].Value;
            return new Disk
            {
                Name = name, Year = year, File = Site + file.Groups[1].Value, Page = page,
                About = about.Length > 0 ? about.Trim() + "..." : ""
            };
        }

        // one entry per Assassins' disk, with its contents read from the same page
        static IEnumerable<Disk> AssassinsDisks(string html, string page)
        {
            // The lookahead keeps "Assassins Disk NNN" at the start of each block. The text before
            // the first disk has no such head and is dropped below.
            var blocks = Regex.Split(html, @"(?=Assassins Disk \d{3})");
            foreach (var block in blocks)
            {
                var head = Regex.Match(block, @"^Assassins Disk (\d{3})");
                var file = Regex.Match(block, @"href=""(/uploads/[^""]+\.(?:dms|adf|adz|zip))""", RegexOptions.IgnoreCase);
                if (!head.Success || !file.Success) continue;
                var text = Regex.Replace(Text(block), @"\s+", " ");
                // The contents end at an asi file name, at "File Size" or at the end of the block.
                // "Contains: Pong / Tetris File Size" gives "Pong, Tetris" below.
                var contains = Regex.Match(text, @"Contains:\s*(.*?)\s*(?:_?asi\d+\.\w+|File Size|$)", RegexOptions.IgnoreCase)
                                    .Groups[1].Value.Trim();
                yield return new Disk
                {
                    Name = "Assassins Disk " + head.Groups[1].Value,
                    Games = string.Join(", ", contains.Split('/').Select(g => g.Trim()).Where(g => g.Length > 0).ToArray()),
                    File = Site + file.Groups[1].Value, Page = page, Assassins = true
                };
            }
        }

        sealed class Store
        {
            public DateTime Fetched { get; set; }
            public List<Disk> Items { get; set; } = new List<Disk>();
        }

        // ---------- the files themselves live in the games folder's "PD Games" ----
        public static string Folder => Path.Combine(LibraryIndex.GamesFolder, "PD Games");

        /// <summary>
        /// Have looks files up by this name, so changing the naming makes games already downloaded
        /// look missing.
        /// </summary>
        public static string SaveName(Disk d)
        {
            // The extension comes from the URL path, so a query string never reaches the file
            // name.
            var ext = Path.GetExtension(new Uri(d.File).AbsolutePath);
            // "Assassins Disk 012 - Pong, Tetris.dms" or "Foo (1994).adf".
            var stem = d.Assassins && d.Games.Length > 0 ? d.Name + " - " + d.Games
                                                         : d.Name + (d.Year.Length > 0 ? " (" + d.Year + ")" : "");
            stem = Regex.Replace(stem, @"[\\/:*?""<>|]", " ");
            if (stem.Length > 120) stem = stem.Substring(0, 120).Trim();
            return stem + ext;
        }

        public static bool Have(Disk d) => File.Exists(Path.Combine(Folder, SaveName(d)));

        /// <summary>Downloads the file into the PD games folder and returns its path.</summary>
        public static async Task<string> DownloadAsync(Disk d)
        {
            Directory.CreateDirectory(Folder);
            var dest = Path.Combine(Folder, SaveName(d));
            if (!await Web.TryDownloadAsync(d.File, dest)) throw new IOException("amigapd.com did not answer - try again later.");
            return dest;
        }
    }
}
