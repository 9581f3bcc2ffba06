/*
 * Drives the real main window end to end. Each test writes a settings file for a fresh temporary
 * library, opens MainForm, then pumps the WinForms message loop until a condition holds or a
 * minute passes. Private fields of the form and its child windows are read by reflection to check
 * the list, the loaded game and the launch plan. Pad input is injected by calling the navigator's
 * Command delegate from a separate thread. Dispose removes the settings file and the temporary
 * folder, so every test starts with no settings and an empty games folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share one UI thread's worth of WinForms state: no two run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmigaWinLauncher.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Unique per test, because xUnit creates a new instance of the class for every test; games
        /// holds the scanned root and lib the library folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lives in the application folder rather than under dir, so every test overwrites the same
        /// file and Dispose must delete it.
        /// </summary>
        static string SettingsFile => Path.Combine(AppSettings.AppDir, "AmigaWinLauncher.settings.json");

        public MainFormTests()
        {
            // Created up front because Open registers games as the only library root.
            Directory.CreateDirectory(Path.Combine(dir, "games"));
            // Nothing leaves this machine: every web request goes to a closed local port.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent; errors from the recursive folder
        /// delete are ignored so cleanup never fails a test.
        /// </summary>
        public void Dispose()
        {
            File.Delete(SettingsFile);
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// A misspelt name makes GetField return null, so the call fails with a
        /// NullReferenceException instead of yielding a default value.
        /// </summary>
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        // Presses pad buttons as a pad does: PadNavigator raises them on its polling thread.
        static void Press(MainForm form, params PadCommand[] cmds)
        {
            // Calls the delegate held in the navigator's Command field directly, so the form's
            // handler is exercised off the UI thread without any pad polling.
            var raise = Field<Action<PadCommand>>(Field<PadNavigator>(form, "nav"), "Command");
            var t = new Thread(() => { foreach (var c in cmds) raise(c); });
            // Join waits only for the raising; work the form posts back to the UI thread runs
            // later, inside Pump.
            t.Start(); t.Join();
        }

        /// <summary>
        /// Returns true once done holds and false after 60 seconds; DoEvents runs queued messages
        /// and invokes on this thread between checks, and the 20 ms sleep keeps the loop from
        /// spinning.
        /// </summary>
        static bool Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                if (DateTime.Now > until) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        // Writes the settings for a library of dir/games, opens the main window and waits until its
        // first game is loaded.
        MainForm Open(string winuae = "", string view = "all")
        {
            // Downloads, update checks, the download watcher and music are all off, so opening
            // touches only local files; the set-up flags are marked as already done.
            var s = new AppSettings
            {
                WinUaePath = winuae, LibraryFolder = Path.Combine(dir, "lib"), LibraryInitialized = true, SetupDismissed = true, View = view,
                DownloadArt = false, DownloadDocs = false, CheckUpdates = false, CheckWhdUpdates = false, WatchDownloads = false, MusicOn = false,
            };
            s.LibraryRoots.Add(Path.Combine(dir, "games"));
            File.WriteAllText(SettingsFile, MiniJson.Serialize(s));
            var form = new MainForm(null);
            form.Show();
            // The first game is selected and its notes filled in asynchronously after Show, so the
            // test waits for both current and a non-empty notes label.
            Assert.True(Pump(() => Field<ImportResult>(form, "current") != null && Field<Label>(form, "notesLabel").Text.Length > 0));
            return form;
        }

        [Fact]
        public void StartUpListsTheLibrarySelectsTheGameAndStartHandsWinUaeItsConfig()
        {
            // Two disks of one set differ only in the Disk n of 2 tag, so the list should show a
            // single title.
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Moon Miner (1990)(Stand-in)(Disk 1 of 2).adf"), "Moon1");
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Moon Miner (1990)(Stand-in)(Disk 2 of 2).adf"), "Moon2");
            // The emulator here keeps the config it was started with and ends.
            string seen = Path.Combine(dir, "seen.uae"), winuae = Path.Combine(dir, "winuae");
            // A shell script that copies its second argument, the config file it is started with,
            // to seen; chmod then makes it executable.
            File.WriteAllText(winuae, "#!/bin/sh\ncp \"$2\" '" + seen + "'\n");
            Process.Start("chmod", "+x \"" + winuae + "\"").WaitForExit();

            using (var form = Open(winuae))
            {
                // Start enables only once the launch plan is ready, which happens asynchronously.
                Assert.True(Pump(() => Field<Button>(form, "startButton").Enabled));
                Assert.Equal(new[] { "Moon Miner" }, Field<GameList>(form, "gameList").Items.Cast<LibraryEntry>().Select(e => e.Title));
                // Counting only non-save disks, so a save disk in the plan would not change the
                // expected 2.
                Assert.Equal(2, Field<LaunchPlan>(form, "plan").Disks.Count(d => !d.IsSave));

                Field<Button>(form, "startButton").PerformClick();
                // The script runs as a separate process, so the test waits for its copy of the
                // config to appear.
                Assert.True(Pump(() => File.Exists(seen)));
                string cfg = File.ReadAllText(seen);
                Assert.Contains("(Disk 1 of 2).adf", cfg);
                Assert.Contains("(Disk 2 of 2).adf", cfg);
            }
        }

        [Fact]
        public void PadCommandFromThePollingThreadMovesTheListAndLoadsThatGame()
        {
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Alpha Run (1990)(Stand-in).adf"), "Alpha");
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Beta Run (1990)(Stand-in).adf"), "Beta");
            using (var form = Open())
            {
                // One Down from the first entry, Alpha Run, should select Beta Run.
                Press(form, PadCommand.Down);
                // currentFor is set once the game panel has loaded the game.
                Assert.True(Pump(() => Field<LibraryEntry>(form, "currentFor")?.Title == "Beta Run"));
            }
        }

        [Fact]
        public void BigPictureSearchFromThePadNarrowsTheGrid()
        {
            // Three titles of which only Zool starts with Z.
            foreach (string t in new[] { "Lemmings", "Lotus", "Zool" }) AdfInfo.CreateBlank(Path.Combine(dir, "games", t + " (1991)(Stand-in).adf"), t);
            using (var form = Open())
            {
                form.OpenBigPicture();
                var big = Field<BigPictureForm>(form, "bigPicture");
                // Waits for the big picture form to become active before sending commands.
                Assert.True(Pump(() => Form.ActiveForm == big));
                // Back / Select opens the search; down, down, left to Z, A picks it, X is done.
                Press(form, PadCommand.Music, PadCommand.Down, PadCommand.Down, PadCommand.Left, PadCommand.Accept, PadCommand.Continue);
                // picking false means the search picker has closed; the count check waits until
                // the grid has actually been narrowed.
                Assert.True(Pump(() => !Field<bool>(big, "picking") && Field<List<LibraryEntry>>(big, "games").Count < 3));
                Assert.Equal(new[] { "Zool" }, Field<List<LibraryEntry>>(big, "games").Select(e => e.Title));
                big.Close();
            }
        }

        [Fact]
        public void WhdLoadArchiveGetsTheHardDriveNotesAndNoDiskRow()
        {
            // An archive holding one stored .slave file, built with FormatTests helpers, is enough
            // for the scanner to treat it as WHDLoad.
            File.WriteAllBytes(Path.Combine(dir, "games", "Lotus.lha"), FormatTests.Stored("Lotus/Lotus.slave", FormatTests.Slave()));
            using (var form = Open())
            {
                var notes = Field<Label>(form, "notesLabel").Text;
                Assert.Contains("WHDLoad: the whole game runs from hard drive", notes);
                Assert.Contains("Press F10 in game to quit back here", notes);
                // The first disk row's second column reports that no disk is needed instead of
                // naming one.
                Assert.Equal("none needed", Field<ListView>(form, "diskList").Items[0].SubItems[1].Text);
            }
        }

        [Fact]
        public void GamesUnderADemosFolderAreInTheDemosView()
        {
            // The folder name Demos, not anything in the file name, is what places the game in the
            // demos category.
            Directory.CreateDirectory(Path.Combine(dir, "games", "Demos"));
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Demos", "Copper Waves (1991)(Stand-in).adf"), "Waves");
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Moon Miner (1990)(Stand-in).adf"), "Moon");
            // The cat:demo view lists only that category, so Moon Miner at the root is filtered
            // out.
            using (var form = Open(view: "cat:demo"))
                Assert.Equal(new[] { "Copper Waves" }, Field<GameList>(form, "gameList").Items.Cast<LibraryEntry>().Select(e => e.Title));
        }

        [Fact]
        public void CatalogueClosedFromItsTitleBarStillReportsTheChange()
        {
            // Local depth-first walk returning every control in the tree, nested ones included.
            static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
            // The tuple adds an extra button whose callback returns true, marking that something
            // changed.
            using (var f = new ProgramsForm(CatalogGroup.Demos, new List<LibraryEntry>(), _ => { }, true, ("Every Amiga demo on Pouët…", () => true)))
            {
                // The extra action reports a change, then the window is closed as its title bar does.
                f.Shown += delegate { All(f).OfType<Button>().First(b => b.Text.StartsWith("Every")).PerformClick(); f.Close(); };
                // Close on a modal form gives Cancel unless DialogResult was already set, so OK
                // proves the reported change set it.
                Assert.Equal(DialogResult.OK, f.ShowDialog());
            }
        }

        [Fact]
        public void BackupAfterAGameCopiesIntoTheBackupFolder()
        {
            string work = Path.Combine(dir, "lib", "Moon Miner"), backup = Path.Combine(dir, "backup");
            Directory.CreateDirectory(Path.Combine(work, "states"));
            Directory.CreateDirectory(backup);
            File.WriteAllText(Path.Combine(work, "options.json"), "{}");
            File.WriteAllText(Path.Combine(work, "states", "quick.uss"), "state");
            var s = new AppSettings { BackupFolder = backup };
            // Returns the number of files copied: 2 here, the nested states file counted along
            // with options.json.
            Assert.Equal(2, SaveBackup.AfterGame(s, work, "", DateTime.Now.AddHours(1)));
            // Copies land under SaveBackup.Root and then the game's folder name, with the states
            // subfolder kept.
            string saved = Path.Combine(backup, SaveBackup.Root, "Moon Miner");
            Assert.True(File.Exists(Path.Combine(saved, "options.json")));
            Assert.Equal("state", File.ReadAllText(Path.Combine(saved, "states", "quick.uss")));
        }
    }
}
