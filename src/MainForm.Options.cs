/*
 * Builds the per-game option grid, turns the current launch plan into the disk list and the notes
 * text, and switches the right-hand side between the drop prompt, the loaded game and the "away"
 * panel for library entries not on this PC. BuildOptions binds each row to one field of opts
 * through a getter and setter pair. RefreshPlan recomputes the plan from game, opts, settings and
 * roms before it fills any view. ShowAway and HideAway share awayEntry, which the away buttons
 * read when clicked. Diagnostics, SetStatus, RefreshSlots and IsModern are small helpers over the
 * same fields.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace AmigaWinLauncher
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds every row for game c; loadingUi is raised for the whole rebuild and only
        /// lowered after ResumeLayout, so the flag covers every AddOption call in between.
        /// </summary>
        private void BuildOptions(GameCandidate c)
        {
            loadingUi = true;
            optionGrid.SuspendLayout();
            // Styles and the row count are reset too, so the new rows are appended from row zero
            // and no empty rows are left from the previous game. Clear does not dispose the
            // removed rows, so they are disposed here first.
            foreach (var old in optionGrid.Controls.Cast<Control>().ToList()) old.Dispose();
            optionGrid.Controls.Clear();
            optionGrid.RowStyles.Clear();
            optionGrid.RowCount = 0;

            // Only the Auto caption uses the detected machine, via Short; the stored opts value
            // stays Machine.Auto.
            Machine auto = UaeConfig.AutoMachine(c);
            // Each AddOption call gets a caption, the (value, text) choices in display order, a
            // getter that reads opts and a setter that writes it.
            AddOption<Machine>("Machine", new[] {
                (Machine.Auto,      "Auto  (" + Short(auto) + ")"),
                (Machine.A500,      "Amiga 500  (KS 1.3, OCS)"),
                (Machine.A500Plus,  "Amiga 500+  (KS 2.04, ECS)"),
                (Machine.A600,      "Amiga 600  (KS 2.05, ECS)"),
                (Machine.A1200,     "Amiga 1200  (KS 3.1, AGA)"),
                (Machine.A1200Fast, "Amiga 1200  fast CPU"),
                (Machine.CD32,      "Amiga CD32  (CD games)"),
                (Machine.CDTV,      "Commodore CDTV  (CD games)"),
            }, () => opts.Machine, v => opts.Machine = v);

            // The Auto caption shows the standard the game itself asks for, taken from c.Ntsc.
            AddOption<VideoStd>("Video", new[] {
                (VideoStd.Auto, c.Ntsc ? "Auto  (NTSC 60 Hz)" : "Auto  (PAL 50 Hz)"),
                (VideoStd.PAL,  "PAL  50 Hz (Europe)"),
                (VideoStd.NTSC, "NTSC  60 Hz (USA)"),
            }, () => opts.Video, v => opts.Video = v);

            var screenChoices = new List<(ScreenMode, string)> {
                (ScreenMode.Borderless, "Fullscreen (borderless)"),
                (ScreenMode.Exclusive,  "Fullscreen (exclusive)"),
                (ScreenMode.Window,     "Window"),
            };
            // 50 Hz csak akkor, ha a monitor tényleg tud PAL módot.
            bool pal50 = display50 ?? (display50 = DisplayInfo.Primary(settings).Supports50Hz) == true;
            // display50 is filled on the first rebuild from DisplayInfo and reused afterwards, so
            // the display is probed once per form; the 50 Hz choice goes in at index 1, right
            // after borderless fullscreen.
            if (pal50) screenChoices.Insert(1, (ScreenMode.Pal50, "Fullscreen, 50 Hz (smoothest scrolling)"));
            AddOption<ScreenMode>("Screen", screenChoices.ToArray(), () => opts.Screen, v => opts.Screen = v);

            AddOption<Scaling>("Picture", new[] {
                (Scaling.Auto43,   "4:3, borders trimmed"),
                (Scaling.Integer,  "Pixel-perfect (integer)"),
                (Scaling.Full43,   "4:3, full overscan"),
                (Scaling.Stretch,  "Stretch to fill"),
            }, () => opts.Scaling, v => opts.Scaling = v);

            AddOption<Look>("Look", new[] {
                (Look.Sharp,     "Sharp pixels"),
                (Look.Crt1084,   "Amiga 1084 CRT (15 kHz)"),
                (Look.Scanlines, "Simple scanlines"),
                (Look.Smooth,    "Smooth (filtered)"),
            }, () => opts.Look, v => opts.Look = v);

            AddOption<Stereo>("Sound", new[] {
                (Stereo.Headphones, "Stereo, 70% (headphones)"),
                (Stereo.Authentic,  "Stereo, 100% (authentic)"),
                (Stereo.Mono,       "Mono"),
            }, () => opts.Stereo, v => opts.Stereo = v);

            AddOption<MouseFeel>("Mouse", new[] {
                (MouseFeel.Authentic, "Authentic Amiga feel"),
                (MouseFeel.Slow,      "Slow"),
                (MouseFeel.Medium,    "Medium"),
                (MouseFeel.Fast,      "Fast"),
                (MouseFeel.Windows,   "Windows speed"),
            }, () => opts.Mouse, v => opts.Mouse = v);

            // The gamepad count only changes the Auto caption; it is read again on each rebuild.
            int pads = Gamepads.Count();
            AddOption<ControlMode>("Controls", new[] {
                (ControlMode.Auto,           pads > 0 ? "Auto  (gamepad found)" : "Auto  (keyboard)"),
                (ControlMode.Gamepad,        "Gamepad / joystick"),
                (ControlMode.KeyboardCursor, "Keyboard: arrows + R-Ctrl"),
                (ControlMode.KeyboardNumpad, "Keyboard: numpad + 0"),
            }, () => opts.Controls, v => opts.Controls = v);

            // Off comes first, so it is the first choice listed.
            AddOption<bool>("V-Sync", new[] { (false, "Off (lowest lag)"), (true, "On (no tearing)") },
                () => opts.VSync, v => opts.VSync = v);

            AddOption<Accuracy>("Accuracy", new[] {
                (Accuracy.Auto,       "Auto  (what this game needs)"),
                (Accuracy.Compatible, "Most compatible (exact timing)"),
                (Accuracy.Fast,       "Fastest (no exact timing)"),
            }, () => opts.Accuracy, v => opts.Accuracy = v);

            // Without an import result there is no work folder to look up, so empty hints are
            // used.
            var hints = current != null ? SetupDb.For(c, current.WorkDir) : new GameHints();
            // Previews what Auto would choose: default GameOptions, these hints and the resolved
            // control mode go to PlayerTwoDevice. "joy1" means a second pad, "kbd1" or "kbd2"
            // means keyboard, and any other result is shown as mouse. The caption is fixed until
            // the next rebuild, even if Controls changes.
            string p2Row = UaeConfig.PlayerTwoDevice(new GameOptions(), hints,
                UaeConfig.ResolveControls(opts.Controls), null) switch {
                "joy1" => "Auto  (2 players: second gamepad)",
                "kbd1" or "kbd2" => "Auto  (2 players: keyboard)",
                _ => "Auto  (mouse)",
            };
            AddOption<PlayerTwo>("Player 2", new[] {
                (PlayerTwo.Auto,     p2Row),
                (PlayerTwo.Mouse,    "Mouse"),
                (PlayerTwo.Gamepad,  "Second gamepad"),
                (PlayerTwo.Keyboard, "Keyboard"),
            }, () => opts.PlayerTwo, v => opts.PlayerTwo = v);

            // The four rows below appear only for floppy games.
            if (c.Kind == GameKind.Floppy) {
                AddOption<LoadSpeed>("Loading", new[] {
                    (LoadSpeed.Auto,      "Auto"),
                    (LoadSpeed.Authentic, "Authentic speed"),
                    (LoadSpeed.Turbo,     "Turbo (may break some)"),
                }, () => opts.Speed, v => opts.Speed = v);

                // 0 stands for Auto; the remaining choices are listed from most drives to fewest.
                AddOption<int>("Drives", new[] {
                    (0, "Auto  (DF0 + automatic swapping)"),
                    (4, "Up to 4 drives"),
                    (2, "2 drives"),
                    (1, "1 drive (DF0 only)"),
                }, () => opts.MaxDrives, v => opts.MaxDrives = v);

                AddOption<SaveDisk>("Save disk", new[] {
                    (SaveDisk.Auto, "Provide a blank save disk"),
                    (SaveDisk.Off,  "None"),
                }, () => opts.SaveDisk, v => opts.SaveDisk = v);

                AddOption<bool>("Drive sounds", new[] { (true, "On"), (false, "Off") },
                    () => opts.DriveSounds, v => opts.DriveSounds = v);
            }

            AddPadRow(c, hints);
            AddWhdOptions(c);

            // Only hard-file games get the boot choice, and it is added as the last row.
            if (c.Kind == GameKind.HardFile)
                AddOption<HdBoot>("Boot", new[] {
                    (HdBoot.Direct,    "From the disk image"),
                    (HdBoot.Workbench, "Workbench, image as DH1:"),
                }, () => opts.HdBoot, v => opts.HdBoot = v);

            optionGrid.ResumeLayout();
            loadingUi = false;
        }

        /// <summary>
        /// Any value not listed, including A1200Fast, gets the fast A1200 caption.
        /// </summary>
        private static string Short(Machine m) => m switch {
            Machine.A500 => "Amiga 500",
            Machine.A500Plus => "Amiga 500+",
            Machine.A600 => "Amiga 600",
            Machine.A1200 => "Amiga 1200",
            Machine.CD32 => "Amiga CD32",
            Machine.CDTV => "CDTV",
            _ => "Amiga 1200 fast",
        };

        /// <summary>
        /// Needs both a parsed game and an import result; the Modern flag is set before Plan, so
        /// the plan sees the current value.
        /// </summary>
        private void RefreshPlan()
        {
            if (game == null || current == null) return;
            game.Modern = IsModern(entry, current, game);
            plan = UaeConfig.Plan(game, opts, settings, roms, current.WorkDir);

            diskList.BeginUpdate();
            diskList.Items.Clear();
            for (int i = 0; i < plan.Disks.Count; i++) {
                DiskImage d = plan.Disks[i];
                // The drive is the index of this same DiskImage in plan.Drives; -1 means it is not
                // inserted, which shows "—" and greys the row.
                int drive = Array.IndexOf(plan.Drives, d);
                // AmigaDOS disks show their quoted volume name and DOS type, custom-loader disks a
                // fixed text, and anything else the file extension, e.g. "game.ipf" gives "IPF".
                string type = d.Adf.Format switch {
                    DiskFormat.AmigaDos => "\"" + d.Adf.VolumeName + "\"  " + d.Adf.DosType,
                    DiskFormat.Custom   => "custom loader",
                    _                   => Path.GetExtension(d.Path).TrimStart('.').ToUpperInvariant(),
                };
                // A generated disk overrides whatever format was read.
                if (d.Generated) type = "blank, formatted (new)";
                // Only the first nine disks get a hotkey: i = 0 gives Ctrl+Shift+1 and i = 8 gives
                // Ctrl+Shift+9, so a tenth disk has an empty first column.
                var li = new ListViewItem(new[] {
                    i < 9 ? "Ctrl+Shift+" + (i + 1) : "",
                    d.Label,
                    drive >= 0 ? "DF" + drive + ":" : "—",
                    type,
                });
                if (drive < 0) li.ForeColor = Text2;
                diskList.Items.Add(li);
            }
            // With no disks a single placeholder row is shown: the image name for CD games,
            // otherwise a hard-drive row.
            if (plan.Disks.Count == 0) {
                diskList.Items.Add(game.Kind == GameKind.CD
                    ? new ListViewItem(new[] { "", Path.GetFileName(game.Path), "CD", "the disc in the CD drive" })
                    : new ListViewItem(new[] { "", game.Kind is GameKind.WhdLoad or GameKind.WhdLoadArchive or GameKind.HardFile ? "none needed" : "—",
                                               "", "runs from hard drive" }));
            }
            diskList.EndUpdate();

            var notes = new List<string>();
            // A missing database summary is stated as such, so the first note is never empty.
            if (plan.Hints.Summary.Length > 0) notes.Add("► " + plan.Hints.Summary + ".");
            else notes.Add("► No database entry for this version - using the launcher's own detection.");
            foreach (string n in plan.Hints.Notes) notes.Add("(i) " + n);
            notes.Add("► " + plan.MachineText);
            notes.Add("► " + (plan.Rom?.ToString() ?? "AROS (built-in)"));
            notes.Add("► " + plan.ControlsText);
            // Pad mappings combine settings, the game's hints and opts; A is always listed as fire
            // and the other buttons are added only when the mapping is not empty.
            var pad = PadLayout.Effective(settings, plan.Hints, opts);
            notes.Add("► Pad buttons: A = fire"
                + (pad.Count > 0 ? ", " + PadLayout.Summary(pad) : "")
                + "  (Options -> Gamepad buttons)");
            if (opts.Accuracy != Accuracy.Auto)
                notes.Add("► Accuracy: " + (opts.Accuracy == Accuracy.Compatible ? "most compatible (exact timing)" : "fastest"));
            if (game.Kind == GameKind.Floppy) {
                // Save disks are left out of both counts. Example: three game disks with two
                // inserted gives need 3 and fits 2, so the swap-key message is shown.
                int need = plan.Disks.Count(d => !d.IsSave);
                int fits = plan.Drives.Count(d => d != null && !d.IsSave);
                notes.Add(need <= fits
                    ? $"► All {need} game disk{(need > 1 ? "s are" : " is")} inserted at once (DF0–DF{Math.Max(0, plan.DriveCount - 1)}). AmigaDOS games find them by themselves."
                    : $"► {fits} of {need} disks fit in drives. When the game asks for another, press Ctrl+Shift+number (or Ctrl+Shift+0 = next disk).");
                // 100 is normal speed and adds no note, 0 means turbo, and other values are
                // divided by 100 as integers, e.g. 800 gives "8× faster" and 250 gives "2×
                // faster".
                if (plan.FloppySpeed != 100) notes.Add("► Loading: " + (plan.FloppySpeed == 0 ? "turbo" : (plan.FloppySpeed/100) + "× faster"));
                if (plan.Disks.Any(d => d.IsSave))
                    notes.Add("► Save disk ready. If the game asks you to insert it, press its Ctrl+Shift key.");
            }
            else if (game.Kind is GameKind.WhdLoad or GameKind.WhdLoadArchive or GameKind.HardFile) {
                notes.Add("► WHDLoad: the whole game runs from hard drive — no disk swapping, saves are kept.");
                if (opts.Look == Look.Crt1084)
                    notes.Add($"► {Crt1084.For(settings, opts, plan?.Ntsc == true).Text}.");
                // An empty quit-key text adds no note.
                if (plan.QuitKeyText != "")
                    notes.Add("► Press " + plan.QuitKeyText + " in game to quit back here.");
            }
            notes.Add("► Ctrl+F11 closes the emulator, F12 opens WinUAE's own menu.");
            // Game notes and plan warnings come last, marked "(i)" and "(!)", one per line.
            foreach (string x in game.Notes) notes.Add("(i) " + x);
            foreach (string w in plan.Warnings) notes.Add("(!) " + w);
            notesLabel.Text = string.Join("\n", notes);
        }

        /// <summary>
        /// Clearing awayEntry makes the away buttons do nothing until ShowAway sets a new entry.
        /// </summary>
        private void ShowDropState()
        {
            gamePanel.Visible = false;
            awayPanel.Visible = false;
            awayEntry = null;
            dropPanel.Visible = true;
            if (mainWin != null) mainWin.Title = "AmigaWin";
            startButton.Enabled = false;
            SetStatus("Pick a game from the list, or drop one onto this window.", Text2);
        }

        /// <summary>
        /// Lays out the away panel once; ShowAway later fills it. UseMnemonic is off on the text
        /// labels so an ampersand in a title is shown as written.
        /// </summary>
        private void BuildAwayPanel()
        {
            awayPanel.Dock = DockStyle.Fill;
            awayPanel.Visible = false;
            awayPanel.BackColor = Bg;
            awayPanel.Padding = new Padding(22, 16, 22, 16);
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                                             WrapContents = false, AutoScroll = true };

            awayTitle.AutoSize = true;
            awayTitle.Font = UiFont.Display(20);
            awayTitle.ForeColor = Accent;
            awayTitle.UseMnemonic = false;
            awayState.AutoSize = true;
            awayState.Font = UiFont.Strong(12);
            awayState.ForeColor = Text1;
            awayState.Margin = new Padding(3, 6, 3, 2);
            awayMeta.AutoSize = true;
            awayMeta.ForeColor = Text2;
            awayMeta.UseMnemonic = false;

            awayPicture.SizeMode = PictureBoxSizeMode.Zoom;
            awayPicture.Size = new Size(520, 300);
            awayPicture.Margin = new Padding(3, 14, 3, 10);
            awayPicture.BackColor = Color.Black;
            awayAbout.AutoSize = true;
            // Width 560 with height 0 wraps the text at 560 pixels and leaves its height free.
            awayAbout.MaximumSize = new Size(560, 0);
            awayAbout.ForeColor = Text1;
            awayAbout.UseMnemonic = false;

            var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 14, 0, 6) };
            Style(awayMain, "Get it", Go, 230);
            awayMain.Font = UiFont.Strong(12);
            awayMain.Height = 42;
            // awayEntry is read at click time, so the button acts on the entry ShowAway set last.
            awayMain.Click += (_, _) => { if (awayEntry != null) ActivateMissing(awayEntry); };
            Style(awayPage, "Open its page", Edge, 170);
            awayPage.Height = 42;
            // A release page is preferred; otherwise WebPage is opened only if it is longer than
            // one character.
            awayPage.Click += (_, _) => {
                var rel = awayEntry?.Release;
                if (rel != null) { OpenUrl(rel.Page); return; }
                string web = awayEntry?.WebPage;
                if (web is { Length: > 1 }) OpenUrl(web);
            };
            buttons.Controls.AddRange(new Control[] { awayMain, awayPage });

            awayNote.AutoSize = true;
            awayNote.MaximumSize = new Size(560, 0);
            awayNote.ForeColor = Text2;
            flow.Controls.AddRange(new Control[] { awayTitle, awayState, awayMeta, awayPicture,
                                                   awayAbout, buttons, awayNote });
            awayPanel.Controls.Add(flow);
        }

        /// <summary>
        /// The keys "new:get" and "lemon:get" mark action entries rather than games, so they get no
        /// "Not on this PC" line.
        /// </summary>
        private void ShowAway(LibraryEntry le)
        {
            awayEntry = le;
            var r = le.Release;
            awayTitle.Text = le.Title;
            awayState.Text = le.Key is "new:get" or "lemon:get" ? "" : "Not on this PC";
            // For a release, empty parts are dropped and an empty price is replaced by a pointer
            // to its page; without a release the Top 100 rank is shown only when it is above 0.
            awayMeta.Text = r != null
                ? string.Join("   ·   ", new[] { r.Source, r.Date, r.Price.Length > 0 ? r.Price : "price on its page" }
                                              .Where(x => x.Length > 0))
                : le.Rank > 0 ? $"Lemon Amiga Top 100:  #{le.Rank}" + (le.Score.Length > 0 ? "   ·   score " + le.Score : "")
                              : "";
            // The about text is hidden when it only repeats the title.
            awayAbout.Text = r != null && r.About.Length > 0 && r.About != le.Title ? r.About : "";

            // The old image is disposed before it is replaced, so every call releases the previous
            // picture.
            awayPicture.Image?.Dispose();
            awayPicture.Image = le.ImageFile.Length > 0 && File.Exists(le.ImageFile) ? ArtService.Load(le.ImageFile) : null;
            awayPicture.Visible = awayPicture.Image != null;

            // The page button is shown only for releases that have a download link.
            awayPage.Visible = r != null && r.Download.Length > 0;

            // A gomb szerepe attól függ, miféle elem: frissítési művelet, letöltés vagy megnyitás.
            var (caption, note) = le.Key switch {
                "new:get"  => ("Check for new releases", "Looks on itch.io, Aminet, Indie Retro News, amigapd.com and Pouët."),
                "lemon:get" => ("Get the Top 100", "Connects to Lemon Amiga for the latest visitor-voted Top 100."),
                _ when r != null && r.Download.Length > 0
                           => ("Download it (free)", "It downloads from " + r.Source + " into your library (Games\\"
                               + (r.Demo ? "Demos" : "New Games") + ") and can be played straight away."),
                _ when r != null
                           => ("Open it on " + r.Source,
                               r.Source == "itch.io"
                                   ? (settings.WatchDownloads
                                         ? "Download it on its itch.io page - the launcher adds the file from your Downloads folder by itself."
                                         : "Download it on its itch.io page, then drop the file onto the launcher (or switch on \"Add games I download\" in Settings).")
                                   : "Its " + r.Source + " page tells where to get it."),
                _ => ("See it on Lemon Amiga", "This game from the Lemon Amiga Top 100 is not in your library. Its page tells about it; use your own copy of the game."),
            };
            // The switch above tries its cases in order, so the two action keys win before the
            // release checks.
            awayMain.Text = caption;
            awayNote.Text = note;

            dropPanel.Visible = false;
            gamePanel.Visible = false;
            awayPanel.Visible = true;
            if (mainWin != null) mainWin.Title = le.Title;
            startButton.Enabled = false;
            ShowDocs(null, null);
            ShowArt(null, null);
            // The cover gets its own Bitmap copy, so disposing awayPicture's image on the next
            // call does not affect the cover.
            if (awayPicture.Image != null) coverBox.Image = new Bitmap(awayPicture.Image);
            else coverBox.PlaceholderTitle = le.Title;
            // For action entries the status repeats the note; for other entries it names the game
            // and the button's action.
            SetStatus(le.Key is "new:get" or "lemon:get" ? awayNote.Text : le.Title + " is not on this PC - " + awayMain.Text.ToLowerInvariant() + ".", Text2);
        }

        /// <summary>
        /// Goes back to the loaded game if there is one, otherwise to the drop prompt.
        /// </summary>
        private void HideAway()
        {
            awayPanel.Visible = false;
            awayEntry = null;
            if (current != null && game != null) {
                gamePanel.Visible = true;
                startButton.Enabled = true;
                if (mainWin != null) mainWin.Title = game.Title;
                if (entry != null) { ShowArt(entry, null); ShowDocs(entry, DocService.Cached(settings, entry.Title)); }
            } else {
                ShowDropState();
            }
        }

        /// <summary>
        /// Each probe that can fail sits in its own try with an empty catch, so a failure drops
        /// only that line; the emulator line falls back to "not found".
        /// </summary>
        private string Diagnostics()
        {
            var sb = new System.Text.StringBuilder();
            void L(string s) => sb.AppendLine(s);
            L("AmigaWin Launcher " + Application.ProductVersion);
            L($"Windows: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit), .NET {Environment.Version}");
            try { L("Display: " + DisplayInfo.Primary(settings).Summary); } catch { }
            string emu = "not found";
            try { if (File.Exists(settings.WinUaePath)) emu = "WinUAE " + FileVersionInfo.GetVersionInfo(settings.WinUaePath).FileVersion; } catch { }
            L("Emulator: " + emu);
            L("WHDLoad: " + (ToolSetup.WhdLoadReady(settings) ? "ready" : "not installed")
              + ", Workbench folder: " + (AppSettings.IsWorkbench(settings.WorkbenchFolder) ? "yes" : "no"));
            // Distinct removes ROMs that describe themselves the same way.
            try { L("Kickstarts: " + (roms.Count > 0 ? string.Join(", ", roms.Select(r => r.ToString()).Distinct()) : "none found (AROS is used)")); } catch { }
            L($"Library: {library.Entries.Count} games, {library.Conflicts.Count} with copies");
            L("Gamepad: " + (PadProfiles.Current()?.Describe ?? "none connected"));
            if (game != null && plan != null) {
                L($"Selected game: {game.Title} ({game.KindText}) - {plan.MachineText}, {plan.Rom?.ToString() ?? "AROS"}");
                foreach (string d in plan.Warnings) L("  note: " + d);
            }
            // The report ends with the last 60 lines of the log.
            L(""); L("Last log lines:"); L(Log.Tail(60));
            return sb.ToString();
        }

        public event Action<string> StatusShown;

        /// <summary>
        /// Only messages shown in the Warn color are written to the log; listeners are told before
        /// the label changes.
        /// </summary>
        private void SetStatus(string text, Color color)
        {
            if (color == Warn) Log.Write("warning: " + text);
            StatusShown?.Invoke(text);
            statusLabel.Text = text;
            statusLabel.ForeColor = color;
        }

        /// <summary>
        /// Slot tiles are numbered from 1, so tile i is marked when LastSlot equals i + 1.
        /// </summary>
        private void RefreshSlots()
        {
            if (current == null) return;
            for (int i = 0; i < slotTiles.Length; i++)
                slotTiles[i].Show(current.WorkDir, opts.LastSlot == i + 1);
            string quick = QuickFile;
            bool any = File.Exists(quick);
            quickLink.Visible = any;
            // A quick save from today shows its time, an older one its day and month.
            if (any) quickLink.Text = "Quick save\n"
                + (File.GetLastWriteTime(quick).Date == DateTime.Today
                    ? File.GetLastWriteTime(quick).ToString("HH:mm")
                    : File.GetLastWriteTime(quick).ToString("d MMM"));
        }

        /// <summary>Modern játék: katalógusmappából, vagy 2000 utáni évszámmal.</summary>
        private static bool IsModern(LibraryEntry e, ImportResult imp, GameCandidate c)
        {
            // The folder name must be a whole path segment between separators, in any case, so
            // "D:\Games\Demos\x.adf" matches but "D:\MyDemos\x.adf" does not; null is treated as
            // empty.
            static bool InCatalog(string path) => System.Text.RegularExpressions.Regex.IsMatch(
                path ?? "", @"[\\/](New Games|PD Games|Demos|Programs)[\\/]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // && binds tighter than ||, so the entry's sources are only checked when the entry is
            // not null.
            if (InCatalog(imp.Source) || e != null && e.Sources.Any(InCatalog)) return true;
            // Only the first four characters are parsed, e.g. "2003, remake" gives 2003 and counts
            // as modern, while "199x" fails to parse and is skipped.
            foreach (string y in new[] { c.Year, e?.Year ?? "" })
                if (y.Length >= 4 && int.TryParse(y.Substring(0, 4), out int yr) && yr >= 2000) return true;
            return false;
        }

        /// <summary>
        /// Slot 0 and a null second argument are passed to the fuller overloads.
        /// </summary>
        private void StartGame() => StartGame(0);
        private void StartGame(int slot) => StartGame(slot, null);
    }
}
