/*
 * Builds a WinUAE configuration for one game launch, in two steps. Plan chooses the emulated
 * machine from the game kind, its tags and the setup-database hints, unless the user forced a
 * machine. It also picks a Kickstart ROM, assigns floppy drives and a loading speed, and collects
 * warnings and control descriptions into a LaunchPlan. Write turns the game, options, settings and
 * that plan into key=value lines in game.uae in the work folder, and for WHDLoad games it also
 * generates an AmigaDOS Startup-Sequence on a boot volume. Write fills BootDir, QuitFlag,
 * LateInsert and PadsText on the plan, so Plan must run first and its plan must be passed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace AmigaWinLauncher
{
    static class UaeConfig
    {
        /// <summary>
        /// BootVol and GameVol are used in the generated boot script, and WbVol in WbAssigns.
        /// Write's filesystem2 lines spell the same labels out literally, so a change here has to
        /// be made there as well, or the script's volume paths will not resolve.
        /// </summary>
        public const string BootVol = "AWLBOOT", WbVol = "AWLWB", GameVol = "AWLGAME";

        // ---- Machine -------------------------------------------------
        public static Machine AutoMachine(GameCandidate c)
        {
            // Uses only the game kind, its AGA flag and its machine tag. For example, a CD tagged
            // "CDTV" gives the CDTV, and any other CD gives the CD32.
            switch (c.Kind)
            {
                case GameKind.WhdLoad:
                case GameKind.WhdLoadArchive: return Machine.A1200;
                case GameKind.HardFile:
                case GameKind.Folder: return Machine.A1200Fast;              // installed games want the speed
                case GameKind.CD: return c.MachineTag == "CDTV" ? Machine.CDTV : Machine.CD32;
                default:
                    // AGA games need an A1200; otherwise the model the game names, else an A500.
                    if (c.Aga || c.MachineTag is "A1200" or "A4000") return Machine.A1200;
                    if (c.MachineTag == "A600") return Machine.A600;
                    if (c.MachineTag is "A500+" or "A3000") return Machine.A500Plus;
                    return Machine.A500;
            }
        }

        // The setup databases can override the guess: fast/Z3 RAM > AGA > the named model (floppies only).
        public static Machine AutoMachine(GameCandidate c, GameHints h)
        {
            // Starts from the tag-based guess. CDs return it unchanged, so the hints never move a
            // CD game onto another machine.
            var m = AutoMachine(c);
            if (c.Kind == GameKind.CD) return m;
            string model = h.Model.ToUpperInvariant();
            // Order matters: a fast or Z3 RAM hint wins over everything else. For example, Z3Mb=32
            // on a floppy gives A1200Fast even if the hinted model is an A500.
            if (h.Fast || h.Z3Mb > 0) return Machine.A1200Fast;
            // The model is upper-cased before matching. A guess that was already A1200Fast (hard
            // files and folders) is kept, not downgraded.
            if (h.Aga || model.Contains("1200") || model.StartsWith("CD32"))
                return m == Machine.A1200Fast ? m : Machine.A1200;
            // Named models only change the machine for floppies. WHDLoad, hard-file and folder
            // games keep the base guess here.
            if (c.Kind == GameKind.Floppy)
            {
                if (model.StartsWith("A600")) return Machine.A600;
                // "A500+" must be tested before "A500", because "A500+" also starts with "A500".
                if (model.StartsWith("A500+") || model.StartsWith("A3000")) return Machine.A500Plus;
                if (model.StartsWith("A500") || model.StartsWith("A1000")) return Machine.A500;
            }
            return m;
        }

        // ---- Plan ----------------------------------------------------
        public static LaunchPlan Plan(GameCandidate c, GameOptions o, AppSettings s,
                                      List<RomInfo> roms, string workDir)
        {
            // Setup-database hints for this game. The plan keeps them, and Write reads them back
            // through p.Hints.
            var h = SetupDb.For(c, workDir);
            // Explicit user choices override the automatic ones. NTSC is used when forced, or in
            // Auto when either the candidate or the hints say NTSC.
            var p = new LaunchPlan
            {
                Hints = h,
                Machine = o.Machine == Machine.Auto ? AutoMachine(c, h) : o.Machine,
                Ntsc = o.Video == VideoStd.NTSC || (o.Video == VideoStd.Auto && (c.Ntsc || h.Ntsc))
            };
            // Fires only when the hints, not the candidate, mark the game AGA, so the next check
            // never gives a second warning for the same cause.
            if (h.Aga && !c.Aga && p.Machine is Machine.A500 or Machine.A500Plus or Machine.A600)
                p.Warnings.Add("The game databases say this needs an AGA machine (Amiga 1200) - set Machine to Auto.");
            if (c.Aga && p.Machine is Machine.A500 or Machine.A500Plus or Machine.A600)
                p.Warnings.Add("This is an AGA game but an OCS/ECS machine is selected — it will probably not run.");
            // May be null. Write then falls back to ":AROS" as the Kickstart.
            p.Rom = RomScanner.Pick(roms, p.Machine);
            // Kickstart 2.0 is version 37. If the picked ROM is older and PickKick2 finds a newer
            // one for this machine, it replaces the old one. If there is no newer ROM, the old one
            // stays. A null ROM fails the property pattern and skips this block.
            if ((c.Kind == GameKind.WhdLoad || c.Kind == GameKind.WhdLoadArchive)
                && p.Rom is { Version: < 37 })
            {
                var newer = RomScanner.PickKick2(roms, p.Machine);
                if (newer != null)
                {
                    p.Warnings.Add($"WHDLoad needs Kickstart 2.0 or newer - Kickstart {newer.Version}.{newer.Revision} is used instead of {p.Rom.Version}.{p.Rom.Revision}.");
                    p.Rom = newer;
                }
            }
            // The CD32 pad and CDTV flags are set on the hints from the chosen machine, and the
            // control mapping in Plan and Write later reads them. CD machines get no floppy
            // drives.
            if (p.Machine is Machine.CD32 or Machine.CDTV)
            {
                p.Hints.Cd32Pad = p.Machine == Machine.CD32; p.Hints.Cdtv = p.Machine == Machine.CDTV;
                p.DriveCount = 0;
                // Stored as "" rather than null, so Write emits an empty kickstart_ext_rom_file
                // line and the length test below works.
                p.ExtRom = RomScanner.Extended(s.RomFolder, p.Machine) ?? "";
                if (p.ExtRom.Length == 0 || p.Rom == null)
                    p.Warnings.Add(p.Machine == Machine.CD32
                        ? "A CD32 needs its Kickstart 3.1 (40.60 CD32) and the CD32 extended ROM in the Kickstart folder - both come with Amiga Forever."
                        : "A CDTV needs Kickstart 1.3 and the CDTV extended ROM in the Kickstart folder - both come with Amiga Forever.");
            }
            if (p.Rom == null)
                p.Warnings.Add("No matching Kickstart ROM found — using WinUAE's built-in AROS replacement (lower compatibility).");

            if (c.Kind == GameKind.Floppy)
            {
                // Every disk goes through ShortPath, so very long paths become short copies before
                // they reach the config.
                p.Disks = c.Disks.Select(d => ShortPath(d, workDir)).ToList();
                // The generated save disk sits at a fixed path in the work folder and is created
                // only when missing, so its contents carry over from one launch to the next.
                if (o.SaveDisk == SaveDisk.Auto && !p.Disks.Any(d => d.IsSave))
                {
                    var save = Path.Combine(workDir, "Save disk.adf");
                    if (!System.IO.File.Exists(save)) AdfInfo.CreateBlank(save, "Save");
                    p.Disks.Add(new DiskImage { Path = save, Label = "Save disk", IsSave = true, Generated = true, Adf = AdfInfo.Read(save) });
                }
                // The pool holds the game disks without the save disk. dfMode is true only when
                // every game disk is AmigaDOS formatted, and it is also true for an empty pool.
                var pool = p.Disks.Where(d => !d.IsSave).ToList();
                bool dfMode = pool.All(d => d.Adf.Format == DiskFormat.AmigaDos);
                // Precedence: the user's maximum (clamped to 1–4), then the hint, then 4 if dfMode
                // holds or the multi-drive flag file exists, else 1. For example, three AmigaDOS
                // disks with no options give 4 drives: DF0–DF2 hold the game disks and DF3 gets
                // the save disk.
                int drives = o.MaxDrives > 0 ? Compat.Clamp(o.MaxDrives, 1, 4)
                           : (h.Drives > 0 ? h.Drives : (dfMode || System.IO.File.Exists(AutoSwap.MultiDriveFlag(workDir)) ? 4 : 1));
                // Game disks fill the drives in order. Any disk beyond the drive count is left out
                // here.
                for (int i = 0; i < Math.Min(drives, pool.Count); i++) p.Drives[i] = pool[i];
                int used = p.Drives.Count(d => d != null);
                var saveDisk = p.Disks.FirstOrDefault(d => d.IsSave);
                // The save disk takes the next free drive, and only in Auto save mode.
                if (saveDisk != null && used < drives && o.SaveDisk == SaveDisk.Auto) p.Drives[used++] = saveDisk;
                // At least one drive is reported even when nothing was inserted.
                p.DriveCount = Math.Max(1, used);
                // Swapping is needed when some game disk has no drive, or the save disk is not in
                // one. For example, five game disks in four drives gives true.
                p.AutoSwap = p.Disks.Count(d => !d.IsSave) > p.Drives.Count(d => d != null && !d.IsSave)
                             || (saveDisk != null && Array.IndexOf(p.Drives, saveDisk) < 0);
                // 100 for Authentic, 0 for Turbo. In Auto, 800 when all game disks are AmigaDOS,
                // otherwise 100. Non-floppy games always get 100.
                p.FloppySpeed = o.Speed == LoadSpeed.Authentic ? 100
                                : o.Speed == LoadSpeed.Turbo ? 0 : (dfMode ? 800 : 100);
            }
            else p.FloppySpeed = 100;

            // The kind pattern ends at &&, so the warning needs both a WHDLoad kind and the
            // WHDLoad tools not being ready.
            if (c.Kind is GameKind.WhdLoad or GameKind.WhdLoadArchive && !ToolSetup.WhdLoadReady(s))
                p.Warnings.Add("WHDLoad is not installed — open Settings and press \"Download tools…\".");
            if (c.Kind is GameKind.Folder or GameKind.HardFile && NeedsWb(c, o) && !AppSettings.IsWorkbench(s.WorkbenchFolder))
                p.Warnings.Add("This needs an Amiga Workbench folder (Settings) — Workbench is copyrighted and can't be downloaded.");
            if (p.Rom == null && (c.Kind is GameKind.WhdLoad or GameKind.WhdLoadArchive))
                p.Warnings.Add("WHDLoad needs a real Kickstart 2.0+ ROM — without one, WHDLoad games will most likely not start.");
            if (c.Slave != null)
            {
                p.QuitKeyText = WhdSlave.KeyName(c.Slave.QuitKey);
                // With a Workbench that already has WHDLoad, kick images are looked for in its
                // Devs/Kickstarts. Otherwise they are looked for under the library's shared _boot
                // folder.
                var kickDir = AppSettings.IsWorkbenchWithWhdLoad(s.WorkbenchFolder)
                    ? Path.Combine(s.WorkbenchFolder, "Devs", "Kickstarts")
                    : Path.Combine(s.LibraryFolder, "_boot", "Devs", "Kickstarts");
                // Warns only when the slave names a kick image that is not in that folder, and
                // either WHDLoad is not ready, the user's Workbench is used, or no scanned ROM
                // matches the image's version and revision.
                if (c.Slave.Kick.Length > 0 && !System.IO.File.Exists(Path.Combine(kickDir, "kick" + c.Slave.Kick))
                    && (!ToolSetup.WhdLoadReady(s) || AppSettings.IsWorkbenchWithWhdLoad(s.WorkbenchFolder) || !HasRomFor(c.Slave.Kick, s)))
                    p.Warnings.Add($"This game needs the Kickstart image \"kick{c.Slave.Kick}\" (from your own ROMs) — it may not start.");
            }
            // The text follows the resolved port device. A gamepad is described as a CD32 pad when
            // the hints ask for one.
            p.ControlsText = ResolveControls(o.Controls) switch
            {
                "joy0" when !h.Cd32Pad => "Gamepad (first controller)",
                "joy0" => "Gamepad as a CD32 pad (all buttons)",
                "kbd2" => "Keyboard: arrow keys, Right Ctrl = fire",
                _ => "Keyboard: numeric keypad, 0 = fire"
            };
            // For mouse games the controls text moves after a prefix, with its first letter
            // lower-cased. For example, "Gamepad (first controller)" becomes "Mouse (…); gamepad
            // (first controller) in port 2".
            if (h.Mouse) p.ControlsText = "Mouse (this game is played with the mouse); "
                + p.ControlsText.Substring(0, 1).ToLowerInvariant() + p.ControlsText.Substring(1) + " in port 2";
            // No second-pad index is passed here, so a second gamepad is described as joy1. Write
            // later resolves the player-two device again using WinUAE's own pad indexes.
            var p2 = PlayerTwoDevice(o, h, ResolveControls(o.Controls));
            // When player two is the mouse, nothing is appended, since the mouse port is then
            // taken by the mouse.
            if (p2 != "mouse") p.ControlsText += "; player 2: " + (p2 == "joy1" ? "second gamepad (in the mouse port)" : p2 == "kbd1" ? "numeric keypad, 0 = fire (in the mouse port)" : "arrow keys, Right Ctrl = fire (in the mouse port)");
            return p;
        }

        // Long paths are copied to a short one in the work folder.
        static DiskImage ShortPath(DiskImage d, string workDir)
        {
            // Paths under 230 characters are returned unchanged, as the same object.
            if (d.Path.Length < 230) return d;
            var dir = Path.Combine(workDir, "d");
            System.IO.Directory.CreateDirectory(dir);
            // The name is the first 10 hex digits of the SHA-1 of the original path, so the same
            // source always maps to the same copy. An existing copy is reused as it is, even if
            // the source file has changed.
            var tag = Compat.Hex(Compat.Sha1(Encoding.UTF8.GetBytes(d.Path))).Substring(0, 10);
            var p = Path.Combine(dir, tag + Path.GetExtension(d.Path));
            if (!System.IO.File.Exists(p)) System.IO.File.Copy(d.Path, p);
            // A new image keeps the label, ADF data and save flags but points at the short copy,
            // so the caller's original object is not modified.
            return new DiskImage { Path = p, Label = d.Label, Adf = d.Adf, IsSave = d.IsSave, Generated = d.Generated };
        }

        static bool HasRomFor(string kick, AppSettings s)
        {
            // Two digits give the version and three give the revision. For example,
            // "kick34005.A500" gives version 34 and revision 5. A name that does not start with
            // five digits returns false. The ROM folder is scanned again on every call.
            var m = Regex.Match(kick, @"^(\d\d)(\d\d\d)");       // kick34005.A500
            return m.Success && RomScanner.Scan(s.RomFolder).Any(r => r.Version == int.Parse(m.Groups[1].Value) && r.Revision == int.Parse(m.Groups[2].Value));
        }

        /// <summary>
        /// Folder games always need Workbench. Hard files need it only when set to boot through
        /// Workbench.
        /// </summary>
        static bool NeedsWb(GameCandidate c, GameOptions o) => c.Kind == GameKind.Folder || o.HdBoot == HdBoot.Workbench;

        public static string PlayerTwoDevice(GameOptions o, GameHints h, string playerOne,
                                             string secondPad = null)
        {
            // The second pad is the caller's device, else "joy1" when two or more gamepads are
            // connected, else empty. Choosing Gamepad still yields "joy1" when nothing was found.
            var b = secondPad ?? (Gamepads.Count() >= 2 ? "joy1" : "");
            // The keyboard layout player one is not using: kbd1 for player one gives kbd2, and
            // anything else (including a gamepad) gives kbd1.
            var other = playerOne == "kbd1" ? "kbd2" : "kbd1";
            return o.PlayerTwo switch
            {
                PlayerTwo.Mouse => "mouse",
                PlayerTwo.Gamepad => b.Length > 0 ? b : "joy1",
                PlayerTwo.Keyboard => other,
                _ => "mouse",   // Auto = the real Amiga arrangement
            };
        }

        /// <summary>
        /// In Auto, a connected gamepad gives joy0, and with none the arrow-key layout kbd2 is
        /// used.
        /// </summary>
        public static string ResolveControls(ControlMode c) => c switch
        {
            ControlMode.Gamepad => "joy0",
            ControlMode.KeyboardCursor => "kbd2",
            ControlMode.KeyboardNumpad => "kbd1",
            _ => (Gamepads.Count() > 0) ? "joy0" : "kbd2",
        };

        // Integer scaling fits when a whole multiple of the line-doubled picture (640 wide per step)
        // fills at least 90% of the area's height.
        static bool PixelPerfectFits(Size area, bool ntsc)
        {
            // Example: a 1920x1080 PAL area gives 512 lines and s = min(2, 3) = 2; 1024 ≥ 972, so
            // it fits. At 1366x768, s = 1 and 512 < 691.2, so it does not.
            int lines = (ntsc ? 240 : 256) * 2;
            int s = Math.Min(area.Height / lines, area.Width / 640);
            return s >= 1 && s * lines >= area.Height * 0.9;
        }

        // The largest 4:3 multiple of 360x270 that fits in 85% of the screen.
        public static Size WindowSize(int screenW, int screenH)
        {
            // Example: 1920x1080 gives min(918/270=3, 1632/360=4) = 3, so 1080x810. Very small
            // screens still get scale 1.
            int scale = Math.Max(1, Math.Min((int)(screenH * 0.85) / 270, (int)(screenW * 0.85) / 360));
            return new Size(360 * scale, 270 * scale);
        }

        // ---- Write ---------------------------------------------------
        public static string Write(GameCandidate c, GameOptions o, AppSettings s, LaunchPlan p,
                                   string workDir, string restoreState = null)
        {
            // Lines are collected in order and written at the end. A key can appear twice:
            // chipmem_size, fastmem_size and cpu_type get a second line when hints apply, and
            // several filesystem2 or hardfile2 lines are emitted for the drives.
            var L = new List<string>();
            void K(string k, object v) => L.Add($"{k}={v}");
            K("config_description", "AmigaWin Launcher - " + c.Title);
            K("use_gui", "no");
            K("win32.ctrl_f11_is_quit", "true");
            K("show_leds", "true");
            // The WinUAE log is turned on only for plans that need automatic disk swapping.
            if (p.AutoSwap) K("win32.logfile", "true");
            Directory.CreateDirectory(SaveSlots.Dir(workDir));
            var quitFile = SaveSlots.ExitFile(workDir);
            // A stale quit state file is deleted first, so a file found there after the session
            // can only have come from this run.
            if (System.IO.File.Exists(quitFile)) System.IO.File.Delete(quitFile);
            K("statefile_quit", quitFile);
            // A restore file is named only if it exists. bootScreen below depends only on whether
            // a restore path was passed at all.
            if (restoreState != null && System.IO.File.Exists(restoreState)) K("statefile", restoreState);

            bool bootScreen = restoreState == null;    // start via the boot menu only on a fresh launch
            // With no ROM in the plan, WinUAE's built-in AROS replacement is requested.
            K("kickstart_rom_file", p.Rom?.Path ?? ":AROS");
            K("kickstart_ext_rom_file", p.ExtRom);
            K("ntsc", p.Ntsc ? "true" : "false");

            // Machine / chipset
            switch (p.Machine)
            {
                case Machine.A500:
                    K("chipset", "ocs"); K("chipset_compatible", "A500");
                    K("cpu_type", "68000"); K("cpu_model", "68000");
                    // Units follow the hint arithmetic below: chipmem counts 512 KB steps, bogomem
                    // 256 KB steps, and fastmem whole MB. So the A500 has 512 KB chip and 512 KB
                    // slow RAM.
                    K("chipmem_size", 1); K("bogomem_size", 2); K("fastmem_size", 0); break;
                case Machine.CD32:
                    K("chipset", "aga"); K("chipset_compatible", "CD32");
                    K("cpu_type", "68ec020"); K("cpu_model", "68020");
                    K("chipmem_size", 4); K("bogomem_size", 0); K("fastmem_size", 0);
                    K("cd32cd", "true"); K("cd32c2p", "true"); K("cd32nvram", "true");
                    K("flash_file", Path.Combine(workDir, "cd32.nvr"));
                    // The CD32 and CDTV branches both insert the image through InsertCd, which may
                    // delay the insertion until after the boot menu.
                    InsertCd(); break;
                case Machine.CDTV:
                    K("chipset", "ecs_agnus"); K("chipset_compatible", "CDTV");
                    K("cpu_type", "68000"); K("cpu_model", "68000");
                    K("chipmem_size", 2); K("bogomem_size", 0); K("fastmem_size", 0);
                    K("cdtvcd", "true"); K("cdtvram", "true");
                    K("flash_file", Path.Combine(workDir, "cdtv.nvr"));
                    InsertCd(); break;
                case Machine.A500Plus:
                case Machine.A600:
                    K("chipset", "ecs"); K("chipset_compatible", p.Machine == Machine.A600 ? "A600" : "A500+");
                    K("cpu_type", "68000"); K("cpu_model", "68000");
                    K("chipmem_size", 2); K("bogomem_size", 0); K("fastmem_size", 0); break;
                // Covers A1200 and A1200Fast. Only the faster variant gets a full 68020 rather
                // than the 68ec020.
                default: // A1200 / A1200 faster
                    K("chipset", "aga"); K("chipset_compatible", "A1200");
                    K("cpu_type", p.Machine == Machine.A1200Fast ? "68020" : "68ec020");
                    K("cpu_model", "68020");
                    K("chipmem_size", 4); K("bogomem_size", 0); K("fastmem_size", 8); break;
            }
            // Memory from the setup databases: more chip RAM than stock, and slow RAM on the A500.
            // The databases only ever ask for more.
            var ht = p.Hints;
            // Mirrors the stock chipmem value written above, so a hint can only raise it. Example:
            // ChipKb=2048 on an A500 gives 2048/512 = 4, clamped to 1–4, then max(1, 4) = 4, which
            // is 2 MB.
            int baseChip = p.Machine == Machine.A500 ? 1 : (p.Machine is Machine.A500Plus or Machine.A600 ? 2 : 4);
            if (ht.ChipKb > 0) K("chipmem_size", Math.Max(baseChip, Compat.Clamp(ht.ChipKb / 512, 1, 4)));
            // Slow RAM is applied only on the A500. SlowKb=512 gives 2, clamped to 0–7.
            if (ht.SlowKb > 0 && p.Machine == Machine.A500) K("bogomem_size", Compat.Clamp(ht.SlowKb / 256, 0, 7));

            // Fast RAM; a game that needs more than 8 MB gets Z3 RAM on the A1200 instead.
            int z3Want = 0;
            // Fast RAM is written for both A1200 variants, and for any non-CD machine whose hints
            // ask for fast RAM.
            if (p.Machine is Machine.A1200 or Machine.A1200Fast
                || (ht.FastKb > 0 && p.Machine is not (Machine.CD32 or Machine.CDTV)))
            {
                int want = p.Machine is Machine.A1200 or Machine.A1200Fast ? 8 : 0;
                bool whdLoad = c.Kind is GameKind.WhdLoad or GameKind.WhdLoadArchive;
                // Rounds the hinted KB up to whole MB. Example: FastKb=12000 for a WHDLoad game
                // gives 12 + 2 = 14 MB. That exceeds 8, so Z3 becomes PowerOfTwo(max(16, 22)) = 32
                // and fast RAM stays at 8. FastKb=3000 on a floppy A500 gives 3, so fastmem is 4.
                int gameMb = ht.FastKb > 0 ? (ht.FastKb + 1023) / 1024 + (whdLoad ? 2 : 0) : 0;   // overhead for boot + WHDLoad
                if (gameMb > 8) { z3Want = PowerOfTwo(Math.Max(16, gameMb + 8)); want = 8; }
                else if (gameMb > want) want = PowerOfTwo(gameMb);
                K("fastmem_size", want);
            }
            // Games flagged Modern on an A500 with no fast RAM hint get 1 MB of fast RAM. This
            // line is separate from the block above, which skipped the A500 when there was no
            // hint.
            if (c.Modern && p.Machine == Machine.A500 && ht.FastKb == 0) K("fastmem_size", 1);
            // A hinted Z3 size is rounded up to a power of two, and the larger of it and the
            // computed size is kept.
            if (ht.Z3Mb > 0 && p.Machine is Machine.A1200 or Machine.A1200Fast)
                z3Want = Math.Max(z3Want, PowerOfTwo(ht.Z3Mb));
            // Z3 RAM is only given to A1200 variants. On any other machine the request is dropped,
            // so 24-bit addressing below is not switched off by it.
            if (z3Want > 0 && p.Machine is Machine.A1200 or Machine.A1200Fast)
            {
                K("z3mem_size", z3Want);
                // This overrides the 68ec020 written for the plain A1200.
                K("cpu_type", "68020");     // needed for >16 MB (Z3)
            }
            else z3Want = 0;

            // Compatible forces cycle-exact and Fast turns it off. In Auto the database value
            // wins, else every machine except A1200Fast is exact.
            bool exact = o.Accuracy switch {
                Accuracy.Compatible => true, Accuracy.Fast => false,
                _ => ht.CpuExact ?? (p.Machine != Machine.A1200Fast) };
            bool turbo = o.Accuracy == Accuracy.Fast
                      || (o.Accuracy == Accuracy.Auto && (p.Machine == Machine.A1200Fast || ht.Fast));
            // JIT only on the faster A1200 in Auto mode, when the databases allow it.
            bool jit = o.Accuracy == Accuracy.Auto && ht.Jit && p.Machine == Machine.A1200Fast;
            // Example: Auto on A1200Fast with no CpuExact hint gives exact false and turbo true,
            // so "max". Every exact setup runs at "real" speed.
            K("cpu_speed", turbo && !exact ? "max" : "real");
            // JIT forces false and Compatible forces true. Otherwise the database's CpuCompatible
            // applies, falling back to the exact setting.
            K("cpu_compatible", jit ? "false" : (o.Accuracy == Accuracy.Compatible ? "true" : (ht.CpuCompatible ?? exact) ? "true" : "false"));
            // 24-bit addressing is turned off when the hints say so, when JIT is on, or when Z3
            // RAM was added.
            K("cpu_24bit_addressing", ht.No24Bit || jit || z3Want > 0 ? "false" : "true");
            K("cycle_exact", exact ? "true" : "false");
            K("cpu_cycle_exact", exact ? "true" : "false");
            // Together with immediate_blits, this never makes both true: immediate blits exclude
            // Compatible mode, and without Compatible a blitter-immediate hint turns cycle-exact
            // blitting off.
            K("blitter_cycle_exact", exact && (!ht.BlitterImmediate || o.Accuracy == Accuracy.Compatible) ? "true" : "false");
            K("immediate_blits", ht.BlitterImmediate && o.Accuracy != Accuracy.Compatible ? "true" : "false");
            if (jit) { K("cachesize", 8192); K("comp_trustbyte", "indirect"); }
            K("collision_level", "playfields");     // some games read sprite/playfield collisions

            // Floppies
            K("nr_floppies", p.DriveCount);
            K("floppy_speed", p.FloppySpeed);
            // All four drive slots are always written. Slots beyond DriveCount get type -1.
            for (int i = 0; i < 4; i++)
            {
                var d = p.Drives[i];
                bool on = i < p.DriveCount;
                // On a fresh floppy launch with the boot menu enabled, DF0 starts empty. The plan
                // carries a command to insert the disk after 5 seconds; CDs use 7.
                if (i == 0 && d != null && s.BootScreenFloppy && bootScreen && c.Kind == GameKind.Floppy)
                {
                    K("floppy0", "");       // empty at boot — the disk goes in after the boot menu
                    p.LateInsert = "CFG floppy0 \"" + d.Path + "\"";
                    p.LateInsertSeconds = 5;
                }
                else K($"floppy{i}", d?.Path ?? "");
                // 1 for a high-density ADF, 0 for double density, -1 for a disabled drive.
                K($"floppy{i}type", on ? ((d?.Adf.HighDensity ?? false) ? 1 : 0) : -1);
                K($"floppy{i}sound", (o.DriveSounds && on && c.Kind == GameKind.Floppy) ? 1 : 0);
            }
            // Up to the first 20 images, including a generated save disk, are listed for swapping.
            for (int i = 0; i < p.Disks.Count && i < 20; i++)
                K($"diskimage{i}", p.Disks[i].Path);

            // Filesystems / hard drives
            if (c.Kind is GameKind.WhdLoad or GameKind.WhdLoadArchive)
            {
                // With a Workbench that has WHDLoad, a per-launch boot folder in the work folder
                // is used and the Workbench is mounted as DH1. Otherwise ToolSetup prepares a
                // shared boot folder.
                bool wbBoot = AppSettings.IsWorkbenchWithWhdLoad(s.WorkbenchFolder);
                var boot = wbBoot ? null : ToolSetup.PrepareBoot(s, RomScanner.Scan(s.RomFolder));
                var customArgs = c.Slave != null ? WhdOption.Arguments(c.Slave.Options, o.WhdOptions ?? new()) : "";
                p.BootDir = WriteWhdBoot(c, workDir, boot, customArgs, out p.QuitFlag);
                // The boot volume gets priority 5. Every other volume is mounted at -128, so DH0
                // is the one that boots.
                K("filesystem2", "rw,DH0:AWLBOOT:" + p.BootDir + ",5");
                if (wbBoot)
                    K("filesystem2", "ro,DH1:AWLWB:" + s.WorkbenchFolder + ",-128");
                var gameDir = c.Kind == GameKind.WhdLoad ? c.GameDir : c.Path;
                // Unpacked WHDLoad folders are writable. Archives are mounted read-only, which is
                // why the boot script redirects saves for them.
                K("filesystem2", (c.Kind == GameKind.WhdLoad ? "rw" : "ro") + ",DH2:AWLGAME:" + gameDir + ",-128");
            }
            else if (c.Kind == GameKind.Folder)
            {
                K("filesystem2", "ro,DH0:Workbench:" + s.WorkbenchFolder + ",5");
                K("filesystem2", "rw,DH1:" + VolName(c.Title) + ":" + c.GameDir + ",-128");
            }
            else if (c.Kind == GameKind.HardFile)
            {
                // With a Workbench boot, the hard file becomes DH1 behind a read-only DH0.
                // Otherwise it is DH0 at priority 0 and boots by itself.
                var geo = HasRdb(c.Path) ? "0,0,0,512" : "32,1,2,512";      // RDB file ignores CHS
                if (o.HdBoot == HdBoot.Workbench && AppSettings.IsWorkbench(s.WorkbenchFolder))
                {
                    K("filesystem2", "ro,DH0:Workbench:" + s.WorkbenchFolder + ",5");
                    K("hardfile2", "rw,DH1:" + c.Path + "," + geo + ",-128,,uae0");
                }
                else K("hardfile2", "rw,DH0:" + c.Path + "," + geo + ",0,,uae0");
            }

            // Screen / display
            var scr = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            K("gfx_api", WindowsInfo.GfxApi(s));
            var di = DisplayInfo.Primary(s);
            // A real 50 Hz mode needs the Pal50 choice, display support for 50 Hz and a PAL setup.
            // In that case vsync is forced on below.
            bool rate50 = o.Screen == ScreenMode.Pal50 && di.Supports50Hz && !p.Ntsc;
            // Any other screen choice (Auto) gives "fullwindow".
            string full = o.Screen switch { ScreenMode.Window => "false", ScreenMode.Fullscreen or ScreenMode.Pal50 => "true", _ => "fullwindow" };
            K("gfx_fullscreen_amiga", full); K("gfx_fullscreen_picasso", full);
            var win = WindowSize(scr.Width, scr.Height);
            K("gfx_width_windowed", win.Width); K("gfx_height_windowed", win.Height);
            K("gfx_width_fullscreen", scr.Width); K("gfx_height_fullscreen", scr.Height);

            // Frame rate / sync: a real 50 Hz mode only where the display supports it.
            var vsync = o.VSync || rate50;
            K("gfx_refreshrate", rate50 ? 50 : 0);
            K("gfx_framerate", 1);
            K("gfx_vsync", vsync ? "true" : "false");
            K("gfx_vsync_picasso", o.VSync ? "true" : "false");
            K("gfx_vsyncmode", "normal");
            K("gfx_colour_mode", "32bit");
            K("gfx_resolution", "hires");

            // CDTV output is not auto-centered; every other machine uses smart centering.
            string center = p.Machine == Machine.CDTV ? "none" : "smart";
            K("gfx_center_horizontal", center);
            K("gfx_center_vertical", center);
            // The CRT look writes its own lines through K, and the branch below writes line mode,
            // filtering and scaling instead.
            if (o.Look == Look.Crt1084)
                Crt1084.Write(K, Crt1084.For(s, o, p.Ntsc), Path.GetDirectoryName(s.WinUaePath) ?? "");
            else
            {
                K("gfx_linemode", o.Look == Look.Scanlines ? "scanlines" : "double");
                K("gfx_filter_bilinear", o.Look == Look.Smooth ? "true" : "false");
                // Auto picks integer scaling when it fits the window size in Window mode, or the
                // whole screen otherwise. Both outcomes keep 4:3, and Stretch is the only choice
                // that drops the aspect ratio.
                var (autoscale, aspect) = o.Scaling switch
                {
                    Scaling.Integer => ("integer_auto", "4:3"),
                    Scaling.Stretch => ("auto", "0:0"),
                    Scaling.Full43 => ("standard", "4:3"),
                    _ => PixelPerfectFits(o.Screen == ScreenMode.Window ? win : new Size(scr.Width, scr.Height), p.Ntsc)
                        ? ("integer_auto", "4:3") : ("auto", "4:3"),
                };
                K("gfx_filter_autoscale", autoscale);
                K("gfx_filter_aspect_ratio", aspect);
                K("gfx_filter_keep_aspect", "false");
            }
            K("sound_output", "exact");
            K("sound_channels", o.Stereo == Stereo.Mono ? "mono" : "stereo");
            // 10 for Authentic, 7 for every other stereo choice (including Mono, where the
            // channels are mono anyway).
            K("sound_stereo_separation", o.Stereo == Stereo.Authentic ? 10 : 7);
            K("sound_stereo_mixing_delay", 0);
            K("sound_frequency", 48000);
            K("sound_interpol", "anti");
            K("sound_filter", "emulated");
            K("sound_filter_type", p.Machine is Machine.A1200 or Machine.A1200Fast or Machine.CD32 ? "enhanced" : "standard");

            // Controls: player 1 in port 2, player 2 (or the mouse) in port 1.
            int padIndex = PadProfiles.WinUaeIndex(s.WinUaePath);
            var other = Gamepads.Count() >= 2
                ? PadProfiles.OtherWinUaeIndexes(s.WinUaePath) : new List<int>();
            // The first other WinUAE pad is offered as player two's pad, and an empty string when
            // there is none, which PlayerTwoDevice may turn into "joy1".
            var p2 = PlayerTwoDevice(o, p.Hints, ResolveControls(o.Controls),
                other.Count > 0 ? $"joy{other[0]}" : "");
            var winPads = PadProfiles.WinUaePads(s.WinUaePath);
            // Port 0 is the Amiga mouse port: it gets the mouse or the player-two device.
            if (p2 == "mouse")
            {
                K("joyport0", "mouse");
                K("joyport0mode", "mousenowheel");
            }
            else
            {
                K("joyport0", p2);
                K("joyport0mode", "djoy");
                // The controller is named only when the device is "joy" followed by a number that
                // parses.
                if (p2.StartsWith("joy") && int.TryParse(p2.Substring(3), out int i2)) NamePad("0", i2);
            }
            var ctrl = ResolveControls(o.Controls);
            if (ctrl == "joy0" && p.Hints.Cd32Pad)
            {
                // CD32 pad: all buttons mapped through a custom port.
                var cd32Map = PadLayout.WinUaeCd32MapFor(PadProfiles.Current(), padIndex);
                K("joyportcustom0", cd32Map);
                K("joyport1", "custom0");
                if (winPads.Any(w => w.Index == padIndex))
                {
                    // Name the pad so the custom port reads the right controller.
                    K("joyport1_1", "custom0");
                    NamePad("1_1", padIndex);
                }
            }
            else if (ctrl == "joy0")
            {
                var map = PadLayout.WinUaeMapFor(PadProfiles.Current(), padIndex);
                K("joyportcustom0", map);
                K("joyport1", "custom0");
                if (winPads.Any(w => w.Index == padIndex))
                {
                    // Name the pad so the custom port reads the right controller.
                    K("joyport1_1", "custom0");
                    NamePad("1_1", padIndex);
                }
            }
            else
            {
                // Reached only with a keyboard layout, which is written directly as the port 1
                // device.
                K("joyport1", ctrl == "joy0" ? $"joy{padIndex}" : ctrl);   // pad in port 2
                if (ctrl == "joy0") NamePad("1", padIndex);
            }
            if (p.Hints.Cd32Pad && ctrl == "joy0") K("joyport1mode", "cd32joy");
            // Pads other[1] and other[2] go to extra ports 2 and 3. other[0] was already offered
            // to player two.
            if (p.Hints.Players >= 3)        // three or four players: further pads in the extra ports
                for (int k = 1; k < other.Count && k <= 2; k++)
                {
                    K($"joyport{k + 1}", $"joy{other[k]}");
                    K($"joyport{k + 1}mode", "djoy");
                    NamePad($"{k + 1}", other[k]);
                }
            // Summary for the user, for example "player 1 = X (J0), mouse in port 1". Players 3–4
            // are listed as joy indexes.
            p.PadsText = $"player 1 = {PadName(padIndex)} (J{padIndex})"
                + (p2.StartsWith("joy") && int.TryParse(p2.Substring(3), out int i3) ? $", player 2 = {PadName(i3)} (J{i3})" : p2 == "mouse" ? ", mouse in port 1" : $", player 2 = keyboard ({p2}) in port 1")
                + (p.Hints.Players >= 3 && other.Count > 1 ? ", players 3-4 = " + string.Join("/", other.Skip(1).Take(2).Select(i => "joy" + i)) : "");
            K("joyport1autofire", "none");
            // Choices other than the four named ones give 25.
            K("input.mouse_speed", o.Mouse switch { MouseFeel.Slow => 15, MouseFeel.Medium => 40, MouseFeel.Fast => 60, MouseFeel.Windows => 100, _ => 25 });
            K("input.joystick_deadzone", 25);
            K("input.default_osk", "false");
            // A single setting controls pausing and muting for both the inactive and the minimized
            // case.
            K("win32.inactive_pause", s.PauseWhenInactive ? "true" : "false");
            K("win32.inactive_nosound", s.PauseWhenInactive ? "true" : "false");
            K("win32.iconified_pause", s.PauseWhenInactive ? "true" : "false");
            K("win32.iconified_nosound", s.PauseWhenInactive ? "true" : "false");

            var uae = Path.Combine(workDir, "game.uae");
            // CRLF line endings, UTF-8 without a byte order mark. The same game.uae is overwritten
            // on each launch.
            System.IO.File.WriteAllText(uae, string.Join("\r\n", L) + "\r\n", new UTF8Encoding(false));
            return uae;

            // CD image: empty at boot when the boot menu is shown, inserted afterwards.
            void InsertCd()
            {
                // Like floppy0, the CD tray starts empty only on a fresh launch with the boot
                // menu, and the image is inserted after 7 seconds.
                if (s.BootScreenCd && bootScreen)
                {
                    K("cdimage0", "");
                    p.LateInsert = "CFG cdimage0 \"" + c.Path + ",image\"";
                    p.LateInsertSeconds = 7;
                }
                else K("cdimage0", c.Path + ",image");
            }

            // Writes the friendly name and unique id only when WinUAE lists a pad with this index.
            // Otherwise the key gets no name lines.
            void NamePad(string key, int index)
            {
                var pad = winPads.FirstOrDefault(w => w.Index == index);
                if (pad != null)
                {
                    K("joyportfriendlyname" + key, pad.Name);
                    K("joyportname" + key, pad.Unique);
                }
            }

            // Falls back to "pad N" when WinUAE lists no pad with that index.
            string PadName(int index) => winPads.FirstOrDefault(w => w.Index == index)?.Name ?? $"pad {index}";
        }

        /// <summary>
        /// Smallest power of two that is at least mb. For example, 22 gives 32, and 0 or 1 gives 1.
        /// </summary>
        static int PowerOfTwo(int mb) { int p = 1; while (p < mb) p <<= 1; return p; }

        static string WriteWhdBoot(GameCandidate c, string workDir, string sharedBoot, string custom,
                                   out string quitFlag)
        {
            // A null shared boot means the per-launch folder in the work folder. The S and Saves
            // folders are created in either case.
            var boot = sharedBoot ?? Path.Combine(workDir, "boot");
            Directory.CreateDirectory(Path.Combine(boot, "S"));
            Directory.CreateDirectory(Path.Combine(boot, "Saves"));
            quitFlag = Path.Combine(boot, "awl-quit");
            // A leftover quit flag is removed before the run. Its host path is returned to the
            // caller through quitFlag, so the flag is only ever created by the script's last line.
            if (System.IO.File.Exists(quitFlag)) System.IO.File.Delete(quitFlag);
            var sb = new StringBuilder();
            void Line(string l) => sb.Append(l).Append('\n');
            Line("; AmigaWin Launcher boot script - regenerated on every launch");
            // Only the per-launch boot, used with the Workbench volume, gets the Workbench
            // assigns.
            if (sharedBoot == null) WbAssigns(Line);               // booting with the Workbench volume: assign its folders
            Line("Stack 20000");
            string whdArgs = "PRELOAD SPLASHDELAY=0" + (custom.Length > 0 ? " " + custom : "");
            // Archives cannot be written to, so WHDLoad saves go to the boot volume's Saves
            // folder.
            if (c.Kind == GameKind.WhdLoadArchive) whdArgs += " SAVEPATH=AWLBOOT:Saves/";   // archives are mounted read-only
            // Unpacked games use the slave's file name. Archives use GameDir as a '/'-separated
            // path.
            string slave = c.Kind == GameKind.WhdLoad ? Path.GetFileName(c.Path) : c.GameDir;
            // Example: "Game/Game.slave" gives CD "AWLGAME:Game" and then WHDLoad "Game.slave". An
            // empty slave path instead lists every .slave under AWLGAME: into a RAM:T script and
            // executes it. After either, the script echoes the quit flag onto AWLBOOT:.
            if (slave.Length > 0) { var dir = Compat.Contains(slave, '/') ? slave.Substring(0, slave.LastIndexOf('/')) : ""; var leaf = slave.Substring(slave.LastIndexOf('/') + 1); Line($"CD \"{GameVol}:{dir}\""); Line($"C:WHDLoad \"{leaf}\" {whdArgs}"); }
            else { Line($"C:List >RAM:T/awlrun {GameVol}: PAT=#?.slave ALL FILES LFORMAT \"CD *\"%p*\"*NC:WHDLoad *\"%n*\" " + whdArgs + "\""); Line("C:Execute RAM:T/awlrun"); }
            // Quit: make the flag on the boot volume; the launcher force-quits WinUAE when it appears.
            Line($"Echo >{BootVol}:awl-quit \"quit\"");
            // AmigaDOS reads the script as 8-bit text, so it is written as Latin-1 with LF line
            // endings.
            System.IO.File.WriteAllText(Path.Combine(boot, "S", "Startup-Sequence"), sb.ToString(), Compat.Latin1);
            return boot;
        }

        // The assigns a real Workbench startup-sequence makes — the games' slaves reference
        // LIBS:, FONTS: and friends, which a bare boot volume does not have.
        static void WbAssigns(Action<string> L)
        {
            // C: does not exist on the boot volume yet, so Assign is run from the Workbench
            // volume's C folder. The later lines can then use C:.
            L($"{WbVol}:C/Assign >NIL: C: {WbVol}:C");
            foreach (var (n, d) in new[] { ("L","L"),("LIBS","Libs"),("DEVS","Devs"),("FONTS","Fonts"),("LOCALE","Locale"),("S","S") })
                L($"C:Assign >NIL: {n}: {WbVol}:{d}");
            L("C:SetPatch QUIET");
            // RAM:T must exist before T: points at it. The List step in the boot script also
            // writes its generated script into RAM:T.
            L("C:MakeDir >NIL: RAM:T RAM:ENV RAM:ENV/Sys");
            L("C:Assign >NIL: T: RAM:T");
            L("C:Assign >NIL: ENV: RAM:ENV");
        }

        static string VolName(string title)
        {
            // Keeps letters and digits only, cut to 20 characters. For example, "R-Type II" gives
            // "RTypeII". A title with none of them gives "Game".
            var v = new string(title.Where(ch => char.IsLetterOrDigit(ch)).ToArray());
            return v.Length == 0 ? "Game" : (v.Length > 20 ? v.Substring(0, 20) : v);
        }

        static bool HasRdb(string hdf)
        {
            // Checks the first 16 blocks of 512 bytes for the "RDSK" tag. A short read stops the
            // search, and any I/O error counts as no RDB.
            try
            {
                using var fs = System.IO.File.OpenRead(hdf);
                var b = new byte[512];
                for (int i = 0; i < 16; i++)
                {
                    if (fs.Read(b, 0, 512) < 512) break;
                    if (b[0] == 'R' && b[1] == 'D' && b[2] == 'S' && b[3] == 'K') return true;
                }
            }
            catch { }
            return false;
        }
    }
}
