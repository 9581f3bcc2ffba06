/*
 * Downloads scanned documentation for a title from openretro.org, saves each scan's pages as
 * numbered JPEGs under the title's docs folder, packs them into a PDF through JpegPdf, and records
 * the result in docs.json. FetchAsync takes a shared semaphore, reads the title's docs list page,
 * then each doc page for its SHA-1 and page count, downloads the pages, writes the PDF and saves
 * the info. Cached reads docs.json back and rebuilds its paths against the current folder.
 * LocalDocs separately finds text-like files in a title's own folders, and ReadText turns them,
 * including AmigaGuide source, into CRLF text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AmigaWinLauncher
{
    /// <summary>
    /// Scanned documentation from openretro.org.  For every launcher title that has
    /// docs we take up to six scans, pull their page JPEGs (the hi-res
    /// "?f=jpg&amp;s=1200" rendition) and assemble each into one PDF you can zoom freely.
    ///
    /// Storage:  &lt;art folder&gt;\docs\NAME\{001..N}.jpg, one PDF per doc, and docs.json
    /// </summary>
    static class DocService
    {
        /// <summary>
        /// Only builds the path; callers that write here must create it first, as FetchAsync does.
        /// </summary>
        public static string Folder(AppSettings s, string title)
        {
            return Path.Combine(ArtService.Folder(s, title), "docs");
        }

        /// <summary>
        /// Returns null when docs.json is missing or unreadable, or when any entry has a null
        /// Folder or Pdf, because every exception is caught.
        /// </summary>
        public static DocInfo Cached(AppSettings s, string title)
        {
            string dir = Folder(s, title);
            try
            {
                DocInfo i = MiniJson.Deserialize<DocInfo>(File.ReadAllText(Path.Combine(dir, "docs.json")));
                foreach (DocEntry d in i?.Docs ?? new List<DocEntry>())
                {
                    // Save stores bare file names, so each path is re-rooted under the current
                    // docs folder; empty strings stay empty so a missing PDF remains detectable.
                    if (d.Folder.Length > 0) d.Folder = Path.Combine(dir, Path.GetFileName(d.Folder));
                    if (d.Pdf.Length > 0) d.Pdf = Path.Combine(dir, Path.GetFileName(d.Pdf));
                }
                return i;
            }
            catch
            {
                return null;
            }
        }

        static void Save(string dir, DocInfo info)
        {
            // Works on a copy so the caller's entries keep their full paths while the file holds
            // only names.
            DocInfo copy = new DocInfo { Fetched = info.Fetched, Slug = info.Slug };
            foreach (DocEntry d in info.Docs)
                copy.Docs.Add(new DocEntry
                {
                    Name = d.Name, Title = d.Title, Scanned = d.Scanned, Pages = d.Pages,
                    Folder = Path.GetFileName(d.Folder), Pdf = Path.GetFileName(d.Pdf)
                });
            File.WriteAllText(Path.Combine(dir, "docs.json"), MiniJson.Serialize(copy));
        }

        /// <summary>
        /// One slot shared by every FetchAsync call, so fetches never overlap.
        /// </summary>
        static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        /// <summary>Fetches the (few) scans of a title's docs: page JPEGs + a PDF each.</summary>
        public static async Task<DocInfo> FetchAsync(AppSettings s, string title, string slug,
            IProgress<string> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // Waits on a pool thread so the caller is not blocked; if cancelled while waiting, it
            // throws before the try, so Release is correctly skipped.
            await TaskEx.Run(() => Gate.Wait(ct)); // one fetch at a time
            try
            {
                string dir = Folder(s, title);
                Directory.CreateDirectory(dir);
                DocInfo info = new DocInfo { Fetched = DateTime.Now, Slug = slug };

                // When this yields null, an info with no docs is still saved and ManualsChanged
                // still runs.
                string page = await Web.GetStringAsync(ArtService.PageOf(slug) + "/docs", ct);
                if (page != null)
                {
                    // Unique docs by name, keep original order, skip the language variants
                    // other than "-en" when docs without such a suffix are present.
                    List<(string Href, string Name, string Text)> docs = new List<(string Href, string Name, string Text)>();
                    // Captures the link path, its last segment as the doc name, and the link text,
                    // e.g. href="/amiga/foo/docs/manual-de">Handbuch</a> gives Name "manual-de"
                    // and Text "Handbuch"; the first link for a name wins.
                    foreach (Match m in Regex.Matches(page,
                        "href=\"(/(?:amiga/[a-z0-9\\-]+|game/[0-9a-f\\-]{36})/docs/([a-z0-9\\-]+))\"[^>]*>([^<]*)</a>"))
                    {
                        if (docs.Any(x => x.Name == m.Groups[2].Value)) continue;
                        docs.Add((m.Groups[1].Value, m.Groups[2].Value,
                            WebUtility.HtmlDecode(m.Groups[3].Value).Trim()));
                    }
                    // Drops names ending in a two-letter suffix other than "en": "manual-de" goes,
                    // "manual-en" and "manual" stay; if that removes everything, all docs are used
                    // instead.
                    List<(string Href, string Name, string Text)> primary =
                        docs.Where(x => !Regex.IsMatch(x.Name, "-(?!en$)[a-z]{2}$")).ToList();
                    List<(string Href, string Name, string Text)> cand =
                        (primary.Count > 0 ? primary : docs).Take(6).ToList();

                    foreach (var doc in cand)
                    {
                        string p = await Web.GetStringAsync("https://openretro.org" + doc.Href, ct);
                        if (p == null) continue;
                        // Both values come from script variables on the doc page; a missing SHA-1
                        // or an unparsable count (left at 0) skips the doc.
                        string sha = Regex.Match(p, "doc_sha1\\s*=\\s*\"([0-9a-f]{40})\"").Groups[1].Value;
                        int pages;
                        int.TryParse(Regex.Match(p, "doc_pages\\s*=\\s*(\\d+)").Groups[1].Value, out pages);
                        if (sha.Length == 0 || pages <= 0) continue;
                        pages = Math.Min(pages, MaxPages);
                        DocEntry d = new DocEntry
                        {
                            Name = doc.Name, Title = Nice(doc.Text.Length > 0 ? doc.Text : doc.Name, doc.Name),
                            Scanned = true, Folder = Path.Combine(dir, doc.Name)
                        };
                        Directory.CreateDirectory(d.Folder);
                        List<string> jpgs = new List<string>();
                        // A page already on disk is reused, so a rerun resumes; the first failed
                        // download ends the loop, so pages 1–3 saved and 4 failing gives Pages =
                        // 3.
                        for (int k = 1; k <= pages; k++)
                        {
                            // Cancellation leaves through the exception: docs.json is not written
                            // for this run, but the finally block still releases the gate.
                            ct.ThrowIfCancellationRequested();
                            if (progress != null)
                                progress.Report("Downloading " + d.Title + ": page " + k + " of " + pages);
                            string jpg = PageFile(d.Folder, k);
                            if (!File.Exists(jpg) &&
                                !await Web.TryDownloadAsync("https://openretro.org" + "/image/" + sha + "/" + k +
                                    "?f=jpg&s=" + PageWidth, jpg, ct))
                                break;
                            jpgs.Add(jpg);
                        }
                        if (jpgs.Count == 0) continue;
                        d.Pages = jpgs.Count;
                        // Characters illegal in file names become spaces, e.g. "Foo: Bar" and
                        // "Manual (DE)" give "Foo  Bar - Manual (DE).pdf".
                        d.Pdf = Path.Combine(dir, SafeName(title + " - " + d.Title) + ".pdf");
                        // A PDF failure keeps the entry and its JPEGs, with Pdf empty.
                        try { JpegPdf.Write(jpgs, d.Pdf, title + " - " + d.Title); } catch { d.Pdf = ""; }
                        info.Docs.Add(d);
                    }
                }
                Save(dir, info);
                GameMeta.ManualsChanged(s, title);
                return info;
            }
            finally
            {
                // The pause before release spaces out back-to-back fetches; it uses
                // CancellationToken.None so it runs even after cancellation.
                await TaskEx.Delay(400, CancellationToken.None);
                Gate.Release();
            }
        }

        public static string PageFile(string folder, int page)
        {
            // Page 7 gives "007.jpg"; three digits keep name order equal to page order up to 999.
            return Path.Combine(folder, string.Format("{0:000}.jpg", page));
        }

        /// <summary>"manual-de" gets a language suffix on its name so users can tell.</summary>
        static string Nice(string title, string name)
        {
            // Title "Handbuch" with name "manual-de" gives "Handbuch (DE)"; "-en" or no suffix
            // leaves the title unchanged.
            string lang = Regex.Match(name, "-([a-z]{2})$").Groups[1].Value;
            return lang.Length > 0 && lang != "en" ? title + " (" + lang.ToUpperInvariant() + ")" : title;
        }

        static string SafeName(string s)
        {
            return Regex.Replace(s, "[\\\\/:*?\"<>|]+", " ").Trim();
        }

        // Text documents found among the title's own files and its working folder.

        public static List<DocEntry> LocalDocs(string workDir, IEnumerable<string> sources)
        {
            List<DocEntry> result = new List<DocEntry>();
            List<string> roots = new List<string>();
            // The working folder is searched first, so its copy of a file wins the duplicate
            // check.
            if (workDir != null && Directory.Exists(workDir)) roots.Add(workDir);
            roots.AddRange(sources.Where(Directory.Exists));
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rt in roots)
            {
                IEnumerable<string> fs;
                // GetFiles fails as a whole if any subfolder is unreadable, so that root is
                // skipped entirely.
                try { fs = Directory.GetFiles(rt, "*", SearchOption.AllDirectories); }
                catch { continue; }
                foreach (string f in fs)
                {
                    string name = Path.GetFileName(f), ext = Path.GetExtension(f).ToLowerInvariant();
                    // Skips .info icons, names starting with "_", and anything under a "states" or
                    // "_boot" folder.
                    if (ext == ".info" || name.StartsWith("_") ||
                        Regex.IsMatch(f, @"[\\/](states|_boot)[\\/]")) continue;
                    // Extensionless files count only when their name starts with a doc word, e.g.
                    // "README" or "Install", but not "Information", because of the word boundary.
                    bool textExt = DocExt.Contains(ext) || (ext.Length == 0 && DocName.IsMatch(name));
                    bool noiseExt = ext == ".uss" || ext == ".uae";
                    if (!textExt || noiseExt) continue;
                    long len;
                    try { len = new FileInfo(f).Length; }
                    catch { continue; }
                    // Keeps files from 16 bytes to 8,000,000 bytes.
                    if (len < 16 || len > 8000000) continue;
                    // Only .txt, .doc and extensionless files are sniffed for binary content; the
                    // other listed extensions are taken as they are.
                    if (textExt && (ext == ".txt" || ext == ".doc" || ext.Length == 0) &&
                        !LooksLikeText(f)) continue;
                    // Name plus length, compared case-insensitively, treats the same file found in
                    // two roots as one.
                    if (!seen.Add(name + "|" + len)) continue; // present in both roots
                    result.Add(new DocEntry { Name = name, Title = name, FilePath = f });
                    // Stops at 12 entries.
                    if (result.Count >= 12) return result;
                }
            }
            return result;
        }

        static bool LooksLikeText(string f)
        {
            try
            {
                // Samples up to 2048 bytes and counts control bytes other than tab to CR and ESC;
                // 102 such bytes in 2048 passes (2040 < 2048), 103 fails.
                byte[] b = new byte[Math.Min(2048, (int)new FileInfo(f).Length)];
                using (FileStream fs = File.OpenRead(f)) fs.Read(b, 0, b.Length);
                // real text has essentially no control bytes
                return b.Count(x => x < 9 || (x > 13 && x < 32 && x != 27)) * 20 < b.Length;
            }
            catch { return false; }
        }

        /// <summary>Reads a readme/amigaguide as text, CRLF-normalised and ANSI-stripped.</summary>
        public static string ReadText(string path)
        {
            // Latin-1 maps every byte to a character, and LF-only endings let the multiline
            // anchors below match single lines.
            string t = Compat.Latin1.GetString(File.ReadAllBytes(path)).Replace("\r\n", "\n").Replace('\r', '\n');
            // Removes ANSI CSI sequences such as ESC[1m.
            t = Regex.Replace(t, "\x1b\\[[0-9;]*[A-Za-z]", "");
            // AmigaGuide source: strip the commands, keep node titles, convert links
            if (t.StartsWith("@database", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(t, "^@node\\b", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                // A node line becomes a header using its quoted title when present, else its name:
                // @node Main "Contents" gives "==== Contents ====".
                t = Regex.Replace(t, "^@node\\s+\"?([^\"\\n]*?)\"?(\\s+\"([^\"\\n]*)\")?\\s*$",
                    m => "\n==== " + (m.Groups[3].Value.Length > 0 ? m.Groups[3].Value : m.Groups[1].Value) + " ====",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                // Drops every remaining command line starting with "@", but not lines starting
                // with an inline "@{".
                t = Regex.Replace(t, "^@(?!\\{).*$\\n?", "", RegexOptions.Multiline);
                // A link button such as @{" Start " link Start} becomes "[Start]".
                t = Regex.Replace(t, "@\\{\"\\s*([^\"]*?)\\s*\"\\s+link[^}]*\\}", "[$1]");
                // Removes all other inline attributes, such as @{b}.
                t = Regex.Replace(t, "@\\{[^}]*\\}", "");
                // un-escape literal '@' and '\\'
                t = t.Replace("\\@", "@").Replace("\\\\", "\\");
            }
            return t.Replace("\n", "\r\n");
        }

        static readonly Regex DocName = new Regex(
            "^(read[ _\\-]?me|readme\\d*|manual|instructions?|docs?|anleitung|guide|info|hints?|help|cheats?|solution|walkthrough|install(ation)?)\\b",
            RegexOptions.IgnoreCase);
        static readonly string[] DocExt =
            { ".txt", ".doc", ".pdf", ".guide", ".readme", ".nfo", ".diz", ".htm", ".html", ".man", ".me", ".1st", ".rtf" };

        const int PageWidth = 1200;
        const int MaxPages = 160;
    }

    /// <summary>
    /// Writes a PDF that embeds the JPEG files as-is (/DCTDecode), so there is no
    /// decoding/recompressing.  Greyscale or CMYK-coded scans keep their own colour space.
    /// </summary>
    static class JpegPdf
    {
        /// <summary>
        /// Writes to a .tmp file and moves it over the target only after success; objects 1 and 2
        /// (catalog and page tree) are reserved first and written last, and each page adds image,
        /// content and page objects.
        /// </summary>
        public static void Write(IList<string> jpegs, string pdfPath, string title)
        {
            using (FileStream fs = new FileStream(pdfPath + ".tmp", FileMode.Create))
            {
                List<long> offsets = new List<long>();

                // Latin-1 writes one byte per character, keeping Length values and xref offsets
                // byte-exact.
                void Put(string s)
                {
                    byte[] b = Compat.Latin1.GetBytes(s);
                    fs.Write(b, 0, b.Length);
                }

                // Records the offset before writing, so the object number is its index in offsets
                // plus one.
                int AddObject(string body)
                {
                    offsets.Add(fs.Position);
                    Put((offsets.Count).ToString() + " 0 obj\n" + body + "\nendobj\n");
                    return offsets.Count;
                }

                Put("%PDF-1.4\n%âãÏÓ\n");
                // Placeholders hold numbers 1 and 2 until the catalog and page tree are written.
                offsets.Add(0); // 1 catalog
                offsets.Add(0); // 2 pages
                List<int> pageIds = new List<int>();
                foreach (string f in jpegs)
                {
                    byte[] j = File.ReadAllBytes(f);
                    var size = JpegSize(j);
                    int w = size.Item1, h = size.Item2, comps = size.Item3;
                    // A JPEG with no readable frame header is left out of the PDF.
                    if (w == 0) continue;
                    string cs = comps == 4 ? "/DeviceCMYK" : comps == 1 ? "/DeviceGray" : "/DeviceRGB";
                    offsets.Add(fs.Position);
                    int imgId = offsets.Count;
                    Put("" + imgId + " 0 obj\n<< /Type /XObject /Subtype /Image " +
                       "/Width " + w + " /Height " + h + " /ColorSpace " + cs +
                       " /BitsPerComponent 8 /Filter /DCTDecode /Length " + j.Length + " >>\nstream\n");
                    fs.Write(j, 0, j.Length);
                    Put("\nendstream\nendobj\n");

                    // Width is fixed at 595 points and height follows the aspect ratio: a
                    // 1200×1697 scan gives 841.43, and the cm matrix stretches the unit image to
                    // that box.
                    double pw = 595.0, ph = Math.Round(pw * h / w, 2);
                    // The height uses invariant culture so no comma decimal separator reaches the
                    // PDF; the width 595.0 prints as "595" in any culture.
                    string content = "q " + pw + " 0 0 " + ph.ToString(CultureInfo.InvariantCulture) + " 0 0 cm /Im0 Do Q";
                    int contentId = AddObject("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
                    pageIds.Add(AddObject("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + pw + " " +
                                   ph.ToString(CultureInfo.InvariantCulture) + "] /Resources << /XObject << /Im0 " + imgId +
                                   " 0 R >> >> /Contents " + contentId + " 0 R >>"));
                }
                // The page list is complete only now; xref entries go by object number, not file
                // position, so the stored offsets stay indexed.
                offsets[0] = fs.Position;
                Put("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                offsets[1] = fs.Position;
                Put("2 0 obj\n<< /Type /Pages /Count " + pageIds.Count + " /Kids [" +
                   string.Join(" ", pageIds.Select(k => k + " 0 R").ToArray()) + "] >>\nendobj\n");
                int infoId = AddObject("<< /Title (" + Escape(title) + ") /Producer (AmigaWin Launcher) >>");
                long xrefPos = fs.Position;
                StringBuilder sb = new StringBuilder();
                // Entry 0 is the free head of the list, followed by one 10-digit offset line per
                // object.
                sb.Append("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long o in offsets) sb.Append(o.ToString("0000000000") + " 00000 n \n");
                sb.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R /Info " + infoId +
                          " 0 R >>\nstartxref\n" + xrefPos + "\n%%EOF\n");
                Put(sb.ToString());
                fs.Close();
                // With no usable page the temp file is deleted and the exception makes FetchAsync
                // clear Pdf.
                if (pageIds.Count == 0) { File.Delete(pdfPath + ".tmp"); throw new InvalidDataException("no pages"); }
                Compat.MoveOverwrite(pdfPath + ".tmp", pdfPath);
            }
        }

        static string Escape(string s)
        {
            // Non-ASCII becomes '?', then backslashes are doubled before parentheses are escaped,
            // so the added escapes are not doubled again.
            return new string(s.Select(c => c < 128 ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        // marker walking: SOFn on frame markers gives width/height/components
        public static (int, int, int) JpegSize(byte[] d)
        {
            // Starts after SOI and skips fill bytes and length-less markers (SOI, TEM, RST0–7).
            // Any other segment is skipped by its big-endian length. SOF markers C0–CF, except C4,
            // C8 and CC, return height, width and component count from their header; the function
            // returns zeros when none is found.
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                int marker = d[i + 1];
                if (marker == 0xD8 || marker == 1 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                int len = (d[i + 2] << 8) | d[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return ((d[i + 7] << 8) | d[i + 8], (d[i + 5] << 8) | d[i + 6], (int)d[i + 9]);
                i += 2 + len;
            }
            return (0, 0, 0);
        }
    }
}
