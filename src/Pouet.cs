using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AmigaWinLauncher
{
    /// pouet.net and its demo archive - listing and searching Amiga productions, with who made
    /// them, the party they were released at and the year, and fetching the file.
    /// A listing or search the site does not answer throws an IOException.  Downloaded files
    /// are saved under a sanitised version of the production's name, never under a name taken
    /// from the download itself.
    internal static class Pouet
    {
        /// Decodes pouet's HTML to plain text.
        private static string Clean(string s)
        {
            // Tags are stripped before entities are decoded, so an encoded "<" in a name survives
            // as text.
            return WebUtility.HtmlDecode(Regex.Replace(s, @"<[^>]+>", "")).Trim();
        }

        /// One production as pouet lists it.
        public sealed class Prod
        {
            /// The page on pouet.net itself.
            public string Page { get { return "https://www.pouet.net/prod.php?which=" + Id; } }

            public string Id = "";
            public string Name = "";
            public string Group = "";
            public string Type = "";
            public string Year = "";
            public string Party = "";
            public string Platform = "";
            public string Thumbs = "";
        }

        /// A page of Amiga OCS/ECS and AGA productions from pouet's listing, most thumbs up first.
        /// Only demos, intros, musicdisks and slideshows unless anyType is set.
        public static async Task<List<Prod>> TopAsync(int page, bool anyType = false)
        {
            // "%5B%5D" is an encoded "[]", which makes each type a repeated array parameter. With
            // anyType no type filter is sent.
            string q = anyType ? "" : "&type%5B%5D=demo&type%5B%5D=intro&type%5B%5D=64k&type%5B%5D=40k"
                + "&type%5B%5D=4k&type%5B%5D=musicdisk&type%5B%5D=slideshow";
            string url = "https://www.pouet.net/prodlist.php?platform%5B%5D=Amiga+OCS%2FECS"
                + "&platform%5B%5D=Amiga+AGA" + q + "&order=thumbup&page=" + page;
            string html = await Web.GetStringAsync(url);
            // A null reply becomes an IOException, while a reply with no matching rows gives an
            // empty list.
            if (html == null) throw new IOException("pouet.net did not answer.");
            var list = new List<Prod>();

            // One table row at a time; rows without a production link are skipped.
            foreach (string row in Regex.Split(html, "<tr>").Where(r => r.Contains("prod.php?which=")))
            {
                // The id and the name are in the same link.
                Match m = Regex.Match(row, @"prod\.php\?which=(\d+)'>([^<]*)</a>");
                // A row that links a production but not in this form is skipped rather than
                // half-filled.
                if (!m.Success) continue;
                // The year is the first four-digit run in the first date cell, or empty when there
                // is none.
                var dates = Regex.Matches(row, @"<td class='date'>([^<]*)</td>").Cast<Match>()
                    .Select(x => x.Groups[1].Value).ToList();
                list.Add(new Prod
                {
                    Id = m.Groups[1].Value,
                    Name = Clean(m.Groups[2].Value),
                    Group = string.Join(" & ", Regex.Matches(row, @"href='groups\.php\?which=\d+'>([^<]*)</a>")
                        .Cast<Match>().Select(x => Clean(x.Groups[1].Value)).ToArray()),
                    Type = Regex.Match(row, @"class='typei type_[^']*' title='([^']*)'").Groups[1].Value,
                    Year = dates.Count > 0 ? Regex.Match(dates[0], @"\d{4}").Value : "",
                    Party = Clean(Regex.Match(row, @"<td>\s*(\d+<span class='ordinal'>[^<]*</span>\s*at\s*<a[^>]*>[^<]*</a>)")
                        .Groups[1].Value),
                    Platform = string.Join(", ", Regex.Matches(row, @"class='platformi os_amiga[^']*' title='([^']*)'")
                        .Cast<Match>().Select(x => x.Groups[1].Value).ToArray()),
                    Thumbs = Regex.Match(row, @"<td class='votes'>(\d+)</td>").Groups[1].Value
                });
            }

            return list;
        }

        /// Searches pouet's productions through its JSON API and keeps those released on an
        /// Amiga platform.
        public static async Task<List<Prod>> SearchAsync(string query)
        {
            // The query is escaped, so spaces and "&" cannot break the URL. A null query throws.
            string url = "https://api.pouet.net/v1/search/prod/?q=" + Uri.EscapeDataString(query);
            string json = await Web.GetStringAsync(url);
            if (json == null) throw new IOException("pouet.net did not answer.");
            var list = new List<Prod>();
            var root = MiniJson.Parse(json) as Dictionary<string, object>;
            // "results" is an object whose keys are ignored; only its values are read. A reply
            // without it gives an empty list.
            var results = root == null ? null : Get(root, "results") as Dictionary<string, object>;
            if (results == null) return list;
            foreach (var r in results.Values.OfType<Dictionary<string, object>>())
            {
                // Platforms arrive as an object of objects, but groups arrive as a list.
                var plats = Get(r, "platforms") as Dictionary<string, object>;
                var platforms = plats == null ? new List<string>()
                    : plats.Values.OfType<Dictionary<string, object>>()
                        .Select(x => Str(x, "name")).Where(n => n.StartsWith("Amiga")).ToList();
                // Productions on no Amiga platform are dropped.
                if (platforms.Count == 0) continue;
                var groups = Get(r, "groups") as List<object>;
                var groupNames = groups == null ? new string[0]
                    : groups.OfType<Dictionary<string, object>>().Select(g => Str(g, "name")).ToArray();
                // releaseDate starts with the year
                string date = Str(r, "releaseDate");
                list.Add(new Prod
                {
                    Id = Str(r, "id"),
                    Name = Str(r, "name"),
                    Type = Str(r, "type"),
                    Year = date.Length >= 4 ? date.Substring(0, 4) : "",
                    Platform = string.Join(", ", platforms.ToArray()),
                    Group = string.Join(" & ", groupNames)
                });
            }
            return list;
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A missing or null value gives "". Invariant formatting keeps a numeric id such as
            // 12345 free of separators.
            return d.TryGetValue(key, out v) && v != null
                ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";
        }

        /// The download link behind a production, with scene.org's /view/ pages turned into
        /// their /get/ links.  Empty when the link is not an archive or disk image.
        public static async Task<string> FileFor(Prod p)
        {
            string json = await Web.GetStringAsync("https://api.pouet.net/v1/prod/?id=" + p.Id);
            // A null reply is parsed as empty text, so the result is "" rather than an exception.
            var root = MiniJson.Parse(json ?? "") as Dictionary<string, object>;
            var prod = root == null ? null : Get(root, "prod") as Dictionary<string, object>;
            string url = prod == null ? "" : Str(prod, "download");
            url = Regex.Replace(url, @"^https?://files\.scene\.org/view/", "https://files.scene.org/get/",
                RegexOptions.IgnoreCase);
            // A query after the extension is allowed, as in "b.zip?dl=1".
            return Regex.IsMatch(url, @"\.(zip|lha|lzh|lzx|adf|adz|dms)(\?.*)?$", RegexOptions.IgnoreCase)
                ? url : "";
        }

        /// Where fetched demos go.
        public static string Folder { get { return Path.Combine(LibraryIndex.GamesFolder, "Demos"); } }

        /// The file name for a download: the production's name with its group and year, made safe
        /// for a file name and capped at 120 characters, plus the extension of the download.
        public static string SaveName(Prod p, string url)
        {
            // The extension comes from the URL path only, so a query string never reaches the file
            // name.
            string ext = Path.GetExtension(new Uri(url).AbsolutePath);
            // Example: name "A/B", group "X", year "1994" gives "A B (X) (1994)".
            string s = Regex.Replace(p.Name
                + (p.Group.Length > 0 ? " (" + p.Group + ")" : "")
                + (p.Year.Length > 0 ? " (" + p.Year + ")" : ""), @"[\\/:*?""<>|]", " ");
            // The 120-character cap covers the name part only; the extension is added after it.
            return (s.Length > 120 ? s.Substring(0, 120).Trim() : s) + ext;
        }

        /// Whether a file for this production is already in the Demos folder, found by the start of
        /// the name SaveName() gives it.
        public static bool Have(Prod p)
        {
            // The year is left out of the prefix, so a file matches whether or not a year was
            // saved in its name. The prefix is made safe and capped as SaveName does.
            string prefix = Regex.Replace(p.Name
                        + (p.Group.Length > 0 ? " (" + p.Group + ")" : ""), @"[\\/:*?""<>|]", " ");
            if (prefix.Length > 120) prefix = prefix.Substring(0, 120).Trim();
            return Directory.Exists(Folder) && Directory.GetFiles(Folder)
                .Any(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// Downloads the production's file into <see cref="Folder"/> under <see cref="SaveName"/>.
        /// Returns null when there is no file to fetch, otherwise the saved path.
        public static async Task<string> DownloadAsync(Prod p)
        {
            string url = await FileFor(p);
            // No usable link returns null before the folder is created.
            if (url.Length == 0) return null;
            Directory.CreateDirectory(Folder);
            string saved = Path.Combine(Folder, SaveName(p, url));
            if (!await Web.TryDownloadAnyAsync(url, saved))
                throw new IOException("the site sent no file - its Pouët page has the links");
            return saved;
        }
    }
}
