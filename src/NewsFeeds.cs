namespace AmigaWinLauncher;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
// Pulls a community site's recent posts out of its own RSS/Atom feed and turns
// them into release items for the launcher.
static class NewsFeeds
{
    static readonly string[] Downloadable = [".lha", ".lzx", ".adf", ".adz", ".dms", ".zip", ".hdf", ".ipf"];
    // Fetch and normalise a feed into Items; follows an HTML page's advertised feed
    // link when the url is a page rather than RSS/Atom XML.
    public static async Task<List<NewReleases.Item>> ReadAsync(NewsSite site)
    {
        var feed = await FeedAsync(site.Url);
        // Parse is lazy, so entries after the fortieth are never parsed; untitled posts are
        // skipped and do not count toward the forty.
        return feed.text is null ? [] : Parse(feed.text, site).Take(40).ToList();
    }
    // Text of the url plus the url it resolved to (the advertised feed link when the
    // url was an HTML page).
    public static async Task<(string text, string page)> FeedAsync(string url)
    {
        var text = await Web.GetStringAsync(url);
        if (text is null) return (null, url);
        if (IsFeed(text)) return (text, url);
        var link = Regex.Match(Regex.Match(text, @"<link\b[^>]*type=[""']application/(?:rss|atom)\+xml[""'][^>]*>", RegexOptions.IgnoreCase).Value, @"href=[""']([^""']+)",
            RegexOptions.IgnoreCase).Groups[1].Value;
        if (link.Length == 0) return (null, url);
        // The advertised href may be relative and entity-encoded (&amp;), so it is decoded and
        // resolved against the page url. Only one hop is followed.
        var linkPage = new Uri(new Uri(url), WebUtility.HtmlDecode(link)).ToString();
        return await Web.GetStringAsync(linkPage) is { } linkText && IsFeed(linkText) ? (linkText, linkPage) : (null, url);
    }
    static bool IsFeed(string text) => Regex.IsMatch(text, @"<(rss|feed|rdf:RDF)\b", RegexOptions.IgnoreCase);
    // Bare host of an absolute url, without a leading "www."; the url itself otherwise.
    public static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u)
        ? Regex.Replace(u.Host, @"^www\.", "") : url;
    // Yields each post in document order — no full List<Item> is materialised.
    static IEnumerable<NewReleases.Item> Parse(string xml, NewsSite site)
    {
        var source = site.Name.Length > 0 ? site.Name : HostOf(site.Url);
        // Any <item> means RSS (RDF feeds also use <item>); otherwise <entry> blocks are read as
        // Atom.
        var atom = !Regex.IsMatch(xml, @"<item[\s>]", RegexOptions.IgnoreCase);
        foreach (Match block in Regex.Matches(xml, atom ? @"<entry\b[^>]*>(.*?)</entry>" : @"<item\b[^>]*>(.*?)</item>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            var item = block.Groups[1].Value;
            var title = Text(Tag(item, "title"));
            if (title.Length == 0) continue;
            // A site's syndication may be RSS or Atom: Atom links live in an href=
            // attribute and its dates in <updated>, not the RSS <link>/<pubDate>
            // text children.
            var link = atom
                ? (Attr(item, @"<link\b[^>]*rel=[""']alternate[""'][^>]*>", "href") is { Length: > 0 } alternate
                    ? alternate : Attr(item, @"<link\b[^>]*>", "href"))
                : Tag(item, "link").Trim();
            var day = Day(Tag(item, "pubDate"));
            if (day is not { Length: > 0 }) day = Day(Tag(item, "updated"));
            if (day is not { Length: > 0 }) day = Day(Tag(item, "published"));
            if (day is not { Length: > 0 }) day = Day(Tag(item, "dc:date"));
            var body = Tag(item, "description");
            if (body is not { Length: > 0 }) body = Tag(item, "summary");
            if (body is not { Length: > 0 }) body = Tag(item, "content");
            // A download is kept only when a known extension ends the url or comes before a query,
            // so "game.adf?dl=1" counts and "game.adf.html" does not.
            var enclosure = Attr(item, @"<enclosure\b[^>]*>", "url");
            var image = Attr(item, @"<media:(?:thumbnail|content)\b[^>]*>", "url") is { Length: > 0 } media ? media
                : Regex.Match(body, @"<img\b[^>]*src=[""']([^""']+)", RegexOptions.IgnoreCase).Groups[1].Value;
            var about = Text(body);
            // About is capped at 400 characters: 397 kept plus "...".
            yield return new NewReleases.Item
            {
                Title = title,
                Source = source,
                Page = link,
                Demo = site.Demos,
                Download = Downloadable.Any(x => Regex.IsMatch(enclosure, Regex.Escape(x) + @"(\?|$)", RegexOptions.IgnoreCase))
                    ? enclosure : "",
                Image = image,
                Date = day.Length > 0 ? day : DateTime.Now.ToString("yyyy-MM-dd"),
                About = about.Length > 400 ? about.Substring(0, 397) + "..." : about,
            };
        }
    }
    static string Tag(string block, string name)
    {
        // The name must be followed by whitespace or ">", so "content" does not match
        // <content:encoded>; the lazy body stops at the first closing tag.
        var m = Regex.Match(block, "<" + Regex.Escape(name) + @"(?:\s[^>]*)?>(.*?)</" + Regex.Escape(name) + ">",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Only a CDATA wrapper is stripped; markup inside stays, so the body can still yield an
        // <img> src.
        return m.Success ? WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value.Trim(), @"^<!\[CDATA\[|\]\]>$", "")) : "";
    }
    // Value of an attribute (href/url) on the named (possibly namespaced) element —
    // Atom's <link href=..> and the media/Atom namespace forms of <thumbnail url=..>.
    static string Attr(string block, string tagPattern, string attr = "href")
    {
        var value = Regex.Match(Regex.Match(block, tagPattern, RegexOptions.IgnoreCase).Value, @"\b" + attr + @"=[""']([^""']+)",
            RegexOptions.IgnoreCase).Groups[1].Value;
        return WebUtility.HtmlDecode(value);
    }
    /// <summary>
    /// Tags become spaces so words in adjacent elements do not run together.
    /// </summary>
    static string Text(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ").Trim();
    /// <summary>
    /// A trailing "+hhmm", GMT or UTC is dropped, so such dates keep the feed's own day; an ISO
    /// "+02:00" offset is kept and converted, so 01:00+02:00 lands on the previous UTC day.
    /// </summary>
    static string Day(string s) => s is { Length: > 0 }
        && DateTime.TryParse(Regex.Replace(s.Trim(), @"\s[+-]\d{4}$|\sGMT$|\sUTC$", ""), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal, out var d) ? d.ToString("yyyy-MM-dd") : "";
}
