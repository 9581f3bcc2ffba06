/*
 * Exercises the file-format readers with small hand-built inputs: ProTracker playback, LHA reading
 * and extraction, ADF disk images, WHDLoad slave headers and options, and Kickstart ROM scanning.
 * Each test gets a fresh temporary folder from the constructor, which Dispose deletes again.
 * Inputs are built in memory by helpers such as Stored, Slave and Rom, so no fixture files are
 * needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class FormatTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test has its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "fmt-" + Guid.NewGuid().ToString("N"));
        public FormatTests() => Directory.CreateDirectory(dir);
        public void Dispose() => Directory.Delete(dir, true);

        static readonly System.Text.Encoding Latin1 = Compat.Latin1;

        [Fact]
        public void RetriggerRestartsAShortSampleThatHasFinished()
        {
            // One pattern: row 0 plays sample 1 (32 bytes, no loop) at period 428 with E93, a
            // retrigger every third tick.
            var m = new byte[1084 + 1024 + 32];
            // Sample records start at offset 20, 30 bytes each. Sample 1's length is 16, counted
            // in words, which gives the 32 bytes, followed by volume 64 and a repeat length of 1.
            m[20 + 23] = 16; m[20 + 25] = 64; m[20 + 29] = 1;
            // A song length of 1 means only the first pattern position is played.
            m[950] = 1;
            // The M.K. tag at 1080 marks a 31-sample, 4-channel module whose first pattern starts
            // at 1084.
            Latin1.GetBytes("M.K.").CopyTo(m, 1080);
            // Row 0, channel 0 holds the period 428 split into high and low bytes, then sample
            // number 1 in the upper nibble of the third byte beside effect E. The value 0x93 gives
            // E9 with parameter 3.
            m[1084] = 428 >> 8; m[1085] = 428 & 0xFF; m[1086] = 0x1E; m[1087] = 0x93;
            // The 1024-byte pattern (64 rows of four 4-byte cells) is followed by the sample's 32
            // bytes, all set to a nonzero level.
            for (int i = 0; i < 32; i++) m[1084 + 1024 + i] = 100;
            var song = new ProTracker(m, 44100);
            // The buffer holds four ticks of stereo frames, two shorts per frame; 882 frames per
            // tick comes from 44100 × 2.5 / 125.
            var buf = new short[882 * 4 * 2];
            song.Render(buf, 882 * 4, 1f);
            // A tick is 882 frames at 125 BPM; the note is over by frame 200, tick 3 plays it again.
            Assert.All(buf.Skip(2 * 400).Take(2 * 2000), v => Assert.Equal(0, v));
            // Tick 3 starts at frame 882 × 3 = 2646, which is index 5292 in the interleaved
            // buffer, and there the sound must be back.
            Assert.Contains(buf.Skip(2 * 882 * 3).Take(2 * 100), v => v != 0);
        }

        // Made with jlha (level 1 header, -lh5-): Game/ReadMe, 69 bytes.
        const string Lh5 = "H94tbGg1LTUAAABFAAAAhKCPXSABBlJlYWRNZSptAAUAAKCsCAACR2FtZf8AAAAaQlKNSpfcAfzOfwSEhLy3hBGDVIVyggV9Rki9aW4cCN98Zlh9lQAA";

        [Fact]
        public void Lh5EntryDecodesAndBadCrcIsCaught()
        {
            var a = Convert.FromBase64String(Lh5);
            // The archive holds exactly one entry.
            var e = Lha.Read(a).Single();
            Assert.Equal("Game/ReadMe", e.Name);
            var text = Latin1.GetString(Lha.Decode(a, e));
            Assert.Equal(string.Concat(Enumerable.Repeat("Amiga WHDLoad install. ", 2)) + "Amiga WHDLoad install!\n", text);
            // The CRC-16 stored with the entry matches the decoded text.
            Assert.Equal(e.Crc, Lha.Crc16(Latin1.GetBytes(text)));

            // Flipping one bit near the end changes what Decode returns, so its CRC no longer
            // matches and Extract refuses the file with InvalidDataException.
            a[a.Length - 10] ^= 0x40;
            Assert.NotEqual(e.Crc, Lha.Crc16(Lha.Decode(a, e)));
            File.WriteAllBytes(Path.Combine(dir, "bad.lha"), a);
            Assert.Throws<InvalidDataException>(() => Lha.Extract(Path.Combine(dir, "bad.lha"), Path.Combine(dir, "out")));
        }

        // A level-0 header with a stored (-lh0-) file, then the end mark.
        internal static byte[] Stored(string name, byte[] data)
        {
            var n = Latin1.GetBytes(name);
            // The two leading bytes are placeholders; h[0] is set to the header size once the rest
            // of the header is known.
            var h = new List<byte> { 0, 0 };
            h.AddRange(Latin1.GetBytes("-lh0-"));
            // Packed and original size are equal for stored data and are written in the machine's
            // byte order, little-endian on x86 and x64.
            h.AddRange(BitConverter.GetBytes(data.Length)); h.AddRange(BitConverter.GetBytes(data.Length));
            // These bytes are a zero four-byte time stamp, attribute 0x20, header level 0 and the
            // name length.
            h.AddRange(new byte[] { 0, 0, 0, 0, 0x20, 0, (byte)n.Length }); h.AddRange(n);
            h.AddRange(BitConverter.GetBytes(Lha.Crc16(data)));
            // The size leaves out the two leading bytes. A 14-char name gives 2 + 5 + 4 + 4 + 7 +
            // 14 + 2 = 38 bytes, so h[0] = 36.
            h[0] = (byte)(h.Count - 2);
            // A single zero byte after the data ends the archive.
            return h.Concat(data).Concat(new byte[] { 0 }).ToArray();
        }

        [Fact]
        public void ExtractWritesStoredFilesAndRefusesPathEscape()
        {
            var data = Latin1.GetBytes("slave bytes");
            File.WriteAllBytes(Path.Combine(dir, "ok.lha"), Stored("Game\\C\\WHDLoad", data));
            // The filter sees the name with forward slashes even though it was stored with
            // backslashes. The file lands under out as Game/C/WHDLoad.
            Lha.Extract(Path.Combine(dir, "ok.lha"), Path.Combine(dir, "out"), n => n.IndexOf("/C/WHDLoad") >= 0);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "out", "Game", "C", "WHDLoad")));
            // LhaIndex reports the same slash form of the name.
            Assert.Equal(new[] { "Game/C/WHDLoad" }, LhaIndex.List(Path.Combine(dir, "ok.lha")));

            File.WriteAllBytes(Path.Combine(dir, "bad.lha"), Stored("../evil", data));
            // A name that climbs out of the target with ../ is refused, and nothing is written to
            // the folder above out.
            Assert.Throws<InvalidDataException>(() => Lha.Extract(Path.Combine(dir, "bad.lha"), Path.Combine(dir, "out")));
            Assert.False(File.Exists(Path.Combine(dir, "evil")));
        }

        [Fact]
        public void LhaIndexOfAnUnreadableArchiveIsEmpty()
        {
            // Keeping only 30 bytes cuts the archive inside the name, which starts at byte 22.
            // Listing such a file gives an empty list rather than an exception.
            File.WriteAllBytes(Path.Combine(dir, "cut.lha"), Stored("Game/Game.slave", new byte[100]).Take(30).ToArray());
            Assert.Empty(LhaIndex.List(Path.Combine(dir, "cut.lha")));
        }

        /// <summary>
        /// Reads a big-endian 32-bit value, the byte order of Amiga disk structures.
        /// </summary>
        static uint Long(byte[] d, int p) => (uint)(d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]);

        [Fact]
        public void BlankDiskReadsBackAsBootableAmigaDos()
        {
            var f = Path.Combine(dir, "Save disk.adf");
            AdfInfo.CreateBlank(f, "Save");
            var a = AdfInfo.Read(f);
            Assert.Equal((DiskFormat.AmigaDos, true, false, "Save", "OFS"), (a.Format, a.Bootable, a.HighDensity, a.VolumeName, a.DosType));
            // Root (880) and bitmap (881) blocks sum to 0; the bitmap marks only those two used.
            var d = File.ReadAllBytes(f);
            // Each 512-byte block is 128 longs, and adding them with uint wraparound must give 0.
            foreach (int b in new[] { 880, 881 })
                Assert.Equal(0u, Enumerable.Range(0, 128).Aggregate(0u, (s, i) => s + Long(d, b * 512 + i * 4)));
            // The bitmap's first long is its checksum, so the map starts at offset 4 and bit n
            // stands for block n + 2. Block 880 is 878 = 27 × 32 + 14, so long 27 has bits 14 and
            // 15 clear for blocks 880 and 881, which gives 0xffff3fff.
            Assert.Equal(0xffff3fffu, Long(d, 881 * 512 + 4 + 27 * 4));
        }

        [Fact]
        public void UninstalledGzippedDosDiskIsNotBootableAndOtherImagesAreCustom()
        {
            // 901120 bytes is 80 × 2 × 11 × 512, a double-density disk. Apart from "DOS" and a
            // zero byte at the start, it is all zeros.
            var d = new byte[901120];
            Latin1.GetBytes("DOS").CopyTo(d, 0);
            // The image is gzipped under an .adz name, so Read must unpack it before looking
            // inside.
            using (var z = new System.IO.Compression.GZipStream(File.Create(Path.Combine(dir, "plain.adz")), System.IO.Compression.CompressionMode.Compress))
                z.Write(d, 0, d.Length);
            var a = AdfInfo.Read(Path.Combine(dir, "plain.adz"));
            Assert.Equal((DiskFormat.AmigaDos, false), (a.Format, a.Bootable));

            // The same bytes under an .ipf name are reported as Custom.
            File.WriteAllBytes(Path.Combine(dir, "game.ipf"), d);
            Assert.Equal(DiskFormat.Custom, AdfInfo.Read(Path.Combine(dir, "game.ipf")).Format);
        }

        // A hunk executable whose code hunk holds a v17 slave header and its strings.
        internal static byte[] Slave()
        {
            var h = new List<byte>();
            // W writes a 16-bit value big-endian, and L writes a 32-bit value as two W calls.
            void W(int v) { h.Add((byte)(v >> 8)); h.Add((byte)v); }
            void L(uint v) { W((int)(v >> 16)); W((int)v); }
            L(0x70ff4e75); h.AddRange(Latin1.GetBytes("WHDLOADS"));
            // Version 17 and a flags word come first, followed by further header fields.
            W(17); W(0x20 | 0x10); L(0x80000); L(0); W(0); W(0); W(0);
            h.Add(0x58); h.Add(0x59);                  // keydebug, keyexit = F10
            L(0x10000);                                // ExpMem
            var strings = new[] { "Lotus Turbo Challenge", "1990 Gremlin", "Install 1.2\xff(01.02.2003)", "40068.A1200", "C1:B:Infinite time;BW" };
            // The strings start at offset 52. That is 12 bytes of long and tag, 18 bytes of
            // fields, 2 key bytes, 4 for ExpMem, 8 for four string offsets, 6 for kicksize and
            // kickcrc, and 2 for ws_config.
            int at = 52;
            foreach (var (s, i) in strings.Select((s, i) => (s, i)))
            {
                if (i == 4) { L(0x80000); W(0x1234); }  // kicksize, kickcrc before ws_config
                // Each offset is the previous one plus the string and its zero byte, so the name
                // sits at 52 and the copy string at 52 + 22 = 74.
                W(at); at += s.Length + 1;
            }
            foreach (var s in strings) { h.AddRange(Latin1.GetBytes(s)); h.Add(0); }
            while (h.Count % 4 != 0) h.Add(0);
            var f = new List<byte>();
            // Reverse puts BitConverter's bytes into big-endian order on a little-endian machine.
            foreach (uint v in new uint[] { 0x3f3, 0, 1, 0, 0, (uint)h.Count / 4, 0x3e9, (uint)h.Count / 4 })
                f.AddRange(BitConverter.GetBytes(v).Reverse());
            return f.Concat(h).Concat(new byte[] { 0, 0, 3, 0xf2 }).ToArray();
        }

        [Fact]
        public void SlaveHeaderReadsBack()
        {
            var s = WhdSlave.Read(Slave());
            // The 0xff byte in the info string reads back as a newline.
            Assert.Equal(("Lotus Turbo Challenge", "1990 Gremlin", "Install 1.2\n(01.02.2003)", "40068.A1200", 17, true),
                         (s.Name, s.Copy, s.Info, s.Kick, s.Version, s.ReqAga));
            // The keyexit byte 0x59 is shown as F10.
            Assert.Equal("F10", WhdSlave.KeyName(s.QuitKey));
            // BW in the config string is not an option, so only C1 is left.
            Assert.Equal("Infinite time", s.Options.Single().Text);
            Assert.Null(WhdSlave.Read(Latin1.GetBytes("not a hunk file at all, just some text")));
        }

        [Fact]
        public void ChosenOptionsBecomeCustomArguments()
        {
            // BW is skipped, and X entries give one option per bit, keyed C3:0 and C3:2.
            var o = WhdOption.Parse("BW;C1:B:Infinite lives;C2:L:Start level:1,2,3;C3:X:No music:0;C3:X:No sfx:2;C4:B:Unused");
            Assert.Equal(new[] { "C1", "C2", "C3:0", "C3:2", "C4" }, o.Select(x => x.Key));
            var chosen = new Dictionary<string, int> { ["C1"] = 1, ["C2"] = 2, ["C3:0"] = 1, ["C3:2"] = 1 };
            // C1 on gives 1 and list choice 2 gives 2. C3 bits 0 and 2 add up to 1 + 4 = 5. C4 is
            // not chosen and adds nothing.
            Assert.Equal("CUSTOM1=1 CUSTOM2=2 CUSTOM3=5", WhdOption.Arguments(o, chosen));
        }

        // A ROM image: kick header, version.revision, and optional text inside.
        static byte[] Rom(int size, int ver, int rev, string inside = "")
        {
            var d = new byte[size];
            // The header bytes depend on size: 524288 bytes gets one pair of values, and any other
            // size gets the other pair.
            new byte[] { 0x11, (byte)(size == 524288 ? 0x14 : 0x11), 0x4e, 0xf9, 0, (byte)(size == 524288 ? 0xf8 : 0xfc), 0, 0xd2 }.CopyTo(d, 0);
            // Version and revision are big-endian words at offsets 12 and 14.
            d[12] = (byte)(ver >> 8); d[13] = (byte)ver; d[14] = (byte)(rev >> 8); d[15] = (byte)rev;
            // Text at offset 1000 lets a test mark a ROM, as card.resource marks the 40.68 one.
            Latin1.GetBytes(inside).CopyTo(d, 1000);
            return d;
        }

        [Fact]
        public void RomScannerFindsAndPicksRoms()
        {
            File.WriteAllBytes(Path.Combine(dir, "kick13.rom"), Rom(262144, 34, 5));
            File.WriteAllBytes(Path.Combine(dir, "kick204.rom"), Rom(524288, 37, 175));
            File.WriteAllBytes(Path.Combine(dir, "kick31.rom"), Rom(524288, 40, 68, "card.resource"));
            // An all-zero file and a file named as an extended ROM are not listed as Kickstarts.
            File.WriteAllBytes(Path.Combine(dir, "junk.rom"), new byte[262144]);
            File.WriteAllBytes(Path.Combine(dir, "amiga-ext-310-cd32.rom"), new byte[524288]);
            var roms = RomScanner.Scan(dir);
            // Sorted strings are compared, so the scan order does not matter.
            Assert.Equal(new[] { "34.5 A500", "37.175 A500+", "40.68 A1200" },
                         roms.Select(r => r.Version + "." + r.Revision + " " + r.Model).OrderBy(x => x));
            Assert.Equal(34, RomScanner.Pick(roms, Machine.A500).Version);
            // PickKick2 takes the version 37 ROM where Pick takes 34.
            Assert.Equal(37, RomScanner.PickKick2(roms, Machine.A500).Version);
            Assert.Equal(40, RomScanner.Pick(roms, Machine.A1200).Version);
            // None of these ROMs is CD32, so the result is null.
            Assert.Null(RomScanner.Pick(roms, Machine.CD32));
            // Extended finds the extended image by its file name.
            Assert.EndsWith("cd32.rom", RomScanner.Extended(dir, Machine.CD32));
            // A missing folder gives an empty list, not an exception.
            Assert.Empty(RomScanner.Scan(Path.Combine(dir, "no such folder")));
        }

        [Fact]
        public void EncryptedRomIsReadWithRomKey()
        {
            var key = Latin1.GetBytes("a made-up key");
            var rom = Rom(524288, 40, 60);
            File.WriteAllBytes(Path.Combine(dir, "rom.key"), key);
            File.WriteAllBytes(Path.Combine(dir, "cd32.rom"),
                Latin1.GetBytes("AMIROMTYPE1").Concat(rom.Select((b, i) => (byte)(b ^ key[i % key.Length]))).ToArray());
            // The decoded 512 KB ROM at 40.60 is reported as CD32.
            Assert.Equal("CD32", RomScanner.Pick(RomScanner.Scan(dir), Machine.CD32).Model);
        }
    }
}
