/*
 * Holds the choices for what each controller button does and builds the emulator's
 * joystick-mapping strings. A layout is a dictionary from the keys in Buttons to values from
 * Actions; Base merges the user's defaults with per-game hints, Effective applies per-game options
 * on top, and Summary turns a layout into readable text through Describe. WinUaeMapFor and
 * WinUaeCd32MapFor separately produce space-separated "j.N..." bindings for one controller,
 * written for controller 0 and renumbered to the requested index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AmigaWinLauncher {
    static class PadLayout {
        /// <summary>
        /// Stored as a value meaning no action; Base drops it and Effective uses it to delete a
        /// button, so a game option can clear a default.
        /// </summary>
        public const string Nothing = "None";
        /// <summary>
        /// For XInput pads, axes 0/1 and 5/6 both steer Joy2 and button 0 fires.
        /// </summary>
        public const string WinUaePadMap =
            "j.0.a.0.0=JOY2_HORIZ j.0.a.1.0=JOY2_VERT j.0.a.5.0=JOY2_HORIZ j.0.a.6.0=JOY2_VERT j.0.b.0.0=JOY2_FIRE_BUTTON";
        public const string Osk = "On-screen keyboard";

        /// <summary>
        /// A new dictionary on every call, so callers may change it freely.
        /// </summary>
        public static Dictionary<string, string> StandardDefaults() {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d["b"] = "Joy2 Up"; d["y"] = "Joy2 2nd Button"; d["x"] = "Joy2 3rd Button"; d["rightstick"] = Osk;
            return d;
        }

        /// <summary>
        /// Example: a generic pad with FireButton 3 at index 1 gives "j.1.a.0.0=JOY2_HORIZ
        /// j.1.a.1.0=JOY2_VERT j.1.b.3.0=JOY2_FIRE_BUTTON"; a negative FireButton falls back to
        /// button 0, and a null pad gets the XInput map.
        /// </summary>
        public static string WinUaeMapFor(PadProfile pad, int index = 0) {
            return (pad == null || pad.XInput ? WinUaePadMap
                : string.Format("j.0.a.0.0=JOY2_HORIZ j.0.a.1.0=JOY2_VERT j.0.b.{0}.0=JOY2_FIRE_BUTTON",
                    Math.Max(0, pad.FireButton))).Replace("j.0.", string.Format("j.{0}.", index));
        }

        public static string WinUaeCd32MapFor(PadProfile pad, int index = 0) {
            bool xinput = pad == null || pad.XInput;
            // Xbox/XInput button numbers, used when no generic mapping is available.
            Dictionary<string, int> xbox = new Dictionary<string, int>();
            xbox["a"] = 0; xbox["b"] = 1; xbox["x"] = 2; xbox["y"] = 3;
            xbox["leftshoulder"] = 4; xbox["rightshoulder"] = 5;
            xbox["start"] = 7;
            // Generic gamepad: the button number comes from the controller's own recorded mapping
            // (PadMap), a DInput index is not guessed.
            Func<string, int> button = delegate(string logical) {
                string value;
                // The !xinput test comes first, so pad.Map is read only when pad is not null.
                if (!xinput && pad.Map.TryGetValue(logical, out value)) {
                    // Only values of the form "b" plus digits yield a number; any other recorded
                    // value gives -1.
                    System.Text.RegularExpressions.Match m =
                        System.Text.RegularExpressions.Regex.Match(value, @"^b(\d+)$");
                    if (m != null && m.Success) return int.Parse(m.Groups[1].Value);
                }
                if (!xinput) return -1;   // no mapping recorded: no guess, no binding
                int number;
                return xbox.TryGetValue(logical, out number) ? number : -1;
            };

            List<string> lines = new List<string>();
            lines.Add("j.0.a.0.0=JOY2_HORIZ");
            lines.Add("j.0.a.1.0=JOY2_VERT");
            // Right stick steering is added only under XInput, where the two analogue pairs are known;
            // generic HID machines usually report the second pair of axes as triggers.
            if (xinput) {
                lines.Add("j.0.a.5.0=JOY2_HORIZ");
                lines.Add("j.0.a.6.0=JOY2_VERT");
            }
            // Each logical button whose number resolves to 0 or more becomes one binding and
            // unresolved ones are left out; a generic pad with only a = b0 and start = b9 recorded
            // yields the two axis lines plus "j.0.b.0.0=JOY2_CD32_RED" and
            // "j.0.b.9.0=JOY2_CD32_PLAY".
            string[][] map = {
                new string[] { "a", "JOY2_CD32_RED" },
                new string[] { "b", "JOY2_CD32_BLUE" },
                new string[] { "x", "JOY2_CD32_GREEN" },
                new string[] { "y", "JOY2_CD32_YELLOW" },
                new string[] { "leftshoulder", "JOY2_CD32_RWD" },
                new string[] { "rightshoulder", "JOY2_CD32_FFW" },
                new string[] { "start", "JOY2_CD32_PLAY" },
            };
            foreach (string[] entry in map) {
                int number = button(entry[0]);
                if (number >= 0) lines.Add("j.0.b." + number + ".0=" + entry[1]);
            }
            // Renumbers every "j.0." prefix to the requested controller index.
            return string.Join(" ", lines.ToArray()).Replace("j.0.", string.Format("j.{0}.", index));
        }

        // The answers offered, in the order they are shown: Nothing first.
        public static List<(string Value, string Text)> Actions() {
            // A new list on every call; Value is what layouts store and Text is what is shown.
            List<(string Value, string Text)> a = new List<(string Value, string Text)>();
            a.Add((Nothing, "Nothing"));
            a.Add(("Joy2 Up", "Joystick up (jump)"));
            a.Add(("Joy2 Down", "Joystick down"));
            a.Add(("Joy2 Left", "Joystick left"));
            a.Add(("Joy2 Right", "Joystick right"));
            a.Add(("Joy2 Fire", "Fire"));
            a.Add(("Joy2 2nd Button", "2nd fire button"));
            a.Add(("Joy2 3rd Button", "3rd fire button"));
            a.Add((Osk, "On-screen keyboard"));
            a.Add(("Space", "Space"));
            a.Add(("Return", "Return"));
            a.Add(("ESC", "Esc"));
            a.Add(("P", "P  (pause in many games)"));
            a.Add(("Help", "Help"));
            a.Add(("Del", "Del"));
            a.Add(("Tab", "Tab"));
            a.Add(("Backspace", "Backspace"));
            a.Add(("Left Shift", "Left Shift"));
            a.Add(("Left Alt", "Left Alt"));
            a.Add(("CTRL", "Ctrl"));
            a.Add(("Left Amiga", "Left Amiga"));
            a.Add(("Cursor Up", "Cursor up"));
            a.Add(("Cursor Down", "Cursor down"));
            a.Add(("Cursor Left", "Cursor left"));
            a.Add(("Cursor Right", "Cursor right"));
            a.Add(("Numpad Plus", "Numpad +"));
            a.Add(("Numpad Minus", "Numpad -"));
            a.Add(("Numpad Enter", "Numpad Enter"));
            for (int f = 1; f <= 10; f++) a.Add(("F" + f, "F" + f));
            // d % 10 turns 10 into 0, so the digit keys run 1 to 9 and then 0.
            for (int d = 1; d <= 10; d++) a.Add(((d % 10).ToString(), "Key " + (d % 10)));
            for (char c = 'A'; c <= 'Z'; c++) a.Add((c.ToString(), "Key " + c));
            return a;
        }

        /// <summary>
        /// Case-insensitive linear search over a freshly built Actions list; a value that is not
        /// offered comes back unchanged as its own description.
        /// </summary>
        public static string Describe(string value) {
            (string Value, string Text)[] all = Actions().ToArray();
            for (int i = 0; i < all.Length; i++) if (all[i].Value.Equals(value, StringComparison.OrdinalIgnoreCase)) return all[i].Text;
            return value;
        }

        public static Dictionary<string, string> Base(AppSettings s, GameHints h) {
            // Case-insensitive keys, so a hint for "B" replaces a default for "b".
            Dictionary<string, string> layout = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Missing defaults count as empty, and Nothing entries are skipped because an absent
            // key already means no action.
            foreach (KeyValuePair<string, string> entry in s.PadDefaults ?? new Dictionary<string, string>()) {
                if (entry.Value == Nothing) continue;
                // CD32 games keep only the on-screen keyboard from the general defaults.
                if (!h.Cd32Pad || entry.Value == Osk) layout[entry.Key] = entry.Value;
            }
            // Game hints win over the defaults for the same button, and for CD32 games they are
            // the only source besides the on-screen keyboard.
            foreach (KeyValuePair<string, string> entry in h.Buttons) layout[entry.Key] = entry.Value;
            // Example: a CDTV game with no hint for b gets b = Joy2 2nd Button even when the
            // defaults set b to Joy2 Up.
            if (h.Cdtv && !h.Buttons.ContainsKey("b")) layout["b"] = "Joy2 2nd Button";
            return layout;
        }

        /// <summary>
        /// Per-game options apply last; a Nothing value removes the button from the layout instead
        /// of being stored, and any other value replaces it.
        /// </summary>
        public static Dictionary<string, string> Effective(AppSettings s, GameHints h, GameOptions o) {
            Dictionary<string, string> layout = Base(s, h);
            foreach (KeyValuePair<string, string> entry in o.PadMap ?? new Dictionary<string, string>()) {
                if (entry.Value == Nothing) layout.Remove(entry.Key);
                else layout[entry.Key] = entry.Value;
            }
            return layout;
        }

        /// <summary>
        /// The order follows Buttons, not the dictionary, and keys outside Buttons are not shown;
        /// StandardDefaults gives "B = Joystick up (jump), X = 3rd fire button, Y = 2nd fire
        /// button, Right stick click = On-screen keyboard".
        /// </summary>
        public static string Summary(Dictionary<string, string> layout) {
            return string.Join(", ", Buttons
                .Where(b => layout.ContainsKey(b.Key))
                .Select(b => b.Caption + " = " + Describe(layout[b.Key]))
                .ToArray());
        }

        /// <summary>
        /// Keys a layout may assign with their shown captions, in display order; Summary lists only
        /// these.
        /// </summary>
        public static readonly (string Key, string Caption)[] Buttons = {
            ("b", "B"),
            ("x", "X"),
            ("y", "Y"),
            ("leftshoulder", "LB"),
            ("rightshoulder", "RB"),
            ("lefttrigger", "LT"),
            ("righttrigger", "RT"),
            ("start", "Start"),
            ("back", "Back"),
            ("leftstick", "Left stick click"),
            ("rightstick", "Right stick click"),
            ("dpup", "D-pad up (extra)"),
            ("dpdown", "D-pad down (extra)"),
            ("dpleft", "D-pad left (extra)"),
            ("dpright", "D-pad right (extra)"),
        };
    }
}
