/*
 * Builds the game lists behind each view of the launcher and wires up the actions around them.
 * ViewEntries turns a view key into a filtered or sorted copy of the library, and RefreshViews
 * keeps the view box and settings.View in step. The Lemon Amiga Top 100 comes in three ways: a
 * direct download, a timer that watches common folders for a page saved from the browser, and a
 * manual file pick. Each way ends in FillList(true), so the lists are rebuilt from the new data.
 * The rest is glue for the Big Picture window, random play, music, duplicate copies, removing
 * entries and starting a game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns a new list for the given view key and never the library's own list, so callers
        /// can change it freely. Unknown keys, "all" among them, fall through to a copy of every
        /// entry. The "top100" and "new" views can also hold made-up entries that are not in the
        /// library.
        /// </summary>
        public List<LibraryEntry> ViewEntries(string key)
        {
            List<LibraryEntry> all = library.Entries;
            switch (key)
            {
                case "fav":
                    return all.Where(IsFavourite).ToList();
                case "rated":
                    // Missing entries and entries rated 0 or less are left out. The highest rating
                    // comes first and ties sort by title with case ignored, so ratings 5, 3, 5 on
                    // "b", "c", "A" give A, b, c.
                    return all.Where(e => !e.Missing && settings.RatingOf(e.Title) > 0)
                              .OrderByDescending(e => settings.RatingOf(e.Title))
                              .ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
                              .ToList();
                case "never":
                    // A game counts as played if its title key appears in Played or in
                    // PlaySeconds. PlaySeconds may be null, and the ?? false treats that the same
                    // as "not present".
                    return all.Where(e => !e.Missing
                                          && !settings.Played.ContainsKey(LibraryEntry.TitleKey(e.Title))
                                          && !(settings.PlaySeconds?.ContainsKey(LibraryEntry.TitleKey(e.Title)) ?? false))
                              .ToList();
                case "recent":
                    return all.Select(e =>
                              {
                                  string when;
                                  // Entries with no Played record get an empty string and are
                                  // dropped next. The stored strings are then sorted as plain
                                  // ordinal text, highest first, and only the first 40 are kept.
                                  return (Entry: e, When: settings.Played.TryGetValue(LibraryEntry.TitleKey(e.Title), out when) ? when : "");
                              })
                              .Where(x => x.When.Length > 0)
                              .OrderByDescending(x => x.When, StringComparer.Ordinal)
                              .Take(40)
                              .Select(x => x.Entry)
                              .ToList();
                case "top100":
                    {
                        // Ranks left over from an earlier build are cleared first. The match below
                        // only takes entries still at Rank 0, so this also keeps one library entry
                        // from taking two places when two list titles both match it.
                        foreach (LibraryEntry old in all) old.Rank = 0;
                        List<LemonTop.Item> top = LemonTop.Load(settings);
                        // With no stored list, the view shows a single "lemon:get" placeholder
                        // that points at the voting page.
                        if (top.Count == 0)
                            return new List<LibraryEntry>
                            {
                                new LibraryEntry { Key = "lemon:get", Title = "Get the Lemon Amiga Top 100", WebPage = "https://www.lemonamiga.com/games/votes_list.php" }
                            };
                        List<LibraryEntry> ranked = new List<LibraryEntry>();
                        foreach (LemonTop.Item t in top)
                        {
                            // The first unranked entry that LemonTop.Same accepts gets the rank,
                            // page and score written onto the shared library object itself.
                            LibraryEntry found = all.FirstOrDefault(e => e.Rank == 0 && LemonTop.Same(e.Title, t.Title));
                            if (found != null)
                            {
                                found.Rank = t.Rank;
                                found.WebPage = t.Page;
                                found.Score = t.Score;
                                ranked.Add(found);
                            }
                            else
                            {
                                // A game not in the library appears as a temporary entry keyed by
                                // the item's Id; it is never added to library.Entries.
                                ranked.Add(new LibraryEntry { Key = "lemon:" + t.Id, Title = t.Title, Rank = t.Rank, WebPage = t.Page, Score = t.Score });
                            }
                        }
                        return ranked;
                    }
                case "new":
                case "newdemos":
                    {
                        // "new" and "newdemos" share this code, and each release's Demo flag
                        // decides which list it joins.
                        bool demos = key == "newdemos";
                        List<NewReleases.Item> releases = NewReleases.Load(settings).Where(r => r.Demo == demos).ToList();
                        if (releases.Count == 0)
                            return new List<LibraryEntry>
                            {
                                new LibraryEntry { Key = "new:get", Title = "Check for new Amiga " + (demos ? "demos" : "games"), WebPage = "-" }
                            };
                        List<LibraryEntry> list = new List<LibraryEntry>();
                        foreach (NewReleases.Item r in releases)
                        {
                            LibraryEntry have = all.FirstOrDefault(e => NewReleases.IsThis(r, e));
                            if (have != null)
                            {
                                // Several releases can match the same library entry. Contains
                                // keeps that entry once, at the place of its first match.
                                if (!list.Contains(have)) list.Add(have);
                            }
                            else
                            {
                                // Year is the first four characters of Date when there are at
                                // least four, so "1993-05-01" gives "1993"; a shorter Date gives
                                // "".
                                list.Add(new LibraryEntry
                                {
                                    Key = "new:" + r.Page,
                                    Title = r.Title,
                                    Year = r.Date.Length >= 4 ? r.Date.Substring(0, 4) : "",
                                    WebPage = r.Page,
                                    Release = r,
                                    ImageFile = r.Image.Length > 0 ? NewReleases.ImageFile(settings, r) : ""
                                });
                            }
                        }
                        return list;
                    }
                case "cat:2p":
                    return all.Where(e => GameMeta.TwoPlayers(settings, e.Title)).ToList();
                case "cat:coop":
                    return all.Where(e => GameMeta.Coop(settings, e.Title)).ToList();
                case "cat:aga":
                    return all.Where(e => e.Aga).ToList();
                case "cat:whd":
                    return all.Where(e => e.Kind == EntryKind.WhdLoad).ToList();
                case "cat:floppy":
                    return all.Where(e => e.Kind == EntryKind.Floppy).ToList();
                case "cat:hd":
                    return all.Where(e => e.Kind == EntryKind.HardDisk).ToList();
                case "cat:80s":
                    return all.Where(e =>
                    {
                        // The decade ranges are half-open, so a year of 1989 falls in the 80s and
                        // 1990 falls in the 90s.
                        int year = YearOf(e);
                        return year >= 1980 && year < 1990;
                    }).ToList();
                case "cat:90s":
                    return all.Where(e =>
                    {
                        int year = YearOf(e);
                        return year >= 1990 && year < 2000;
                    }).ToList();
                case "cat:manual":
                    return all.Where(e => GameMeta.HasManual(settings, e.Title)).ToList();
                case "cat:demo":
                    // An entry is a demo if any one of three tests passes: its folder, a test on
                    // its title, or one of the listed tags.
                    return all.Where(e => InFolder(e, "Demos") || GameSearch.IsDemo(e.Title)
                                          || GameMeta.Tagged(settings, e.Title, new[] { "demo", "demoscene", "preview", "coverdisk" })).ToList();
                case "cat:pd":
                    return all.Where(e => InFolder(e, "PD Games")
                                          || Regex.IsMatch(e.Title, "^_?asi\\d{3}$|assassins disk", RegexOptions.IgnoreCase)).ToList();
                case "cat:apps":
                    return all.Where(e => InFolder(e, "Programs") || GameSearch.IsProgram(e.Title)
                                          || GameMeta.Tagged(settings, e.Title, new[] { "application", "utility", "tool", "productivity" })).ToList();
                case "cat:cd32":
                    return all.Where(e => IsSystem(e, "CD32")).ToList();
                case "cat:cdtv":
                    return all.Where(e => IsSystem(e, "CDTV")).ToList();
                case "cat:nogenre":
                    return all.Where(e => GameMeta.Genres(settings, e.Title).Count == 0).ToList();
                default:
                    if (key.StartsWith("genre:"))
                    {
                        // The six-character "genre:" prefix is cut off, so "genre:Puzzle" looks
                        // for "Puzzle" in each entry's genres.
                        string genre = key.Substring(6);
                        return all.Where(e => GameMeta.Genres(settings, e.Title).Contains(genre)).ToList();
                    }
                    return all.ToList();
            }
        }

        /// <summary>
        /// A match in any one of the entry's sources is enough.
        /// </summary>
        private static bool InFolder(LibraryEntry e, string folder)
        {
            // The folder name must sit between two separators (\ or /), so it only matches a whole
            // directory in the path. "\Demos\" matches "C:\Games\Demos\x.adf" but not
            // "C:\MyDemos\x.adf".
            return e.Sources.Any(s => s.Replace('/', '\\').IndexOf("\\" + folder + "\\", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public string GenreLine(LibraryEntry e)
        {
            // Gives an empty string when the title has no genres.
            return string.Join(", ", GameMeta.Genres(settings, e.Title).ToArray());
        }

        /// <summary>
        /// Rebuilds the view box from ViewList. If the saved view is no longer offered, it falls
        /// back to "all" before the selection is set.
        /// </summary>
        private void RefreshViews()
        {
            List<ViewItem> views = ViewList();
            if (!views.Any(v => v.Key == settings.View)) settings.View = "all";
            // Setting SelectedIndex below raises the box's selection event. fillingViews stays
            // true across it so that code reading the flag can tell a refill from a user's choice.
            fillingViews = true;
            viewBox.BeginUpdate();
            viewBox.Items.Clear();
            foreach (ViewItem v in views) viewBox.Items.Add(v);
            // If even "all" is not in the list, FindIndex gives -1, which leaves nothing selected.
            viewBox.SelectedIndex = views.FindIndex(v => v.Key == settings.View);
            viewBox.EndUpdate();
            fillingViews = false;
        }

        private void OpenUrl(string url)
        {
            try
            {
                // Hands the URL to the shell. Any failure is shown in the status line rather than
                // thrown.
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                SetStatus("Could not open the web browser for " + url, Warn);
            }
        }

        private void GoToDownloaded(string file, string title)
        {
            // Looks for the entry whose source path equals the downloaded file, with case ignored.
            // A file the scan did not take in as a game finds nothing.
            LibraryEntry found = library.Entries.FirstOrDefault(e => e.Sources.Any(src => src.Equals(file, StringComparison.OrdinalIgnoreCase)));
            if (found == null)
            {
                SetStatus(title + " downloaded to " + file + ", but it does not look like an Amiga game the launcher can start.", Warn);
                return;
            }
            int index = gameList.Items.IndexOf(found);
            // If the current view or search hides the entry, the view is reset to "all", the
            // search is cleared, and the list is refilled before looking again.
            if (index < 0)
            {
                settings.View = "all";
                searchBox.Text = "";
                FillList(true);
                index = gameList.Items.IndexOf(found);
            }
            if (index >= 0)
            {
                gameList.SelectedIndex = index;
                // The entry is loaded at once by LoadEntry below, so the selectDelay timer is
                // stopped rather than left to run.
                selectDelay.Stop();
            }
            if (awayPanel.Visible) HideAway();
            LoadEntry(found, false);
            SetStatus(title + " is in your library now - press START to play it.", Go);
        }

        private List<string> LemonFolders()
        {
            // Lists the candidate folders: the watch folder, Downloads under the user profile,
            // Documents and the Desktop. Empty or missing ones are removed, and duplicates are
            // dropped with case ignored, for example a watch folder set to Downloads.
            return new[]
            {
                settings.WatchFolder,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            }
            .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        }

        private void PickUpSavedLemonPage()
        {
            try
            {
                // A null result means there was nothing to take in, and any exception is
                // swallowed, so this quietly does nothing on failure.
                List<LemonTop.Item> items = LemonTop.ImportNewest(settings, LemonFolders());
                if (items == null) return;
                SetStatus(string.Format("Lemon Amiga Top 100 updated from the saved page ({0} games).", items.Count), Go);
                FillList(true);
            }
            catch
            {
            }
        }

        private void WatchForLemonPage()
        {
            // Only one watch runs at a time: the timer from any earlier call is stopped before a
            // new one replaces it.
            lemonWatch?.Stop();
            // The window starts five seconds in the past so that a page saved just before the call
            // still counts. The watch gives up after 15 minutes.
            DateTime since = DateTime.Now.AddSeconds(-5);
            DateTime until = DateTime.Now.AddMinutes(15);
            List<string> folders = LemonFolders();
            // This is the Windows Forms timer, so each 2-second tick runs on the UI thread and may
            // touch controls directly.
            Timer t = new Timer { Interval = 2000 };
            lemonWatch = t;
            t.Tick += (sender, args) =>
            {
                if (DateTime.Now > until)
                {
                    t.Stop();
                    return;
                }
                foreach (string folder in folders)
                {
                    string[] files;
                    try
                    {
                        files = Directory.GetFiles(folder);
                    }
                    catch
                    {
                        // A folder that cannot be read is skipped for this tick only and is tried
                        // again on the next one.
                        continue;
                    }
                    foreach (string page in files.Where(f => f.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                                                             || f.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
                                                             || f.EndsWith(".mhtml", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (File.GetLastWriteTime(page) < since) continue;
                        List<LemonTop.Item> items = LemonTop.ImportFile(settings, page);
                        // ImportFile gives null for pages that are not the Top 100, so the search
                        // goes on to the next file.
                        if (items == null) continue;
                        // The first page that imports stops the timer and switches the view to the
                        // Top 100.
                        t.Stop();
                        SetStatus(string.Format("Lemon Amiga Top 100 updated from the saved page ({0} games).", items.Count), Go);
                        settings.View = "top100";
                        FillList(true);
                        if (bigPicture != null && !bigPicture.IsDisposed) bigPicture.Reload();
                        return;
                    }
                }
            };
            t.Start();
        }

        private async Task UpdateLemonTop()
        {
            SetStatus("Reading the Lemon Amiga Top 100 …", Text2);
            List<LemonTop.Item> items = await LemonTop.DownloadAsync(settings, System.Threading.CancellationToken.None);
            // The form may have closed while the download was running, so nothing is touched after
            // that.
            if (IsDisposed) return;
            // A null result means the download failed, which leads to the browser-and-watch path.
            if (items == null)
            {
                // The site can't be read from here: it opens in the browser, and the page saved
                // from there is taken in.
                OpenUrl(LemonTop.Url);
                WatchForLemonPage();
                SetStatus("Lemon Amiga could not be read from here - save its Top 100 page from the browser (Ctrl+S) and the launcher takes it in.", Text2);
                return;
            }
            SetStatus(string.Format("Lemon Amiga Top 100 updated ({0} games).", items.Count), Go);
            settings.View = "top100";
            FillList(true);
            bigPicture?.Reload();
        }

        private void ImportLemonPage()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "A Lemon Amiga Top 100 page saved from the browser",
                Filter = "Web pages|*.html;*.htm;*.mhtml;*.mht|All files|*.*"
            })
            {
                // DialogOwner puts the dialog over the Big Picture window when that window is
                // showing.
                if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
                List<LemonTop.Item> items = LemonTop.ImportFile(settings, dialog.FileName);
                if (items != null)
                {
                    SetStatus(string.Format("Lemon Amiga Top 100 loaded ({0} games).", items.Count), Go);
                    FillList(true);
                    return;
                }
                SetStatus("That page does not look like the Lemon Amiga Top 100.", Warn);
            }
        }

        public void OpenBigPicture()
        {
            // An open window is reused and brought to the front rather than created again.
            if (bigPicture != null && !bigPicture.IsDisposed)
            {
                bigPicture.Show();
                ForceForeground(bigPicture);
                return;
            }
            bigPicture = new BigPictureForm(this, settings);
            // When the window closes, the field is cleared and the main window is brought back
            // from minimized to its saved maximized or normal state. It is then shown and its list
            // refilled.
            bigPicture.FormClosed += (sender, args) =>
            {
                bigPicture = null;
                if (WindowState == FormWindowState.Minimized)
                    WindowState = settings.WindowMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
                Show();
                ForceForeground();
                FillList(true);
            };
            bigPicture.Show();
            ForceForeground(bigPicture);
        }

        public LibraryIndex Library
        {
            get { return library; }
        }

        public void ShowAbout(int page = 0)
        {
            using (AboutForm about = new AboutForm(page, Diagnostics))
            {
                about.ShowDialog(DialogOwner);
            }
        }

        private IWin32Window DialogOwner
        {
            get
            {
                // Dialogs go on the Big Picture window only while it exists, is not disposed and
                // is visible; otherwise they go on this form.
                if (bigPicture == null || bigPicture.IsDisposed || !bigPicture.Visible) return this;
                return bigPicture;
            }
        }

        public bool PadShortcuts
        {
            get { return settings.PadShortcuts; }
        }

        public bool GameRunning
        {
            // False when there is no session.
            get { return session?.Running ?? false; }
        }

        public void PlayRandom(IList<LibraryEntry> from = null)
        {
            if (session?.Running ?? false) return;
            // The pool is the given list or, if none is given, the list now shown, with missing
            // entries removed. If that leaves nothing, the whole library is used instead.
            List<LibraryEntry> pool = (from ?? gameList.Items.Cast<LibraryEntry>().ToList()).Where(e => !e.Missing).ToList();
            if (pool.Count == 0) pool = library.Entries.Where(e => !e.Missing).ToList();
            if (pool.Count == 0)
            {
                SetStatus("No games yet to pick from.", Warn);
                return;
            }
            LibraryEntry pick = pool[random.Next(pool.Count)];
            SetStatus("Random game: " + pick.Title, Go);
            PlayFromBigPicture(pick, false);
        }

        public void MusicButton()
        {
            // A press while music plays pauses it. Otherwise it plays, but only when the playlist
            // has tunes.
            if (ModPlayer.Active && !ModPlayer.Paused)
            {
                MusicPause();
                return;
            }
            if (playlist.Count == 0)
            {
                SetStatus("No music for this game (put tunes in the Music folder).", Text2);
                return;
            }
            MusicPlay();
        }

        private void ShowCopies()
        {
            List<CopyConflict> conflicts = library.Conflicts;
            int open = conflicts.Count(c => !c.Resolved);
            copiesLink.Visible = conflicts.Count > 0;
            // The text counts unresolved conflicts. One open conflict reads "1 game in two
            // places"; three conflicts, all resolved, read "3 games have other copies".
            copiesLink.Text = open > 0
                ? string.Format("⚠  {0} {1} in two places - choose the copy", open, open == 1 ? "game" : "games")
                : string.Format("{0} {1} other copies - change", conflicts.Count, conflicts.Count == 1 ? "game has" : "games have");
            // The prompt opens on its own at most once while copiesAsked stays set, and never
            // while a game runs. BeginInvoke runs it after the current message has been handled.
            if (open > 0 && !copiesAsked && session?.Running != true)
            {
                copiesAsked = true;
                BeginInvoke(new Action(() => AskCopies(false)));
            }
        }

        private void RemoveEntry()
        {
            LibraryEntry le = gameList.SelectedItem as LibraryEntry;
            if (le == null) return;
            // A Recent path matches when a source equals it or starts with it. A folder kept in
            // Recent therefore matches every source beneath it.
            List<string> recent = settings.Recent
                .Where(r => le.Sources.Any(s => s.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Entries found only through library folders cannot be removed here; the user is told
            // to remove the files and scan again.
            if (recent.Count == 0)
            {
                MessageBox.Show(DialogOwner, "This game comes from one of your library folders.\nRemove or move its files there, then press Scan.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The Recent paths are removed and settings saved before the entry leaves the library,
            // which is then saved itself.
            foreach (string r in recent) settings.Recent.Remove(r);
            settings.Save();
            library.Entries.Remove(le);
            library.Save(settings);
            FillList(true);
        }

        private void StartWhenReady()
        {
            LibraryEntry selected = gameList.SelectedItem as LibraryEntry;
            // A missing entry is handed to ActivateMissing instead of being started.
            if (selected != null && selected.Missing)
            {
                ActivateMissing(selected);
                return;
            }
            // A selection that differs from the loaded entry is loaded first, and this call
            // returns without calling StartGame.
            if (selected != null && selected != entry)
            {
                selectDelay.Stop();
                LoadEntry(selected, true);
                return;
            }
            if (startButton.Enabled) StartGame();
        }
    }
}
