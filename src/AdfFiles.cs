/*
 * Lists the files on an AmigaDOS disk image held in memory, returning each file's name and bytes.
 * Read takes the middle block as the root, walks its 72 hash slots and each slot's chain of header
 * blocks, pushes subdirectories on a stack and hands file headers to ReadFile, which gathers data
 * blocks from the header and its extension blocks.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace AmigaWinLauncher
{
    // Just enough AmigaDOS reading to pull the music out of boot disks:
    // OFS/FFS root-block traversal (directory hash chains, file extension
    // blocks).
    static class AdfFiles
    {
        /// <summary>
        /// Big-endian 32-bit read; a value with the top bit set comes out negative, so bytes FF FF
        /// FF FD give -3.
        /// </summary>
        static int L(byte[] d, int at) { return (d[at] << 24) | (d[at+1] << 16) | (d[at+2] << 8) | d[at+3]; }

        public static List<(string name, byte[] data)> Read(byte[] d)
        {
            var files = new List<(string, byte[])>();
            bool ffs = (d[3] & 1) != 0;
            int blocks = d.Length / 512;
            // The root is the middle block: a 901120-byte image has 1760 blocks, so the root is
            // block 880.
            int root = blocks / 2;
            // Shared by all directories, so a block reached twice is visited once and looping
            // chains end.
            var seen = new HashSet<int>();
            var stack = new Stack<int>();
            stack.Push(root);
            while (stack.Count > 0 && files.Count < 400)
            {
                int b = stack.Pop();
                for (int i = 0; i < 72; i++)
                {
                    int h = L(d, b * 512 + 24 + i * 4);
                    int guard = 0;
                    // Block numbers 0 and 1 never count as headers; guard caps a single chain at
                    // 200 links.
                    while (h > 1 && h < blocks && seen.Add(h) && guard++ < 200)
                    {
                        int at = h * 512;
                        if (L(d, at) != 2) break; // not a header block
                        // The secondary type sits in the block's last long: 2 marks a directory,
                        // -3 a file.
                        int sec = L(d, at + 508);
                        if (sec == 2) stack.Push(h);
                        else if (sec == -3)
                        {
                            int nl = Math.Min((int)d[at + 432], 30);
                            string name = Compat.Latin1.GetString(d, at + 433, nl);
                            var data = ReadFile(d, h, ffs, blocks);
                            if (data != null) files.Add((name, data));
                        }
                        h = L(d, at + 496);
                    }
                }
            }
            return files;
        }

        static byte[] ReadFile(byte[] d, int header, bool ffs, int blocks)
        {
            int size = L(d, header * 512 + 324);
            if (size <= 0 || size > 2_000_000) return null;
            var o = new MemoryStream(size);
            int ext = header;
            int guard = 0;
            while (ext > 1 && ext < blocks && guard++ < 100 && o.Length < size)
            {
                int count = Math.Min(L(d, ext * 512 + 8), 72);
                for (int i = 0; i < count && o.Length < size; i++)
                {
                    // Pointers run from the end of the table backwards, so slot 71 holds the first
                    // data block.
                    int blk = L(d, ext * 512 + 24 + (71 - i) * 4);
                    if (blk <= 1 || blk >= blocks) return null;
                    int at = blk * 512;
                    if (ffs) o.Write(d, at, (int)Math.Min(512L, size - o.Length));
                    else
                    {
                        int n = Math.Min(L(d, at + 12), 488);
                        if (n <= 0) return null;
                        o.Write(d, at + 24, (int)Math.Min((long)n, size - o.Length));
                    }
                }
                ext = L(d, ext * 512 + 504);
            }
            return o.Length == size ? o.ToArray() : null;
        }
    }
}
