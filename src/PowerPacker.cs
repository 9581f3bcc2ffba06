/*
 * Unpacks a 'PP20' buffer, or returns null when its sizes, offset widths or bit stream don't check
 * out. The last four bytes give the output size and a count of padding bits, and bytes 4 to 7 give
 * the offset widths. A local Bits reader takes bits from the end of the packed data toward byte 8
 * while the output fills from its end toward index 0.
 */
using System;

namespace AmigaWinLauncher
{
    // PowerPacker 'PP20' decruncher: reads the bit stream backwards from
    // the end of the packed data and fills the output from its end.
    static class PowerPacker
    {
        public static byte[] Unpack(byte[] f)
        {
            if (f.Length < 16) return null;
            int trailer = f.Length - 4;
            int unpacked = (f[trailer] << 16) | (f[trailer+1] << 8) | f[trailer+2];
            int skipBits = f[trailer+3];
            if (unpacked <= 0 || unpacked > 16 * 1024 * 1024) return null;
            var offBits = new[] { (int)f[4], (int)f[5], (int)f[6], (int)f[7] };
            if (Array.Exists(offBits, b => b < 9 || b > 15)) return null;
            var o = new byte[unpacked];
            int src = trailer, start = 8, dst = unpacked, done = 0;
            uint bitBuf = 0;
            int bitsLeft = 0;
            // Refills a byte at a time from src downward, placing each above the bits already
            // held; the first bit taken becomes the top bit of v. Returns false once the stream
            // reaches byte 8.
            bool Bits(int n, out int v)
            {
                v = 0;
                while (bitsLeft < n)
                {
                    if (src <= start) return false;
                    bitBuf |= (uint)f[--src] << bitsLeft;
                    bitsLeft += 8;
                }
                bitsLeft -= n;
                for (int i = 0; i < n; i++) { v = (v << 1) | (int)(bitBuf & 1); bitBuf >>= 1; }
                return true;
            }
            try
            {
                if (!Bits(skipBits, out _)) return null;
                while (done < unpacked)
                {
                    if (!Bits(1, out int tg)) return null;
                    if (tg == 0)
                    {
                        int n = 1;
                        // Literal run: 1 plus 2-bit values, continuing while a value is 3, so 3
                        // then 1 gives 5 bytes.
                        do { if (!Bits(2, out tg)) return null; n += tg; } while (tg == 3);
                        while (n-- > 0)
                        {
                            if (!Bits(8, out tg) || dst == 0) return null;
                            o[--dst] = (byte)tg;
                            done++;
                        }
                        if (done == unpacked) break;
                    }
                    if (!Bits(2, out tg)) return null;
                    int nbits = offBits[tg];
                    // The 2-bit code picks the offset width and a length of code+2; code 3 reads
                    // one more bit, where 0 gives a 7-bit offset, then adds 3-bit values while
                    // they are 7.
                    int matchLen = tg + 2;
                    int off;
                    if (tg == 3)
                    {
                        if (!Bits(1, out tg)) return null;
                        if (tg == 0) nbits = 7;
                        if (!Bits(nbits, out off)) return null;
                        do { if (!Bits(3, out tg)) return null; matchLen += tg; } while (tg == 7);
                    }
                    else if (!Bits(nbits, out off)) return null;
                    if (dst + off >= unpacked) return null; // offset must stay inside the output
                    for (; matchLen-- > 0; dst--, done++)
                    {
                        if (dst == 0) return null;
                        o[dst - 1] = o[dst + off];
                    }
                }
                return o;
            }
            catch { return null; }
        }
    }
}
