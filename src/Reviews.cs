using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AmigaWinLauncher;

/// <summary>
/// Magazine reviews and scores scraped from amr.abime.net, scores kept as printed.
/// Cached as reviews.json in the same folder as the rest of the art.
/// </summary>
internal static class Reviews
{
    public sealed class Review
    {
        public string Magazine { get; set; } = "";
        public string Score { get; set; } = "";   // "78%" / "8/10" / "4/5" as printed
        public string Url { get; set; } = "";
        public string Reviewer { get; set; } = ""; // the scorer, when the archive has one
    }

    private sealed class Store
    {
        public DateTime Fetched { get; set; }
        public List<Review> Items { get; set; } = new();
    }

    private static string FilePath(AppSettings s, string title) => Path.Combine(ArtService.Folder(s, title), "reviews.json");

    public static List<Review>? Cached(AppSettings s, string title)
    {
        try
        {
            var store = MiniJson.Deserialize<Store>(File.ReadAllText(FilePath(s, title)));
            // A fetch that failed is stored with DateTime.MinValue, so it is always older than 30
            // days and the next lookup misses the cache and fetches again.
            return store != null && DateTime.Now - store.Fetched < TimeSpan.FromDays(30) ? store.Items : null;
        }
        catch { return null; }
    }

    /// <summary>Finds the reviews for a game by its search name — the title with parenthesised/bracketed tags, chipset and
    /// platform tags, version numbers and any subtitle after a colon stripped. Only entries whose name matches exactly are kept.</summary>
    public static async Task<List<Review>> FetchAsync(AppSettings s, string title)
    {
        // For example "Lotus III v1.2 (AGA)" searches as "Lotus III"; a subtitle after a colon is
        // dropped as well.
        var search = Regex.Replace(title, @"\(.*?\)|\[.*?\]|\b(AGA|CD32|CD³²|CDTV|ECS|OCS|v\d[\d.]*)\b|:.*$", "").Trim();
        var html = await Web.GetStringAsync($"https://amr.abime.net/amr_search.php?search={Uri.EscapeDataString(search)}&mag_id=0&action=Find");
        var list = new List<Review>();
        if (html != null)
        {
            // Spaces are removed on both sides, so "Lotus III" and "LotusIII" compare as equal
            // after normalising.
            var needle = GameSearch.Normalize(search).Replace(" ", "");
            foreach (Match m in Regex.Matches(html, @"<tr[^>]*>\s*<td><a href=""/review_(\d+)"">([^<]*)</a>(.*?)</tr>", RegexOptions.Singleline))
            {
                if (GameSearch.Normalize(WebUtility.HtmlDecode(m.Groups[2].Value)).Replace(" ", "") != needle)
                    continue;  // exact search name only
                var rest = m.Groups[3].Value;
                // Platform, when the entry names one — it must be an Amiga one, which excludes reviews of other machines the search also hits
                var plat = Regex.Match(rest, @"^[^<]*<font[^>]*>([^<]*)</font>").Groups[1].Value.Trim();
                // An entry that names no platform is kept.
                if (plat.Length > 0 && !Regex.IsMatch(plat, @"amiga|cd32|cdtv|aga", RegexOptions.IgnoreCase))
                    continue;
                // Score cell (% / 10 / 5 …) and the issue link that names the magazine
                var cells = Regex.Matches(rest, @"<td[^>]*>(.*?)</td>", RegexOptions.Singleline)
                                 .Cast<Match>().Select(cm => WebUtility.HtmlDecode(Regex.Replace(cm.Groups[1].Value.Replace("<br />", ", "), "<[^>]+>", "")).Trim()).ToList();
                // The first cell is never taken as the score; the first later cell that starts
                // with a number and then % or /n is.
                var score = cells.Skip(1).FirstOrDefault(c => Regex.IsMatch(c, @"^\d+(\.\d+)?\s*(%|/\d+)")) ?? "";
                var mag = Regex.Match(rest, @"href=""/issue_\d+"">([^<]*)</a>").Groups[1].Value;
                // The reviewer is the third-to-last cell, when there are enough cells
                var reviewer = cells.Count > 4 ? cells[cells.Count - 3] : "";
                // The score keeps the magazine's own scale ("4.5/5", "3.3/10", "88%"…), only the spaces are dropped
                list.Add(new Review
                {
                    Magazine = WebUtility.HtmlDecode(mag),
                    Score = Regex.Match(score, @"^[\d.]+\s*(%|/\d+)").Value.Replace(" ", ""),
                    Url = $"https://amr.abime.net/review_{m.Groups[1].Value}",
                    Reviewer = reviewer,
                });
            }
        }
        try
        {
            Directory.CreateDirectory(ArtService.Folder(s, title));
            // A successful fetch is cached for 30 days even when it finds nothing.
            File.WriteAllText(FilePath(s, title), MiniJson.Serialize(new Store { Fetched = html != null ? DateTime.Now : DateTime.MinValue, Items = list }));
        }
        catch { }
        return list;
    }

    public static string Text(Review r) => r.Magazine + (r.Score.Length > 0 ? "   -   " + r.Score : "") + (r.Reviewer.Length > 0 ? "   (" + r.Reviewer + ")" : "");

    /// <summary>The average of whatever reviews score in percent (65% · 88% · 52% → "68%"); empty when none are percentage-scored.</summary>
    public static string Average(List<Review> list)
    {
        // Only whole-number percentages count, so "4/5" and "88.5%" are left out.
        var pcts = list.Select(r => Regex.Match(r.Score, @"^(\d+)%$")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // Math.Round rounds a midpoint to the even number: 66.5 gives "66%", 67.5 gives "68%".
        return pcts.Count > 0 ? $"{(int)Math.Round(pcts.Average())}%" : "";
    }
}
