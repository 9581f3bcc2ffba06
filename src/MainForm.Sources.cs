/*
 * Brings games into the library and loads a chosen game's contents so it can be started. The
 * sources are a dropped file or folder, a finished download, or a full rescan of the library
 * roots. Indexing, scanning and importing run on background tasks via TaskEx.Run, and their
 * results then update the form's list, status and panels. The methods share form state: session,
 * library, entry, current, opts, the scanning flag, the pendingDownloads set and the loadSeq
 * counter, which lets only the newest load in LoadSources touch the UI. LoadSource and
 * PlayFromBigPicture select an entry and then load it before a game can start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Refuses while a game runs or when the path is not a supported type, then indexes the
        /// path in the background. A folder holding more than one game becomes a library root.
        /// Otherwise the first found entry, or a fallback, is merged in, selected and loaded.
        /// </summary>
        private async void LoadSource(string path)
        {
            if (session?.Running == true) { SetStatus("Quit the running game first.", Warn); return; }
            if (!Scanner.IsSupported(path)) { SetStatus("Not an Amiga file: " + Path.GetFileName(path), Warn); return; }
            SetStatus("Reading " + Path.GetFileName(path) + " …", Text2);
            var found = await TaskEx.Run(() => LibraryIndex.EntriesFor(path, settings));
            // Dropping a folder with several games adds that folder as a root.
            if (Directory.Exists(path) && found.Count > 1)
            {
                await AddRoot(path);
                SetStatus(string.Format("Added \"{0}\" to your library — {1} games found in it.", Path.GetFileName(path), found.Count), Go);
                return;
            }
            // The fallback is used when indexing finds nothing. Its key is the lowercased path, so
            // "D:\Games\X.zip" becomes "path:d:\games\x.zip". The title is parsed from the name
            // with any trailing backslash trimmed, so "C:\Amiga\Foo\" gives a name of "Foo".
            var entry = MergeIntoLibrary(path, found.FirstOrDefault() ?? new LibraryEntry
            {
                Key = "path:" + path.ToLowerInvariant(),
                Title = ParsedName.Parse(Path.GetFileName(path.TrimEnd('\\'))).Title,
                Kind = EntryKind.Archive,
                Sources = new List<string> { path },
            });
            searchBox.Text = "";
            FillList(true);
            // selectDelay is stopped on both sides of the selection change, so no delayed
            // selection work runs on top of the direct LoadEntry call below.
            selectDelay.Stop();
            gameList.SelectedItem = entry;
            selectDelay.Stop();
            LoadEntry(entry, false);
        }

        private async void OpenSettings()
        {
            // The roots are joined with "|" as a snapshot to compare after the dialog closes. A
            // changed order also counts as a change and triggers a rescan.
            var oldRoots = string.Join("|", settings.LibraryRoots);
            var oldLook = settings.LauncherLook;
            using (var f = new SettingsForm(settings))
            {
                // Cancelling the dialog leaves settings, ROMs and the library untouched.
                if (f.ShowDialog(DialogOwner) != DialogResult.OK) return;
                settings.Save();
                roms = RomScanner.Scan(settings.RomFolder);
                RefreshPlan();
                StartDownloadWatch();
                if (string.Join("|", settings.LibraryRoots) != oldRoots)
                    await Rescan();
                if (settings.LauncherLook != oldLook)
                {
                    // Restarting is offered only when no game is running. If it is declined or not
                    // offered, the new look applies at the next start.
                    if (session?.Running != true &&
                        MessageBox.Show(DialogOwner, "The new look is used when the launcher starts. Restart it now?", "Launcher look",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Application.Restart();
                        // Returns straight after Restart so no further status or update check
                        // runs.
                        return;
                    }
                }
                if (settings.CheckUpdates)
                    CheckForUpdate();
                SetStatus(File.Exists(settings.WinUaePath) ? "Settings saved." : "WinUAE is still not set.",
                          File.Exists(settings.WinUaePath) ? Text2 : Warn);
            }
        }

        // ---- scanning ----
        private async Task Rescan(bool quiet = false)
        {
            // The scanning flag and the disabled button keep two scans from overlapping. The
            // finally block clears both, even when the scan throws.
            if (scanning) return;
            scanning = true;
            rescanButton.Enabled = false;
            if (!quiet) SetStatus("Looking for games…", Text2);
            try
            {
                var sw = Stopwatch.StartNew();
                var index = await TaskEx.Run(() => LibraryIndex.Scan(settings));
                Log.Write(string.Format("scan: {0} games in {1:0.0} s", index.Entries.Count, sw.Elapsed.TotalSeconds));
                // The library is replaced and saved only after a scan succeeds. On failure the
                // previous library stays in place.
                library = index;
                library.Save(settings);
                GameMeta.SaveCache(settings);
                FillList(true);
                ShowCopies();
                // Missing roots are reported even in quiet mode, because the warning is not gated
                // by quiet.
                var lost = settings.LibraryRoots.Where(r => !Directory.Exists(r)).ToList();
                if (lost.Count > 0)
                    SetStatus("Game folder not found: " + string.Join(", ", lost.ToArray()) +
                              " - is that drive connected? Plug it in and press Scan, or remove it in Settings. (Games in the \"Games\" folder next to the launcher are always found.)", Warn);
                else if (!quiet)
                    SetStatus(string.Format("Library updated: {0} games.", library.Entries.Count), Text2);
            }
            catch (Exception ex)
            {
                SetStatus("Scan failed: " + ex.Message, Warn);
            }
            finally
            {
                scanning = false;
                rescanButton.Enabled = true;
            }
        }

        /// <summary>
        /// Reads game facts for every library title. On failure it only logs and skips the view
        /// refresh.
        /// </summary>
        private async Task PreloadMeta()
        {
            var sw = Stopwatch.StartNew();
            try
            {
                await GameMeta.PreloadAsync(settings, library.Entries.Select(e => e.Title).ToList());
            }
            catch (Exception ex)
            {
                Log.Write("game facts: " + ex.Message);
                return;
            }
            Log.Write(string.Format("game facts read for {0} games in {1:0.0} s (kept in one file from now on)", library.Entries.Count, sw.Elapsed.TotalSeconds));
            // The form may have closed during the await, so views are refreshed only while it
            // still exists.
            if (!IsDisposed)
            {
                RefreshViews();
                bigPicture?.Reload();
            }
        }

        // Waits until a new download has stopped growing, then adds what it holds.
        private async void QueueDownload(string path, bool quiet)
        {
            // Folders, unsupported files and paths already in the library are ignored.
            if (Directory.Exists(path) || !Scanner.IsSupported(path) || IsKnown(path)) return;
            lock (pendingDownloads)
            {
                // The set stops two calls from watching the same path at once. Add returns false
                // if the path is already there.
                if (!pendingDownloads.Add(path)) return;
            }
            try
            {
                long lastLength = -1;
                // Polls once a second, up to 300 times (about five minutes), and goes on to
                // indexing even if the file never settles.
                for (int i = 0; i < 300; i++)
                {
                    await TaskEx.Delay(1000);
                    if (!File.Exists(path)) return;
                    try
                    {
                        // An exclusive open throws IOException while another process still holds
                        // the file, so that round skips the length check. The file is settled when
                        // its length is non-zero and equals the previous poll's: 0, then 5 MB,
                        // then 5 MB breaks on the third poll.
                        using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                        var length = new FileInfo(path).Length;
                        if (length > 0 && length == lastLength) break;
                        lastLength = length;
                    }
                    catch (IOException) { }
                }
                var found = await TaskEx.Run(() => LibraryIndex.EntriesFor(path, settings));
                if (found.Count == 0) return;
                // The UI work is posted with BeginInvoke so that AddDownloaded runs on the form's
                // thread.
                BeginInvoke(new Action(() => AddDownloaded(path, found, quiet)));
            }
            finally
            {
                lock (pendingDownloads)
                {
                    // Runs on every exit, including the early returns, so the same path can be
                    // queued again later.
                    pendingDownloads.Remove(path);
                }
            }
        }

        // A finished download joins the library; at start-up (quiet) it is only mentioned.
        private void AddDownloaded(string path, List<LibraryEntry> found, bool quiet)
        {
            // Only the first found entry is merged; QueueDownload calls this only when found is
            // non-empty.
            var added = MergeIntoLibrary(path, found[0]);
            FillList(true);
            if (quiet) { SetStatus("Added from your downloads: " + added.Title, Text2); return; }
            GoToDownloaded(path, added.Title);
            toast.Flash("Added to your library: " + added.Title);
            FlashWindow();
        }

        // ---- loading and launching ----
        public async void PlayFromBigPicture(LibraryEntry e, bool resume = false)
        {
            // Missing entries go to ActivateMissing, and a running session makes the call do
            // nothing.
            if (e.Missing) { ActivateMissing(e); return; }
            if (session?.Running == true) return;
            if (e != entry)
            {
                selectDelay.Stop();
                entry = e;
                gameList.SelectedIndex = gameList.Items.IndexOf(e);
                selectDelay.Stop();
                GameChanging();
                LoadArt(e, false);
                // Stops if the load failed or a newer load replaced it.
                if (!await LoadSources(e.Sources, e.Title)) return;
            }
            // Re-syncs the list selection when it drifted from e, for example when e was already
            // the current entry.
            if (gameList.SelectedItem != e) { gameList.SelectedIndex = gameList.Items.IndexOf(e); selectDelay.Stop(); }
            if (resume) ContinueLatest();
            else if (startButton.Enabled) StartGame();
        }

        private async Task<bool> LoadSources(IList<string> sources, string name, bool fresh = false)
        {
            // Each load takes a new number. If game A gets 5 and the user then picks B (6), A's
            // finish sees 5 != 6 and leaves the UI alone.
            int seq = ++loadSeq;
            SetStatus("Reading " + name + " …", Text2);
            // The START button stays disabled on every failure path; only a successful load
            // enables it again.
            UseWaitCursor = true; startButton.Enabled = false;
            ImportResult r;
            try
            {
                var lib = settings.LibraryFolder;
                r = await TaskEx.Run(() => Scanner.Import(sources, lib, name, fresh));
            }
            catch (Exception ex)
            {
                // The wait cursor belongs to the newest load, which may still be running.
                if (seq == loadSeq)
                {
                    UseWaitCursor = false;
                    SetStatus("Could not read that game: " + ex.Message, Warn);
                }
                return false;
            }
            if (seq != loadSeq) return false;   // a different game took over in the meantime
            UseWaitCursor = false;

            current = r;
            // Records which entry the import belongs to.
            currentFor = entry;
            if (current.Candidates.Count == 0)
            {
                ShowDropState();
                SetStatus("No Amiga disk images or WHDLoad games found in " + name + ".", Warn);
                return false;
            }
            // Options start from the defaults. An options.json in the game's work folder replaces
            // them, and unreadable JSON or a null result keeps the defaults; Upgrade runs in
            // either case.
            opts = settings.Defaults.Clone();
            var overrideFile = Path.Combine(current.WorkDir, "options.json");
            try { if (File.Exists(overrideFile)) opts = MiniJson.Deserialize<GameOptions>(File.ReadAllText(overrideFile)) ?? opts; }
            catch { }
            opts.Upgrade();
            // loadingUi stays true while versionBox is filled and selected. SelectCandidate is
            // then called explicitly with the pick.
            loadingUi = true;
            versionBox.Items.Clear();
            foreach (var c in current.Candidates) versionBox.Items.Add(c);
            // Prefers the candidate that matches the saved options, otherwise the first one.
            var pick = current.Candidates.FirstOrDefault(c => c.SameGame(opts)) ?? current.Candidates[0];
            versionBox.SelectedItem = pick;
            var multi = current.Candidates.Count > 1;
            // The version picker is shown only when there is more than one candidate.
            versionBox.Visible = versionCaption.Visible = multi;
            loadingUi = false;
            dropPanel.Visible = false; awayPanel.Visible = false; awayEntry = null; gamePanel.Visible = true;
            SelectCandidate(pick);
            StartMusic(current);
            ShowDocs(entry, entry == null ? null : DocService.Cached(settings, entry.Title));
            LoadSetupHints();
            ShowWhdUpdateAsync();
            // self-test: fills itself in and starts
            if (QuickTest != null && !quickTestStarted) { quickTestStarted = true; BeginInvoke(new Action(RunQuickTest)); }
            else if (Environment.GetEnvironmentVariable("AWL_TEST_START") == "1" && !quickTestStarted)
            { quickTestStarted = true; BeginInvoke(new Action(StartGame)); }
            SetStatus(multi ? string.Format("Found {0} versions — the best one is pre-selected.", current.Candidates.Count)
                            : "Ready — press START (or Enter / double-click the game).", Text2);
            startButton.Enabled = true;
            return true;
        }
    }
}
