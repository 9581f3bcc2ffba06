using System;
using System.IO;

namespace AmigaWinLauncher
{
    /// <summary>What a floppy image holds: an AmigaDOS disk (boot block "DOS") or a custom format.</summary>
    internal sealed class AdfInfo
    {
        public DiskFormat Format = DiskFormat.Custom;
        public bool Bootable;             // boot block checksum valid, so the ROM runs it
        public bool HighDensity;          // 1760 KB image
        public string VolumeName = "";
        public string DosType = "";       // "OFS", "FFS", "OFS-INTL"…

        const int DD = 901120, HD = 1802240;
        static readonly string[] DosTypes = { "OFS", "FFS", "OFS-INTL", "FFS-INTL", "OFS-DC", "FFS-DC" };

        /// <summary>Never null; anything but a readable .adf/.adz (.dms, .ipf, …) stays Custom.</summary>
        public static AdfInfo Read(string path)
        {
            var a = new AdfInfo();
            try
            {
                var ext = Path.GetExtension(path).ToLowerInvariant();
                byte[] d;
                if (ext == ".adf") d = File.ReadAllBytes(path);
                else if (ext == ".adz" || ext == ".gz") d = ModFinder.Gunzip(File.ReadAllBytes(path));
                else return a;
                if (d == null) return a;
                if (d.Length != DD && d.Length != HD) return a;
                a.HighDensity = d.Length == HD;
                if (d[0] != 'D' || d[1] != 'O' || d[2] != 'S') return a;
                a.Format = DiskFormat.AmigaDos;
                a.DosType = d[3] < DosTypes.Length ? DosTypes[d[3]] : "DOS" + d[3];
                a.Bootable = BootSum(d) == 0xffffffff;
                int root = d.Length / 512 / 2 * 512;
                a.VolumeName = Compat.Latin1.GetString(d, root + 433, Math.Min((int)d[root + 432], 30));
            }
            catch { }
            return a;
        }

        /// <summary>Writes a formatted, empty 880 KB OFS disk with an installed (bootable) boot block.</summary>
        public static void CreateBlank(string path, string volumeName)
        {
            var d = new byte[DD];
            // Boot block: "DOS\0", checksum, root block 880, then the standard boot code:
            // FindResident("dos.library") and return its init address.
            Put(d, 0, 0x444f5300); Put(d, 8, 880);
            byte[] code = { 0x43, 0xfa, 0x00, 0x18, 0x4e, 0xae, 0xff, 0xa0, 0x4a, 0x80, 0x67, 0x0a, 0x20, 0x40,
                            0x20, 0x68, 0x00, 0x16, 0x70, 0x00, 0x4e, 0x75, 0x70, 0xff, 0x4e, 0x75 };
            code.CopyTo(d, 12);
            Compat.Latin1.GetBytes("dos.library").CopyTo(d, 38);
            Put(d, 4, ~BootSum(d));

            // Root block 880: T_HEADER, 72 hash slots, bitmap valid in block 881, name, dates, ST_ROOT.
            const int r = 880 * 512, bm = 881 * 512;
            Put(d, r, 2); Put(d, r + 12, 72);
            Put(d, r + 312, 0xffffffff); Put(d, r + 316, 881);
            var t = DateTime.Now - new DateTime(1978, 1, 1);
            foreach (int at in new[] { 420, 472, 484 })
            {
                Put(d, r + at, (uint)t.Days); Put(d, r + at + 4, (uint)(t.Hours * 60 + t.Minutes));
                Put(d, r + at + 8, (uint)(t.Seconds * 50));
            }
            var name = Compat.Latin1.GetBytes(volumeName.Length > 30 ? volumeName.Substring(0, 30) : volumeName);
            d[r + 432] = (byte)name.Length; name.CopyTo(d, r + 433);
            Put(d, r + 508, 1);
            Put(d, r + 20, (uint)-Sum(d, r));

            // Bitmap: one bit per block from block 2 on, set = free; 880 and 881 are used.
            for (int b = 2; b < 1760; b++)
                if (b != 880 && b != 881) d[bm + 4 + (b - 2) / 32 * 4 + 3 - (b - 2) % 32 / 8] |= (byte)(1 << ((b - 2) % 8));
            Put(d, bm, (uint)-Sum(d, bm));
            File.WriteAllBytes(path, d);
        }

        static uint Get(byte[] d, int p) => (uint)(d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]);
        static void Put(byte[] d, int p, uint v) { d[p] = (byte)(v >> 24); d[p + 1] = (byte)(v >> 16); d[p + 2] = (byte)(v >> 8); d[p + 3] = (byte)v; }

        /// <summary>Plain 32-bit sum of a 512-byte block (file-system blocks sum to 0).</summary>
        static uint Sum(byte[] d, int p) { uint s = 0; for (int i = 0; i < 512; i += 4) s += Get(d, p + i); return s; }

        /// <summary>Boot block sum with end-around carry over 1024 bytes; a valid block gives 0xFFFFFFFF.</summary>
        static uint BootSum(byte[] d)
        {
            uint s = 0;
            for (int i = 0; i < 1024; i += 4) { uint v = Get(d, i); s += v; if (s < v) s++; }
            return s;
        }
    }
}
