using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace AmigaWinLauncher
{
    // Reads the pad that is plugged in: its vendor and product id from WinMM, its family
    // from that, and its button layout. The current pad is cached for three seconds.
    internal static class PadProfiles
    {
        /// <summary>
        /// SDL mapping strings: bN is button N, and h0.1, h0.2, h0.4 and h0.8 are hat 0 up, right,
        /// down and left.
        /// </summary>
        const string XboxMap = "a:b0,b:b1,x:b2,y:b3,leftshoulder:b4,rightshoulder:b5,back:b6,start:b7,leftstick:b8,rightstick:b9,dpup:h0.1,dpright:h0.2,dpdown:h0.4,dpleft:h0.8";
        const string SonyMap = "a:b1,b:b2,x:b0,y:b3,leftshoulder:b4,rightshoulder:b5,lefttrigger:b6,righttrigger:b7,back:b8,start:b9,leftstick:b10,rightstick:b11,guide:b12,dpup:h0.1,dpright:h0.2,dpdown:h0.4,dpleft:h0.8";
        const string SwitchMap = "a:b0,b:b1,x:b2,y:b3,leftshoulder:b4,rightshoulder:b5,lefttrigger:b6,righttrigger:b7,back:b8,start:b9,leftstick:b10,rightstick:b11,guide:b12,dpup:h0.1,dpright:h0.2,dpdown:h0.4,dpleft:h0.8";
        const string EightBitDoMap = "a:b1,b:b0,x:b4,y:b3,leftshoulder:b6,rightshoulder:b7,lefttrigger:b8,righttrigger:b9,back:b10,start:b11,leftstick:b13,rightstick:b14,dpup:h0.1,dpright:h0.2,dpdown:h0.4,dpleft:h0.8";
        const string LogitechMap = "a:b1,b:b2,x:b0,y:b3,leftshoulder:b4,rightshoulder:b5,lefttrigger:b6,righttrigger:b7,back:b8,start:b9,leftstick:b10,rightstick:b11,dpup:h0.1,dpright:h0.2,dpdown:h0.4,dpleft:h0.8";
        /// <summary>
        /// This mapping has no d-pad entries.
        /// </summary>
        const string SnesMap = "a:b2,b:b1,x:b3,y:b0,leftshoulder:b4,rightshoulder:b5,back:b8,start:b9";
        const string GenericMap = "a:b0,b:b1,x:b2,y:b3,leftshoulder:b4,rightshoulder:b5,lefttrigger:b6,righttrigger:b7,back:b8,start:b9,leftstick:b10,rightstick:b11,dpup:h0.1,dpright:h0.2,dpdown:h0.4,dpleft:h0.8";

        /// <summary>
        /// A vendor id may appear in several rows. A pad matches by vendor plus one of the row's
        /// product ids.
        /// </summary>
        static readonly (ushort Vid, ushort[] Pids, string Name, PadStyle Style, string Map)[] Known = {
            (0x054C, new ushort[] { 0x05C4, 0x09CC, 0x0BA0 }, "PlayStation 4 DualShock 4",  PadStyle.PlayStation, SonyMap),
            (0x054C, new ushort[] { 0x0CE6, 0x0DF2     }, "PlayStation 5 DualSense",     PadStyle.PlayStation, SonyMap),
            (0x054C, new ushort[] { 0x0268             }, "PlayStation 3 controller",    PadStyle.PlayStation, "a:b14,b:b13,x:b15,y:b12,leftshoulder:b10,rightshoulder:b11,lefttrigger:b8,righttrigger:b9,back:b0,start:b3,leftstick:b1,rightstick:b2,dpup:b4,dpright:b5,dpdown:b6,dpleft:b7"),
            (0x057E, new ushort[] { 0x2009             }, "Nintendo Switch Pro Controller", PadStyle.Nintendo, SwitchMap),
            (0x0F0D, new ushort[] { 0x00C1, 0x0092     }, "HORI Switch pad",             PadStyle.Nintendo, LogitechMap),
            (0x20D6, new ushort[] { 0xA711, 0xA712, 0xA713 }, "PowerA Switch pad",        PadStyle.Nintendo, LogitechMap),
            (0x2DC8, new ushort[] { 0x6100, 0x6101, 0x6001, 0x6002, 0x9001, 0x9015, 0x5006, 0x2830, 0x3820, 0x6012 }, "8BitDo pad", PadStyle.Nintendo, EightBitDoMap),
            (0x046D, new ushort[] { 0xC216, 0xC218, 0xC219 }, "Logitech pad (D mode)",      PadStyle.Generic,     LogitechMap),
            (0x0079, new ushort[] { 0x0011 }, "USB SNES-style pad", PadStyle.Nintendo, SnesMap),
            (0x0583, new ushort[] { 0x2060 }, "USB SNES-style pad", PadStyle.Nintendo, SnesMap),
            (0x12BD, new ushort[] { 0xD015 }, "USB SNES-style pad", PadStyle.Nintendo, SnesMap),
            (0x081F, new ushort[] { 0xE401 }, "USB SNES-style pad", PadStyle.Nintendo, SnesMap),
        };

        // Vendors whose ten-button pads are taken for Xbox pads.
        static readonly HashSet<ushort> XboxVendors = new HashSet<ushort> { 0x045E /*Microsoft*/, 0x0E6F /*PDP*/, 0x24C6 /*PowerA*/, 0x0738, 0x1532 /*Razer*/, 0x0F0D /*HORI*/, 0x20D6 /*PowerA*/, 0x146B, 0x2563, 0x2E24, 0x3537 };

        // SDL_GameControllerDB mappings only: https://github.com/mdqinc/SDL_GameControllerDB
        // The community's mapping list, from the SDL project.
        // Downloaded on asking. A downloaded list outranks the pads built in here, because a
        // fresh list knows pads made since this program was written.
        public const string ListFile = "gamecontrollerdb.txt";
        public const string ListUrl = "https://raw.githubusercontent.com/mdqinc/SDL_GameControllerDB/master/gamecontrollerdb.txt";

        /// <summary>
        /// The pad list is kept in the program's folder.
        /// </summary>
        public static string ListPath => Path.Combine(AppSettings.AppDir, ListFile);
        static Dictionary<string, (string Name, string Map)> community;
        static DateTime communityStamp;

        static PadProfile current; static DateTime currentAt;
        /// <summary>
        /// -1 means no pad has been read yet.
        /// </summary>
        static int currentId = -1;
        static readonly Dictionary<int, PadProfile> profiles = new Dictionary<int, PadProfile>();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int joyGetDevCapsW(int id, ref JOYCAPS caps, int size);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JOYCAPS
        {
            /// <summary>
            /// Field order and types follow the Win32 JOYCAPSW layout. Reordering them would
            /// misread every field after the change.
            /// </summary>
            public ushort wMid, wPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public int wXmin,wXmax,wYmin,wYmax,wZmin,wZmax,wNumButtons,wPeriodMin,wPeriodMax;
            public int wRmin,wRmax,wUmin,wUmax,wVmin,wVmax,wCaps,wMaxAxes,wNumAxes,wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
        }

        public static PadProfile For(int id)
        {
            // If joyGetDevCapsW fails, vid and pid stay 0 and the pad resolves under key
            // "0000:0000".
            JOYCAPS jc = default; ushort vid = 0, pid = 0; int buttons = 0, axes = 0; string name = "";
            try {
                // Zero is the success code. The struct's own marshalled size is passed so WinMM
                // knows which layout it fills.
                if (joyGetDevCapsW(id, ref jc, Marshal.SizeOf(typeof(JOYCAPS))) == 0) {
                    vid = jc.wMid; pid = jc.wPid; buttons = jc.wNumButtons; axes = jc.wNumAxes; name = jc.szPname ?? "";
                }
            } catch {}
            // A registry OEM name replaces the WinMM product name whenever one exists.
            string oem = OemName(vid, pid); if (oem.Length > 0) name = oem;
            return Resolve(vid, pid, name, buttons, axes);
        }

        public static PadProfile Resolve(ushort vid, ushort pid, string name, int buttons, int axes)
        {
            // Lowercase four-digit hex, e.g. vid 0x054C and pid 0x09CC give "054c:09cc", the same
            // form as the community list's keys.
            string key = string.Format("{0:x4}:{1:x4}", vid, pid);
            // Used only to stop a listed ten-button pad from being taken for an Xbox pad by its
            // button and axis count.
            bool known = Known.Any(k => k.Vid == vid && k.Pids.Contains(pid));
            // An Xbox pad says Xbox up front, even where WinMM guesses something else of it.
            bool xbox = Regex.IsMatch(name, "xbox|x-box|xinput", RegexOptions.IgnoreCase) || IsXInputDevice(vid, pid) ||
                (!known && buttons == 10 && axes >= 5 &&
                 (XboxVendors.Contains(vid) || XInputConnected()));

            // The generic WinMM driver name is not shown as the pad's name. Empty means a family
            // name is used instead.
            string display = name.Length > 0 && !name.StartsWith("Microsoft PC-joystick", StringComparison.OrdinalIgnoreCase) ? name : "";

            // Measured on this pad beats everything else.
            if (Learned.TryGetValue(key, out var learned))
                return PadProfile.FromMapping(learned, display.Length > 0 ? display : "Your gamepad", vid, pid, StyleFor(vid, xbox), "learned");

            // Xbox detection comes before the community list and the built-in table, so a pad seen
            // as Xbox always gets XboxMap unless a learned mapping exists.
            if (xbox)
            {
                var pXinput = PadProfile.FromMapping(XboxMap, display.Length > 0 ? display : "Xbox controller", vid, pid, PadStyle.Xbox, "built in");
                pXinput.XInput = true;
                return pXinput;
            }

            // The community's own mapping list, which knows a pad the program was not built with.
            if (CommunityList().TryGetValue(key, out var listed))
                return PadProfile.FromMapping(listed.Map, listed.Name, vid, pid, StyleFor(vid, false, listed.Name), "pad list");

            // The first matching row in table order wins.
            foreach (var k in Known)
                if (k.Vid == vid && k.Pids.Contains(pid))
                    return PadProfile.FromMapping(k.Map, display.Length > 0 ? display : k.Name, vid, pid, k.Style, "built in");

            return PadProfile.FromMapping(GenericMap, display.Length > 0 ? display : "Gamepad", vid, pid, StyleFor(vid, false, display), "guessed");
        }

        // The pad's family, from its vendor id or else from its name.
        static PadStyle StyleFor(ushort vid, bool xbox, string name = "")
        {
            // Checked in this order, so an Xbox name wins over a Sony or Nintendo vendor id.
            if (xbox || Regex.IsMatch(name, "xbox|xinput", RegexOptions.IgnoreCase)) return PadStyle.Xbox;
            if (vid == 0x054C || Regex.IsMatch(name, "playstation|dualshock|dualsense|ps[345]\\b", RegexOptions.IgnoreCase)) return PadStyle.PlayStation;
            if (vid == 0x057E || vid == 0x2DC8
                || Regex.IsMatch(name, "nintendo|switch|snes|8bitdo|joy-?con", RegexOptions.IgnoreCase)) return PadStyle.Nintendo;
            return PadStyle.Generic;
        }

        // A pad that XInput drives carries "&IG_" in its HID hardware id, whatever the
        // device reads itself as.
        static bool IsXInputDevice(ushort vid, ushort pid)
        {
            // Uppercase hex, as in HID instance names such as "VID_045E&PID_02FF&IG_00".
            string prefix = string.Format("VID_{0:X4}&PID_{1:X4}&IG_", vid, pid);
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\HID"))
                    return k != null && k.GetSubKeyNames().Any(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            } catch { return false; }
        }

        // Whether XInput has any pad connected, asked through xinput1_4 or, where that cannot
        // be called, through xinput9_1_0.
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetCapabilities")]
        static extern int XCaps14(int user, int flags, out XINPUT_CAPABILITIES caps);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetCapabilities")]
        static extern int XCaps910(int user, int flags, out XINPUT_CAPABILITIES caps);
        struct XINPUT_CAPABILITIES { public byte Type, SubType; public ushort Flags; public ulong Gamepad, Vibration; }

        static bool XInputConnected()
        {
            // XInput has four user slots, 0 to 3.
            for (int i = 0; i < 4; i++) {
                XINPUT_CAPABILITIES c;
                // An xinput1_4 call that works but finds no pad moves on to the next slot.
                // xinput9_1_0 is only tried when the 1_4 call throws, as it does where that DLL or
                // entry point is absent.
                try { if (XCaps14(i, 0, out c) == 0) return true; continue; }
                catch {}
                try { if (XCaps910(i, 0, out c) == 0) return true; }
                catch {/* no XInput on this machine */}
            }
            return false;
        }

        // WinMM shows the generic product name ("Microsoft PC-joystick driver" style); the
        // device-specific name (e.g. "Xbox Controller") is only in the registry OEM block.
        static string OemName(ushort vid, ushort pid)
        {
            string key = string.Format(@"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\VID_{0:X4}&PID_{1:X4}", vid, pid);
            // The current user's OEM entry is checked before the machine-wide one.
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                try { using (RegistryKey k = root.OpenSubKey(key)) { string v = k?.GetValue("OEMName") as string; if (!string.IsNullOrWhiteSpace(v)) return v.Trim(); } }
                catch {}
            return "";
        }

        // Each line names a pad by one GUID, then its name, then name:value pairs; the platform
        // says which system a line belongs to. Only Windows lines are kept, by vendor:product.
        //   030000005e040000a102000000008668,Xbox Series X Controller,a:b0,platform:Windows,
        public static Dictionary<string, (string Name, string Map)> CommunityList()
        {
            string path = ListPath;
            DateTime stamp;
            try { stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; } catch { stamp = DateTime.MinValue; }
            // The parsed list is kept until the file's write time changes. A missing or unreadable
            // file reads as DateTime.MinValue, so its empty map is cached too.
            if (community != null && stamp == communityStamp) return community;

            var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
            if (stamp != DateTime.MinValue) {
                try {
                    foreach (string raw in File.ReadAllLines(path)) {
                        // Skips comment lines, lines too short to hold a 32-character GUID and a
                        // name, and every line for other platforms.
                        if (raw.Length < 40 || raw[0] == '#' || raw.IndexOf("platform:Windows", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string[] p = raw.Split(',');
                        // Vendor and product ids sit little-endian at bytes 4 and 8 of the GUID.
                        string g = p[0]; ushort H(int at) { return (ushort)(Convert.ToByte(g.Substring(at, 2), 16) | (Convert.ToByte(g.Substring(at + 2, 2), 16) << 8)); }
                        if (g.Length != 32) continue;
                        // Non-hex digits make Convert.ToByte throw, and that line is skipped.
                        string key; try { key = string.Format("{0:x4}:{1:x4}", H(8), H(16)); } catch { continue; }
                        // Drops the empty field left by the trailing comma and the platform pair,
                        // so only button pairs stay in the mapping.
                        string pairs = string.Join(",", p.Skip(2).Where(x => x.Length > 0 && !x.StartsWith("platform:")).ToArray());
                        // The first Windows line for a vendor:product wins; later lines with the
                        // same ids are ignored.
                        if (!map.ContainsKey(key)) map[key] = (p[1].Trim(), pairs);
                    }
                } catch {}
            }
            community = map; communityStamp = stamp;
            return map;
        }

        public static async Task<int> DownloadListAsync()
        {
            string t = await Web.GetStringAsync(ListUrl, default(CancellationToken));
            if (t == null) throw new IOException("The pad list could not be fetched.");
            // This check is case-sensitive, unlike the line filter used when reading.
            if (t.IndexOf("platform:Windows", StringComparison.Ordinal) < 0) throw new IOException("That was not the pad list.");
            File.WriteAllText(ListPath, t);
            // Clearing the cache forces a re-read even if the new file's write time equals the
            // cached one.
            community = null;
            return CommunityList().Count;
        }

        // The pad the player used first; later calls leave it as it is.
        static volatile int activeId = -1;
        /// <summary>
        /// Only the first call takes effect. Resetting currentAt makes the next Current() read
        /// again at once.
        /// </summary>
        public static void Used(int id) { if (activeId >= 0) return; activeId = id; currentAt = DateTime.MinValue; }

        // The pad indexes WinUAE logged at boot, or one per connected pad where there is no log.
        public static List<int> WinUaeIndexes(string winuaeExe)
        {
            var found = new List<int>();
            try {
                string log = Path.Combine(Path.GetDirectoryName(winuaeExe) ?? "", "winuaebootlog.txt");
                if (File.Exists(log)) foreach (string line in File.ReadAllLines(log)) { var m = Regex.Match(line, @"^J (\d+): '"); if (m.Success) found.Add(int.Parse(m.Groups[1].Value)); }
            } catch {}
            // Without a log or any J lines, this assumes indexes 0 up to the connected pad count.
            if (found.Count == 0) for (int i = 0; i < Gamepads.Count(); i++) found.Add(i);
            // Distinct keeps the first occurrence, so log order is preserved.
            return found.Distinct().ToList();
        }
        // The pad that was used, while it can still be read; otherwise the first pad found.
        public static int ActivePad()
        {
            int a = activeId;
            PadWatcher.Raw r;
            // If the used pad can no longer be read, e.g. after unplugging, the first pad found is
            // taken instead.
            if (a >= 0 && PadWatcher.ReadRaw(a, out r)) return a;
            return PadWatcher.FirstPad();
        }

        // One pad as WinUAE listed it in its boot log.
        public sealed record WinUaePad(int Index, string Name, string Unique);

        // The pads WinUAE enumerated this session, in the order it listed them.
        //   J 0: 'Controller (XBOX 360 For Windows)' (VID_045E&PID_0719)
        public static List<WinUaePad> WinUaePads(string winuaeExe)
        {
            var found = new List<WinUaePad>();
            try {
                string log = Path.Combine(Path.GetDirectoryName(winuaeExe) ?? "", "winuaebootlog.txt");
                if (File.Exists(log)) foreach (string line in File.ReadAllLines(log)) {
                    var m = Regex.Match(line, @"^J (\d+): '(.*)' \((.*)\)\s*$");
                    // A repeated index keeps its first listing.
                    if (m.Success && !found.Any(x => x.Index == int.Parse(m.Groups[1].Value)))
                        found.Add(new WinUaePad(int.Parse(m.Groups[1].Value), m.Groups[2].Value, m.Groups[3].Value));
                }
            } catch {}
            return found;
        }

        // The other pads WinUAE logged, up to three, lowest index first.
        public static List<int> OtherWinUaeIndexes(string winuaeExe)
        {
            int one = WinUaeIndex(winuaeExe);
            // The current pad's index is left out. When WinUaeIndex falls back to 0, index 0 is
            // left out as well.
            return WinUaeIndexes(winuaeExe).Where(i => i != one).OrderBy(i => i).Take(3).ToList();
        }
        public static int WinUaeIndex(string winuaeExe)
        {
            // Returns 0 when there is no pad, no log, or no matching line.
            PadProfile p = Current(); if (p == null) return 0;
            try {
                string log = Path.Combine(Path.GetDirectoryName(winuaeExe) ?? "", "winuaebootlog.txt");
                if (!File.Exists(log)) return 0;
                string host = string.Format("VID_{0:X4}&PID_{1:X4}", p.Vid, p.Pid);
                // The first logged line carrying this VID and PID wins, so two identical pads both
                // give the first one's index.
                foreach (string line in File.ReadAllLines(log)) { var m = Regex.Match(line, @"^J (\d+): '.*' \((.*)\)\s*$"); if (m.Success && m.Groups[2].Value.IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0) return int.Parse(m.Groups[1].Value); }
            } catch {}
            return 0;
        }

        public static PadProfile Current()
        {
            // Within three seconds of the last read, the cached pad is returned without asking the
            // device.
            if (DateTime.Now - currentAt < TimeSpan.FromSeconds(3)) return current;
            currentAt = DateTime.Now;
            int id = ActivePad();
            // A negative index means no pad, and the cache is cleared to match.
            if (id < 0) { current = null; currentId = -1; return null; }
            // The profile is rebuilt only when the active index changes or nothing is cached.
            if (id != currentId || current == null) { current = For(id); currentId = id; }
            return current;
        }

        // Asked again when the pad is next read.
        public static void Refresh() { current = null; currentId = -1; currentAt = DateTime.MinValue; lock (profiles) profiles.Clear(); }

        // The pad profile for one device index, kept until it is forgotten.
        public static PadProfile Cached(int id)
        {
            // The lock covers lookup and insert together, so each index is resolved once.
            lock (profiles) {
                PadProfile p;
                if (!profiles.TryGetValue(id, out p)) profiles[id] = p = For(id);
                return p;
            }
        }

        public static void Forget(int id) { lock (profiles) profiles.Remove(id); }

        // Prompt text naming the buttons as this pad's buttons.
        public static string L(string logical)
        {
            PadProfile p = Current();
            // Generic labels are used when no pad is present.
            return PadProfile.Labels(p == null ? PadStyle.Generic : p.Style, logical);
        }

        // Mappings measured on this machine, by vendor:product.
        public static Dictionary<string, string> Learned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
