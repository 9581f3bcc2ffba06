/*
 * Polls game controllers on a background thread and turns button presses into PadCommand events
 * for the launcher's own menus. Begin starts the thread once; Run rescans connected pads, picks
 * the one to follow, and detects fresh presses for each Map entry, with auto-repeat for entries
 * marked Repeats. Commands are raised only while this process owns the foreground window and
 * Allowed returns true, and they arrive on the poll thread. Dispose only sets the stop flag, which
 * the loop checks once per poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace AmigaWinLauncher
{
    internal sealed class PadNavigator : IDisposable
    {
        /// <summary>
        /// Called on the poll thread at every poll; returning false mutes commands while polling
        /// and pad tracking go on.
        /// </summary>
        public Func<bool> Allowed = () => true;

        /// <summary>
        /// Volatile so the poll thread sees the write made by Dispose.
        /// </summary>
        volatile bool stop;
        System.Threading.Thread thread;

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("winmm.dll")] static extern int joyGetNumDevs();

        public event Action<PadCommand> Command;

        public void Begin()
        {
            // A second call does nothing, also after Dispose, because thread stays set.
            if (thread != null) return;
            thread = new System.Threading.Thread(Run) { IsBackground = true, Name = "pad-nav" };
            thread.Start();
        }

        /// <summary>
        /// The loop ends at its next check, one poll later, or after the one-second wait when no
        /// pad is connected.
        /// </summary>
        public void Dispose() { stop = true; }

        /// <summary>
        /// Compares the id of the process owning the foreground window with this process's id.
        /// </summary>
        public static bool OursInFront()
        {
            uint pid;
            GetWindowThreadProcessId(GetForegroundWindow(), out pid);
            return (int)pid == System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// Mask, command, and whether holding the button repeats the command. Each direction mask
        /// holds two bits, the stick's and the d-pad's, and either bit counts as pressed.
        /// </summary>
        static readonly (int Mask, PadCommand Command, bool Repeats)[] Map =
        {
            (PadWatcher.SUp | PadWatcher.DUp, PadCommand.Up, true),
            (PadWatcher.SDown | PadWatcher.DDown, PadCommand.Down, true),
            (PadWatcher.SLeft | PadWatcher.DLeft, PadCommand.Left, true),
            (PadWatcher.SRight | PadWatcher.DRight, PadCommand.Right, true),
            (PadWatcher.LT, PadCommand.PageUp, true),
            (PadWatcher.RT, PadCommand.PageDown, true),
            (PadWatcher.LB, PadCommand.PrevList, false),
            (PadWatcher.RB, PadCommand.NextList, false),
            (PadWatcher.L3, PadCommand.BigPicture, false),
            (PadWatcher.R3, PadCommand.Random, false),
            (PadWatcher.A, PadCommand.Accept, false),
            (PadWatcher.B, PadCommand.Back, false),
            (PadWatcher.X, PadCommand.Continue, false),
            (PadWatcher.Y, PadCommand.Pictures, false),
            (PadWatcher.Back, PadCommand.Music, false),
            (PadWatcher.Start, PadCommand.Start, false),
        };

        void Run()
        {
            // Index of the pad being followed; -1 forces a rescan on the next poll.
            int pad = -1;
            int polls = 0;
            List<int> connected = new List<int>();
            // Per Map entry, downSince is 0 when released, -1 while muted, otherwise the press
            // time in ms; lastFired holds the time of the last firing.
            long[] downSince = new long[Map.Length];
            long[] lastFired = new long[Map.Length];
            Stopwatch clock = Stopwatch.StartNew();
            bool oursLastPoll = false;

            while (!stop)
            {
                Thread.Sleep(16);

                // Rescans when no pad is followed, and otherwise every 30th poll, which is at
                // least about half a second at 16 ms per poll.
                if (pad < 0 || (++polls % 30) == 0)
                {
                    connected.Clear();
                    int count = joyGetNumDevs();
                    // At most 16 indices are probed, and a negative reading means no pad there.
                    for (int i = 0; i < System.Math.Min(count, 16); i++)
                        if (PadWatcher.Read(i) >= 0) connected.Add(i);
                    // With nothing connected, waits a second before probing again.
                    if (connected.Count == 0) { pad = -1; Thread.Sleep(1000); continue; }
                    if (pad < 0 || !connected.Contains(pad))
                    {
                        // When the followed pad is gone, the pad from PadProfiles.ActivePad is
                        // preferred if connected, else the lowest connected index.
                        int wanted = PadProfiles.ActivePad();
                        pad = connected.Contains(wanted) ? wanted : connected[0];
                    }
                }

                // a pad that presses away is answered to from now on
                foreach (int i in connected)
                {
                    if (i == pad) continue;
                    // The left stick's bits are ignored here, so only a reading outside them makes
                    // another pad take over.
                    if ((PadWatcher.Read(i) & ~(PadWatcher.SUp | PadWatcher.SDown | PadWatcher.SLeft | PadWatcher.SRight)) > 0)
                    { pad = i; PadProfiles.Used(i); break; }
                }

                int buttons = PadWatcher.Read(pad);
                if (buttons > 0) PadProfiles.Used(pad);
                // A failed read drops the pad so the next poll rescans.
                if (buttons < 0) { pad = -1; continue; }

                bool ours = OursInFront() && Allowed();
                long now = clock.ElapsedMilliseconds;
                for (int i = 0; i < Map.Length; i++)
                {
                    bool down = (buttons & Map[i].Mask) != 0;
                    if (!down) { downSince[i] = 0; continue; }
                    if (!oursLastPoll && ours)
                    {
                        // a presser carried into the launcher does not count, its own press must happen afterwards
                        downSince[i] = -1;
                        continue;
                    }
                    // A muted button stays silent until it is released, which resets it to 0, and
                    // pressed again.
                    if (downSince[i] == -1) continue;
                    // A fresh press fires at once; a Repeats button pressed at 1000 ms fires again
                    // only once more than 400 ms have passed and then whenever more than 90 ms
                    // have passed since the last firing.
                    if (downSince[i] == 0)
                    {
                        downSince[i] = now; lastFired[i] = now;
                        if (ours && Command != null) Command(Map[i].Command);
                    }
                    else if (Map[i].Repeats && now - downSince[i] > 400 && now - lastFired[i] > 90)
                    {
                        lastFired[i] = now;
                        if (ours && Command != null) Command(Map[i].Command);
                    }
                }
                // Remembered so the poll on which focus arrives can be recognised.
                oursLastPoll = ours;
            }
        }
    }
}
