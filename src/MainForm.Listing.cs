/*
 * Rebuilds the main window's game list from the current view and search text, then updates the
 * link under the list and the count line beneath it. Favourite and rating changes are written to
 * settings and saved. The list is refilled when the current view depends on the change; otherwise
 * only the view counts are refreshed. RecordPlayed and CountPlayTime share playKey and playStart,
 * so each new start first closes the timing of the previous one. The file also restores and
 * remembers the window placement as an "x,y,w,h" string, and builds the sidebar's view list with
 * per-view counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AmigaWinLauncher {
    sealed partial class MainForm : Form {
        // Rebuilds the game list for the current view and search, keeping the selection.
        void FillList(bool counts = true) {
            // The stopwatch is used only to log builds that take longer than 150 ms.
            Stopwatch watch = Stopwatch.StartNew();
            // Passing counts as false skips RefreshViews, which recomputes the count of every
            // view.
            if (counts) RefreshViews();
            // Rank is kept only while the Top 100 view is shown; every other view resets every
            // entry's Rank to zero on each fill.
            if (settings.View != "top100") {
                foreach (LibraryEntry e in library.Entries) e.Rank = 0;
            }
            // The split words only decide the wording of the count line; removing empty parts
            // means a search box holding only spaces gives zero words.
            string[] words = Compat.Split(searchBox.Text.ToLowerInvariant(), ' ', StringSplitOptions.RemoveEmptyEntries);
            List<LibraryEntry> shown = GameSearch.Filter(ViewEntries(settings.View), searchBox.Text, GenreLine);
            // The selected object is captured before Clear, then matched again by Key, because a
            // rescan can replace entries with new objects that have the same Key.
            LibraryEntry keep = gameList.SelectedItem as LibraryEntry;
            gameList.BeginUpdate();
            gameList.Items.Clear();
            foreach (LibraryEntry e in shown) gameList.Items.Add(e);
            LibraryEntry again = keep == null ? null : shown.FirstOrDefault(e => e.Key == keep.Key);
            if (again != null) {
                // selectDelay is stopped both before and after the assignment, so this
                // programmatic selection does not leave the timer running.
                selectDelay.Stop();
                gameList.SelectedItem = again;
                selectDelay.Stop();
                // A Scan makes new entry objects; the open game follows its new one.
                if (entry?.Key == again.Key) { if (ReferenceEquals(currentFor, entry)) currentFor = again; entry = again; }
            }
            gameList.EndUpdate();
            // The empty-library notice depends only on the whole library being empty, not on the
            // filter returning nothing.
            libEmpty.Visible = library.Entries.Count == 0;

            string view = settings.View;
            // The link is shown only for these five views; the default text below is still set for
            // hidden views.
            programsLink.Visible = view == "cat:apps" || view == "cat:demo" || view == "cat:pd" || view == "new" || view == "newdemos";
            switch (view) {
            case "new":
            case "newdemos":
                DateTime fetched = NewReleases.Fetched(settings);
                // A fetch year of 2000 or earlier is treated as never fetched; otherwise a suffix
                // such as "(last 5 Mar 14:07)" is added in the current culture.
                programsLink.Text = "Check now  ·  My sites…" + (fetched.Year <= 2000 ? "" : string.Format("   (last {0:d MMM HH:mm})", fetched));
                break;
            case "cat:demo":
                programsLink.Text = "Get demos: classics, and every Amiga demo on Pouët ...";
                break;
            case "cat:pd":
                programsLink.Text = "Get PD games: amigapd.com (260 Assassins disks), MegaBall, Deluxe Galaga ...";
                break;
            default:
                programsLink.Text = "Get programs: Workbench, ProTracker, OctaMED, AMOS ...";
                break;
            }
            if (view == "new" || view == "newdemos") {
                programsLink.Links.Clear();
                // The two link regions start at index 0 and at the index of "My sites"; their
                // LinkData strings "check" and "sites" are what ProgramsLinkClicked compares
                // against.
                programsLink.Links.Add(0, "Check now".Length, "check");
                programsLink.Links.Add(programsLink.Text.IndexOf("My sites", StringComparison.Ordinal), "My sites…".Length, "sites");
                // Each site uses its Name if that is non-empty, otherwise the host of its Url; a
                // null or empty site list adds nothing.
                string own = settings.NewsSites?.Count > 0
                    ? " and " + string.Join(", ", settings.NewsSites.Select(x => x.Name.Length > 0 ? x.Name : NewsFeeds.HostOf(x.Url)).ToArray())
                    : "";
                newsTips.SetToolTip(programsLink, "Looks at itch.io, Aminet, Indie Retro News, Pouët, amigapd.com" + own + ".  My sites: add your own news sites.");
            } else {
                // For other views the tooltip is cleared, so no text is left over from the news
                // views.
                newsTips.SetToolTip(programsLink, "");
            }
            UpdateScreenBar();

            // The "X of Y" form is used when a view other than "all" is shown or a search word is
            // present; X leaves out Missing entries, so 12 shown with 2 missing in a 500-game
            // library gives "10 of 500 games".
            libCount.Text = settings.View != "all" || words.Length != 0
                ? string.Format("{0} of {1} games", shown.Count(e => !e.Missing), library.Entries.Count)
                : string.Format("{0} games", library.Entries.Count);
            if (settings.View == "top100") {
                DateTime updated = LemonTop.Updated(settings);
                // A Top 100 date is appended only when its year is after 2000.
                if (updated.Year > 2000) libCount.Text += string.Format("  ·  Top 100 from {0:d MMM yyyy}", updated);
            }
            // Each library root that does not exist is listed on its own line, and the count text
            // turns to the Warn colour.
            List<string> gone = settings.LibraryRoots.Where(r => !Directory.Exists(r)).ToList();
            if (gone.Count > 0) libCount.Text += "\n(!) Not found (drive not connected?):\n" + string.Join("\n", gone.ToArray());
            libCount.ForeColor = gone.Count > 0 ? Warn : Text2;
            if (watch.ElapsedMilliseconds > 150)
                Log.Write(string.Format("game list built in {0} ms ({1} games{2})", watch.ElapsedMilliseconds, library.Entries.Count, counts ? ", with every list's count" : ""));
        }

        public bool IsFavourite(LibraryEntry e) {
            // favSet is rebuilt whenever the Favorites count differs from the count at the last
            // build; lookups use the TitleKey of the title.
            if (favCount != settings.Favorites.Count) {
                favSet = new HashSet<string>(settings.Favorites);
                favCount = settings.Favorites.Count;
            }
            return favSet.Contains(LibraryEntry.TitleKey(e.Title));
        }

        public void ToggleFavourite(LibraryEntry e) {
            // Missing entries cannot be toggled.
            if (e.Missing) return;
            string key = LibraryEntry.TitleKey(e.Title);
            // Remove returns true when the key was present, so a present key is removed and an
            // absent key is added.
            bool added = !settings.Favorites.Remove(key);
            if (added) settings.Favorites.Add(key);
            settings.Save();
            SetStatus(added ? "★  " + e.Title + " is now a favourite." : e.Title + " is no longer a favourite.", Text2);
            // In the favourites view the list contents change, so it is refilled; elsewhere only
            // the counts are refreshed and the list is repainted.
            if (settings.View == "fav") {
                FillList(true);
                return;
            }
            RefreshViews();
            gameList.Invalidate();
        }

        // Adds the time since the last start to the game's total; very short or day-long runs are ignored.
        void CountPlayTime() {
            // playKey is cleared before any check, so a second call cannot add the same run twice;
            // an empty key means no game is being timed.
            string key = playKey;
            playKey = "";
            if (key.Length == 0) return;
            long seconds = (long)(DateTime.Now - playStart).TotalSeconds;
            // Runs under 5 seconds or over 86400 seconds (one day) are dropped: 4 s adds nothing,
            // while 3600 s is added.
            if (seconds < 5 || seconds > 86400) return;
            if (settings.PlaySeconds == null) settings.PlaySeconds = new Dictionary<string, long>();
            long before;
            // A missing key leaves before at 0, so the first run stores just its own seconds.
            settings.PlaySeconds.TryGetValue(key, out before);
            settings.PlaySeconds[key] = before + seconds;
            settings.Save();
        }

        void RecordPlayed(string title) {
            // The previous game's time is counted before playKey and playStart are overwritten for
            // this title.
            CountPlayTime();
            playKey = LibraryEntry.TitleKey(title);
            playStart = DateTime.Now;
            // The last start is stored under the title key in the invariant "yyyy-MM-dd HH:mm"
            // form.
            settings.Played[LibraryEntry.TitleKey(title)] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            settings.Save();
        }

        /// <summary>
        /// The loaded entry's title is preferred, then the game's; the result is null when neither
        /// is set.
        /// </summary>
        string RatedTitle => entry?.Title ?? game?.Title;

        void ShowRating() {
            string title = RatedTitle;
            rateRow.Visible = title != null;
            if (title == null) return;
            int stars = settings.RatingOf(title);
            // Stars below the rating are filled: a rating of 3 shows ★★★☆☆.
            for (int i = 0; i < 5; i++) rateStars[i].Text = i < stars ? "★" : "☆";
            string notes = settings.NotesOf(title);
            // Only the first line of the notes is shown; a line over 48 characters is cut to 46
            // characters plus an ellipsis.
            string first = notes.Split('\n')[0].Trim();
            notesLink.Text = notes.Length == 0 ? "Add notes…" : "Notes: " + (first.Length > 48 ? first.Substring(0, 46) + "…" : first);
        }

        // Clicking the current rating again clears it.
        void RateSelected(int stars) {
            string title = RatedTitle;
            if (title == null) return;
            string key = LibraryEntry.TitleKey(title);
            if (settings.Ratings == null) settings.Ratings = new Dictionary<string, int>();
            // Picking the stars the title already has removes its rating.
            if (settings.RatingOf(title) == stars) settings.Ratings.Remove(key);
            else settings.Ratings[key] = stars;
            settings.Save();
            ShowRating();
            // Refill the list in the rated view, where the change affects which games are shown;
            // otherwise refresh only the counts.
            if (settings.View == "rated") {
                FillList(true);
                return;
            }
            RefreshViews();
        }

        void EditNotes(string title = null) {
            if (title == null) title = RatedTitle;
            if (title == null) return;
            using (var form = new NotesForm(settings, title)) {
                // If the dialog is cancelled, nothing is refreshed.
                if (form.ShowDialog(DialogOwner) != DialogResult.OK) return;
                ShowRating();
                if (settings.View == "rated") {
                    FillList(true);
                    return;
                }
                RefreshViews();
            }
        }

        void ShowLookMenu() {
            var menu = new ContextMenuStrip();
            foreach (var look in Ui.All) {
                string key = look.Key;
                // key is copied into a local, so each click handler captures its own look.
                var item = new ToolStripMenuItem(look.Name) { Checked = Ui.Current == key };
                item.Click += (_, __) => SwitchLook(key);
                menu.Items.Add(item);
            }
            // Disposed once closed, after a clicked item has run.
            menu.Closed += (_, __) => BeginInvoke((Action)menu.Dispose);
            // The menu opens just below the look button's left edge.
            menu.Show(lookButton, new Point(0, lookButton.Height));
        }

        // A new look needs a restart; while a game runs it waits for the next start.
        void SwitchLook(string key) {
            // Choosing the current look still goes ahead when DesktopChanged reports a change.
            if (key == Ui.Current && !Ui.DesktopChanged()) return;
            settings.LauncherLook = key;
            settings.Save();
            // While a session is running, the setting is saved but no restart happens.
            if (session?.Running ?? false) {
                SetStatus("The new look is used when the game is closed and the launcher starts again.", Text2);
                return;
            }
            Log.Write("look: " + key + " - restarting");
            Application.Restart();
        }

        // The link under the list: check for new releases and my news sites, or the catalogue of
        // programs, demos or PD games with its extra source.
        async void ProgramsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            if (settings.View == "new" || settings.View == "newdemos") {
                // These strings match the LinkData set on the two link regions in FillList.
                if (e.Link.LinkData as string == "check") await CheckNewReleases(false);
                else if (e.Link.LinkData as string == "sites") BrowseNewsSitesAsync();
                return;
            }
            // Any view other than demos or PD opens the Programs catalogue, which has no extra
            // source; demos and PD get a label and a browse function for their extra source.
            CatalogGroup group = settings.View == "cat:demo" ? CatalogGroup.Demos : settings.View == "cat:pd" ? CatalogGroup.PdGames : CatalogGroup.Programs;
            (string, Func<bool>)? more = group == CatalogGroup.Demos ? ("Every Amiga demo on Pouët…", BrowsePouet)
                : group == CatalogGroup.PdGames ? ("amigapd.com: the Assassins disks…", BrowseAmigaPd) : null;
            using (var f = new ProgramsForm(group, library.Entries, OpenUrl, AppSettings.IsWorkbench(settings.WorkbenchFolder), more)) {
                // Confirming the dialog starts a rescan so that newly added items appear.
                if (f.ShowDialog(DialogOwner) == DialogResult.OK) await Rescan(true);
            }
        }

        void ShowStats() {
            using (var form = new StatsForm(settings, library.Entries)) {
                // A game chosen in the statistics window is shown and loaded.
                if (form.ShowDialog(DialogOwner) == DialogResult.OK && form.Chosen != null) ShowGame(form.Chosen);
            }
        }

        // Puts the window back where it was, if that place is still on a screen.
        void RestoreWindow() {
            // Only four integers, as written by RememberWindow, are accepted; anything else keeps
            // the default placement.
            string[] parts = (settings.WindowBounds ?? "").Split(',');
            if (parts.Length != 4 || !parts.All(x => int.TryParse(x, out _))) return;
            var r = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
            // A screen qualifies if its working area overlaps the rectangle by at least 300 pixels
            // of width, or by the full width for narrower windows; an 800-pixel window with 200
            // pixels on screen is rejected.
            Screen screen = Screen.AllScreens.FirstOrDefault(sc =>
                sc.WorkingArea.IntersectsWith(r) && Rectangle.Intersect(sc.WorkingArea, r).Width >= Math.Min(300, r.Width));
            if (screen == null || r.Width < MinimumSize.Width || r.Height < MinimumSize.Height) return;
            StartPosition = FormStartPosition.Manual;
            Rectangle area = screen.WorkingArea;
            // A rectangle that fits entirely is used as it is; otherwise it moves to the area's
            // corner and is clipped, so 1200x800 on a 1024x768 area becomes 1024x768 at the
            // origin.
            Bounds = Rectangle.Intersect(r, area).Size == r.Size
                ? r
                : new Rectangle(area.Location, new Size(Math.Min(r.Width, area.Width), Math.Min(r.Height, area.Height)));
            WindowState = settings.WindowMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
        }

        void RememberWindow() {
            try {
                // RestoreBounds gives the normal-state size when the window is maximized or
                // minimized.
                Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // Empty sizes are not stored; any exception while saving is ignored.
                if (b.Width <= 0 || b.Height <= 0) return;
                settings.WindowBounds = string.Format("{0},{1},{2},{3}", b.X, b.Y, b.Width, b.Height);
                settings.WindowMaximized = WindowState == FormWindowState.Maximized;
                settings.Save();
            } catch {
            }
        }

        public void ShowGame(LibraryEntry e) {
            int index = gameList.Items.IndexOf(e);
            // A game that is not in the current list switches the view to "all" and clears the
            // search, then the list is searched again.
            if (index < 0) {
                settings.View = "all";
                searchBox.Text = "";
                FillList(true);
                index = gameList.Items.IndexOf(e);
            }
            if (index >= 0) {
                gameList.SelectedIndex = index;
                selectDelay.Stop();
            }
            // The away panel is closed before the game is loaded.
            if (awayPanel.Visible) HideAway();
            LoadEntry(e, false);
        }

        // Copies the game's saves to the backup folder in the background.
        void BackUpAfterGame() {
            // Nothing is backed up without a backup folder or a current game.
            if (string.IsNullOrEmpty(settings.BackupFolder) || current == null) return;
            string work = current.WorkDir;
            // CD games pass an empty files folder, so only the work folder is used.
            string files = game?.Kind == GameKind.CD ? "" : current.FilesDir;
            // The values are read now on the UI thread, because playStart and current can change
            // while the task runs.
            DateTime started = playStart;
            TaskEx.Run(() => {
                int n = SaveBackup.AfterGame(settings, work, files, started);
                try {
                    // The result is posted back to the UI thread; if that fails, for example
                    // because the window is already gone, the error is ignored.
                    BeginInvoke(new Action(() => {
                        settings.Save();
                        if (n > 0) SetStatus(string.Format("Saves backed up ({0} {1}).", n, n == 1 ? "file" : "files"), Text2);
                    }));
                } catch {
                }
            });
        }

        // Cached: the check runs for every entry on every filter.
        static bool IsSystem(LibraryEntry e, string system) {
            if (e.Missing) return false;
            // The cache key joins system, Key and Title; Missing entries return false and are
            // never cached.
            string key = system + "|" + e.Key + "|" + e.Title;
            bool known;
            lock (systemOf) {
                if (systemOf.TryGetValue(key, out known)) return known;
            }
            // The check runs outside the lock, so two threads may compute the same key, and both
            // store the same result.
            bool result = IsSystemNow(e, system);
            lock (systemOf) {
                systemOf[key] = result;
            }
            return result;
        }

        static bool IsSystemNow(LibraryEntry e, string system) {
            // For CD entries, a match needs any source that is a CD file whose detected system
            // equals the one asked for.
            if (e.Kind == EntryKind.CD)
                return e.Sources.Any(f => CdImage.IsCdFile(f) && CdImage.SystemOf(f) == system);
            // Other entries match when the system appears as a whole word, case-insensitively, in
            // the title or in a source file name, so "cd32" matches "Game (CD32).adf" but not
            // "cd320".
            return Regex.IsMatch(e.Title + " " + string.Join(" ", e.Sources.Select(Path.GetFileName).ToArray()),
                "(?<![A-Za-z0-9])" + system + "(?![A-Za-z0-9])", RegexOptions.IgnoreCase);
        }

        public List<ViewItem> ViewList() {
            List<LibraryEntry> all = library.Entries;
            // The three online views get Count -1, because their contents are not counted here.
            var list = new List<ViewItem> {
                new ViewItem { Key = "all", Name = "All games", Count = all.Count },
                new ViewItem { Key = "fav", Name = "★ Favourites", Count = all.Count(IsFavourite) },
                new ViewItem { Key = "recent", Name = "Recently played", Count = ViewEntries("recent").Count },
                new ViewItem { Key = "rated", Name = "★ Top rated by me", Count = ViewEntries("rated").Count },
                new ViewItem { Key = "never", Name = "Never started", Count = ViewEntries("never").Count },
                new ViewItem { Key = "top100", Name = "Lemon Amiga Top 100", Count = -1 },
                new ViewItem { Key = "new", Name = "New games", Count = -1 },
                new ViewItem { Key = "newdemos", Name = "New demos", Count = -1 },
            };
            // Categories with no games are left out.
            void AddIfAny(string key, string name) {
                int n = ViewEntries(key).Count;
                if (n > 0) list.Add(new ViewItem { Key = key, Name = name, Count = n });
            }
            // One genre view is added for each genre that has at least one game.
            foreach (string g in GameMeta.AllGenres) AddIfAny("genre:" + g, g);
            AddIfAny("cat:2p", "Two players");
            AddIfAny("cat:coop", "Co-op");
            AddIfAny("cat:aga", "AGA / A1200");
            AddIfAny("cat:cd32", "CD32");
            AddIfAny("cat:cdtv", "CDTV");
            AddIfAny("cat:whd", "WHDLoad");
            AddIfAny("cat:floppy", "Floppy disks");
            AddIfAny("cat:hd", "Hard disk");
            AddIfAny("cat:80s", "1980s");
            AddIfAny("cat:90s", "1990s");
            AddIfAny("cat:manual", "With manual");
            // Demos, PD games and Programs are always listed, even when empty, so their catalogue
            // link can still be reached.
            list.Add(new ViewItem { Key = "cat:demo", Name = "Demos", Count = ViewEntries("cat:demo").Count });
            list.Add(new ViewItem { Key = "cat:pd", Name = "PD games", Count = ViewEntries("cat:pd").Count });
            list.Add(new ViewItem { Key = "cat:apps", Name = "Programs", Count = ViewEntries("cat:apps").Count });
            AddIfAny("cat:nogenre", "Not sorted yet");
            return list;
        }
    }
}
