/*
 * Runs one game session from start to exit. StartGame checks the launcher state, rebuilds the plan
 * and WinUAE config, starts the session, then sets up the pad, auto-swap, test timers, the global
 * keyboard hook and the capture timer, and minimizes the form. While WinUAE is in front, the shot
 * timer drives CaptureGame and the low-level keyboard hook turns shortcuts into calls posted to
 * the form's thread. The session's Exited event posts OnGameExited, which tears the same pieces
 * down, returns to Big Picture or the main window, and only then offers to keep WinUAE's exit
 * state in a save slot. The session, uaeWindow, lastShot, autoShots and frontSeconds fields are
 * shared across these methods, and uaeWindow is cleared when each game ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// A slot above zero resumes from that slot's state file and also becomes opts.LastSlot. A
        /// non-null resumeFile takes precedence over the slot, and neither gives a fresh start. The
        /// method returns silently while the gallery is away, when nothing is loaded, or when a
        /// session is already running.
        /// </summary>
        private void StartGame(int slot, string resumeFile)
        {
            if (awayPanel.Visible) return; // the gallery is gone - no accidental launch from a leftover click
            if (game == null || current == null || plan == null) return;
            // If the WinUAE path is missing, the setup dialog runs first, and the launch goes
            // ahead only if the path exists afterwards.
            if (!File.Exists(settings.WinUaePath)) { RunSetup(); if (!File.Exists(settings.WinUaePath)) return; }
            if (session != null && session.Running) return;
            // A failed write of options.json is ignored so the launch still goes ahead.
            try { File.WriteAllText(Path.Combine(current.WorkDir, "options.json"), MiniJson.Serialize(opts)); } catch { }
            RecordPlayed(entry != null ? entry.Title : game.Title);
            // Modern is set before the plan is rebuilt, so the plan comes from the game as just
            // updated.
            game.Modern = IsModern(entry, current, game);
            plan = UaeConfig.Plan(game, opts, settings, roms, current.WorkDir);
            if (slot > 0) opts.LastSlot = slot;
            // Written again so the new LastSlot is on disk; OfferSave uses it as the default slot
            // after the game.
            try { File.WriteAllText(Path.Combine(current.WorkDir, "options.json"), MiniJson.Serialize(opts)); } catch { }
            string config;
            // State file: resumeFile if given, else the slot's state file when slot > 0, else
            // null. For example, slot 3 with no resumeFile uses SaveSlots.StateFile(WorkDir, 3).
            try { config = UaeConfig.Write(game, opts, settings, plan, current.WorkDir,
                resumeFile ?? (slot > 0 ? SaveSlots.StateFile(current.WorkDir, slot) : null)); }
            catch (Exception ex) { SetStatus("Could not prepare the game: " + ex.Message, Warn); return; }
            // A plan with no ROM is logged as AROS.
            Log.Write("start: " + game.Title + " (" + game.KindText + ") - " + plan.MachineText
                + ", " + (plan.Rom != null ? plan.Rom.ToString() : "AROS") + ", " + plan.PadsText
                + (plan.Warnings.Count > 0 ? " - notes: " + string.Join(" / ", plan.Warnings.ToArray()) : ""));
            try { session = Session.Start(settings.WinUaePath, config, plan); InsertLater(session, plan); }
            catch (Exception ex) { SetStatus("WinUAE failed to start: " + ex.Message, Warn); return; }
            // BeginInvoke runs OnGameExited on the form's thread, whichever thread raises Exited.
            session.Exited += () => BeginInvoke(new Action(OnGameExited));
            StartPad();
            // The previous game's AutoSwap is disposed first. The field stays null when the plan
            // does not ask for automatic swapping.
            if (autoSwap != null) autoSwap.Dispose();
            // Messages from the swapper are test-logged and shown as a toast on the form's thread.
            // A failing BeginInvoke is swallowed.
            autoSwap = plan.AutoSwap ? new AutoSwap(session, plan, settings.WinUaePath, current.WorkDir,
                text => { TestLogIfTesting("autoswap: " + text); try { BeginInvoke(new Action(() => toast.Flash(text, ""))); } catch { } }) : null;
            if (autoSwap != null)
            {
                autoSwap.Trace = text => TestLogIfTesting("autoswap trace: " + text);
                autoSwap.pressAllowed = () => settings.AutoPressAfterSwap; // off = the disk switches and you press the button yourself
            }
            int clipIn; // test hook: record a preview clip after this many seconds
            // AWL_TEST_CLIP holds seconds. The timer stops itself in its first Tick, so the clip
            // is requested once.
            if (int.TryParse(Environment.GetEnvironmentVariable("AWL_TEST_CLIP"), out clipIn))
            {
                var t = new System.Windows.Forms.Timer { Interval = clipIn * 1000 };
                t.Tick += (_, __) => { t.Stop(); TestLog("clip requested"); RecordClip(); };
                t.Start();
            }
            // Test hook: force a swap-disk search after this many seconds.
            int swapIn;
            if (int.TryParse(Environment.GetEnvironmentVariable("AWL_TEST_SWAP"), out swapIn) && autoSwap != null)
            {
                // Local copies tie the timer to this session and swapper, even if the fields are
                // replaced before it fires.
                var sw = autoSwap; var ss = session;
                var t = new System.Windows.Forms.Timer { Interval = swapIn * 1000 };
                t.Tick += (_, __) =>
                {
                    t.Stop();
                    // DF0's state is queried before and after the forced search so the test log
                    // shows the change. Newlines are flattened to keep it on one line.
                    ss.Send("CFG floppy0"); TestLog("before: reads=" + sw.ReadsSeen + " log=" + sw.LogFile + " df0="
                        + ss.LastReply.Replace('\n', ' '));
                    sw.ForceSearch();
                    ss.Send("CFG floppy0"); TestLog("after force: df0=" + ss.LastReply.Replace('\n', ' '));
                };
                t.Start();
            }
            ModPlayer.Stop();
            playing = null;
            UpdateScreenBar();
            // The hook goes in only after the session exists, and KeyHook ignores keys unless that
            // session is running.
            RegisterSwapKeys();
            startButton.Enabled = false;
            quitButton.Text = "STOP";
            SetStatus((slot > 0 ? string.Format("Continuing {0} from slot {1}.", game.Title, slot)
                       : (resumeFile != null ? "Carrying on with " + game.Title + "." : "Playing " + game.Title + "."))
                      + "  Quick save: Ctrl+Shift+F5, quick load: Ctrl+Shift+F9"
                      + (settings.PadShortcuts ? " (pad: " + PadProfiles.L("back") + "+" + PadProfiles.L("lb") + " / " + PadProfiles.L("back") + "+" + PadProfiles.L("rb")
                         + ", hold " + PadProfiles.L("back") + "+" + PadProfiles.L("b") + " = back here)." : "."), Go);
            // Zero disables the quit-key branch in KeyHook. That happens when there is no slave or
            // RawKeyToVk does not know the key.
            quitVk = game.Slave != null ? RawKeyToVk(game.Slave.QuitKey) : 0;
            // Starts as true when the card is switched off, so CaptureGame never shows it.
            controlsShown = !settings.ShowControls; // true = the card is done (or switched off) - only a window in front of WinUAE shows it
            // A clip recorder and small picture left from the previous game are released before
            // this one starts.
            if (clipRecorder != null) { clipRecorder.Dispose(); clipRecorder = null; }
            if (lastShot != null) { lastShot.Dispose(); lastShot = null; }
            if (autoShots != null) autoShots.Dispose();
            // When null, no automatic screenshots are taken, and AutoShot and FinishAutoShots do
            // nothing.
            autoShots = AutoShots.For(settings, entry?.Title ?? game.Title);
            // Counts only the seconds WinUAE spends in the foreground. CaptureGame adds to it on
            // each tick.
            frontSeconds = 0;
            if (autoShots != null) Log.Write("automatic screenshots on: " + game.Title + " has fewer than " + AutoShots.Wanted + " pictures");
            shotTimer.Start();
            // MinValue makes the first foreground tick capture a picture at once instead of
            // waiting 10 s.
            lastCapture = DateTime.MinValue;
            gameStartedAt = DateTime.Now;
            // Baseline for the CPU-usage line OnGameExited logs.
            try { cpuAtStart = Process.GetCurrentProcess().TotalProcessorTime; } catch { }
            WindowState = FormWindowState.Minimized;
        }

        // Record a short preview clip of the running game for Big Picture; while one is being
        // recorded, another press only says so.
        private void RecordClip()
        {
            // The session this clip belongs to, kept even when the field changes later.
            var s = session;
            // s is captured above, so the recorder's callbacks keep reading this session even
            // after the field is replaced.
            if (s == null || !s.Running || game == null) return;
            var name = entry != null ? entry.Title : game.Title;
            // Only one clip at a time. A finished recorder is disposed and replaced.
            if (clipRecorder != null && !clipRecorder.Done) { toast.Flash("Already recording the preview clip...", "●"); return; }
            if (clipRecorder != null) clipRecorder.Dispose();
            toast.Flash(string.Format("Recording a {0}-second preview clip for Big Picture...", 10), "●", 2500);
            // Window and running state are read through lambdas, so the recorder sees the current
            // window handle and stops when this session ends.
            clipRecorder = new ClipRecorder(settings, name,
                () => s.Window,
                () => s.Running,
                ok => { try { toast.Flash(ok ? "Preview clip saved." : "No preview clip could be recorded.", ok ? "✓" : ""); } catch { } });
        }

        // The controls card - shown once, over the game, the first time WinUAE has the screen.
        private void ShowControlsCard()
        {
            var lines = new List<string>();
            // Pad lines are shown only when a pad is connected and pad shortcuts are on.
            bool pads = Gamepads.Count() > 0;
            if (pads && settings.PadShortcuts)
            {
                lines.Add("Back to the launcher:   hold  " + PadLabel("back") + " + " + PadLabel("b"));
                lines.Add("Quick save:  " + PadLabel("back") + " + " + PadLabel("lb") + "        Quick load:  " + PadLabel("back") + " + " + PadLabel("rb"));
            }
            lines.Add("Keyboard:   Ctrl+F11 = back to the launcher     Ctrl+Shift+F5 / F9 = quick save / load");
            lines.Add(pads && settings.PadShortcuts
                ? "Preview clip for Big Picture:  " + PadProfiles.L("back").ToUpperInvariant() + " + " + PadProfiles.L("y") + "   (or Ctrl+Shift+R)"
                : "Preview clip for Big Picture:  Ctrl+Shift+R");
            lines.Add(pads && settings.PadShortcuts
                ? "Screenshot (into the game's artwork):  " + PadProfiles.L("back").ToUpperInvariant() + " + " + PadProfiles.L("x") + "   (or Ctrl+Shift+S)"
                : "Screenshot (into the game's artwork):  Ctrl+Shift+S");
            string quit = plan != null ? plan.QuitKeyText : null;
            if (quit != null && quit.Length > 0) lines.Add("This game's own quit key:  " + quit);
            // The disk line appears only when the plan has more than one disk that is not a save
            // disk.
            if (plan != null && plan.Disks.Count(d => !d.IsSave) > 1)
                lines.Add("Disks:   Ctrl+Shift+1...9 puts that disk in DF0:" + (plan.AutoSwap ? "  (swapped automatically when asked)" : ""));
            toast.Flash(string.Join("\n", lines.ToArray()), "", 8000);
        }

        // While WinUAE is in front: shows the controls card once, feeds the automatic screenshots
        // and keeps a small picture of the game for the save question at the end.
        private void ShotTimerTick(object sender, EventArgs e) => CaptureGame();

        /// <summary>
        /// now=true, used by the quit key, skips the frontSeconds count and the 10-second throttle,
        /// so a last picture is always attempted.
        /// </summary>
        private void CaptureGame(bool now = false)
        {
            if (session == null || !session.Running) return;
            // The WinUAE window handle is looked up lazily and cached until OnGameExited clears
            // it.
            if (uaeWindow == IntPtr.Zero) uaeWindow = session.Window;
            // Nothing is captured unless WinUAE is the foreground window. That is also when the
            // controls card first appears.
            if (uaeWindow == IntPtr.Zero || GetForegroundWindow() != uaeWindow) return; // only what was on top
            if (!controlsShown) { controlsShown = true; ShowControlsCard(); }
            if (!now)
            {
                // Adds the timer interval in seconds. An interval of 1000 ms adds 1.0 per
                // foreground tick.
                frontSeconds += shotTimer.Interval / 1000.0;
                if (autoShots != null && autoShots.Due(frontSeconds)) AutoShot();
            }
            // At most one small picture every 10 seconds from the timer.
            if (!now && DateTime.Now - lastCapture < TimeSpan.FromSeconds(10)) return;
            lastCapture = DateTime.Now;
            RECT r;
            // A client area under 64 pixels in either direction is skipped.
            if (!GetClientRect(uaeWindow, out r) || r.R - r.L < 64 || r.B - r.T < 64) return;
            var client = new Point(0, 0);
            ClientToScreen(uaeWindow, ref client);
            int w = r.R - r.L, h = r.B - r.T;
            // In windowed mode the bottom is trimmed by min(30, h/20). For example, h=600 trims 30
            // px and h=400 trims 20 px.
            if (opts.Screen == ScreenMode.Window) h -= Math.Min(30, h / 20);
            try
            {
                using (var shot = new Bitmap(w, h))
                {
                    // CopyFromScreen takes screen pixels at the client's screen origin, so the
                    // foreground check above matters.
                    using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(client, Point.Empty, shot.Size);
                    // The picture is drawn at the size Theme.Fit gives inside 320x240. The black
                    // clear fills whatever the picture leaves uncovered.
                    var small = new Bitmap(320, 240);
                    using (var g = Graphics.FromImage(small))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.Clear(Color.Black);
                        g.DrawImage(shot, Theme.Fit(shot.Size, new Rectangle(0, 0, 320, 240)));
                    }
                    // The form owns lastShot. OfferSave passes it to the save dialog and to
                    // SaveSlots.Keep.
                    if (lastShot != null) lastShot.Dispose();
                    lastShot = small;
                }
            }
            catch { }
        }

        // A command some games need a while after the start: it goes to WinUAE after the plan's
        // delay (AWL_TEST_INSERT_AT=<s> replaces the delay).
        private static void InsertLater(Session s, LaunchPlan p)
        {
            // An empty LateInsert means there is nothing to send.
            if (p.LateInsert.Length == 0) return;
            string cmd = p.LateInsert;
            int wait = p.LateInsertSeconds;
            int at; if (int.TryParse(Environment.GetEnvironmentVariable("AWL_TEST_INSERT_AT"), out at)) wait = at;
            // The wait runs off the UI thread, and the command is sent only if the session is
            // still running. With LateInsertSeconds 20, the command goes out 20 s after the start.
            TaskEx.Run(async () =>
            {
                await TaskEx.Delay(wait * 1000);
                if (s.Running) s.Send(cmd);
            });
        }

        // A full-size capture of WinUAE's window while the game runs.
        private Bitmap GrabGame()
        {
            // Unlike CaptureGame, this does not require WinUAE to be in front. It returns null
            // when there is no running session or the window is too small. The caller must dispose
            // the bitmap.
            if (session == null || !session.Running) return null;
            if (uaeWindow == IntPtr.Zero) uaeWindow = session.Window;
            RECT r;
            if (uaeWindow == IntPtr.Zero || !GetClientRect(uaeWindow, out r) || r.R - r.L < 64 || r.B - r.T < 64) return null;
            var client = new Point(0, 0);
            ClientToScreen(uaeWindow, ref client);
            int w = r.R - r.L, h = r.B - r.T;
            // Same windowed-mode trim as CaptureGame.
            if (opts.Screen == ScreenMode.Window) h -= Math.Min(30, h / 20);
            var shot = new Bitmap(w, h);
            using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(client, Point.Empty, shot.Size);
            return shot;
        }
        // An automatic screenshot, while the game has the screen: the detector gets a full-size picture.
        void AutoShot()
        {
            // The full-size grab is disposed as soon as Offer returns. Errors are logged and do
            // not interrupt the game.
            try { using (var shot = GrabGame()) if (shot != null && autoShots != null) autoShots.Offer(shot, frontSeconds); }
            catch (Exception ex) { Log.Write("automatic screenshot failed: " + ex.Message); }
        }
        // At the end: the kept pictures are added to the game's own artwork.
        void FinishAutoShots()
        {
            if (autoShots == null) return;
            try
            {
                // Finish returns the paths of the pictures kept, and they are logged by file name.
                var kept = autoShots.Finish();
                Log.Write("automatic screenshots: " + autoShots.Taken + " taken, " + kept.Count + " kept"
                    + (kept.Count > 0 ? ": " + string.Join(", ", kept.Select(Path.GetFileName).ToArray()) : ""));
                if (kept.Count > 0 && entry != null) gameList.ForgetThumb(entry.Key); // the detail page fetches again
                // Read by OnGameExited for its toast, then reset there.
                autoShotsKept = kept.Count;
            }
            catch (Exception ex) { Log.Write("automatic screenshots failed: " + ex.Message); }
            // Disposed and cleared even when Finish throws.
            autoShots.Dispose();
            autoShots = null;
        }

        // A screenshot of the running game, saved straight into the game's own artwork.
        private void TakeScreenshot()
        {
            if (session == null || !session.Running || game == null) return;
            var name = entry != null ? entry.Title : game.Title;
            try
            {
                using (var shot = GrabGame())
                {
                    if (shot == null) return;
                    int w = shot.Width, h = shot.Height;
                    // ArtService chooses the file path. Its folder is created if needed, and the
                    // picture is saved as PNG.
                    var path = ArtService.NewOwnShot(settings, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    shot.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    Log.Write("screenshot: " + path + " (" + w + "x" + h + ")");
                    toast.Flash("Screenshot saved - it is shown first in the game's artwork.", "✓");
                    if (entry != null) gameList.ForgetThumb(entry.Key); // the detail page fetches again
                }
            }
            catch (Exception ex) { Log.Write("screenshot failed: " + ex.Message); toast.Flash("The screenshot could not be saved.", ""); }
        }

        /// <summary>
        /// Maps the Amiga raw key codes listed below to Windows virtual-key codes, and returns 0
        /// for any other. For example, 0x52 (F3) gives 0x70 + 2 = 0x72, VK_F3.
        /// </summary>
        private static int RawKeyToVk(byte raw)
        {
            if (raw >= 0x50 && raw <= 0x59) return 0x70 + (raw - 0x50); // F1-F10
            if (raw == 0x5C) return 0x6F; // numpad /
            if (raw == 0x5D) return 0x6A; // numpad *
            if (raw == 0x5E) return 0x6B; // numpad +
            if (raw == 0x45) return 0x1B; // ESC
            if (raw == 0x46) return 0x2E; // DEL
            return 0;
        }

        private void OnGameExited()
        {
            // The hook and timer stop first, so shortcuts and captures end with the game.
            UnregisterSwapKeys();
            shotTimer.Stop();
            FinishAutoShots();
            try
            {
                // Logged only for games over 30 s. For example, 3 s of CPU in 5 minutes is 3 / 300
                // * 100 = 1.0% of one core.
                var used = Process.GetCurrentProcess().TotalProcessorTime - cpuAtStart;
                var span = DateTime.Now - gameStartedAt;
                if (span.TotalSeconds > 30) Log.Write("while playing: the launcher used " + used.TotalSeconds.ToString("0.0")
                    + " s of CPU in " + span.TotalMinutes.ToString("0.0") + " min ("
                    + (used.TotalSeconds / span.TotalSeconds * 100).ToString("0.0") + "% of one core)");
            }
            catch { }
            if (pad != null) { pad.Dispose(); pad = null; }
            if (autoSwap != null) { autoSwap.Dispose(); autoSwap = null; }
            if (clipRecorder != null) { clipRecorder.Dispose(); clipRecorder = null; }
            // Read before the session is disposed below, then passed to OfferSave.
            bool inShell = session != null && session.EndedInShell;
            var sw = Stopwatch.StartNew();
            Log.Write("game ended: " + (game != null ? game.Title : null)
                + (inShell ? " (it stopped at the AmigaDOS prompt - the game itself did not start)" : "")
                + (session != null && session.QuitAt != null && session.QuitAt.Value.Year > 2000
                   ? string.Format(" - WinUAE closed {0:0.0} s after the quit", (DateTime.Now - session.QuitAt.Value).TotalSeconds) : ""));
            CountPlayTime();
            if (session != null) session.Dispose();
            // uaeWindow is cleared so the next game looks up its own window.
            session = null; uaeWindow = IntPtr.Zero;
            // When FinishQuickAction returns true, handling ends here. The toast, window return,
            // music, save question and backup are all skipped.
            if (FinishQuickAction()) return;
            toast.Hide();
            if (autoShotsKept > 0)
            {
                toast.Flash(autoShotsKept == 1
                        ? "A screenshot of " + (game != null ? game.Title : null) + " was added to its pictures."
                        : string.Format("{0} screenshots of {1} were added to its pictures.", autoShotsKept, game != null ? game.Title : null), "✓");
                autoShotsKept = 0;
            }
            quitButton.Text = "QUIT";
            startButton.Enabled = game != null;
            // Back to the page the game came from.
            if (bigPicture != null && !bigPicture.IsDisposed)
            {
                // The gallery comes back and is brought to the front first; its lists are refreshed afterwards.
                bigPicture.Show();
                // The gallery is shown and brought to the front before its lists refresh, and the
                // log records both timings.
                ForceForeground(bigPicture);
                var tr = Stopwatch.StartNew();
                bigPicture.GameEnded(entry);
                Log.Write("back in Big Picture " + sw.ElapsedMilliseconds + " ms after the game closed (its lists: " + tr.ElapsedMilliseconds + " ms)");
            }
            else
            {
                WindowState = FormWindowState.Normal;
                ForceForeground();
            }
            RefreshPlan();
            SetStatus("Game closed. Press START to play again, or drop another game.", Text2);
            // Music resumes only if it is on, the user did not stop it, and the playlist has
            // tracks. A negative trackIndex is raised to 0.
            if (settings.MusicOn && !userStopped && playlist.Count > 0) PlayTrack(Math.Max(0, trackIndex), 1);
            // Only now - the window is back, refreshed and focused - does the question appear.
            OfferSave(inShell);
            if (sw.ElapsedMilliseconds > 1500) Log.Write("after the game: " + sw.ElapsedMilliseconds + " ms until the launcher was ready (with the save question)");
            BackUpAfterGame();
        }

        // What WinUAE wrote when it stopped: keep it in a slot, or delete it.
        private void OfferSave(bool inShell)
        {
            if (current == null || game == null) return;
            // The state WinUAE wrote on exit. If it is absent there is nothing to ask.
            var f = SaveSlots.ExitFile(current.WorkDir);
            if (!File.Exists(f)) return;
            // Files under 1024 bytes, and any state from a game that stopped at the prompt, are
            // deleted without asking.
            if (inShell || new FileInfo(f).Length < 1024) { File.Delete(f); return; } // at the prompt, there is nothing to save
            // The default is the last slot used. Otherwise it is the first slot in 1..Count that
            // SaveSlots.Has reports as empty, with 1 as the fallback. With LastSlot 0 and slots 1
            // and 2 used, 3 is offered.
            var def = opts.LastSlot > 0 ? opts.LastSlot : (Compat.FirstOrDefault(Enumerable.Range(1, SaveSlots.Count), i => !SaveSlots.Has(current.WorkDir, i), 1));
            using (var dlg = new SaveDialog(game.Title, current.WorkDir, lastShot, def))
            {
                if (dlg.ShowDialog(DialogOwner) == DialogResult.OK)
                {
                    // The small picture from CaptureGame goes into the slot as well, and the
                    // chosen slot becomes the next default.
                    SaveSlots.Keep(current.WorkDir, dlg.ChosenSlot, lastShot);
                    opts.LastSlot = dlg.ChosenSlot;
                    try { File.WriteAllText(Path.Combine(current.WorkDir, "options.json"), MiniJson.Serialize(opts)); } catch { }
                    SetStatus(string.Format("Saved to slot {0}. Click it under Continue to pick up where you left off.", dlg.ChosenSlot), Go);
                }
                else File.Delete(f);
                // The slot list refreshes whether the state was kept or deleted.
                RefreshSlots();
            }
        }

        static readonly Dictionary<string, bool> systemOf = new Dictionary<string, bool>();

        // Keyboard hook - lives only while a game runs, so the keyboard everywhere else is left alone.
        private void RegisterSwapKeys()
        {
            // A second call does nothing while a hook is installed.
            if (hook != IntPtr.Zero) return;
            // The delegate is kept in a field so it is not collected while Windows still calls it.
            hookProc = KeyHook;
            // Hook id 13 is WH_KEYBOARD_LL, a system-wide low-level keyboard hook.
            hook = SetWindowsHookEx(13, hookProc, GetModuleHandle(null), 0);
        }
        private void UnregisterSwapKeys()
        {
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }

        private IntPtr KeyHook(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code must be passed on untouched. Keys are handled only while the session
            // runs.
            if (code >= 0 && session != null && session.Running)
            {
                int msg = wParam.ToInt32();
                // The first field of KBDLLHOOKSTRUCT is the virtual-key code.
                int vk = Marshal.ReadInt32(lParam);
                // 0x100/0x104 are WM_KEYDOWN/WM_SYSKEYDOWN and 0x101/0x105 the matching key-up
                // messages.
                bool down = msg == 0x100 || msg == 0x104, up = msg == 0x101 || msg == 0x105;
                // The game's own quit key, without Ctrl or Alt: a last picture, then WinUAE quits.
                if (quitVk != 0 && vk == quitVk && uaeWindow != IntPtr.Zero && GetForegroundWindow() == uaeWindow
                    && GetAsyncKeyState(0x11) >= 0 && GetAsyncKeyState(0x12) >= 0)
                {
                    // The picture is taken on the form's thread with now=true, and the quit is
                    // sent on a background task so the hook returns quickly.
                    if (down) { var s = session; BeginInvoke(new Action(() => CaptureGame(true))); TaskEx.Run(() => s.Quit()); }
                    // Returning 1 swallows both press and release, so the key never reaches
                    // WinUAE. A negative GetAsyncKeyState means the key is down: 0x11 is Ctrl,
                    // 0x12 Alt, 0x10 Shift.
                    if (down || up) return (IntPtr)1;
                }
                // Ctrl+Shift+R - record a Big Picture preview clip of the running game.
                if (vk == 0x52 && GetAsyncKeyState(0x11) < 0 && GetAsyncKeyState(0x10) < 0
                    && uaeWindow != IntPtr.Zero && GetForegroundWindow() == uaeWindow)
                {
                    if (down) BeginInvoke(new Action(RecordClip));
                    if (down || up) return (IntPtr)1;
                }
                // Ctrl+Shift+S - screenshot of the running game, straight into the game's own artwork.
                if (vk == 0x53 && GetAsyncKeyState(0x11) < 0 && GetAsyncKeyState(0x10) < 0
                    && uaeWindow != IntPtr.Zero && GetForegroundWindow() == uaeWindow)
                {
                    if (down) BeginInvoke(new Action(TakeScreenshot));
                    if (down || up) return (IntPtr)1;
                }
                // Ctrl+Shift+F5 / F9 - quick save / quick load.
                if ((vk == 0x74 || vk == 0x78) && GetAsyncKeyState(0x11) < 0 && GetAsyncKeyState(0x10) < 0)
                {
                    if (down) BeginInvoke(vk == 0x74 ? new Action(QuickSave) : new Action(QuickLoad));
                    if (down || up) return (IntPtr)1;
                }
                // Ctrl+Shift+1..9 puts that disk in DF0:, Ctrl+Shift+0 the next one.
                if (vk >= 0x30 && vk <= 0x39 && GetAsyncKeyState(0x11) < 0 && GetAsyncKeyState(0x10) < 0)
                {
                    // swapBusy drops further presses until the swap in progress has posted its
                    // result.
                    if (down && !swapBusy)
                    {
                        swapBusy = true;
                        int n = vk - 0x30;
                        var s = session;
                        TaskEx.Run(() =>
                        {
                            // Digit 0 moves to the next disk. Digits 1-9 are zero-based indexes,
                            // so Ctrl+Shift+3 (vk 0x33) calls InsertIntoDf0(2).
                            string r = n == 0 ? s.NextDisk(1) : s.InsertIntoDf0(n - 1);
                            // The result text is shown and the busy flag cleared together on the
                            // form's thread.
                            BeginInvoke(new Action(() => { toast.Flash(r, ""); swapBusy = false; }));
                        });
                    }
                    if (down || up) return (IntPtr)1;
                }
            }
            // All keys not swallowed above go on to the next hook.
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        private void RunSetup()
        {
            // Cancelling marks setup as dismissed. Either way the settings are saved, the ROMs
            // rescanned and the plan rebuilt.
            using (var s = new SetupForm(settings, roms)) { if (s.ShowDialog(DialogOwner) != DialogResult.OK) settings.SetupDismissed = true;
            settings.Save(); roms = RomScanner.Scan(settings.RomFolder); RefreshPlan(); UpdateNowPlaying(); }
        }

        /// <summary>
        /// Read once, when the class is first used.
        /// </summary>
        private static readonly string QuickTest = Environment.GetEnvironmentVariable("AWL_TEST_QUICK");
        /// <summary>
        /// The hook is removed with the window handle, so it never outlives the form.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e) { UnregisterSwapKeys(); base.OnHandleDestroyed(e); }

        internal static int YearOf(LibraryEntry e)
        {
            int year;
            // Only the first four characters are parsed. "1991-05" gives 1991; shorter or
            // non-numeric text gives 0.
            if (!int.TryParse(e.Year.Length >= 4 ? e.Year.Substring(0, 4) : "", out year)) return 0;
            return year;
        }

        private bool HasArtButNoMeta(LibraryEntry e)
        {
            // True only when no metadata is known for the title and the cached art lookup found
            // something.
            if (GameMeta.Known(settings, e.Title)) return false;
            var art = ArtService.Cached(settings, e.Title);
            return art != null && art.Found;
        }

        private bool BrowseAmigaPd()
        {
            using (var f = new AmigaPdForm(settings, OpenUrl)) return f.ShowDialog(DialogOwner) == DialogResult.OK;
        }

        private bool BrowsePouet()
        {
            using (var f = new PouetForm(OpenUrl)) return f.ShowDialog(DialogOwner) == DialogResult.OK;
        }

        private LibraryIndex ScanLibrary() { return LibraryIndex.Scan(settings, null); }

        /// <summary>
        /// True when ArtService has no cached result at all for the title.
        /// </summary>
        private bool ArtMissing(LibraryEntry e) { return ArtService.Cached(settings, e.Title) == null; }

        internal static string PadLabel(string key) { return PadProfiles.L(key).ToUpperInvariant(); }

        /// <summary>
        /// Game is true when the track has data or is flagged ForGame.
        /// </summary>
        private sealed class Track { public byte[] Data; public string File; public bool ForGame; public bool Game { get { return Data != null || ForGame; } } public string Title = ""; }
    }
}
