using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AmigaWinLauncher {
    /// <summary>What's new on the scene - every twelve hours or so the launcher asks
    /// the news sites for the Amiga releases of the moment and keeps a small picture
    /// of each.</summary>
    internal static class NewReleases {
        public sealed class Item {
            public bool Demo { get; set; }
            public string Title { get; set; } = "";
            public string Source { get; set; } = "";
            public string Page { get; set; } = "";
            public string Download { get; set; } = "";
            public string Image { get; set; } = "";
            public string Price { get; set; } = "";
            public string Date { get; set; } = "";
            public string About { get; set; } = "";
            public string News { get; set; } = "";
            public string Local { get; set; } = "";
        }

        private static string Dir(AppSettings s) { return Path.Combine(s.LibraryFolder, "_new"); }
        private static string FilePath(AppSettings s) { return Path.Combine(Dir(s), "releases.json"); }

        /// <summary>
        /// The file name depends only on the image URL, so a changed URL gets a new picture file.
        /// </summary>
        public static string ImageFile(AppSettings s, Item i) {
            return Path.Combine(Dir(s), "img",
                Compat.Hex(Compat.Sha1(System.Text.Encoding.UTF8.GetBytes(i.Image))).Substring(0, 12) + ".jpg");
        }

        public static List<Item> Load(AppSettings s) {
            try {
                var store = MiniJson.Deserialize<Store>(File.ReadAllText(FilePath(s)));
                var items = store == null ? new List<Item>() : store.Items;
                // Items whose Source is "Indie Retro News" are never returned, so RefreshAsync
                // drops them from the file. A missing or unreadable file gives an empty list.
                return items.FindAll(i => i.Source != "Indie Retro News");
            } catch { return new List<Item>(); }
        }
        public static DateTime Fetched(AppSettings s) {
            try { var st = MiniJson.Deserialize<Store>(File.ReadAllText(FilePath(s))); return st == null ? DateTime.MinValue : st.Fetched; }
            catch { return DateTime.MinValue; }
        }
        /// <summary>
        /// With no file, Fetched is DateTime.MinValue, so a refresh is always due.
        /// </summary>
        public static bool Due(AppSettings s) { return DateTime.Now - Fetched(s) > TimeSpan.FromHours(12); }

        /// <summary>Asks the news sites, keeps the newest 200 items and fetches the
        /// pictures of the new ones; returns how many items are kept.</summary>
        public static async Task<int> RefreshAsync(AppSettings s) {
            var found = new List<Item>();
            foreach (string tag in ItchTags) {
                string xml = await Web.GetStringAsync("https://itch.io/games/newest/tag-" + tag + ".xml");
                if (xml != null) found.AddRange(NewReleases.Itch(xml, tag == "amiga"));
            }
            string aminetXml = await Web.GetStringAsync("https://aminet.net/feed");
            if (aminetXml != null) found.AddRange(Aminet(aminetXml));
            // the Amiga section of Indie Retro News - and the download page each
            // of its stories links out to
            string irnXml = await Web.GetStringAsync("https://www.indieretronews.com/feeds/posts/default/-/Amiga?alt=rss&max-results=40");
            if (irnXml != null) {
                // The kept list is passed so articles seen before skip the page request in
                // SourceOf.
                found.AddRange(await IndieRetroNews(irnXml, Load(s)));
            }
            // Pouët is the world's demoparty archive - each entry is followed to its
            // API record for the file behind it.
            foreach (string platform in new[] { "Amiga%20OCS%2FECS", "Amiga%20AGA" }) {
                string rss = await Web.GetStringAsync(
                    "https://www.pouet.net/export/lastprodsreleased.rss.php?platform=" + platform + "&howmany=25");
                if (rss != null) found.AddRange(await Pouet(rss));
            }
            // the catalogue of scene disks, each with a direct file - those from 2000 on
            try {
                foreach (var d in await AmigaPd.GetAsync(s, false)) {
                    // An unparsable year gives 0, which fails the 2000 test.
                    int.TryParse(d.Year, out int yr);
                    if (!d.Assassins && yr >= 2000) found.Add(new Item {
                        Title = d.Name, Source = "amigapd.com", Page = d.Page,
                        Download = d.File, Price = "Free", Date = d.Year + "-01-01", About = d.About
                    });
                }
            } catch { }
            // every news site the user has listed - one feed, page or file each
            var newsSites = s.NewsSites ?? new List<NewsSite>();
            foreach (var site in newsSites) {
                try { found.AddRange(await NewsFeeds.ReadAsync(site)); }
                catch (Exception ex) { Log.Write("news site " + site.Url + ": " + ex.Message); }
            }
            // Only a refresh where every source came back empty throws. The file is then left
            // unwritten, so Fetched stays old and Due stays true.
            if (found.Count == 0) throw new IOException("None of the sites answered - is the PC online?");

            // the new ones and the ones kept before, newest first, one per name
            var kept = Load(s);
            var all = new List<Item>(found); all.AddRange(kept);
            var seen = new List<Item>();
            // The "d:"/"g:" prefix keeps a demo and a game with the same title key apart.
            foreach (var g in all.GroupBy(i => (i.Demo ? "d:" : "g:") + LibraryEntry.TitleKey(i.Title))) {
                // OrderBy is stable, so on a tie the item from "found" beats a kept one. The
                // chosen item is changed in place, taking the first picture, price and download
                // path any other item of its group has.
                var best = g.OrderByDescending(i => i.Download.Length > 0).ThenByDescending(i => i.Source == "itch.io").First();
                if (best.Image.Length == 0)
                    best.Image = g.Select(i => i.Image).FirstOrDefault(x => x.Length > 0) ?? "";
                if (best.Price.Length == 0)
                    best.Price = g.Select(i => i.Price).FirstOrDefault(x => x.Length > 0) ?? "";
                if (best.Local.Length == 0)
                    best.Local = g.Select(i => i.Local).FirstOrDefault(x => x.Length > 0) ?? "";
                seen.Add(best);
            }
            // Dates are "yyyy-MM-dd" text, so an ordinal sort is date order. Items whose date
            // failed to parse carry "" and sort last, so they are the first cut past 200.
            seen = seen.OrderByDescending(i => i.Date, StringComparer.Ordinal).Take(200).ToList();

            // pictures - only the ones we do not have yet
            Directory.CreateDirectory(Path.Combine(Dir(s), "img"));
            // Only missing pictures are fetched. Failures are ignored, and the picture is tried
            // again on the next refresh.
            foreach (var i in seen)
                if (i.Image.Length > 0 && !File.Exists(ImageFile(s, i)))
                    try { await Web.TryDownloadAsync(i.Image, ImageFile(s, i)); } catch { }
            // Fetched is stamped only here, after a refresh that found something.
            File.WriteAllText(FilePath(s), MiniJson.Serialize(new Store { Fetched = DateTime.Now, Items = seen }));
            return seen.Count;
        }

        private sealed class Store {
            public DateTime Fetched { get; set; }
            public List<Item> Items { get; set; } = new List<Item>();
        }

        private static readonly string[] ItchTags = { "amiga-500", "amiga-1200", "amiga-aga", "amiga-ocs", "whdload", "adf", "amiga" };

        /// <summary>itch's newest-first feed mixes in emulators and builds for other
        /// machines. Items of the plain "amiga" tag also need an Amiga word in their
        /// name or text.</summary>
        private static IEnumerable<Item> Itch(string xml, bool strict) {
            foreach (var block in Items(xml)) {
                string name = block.Child("plainTitle"), desc = Regex.Replace(block.Child("description"), "<[^>]+>", " ").Trim();
                // Emulators and ports are dropped by name. Only items from the plain "amiga" tag
                // must also name an Amiga word.
                if (Regex.IsMatch(name, @"\b(uae\w*|emulator|ps3|psp|vita|android|morphos|os4|aros)\b", RegexOptions.IgnoreCase)
                    || (strict && !Regex.IsMatch(name + " " + desc, @"\b(amiga|a500|a1200|a600|aga|ocs|ecs|adf|whdload|68000|68020)\b", RegexOptions.IgnoreCase)))
                    continue;
                string price = block.Child("price");
                yield return new Item {
                    Title = name, Source = "itch.io", Page = block.Child("link"), Image = block.Child("imageurl"),
                    Date = Day(block.Child("pubDate")),
                    Price = price == "" ? "" : price.StartsWith("$0.00") || price == "0" ? "Free" : price,
                    About = desc
                };
            }
        }

        /// <summary>Aminet's update feed; only its game directories are read, without
        /// patches, hints and data, and builds for other systems are left out.</summary>
        private static IEnumerable<Item> Aminet(string xml) {
            foreach (var block in Items(xml)) {
                string name = block.Child("title");
                // Aminet titles look like "FooBar_2.lha (game/shoot)": group 1 is the archive name
                // and group 2 the directory.
                var m = Regex.Match(name, @"^(\S+)\s+\((game/[a-z0-9]+)\)$");
                if (!m.Success || m.Groups[2].Value is "game/patch" or "game/hint" or "game/data"
                    || Regex.IsMatch(m.Groups[1].Value, @"([-_.](mos|morphos|os4|aros|i386|ppc|x86|arm))[^/]*\.lha$", RegexOptions.IgnoreCase)) continue;
                yield return new Item {
                    // the archive's name, with "_" and joined words turned into spaces
                    Title = Regex.Replace(Path.GetFileNameWithoutExtension(m.Groups[1].Value).Replace('_', ' '), @"(?<=[a-z])(?=[A-Z0-9])|(?<=[A-Z])(?=[A-Z][a-z])", " "), Source = "Aminet",
                    Page = block.Child("link"), Download = "https://aminet.net/" + m.Groups[2].Value + "/" + m.Groups[1].Value,
                    Price = "Free", Date = Day(block.Child("pubDate")), About = block.Child("description")
                };
            }
        }

        /// <summary>Indie Retro News' Amiga posts, each followed to the page it links
        /// to. News already kept needs no second request to identify its source.</summary>
        private static async Task<List<Item>> IndieRetroNews(string xml, List<Item> known) {
            var found = new List<Item>();
            foreach (var block in Items(xml)) {
                string title = block.Child("title");
                if (!Regex.IsMatch(title, "amiga", RegexOptions.IgnoreCase)) continue;
                string article = block.Child("link");
                // The title is cut at the first spaced "-", ":" or "–", so "Foo - out now on
                // Amiga" becomes "Foo". Anything of two characters or less falls back to the whole
                // title.
                string name = Regex.Replace(title, @"\s+[-:–]\s+.*$", "").Trim();
                if (name.Length <= 2) name = title;
                // media:thumbnail carries its URL in an attribute, which Child cannot read, so the
                // raw block is searched.
                string image = Regex.Match(block.Block, @"<media:thumbnail[^>]*url=""([^""]+)""").Groups[1].Value;
                var ki = known.Find(k => k.News == article);
                // A kept item gives its source back: file items keep it in Download (Page is the
                // article), and other items keep it in Page.
                string source = ki != null ? (ki.Download.Length > 0 ? ki.Download : ki.Page) : await SourceOf(article);
                if (source.Length == 0) continue;
                string host = new Uri(source).Host.Replace("www.", "");
                // The archive and disk-image check allows a query string after the extension.
                bool file = Regex.IsMatch(source, @"\.(zip|lha|lzh|lzx|adf|adz|dms)(\?.*)?$", RegexOptions.IgnoreCase);
                found.Add(new Item {
                    Title = name, Source = host.EndsWith("itch.io") ? "itch.io" : host,
                    News = article, Page = file ? article : source, Download = file ? source : "",
                    Image = image,
                    Date = Day(block.Child("pubDate")), About = title, Price = file ? "Free" : ""
                });
            }
            return found;
        }

        /// <summary>The link a news post gives for its release - from the "Links"
        /// part of the post, or "" when there is none.</summary>
        private static async Task<string> SourceOf(string article) {
            string page = await Web.GetStringAsync(article);
            if (page == null) return "";
            var mb = Regex.Match(page, @"class=['""]post-body");
            int from = mb.Success ? mb.Index : -1;
            int to = from < 0 ? -1 : page.IndexOf("post-footer", from, StringComparison.Ordinal);
            if (from < 0 || to < 0) return "";
            string body = page.Substring(from, to - from);
            // The last "Links" in the post body is used, and only anchors after it are considered.
            int links = body.LastIndexOf("Links", StringComparison.OrdinalIgnoreCase);
            if (links < 0) return "";
            var anchors = Regex.Matches(body.Substring(links), @"<a[^>]+href=""(https?://[^""]+)""[^>]*>(.*?)</a>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Cast<Match>().Select(m => (Url: WebUtility.HtmlDecode(m.Groups[1].Value),
                    Text: Regex.Replace(WebUtility.HtmlDecode(m.Groups[2].Value), "<[^>]+>", "").Trim()))
                .Where(a => !Regex.IsMatch(a.Url, @"indieretronews\.com|blogger\.|googleusercontent|blogspot\.|youtube\.com|youtu\.be|facebook\.|twitter\.|x\.com/|patreon\.|paypal\.", RegexOptions.IgnoreCase))
                .ToList();
            // Link preference: text saying "download", then an itch.io URL, then other wording,
            // then any remaining link.
            return FirstUrl(x => Regex.IsMatch(x.Text, @"download", RegexOptions.IgnoreCase))
                ?? FirstUrl(x => Regex.IsMatch(x.Url, @"itch\.io", RegexOptions.IgnoreCase))
                ?? FirstUrl(x => Regex.IsMatch(x.Text, @"source|site|page|get|buy|play", RegexOptions.IgnoreCase))
                ?? FirstUrl(_ => true)
                ?? "";

            // the first link that matches
            string FirstUrl(Func<(string Url, string Text), bool> ok)
                => anchors.Where(ok).Select(x => x.Url).FirstOrDefault();
        }

        /// <summary>The latest Amiga prods on Pouët; each one's API record is read for
        /// its download, which is kept only when it is an archive or disk image.</summary>
        private static async Task<List<Item>> Pouet(string xml) {
            var found = new List<Item>();
            foreach (var block in Items(xml)) {
                string id = Regex.Match(block.Child("link"), @"which=(\d+)").Groups[1].Value;
                if (id.Length == 0) continue;
                string record = "";
                string json = await Web.GetStringAsync("https://api.pouet.net/v1/prod/?id=" + id);
                // The JSON escapes "/" as "\/", so it is unescaped before the extension test.
                if (json != null) record = Regex.Match(json, "\"download\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value.Replace("\\/", "/");
                found.Add(new Item {
                    Title = block.Child("pouet:title") + " (" + block.Child("pouet:group") + ")",
                    Source = "Pouët", Page = block.Child("link"), Demo = true,
                    Download = Regex.IsMatch(record, @"\.(zip|lha|lzh|adf|dms|adz)$", RegexOptions.IgnoreCase) ? record : "",
                    Image = Regex.Match(block.Block, "<enclosure url=\"([^\"]+)\"").Groups[1].Value,
                    Price = "Free", Date = Day(block.Child("pubDate")),
                    About = block.Child("pouet:type") + ", " + block.Child("pouet:platform") + (block.Child("pouet:party").Length > 0 ? ", " + block.Child("pouet:party") : "")
                });
            }
            return found;
        }

        /// <summary>Downloads what the scene is giving away - the game or the demo
        /// itself - into the library, filed where the launcher looks for it, and marks
        /// the matching list entry with the local path. Returns that path.</summary>
        public static async Task<string> DownloadAsync(AppSettings s, Item i) {
            string folder = Path.Combine(LibraryIndex.GamesFolder, i.Demo ? "Demos" : "New Games");
            Directory.CreateDirectory(folder);
            // The extension comes from the URL path. A URL with no extension gives a file with
            // none.
            string ext = Path.GetExtension(Uri.UnescapeDataString(new Uri(i.Download).AbsolutePath));
            // Characters Windows forbids in file names become spaces, and the name is capped at
            // 100 characters.
            string name = Regex.Replace(i.Title, @"[\\/:*?""<>|]", " ").Trim();
            if (name.Length > 100) name = name.Substring(0, 100).Trim();
            string target = Path.Combine(folder, name + ext);
            if (!await Web.TryDownloadAnyAsync(i.Download, target))
                throw new IOException("the site sent no file (it may have moved) - its page has the links");
            try {
                var store = MiniJson.Deserialize<Store>(File.ReadAllText(FilePath(s))) ?? new Store();
                // Every stored entry with the same page and title is marked. If the store cannot
                // be updated, the download still counts.
                foreach (var k in store.Items.FindAll(x => x.Page == i.Page && x.Title == i.Title))
                    k.Local = Portable.Store(target);
                File.WriteAllText(FilePath(s), MiniJson.Serialize(store));
            } catch { }
            return i.Local = Portable.Store(target);
        }

        /// <summary>Whether a new release is one already in the library - the same
        /// title, or a file the library already holds as its own.</summary>
        public static bool IsThis(Item r, LibraryEntry e) {
            if (LibraryEntry.TitleKey(e.Title) == LibraryEntry.TitleKey(r.Title)) return true;
            string local = r.Local.Length > 0 ? Portable.Resolve(r.Local) : "";
            string remote = "";
            // The Uri constructor throws on a relative or malformed URL, which leaves remote
            // empty.
            try { if (r.Download.Length > 0) remote = Uri.UnescapeDataString(Path.GetFileName(new Uri(r.Download).AbsolutePath)); } catch { }
            // && binds tighter than ||, so a match on the local path or on the remote file name is
            // enough.
            return e.Sources.Any(src => local.Length > 0 && src.Equals(local, StringComparison.OrdinalIgnoreCase)
                || remote.Length > 0 && Path.GetFileName(src).Equals(remote, StringComparison.OrdinalIgnoreCase));
        }

        private static string Day(string rfc) {
            return DateTime.TryParse(rfc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d.ToString("yyyy-MM-dd") : "";
        }

        /// <summary>The item blocks of an RSS document, each read by child-tag name.</summary>
        private static IEnumerable<(string Block, Func<string, string> Child)> Items(string xml) {
            // The regex is non-greedy, so each <item> ends at its first </item>. Child reads the
            // first child with the given tag name, or "" when there is none.
            foreach (Match item in Regex.Matches(xml, "<item>(.*?)</item>", RegexOptions.Singleline)) {
                string block = item.Groups[1].Value;
                yield return (block, name => {
                    // The name is escaped so "pouet:title" matches literally. Attributes need
                    // leading whitespace, so "<title>" never matches "<titleX>".
                    Match m = Regex.Match(block, "<" + Regex.Escape(name) + @"(?:\s[^>]*)?>(.*?)</" + Regex.Escape(name) + ">", RegexOptions.Singleline);
                    // CDATA markers are stripped only at the very start and end of the content.
                    return WebUtility.HtmlDecode(Regex.Replace(m.Success ? m.Groups[1].Value : "", @"^<!\[CDATA\[|\]\]>$", "")).Trim();
                });
            }
        }
    }
}
