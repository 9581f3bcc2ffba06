/*
 * Turns a button-mapping text into a PadAction that either presses a keyboard key, given by scan
 * code and extended flag, or names an emulator event. Parse looks the trimmed text up in the
 * case-insensitive Keys table first, then checks four fixed names, and last accepts "JoyN role"
 * texts; anything else yields null. Name keeps the text as given, and ToString returns it, so an
 * action converted to text shows its own label.
 */
using System;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    internal sealed class PadAction
    {
        /// <summary>
        /// Key scan code; stays 0 when the action is an event rather than a key.
        /// </summary>
        public ushort Scan;
        /// <summary>
        /// Separates codes that share a number: Cursor Up and Numpad 8 both use 72, and Return and
        /// Numpad Enter both use 28, told apart only by this flag.
        /// </summary>
        public bool Extended;
        /// <summary>
        /// Emulator event name such as KEY_HELP or JOY2_FIRE_BUTTON; null for key actions, which is
        /// how the two kinds differ.
        /// </summary>
        public string Event;
        public string Name = "";

        public override string ToString() { return Name; }

        /// <summary>
        /// Ignores case, so "space", "Space" and "SPACE" all match; several names are aliases for
        /// one code, such as Del and Delete (83, extended).
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, (ushort Scan, bool Extended)> Keys =
            new System.Collections.Generic.Dictionary<string, (ushort Scan, bool Extended)>(StringComparer.OrdinalIgnoreCase)
        {
            { "Space", ScanCode(57, false) },
            { "Return", ScanCode(28, false) }, { "Enter", ScanCode(28, false) },
            { "ESC", ScanCode(1, false) }, { "Escape", ScanCode(1, false) },
            { "Tab", ScanCode(15, false) }, { "Backspace", ScanCode(14, false) },
            { "Del", ScanCode(83, true) }, { "Delete", ScanCode(83, true) },
            { "Cursor Up", ScanCode(72, true) }, { "Cursor Down", ScanCode(80, true) },
            { "Cursor Left", ScanCode(75, true) }, { "Cursor Right", ScanCode(77, true) },
            { "Left Shift", ScanCode(42, false) }, { "Right Shift", ScanCode(54, false) },
            { "CTRL", ScanCode(29, false) },
            { "Left Alt", ScanCode(56, false) }, { "Right Alt", ScanCode(56, true) },
            { "Caps Lock", ScanCode(58, false) },
            { "Numpad Minus", ScanCode(74, false) }, { "Numpad Plus", ScanCode(78, false) },
            { "Numpad Enter", ScanCode(28, true) },
            { "Numpad 0", ScanCode(82, false) }, { "Numpad 1", ScanCode(79, false) },
            { "Numpad 2", ScanCode(80, false) }, { "Numpad 3", ScanCode(81, false) },
            { "Numpad 4", ScanCode(75, false) }, { "Numpad 5", ScanCode(76, false) },
            { "Numpad 6", ScanCode(77, false) }, { "Numpad 7", ScanCode(71, false) },
            { "Numpad 8", ScanCode(72, false) }, { "Numpad 9", ScanCode(73, false) },
            { "F1", ScanCode(59, false) }, { "F2", ScanCode(60, false) }, { "F3", ScanCode(61, false) },
            { "F4", ScanCode(62, false) }, { "F5", ScanCode(63, false) }, { "F6", ScanCode(64, false) },
            { "F7", ScanCode(65, false) }, { "F8", ScanCode(66, false) }, { "F9", ScanCode(67, false) },
            { "F10", ScanCode(68, false) },
            { "1", ScanCode(2, false) }, { "2", ScanCode(3, false) }, { "3", ScanCode(4, false) },
            { "4", ScanCode(5, false) }, { "5", ScanCode(6, false) }, { "6", ScanCode(7, false) },
            { "7", ScanCode(8, false) }, { "8", ScanCode(9, false) }, { "9", ScanCode(10, false) },
            { "0", ScanCode(11, false) },
            { "Q", ScanCode(16, false) }, { "W", ScanCode(17, false) }, { "E", ScanCode(18, false) },
            { "R", ScanCode(19, false) }, { "T", ScanCode(20, false) }, { "Y", ScanCode(21, false) },
            { "U", ScanCode(22, false) }, { "I", ScanCode(23, false) }, { "O", ScanCode(24, false) },
            { "P", ScanCode(25, false) },
            { "A", ScanCode(30, false) }, { "S", ScanCode(31, false) }, { "D", ScanCode(32, false) },
            { "F", ScanCode(33, false) }, { "G", ScanCode(34, false) }, { "H", ScanCode(35, false) },
            { "J", ScanCode(36, false) }, { "K", ScanCode(37, false) }, { "L", ScanCode(38, false) },
            { "Z", ScanCode(44, false) }, { "X", ScanCode(45, false) }, { "C", ScanCode(46, false) },
            { "V", ScanCode(47, false) }, { "B", ScanCode(48, false) }, { "N", ScanCode(49, false) },
            { "M", ScanCode(50, false) }
        };

        /// <summary>
        /// Builds the tuple so the table entries stay short.
        /// </summary>
        static (ushort Scan, bool Extended) ScanCode(ushort s, bool e) { return (s, e); }

        public static PadAction Parse(string text)
        {
            // Trimming lets " Space " match the table entry.
            text = text.Trim();
            // Blank text means no action.
            if (text.Length == 0) return null;
            (ushort Scan, bool Extended) scan;
            // Key names are tried before any event name, so a table entry always wins.
            if (Keys.TryGetValue(text, out scan))
                return new PadAction { Scan = scan.Scan, Extended = scan.Extended, Name = text };
            // These fixed names map to events and leave Scan at 0, matched regardless of case.
            if (text.Equals("Help", StringComparison.OrdinalIgnoreCase))
                return new PadAction { Event = "KEY_HELP", Name = text };
            if (text.Equals("On-screen keyboard", StringComparison.OrdinalIgnoreCase))
                return new PadAction { Event = "SPC_OSK", Name = text };
            if (text.Equals("Left Amiga", StringComparison.OrdinalIgnoreCase))
                return new PadAction { Event = "KEY_AMIGA_LEFT", Name = text };
            if (text.Equals("Right Amiga", StringComparison.OrdinalIgnoreCase))
                return new PadAction { Event = "KEY_AMIGA_RIGHT", Name = text };
            // Only the part before the first '/' is matched, so "Joy2 Up / jump" reads as "Joy2
            // Up", while Name still keeps the whole text.
            string body = text.Split('/')[0].Trim();
            // Needs Joy1 or Joy2, whitespace, then a role; "Joy3 Up" or a bare "Joy2" fail and
            // give null.
            System.Text.RegularExpressions.Match m =
                System.Text.RegularExpressions.Regex.Match(body, @"^Joy([12])\s+(.+)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string pad = m.Groups[1].Value;
            string role;
            // Roles are compared lowercased; "Fire" and "Fire Button" both give FIRE_BUTTON, and
            // an unknown role falls to the default and returns null.
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "up": role = "UP"; break;
                case "down": role = "DOWN"; break;
                case "left": role = "LEFT"; break;
                case "right": role = "RIGHT"; break;
                case "fire": case "fire button": role = "FIRE_BUTTON"; break;
                case "2nd button": role = "2ND_BUTTON"; break;
                case "3rd button": role = "3RD_BUTTON"; break;
                default: role = ""; break;
            }
            if (role.Length == 0) return null;
            // The pad digit comes from the text, so "joy1 2nd button" yields the event
            // JOY1_2ND_BUTTON.
            return new PadAction { Event = "JOY" + pad + "_" + role, Name = text };
        }
    }
}
