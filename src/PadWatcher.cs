using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace AmigaWinLauncher {
    /// <summary>Reads a gamepad through the classic winmm joystick API and
    /// translates button combinations into keystrokes, so the emulator can be
    /// handed to the player as something they never have to touch the keyboard
    /// for. Polled rather than hooked: a joystick has no event to subscribe to,
    /// and a 125 Hz poller cannot miss a button held for even a frame.</summary>
    internal sealed class PadWatcher : IDisposable {
        public struct Raw { public int X, Y, Z, R, U, V, Buttons, Pov; }

        /// <summary>
        /// Every constant is one distinct bit of the mask that Read returns; map entries and the
        /// shortcut tests are checked bit by bit.
        /// </summary>
        public const int A = 0x1, B = 0x2, X = 0x4, Y = 0x8, LB = 0x10, RB = 0x20;
        public const int Back = 0x40, Start = 0x80, L3 = 0x100, R3 = 0x200;
        public const int DUp = 0x10000, DDown = 0x20000, DLeft = 0x40000, DRight = 0x80000;
        public const int LT = 0x100000, RT = 0x200000;
        public const int SUp = 0x400000, SDown = 0x800000, SLeft = 0x1000000, SRight = 0x2000000;
        readonly Func<nint> emulatorWindow;
        readonly Func<string, bool> sendEvent;
        readonly List<(int bit, PadAction action)> map;
        readonly bool shortcuts;
        volatile bool stop;
        Thread thread;

        public event Action QuitRequested;
        public event Action QuickSaveRequested;
        public event Action QuickLoadRequested;
        public event Action ClipRequested;
        public event Action ScreenshotRequested;

        public PadWatcher(Func<nint> emulatorWindow, Func<string, bool> sendEvent,
            System.Collections.Generic.IDictionary<string, string> layout, bool shortcuts,
            bool sendDpad = false) {
            this.emulatorWindow = emulatorWindow;
            this.sendEvent = sendEvent;
            this.shortcuts = shortcuts;
            // Layout keys naming no known button (bit 0) and values PadAction.Parse rejects (null)
            // are dropped silently.
            map = layout.Select(kv => (bit: ButtonBit(kv.Key), action: PadAction.Parse(kv.Value)))
                .Where(x => x.bit != 0 && x.action != null).ToList();
            // The D-pad is sent as the second joystick's directions; a direction the
            // layout already binds keeps its own binding.
            if (sendDpad) foreach (var (bit, name) in new[] { (DUp, "UP"), (DDown, "DOWN"), (DLeft, "LEFT"), (DRight, "RIGHT") })
                if (!map.Any(m => m.bit == bit))
                    map.Add((bit, new PadAction { Event = "JOY2_" + name, Name = "Joy2 " + name }));
        }

        public bool HasWork => shortcuts || map.Count > 0;
        public int MappedButtons => map.Count;

        public void Begin() {
            // Begin does nothing when there is no work or the thread already runs, so the poller
            // is started at most once.
            if (!HasWork || thread != null) return;
            thread = new Thread(Run) { IsBackground = true, Name = "pad", Priority = ThreadPriority.AboveNormal };
            thread.Start();
        }
        /// <summary>
        /// This only asks the loop to stop; the thread leaves within one poll and releases every
        /// held action on the way out.
        /// </summary>
        public void Dispose() { stop = true; }

        static int ButtonBit(string name) => name.ToLowerInvariant() switch {
            "a" => A, "b" => B, "x" => X, "y" => Y, "leftshoulder" => LB, "rightshoulder" => RB,
            "rightshouldei" => RB, "back" => Back, "start" => Start, "leftstick" => L3,
            "rightstick" => R3, "dpup" => DUp, "dpdown" => DDown, "dpleft" => DLeft,
            "dpright" => DRight, "lefttrigger" => LT, "righttrigger" => RT, _ => 0 };

        int FindPad() => PadProfiles.ActivePad();

        /// <summary>The lowest joystick slot that answers, or -1 when none does.</summary>
        public static int FirstPad() {
            try {
                // At most 16 slots are probed, whatever count winmm reports.
                for (int n = 0; n < Math.Min(joyGetNumDevs(), 16); n++)
                    if (ReadRaw(n, out _)) return n;
            } catch { }
            return -1;
        }

        /// <summary>The pad's raw axes, buttons and POV; translating them is left to
        /// the pad's profile.</summary>
        public static bool ReadRaw(int pad, out Raw raw) {
            raw = default;
            // winmm requires dwSize to hold the struct's size; JOY_RETURNALL asks for every field.
            var j = new JOYINFOEX { dwSize = Marshal.SizeOf(typeof(JOYINFOEX)), dwFlags = JOY_RETURNALL };
            // A nonzero result means the slot holds no readable pad; an exception is treated the
            // same way.
            try { if (joyGetPosEx(pad, ref j) != 0) return false; } catch { return false; }
            raw = new Raw { X = j.dwXpos, Y = j.dwYpos, Z = j.dwZpos, R = j.dwRpos,
                U = j.dwUpos, V = j.dwVpos, Buttons = j.dwButtons, Pov = j.dwPOV };
            return true;
        }

        /// <summary>The pad's buttons and directions as one bitmask, or -1 when the
        /// pad cannot be read.</summary>
        public static int Read(int pad) {
            // A pad that cannot be read is dropped from PadProfiles before returning -1.
            if (!ReadRaw(pad, out Raw raw)) { PadProfiles.Forget(pad); return -1; }
            return PadProfiles.Cached(pad).Translate(in raw);
        }

        void Run() {
            int pad = -1, prev = 0;
            long holdStart = 0;
            bool quit = false;
            var held = new HashSet<PadAction>();
            var clock = Stopwatch.StartNew();
            while (!stop) {
                // 8 ms per pass gives roughly 125 polls a second.
                Thread.Sleep(8);
                if (pad < 0) {
                    pad = FindPad();           // choose the controller actually in use
                    if (pad < 0) { Thread.Sleep(500); continue; }
                }
                int now = Read(pad);
                // Losing the pad releases everything held, so no key stays down in the emulator.
                if (now < 0) { pad = -1; ReleaseAll(held); continue; }
                // Edges since the last poll: prev 0b0011, now 0b0110 gives down 0b0100 and up
                // 0b0001.
                int down = now & ~prev, up = prev & ~now;
                prev = now;

                // Combinations first, so holding BACK does not also reach the emulator.
                if (shortcuts && (now & Back) != 0) {
                    // BACK with START or B held more than 1000 ms quits; the quit flag makes it
                    // fire once per hold, not on every poll.
                    if ((now & (Start | B)) != 0) {
                        if (holdStart == 0) { holdStart = clock.ElapsedMilliseconds; quit = false; }
                        else if (!quit && clock.ElapsedMilliseconds - holdStart > 1000) { quit = true; QuitRequested?.Invoke(); }
                    } else holdStart = 0;                // releasing cancels the quit
                    // These react to the press edge only, so holding a button fires once.
                    if ((down & LB) != 0) QuickSaveRequested?.Invoke();
                    if ((down & RB) != 0) QuickLoadRequested?.Invoke();
                    if ((down & Y) != 0) ClipRequested?.Invoke();
                    if ((down & X) != 0) ScreenshotRequested?.Invoke();
                    ReleaseAll(held);            // nothing of a shortcut reaches the emulator
                    continue;
                }
                holdStart = 0;

                foreach (var (bit, a) in map) {
                    // The held set means an action already down is not pressed again, and is
                    // released only if it was pressed.
                    if ((down & bit) != 0 && held.Add(a)) Do(a, true);
                    if ((up & bit) != 0 && held.Remove(a)) Do(a, false);
                }
            }
            ReleaseAll(held);
        }

        void ReleaseAll(HashSet<PadAction> held) { foreach (var a in held) Do(a, false); held.Clear(); }

        void Do(PadAction a, bool down) {
            if (a.Event != null) {
                // An event, not a key: sent to the emulator. A failed send is ignored.
                try { sendEvent.Invoke(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "EVT {0} {1}", a.Event, down ? 1 : 0)); } catch { }
                return;
            }
            // Keystrokes only reach the emulator, and only while it has the focus.
            var app = emulatorWindow();
            // Keystrokes go to whatever window has the focus, so nothing is sent unless the
            // emulator is in front.
            if (app == IntPtr.Zero || GetForegroundWindow() != app) return;
            var input = new INPUT {
                type = INPUT_KEYBOARD,
                u = new INPUTUNION {
                    ki = new KEYBDINPUT {
                        wScan = a.Scan,
                        dwFlags = KEYEVENTF_SCANCODE | (down ? 0u : KEYEVENTF_KEYUP) | (a.Extended ? KEYEVENTF_EXTENDEDKEY : 0u) } } };
            // The size must match the native INPUT, which is why the union carries MOUSEINPUT.
            SendInput(1, new[] { input }, Marshal.SizeOf(typeof(INPUT)));
        }

        const uint INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_SCANCODE = 0x8, KEYEVENTF_EXTENDEDKEY = 0x1;
        internal const int JOY_RETURNALL = 0xFF;

        [DllImport("winmm.dll")] static extern int joyGetNumDevs();
        [DllImport("winmm.dll")] static extern int joyGetPosEx(int id, ref JOYINFOEX info);
        [DllImport("user32.dll")] static extern nint GetForegroundWindow();
        [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint n, INPUT[] inputs, int size);

        [StructLayout(LayoutKind.Sequential)]
        struct JOYINFOEX {
            public int dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
            public int dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct INPUT { public uint type; public INPUTUNION u; }
        // A C union: MOUSEINPUT is the largest member and so sets the size of INPUT
        // that SendInput expects.
        [StructLayout(LayoutKind.Explicit)]
        struct INPUTUNION { [FieldOffset(0)] public KEYBDINPUT ki; [FieldOffset(0)] public MOUSEINPUT mi; }
        [StructLayout(LayoutKind.Sequential)]
        struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)]
        struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }
    }
}
