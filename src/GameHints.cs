/*
 * Collects setup hints for one game from up to three sources into public fields. The From methods
 * are called in turn, and each one only sets values it finds. Flags are only switched on, never
 * off, and numbers are replaced only by positive values, so a later source can add or raise
 * settings but not clear them. After each database source, Said appends a line to Summary
 * describing the merged state so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AmigaWinLauncher
{
    /// <summary>
    /// What is known about how a game wants to be set up: from its WHDLoad slave, the WHDLoad
    /// database (hardware and custom controls) and its OpenRetro page. Later sources override.
    /// </summary>
    internal sealed class GameHints
    {
        public string Model = "";                 // "A1200", "CD32"...: the machine a source names
        public bool Aga, Ntsc, Fast, Mouse, Cd32Pad, Cdtv, Jit, No24Bit, BlitterImmediate;
        /// <summary>
        /// A value of 0 means no source has given a number.
        /// </summary>
        public int ChipKb, SlowKb, FastKb, Z3Mb, Drives, Players;
        /// <summary>
        /// Null means no source has said anything about this setting.
        /// </summary>
        public bool? CpuExact, CpuCompatible;
        /// <summary>
        /// Button names compare without regard to case, so a later source's "a" replaces an earlier
        /// "A".
        /// </summary>
        public Dictionary<string, string> Buttons = new(StringComparer.OrdinalIgnoreCase);   // pad button → Amiga action
        public string KnownVersion = "";
        public List<string> Notes = new();
        /// <summary>"" when no database knows the game.</summary>
        public string Summary = "";

        /// <summary>
        /// The slave can only switch AGA on.
        /// </summary>
        public void FromSlave(WhdSlave slave)
        {
            if (slave.ReqAga) Aga = true;
        }

        /// <summary>The WHDLoad database's hardware keys (values as text) and custom controls.</summary>
        public void FromWhdDb(Dictionary<string, string> hardware, Dictionary<string, string> controls)
        {
            // A missing key reads as an empty string, and values are trimmed.
            string Get(string k) => hardware.TryGetValue(k, out string v) ? v.Trim() : "";
            // An absent key gives null. Only "true", in any case, gives true, and any other text
            // gives false.
            bool? Flag(string k) => Get(k).Length == 0 ? (bool?)null : Get(k).Equals("true", StringComparison.OrdinalIgnoreCase);
            if (Get("chipset").IndexOf("AGA", StringComparison.OrdinalIgnoreCase) >= 0) Aga = true;
            // A CPU naming a 68030, 68040 or 68060 sets Fast.
            if (Regex.IsMatch(Get("cpu"), "680[346]0")) Fast = true;
            if (Flag("ntsc") == true) Ntsc = true;
            if (Flag("jit") == true) Jit = true;
            // Only an explicit false sets No24Bit.
            if (Flag("cpu_24bitaddressing") == false) No24Bit = true;
            // When the key is absent, the value from an earlier source is kept.
            CpuExact = Flag("cpu_exact") ?? CpuExact;
            CpuCompatible = Flag("cpu_compatible") ?? CpuCompatible;
            if (Get("blitter").Equals("immediate", StringComparison.OrdinalIgnoreCase)) BlitterImmediate = true;
            if (Get("primary_control").Equals("mouse", StringComparison.OrdinalIgnoreCase)) Mouse = true;
            if ((Get("port0") + Get("port1")).IndexOf("cd32", StringComparison.OrdinalIgnoreCase) >= 0) Cd32Pad = true;
            // The number is multiplied by 1024, so 4 becomes 4096.
            if (int.TryParse(Get("fast_ram"), out int fast) && fast > 0) FastKb = fast * 1024;
            if (int.TryParse(Get("z3_ram"), out int z3) && z3 > 0) Z3Mb = z3;
            // The number is multiplied by 512, so 2 becomes 1024.
            if (int.TryParse(Get("chip_ram"), out int chip) && chip > 0) ChipKb = chip * 512;
            foreach (var kv in controls) Buttons[kv.Key] = kv.Value;
            // Said adds this source's line to Summary.
            Said("WHDLoad database");
        }

        /// <summary>The keys kept from the game's OpenRetro page.</summary>
        public void FromOpenRetro(Dictionary<string, string> d)
        {
            string Get(string k) => d.TryGetValue(k, out string v) ? v.Trim() : "";
            // The first run of digits is used, and anything else gives 0. "2048 KB" gives 2048,
            // "none" gives 0, and "1.5" gives 1.
            int Kb(string k) => int.TryParse(Regex.Match(Get(k), @"\d+").Value, out int n) ? n : 0;
            if (Get("amiga_model").Length > 0) Model = Get("amiga_model");
            // A model containing 1200 also sets AGA, even when the chipset key is absent.
            if (Get("chipset").IndexOf("AGA", StringComparison.OrdinalIgnoreCase) >= 0 || Model.ToUpperInvariant().Contains("1200")) Aga = true;
            if (Kb("chip_memory") > 0) ChipKb = Kb("chip_memory");
            if (Kb("slow_memory") > 0) SlowKb = Kb("slow_memory");
            if (Kb("fast_memory") > 0) FastKb = Kb("fast_memory");
            if (Get("video_standard").Equals("NTSC", StringComparison.OrdinalIgnoreCase)) Ntsc = true;
            if (Kb("floppy_drive_count") > 0) Drives = Kb("floppy_drive_count");
            // The largest number mentioned is kept, so "1-4" gives 4 players.
            var players = Regex.Matches(Get("players"), @"\d+").Cast<Match>().Select(m => int.Parse(m.Value)).ToList();
            if (players.Count > 0) Players = players.Max();
            string ports = Get("joystick_port_0_mode") + " " + Get("joystick_port_1_mode");
            if (ports.IndexOf("cd32", StringComparison.OrdinalIgnoreCase) >= 0) Cd32Pad = true;
            // Only port 0 set to mouse marks the game as mouse-driven.
            if (Get("joystick_port_0_mode").Equals("mouse", StringComparison.OrdinalIgnoreCase)) Mouse = true;
            if (Model.ToUpperInvariant().StartsWith("CDTV")) Cdtv = true;
            foreach (var k in new[] { "variant_warning", "game_notice", "joy_emu_conflict" })
                if (Get(k).Length > 0) Notes.Add(Get(k));
            Said("OpenRetro");
        }

        /// <summary>
        /// The line reflects the fields after the merge, so it can repeat what an earlier source
        /// set. After both database sources, Summary might read "WHDLoad database, AGA; OpenRetro,
        /// A1200, AGA".
        /// </summary>
        void Said(string source)
        {
            var parts = new List<string> { source };
            if (Model.Length > 0) parts.Add(Model);
            if (Aga) parts.Add("AGA");
            if (FastKb > 0) parts.Add(FastKb / 1024 + " MB fast RAM");
            if (Ntsc) parts.Add("NTSC");
            Summary = (Summary.Length > 0 ? Summary + "; " : "") + string.Join(", ", parts);
        }
    }
}
