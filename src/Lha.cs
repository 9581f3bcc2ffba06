/*
 * Reads LHA archives held in memory. Read walks the headers into Entry records that point at each
 * file's packed bytes, Decode unpacks one entry, and Extract joins the two, checking each result's
 * length and CRC before writing it under a destination folder. For -lh5-, -lh6- and -lh7-, Unpack
 * pulls bits through Bits, builds Huffman tables for each block with PtLen and CLen, and replays
 * literals and back-references into a buffer of OrigSize bytes. LhaIndex lists entry names only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AmigaWinLauncher
{
    /// <summary>LHA archive reader: header levels 0/1/2, methods -lh0- and -lh5-/-lh6-/-lh7-.</summary>
    internal static class Lha
    {
        public sealed class Entry
        {
            public string Name = "";        // '/'-separated path
            public long OrigSize;
            public ushort Crc;              // CRC-16 of the unpacked bytes
            internal string Method = "";
            internal long Offset, Size;     // packed data in the archive
        }

        /// <summary>
        /// Little-endian reads, as LHA headers store numbers: bytes 0x34 0x12 give 0x1234.
        /// </summary>
        static uint U16(byte[] b, long p) => (uint)(b[p] | b[p + 1] << 8);
        static uint U32(byte[] b, long p) => U16(b, p) | U16(b, p + 2) << 16;

        /// <summary>File entries of an archive (directories are left out). Stops at the end marker
        /// or at anything that is not an LHA header.</summary>
        public static List<Entry> Read(byte[] a)
        {
            var list = new List<Entry>();
            long p = 0;
            // A header needs 22 bytes, a nonzero first byte (a zero byte ends the archive) and a
            // method id framed by dashes at offsets 2 and 6; anything else ends the walk with the
            // entries read so far.
            while (p + 22 <= a.Length && a[p] != 0 && a[p + 2] == '-' && a[p + 6] == '-')
            {
                var e = new Entry { Method = Compat.Latin1.GetString(a, (int)p + 2, 5), Size = U32(a, p + 7), OrigSize = U32(a, p + 11) };
                int level = a[p + 20];
                string dir = "", name;
                long ext, next;                    // first extended header and its size
                // In a level 2 header the first two bytes are the whole header's size, so the data
                // starts right after it, and the name arrives only through an extended header.
                if (level == 2)
                {
                    name = ""; e.Crc = (ushort)U16(a, p + 21);
                    next = U16(a, p + 24); ext = p + 26;
                    e.Offset = p + U16(a, p);
                }
                else
                {
                    // Levels 0 and 1 keep the name inline after a length byte at offset 21, with
                    // the CRC behind it; the first byte is the header size counted from offset 2.
                    int n = a[p + 21];
                    name = Compat.Latin1.GetString(a, (int)p + 22, n).Split('\0')[0];   // Amiga LhA: NUL, file comment
                    e.Crc = (ushort)U16(a, p + 22 + n);
                    long end = p + 2 + a[p];       // base header end
                    // Only level 1 has extended headers, and the base header's last two bytes give
                    // the size of the first; level 0 gets next = 0, so the loop below is skipped.
                    next = level == 1 ? U16(a, end - 2) : 0; ext = end;
                    e.Offset = end;
                }
                // Extended headers: type byte, data, size of the next one. 1 = file name, 2 = directory.
                while (next != 0)
                {
                    byte type = a[ext];
                    string s = Compat.Latin1.GetString(a, (int)ext + 1, (int)next - 3);
                    if (type == 1) name = s; else if (type == 2) dir = s;
                    // Level 1 counts extended headers in the packed size, so each one moves the
                    // data start forward and shrinks Size.
                    if (level == 1) { e.Offset += next; e.Size -= next; }
                    // Each extended header ends with the next one's size; a size of zero ends the
                    // chain.
                    long at = ext + next - 2;
                    ext += next; next = U16(a, at);
                }
                // Directory parts are separated by 0xFF bytes, and trailing separators are trimmed
                // before the join.
                e.Name = (dir.Length > 0 ? dir.TrimEnd('\xff', '/', '\\') + "/" : "") + name;
                e.Name = e.Name.Replace('\xff', '/').Replace('\\', '/');
                // Directory entries are left out of the list, but p still moves past them.
                if (e.Method != "-lhd-") list.Add(e);
                p = e.Offset + e.Size;
            }
            return list;
        }

        /// <summary>Unpacked bytes of one entry; throws on an unknown method. The caller compares
        /// Crc16 of the result with the entry's Crc.</summary>
        public static byte[] Decode(byte[] a, Entry e)
        {
            var o = e.Method switch
            {
                "-lh0-" => new byte[e.Size],
                "-lh5-" => Unpack(a, e, 14, 4),         // position codes and their bit width grow
                "-lh6-" => Unpack(a, e, 16, 5),         // with the dictionary (8, 32, 64 KB)
                "-lh7-" => Unpack(a, e, 17, 5),
                _ => throw new NotSupportedException(e.Name + ": LHA method " + e.Method + " is not supported.")
            };
            // Stored entries copy Size bytes and OrigSize is not used here, so a mismatch shows up
            // only in Extract's length check.
            if (e.Method == "-lh0-") Array.Copy(a, e.Offset, o, 0, o.Length);
            return o;
        }

        /// <summary>CRC-16 (reflected, polynomial 0xA001, start 0) as LHA stores it: RNC's own.</summary>
        public static ushort Crc16(byte[] d) => Rnc.Crc(d, 0, d.Length);

        public static void Extract(string file, string dest) => Extract(file, dest, _ => true);

        /// <summary>Writes the wanted entries under dest; a name that leaves dest throws.</summary>
        public static void Extract(string file, string dest, Func<string, bool> want)
        {
            var a = File.ReadAllBytes(file);
            // The trailing separator stops the prefix test below from accepting a sibling folder
            // whose name merely starts with dest's.
            var root = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var e in Read(a).Where(e => want(e.Name)))
            {
                // GetFullPath resolves "..", so a name such as ../x ends outside root and fails
                // the test before anything is written for it.
                var full = Path.GetFullPath(Path.Combine(root, e.Name.Replace('/', Path.DirectorySeparatorChar)));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Archive entry outside the target folder: " + e.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                var bytes = Decode(a, e);
                // Earlier entries stay on disk when a later one fails this check.
                if (bytes.Length != e.OrigSize || Crc16(bytes) != e.Crc) throw new InvalidDataException(e.Name + ": CRC error in the archive.");
                File.WriteAllBytes(full, bytes);
            }
        }

        // ---- -lh5-/-lh6-/-lh7-: LZSS with static Huffman blocks ----

        sealed class Bits
        {
            readonly byte[] d; long p, end; int bit;
            public Bits(byte[] d, long p, long n) { this.d = d; this.p = p; end = p + n; }
            public int One()
            {
                // Past the packed data every bit reads as zero rather than failing.
                int v = p < end ? (d[p] >> (7 - bit)) & 1 : 0;
                if (++bit == 8) { bit = 0; p++; }
                return v;
            }
            public int Get(int n) { int v = 0; while (n-- > 0) v = v << 1 | One(); return v; }
        }

        /// <summary>Canonical Huffman code from code lengths, read MSB first; one symbol and no
        /// lengths means that symbol takes no bits.</summary>
        sealed class Huff
        {
            readonly int[] count = new int[17], sym;
            readonly int single = -1;
            public Huff(int[] len, int single = -1)
            {
                this.single = single;
                sym = new int[len.Length];
                // count[l] is how many symbols have code length l; length 0 marks an unused
                // symbol, so its count is cleared.
                foreach (int l in len) count[l]++;
                count[0] = 0;
                int k = 0;
                // Symbols are ordered by length, ties by symbol number, the order in which
                // canonical codes are handed out.
                for (int l = 1; l <= 16; l++)
                    for (int s = 0; s < len.Length; s++) if (len[s] == l) sym[k++] = s;
            }
            public int Next(Bits b)
            {
                if (single >= 0) return single;
                int code = 0, first = 0, index = 0;
                // One bit is added per length; first is the smallest code of that length. With
                // lengths A=1, B=2, C=2, bit 0 gives A, while bits 1,1 give code 3 against first 2
                // at length 2, so sym[1 + 1] = C.
                for (int l = 1; l <= 16; l++)
                {
                    code |= b.One();
                    if (code - first < count[l]) return sym[index + code - first];
                    index += count[l]; first = (first + count[l]) << 1; code <<= 1;
                }
                throw new InvalidDataException("Bad LHA Huffman code.");
            }
        }

        /// <summary>
        /// A count of lengths comes first in nbit bits; zero means a single symbol, read next in
        /// nbit bits. Each length takes 3 bits, and 7 grows by one per following 1 bit: 7 then
        /// 1,1,0 gives 9. After the special-th length a 2-bit count of zero lengths follows; -1
        /// never matches.
        /// </summary>
        static Huff PtLen(Bits b, int nn, int nbit, int special)
        {
            int n = b.Get(nbit);
            if (n == 0) return new Huff(new int[nn], b.Get(nbit));
            var len = new int[nn];
            for (int i = 0; i < n && i < nn;)
            {
                int c = b.Get(3);
                if (c == 7) while (b.One() == 1) c++;
                len[i++] = c;
                if (i == special) for (int z = b.Get(2); z > 0 && i < nn; z--) len[i++] = 0;
            }
            return new Huff(len);
        }

        static Huff CLen(Bits b, Huff pt)
        {
            const int NC = 510;
            // 510 symbols: 256 literals, then match lengths. Pre-tree symbols 0, 1 and 2 stand for
            // runs of one, 3 to 18, or 20 to 531 zero lengths; a larger symbol c is a length of c
            // - 2.
            int n = b.Get(9);
            if (n == 0) return new Huff(new int[NC], b.Get(9));
            var len = new int[NC];
            for (int i = 0; i < n && i < NC;)
            {
                int c = pt.Next(b);
                if (c > 2) { len[i++] = c - 2; continue; }
                int z = c == 0 ? 1 : c == 1 ? b.Get(4) + 3 : b.Get(9) + 20;
                while (z-- > 0 && i < NC) len[i++] = 0;
            }
            return new Huff(len);
        }

        static byte[] Unpack(byte[] a, Entry e, int np, int pBits)
        {
            var o = new byte[e.OrigSize];
            var b = new Bits(a, e.Offset, e.Size);
            Huff c = null, p = null;
            int block = 0;
            for (long w = 0; w < o.Length;)
            {
                // Each block opens with a 16-bit symbol count and fresh tables; block becomes
                // count - 1 because the symbol decoded next already belongs to the block.
                if (block-- == 0)
                {
                    block = b.Get(16) - 1;
                    // The pre-tree is read first because CLen decodes through it; the position
                    // table follows, as in the bit stream.
                    c = CLen(b, PtLen(b, 19, 5, 3));
                    p = PtLen(b, np, pBits, -1);
                }
                int s = c.Next(b);
                // From 256 up a symbol is a match of s - 253 bytes, so 256 is the shortest match,
                // 3 bytes.
                if (s < 256) { o[w++] = (byte)s; continue; }
                int d = p.Next(b);
                // Codes 0 and 1 are distances as they stand; a higher code d adds d - 1 extra bits
                // to 2^(d-1): code 4 with bits 101 gives 13.
                if (d > 1) d = (1 << (d - 1)) + b.Get(d - 1);
                long from = w - d - 1;
                if (from < 0) throw new InvalidDataException("Bad LHA distance.");
                // Copying byte by byte lets a match overlap its own output: distance 0 with length
                // 5 repeats the previous byte five times. The copy stops at OrigSize.
                for (int n = s - 253; n > 0 && w < o.Length; n--) o[w++] = o[from++];
            }
            return o;
        }
    }

    /// <summary>The entry paths of an LHA archive.</summary>
    internal static class LhaIndex
    {
        /// <summary>'/'-separated entry paths; an unreadable archive gives an empty list.</summary>
        public static List<string> List(string path)
        {
            try { return Lha.Read(File.ReadAllBytes(path)).Select(e => e.Name).ToList(); }
            catch { return new List<string>(); }
        }
    }
}
