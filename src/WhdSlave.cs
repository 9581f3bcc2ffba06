using System;
using System.Collections.Generic;
using System.Linq;

namespace AmigaWinLauncher
{
    /// <summary>
    /// The header of a WHDLoad slave (whdload.i, ws_*): a hunk executable whose first hunk starts
    /// with moveq #-1,d0 / rts and "WHDLOADS".
    /// </summary>
    internal sealed class WhdSlave
    {
        public int Version;               // ws_Version
        public bool ReqAga;               // ws_Flags has WHDLF_ReqAGA
        public byte QuitKey;              // ws_keyexit, Amiga raw key code
        public string Name = "", Copy = "", Info = "";
        public string Kick = "";          // ws_kickname without "kick", e.g. "34005.A500"
        public List<WhdOption> Options = new List<WhdOption>();   // from ws_config

        /// <summary>The slave's header, or null when the bytes are not a WHDLoad slave.</summary>
        public static WhdSlave Read(byte[] f)
        {
            uint L(int p) => (uint)(f[p] << 24 | f[p + 1] << 16 | f[p + 2] << 8 | f[p + 3]);
            if (f.Length < 32 || L(0) != 0x3f3) return null;
            // HUNK_HEADER: resident library names (none), table size, first and last hunk, hunk sizes.
            int p = 4;
            while (L(p) != 0) p += 4 + (int)L(p) * 4;
            int first = (int)L(p + 8), last = (int)L(p + 12);
            p += 16;
            for (int i = first; i <= last; i++) { if ((L(p) & 0xc0000000) == 0xc0000000) p += 4; p += 4; }
            if ((L(p) & 0x3fffffff) != 0x3e9) return null;       // HUNK_CODE
            int h = p + 8, end = h + (int)(L(p + 4) & 0x3fffffff) * 4;
            if (end > f.Length || end < h + 32 || Compat.Latin1.GetString(f, h + 4, 8) != "WHDLOADS") return null;

            int W(int o) => f[h + o] << 8 | f[h + o + 1];
            // RPTR: a word offset from the header start to a 0-terminated string; -1 bytes are line breaks.
            string S(int o)
            {
                int at = o + 2 <= end - h ? W(o) : 0;
                if (at == 0 || h + at >= end) return "";
                int e = Array.IndexOf(f, (byte)0, h + at, end - h - at);
                return Compat.Latin1.GetString(f, h + at, (e < 0 ? end : e) - h - at).Replace('\xff', '\n');
            }
            // WHDLF_ReqAGA is bit 5 of ws_Flags (Disk=1, NoError=2, EmulTrap=4, NoDivZero=8, Req68020=16, ReqAGA=32).
            var s = new WhdSlave { Version = W(12), ReqAga = (W(14) & 0x20) != 0 };
            if (s.Version >= 4) s.QuitKey = f[h + 31];
            if (s.Version >= 10) { s.Name = S(36); s.Copy = S(38); s.Info = S(40); }
            if (s.Version >= 16)
            {
                // ws_kickcrc $FFFF: ws_kickname points to a table of (crc, name) pairs; the first is taken.
                s.Kick = W(48) == 0xffff ? S(W(42) + 2) : S(42);
                if (s.Kick.StartsWith("kick", StringComparison.OrdinalIgnoreCase)) s.Kick = s.Kick.Substring(4);
            }
            if (s.Version >= 17) s.Options = WhdOption.Parse(S(50));
            return s;
        }

        static readonly string[] Rows = { "`1234567890-=\\", "QWERTYUIOP[]", "ASDFGHJKL;'", "ZXCVBNM,./" };

        /// <summary>Name of an Amiga raw key code, "" for an unknown one.</summary>
        public static string KeyName(byte k) => k switch
        {
            >= 0x50 and <= 0x59 => "F" + (k - 0x4f),
            0x45 => "Esc", 0x46 => "Del", 0x5f => "Help", 0x40 => "Space", 0x41 => "Backspace", 0x42 => "Tab",
            0x44 => "Return", 0x43 => "Num Enter", 0x0f => "Num 0", 0x3c => "Num .", 0x4a => "Num -",
            0x5a => "Num (", 0x5b => "Num )", 0x5c => "Num /", 0x5d => "Num *", 0x5e => "Num +",
            0x1d or 0x1e or 0x1f => "Num " + (k - 0x1c), 0x2d or 0x2e or 0x2f => "Num " + (k - 0x29), 0x3d or 0x3e or 0x3f => "Num " + (k - 0x36),
            0x4c => "Cursor Up", 0x4d => "Cursor Down", 0x4e => "Cursor Right", 0x4f => "Cursor Left",
            0x60 => "Left Shift", 0x61 => "Right Shift", 0x62 => "Caps Lock", 0x63 => "Ctrl",
            0x64 => "Left Alt", 0x65 => "Right Alt", 0x66 => "Left Amiga", 0x67 => "Right Amiga",
            > 0 and < 0x0e => Rows[0][k].ToString(),    // 0: no key set (old slaves)
            >= 0x10 and < 0x1c => Rows[1][k - 0x10].ToString(),
            >= 0x20 and < 0x2b => Rows[2][k - 0x20].ToString(),
            >= 0x31 and < 0x3b => Rows[3][k - 0x31].ToString(),
            _ => ""
        };
    }

    /// <summary>
    /// One item of a slave's ws_config, e.g. "C1:B:Infinite lives", "C2:L:Start level:1,2,3" or
    /// "C3:X:No music:0". B and L set CUSTOMn to the chosen value (L: the index); X sets a bit of it.
    /// </summary>
    internal sealed class WhdOption
    {
        public string Key = "";           // "C1", or "C3:0" for a bit; key of GameOptions.WhdOptions
        public char Type;                 // 'B', 'L' or 'X'
        public string Text = "";
        public List<string> Values = new List<string>();   // L: the choices
        int custom, bit;

        /// <summary>The B, L and X items of a ws_config string; others (e.g. "BW") are left out.</summary>
        public static List<WhdOption> Parse(string config)
        {
            var list = new List<WhdOption>();
            foreach (var item in config.Split(';'))
            {
                var f = item.Split(':');
                if (f.Length < 2 || f[0].Length != 2 || f[0][0] != 'C' || !int.TryParse(f[0].Substring(1), out int n)
                    || f[1].Length != 1 || "BLX".IndexOf(f[1][0]) < 0) continue;
                var o = new WhdOption { Key = f[0], Type = f[1][0], Text = f.Length > 2 && f[2].Length > 0 ? f[2] : f[0], custom = n };
                if (o.Type == 'L' && f.Length > 3) o.Values = f[3].Split(',').ToList();
                if (o.Type == 'X' && f.Length > 3 && int.TryParse(f[3], out o.bit)) o.Key += ":" + o.bit;
                list.Add(o);
            }
            return list;
        }

        /// <summary>WHDLoad arguments for the chosen values, e.g. "CUSTOM1=1 CUSTOM3=2"; "" for none.</summary>
        public static string Arguments(List<WhdOption> options, Dictionary<string, int> chosen)
        {
            var v = new SortedDictionary<int, int>();
            foreach (var o in options)
                if (chosen.TryGetValue(o.Key, out int c) && c != 0)
                    v[o.custom] = (v.TryGetValue(o.custom, out int was) ? was : 0) | (o.Type == 'X' ? 1 << o.bit : c);
            return string.Join(" ", v.Select(kv => "CUSTOM" + kv.Key + "=" + kv.Value));
        }
    }
}
