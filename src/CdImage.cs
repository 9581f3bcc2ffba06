using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AmigaWinLauncher {
    /// <summary>Find out whether a CD-ROM title belongs to the CDTV or the CD32 by looking for
    /// a file named "CD32.TM" or "CDTV.TM" in the root directory of its ISO 9660 file system.</summary>
    internal static class CdImage {
        /// <summary>
        /// Kept in lower case because IsCdFile lowercases the extension before the lookup.
        /// </summary>
        public static readonly string[] Extensions = { ".iso", ".cue", ".ccd", ".mds", ".nrg", ".chd" };

        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>(
            System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the file has one of the CD image extensions.</summary>
        public static bool IsCdFile(string path) => Extensions.Contains(System.IO.Path.GetExtension(path).ToLowerInvariant());

        /// <summary>The machine a CD image targets, or "" when it cannot be found out. The
        /// answer is kept per path, size and time of the last change.</summary>
        public static string SystemOf(string path) {
            string key;
            // A missing file makes FileInfo.Length throw, so such a path gets "" uncached and
            // without the file-name fallback.
            try {
                var fi = new FileInfo(path);
                // Size and write time in the key make a changed image detect again; "a.iso|2048|0"
                // and "a.iso|4096|0" are separate entries.
                key = string.Format("{0}|{1}|{2}", path, fi.Length, fi.LastWriteTimeUtc.Ticks);
            } catch { return ""; }
            // Detect runs outside the lock so disk reads do not block other callers; two threads
            // may detect the same key and both store the same answer.
            lock (cache) if (cache.TryGetValue(key, out var hit)) return hit;
            var sys = Detect(path);
            lock (cache) cache[key] = sys;
            return sys;
        }

        /// <summary>Without a readable image the file name often says CDTV or CD32.</summary>
        private static string ByName(string path) {
            string n = System.IO.Path.GetFileName(path).ToUpperInvariant();
            // CDTV is tested first, so a name holding both marks gives CDTV.
            return n.Contains("CDTV") ? "CDTV" : (n.Contains("CD32") || n.Contains("CD³²") ? "CD32" : "");
        }

        private static string Detect(string path) {
            try {
                string ext = System.IO.Path.GetExtension(path).ToLowerInvariant(), image = path;
                // The default layout is cooked 2048-byte sectors with no header.
                int sector = 2048, skip = 0;
                if (ext == ".cue") {
                    string cue = System.IO.File.ReadAllText(path);
                    // The quoted form goes first so names with spaces survive; only the first FILE
                    // line is used.
                    string f = TextMatch(cue, "FILE\\s+\"([^\"]+)\"") ?? TextMatch(cue, "FILE\\s+(\\S+)");
                    if (f == null) return ByName(path);
                    image = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), f);
                    // Raw Mode 1 puts a 12-byte sync and a 4-byte header (16) before the data; raw
                    // Mode 2 adds an 8-byte subheader (24). MODE1 wins when both appear.
                    if (cue.IndexOf("MODE1/2352", System.StringComparison.OrdinalIgnoreCase) >= 0) { sector = 2352; skip = 16; }
                    else if (cue.IndexOf("MODE2/2352", System.StringComparison.OrdinalIgnoreCase) >= 0) { sector = 2352; skip = 24; }
                } else if (ext == ".ccd") image = System.IO.Path.ChangeExtension(path, ".img");
                else if (ext == ".mds") image = System.IO.Path.ChangeExtension(path, ".mdf");
                else if (ext == ".chd" || ext == ".nrg") return ByName(path);
                if (!System.IO.File.Exists(image)) return ByName(path);
                using (var f = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // An image whose length fits raw 2352-byte sectors but not 2048-byte ones, or
                    // fits both and starts with the raw sync (00, ten FFs, 00), carries a 16-byte
                    // sync and header before the data of each sector.
                    byte[] head = ReadSectors(0, 1, f, 2048, 0);
                    bool sync = head[0] == 0 && head[11] == 0 && head.Skip(1).Take(10).All(x => x == 0xFF);
                    if ((ext == ".ccd" || ext == ".mds") && f.Length % 2352 == 0 && (f.Length % 2048 != 0 || sync)) { sector = 2352; skip = 16; }
                    // Sector 16 holds the primary volume descriptor.
                    byte[] b = ReadSectors(16, 1, f, sector, skip);
                    if (b[0] != 1 || Encoding.ASCII.GetString(b, 1, 5) != "CD001") return ByName(path);
                    // The root directory record starts at byte 156; its extent LBA is at +2 (158)
                    // and its length at +10 (166), read from the little-endian halves.
                    long root = System.BitConverter.ToUInt32(b, 158);
                    // The cap is 128 KiB, or 64 sectors; a length of 4096 reads 2 sectors, and a
                    // length of 0 still reads 1.
                    int len = (int) System.Math.Min(System.BitConverter.ToUInt32(b, 166), 128 * 1024);
                    byte[] dir = ReadSectors(root, System.Math.Max(1, (len + 2047) / 2048), f, sector, skip);
                    for (int p = 0; p < dir.Length;) {
                        int rl = dir[p];
                        // A zero length byte pads out the rest of the sector, since records never
                        // cross a 2048-byte boundary; p = 2100 moves on to 4096.
                        if (rl == 0) { p = (p / 2048 + 1) * 2048; continue; }
                        int nl = dir[p + 32];
                        // The name length sits at byte 32 and the name starts at 33; stop once a
                        // name would run past the buffer.
                        if (p + 33 + nl > dir.Length) break;
                        string name = Encoding.ASCII.GetString(dir, p + 33, nl).ToUpperInvariant();
                        // StartsWith lets the ";1" version suffix of ISO 9660 names through.
                        if (name.StartsWith("CD32.TM")) return "CD32";
                        if (name.StartsWith("CDTV.TM")) return "CDTV";
                        p += rl;
                    }
                }
                return ByName(path);
            } catch { return ByName(path); }
        }

        private static string TextMatch(string text, string pattern) {
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        private static byte[] ReadSectors(long lba, int count, FileStream f, int sector, int skip) {
            var b = new byte[count * 2048];
            for (int i = 0; i < count; i++) {
                // Each 2048-byte block is read past its header, e.g. sector 16 of a raw Mode 1
                // image at 16 * 2352 + 16 = 37648.
                f.Seek((lba + i) * (long) sector + skip, SeekOrigin.Begin);
                // After a short read the rest of the buffer stays zero.
                if (f.Read(b, i * 2048, 2048) < 2048) break;
            }
            return b;
        }

        /// <summary>A disc image as a library candidate, titled from its file name.</summary>
        public static GameCandidate Candidate(string path) {
            var p = ParsedName.Parse(System.IO.Path.GetFileName(path));
            string sys = SystemOf(path);
            // An undetected image counts as a CD32 with AGA; only CDTV turns AGA off. The title
            // loses a leading track number, so "03 - Title" becomes "Title".
            return new GameCandidate {
                Id = "cd:" + System.IO.Path.GetFileName(path).ToLowerInvariant(),
                Kind = GameKind.CD, Path = path,
                GameDir = System.IO.Path.GetDirectoryName(path) ?? "",
                Title = System.Text.RegularExpressions.Regex.Replace(p.Title, @"^\d+\s*-\s*", ""),
                Year = p.Year, Publisher = p.Publisher,
                Aga = sys != "CDTV", MachineTag = sys.Length > 0 ? sys : "CD32",
                Score = 250
            };
        }
    }
}
