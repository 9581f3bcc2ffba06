using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace AmigaWinLauncher
{
    // ------------------------------------------------------------------
    // ModFinder — recovers Amiga music formats out of game files so the
    // boot screen can play them. Handles gzip-compressed files,
    // PowerPacker- and RNC1-packed blobs and ADF disk images, carves
    // ProTracker-style MODs by their signature, and leaves the other
    // self-describing formats to libopenmpt (OpenMptSong) when it is
    // available. Song title comes from the module header, else from the
    // file name.
    // ------------------------------------------------------------------
    sealed class FoundMod
    {
        public long Offset;
        public string Source = "";   // archive member/path
        public string Title = "";    // likely MOD song title
        public int Channels = 4;
        public byte[] Data = new byte[0];
    }

    static class ModFinder
    {
        // cache: scanning every file costs seconds, so do it once, keep the
        // found modules as files, and every later boot reads those.
        public static List<FoundMod> FindCached(string workDir, string filesDir)
        {
            string musicDir = Path.Combine(workDir, "music");
            // Separate cache files with and without libopenmpt, so a list built without it is not
            // reused once more formats can be found.
            string cache = Path.Combine(musicDir, OpenMptSong.Available ? "scanned-v2x.txt" : "scanned-v2.txt");
            // An existing cache is final, even if empty: nothing is rescanned while the file
            // exists.
            if (File.Exists(cache)) {
                var cached = new List<FoundMod>();
                foreach (var line in File.ReadAllLines(cache)) {
                    var f = line.Split('|');
                    var full = Path.Combine(musicDir, f[0]);
                    if (f.Length >= 3 && File.Exists(full))
                        cached.Add(new FoundMod { Source = f[2], Title = f[1], Data = File.ReadAllBytes(full), Channels = Channels(File.ReadAllBytes(full)) });
                }
                return cached;
            }
            var scanned = Find(new[] { filesDir }, workDir);
            try {
                Directory.CreateDirectory(musicDir);
                var lines = new List<string>();
                for (int i = 0; i < scanned.Count; i++) {
                    string name = $"tune{i + 1:00}.bin";
                    File.WriteAllBytes(Path.Combine(musicDir, name), scanned[i].Data);
                    // '|' separates the cache fields, so it is blanked out of titles. Source keeps
                    // only the file name.
                    lines.Add(name + "|" + scanned[i].Title.Replace('|', ' ') + "|" + Path.GetFileName(scanned[i].Source));
                }
                File.WriteAllLines(cache, lines.ToArray());
            } catch { }
            return scanned;
        }

        public static List<FoundMod> Find(IEnumerable<string> roots, string skipDir)
        {
            var found = new List<FoundMod>();
            // The limit checks the size on disk; unpacked data can grow past it.
            const int MaxFile = 12 * 1024 * 1024; // keep memory bounded
            foreach (var root in roots)
            {
                IEnumerable<string> files;
                if (File.Exists(root)) files = new[] { root };
                else if (Directory.Exists(root))
                {
                    try { files = Directory.GetFiles(root, "*", SearchOption.AllDirectories); }
                    catch { continue; }
                }
                else continue;
                foreach (var f in files)
                {
                    // Skips the folder of cached tunes so they are not found again as game files.
                    if (skipDir != null && f.StartsWith(Path.Combine(skipDir, "music"), StringComparison.OrdinalIgnoreCase)) continue;
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".info" || ext == ".uss" || ext == ".uae" || ext == ".png" || ext == ".jpg" || ext == ".json") continue; // text/media, never modules
                    byte[] d;
                    try { if (new FileInfo(f).Length > MaxFile) continue; d = File.ReadAllBytes(f); } catch { continue; }
                    // Gunzip returns null on bad data or output over 12 MB, and then the raw bytes
                    // are scanned.
                    if (d.Length > 4 && d[0] == 0x1f && d[1] == 0x8b) d = Gunzip(d) ?? d; // gzip-compressed files
                    ScanBlob(d, f, Path.GetFileName(f), found, 0);
                }
                // The 24 cap is checked here only between roots; ScanBlob stops adding at 24
                // itself.
                if (found.Count >= 24) break;
            }
            // dedupe by content, then prefer title-ish names and the more
            // complete songs (a small song's bytes look exactly like a big
            // one truncated)
            return found.GroupBy(m => Compat.Hex(Compat.Sha1(m.Data)))
                .Select(g => g.First()).ToList()
                .OrderByDescending(m => Regex.IsMatch(m.Title + " " + m.Source, "title|intro|menu|theme|main", RegexOptions.IgnoreCase))
                .ThenByDescending(m => m.Data.Length)
                .Take(12).ToList();
        }

        static readonly Regex MusicName = new Regex(
            @"^(mod|med|mmd\d?|okt|dbm|fc|fc13|fc14|smod|sng|song|tune|music|title|intro|theme|bgm)([._ \-]|\d|$)|\.(mod|med|mmd\d?|okt|dbm|fc|fc13|fc14|smod|xm|s3m|it|stk|nst|mtm|669|sfx)$|music|song|tune",
            RegexOptions.IgnoreCase);
        // Amiga module signatures
        static readonly string[] Sigs = { "M.K.", "M!K!", "FLT4", "4CHN", "6CHN", "8CHN", "CD81", "OCTA" };
        // all MOD magic offsets; the mark sits 1080 bytes in
        static IEnumerable<int> Signatures(byte[] d)
        {
            // Starting at 1080 keeps every returned module start at 0 or above.
            for (int i = 1080; i + 4 <= d.Length; i++) {
                byte a = d[i];
                // Cheap pre-filter on the first byte of every entry in Sigs. A new signature needs
                // its first letter added here.
                if (a != 'M' && a != 'F' && a != '4' && a != '6' && a != '8' && a != 'C' && a != 'O') continue;
                foreach (var s in Sigs)
                    if (d[i] == s[0] && d[i + 1] == s[1] && d[i + 2] == s[2] && d[i + 3] == s[3])
                    { yield return i - 1080; break; }
            }
        }

        static void ScanBlob(byte[] d, string source, string name, List<FoundMod> into, int depth)
        {
            // The depth limit stops packed data that unpacks to more packed data, or nested
            // images, from recursing without end.
            if (depth > 2 || into.Count >= 24) return;
            // PowerPacker 'PP20' and RNC1 blobs: unpack and scan what is
            // inside them instead.
            if (d.Length > 16 && d[0] == 'P' && d[1] == 'P' && d[2] == '2' && d[3] == '0')
            {
                var un = PowerPacker.Unpack(d);
                // If unpacking fails, the packed bytes themselves are scanned below.
                if (un != null) { ScanBlob(un, source, name, into, depth + 1); return; }
            }
            if (d.Length > 18 && d[0] == 'R' && d[1] == 'N' && d[2] == 'C' && d[3] == 1)
            {
                var un = Rnc.Unpack(d);
                if (un != null) { ScanBlob(un, source, name, into, depth + 1); return; }
            }
            // ADF disk images: read the AmigaDOS file list and scan each
            // file on its own
            bool adf = (d.Length == 901120 || d.Length == 1802240) && d[0] == 'D' && d[1] == 'O' && d[2] == 'S';
            // 901120 and 1802240 bytes are 1760 and 3520 blocks of 512. Bit 0 of byte 3 marks FFS.
            if (adf)
                foreach (var (fname, fdata) in AdfFiles.Read(d))
                    ScanBlob(fdata, source, fname, into, depth + 1);
            // FFS keeps file data raw in its blocks, so the image itself can
            // be carved for modules the file list missed; OFS data blocks
            // carry 24-byte headers that break modules apart, so stop there.
            if (adf && (d[3] & 1) == 0) return;
            foreach (int at in Signatures(d))
            {
                // peek: MOD title field is the first 20 bytes
                var cut = Cut(d, at);
                if (cut == null) continue;
                // The title is Latin-1 decoded with trailing NULs and spaces cut, then reduced to
                // printable ASCII. An empty result falls back to the file name.
                var title = Compat.Latin1.GetString(cut, 0, 20).TrimEnd('\0', ' ');
                title = new string(title.Where(c => c >= 0x20 && c < 0x7f).ToArray()).Trim();
                into.Add(new FoundMod { Source = source, Offset = at,
                    Title = title.Length > 0 ? title : name, Data = cut, Channels = Channels(cut) });
                // Reaching the cap also skips the libopenmpt probe for this blob.
                if (into.Count >= 24) return;
            }
            // other self-describing formats are left to libopenmpt
            if (OpenMptSong.Available) ScanOtherFormats(d, source, name, into);
        }

        // MED songs are found by their MMD0-MMD3 header at word steps and
        // cut to the size it declares; known format headers and music-like
        // file names get the whole file probed.
        static void ScanOtherFormats(byte[] d, string source, string name, List<FoundMod> into)
        {
            for (int at = 0; at + 52 < d.Length && into.Count < 24; at += 2)
            {
                if (d[at] != 'M' || d[at+1] != 'M' || d[at+2] != 'D' || d[at+3] < '0' || d[at+3] > '3') continue;
                // Big-endian 32-bit size. Negative or over-long values fail the check below.
                int sz = (d[at+4] << 24) | (d[at+5] << 16) | (d[at+6] << 8) | d[at+7];
                if (sz < 64 || sz > d.Length - at) continue;
                var slice = new byte[sz];
                Array.Copy(d, at, slice, 0, sz);
                if (OpenMptSong.Probe(slice, out var medTitle))
                    into.Add(new FoundMod { Source = source, Offset = at, Title = medTitle.Length > 0 ? medTitle : name, Data = slice });
            }
            // The whole-file probe is skipped when this source already gave a module at offset 0,
            // which would be the same bytes.
            if (into.Any(m => m.Source == source && m.Offset == 0)) return;
            bool fileish = Starts(d, "OKTASONG") || Starts(d, "DIGI Booster") || Starts(d, "SMOD")
                || Starts(d, "FC14") || Starts(d, "Extended Module") || Starts(d, "IMPM") || MusicName.IsMatch(name);
            if (fileish && d.Length >= 600 && d.Length < 6_000_000 && OpenMptSong.Probe(d, out var fileTitle))
                into.Add(new FoundMod { Source = source, Offset = 0, Title = fileTitle.Length > 0 ? fileTitle : name, Data = d });
        }

        static bool Starts(byte[] d, string sig)
        {
            if (d.Length < sig.Length) return false;
            for (int i = 0; i < sig.Length; i++) if (d[i] != sig[i]) return false;
            return true;
        }

        public static int Channels(byte[] m)
        {
            // Too short to hold the mark at 1080, so assume 4 channels. M.K., M!K!, FLT4 and 4CHN
            // all fall to 4.
            if (m.Length < 1084) return 4;
            string o = Encoding.ASCII.GetString(m, 1080, 4);
            return o == "6CHN" ? 6 : (o == "8CHN" || o == "CD81" || o == "OCTA" ? 8 : 4);
        }

        // Pull a complete M.K./FLT4/xCHN module based at 'at', judged
        // structurally: song length, pattern table and sample headers must
        // be plausible, the patterns must fit and at least half of the
        // sample data must be present (the rest is padded with zeros).
        static byte[] Cut(byte[] d, int at)
        {
            if (at < 0 || at + 1084 > d.Length) return null;
            int npat = d[at + 950];
            if (npat < 1 || npat > 128) return null;
            int maxPat = 0;
            for (int i = 0; i < 128; i++)
            {
                // All 128 pattern table entries are checked, not only the first npat. The highest
                // one sets how many patterns follow.
                int p = d[at + 952 + i];
                if (p > 99) return null;
                if (p > maxPat) maxPat = p;
            }
            long sampLen = 0; int used = 0;
            for (int i = 0; i < 31; i++)
            {
                int s = at + 20 + i * 30;
                // Sample length is stored big-endian in 16-bit words, hence the doubling.
                int len = ((d[s + 22] << 8) | d[s + 23]) * 2;
                int ft = d[s + 24], vol = d[s + 25];
                if (ft > 15 || vol > 64) return null; // fine-tune is a nibble, volume at most 64
                sampLen += len;
                // Samples of 2 bytes or less count as empty, and a module with none is rejected.
                if (len > 2) used++;
            }
            if (used == 0) return null;
            var head = new byte[1084];
            Array.Copy(d, at, head, 0, 1084);
            // A pattern is 64 rows of 4 bytes per channel, so 1024 bytes for 4 channels and 2048
            // for 8.
            long pattLen = 64L * Channels(head) * 4;
            // Example: 4 channels, highest pattern 5 and 10000 sample bytes give 1084 + 6 * 1024 +
            // 10000 = 17228 bytes. The result is always this long, zero-padded past the end of the
            // input.
            long need = 1084L + (maxPat + 1) * pattLen + sampLen;
            // Patterns must be complete; only sample data may be cut short.
            if (at + 1084 + (maxPat + 1) * pattLen > d.Length) return null;
            long n = Math.Min(need, d.Length - at);
            // Passes only if the input holds the header, all patterns and at least half the sample
            // bytes. In the example 12228 of 17228 bytes would just pass.
            if (n < need - sampLen / 2) return null;
            var m = new byte[need];
            Array.Copy(d, at, m, 0, n);
            return m;
        }

        internal static byte[] Gunzip(byte[] d)
        {
            try {
                using (var gz = new System.IO.Compression.GZipStream(new MemoryStream(d), System.IO.Compression.CompressionMode.Decompress)) {
                    using (var o = new MemoryStream()) {
                        var buf = new byte[65536]; int n;
                        // Stops as soon as output passes 12 MB and gives null rather than a
                        // partial file.
                        while ((n = gz.Read(buf, 0, buf.Length)) > 0) { o.Write(buf, 0, n); if (o.Length > 12 * 1024 * 1024) return null; }
                        return o.ToArray();
                    }
                }
            } catch { return null; }
        }
    }
}
