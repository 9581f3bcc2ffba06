using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AmigaWinLauncher
{
    /// <summary>A Kickstart ROM file: version.revision from its header, and the machine it is for.</summary>
    internal sealed class RomInfo
    {
        public int Version, Revision;
        public string Model = "";         // "A500", "A500+", "A600", "A1200", "A4000", "CD32" or "" (any)
        public string Path = "";

        /// <summary>Shown in the game's notes, e.g. "Kickstart 34.5 A500 (kick13.rom)".</summary>
        public override string ToString() => $"Kickstart {Version}.{Revision} {Model}".TrimEnd() + " (" + System.IO.Path.GetFileName(Path) + ")";
    }

    /// <summary>Finds Kickstart ROMs by their content and picks one for a machine.</summary>
    internal static class RomScanner
    {
        const int K256 = 262144, K512 = 524288, Cloanto = 11;   // "AMIROMTYPE1" before encrypted data

        /// <summary>The Kickstart ROMs in a folder (not its subfolders); never throws.</summary>
        public static List<RomInfo> Scan(string folder)
        {
            var list = new List<RomInfo>();
            try
            {
                foreach (var f in Directory.GetFiles(folder))
                    try
                    {
                        long n = new FileInfo(f).Length;
                        if (n != K256 && n != K512 && n != K256 + Cloanto && n != K512 + Cloanto) continue;
                        var d = File.ReadAllBytes(f);
                        if (n % 1024 == Cloanto)
                        {
                            // Amiga Forever's encrypted ROMs: the data XOR rom.key from the same folder.
                            if (Compat.Latin1.GetString(d, 0, Cloanto) != "AMIROMTYPE1") continue;
                            var key = File.ReadAllBytes(System.IO.Path.Combine(folder, "rom.key"));
                            d = d.Skip(Cloanto).Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray();
                        }
                        // 256 KB ROMs start 11 11 4E F9 00 FC, 512 KB ones 11 14 4E F9 00 F8 (jmp into the ROM).
                        if (d[0] != 0x11 || (d[1] != 0x11 && d[1] != 0x14) || d[2] != 0x4e || d[3] != 0xf9 || d[4] != 0
                            || (d[5] != 0xf8 && d[5] != 0xfc)) continue;
                        int v = d[12] << 8 | d[13], r = d[14] << 8 | d[15];
                        list.Add(new RomInfo { Version = v, Revision = r, Model = ModelOf(v, r, d), Path = f });
                    }
                    catch { }
            }
            catch { }
            return list;
        }

        // The machine follows from version.revision; 512 KB 3.x ROMs with the PCMCIA card.resource
        // are the A1200's, the others the A4000's.
        static string ModelOf(int v, int r, byte[] d) => (v, r) switch
        {
            (33, _) or (34, _) => "A500",
            (37, 175) => "A500+",
            (37, >= 299) => "A600",
            (40, 60) => "CD32",
            (>= 39, _) when d.Length == K512 => Compat.Latin1.GetString(d).Contains("card.resource") ? "A1200" : "A4000",
            _ => ""
        };

        /// <summary>The best ROM for a machine in this order ("ver.rev" or model), or null.</summary>
        public static RomInfo Pick(List<RomInfo> roms, Machine m)
        {
            var want = m switch
            {
                Machine.A500 => new[] { "34.5", "33.180", "37.175", "40.63" },
                Machine.A500Plus => new[] { "37.175", "A600", "40.63", "34.5" },
                Machine.A600 => new[] { "A600", "40.63", "37.175", "34.5" },
                Machine.CD32 => new[] { "CD32" },
                Machine.CDTV => new[] { "34.5" },
                _ => new[] { "A1200", "A4000" }
            };
            int Rank(RomInfo r) => Array.FindIndex(want, w => w == r.Version + "." + r.Revision || w == r.Model);
            // Among equals KS 3.1 (version 40) goes first, then the newest.
            return roms.Where(r => Rank(r) >= 0).OrderBy(Rank).ThenBy(r => r.Version == 40 ? 0 : 1)
                       .ThenByDescending(r => r.Version * 1000 + r.Revision).FirstOrDefault();
        }

        /// <summary>The best Kickstart 2.0+ (version 37 or newer) ROM for a machine, or null.</summary>
        public static RomInfo PickKick2(List<RomInfo> roms, Machine m) => Pick(roms.Where(r => r.Version >= 37).ToList(), m);

        /// <summary>
        /// The CD32 (512 KB) or CDTV (256 KB) extended ROM: a file whose name holds "ext" and
        /// "cd32"/"cdtv", as Amiga Forever and TOSEC name them; null if none.
        /// </summary>
        public static string Extended(string folder, Machine m)
        {
            string tag = m == Machine.CD32 ? "cd32" : m == Machine.CDTV ? "cdtv" : null;
            long size = m == Machine.CD32 ? K512 : K256;
            if (tag == null) return null;
            try
            {
                return Directory.GetFiles(folder).FirstOrDefault(f =>
                {
                    var n = System.IO.Path.GetFileName(f).ToLowerInvariant();
                    long len = new FileInfo(f).Length;
                    return n.Contains(tag) && n.Contains("ext") && (len == size || len == size + Cloanto);
                });
            }
            catch { return null; }
        }
    }
}
