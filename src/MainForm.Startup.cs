/*
 * Starts the launcher's main window and handles the game list's right-click menu. When the window
 * is shown, it loads and lists the saved library index first. It then awaits a rescan before
 * dealing with new releases, tool setup, the initial source, download watching and Big Picture or
 * attract mode, and finishes with the update, category and weekly whdload.de checks. Menu handlers
 * act on the list's selected LibraryEntry, and the menu's Opening handler shows or hides items for
 * that entry and the current view. Adding folders, choosing copies and fetching releases each end
 * in a rescan or list refresh, so the list follows the new data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace AmigaWinLauncher
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Listing the saved index before the awaited Rescan puts games on screen without waiting
        /// for a folder scan; Rescan is told whether that index had any entries.
        /// </summary>
        async void MainFormShown(object sender, EventArgs e)
        {
            library = LibraryIndex.Load(settings);
            FillList(true);
            // Elapsed time runs from the process start, so a window shown 1.234 s after launch
            // logs "1.2 s".
            Log.Write(string.Format("window shown {0:0.0} s after start, {1} games listed", (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds, library.Entries.Count));
            LoadFolderPlaylist();
            LoadSetupHints();
            StartPadNavigation();
            if (!GameMeta.Ready) PreloadMeta();

            await Rescan(library.Entries.Count > 0);
            // The quiet check reports nothing in the status bar, not even a failure, and runs only
            // when art downloads are on and NewReleases.Due says a check is due.
            if (settings.DownloadArt && NewReleases.Due(settings))
                CheckNewReleases(quiet: true);
            // Setup is offered when either the WinUAE executable or WHDLoad is missing, unless the
            // user has dismissed it; the warning below is still shown whenever WinUAE is absent
            // after this point.
            if (!File.Exists(settings.WinUaePath) || !ToolSetup.WhdLoadReady(settings))
                if (!settings.SetupDismissed) RunSetup();   // first run: guided download, see ToolSetup
            if (!File.Exists(settings.WinUaePath))
                SetStatus("WinUAE is not installed yet - open Settings -> Download tools...", Warn);
            if (initial != null) LoadSource(initial);
            StartDownloadWatch();
            CatchUpDownloads();

            // The first game is selected only when no initial source was given and no entry is
            // current, so an earlier selection is not overwritten.
            if (initial == null && entry == null && gameList.Items.Count > 0)
                gameList.SelectedIndex = 0;

            PickUpSavedLemonPage();

            // Arcade-cabinet mode: start docked into the console UI every time
            // it starts, if the user asked for that (Settings → Start in Big
            // Picture mode). --big-picture forces it on for a shortcut that can
            // pass arguments, leaving the saved setting alone.
            if (settings.StartBigPicture || BigPictureArg || AttractArg) OpenBigPicture();

            // Cabinet-mode demo loop: hand off to the attract screen once the
            // cabinet UI is up.
            if (AttractArg) bigPicture?.StartAttract();

            // CheckForUpdate is not awaited, so it runs alongside the category fill; the
            // whdload.de sweep starts only after the categories are in, and any exception it
            // throws is logged instead of escaping this async void handler.
            CheckForUpdate();
            await FillCategories();
            // The weekly whdload.de check.
            try { await SweepWhdInstalls(); }
            catch (Exception ex) { Log.Write("whdload.de weekly check: " + ex.Message); }
        }

        // ----------------------------------------------------------------- UI

        void StartWhenReadyItem_Click(object sender, EventArgs e)
        {
            StartWhenReady();
        }

        void FavouriteToggleItem_Click(object sender, EventArgs e)
        {
            // A selection that is not a LibraryEntry, or no selection at all, gives null and the
            // click does nothing.
            LibraryEntry pick = gameList.SelectedItem as LibraryEntry;
            if (pick != null) ToggleFavourite(pick);
        }

        async void TopUpdateItem_Click(object sender, EventArgs e)
        {
            await UpdateLemonTop();
        }

        void TopImportItem_Click(object sender, EventArgs e)
        {
            ImportLemonPage();
        }

        void TopPageItem_Click(object sender, EventArgs e)
        {
            LibraryEntry pick = gameList.SelectedItem as LibraryEntry;
            if (pick != null && pick.WebPage.Length > 0) OpenUrl(pick.WebPage);
        }
        /// <summary>
        /// Runs each time the menu opens, so item visibility and the favourite label always match
        /// the entry selected at that moment.
        /// </summary>
        void GameItemMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            LibraryEntry pick = gameList.SelectedItem as LibraryEntry;
            // Favourites can be toggled only for games present on disk.
            favouriteToggleItem.Visible = pick != null && !pick.Missing;
            if (pick != null) favouriteToggleItem.Text = IsFavourite(pick) ? "★  Remove from favourites" : "☆  Add to favourites";
            // The chained assignment shows or hides both Top 100 items together, and only in the
            // "top100" view.
            topUpdateItem.Visible = topImportItem.Visible = settings.View == "top100";
            topPageItem.Visible = pick != null && pick.WebPage.Length > 0;
        }

        void EditNotesItem_Click(object sender, EventArgs e)
        {
            LibraryEntry pick = gameList.SelectedItem as LibraryEntry;
            if (pick != null && !pick.Missing) EditNotes(pick.Title);
        }

        void FixArtMatchItem_Click(object sender, EventArgs e)
        {
            FixArtMatch();
        }

        void FileLocationItem_Click(object sender, EventArgs e)
        {
            LibraryEntry pick = gameList.SelectedItem as LibraryEntry;
            // explorer.exe with /select opens the folder and highlights the first source file; the
            // quotes keep paths with spaces in one argument.
            if (pick != null && pick.Sources.Count > 0)
                Process.Start("explorer.exe", "/select,\"" + pick.Sources[0] + "\"");
        }
        void RemoveEntryItem_Click(object sender, EventArgs e)
        {
            RemoveEntry();
        }

        /// <summary>
        /// Created in BuildListMenu and read by GameItemMenu_Opening, so BuildListMenu must run
        /// before the menu can open.
        /// </summary>
        ToolStripMenuItem favouriteToggleItem, topUpdateItem, topImportItem, topPageItem;

        // The right-click menu of the game list; the Top 100 items show only in that view.
        ContextMenuStrip BuildListMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("►  Play", null, StartWhenReadyItem_Click);
            favouriteToggleItem = new ToolStripMenuItem("☆  Add to favourites", null, FavouriteToggleItem_Click);
            menu.Items.Add(favouriteToggleItem);
            menu.Items.Add("My rating and notes…", null, EditNotesItem_Click);
            menu.Items.Add("Wrong pictures? Find the right game…", null, FixArtMatchItem_Click);
            menu.Items.Add("Show the file", null, FileLocationItem_Click);
            menu.Items.Add("Remove from the library", null, RemoveEntryItem_Click);
            topUpdateItem = new ToolStripMenuItem("Update the Top 100 now", null, TopUpdateItem_Click);
            topImportItem = new ToolStripMenuItem("Import a saved Top 100 page…", null, TopImportItem_Click);
            topPageItem = new ToolStripMenuItem("Open its Lemon Amiga page", null, TopPageItem_Click);
            menu.Items.AddRange(new ToolStripItem[] { topUpdateItem, topImportItem, topPageItem });
            menu.Opening += GameItemMenu_Opening;
            return menu;
        }

        /// <summary>
        /// Handles an entry that is not in the library: "new:get" runs a release check that reports
        /// in the status bar, a release with a download link is fetched and then located in the
        /// list, a release without one opens its page, "lemon:get" updates the Top 100, and any
        /// other entry with a web page opens that page.
        /// </summary>
        async void ActivateMissing(LibraryEntry e)
        {
            if (e.Key == "new:get")
            {
                await CheckNewReleases(quiet: false);
                return;
            }
            if (e.Release != null)
            {
                NewReleases.Item it = e.Release;
                if (it.Download.Length > 0)
                {
                    SetStatus("Downloading " + it.Title + " from " + it.Source + "...", Text2);
                    try
                    {
                        // The download is followed by a rescan and a Big Picture reload so that
                        // GoToDownloaded can find the new folder in both lists.
                        string folder = await NewReleases.DownloadAsync(settings, it);
                        await Rescan(true);
                        if (bigPicture != null) bigPicture.Reload();
                        GoToDownloaded(folder, it.Title);
                    }
                    catch (Exception ex) { SetStatus(it.Title + " could not be downloaded: " + ex.Message, Warn); }
                }
                else
                {
                    OpenUrl(it.Page);
                    // For itch.io, a Price of "Free" appends " (free)", a price such as "$3"
                    // appends " ($3)", and an empty price appends nothing; the advice depends on
                    // whether the Downloads folder is watched.
                    SetStatus(it.Source == "itch.io"
                        ? it.Title + " opens on itch.io" + (it.Price == "Free" ? " (free)" : it.Price.Length > 0 ? " (" + it.Price + ")" : "") + ". " + (settings.WatchDownloads ? "Download it there - the launcher adds it from your Downloads folder by itself." : "Download it there, then drop the file onto the launcher.")
                        : it.Title + ": opening the " + it.Source + " page.", Text2);
                }
            }
            else if (e.Key == "lemon:get")
            {
                await UpdateLemonTop();
            }
            else if (e.WebPage.Length > 0)
            {
                SetStatus(e.Title + " is not in your library - opening its Lemon Amiga page.", Text2);
                OpenUrl(e.WebPage);
            }
        }

        async void AddFolder()
        {
            using (var dlg = new FolderBrowserDialog { Description = "Choose a folder with Amiga games (sub-folders are included)" })
            {
                if (dlg.ShowDialog(DialogOwner) == DialogResult.OK) await AddRoot(dlg.SelectedPath);
            }
        }

        async Task AddRoot(string dir)
        {
            // Roots are compared case-insensitively, so a folder already added in other letter
            // case is not stored twice; the settings are saved only when a root is added, but the
            // rescan always runs.
            if (!settings.LibraryRoots.Any(r => r.Equals(dir, StringComparison.OrdinalIgnoreCase)))
            {
                settings.LibraryRoots.Add(dir); settings.Save();
            }
            await Rescan(false);
        }

        async void AskCopies(bool all)
        {
            // With all false, only conflicts not yet resolved are offered; an empty list returns
            // without showing anything.
            List<CopyConflict> list = library.Conflicts.Where(c => all || !c.Resolved).ToList();
            if (list.Count == 0) return;
            if (session != null && session.Running) return;   // let the game finish first
            using (var m = new CopiesForm(settings, list))
            {
                if (m.ShowDialog(DialogOwner) != DialogResult.OK) return;
                await Rescan(true);    // listing and saved data follow the new choice immediately
                SetStatus("Copies chosen - each game is listed once, the other copies are left where they are.", Go);
            }
        }

        async Task CheckForUpdate()
        {
            // Settings are saved after the check, and the link text reads settings.LatestVersion.
            bool newer = await UpdateCheck.RunAsync(settings, false);
            settings.Save();
            updateLink.Visible = newer;
            if (newer) updateLink.Text = "Version " + settings.LatestVersion + " is out - get it on itch.io";
        }

        public async Task CheckNewReleases(bool quiet)
        {
            // checkingNew keeps refreshes from overlapping: a call made while one is running
            // returns at once and shows nothing, and finally clears the flag even when the refresh
            // throws.
            if (checkingNew) return;
            checkingNew = true;
            if (!quiet) SetStatus("Looking for new Amiga games and demos (itch.io, Aminet, Indie Retro News, Pouët)...", Text2);
            try
            {
                int n = await NewReleases.RefreshAsync(settings);
                if (!quiet) SetStatus(string.Format("New releases updated: {0} games and demos.", n), Go);
                // The list is refilled in full only when one of the new-release views is showing;
                // other views just refresh.
                if (settings.View == "new" || settings.View == "newdemos") FillList(true); else RefreshViews();
                bigPicture?.Reload();
            }
            catch (Exception ex) { if (!quiet) SetStatus("New releases could not be checked: " + ex.Message, Warn); }
            finally { checkingNew = false; }
        }
    }
}
