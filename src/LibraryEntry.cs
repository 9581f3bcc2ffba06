using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AmigaWinLauncher
{
    /// <summary>One game of the library, saved in library.json.</summary>
    internal sealed class LibraryEntry
    {
        public string Key { get; set; } = "";         // "whd:", "adf:", "hdf:", "arc:" or "cd:" + TitleKey
        public string Title { get; set; } = "";
        public EntryKind Kind { get; set; }
        public List<string> Sources { get; set; } = new();
        public string Year { get; set; } = "";
        public string Publisher { get; set; } = "";
        public bool Aga { get; set; }
        public int Disks { get; set; }

        // Only the lists fill these: a Top 100 place, a new release, their web page and picture.
        public int Rank;
        public string Score = "";
        public string WebPage = "";
        public string ImageFile = "";
        public NewReleases.Item Release;

        /// <summary>Not on this PC: a Top 100 or new-release entry with no files.</summary>
        public bool Missing => Sources.Count == 0;

        /// <summary>The list's second line: publisher, year and what it is.</summary>
        public string SubLine
        {
            get
            {
                string what = Missing ? "not in your library"
                    : Kind == EntryKind.Floppy ? (Disks > 1 ? Disks + " disks" : "floppy")
                    : Kind == EntryKind.WhdLoad ? "WHDLoad" : Kind == EntryKind.HardDisk ? "hard disk" : Kind == EntryKind.Archive ? "archive" : "CD";
                return string.Join("  ·  ", new[] { Publisher, Year, what }.Where(p => p.Length > 0));
            }
        }

        public override string ToString() => Title;

        /// <summary>
        /// The key ratings, notes, play time and caches are saved under: lower case letters and
        /// digits only, bracketed tags dropped and a trailing or leading "The" ignored, so
        /// "Settlers, The (1993)" and "the settlers" share one key.
        /// </summary>
        public static string TitleKey(string title)
        {
            string t = Regex.Replace(title ?? "", @"\([^)]*\)|\[[^\]]*\]", " ").ToLowerInvariant().Trim();
            t = Regex.Replace(t, @"^the\s+|,\s*the$", "");
            var sb = new StringBuilder(t.Length);
            foreach (char c in t) if (c < 128 && char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }
    }

    /// <summary>What a TOSEC- or GoodTools-style file name says about the game in it.</summary>
    internal sealed class ParsedName
    {
        public string Title = "";
        public string Year = "";
        public string Publisher = "";
        public string Machine = "";      // a declared model: A500+, A600, A1200, A3000, A4000, CD32, CDTV
        public bool Aga, Ntsc, Ecs, IsSave;
        public int DiskNo, DiskCount;    // "Disk 2 of 3" gives 2 and 3; 0 when there is no disk part
        public string SetKey = "";       // the name without its disk part, tags kept: one dump set
        public string Prefix = "";       // the name before its disk part
        public int Penalty;              // lower is a cleaner dump: [!] best, [b] worst

        static readonly Regex DiskPart = new Regex(@"[\s_\-]*\(?\b(?:disk|disc)[\s_]*(\d+)(?:[\s_]*of[\s_]*(\d+))?\)?", RegexOptions.IgnoreCase);
        static readonly string[] Machines = { "A500+", "A600", "A1200", "A3000", "A4000", "CD32", "CDTV" };

        public static ParsedName Parse(string fileName)
        {
            var p = new ParsedName();
            string name = Regex.Replace(fileName ?? "", @"\.[A-Za-z0-9]{1,5}$", "").Replace('_', ' ').Trim();
            var disk = DiskPart.Match(name);
            if (disk.Success)
            {
                p.DiskNo = int.Parse(disk.Groups[1].Value);
                if (disk.Groups[2].Success) p.DiskCount = int.Parse(disk.Groups[2].Value);
                p.Prefix = name.Substring(0, disk.Index).Trim();
                name = (p.Prefix + " " + name.Substring(disk.Index + disk.Length)).Trim();
            }
            else p.Prefix = name;
            p.SetKey = Regex.Replace(name, @"\s{2,}", " ");
            p.IsSave = Regex.IsMatch(fileName ?? "", @"\bsave[\s_\-]*(disk)?\b", RegexOptions.IgnoreCase);

            var parens = Regex.Matches(name, @"\(([^)]*)\)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToList();
            int yearAt = parens.FindIndex(t => Regex.IsMatch(t, @"^(19|20)[\dx]{2}"));
            if (yearAt >= 0)
            {
                if (Regex.IsMatch(parens[yearAt], @"^(19|20)\d\d")) p.Year = parens[yearAt].Substring(0, 4);
                if (yearAt + 1 < parens.Count) p.Publisher = parens[yearAt + 1];
            }
            var tags = parens.Concat(Regex.Matches(name, @"\[([^\]]*)\]").Cast<Match>().Select(m => m.Groups[1].Value.Trim()))
                             .SelectMany(t => t.Split(',', ' ')).ToList();
            p.Aga = tags.Contains("AGA", StringComparer.OrdinalIgnoreCase);
            p.Ntsc = tags.Contains("NTSC", StringComparer.OrdinalIgnoreCase);
            p.Ecs = tags.Contains("ECS", StringComparer.OrdinalIgnoreCase);
            p.Machine = Machines.FirstOrDefault(m => tags.Contains(m, StringComparer.OrdinalIgnoreCase)) ?? "";

            // [!] is a verified dump; alternates, trainers and cracks, hacks and bad dumps cost more.
            var flags = Regex.Matches(name, @"\[([a-z!]+)\d*[^\]]*\]", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Groups[1].Value.ToLowerInvariant()).ToList();
            p.Penalty = flags.Contains("!") ? 0 : 1;
            foreach (var f in flags)
                p.Penalty += f == "a" ? 2 : f == "t" || f == "cr" || f == "f" ? 3 : f == "h" ? 4 : f == "b" ? 10 : 0;

            string title = Regex.Replace(name, @"\s*[\(\[].*$", "");
            p.Title = Regex.Replace(title, @"\s{2,}", " ").Trim(' ', '-');
            if (p.Title.Length == 0) p.Title = name;
            return p;
        }
    }

    /// <summary>The library search: forgiving of initials, "2" for "II", small typos, genres and years.</summary>
    internal static class GameSearch
    {
        static readonly string[] Roman = { "", "i", "ii", "iii", "iv", "v", "vi", "vii", "viii", "ix", "x" };

        /// <summary>Lower case, punctuation to single spaces, trimmed.</summary>
        public static string Normalize(string s)
        {
            var sb = new StringBuilder((s ?? "").Length);
            foreach (char c in (s ?? "").ToLowerInvariant()) sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        /// <summary>Every word typed must match the title, the initials, the year or the genres.</summary>
        public static List<LibraryEntry> Filter(List<LibraryEntry> list, string text, Func<LibraryEntry, string> genreLine)
        {
            var words = Normalize(text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Numeral).ToArray();
            if (words.Length == 0) return list;
            return list.Where(e =>
            {
                var titleWords = Normalize(e.Title).Split(' ').Select(Numeral).ToArray();
                string initials = string.Concat(titleWords.Where(w => w.Length > 0).Select(w => w[0]));
                var hay = titleWords.Concat(Normalize(e.Year + " " + genreLine(e)).Split(' ')).ToArray();
                return words.All(w => initials == w || hay.Any(h => h.StartsWith(w) || (w.Length >= 4 && !w.All(char.IsDigit) && Near(h, w))));
            }).ToList();
        }

        static string Numeral(string w)
        {
            int i = Array.IndexOf(Roman, w);
            return i > 0 ? i.ToString() : w;
        }

        /// <summary>One letter wrong, missing, extra or two swapped, against the word or its start.</summary>
        static bool Near(string word, string typed)
        {
            for (int n = typed.Length - 1; n <= typed.Length + 1; n++)
                if (n <= word.Length && Distance(word.Substring(0, n), typed) <= 1) return true;
            return false;
        }

        static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                {
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[a.Length, b.Length];
        }

        public static bool IsDemo(string title) =>
            Regex.IsMatch(title, @"\b(mega)?demo|\bintro\b|\btrackmo\b", RegexOptions.IgnoreCase) || Catalogued(title, CatalogGroup.Demos);

        public static bool IsProgram(string title) => Catalogued(title, CatalogGroup.Programs);

        static bool Catalogued(string title, CatalogGroup group) =>
            AmigaProgram.All.Any(p => p.Group == group && p.Found(new[] { new LibraryEntry { Title = title } }));
    }

    /// <summary>A tune ModPlayer can play: a module read by ProTracker or by libopenmpt.</summary>
    internal interface ISong
    {
        string Title { get; }
        bool Ended { get; }
        void Render(short[] buffer, int frames, float gain);
    }
}
