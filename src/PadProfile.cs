using System;
using System.Collections.Generic;
using System.Linq;

namespace AmigaWinLauncher
{
    /// <summary>One controller model: its family, its ids and its SDL mapping (logical button →
    /// "bN" button, "h0.N" hat direction, "aN" / "+aN" / "-aN" axis, "~" inverted).</summary>
    internal sealed class PadProfile
    {
        public string Name { get; private set; }
        public ushort Vid { get; private set; }
        public ushort Pid { get; private set; }
        public PadStyle Style { get; private set; }
        public string Source { get; private set; }    // "learned", "built in", "pad list" or "guessed"
        public bool XInput { get; set; }
        public Dictionary<string, string> Map { get; private set; }

        /// <summary>The key PadProfiles.Learned and the settings use, e.g. "054c:09cc".</summary>
        public string Id => string.Format("{0:x4}:{1:x4}", Vid, Pid);
        public bool Guessed => Source == "guessed";
        public string StyleText => Style == PadStyle.Generic ? "standard buttons" : Style + " buttons";
        public string Describe => Name + " - " + StyleText + " (" + Source + ", " + Id + ")";
        /// <summary>The button number of the bottom face button, or -1 when it is not a plain button.</summary>
        public int FireButton => Map.TryGetValue("a", out var v) && v.StartsWith("b") && int.TryParse(v.Substring(1), out int n) ? n : -1;

        public static PadProfile FromMapping(string sdlMapping, string name, ushort vid, ushort pid, PadStyle style, string source)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // "a:b0,b:b1,dpup:h0.1" - a pair without a colon (a GUID, a name) is skipped.
            foreach (var pair in (sdlMapping ?? "").Split(','))
            {
                int colon = pair.IndexOf(':');
                if (colon > 0) map[pair.Substring(0, colon).Trim()] = pair.Substring(colon + 1).Trim();
            }
            return new PadProfile { Name = name, Vid = vid, Pid = pid, Style = style, Source = source, Map = map };
        }

        static readonly (string Name, int Bit)[] Bits = {
            ("a", PadWatcher.A), ("b", PadWatcher.B), ("x", PadWatcher.X), ("y", PadWatcher.Y),
            ("leftshoulder", PadWatcher.LB), ("rightshoulder", PadWatcher.RB), ("back", PadWatcher.Back), ("start", PadWatcher.Start),
            ("leftstick", PadWatcher.L3), ("rightstick", PadWatcher.R3), ("dpup", PadWatcher.DUp), ("dpdown", PadWatcher.DDown),
            ("dpleft", PadWatcher.DLeft), ("dpright", PadWatcher.DRight), ("lefttrigger", PadWatcher.LT), ("righttrigger", PadWatcher.RT) };

        /// <summary>The raw winmm state as PadWatcher's bit mask: buttons, D-pad, triggers and the
        /// left stick's four directions.</summary>
        public int Translate(in PadWatcher.Raw raw)
        {
            var r = raw;
            // winmm axes run 0..65535 with 32767 in the middle; -1..1 here.
            double Axis(int i) => ((i switch { 0 => r.X, 1 => r.Y, 2 => r.Z, 3 => r.R, 4 => r.U, _ => r.V }) - 32767.5) / 32767.5;
            // Without an entry the stick is X/Y, and an XInput pad's triggers share Z (LT up, RT down).
            string Of(string k) => Map.TryGetValue(k, out var v) ? v : k == "leftx" ? "a0" : k == "lefty" ? "a1"
                : XInput && k == "lefttrigger" ? "+a2" : XInput && k == "righttrigger" ? "-a2" : null;
            double Value(string v)
            {
                if (v == null || v.Length < 2) return 0;
                int sign = v[0] == '+' ? 1 : v[0] == '-' ? -1 : 0;
                string s = v.TrimStart('+', '-').TrimEnd('~');
                if (s[0] == 'b') return int.TryParse(s.Substring(1), out int b) && b < 32 && (r.Buttons >> b & 1) != 0 ? 1 : 0;
                if (s[0] == 'h')
                {
                    // POV in hundredths of a degree, clockwise from up; 65535 (or any value past
                    // 35999) is centred. Diagonals count for both directions.
                    int p = r.Pov, dir = int.TryParse(s.Substring(s.IndexOf('.') + 1), out int d) ? d : 0;
                    if (p < 0 || p > 35999) return 0;
                    int bits = (p > 27000 || p < 9000 ? 1 : 0) | (p > 0 && p < 18000 ? 2 : 0) | (p > 9000 && p < 27000 ? 4 : 0) | (p > 18000 ? 8 : 0);
                    return (bits & dir) != 0 ? 1 : 0;
                }
                if (s[0] != 'a' || !int.TryParse(s.Substring(1), out int a)) return 0;
                double x = Axis(a) * (v.EndsWith("~") ? -1 : 1);
                // A half axis counts only on its own side; a whole axis (a trigger) from its middle.
                return sign == 0 ? x : x * sign;
            }
            int mask = 0;
            foreach (var (name, bit) in Bits) if (Value(Of(name)) > 0.5) mask |= bit;
            double lx = Value(Of("leftx")), ly = Value(Of("lefty"));
            if (ly < -0.5) mask |= PadWatcher.SUp;
            if (ly > 0.5) mask |= PadWatcher.SDown;
            if (lx < -0.5) mask |= PadWatcher.SLeft;
            if (lx > 0.5) mask |= PadWatcher.SRight;
            return mask;
        }

        static readonly string[] Keys = { "a", "b", "x", "y", "back", "start", "lb", "rb", "lt", "rt", "l3", "r3" };
        static readonly string[][] Names = {
            new[] { "A", "B", "X", "Y", "Back", "Start", "LB", "RB", "LT", "RT", "L3", "R3" },             // Generic, Xbox
            new[] { "✕", "○", "□", "△", "Share", "Options", "L1", "R1", "L2", "R2", "L3", "R3" },          // PlayStation
            new[] { "B", "A", "Y", "X", "Select", "Start", "L", "R", "ZL", "ZR", "L3", "R3" } };          // Nintendo: by position

        /// <summary>The caption of a logical button ("a", "lb" or the SDL name "leftshoulder") on this
        /// family's pads: the bottom face button is A on Xbox, ✕ on PlayStation, B on Nintendo.</summary>
        public static string Labels(PadStyle style, string logical)
        {
            string k = logical.ToLowerInvariant() switch {
                "leftshoulder" => "lb", "rightshoulder" => "rb", "lefttrigger" => "lt", "righttrigger" => "rt",
                "leftstick" => "l3", "rightstick" => "r3", var o => o };
            int i = Array.IndexOf(Keys, k);
            if (i < 0) return logical.ToUpperInvariant();
            return Names[style == PadStyle.PlayStation ? 1 : style == PadStyle.Nintendo ? 2 : 0][i];
        }
    }
}
