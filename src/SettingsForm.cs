/*
 * Builds a modal, four-page settings dialog around one shared AppSettings object. The constructor
 * creates the pages with NewPage and fills them using Row, CheckBoxes and hand-built rows, each
 * claiming its row index from RowCount++. It seeds every control from the settings object. The
 * Save handler copies the control values back and returns OK. Back up now, Teach, Pad buttons and
 * Download tools write into the same object immediately, so those changes stay even when the
 * dialog is cancelled. The tab buttons call ShowPage, which toggles page visibility, and ShowRoms
 * rewrites the ROM and Workbench status line whenever the ROM or Workbench box changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace AmigaWinLauncher
{
    /// <summary>Settings dialog.</summary>
    sealed class SettingsForm : Form
    {
        /// <summary>
        /// The caller's settings object. The Save handler and several action buttons write into it
        /// directly instead of into a copy held by the form.
        /// </summary>
        private readonly AppSettings s;
        /// <summary>
        /// Path boxes filled by Row. Save trims their text and stores it, and Auto-detect and
        /// Download tools also rewrite uae, rom and wb while the dialog is open.
        /// </summary>
        private readonly TextBox uae = new TextBox();
        private readonly TextBox rom = new TextBox();
        private readonly TextBox wb = new TextBox();
        private readonly TextBox lib = new TextBox();
        private readonly TextBox mus = new TextBox();
        /// <summary>
        /// Status line under the path rows. ShowRoms writes it, and Auto-detect overwrites it with
        /// a "searching" note while its scan runs.
        /// </summary>
        private readonly Label romInfo = new Label();
        private readonly ListBox roots = new ListBox();
        /// <summary>
        /// Each checkbox gets its caption, initial state and wrapped size later in the constructor.
        /// The field only exists so that Save can read Checked back.
        /// </summary>
        private readonly CheckBox art = new CheckBox();
        private readonly CheckBox watch = new CheckBox();
        private readonly CheckBox docs = new CheckBox();
        private readonly CheckBox music = new CheckBox();
        private readonly CheckBox padKeys = new CheckBox();
        private readonly CheckBox bigPic = new CheckBox();
        private readonly CheckBox showKeys = new CheckBox();
        private readonly CheckBox bpShots = new CheckBox();
        private readonly CheckBox autoShots = new CheckBox();
        private readonly CheckBox bpVideo = new CheckBox();
        private readonly CheckBox bpFx = new CheckBox();
        private readonly CheckBox autoPress = new CheckBox();
        private readonly CheckBox pauseBg = new CheckBox();
        private readonly CheckBox attractIdle = new CheckBox();
        /// <summary>
        /// Items are added in the same order as BpTheme.All and Ui.All, so SelectedIndex maps
        /// straight back to an array element on Save.
        /// </summary>
        private readonly ComboBox themeBox = new ComboBox();
        private readonly ComboBox lookBox = new ComboBox();
        private readonly TextBox watchDir = new TextBox();
        private readonly TextBox backupDir = new TextBox();
        private readonly CheckBox updates = new CheckBox();
        private readonly CheckBox bootFloppy = new CheckBox();
        private readonly CheckBox bootCd = new CheckBox();
        private readonly CheckBox whdUpdates = new CheckBox();
        private readonly CheckBox whdAuto = new CheckBox();
        /// <summary>
        /// Pages in creation order. The list index is the tab order, the ShowPage argument and the
        /// matching index into tabButtons.
        /// </summary>
        private readonly List<(string Name, TableLayoutPanel Page)> pages = new List<(string, TableLayoutPanel)>();

        public SettingsForm(AppSettings settings)
        {
            s = settings;
            Text = "AmigaWin Launcher — Settings";
            BackColor = Ui.Blue; ForeColor = Ui.White; Font = UiFont.Text(9.75f); Cursor = AmigaUi.Pointer;
            ClientSize = new Size(820, 600); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            // NewPage adds each page to Controls before the tab bar and the button panel. WinForms
            // docks the last-added controls first, so the Top and Bottom bars take their strips
            // and the Fill pages get the space left between them.
            var foldersPage = NewPage("Folders"); var gamesPage = NewPage("Games && pad"); var lookPage = NewPage("Look && Big Picture"); var onlinePage = NewPage("Online && backups");

            var t = foldersPage;
            // Only the program row uses a file picker, with this filter list. The other rows
            // browse for folders and pass no filter.
            Row(t, "WinUAE program", uae, s.WinUaePath, true, "winuae64.exe;winuae.exe;winuae*.exe");
            Row(t, "Kickstart ROM folder", rom, s.RomFolder, false, null);
            Row(t, "Workbench + WHDLoad", wb, s.WorkbenchFolder, false, null);
            Row(t, "Game library", lib, s.LibraryFolder, false, null);
            // The box shows the resolved music folder. Save stores an empty string when the box
            // still names the default Music folder under AppDir.
            Row(t, "Music folder", mus, MusicFolder.Dir(s), false, null);

            // RowCount++ returns the current count as the new row index and grows the table by
            // one. For example, after the five Row calls above RowCount is 5, so romInfo lands in
            // row 5 and the count becomes 6.
            int romInfoRow = foldersPage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            romInfo.AutoSize = true; romInfo.MaximumSize = new Size(700, 0); romInfo.ForeColor = Ui.Grey;
            romInfo.Margin = new Padding(3, 12, 3, 3);
            // Spanning all three columns lets the wrapped status text use the full width, up to
            // its 700 px maximum.
            t.Controls.Add(romInfo, 0, romInfoRow); t.SetColumnSpan(romInfo, 3);
            // Both boxes feed ShowRoms, because the status reports ROMs and the Workbench folder.
            // Each keystroke rescans the ROM folder, and the direct call fills the label before
            // the first display.
            rom.TextChanged += (_, __) => ShowRoms();
            wb.TextChanged += (_, __) => ShowRoms();
            ShowRoms();

            int rootsRow = foldersPage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = "Library folders", AutoSize = true, Margin = new Padding(3, 14, 3, 3), ForeColor = Ui.Grey }, 0, rootsRow);
            roots.Items.AddRange(s.LibraryRoots.ToArray());
            // With IntegralHeight off, the list keeps the 96 px height instead of snapping to a
            // whole number of items.
            roots.Dock = DockStyle.Fill; roots.Height = 96; roots.IntegralHeight = false;
            roots.BackColor = Ui.DarkBlue; roots.ForeColor = Ui.White; roots.BorderStyle = BorderStyle.FixedSingle;
            roots.Margin = new Padding(3, 12, 3, 3);
            t.Controls.Add(roots, 1, rootsRow);
            var rp = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(0, 9, 0, 0) };
            var add = Btn("Add…", Ui.Blue); add.Width = 84;
            // A chosen folder is added only if the list does not already hold that exact string.
            // Cancelling the picker leaves the list unchanged.
            add.Click += (_, __) => { using var d = new FolderBrowserDialog(); if (d.ShowDialog(this) == DialogResult.OK && !roots.Items.Contains(d.SelectedPath)) roots.Items.Add(d.SelectedPath); };
            var rem = Btn("Remove", Ui.Blue); rem.Width = 84;
            // Does nothing when no item is selected.
            rem.Click += (_, __) => { if (roots.SelectedItem != null) roots.Items.Remove(roots.SelectedItem); };
            rp.Controls.AddRange(new Control[] { add, rem });
            t.Controls.Add(rp, 2, rootsRow);
            int watchRow = foldersPage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            watch.Text = "Add games I download automatically"; watch.Checked = s.WatchDownloads; watch.AutoSize = true;
            watch.Margin = new Padding(3, 12, 3, 3);
            t.Controls.Add(watch, 0, watchRow);
            watchDir.Text = s.WatchFolder; watchDir.Dock = DockStyle.Fill; watchDir.BackColor = Ui.DarkBlue; watchDir.ForeColor = Ui.White;
            watchDir.BorderStyle = BorderStyle.FixedSingle; watchDir.Margin = new Padding(3, 10, 3, 3);
            t.Controls.Add(watchDir, 1, watchRow);
            var dlBtn = Btn("Browse…", Ui.Blue); dlBtn.Width = 84;
            // The picker opens at the current box text and writes back only on OK.
            dlBtn.Click += (_, __) => { var d = new FolderBrowserDialog { SelectedPath = watchDir.Text }; using (d) if (d.ShowDialog(this) == DialogResult.OK) watchDir.Text = d.SelectedPath; };
            t.Controls.Add(dlBtn, 2, watchRow);
            t = onlinePage;
            int artRow = onlinePage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Placed in column 1 and spanned across two columns, matching the layout CheckBoxes
            // uses, so the caption column stays empty.
            art.Text = "Download box art and screenshots from OpenRetro.org (openretro.org game database)"; art.Checked = s.DownloadArt; art.AutoSize = true; art.Margin = new Padding(3, 10, 3, 3);
            t.Controls.Add(art, 1, artRow);
            t.SetColumnSpan(art, 2);
            // Each tuple becomes its own row, appended after the art checkbox on the online page.
            CheckBoxes(onlinePage, (docs, "Download game manuals, code wheels and hint books (OpenRetro.org)", s.DownloadDocs), (whdUpdates, "WHDLoad games: look on whdload.de for a newer install of the game (an orange \"Update available\" button under the game, ⬆ in the list; only the install is downloaded, never game data)", s.CheckWhdUpdates));
            CheckBoxes(gamesPage, (music, "Play the game's own music while it is selected", s.MusicOn),
                       (padKeys, "Gamepad shortcuts while playing: hold Back+B = back to the launcher, Back+LB = quick save, Back+RB = quick load, Back+X = screenshot", s.PadShortcuts),
                       (autoShots, "Games with fewer than 4 pictures: take screenshots by themselves while playing (title screen and the game)", s.AutoScreenshots), (autoPress, "After an automatic disk change, press fire (and Return / Space) for the game", s.AutoPressAfterSwap), (bootFloppy, "Floppy games: show the Amiga's \"insert disk\" screen for a few seconds before the disk goes in", s.BootScreenFloppy), (bootCd, "CD32 and CDTV games: play the console's own start-up animation before the disc goes in", s.BootScreenCd), (pauseBg, "Pause the game (and its sound) while its window is not in front or is minimized", s.PauseWhenInactive),
                       (showKeys, "Show the controls (how to get back to the launcher, quick save) when a game starts", s.ShowControls));
            CheckBoxes(lookPage, (bigPic, "Start in Big Picture Mode (full screen, for the gamepad and the TV - F11 or a stick click switches)", s.StartBigPicture),
                       (bpShots, "Big Picture: show the selected game's screenshots", s.BigPictureShots), (bpVideo, "Big Picture: play preview clips (Back+Y / Ctrl+Shift+R in a game records one) and your own videos (Videos folder)", s.BigPictureVideo), (attractIdle, "Big Picture: start the attract mode (a demo of your games) after 3 minutes without input", s.AttractWhenIdle), (bpFx, "Big Picture: Amiga effects (copper bars, stars, Boing Ball, scroller) - switch off on slow PCs", s.BigPictureEffects));
            // The row index comes from lookPage directly, so it does not matter that t still
            // refers to onlinePage here.
            int thRow = lookPage.RowCount++;
            t = lookPage;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = "Big Picture theme", AutoSize = true, Margin = new Padding(3, 12, 3, 3), ForeColor = Ui.Grey }, 0, thRow);
            themeBox.DropDownStyle = ComboBoxStyle.DropDownList; themeBox.Width = 330; themeBox.Margin = new Padding(3, 8, 3, 3);
            // The entry keyed "workbench" gets its own caption, and every other theme is labelled
            // as a title-screen theme. The order follows BpTheme.All.
            foreach (var th in BpTheme.All) themeBox.Items.Add(th.Key == "workbench" ? "Workbench (Amiga demo)" : th.Name + "  (title screen)");
            // If the theme returned by BpTheme.Get is not in BpTheme.All, IndexOf gives -1 and
            // Math.Max falls back to the first entry.
            themeBox.SelectedIndex = Math.Max(0, Array.IndexOf(BpTheme.All, BpTheme.Get(s.BigPictureTheme)));
            t.Controls.Add(themeBox, 1, thRow);
            int lookRow = lookPage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = "Launcher look", AutoSize = true, Margin = new Padding(3, 12, 3, 3), ForeColor = Ui.Grey }, 0, lookRow);
            lookBox.DropDownStyle = ComboBoxStyle.DropDownList; lookBox.Width = 330; lookBox.Margin = new Padding(3, 8, 3, 3);
            foreach (var l in Ui.All) lookBox.Items.Add(l.Name);
            // An unknown or empty LauncherLook key gives FindIndex -1, which is clamped to the
            // first look.
            lookBox.SelectedIndex = Math.Max(0, Array.FindIndex(Ui.All, l => l.Key == s.LauncherLook));
            t.Controls.Add(lookBox, 1, lookRow);
            t = onlinePage;
            int bkRow = onlinePage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = "Back up saves to", AutoSize = true, Margin = new Padding(3, 12, 3, 3), ForeColor = Ui.Grey }, 0, bkRow);
            backupDir.Text = s.BackupFolder; backupDir.Dock = DockStyle.Fill; backupDir.BackColor = Ui.DarkBlue; backupDir.ForeColor = Ui.White;
            backupDir.BorderStyle = BorderStyle.FixedSingle; backupDir.Margin = new Padding(3, 10, 3, 3);
            new ToolTip().SetToolTip(backupDir, "After every game its saves (save disks, save states, WHDLoad saves, options) and your play time, ratings and notes are copied here. Empty = no backups.");
            t.Controls.Add(backupDir, 1, bkRow);
            var bkBrowse = Btn("Browse…", Ui.Blue); bkBrowse.Width = 84;
            bkBrowse.Click += (_, __) => { var d = new FolderBrowserDialog { SelectedPath = backupDir.Text, Description = "Folder for the backups of your saves - for example your Google Drive or OneDrive folder" }; using (d) if (d.ShowDialog(this) == DialogResult.OK) backupDir.Text = d.SelectedPath; };
            t.Controls.Add(bkBrowse, 2, bkRow);
            int bkInfoRow = onlinePage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // A LastBackup year of 2000 or earlier counts as "never backed up". A default DateTime
            // (year 1) therefore prints "No backup made yet."
            var backupInfo = new Label { AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = Ui.Grey, Margin = new Padding(3, 6, 3, 3),
                Text = "Copied after every game, only what changed; nothing in the backup is deleted. " +
                       (s.LastBackup.Year > 2000 ? "Last backup: " + s.LastBackup.ToString("d MMM yyyy HH:mm") + "." : "No backup made yet.") };
            t.Controls.Add(backupInfo, 1, bkInfoRow);
            var bkNow = Btn("Back up now", Ui.Blue);
            // Requires an existing folder. The button is disabled while the copy runs, and the
            // trimmed folder is stored in the settings at once, before Save.
            bkNow.Width = 120; bkNow.Click += async (a, b) => { string to = backupDir.Text.Trim();
                if (to.Length == 0 || !Directory.Exists(to)) { MessageBox.Show(this, "Choose an existing folder first.", "Backup", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                bkNow.Enabled = false; UseWaitCursor = true; s.BackupFolder = to;
                // SaveBackup.Everything runs off the UI thread and returns the number of files
                // copied. The await resumes on the UI thread, so the controls can be touched
                // afterwards.
                int n = await TaskEx.Run(() => SaveBackup.Everything(s));
                UseWaitCursor = false; bkNow.Enabled = true;
                // Reports the target subfolder. For example, a folder of D:\Backup with n = 1
                // shows "1 file copied to D:\Backup\AmigaWin Launcher saves."
                backupInfo.Text = "Backed up: " + n + " " + (n == 1 ? "file" : "files") + " copied to " + Path.Combine(to, "AmigaWin Launcher saves") + "."; }; t.Controls.Add(bkNow, 2, bkInfoRow);
            int updRow = onlinePage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            updates.Text = "Look on itch.io once a day for a newer version of the launcher (shows a link; nothing is installed by itself)";
            updates.Checked = s.CheckUpdates; updates.AutoSize = false; updates.Width = 590;
            // AutoSize is off so the long caption wraps. The height is the text measured wrapped
            // at 560 px, which leaves room for the check glyph inside the 590 px width, plus 6 px.
            updates.Height = TextRenderer.MeasureText(updates.Text, Font, new Size(560, 0), TextFormatFlags.WordBreak).Height + 6;
            updates.TextAlign = System.Drawing.ContentAlignment.TopLeft; updates.CheckAlign = System.Drawing.ContentAlignment.TopLeft; updates.Margin = new Padding(3, 8, 3, 3);
            t.Controls.Add(updates, 1, updRow);
            t.SetColumnSpan(updates, 2);
            int whdRow = onlinePage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = "WHDLoad installs", AutoSize = true, Margin = new Padding(3, 12, 3, 3), ForeColor = Ui.Grey }, 0, whdRow);
            whdAuto.Text = "Keep them up to date automatically (from whdload.de: when a game is shown, and all of them once a week; the old slave is kept as .old)";
            // Narrower than the other checkboxes (470 px, measured at 440) because column 2 of
            // this row holds the Update all button.
            whdAuto.Checked = s.AutoUpdateWhd; whdAuto.AutoSize = false; whdAuto.Width = 470;
            whdAuto.Height = TextRenderer.MeasureText(whdAuto.Text, Font, new Size(440, 0), TextFormatFlags.WordBreak).Height + 6;
            whdAuto.TextAlign = System.Drawing.ContentAlignment.TopLeft; whdAuto.CheckAlign = System.Drawing.ContentAlignment.TopLeft; whdAuto.Margin = new Padding(3, 10, 3, 3);
            t.Controls.Add(whdAuto, 1, whdRow);
            var whdAll = Btn("Update all", Ui.Blue); whdAll.Width = 84;
            t.Controls.Add(whdAll, 2, whdRow);
            int whdInfoRow = onlinePage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var whdInfo = new Label { AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = Ui.Grey, Margin = new Padding(3, 4, 3, 3), Text = "Old installs can stop working with newer WHDLoad versions (e.g. \"error during resload_Patch\"). Only the installs are downloaded, never game data." };
            t.Controls.Add(whdInfo, 1, whdInfoRow);
            t.SetColumnSpan(whdInfo, 2);
            whdAll.Click += async (a, b) => { whdAll.Enabled = false; UseWaitCursor = true;
                // Progress<string> posts each message to the UI thread it was created on, so the
                // label shows live progress. The library index is loaded fresh for each run.
                try { var (total, updated) = await WhdUpdates.UpdateAllAsync(s, LibraryIndex.Load(s).Entries, true, new Progress<string>(p => whdInfo.Text = p));
                    // Lists at most eight updated names and adds an ellipsis beyond that. For
                    // example, 12 updated of 40 prints 8 names and then " …". Any exception is
                    // shown in the label instead of a dialog.
                    whdInfo.Text = updated.Count == 0 ? "All " + total + " WHDLoad installs are up to date." : "Updated " + updated.Count.ToString() + " of " + total.ToString() + " installs: " + string.Join(", ", updated.Take(8).ToArray()) + (updated.Count > 8 ? " …" : "") + ". The old slaves are kept as .old."; } catch (Exception ex) { whdInfo.Text = "whdload.de could not be reached: " + ex.Message; }
                // The cursor and the button are restored on both the success path and the
                // caught-failure path.
                UseWaitCursor = false; whdAll.Enabled = true; };
            t = gamesPage;
            int padHdr = gamesPage.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = "Gamepad", AutoSize = true, Margin = new Padding(3, 14, 3, 3), ForeColor = Ui.Grey }, 0, padHdr);
            // padInfo must be assigned before RefreshPadInfo, which writes its Text.
            padInfo = new Label { AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(3, 14, 3, 3) };
            RefreshPadInfo();
            t.Controls.Add(padInfo, 1, padHdr);
            var padBtns = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Margin = new Padding(0, 9, 0, 0) };
            var padLearn = Btn("Teach…", Ui.Blue); padLearn.Width = 84;
            new ToolTip().SetToolTip(padLearn, "Press each button of your pad once, so the launcher knows which is which");
            // FirstPad returns a negative slot when no pad is connected, and then nothing is
            // opened.
            padLearn.Click += (_, __) => { int slot = PadWatcher.FirstPad(); if (slot < 0) { MessageBox.Show(this, "Connect the gamepad first.", "Gamepad", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                using var dlg = new PadLearnForm(slot, PadProfiles.For(slot));
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The profile is looked up again after the dialog closes, and its Id keys the
                // learned mapping.
                var pr = PadProfiles.For(slot);
                // The dictionary is created on first use. The mapping goes into the settings at
                // once, and into PadProfiles.Learned so it takes effect without a restart.
                s.PadLayouts ??= new Dictionary<string, string>();
                s.PadLayouts[pr.Id] = dlg.Mapping; PadProfiles.Learned[pr.Id] = dlg.Mapping;
                RefreshPadInfo(); };
            padList = Btn("Pad list", Ui.Blue); padList.Width = 84;
            new ToolTip().SetToolTip(padList, "Get the latest community list of gamepad layouts (SDL GameControllerDB, thousands of pads)");
            padList.Click += async (a, b) => { padList.Enabled = false;
                // On success the info text is rebuilt and then marked as updated. On failure a
                // warning box appears, and the button is enabled again in both cases.
                try { await PadProfiles.DownloadListAsync(); RefreshPadInfo(); padInfo.Text += "  (updated)"; }
                catch (Exception ex) { MessageBox.Show(this, "The pad list could not be fetched: " + ex.Message, "Gamepad", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                padList.Enabled = true; };
            padBtns.Controls.AddRange(new Control[] { padLearn, padList }); t.Controls.Add(padBtns, 2, padHdr);

            // With RightToLeft flow, the first control added (Save) sits at the right edge,
            // followed leftwards by Cancel, Auto-detect, Download tools and Pad buttons.
            var buttonsPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
                Height = 52, Padding = new Padding(12, 6, 12, 6) };
            var ok = Btn("Save", Ui.Orange);
            // Save is the only place most of the controls are copied back. Text values are trimmed
            // first.
            ok.Click += (_, __) => { s.WinUaePath = uae.Text.Trim(); s.RomFolder = rom.Text.Trim();
                s.WorkbenchFolder = wb.Text.Trim(); s.LibraryFolder = lib.Text.Trim();
                s.LibraryRoots = roots.Items.Cast<string>().ToList();
                s.DownloadArt = art.Checked; s.DownloadDocs = docs.Checked;
                string defMusic = Path.Combine(AppSettings.AppDir, "Music");
                // The trimmed text has one trailing separator removed and is compared with
                // AppDir\Music ignoring case. For example, "C:\App\Music\" matches "c:\app\music"
                // and stores "". Any other folder is stored as typed, only trimmed.
                s.MusicFolder = mus.Text.Trim().TrimEnd(Path.DirectorySeparatorChar).Equals(defMusic, StringComparison.OrdinalIgnoreCase) ? "" : mus.Text.Trim();
                s.MusicOn = music.Checked; s.PadShortcuts = padKeys.Checked;
                s.StartBigPicture = bigPic.Checked; s.ShowControls = showKeys.Checked;
                s.AutoPressAfterSwap = autoPress.Checked; s.PauseWhenInactive = pauseBg.Checked;
                s.AttractWhenIdle = attractIdle.Checked;
                // A guard for SelectedIndex -1. Otherwise the index picks the same element whose
                // caption was listed.
                if (themeBox.SelectedIndex >= 0) s.BigPictureTheme = BpTheme.All[themeBox.SelectedIndex].Key;
                s.BigPictureShots = bpShots.Checked; s.AutoScreenshots = autoShots.Checked; s.BigPictureVideo = bpVideo.Checked; s.BigPictureEffects = bpFx.Checked;
                s.WatchDownloads = watch.Checked; s.WatchFolder = watchDir.Text.Trim();
                if (lookBox.SelectedIndex >= 0) s.LauncherLook = Ui.All[lookBox.SelectedIndex].Key;
                s.BackupFolder = backupDir.Text.Trim(); s.CheckUpdates = updates.Checked;
                // Ticking automatic updates also turns on update checking, whatever the separate
                // checkbox says.
                s.BootScreenFloppy = bootFloppy.Checked; s.BootScreenCd = bootCd.Checked; s.CheckWhdUpdates = whdUpdates.Checked || whdAuto.Checked; s.AutoUpdateWhd = whdAuto.Checked;
                // Setting DialogResult closes the modal dialog and returns OK to the caller.
                DialogResult = DialogResult.OK; };
            var cancel = Btn("Cancel", Ui.Blue);
            cancel.Click += (_, __) => DialogResult = DialogResult.Cancel;
            detect = Btn("Auto-detect", Ui.Blue);
            detect.Click += async (_, __) =>
            {
                detect.Enabled = false; UseWaitCursor = true;
                romInfo.Text = "Searching your drives for WinUAE, Kickstart ROMs and a Workbench folder... (up to a minute)";
                // The scan runs on a throwaway settings object seeded from the current boxes. The
                // real settings stay untouched until the user presses Save.
                var probe = new AppSettings { LibraryFolder = lib.Text, WinUaePath = uae.Text.Trim(), RomFolder = rom.Text.Trim(),
                    WorkbenchFolder = wb.Text.Trim(), LibraryInitialized = true };
                // Any exception from the scan is ignored, and whatever the probe holds afterwards
                // is shown.
                try { await TaskEx.Run(() => probe.AutoDetect(true)); } catch { }
                UseWaitCursor = false; detect.Enabled = true;
                // Assigning the boxes fires TextChanged. The explicit ShowRoms still refreshes the
                // status when the values did not change and also replaces the searching note.
                uae.Text = probe.WinUaePath; rom.Text = probe.RomFolder; wb.Text = probe.WorkbenchFolder; ShowRoms();
                var found = new List<string>(); var missing = new List<string>();
                // An item counts as found when the probe ends with a non-empty path for it.
                if (probe.WinUaePath.Length > 0) found.Add("WinUAE"); else missing.Add("WinUAE");
                if (probe.RomFolder.Length > 0) found.Add("Kickstart ROMs"); else missing.Add("Kickstart ROMs");
                if (probe.WorkbenchFolder.Length > 0) found.Add("a Workbench folder"); else missing.Add("a Workbench folder");
                string nl = Environment.NewLine;
                // The message is built from conditional pieces. With everything found, it is
                // "Found: …" followed by a blank line. The icon is a warning only when nothing at
                // all was found.
                MessageBox.Show(this,
                    (found.Count > 0 ? "Found: " + string.Join(", ", found.ToArray()) + "." + nl : "")
                    + (missing.Count > 0 ? "Not found on this PC: " + string.Join(", ", missing.ToArray()) + "." + nl + nl : nl)
                    + (probe.WinUaePath.Length == 0 ? "Press \"Download tools...\" to get WinUAE and WHDLoad (free)." + nl : "")
                    + (probe.RomFolder.Length == 0 ? "Kickstart ROMs are copyrighted: point \"Kickstart ROM folder\" at your own (e.g. from Amiga Forever). Without them WinUAE's free AROS replacement is used." + nl : "")
                    + (probe.WorkbenchFolder.Length == 0 ? "A Workbench folder is optional." : ""),
                    "Auto-detect", MessageBoxButtons.OK, found.Count > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            };
            var pads = Btn("Pad buttons...", Ui.Blue);
            pads.Width = 130;
            // The dialog edits the saved default pad mapping, or an empty one if none exists. On
            // OK its result replaces the defaults immediately.
            pads.Click += (_, __) => { using var d = new PadMapDialog("", new Dictionary<string, string>(), s.PadDefaults ?? new Dictionary<string, string>(), true, padKeys.Checked); if (d.ShowDialog(this) == DialogResult.OK) s.PadDefaults = d.Result; };
            var dl = Btn("Download tools…", Ui.Blue);
            dl.Width = 150;
            // The current box values are pushed into the settings first so the setup form starts
            // from them. Afterwards only the program and ROM paths are read back into the boxes.
            dl.Click += (_, __) => { s.WinUaePath = uae.Text.Trim(); s.WorkbenchFolder = wb.Text.Trim(); s.RomFolder = rom.Text.Trim();
                using (var d = new SetupForm(s, RomScanner.Scan(rom.Text))) d.ShowDialog(this);
                uae.Text = s.WinUaePath; rom.Text = s.RomFolder; ShowRoms(); };
            buttonsPanel.Controls.AddRange(new Control[] { ok, cancel, detect, dl, pads });
            Controls.Add(buttonsPanel);
            var tabBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 8, 12, 0), WrapContents = false };
            tabButtons = new List<Button>();
            for (int i = 0; i < pages.Count; i++)
            {
                // A per-iteration copy for the closure. Capturing i directly would make every tab
                // call ShowPage with pages.Count.
                int page = i;
                var tab = Btn(pages[i].Name, Ui.Blue);
                // Page names use "&&" so that buttons show a literal "&". Measuring the single-"&"
                // text plus 36 px gives the width, so "Games && pad" is measured as "Games & pad".
                tab.Width = TextRenderer.MeasureText(pages[i].Name.Replace("&&", "&"), Font).Width + 36;
                tab.Click += (a, b) => ShowPage(page);
                tabButtons.Add(tab); tabBar.Controls.Add(tab);
            }
            Controls.Add(tabBar);
            // Must run after the loop, because ShowPage indexes tabButtons for every page.
            ShowPage(0);
            // Height needed is the tallest page's preferred height plus both bars plus 8. For
            // example, 500 + 46 + 52 + 8 = 606, which is then clamped between 420 and the screen's
            // working height minus 60.
            int want = pages.Max(p => p.Page.GetPreferredSize(new Size(ClientSize.Width, 0)).Height) + tabBar.Height + buttonsPanel.Height + 8;
            ClientSize = new Size(ClientSize.Width, Math.Min(Math.Max(want, 420), Screen.PrimaryScreen.WorkingArea.Height - 60));
            // Enter triggers Save and Esc triggers Cancel.
            AcceptButton = ok; CancelButton = cancel;
        }

        /// <summary>Show the number of installed ROMs so the user can see it worked.</summary>
        private void ShowRoms()
        {
            // Scans the ROM box text on every call. Identical version, revision and model strings
            // are listed once through Distinct.
            var roms = RomScanner.Scan(rom.Text);
            bool wbOk = AppSettings.IsWorkbench(wb.Text);
            // The first line reports the ROMs. The second has three outcomes: a Workbench folder
            // was found, no folder but a downloaded WHDLoad exists, or neither.
            romInfo.Text = (roms.Count == 0
                ? "No Kickstart ROMs found — WinUAE's free AROS replacement will be used.\n"
                : "ROMs found: " + string.Join(", ", roms.Select(r => r.Version + "." + r.Revision + " " + r.Model).Distinct()) + "\n")
                + (wbOk ? "Workbench folder OK (C/WHDLoad present) — WHDLoad games use it."
                        : (ToolSetup.HasWhdLoad ? "No Workbench folder — WHDLoad games use the downloaded WHDLoad in Tools. (Optional.)"
                                                : "WHDLoad: not installed — press \"Download tools…\" (a Workbench folder is optional)."));
        }

        /// <summary>
        /// Shared factory for flat, borderless buttons that are 110 by 34 by default. Callers often
        /// override Width, and AmigaUi.StyleButton adds the final styling.
        /// </summary>
        private static Button Btn(string text, Color c)
        {
            var b = new Button { Text = text, Width = 110, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = c,
                ForeColor = Color.White, FlatAppearance = { BorderSize = 0 }, Margin = new Padding(6, 3, 0, 3) };
            AmigaUi.StyleButton(b);
            return b;
        }
        /// <summary>
        /// Appends one caption, text box and Browse row. For a file row the filter builds "WinUAE
        /// (x)|x|All files|*.*", while folder rows ignore filter.
        /// </summary>
        private void Row(TableLayoutPanel t, string caption, TextBox box, string value, bool file, string filter)
        {
            int i = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 9, 3, 3), ForeColor = Ui.Grey }, 0, i);
            box.Text = value; box.Dock = DockStyle.Fill;
            box.BackColor = Ui.DarkBlue; box.ForeColor = Ui.White;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Margin = new Padding(3, 6, 3, 3);
            t.Controls.Add(box, 1, i);
            var b = Btn("Browse…", Ui.Blue);
            b.Width = 84;
            b.Click += (_, __) =>
            {
                if (file)
                {
                    using var d = new OpenFileDialog { Filter = "WinUAE (" + filter + ")|" + filter + "|All files|*.*" };
                    if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.FileName;
                }
                else
                {
                    // The folder picker opens at the box's current text and writes back only on
                    // OK.
                    var d = new FolderBrowserDialog { SelectedPath = box.Text };
                    using (d) if (d.ShowDialog(this) == DialogResult.OK) box.Text = d.SelectedPath;
                }
            };
            t.Controls.Add(b, 2, i);
        }
        private int BackupEverything() => SaveBackup.Everything(s);

        /// <summary>
        /// Each checkbox gets a fixed 590 px width and a height measured from its wrapped text.
        /// Each one goes in column 1 spanning two columns, so long captions wrap instead of
        /// widening the page.
        /// </summary>
        private void CheckBoxes(TableLayoutPanel page, params (CheckBox Box, string Text, bool Checked)[] items)
        {
            foreach (var (c, text, chk) in items)
            {
                int row = page.RowCount++;
                page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                c.Text = text; c.Checked = chk; c.AutoSize = false; c.Width = 590;
                c.Height = TextRenderer.MeasureText(text, Font, new Size(560, 0), TextFormatFlags.WordBreak).Height + 6;
                c.TextAlign = System.Drawing.ContentAlignment.TopLeft; c.CheckAlign = System.Drawing.ContentAlignment.TopLeft; c.Margin = new Padding(3, 6, 3, 3);
                page.Controls.Add(c, 1, row);
                page.SetColumnSpan(c, 2);
            }
        }
        #region pads

        private Button padList;
        private Label padInfo;
        private Button detect;
        private List<Button> tabButtons;

        /// <summary>
        /// Three columns: a fixed 170 px caption column, a fill column for inputs and a fixed 90 px
        /// button column. Pages start hidden until ShowPage, and AutoScroll covers pages taller
        /// than the clamped window.
        /// </summary>
        private TableLayoutPanel NewPage(string name)
        {
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(16, 10, 16, 8),
                AutoScroll = true, Visible = false };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            pages.Add((name, t)); Controls.Add(t);
            return t;
        }
        /// <summary>
        /// Only page p is shown. Its tab is painted orange and the others blue, with text colour
        /// taken from Ui.InkOn for that background, and Invalidate forces the repaint.
        /// </summary>
        private void ShowPage(int p)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Page.Visible = i == p;
                tabButtons[i].BackColor = i == p ? Ui.Orange : Ui.Blue; tabButtons[i].ForeColor = Ui.InkOn(tabButtons[i].BackColor); tabButtons[i].Invalidate();
            }
        }

        private void RefreshPadInfo()
        {
            // The pad list is refreshed before asking for the current pad. A null profile means no
            // pad is connected, and a count of 0 from the community list shows the built-in hint
            // instead.
            PadProfiles.Refresh();
            var p = PadProfiles.Current();
            int n = PadProfiles.CommunityList().Count;
            padInfo.Text = (p == null ? "No gamepad connected." : p.Describe)
                + (n > 0 ? "\nPad list: " + n + " pads known." : "\nXbox, PlayStation 4/5, Switch Pro, 8BitDo, Logitech and SNES-style pads are known; for others get the pad list or teach the pad.");
        }
        #endregion
    }
}
