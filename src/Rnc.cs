/*
 * Unpacks an 'RNC' method-1 buffer and returns the bytes only when their CRC matches the header.
 * After the 18-byte header, a Bits reader serves bits low-first from little-endian 16-bit words.
 * Each chunk begins with three Huffman tables built by Table, for literal run lengths, match
 * distances and match lengths, and a 16-bit count of runs; Decode turns bits into values through
 * those tables, and literal bytes are copied straight from the stream.
 */
using System;

namespace AmigaWinLauncher
{
    // RNC1 ('RNC'+1) decruncher — unpacks packed game files so music
    // inside them can be found.
    static class Rnc
    {
        sealed class Huff
        {
            public uint[] Code = new uint[32];
            public int[] Len = new int[32], Value = new int[32];
            public int Count;
        }

        sealed class Bits
        {
            readonly byte[] d;
            public int P;
            ulong buf;
            int count;

            public Bits(byte[] data, int start) { d = data; P = start; buf = Word(P); count = 16; }
            /// <summary>
            /// Reads past the end yield a lone byte or 0 instead of throwing.
            /// </summary>
            public uint Word(int at) { return at + 1 < d.Length ? (uint)(d[at] | (d[at + 1] << 8)) : (at < d.Length ? (uint)d[at] : 0u); }
            public uint Peek(uint mask) { return (uint)(buf & mask); }
            /// <summary>
            /// Keeps at least 16 bits buffered: when fewer remain, the word at P+2 is loaded above
            /// them, so P always marks the word in the upper half.
            /// </summary>
            public void Advance(int n) { buf >>= n; count -= n; if (count < 16) { P += 2; buf |= (ulong)Word(P) << count; count += 16; } }
            public uint Read(uint mask, int n) { uint v = Peek(mask); Advance(n); return v; }
            // after literal bytes were copied straight from the stream,
            // reload the upper word of the bit buffer from the new position
            public void Fix() { count -= 16; buf &= (1UL << count) - 1UL; buf |= (ulong)Word(P) << count; count += 16; }
        }

        static void Table(Huff h, Bits b)
        {
            int n = (int)b.Read(31, 5);
            h.Count = 0;
            if (n == 0) return;
            var lens = new int[n];
            int max = 1;
            for (int i = 0; i < n; i++) { lens[i] = (int)b.Read(15, 4); if (lens[i] > max) max = lens[i]; }
            uint code = 0;
            // Canonical codes: shorter lengths first, symbol order within a length, doubling
            // between lengths. For lengths {2,1,2} symbol 1 gets 0, then symbols 0 and 2 get 10
            // and 11.
            for (int len = 1; len <= max; len++)
            {
                for (int s = 0; s < n; s++)
                    if (lens[s] == len)
                    {
                        uint c = 0;
                        // Bit-reversed to match the low-first reader, so code 01 of length 2
                        // becomes 10.
                        for (int k = 0; k < len; k++) if ((code & (1u << k)) != 0) c |= 1u << (len - 1 - k);
                        h.Code[h.Count] = c;
                        h.Len[h.Count] = len;
                        h.Value[h.Count] = s;
                        h.Count++;
                        code++;
                    }
                code <<= 1;
            }
        }

        static int Decode(Huff h, Bits b)
        {
            int i = 0;
            for (; i < h.Count; i++) if (b.Peek((1u << h.Len[i]) - 1) == h.Code[i]) break;
            if (i == h.Count) return -1;
            b.Advance(h.Len[i]);
            int v = h.Value[i];
            // Values from 2 up name a bit count: the result is 2^(v-1) plus v-1 further bits, so
            // v=4 gives 8 to 15.
            if (v >= 2) v = (1 << (v - 1)) | (int)b.Read((1u << (v - 1)) - 1, v - 1);
            return v;
        }

        static ushort[] crcTable;
        internal static ushort Crc(byte[] d, int at, int len)
        {
            if (crcTable == null)
            {
                var t = new ushort[256];
                for (int i = 0; i < 256; i++)
                {
                    uint v = (uint)i;
                    // Reflected CRC-16 with polynomial 0xa001; the table is built once, on the
                    // first call.
                    for (int k = 0; k < 8; k++) v = (v & 1) != 0 ? (v >> 1) ^ 0xa001 : v >> 1;
                    t[i] = (ushort)v;
                }
                crcTable = t;
            }
            uint crc = 0;
            for (int i = 0; i < len; i++) crc = crcTable[(crc ^ d[at + i]) & 0xff] ^ (crc >> 8);
            return (ushort)crc;
        }

        public static byte[] Unpack(byte[] f)
        {
            try
            {
                if (f.Length < 18 || f[0] != 'R' || f[1] != 'N' || f[2] != 'C' || f[3] != 1) return null;
                int ulen = (f[4] << 24) | (f[5] << 16) | (f[6] << 8) | f[7];
                int clen = (f[8] << 24) | (f[9] << 16) | (f[10] << 8) | f[11];
                int crcu = (f[12] << 8) | f[13];
                if (ulen <= 0 || ulen > 32 * 1024 * 1024 || clen <= 0 || 18 + clen > f.Length + 2) return null;
                var o = new byte[ulen];
                int outp = 0;
                var br = new Bits(f, 18);
                br.Advance(2);
                var raw = new Huff(); var dist = new Huff(); var len = new Huff();
                while (outp < ulen)
                {
                    Table(raw, br); Table(dist, br); Table(len, br);
                    int blocks = (int)br.Read(65535, 16);
                    for (;;)
                    {
                        int c = Decode(raw, br);
                        if (c < 0) return null;
                        if (c > 0)
                        {
                            if (outp + c > ulen || br.P + c > f.Length) return null;
                            Array.Copy(f, br.P, o, outp, c);
                            // Literals start at the word already loaded at P; Fix then drops that
                            // word and reloads from after the copied bytes.
                            outp += c; br.P += c; br.Fix();
                        }
                        // The last run in a chunk has no match after it.
                        if (--blocks <= 0) break;
                        int dMode = Decode(dist, br);
                        int lMode = Decode(len, br);
                        if (dMode < 0 || lMode < 0) return null;
                        int off = dMode + 1, ln = lMode + 2;
                        if (off > outp || outp + ln > ulen) return null;
                        // off may be shorter than ln, so the byte-by-byte copy repeats: off 1
                        // fills ln bytes with the last output byte.
                        for (int i = 0; i < ln; i++, outp++) o[outp] = o[outp - off];
                    }
                }
                return Crc(o, 0, ulen) == crcu ? o : null;
            }
            catch { return null; }
        }
    }
}
