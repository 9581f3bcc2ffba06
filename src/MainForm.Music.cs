/*
 * Runs the launcher's music player and artwork panel, cycles the game's setup options, takes in
 * new games by drag and drop, browsing or a watched download folder, and holds a few small window
 * helpers. The music code shares playlist, trackIndex, playing, userStopped and musicSeq.
 * StartMusic builds a playlist for the opened game, PlayTrack walks that list until ModPlayer
 * accepts a tune, and the transport buttons, ToggleMusic and OnSongEnded all lead back into
 * PlayTrack or StopPlayback. Each change to playback ends in UpdateNowPlaying, which redraws the
 * caption, the button colours and the screen bar from that shared state. GameChanging bumps
 * musicSeq so that a music scan started for an earlier game is dropped when it finishes.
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
    sealed partial class MainForm : Form
    {
        // each press moves one step further from the automatic setup, then wraps back to it
        void TryAnotherSetup()
        {
            // Both a selected candidate and an imported game are needed, because the options are
            // saved into current.WorkDir and rebuilt from game.
            if (game == null || current == null) return;
            string next;
            // Accuracy is checked first. The NTSC and A600 steps put Accuracy back to Auto, so the
            // next two presses go through Compatible and Fast again with that video or machine
            // still chosen. A branch is passed over once its own setting is already in place.
            if (opts.Accuracy == Accuracy.Auto)
            {
                opts.Accuracy = Accuracy.Compatible;
                next = "most compatible timing (slower, exact)";
            }
            else if (opts.Accuracy == Accuracy.Compatible)
            {
                opts.Accuracy = Accuracy.Fast;
                next = "the fastest setup (no exact timing)";
            }
            else if (opts.Video != VideoStd.NTSC && !plan.Ntsc)
            {
                opts.Accuracy = Accuracy.Auto;
                opts.Video = VideoStd.NTSC;
                next = "NTSC (60 Hz) - some US releases need it";
            }
            else if (opts.Machine == Machine.Auto && game.Kind == GameKind.Floppy && !game.Aga && plan.Machine == Machine.A500)
            {
                opts.Accuracy = Accuracy.Auto;
                opts.Video = VideoStd.Auto;
                opts.Machine = Machine.A600;
                next = "an Amiga 600 (Kickstart 2) instead of the Amiga 500";
            }
            else
            {
                opts.Accuracy = Accuracy.Auto;
                opts.Video = VideoStd.Auto;
                opts.Machine = Machine.Auto;
                next = "the automatic setup again";
            }
            // If the options file cannot be written, the error is ignored and opts still holds the
            // new choice in memory.
            try { File.WriteAllText(Path.Combine(current.WorkDir, "options.json"), MiniJson.Serialize(opts)); }
            catch { }
            // The option grid is rebuilt so its drop-downs show the changed values before
            // RefreshPlan recomputes the plan from them.
            BuildOptions(game);
            RefreshPlan();
            SetStatus("Next try: " + next + ". Press START.", Go);
        }

        // ---------- music ----------
        void UpdateMusicButton()
        {
            musicButton.Text = settings.MusicOn ? "♪  Music: on" : "♪  Music: off";
        }

        void ToggleMusic()
        {
            // The setting is saved at once, so the choice outlasts a restart.
            settings.MusicOn = !settings.MusicOn;
            settings.Save();
            UpdateMusicButton();
            if (!settings.MusicOn) StopPlayback(false);
            else
            {
                // Turning music on clears an earlier Stop by the user, which OnSongEnded and
                // StartMusic would otherwise respect.
                userStopped = false;
                // If a playlist already exists, playback resumes at the remembered track, and a
                // trackIndex of -1 becomes 0. Otherwise a playlist is built for the current game.
                if (playlist.Count > 0) PlayTrack(Math.Max(0, trackIndex), 1);
                else if (current != null) StartMusic(current);
            }
            UpdateNowPlaying();
        }

        // the game's own tune stops when another game is opened; the user's music plays on
        void GameChanging()
        {
            // If a StartMusic scan is still in flight, it sees the changed musicSeq when it
            // resumes and drops its result.
            musicSeq++;
            // Only a track with Game set is stopped, so the user's folder music keeps playing
            // across the switch. When nothing is playing, the null check yields false.
            if (playing?.Game ?? false)
            {
                ModPlayer.Stop();
                playing = null;
            }
        }

        // tries the tracks from index onward in the given direction until one plays
        void PlayTrack(int index, int dir = 1)
        {
            int count = playlist.Count;
            // Nothing plays while a game session is running or when the list is empty, but the
            // caption is still refreshed.
            if (count == 0 || (session?.Running ?? false)) { UpdateNowPlaying(); return; }
            for (int step = 0; step < count; step++)
            {
                // The double modulo keeps a negative index in range. With index -1, count 5 and
                // dir -1, step 0 gives ((-1 % 5) + 5) % 5 = 4, then 3, 2 and so on. Each track is
                // tried at most once.
                int i = ((index + step * dir) % count + count) % count;
                var track = playlist[i];
                // Tunes found in the game carry their bytes in Data. Folder tracks are read from
                // File when needed, and a failed read just moves on to the next track.
                byte[] data = track.Data;
                if (data == null && track.File != null)
                {
                    try { data = File.ReadAllBytes(track.File); }
                    catch { }
                }
                // A track counts as playing only once ModPlayer.Play accepts it. Only then do
                // trackIndex and playing move to it, and a successful play also clears
                // userStopped.
                if (data != null && ModPlayer.Play(data, track.Title))
                {
                    trackIndex = i;
                    playing = track;
                    userStopped = false;
                    UpdateNowPlaying();
                    return;
                }
            }
            // Every track failed. The message points to the player download when OpenMptSong is
            // not available.
            StopPlayback(false);
            SetStatus(OpenMptSong.Available
                ? "None of these tunes could be played."
                : "These tunes need the music player: Settings -> Download tools... (or \"Get the music player\" under the buttons).", Warn);
        }

        // This game's music: tunes found in its own files, then tunes in the Music folder named
        // after it, then the rest of the folder. A scan overtaken by another game is dropped.
        async void StartMusic(ImportResult imp)
        {
            // The value is captured before the await. If GameChanging runs during the scan,
            // musicSeq no longer matches and the result is thrown away.
            int seq = musicSeq;
            string key = LibraryEntry.TitleKey(entry?.Title ?? "");
            // The scan runs off the UI thread. Any exception becomes an empty list, so a game
            // whose files can't be scanned still gets the folder music.
            var found = await TaskEx.Run(() => { try { return ModFinder.FindCached(imp.WorkDir, imp.FilesDir); } catch { return new List<FoundMod>(); } });
            // The form has closed, or another game was opened while the scan ran.
            if (IsDisposed || seq != musicSeq) return;
            var folder = MusicFolder.Files(settings).Select(f => new Track { Title = MusicFolder.TitleOf(f), File = f }).ToList();
            // A folder tune counts as this game's when its title key contains the game's key.
            foreach (var t in folder) t.ForGame = key.Length > 0 && LibraryEntry.TitleKey(t.Title).Contains(key);
            // Game tunes with an empty title take the entry's title instead.
            playlist = found.Select(m => new Track { Title = m.Title.Length > 0 ? m.Title : entry?.Title ?? "", Data = m.Data })
                .Concat(folder.Where(t => t.ForGame)).Concat(folder.Where(t => !t.ForGame)).ToList();
            // A trackIndex of -1 means there is no track. Callers either clamp it with Math.Max(0,
            // trackIndex) or add one to it.
            trackIndex = playlist.Count > 0 ? 0 : -1;
            // The user's own music plays on unless the game brought its own.
            if (settings.MusicOn && !userStopped && playlist.Count > 0 && (playing == null || playlist[0].Game)) PlayTrack(0);
            else UpdateNowPlaying();
        }

        void LoadFolderPlaylist()
        {
            // A playlist that already exists is kept, and only an empty one is filled from the
            // Music folder. An error while listing the folder leaves it empty.
            if (playlist.Count > 0) return;
            try
            {
                playlist = MusicFolder.Files(settings)
                    .Select(f => new Track { Title = MusicFolder.TitleOf(f), File = f })
                    .ToList();
            }
            catch { }
            trackIndex = playlist.Count > 0 ? 0 : -1;
            UpdateNowPlaying();
        }

        /// <summary>
        /// Passing true records that the user pressed Stop. OnSongEnded and StartMusic then stay
        /// silent until PlayTrack succeeds or music is toggled back on.
        /// </summary>
        void StopPlayback(bool byUser)
        {
            ModPlayer.Stop();
            playing = null;
            if (byUser) userStopped = true;
            UpdateNowPlaying();
        }

        void MusicBack()
        {
            // Back searches backward, so unplayable tunes are skipped toward the start. From track
            // 0 the index -1 wraps to the last track.
            if (playlist.Count > 0) PlayTrack(trackIndex - 1, -1);
        }

        void MusicForward()
        {
            if (playlist.Count > 0) PlayTrack(trackIndex + 1, 1);
        }

        void MusicPause()
        {
            if (!ModPlayer.Active) return;
            ModPlayer.Pause();
            UpdateNowPlaying();
        }

        void MusicPlay()
        {
            // Play only resumes a paused tune. If a tune is already playing and not paused, Play
            // does nothing.
            if (ModPlayer.Active && ModPlayer.Paused)
            {
                ModPlayer.Resume();
                UpdateNowPlaying();
                return;
            }
            if (!ModPlayer.Active)
            {
                // With no tunes at all, Play opens the Music folder so the user can add some.
                if (playlist.Count == 0) { OpenMusicFolder(); return; }
                PlayTrack(Math.Max(0, trackIndex), 1);
            }
        }

        void OnSongEnded()
        {
            // The work is passed to the UI thread with BeginInvoke, which needs a live window
            // handle. If the form closes between this check and the call, the exception is
            // swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    // Playback moves on by itself only when the user hasn't pressed Stop, no game
                    // session is running and music is switched on.
                    if (playlist.Count > 0 && !userStopped)
                        if (session?.Running != true && settings.MusicOn)
                            PlayTrack(trackIndex + 1, 1);
                }));
            }
            catch { }
        }

        void OpenMusicFolder()
        {
            string dir = MusicFolder.Dir(settings);
            try
            {
                // The folder is created first, so Explorer opens an existing folder even before
                // any tune has been added.
                Directory.CreateDirectory(dir);
                // The quotes keep a path with spaces together as one argument.
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch { }
        }

        // now playing on top, the transport buttons below, a help link under them
        Control BuildMusicBar()
        {
            var bar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, AutoSize = true,
                Margin = new Padding(0, 0, 0, 6)
            };
            nowPlaying.AutoSize = true;
            nowPlaying.ForeColor = Accent;
            nowPlaying.Margin = new Padding(2, 0, 0, 2);
            // A width of 340 with height 0 makes the label wrap at 340 pixels with no limit on its
            // height. The same holds for musicHint.
            nowPlaying.MaximumSize = new Size(340, 0);
            bar.Controls.Add(nowPlaying, 0, 0);

            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            var tips = new ToolTip();
            // Each entry gives a button, its caption, its tooltip and the action it runs.
            var transport = new (Button, string, string, Action)[]
            {
                (backButton, "Back", "Previous tune", MusicBack),
                (playButton, "Play", "Play (or carry on after Pause)", MusicPlay),
                (pauseButton, "Pause", "Pause the music", MusicPause),
                (forwardButton, "Forward", "Next tune", MusicForward),
                (stopButton, "Stop", "Stop the music", () => StopPlayback(true)),
            };
            foreach (var (button, caption, tip, act) in transport)
            {
                Style(button, caption, Bg, 64);
                button.Height = 26;
                button.Margin = new Padding(0, 0, 4, 0);
                button.Font = UiFont.Text(8.25f, GraphicsUnit.Point);
                // act is the loop's own deconstructed variable, new on each pass, so each button
                // calls its own action.
                button.Click += (s, e) => act();
                tips.SetToolTip(button, tip);
                buttons.Controls.Add(button);
            }
            bar.Controls.Add(buttons, 0, 1);

            musicHint.AutoSize = true;
            musicHint.LinkColor = Accent;
            musicHint.ActiveLinkColor = Color.White;
            musicHint.ForeColor = Text2;
            musicHint.MaximumSize = new Size(340, 0);
            musicHint.Margin = new Padding(2, 3, 0, 0);
            // The Tag set in UpdateNowPlaying decides what the link does. "player" runs setup and
            // then rescans the current game's music, so tunes the new player can read get picked
            // up.
            musicHint.LinkClicked += (s, e) =>
            {
                if (musicHint.Tag as string == "player")
                {
                    RunSetup();
                    if (current != null) StartMusic(current);
                }
                else OpenMusicFolder();
            };
            bar.Controls.Add(musicHint, 0, 2);
            return bar;
        }

        void UpdateNowPlaying()
        {
            // A track counts as active only if the player is active and playing is set. After a
            // stop, the caption therefore shows the ready text.
            bool active = ModPlayer.Active && playing != null;
            bool paused = active && ModPlayer.Paused;
            if (active)
            {
                // The player's own title for the tune takes priority over the track's title.
                string title = ModPlayer.NowPlaying.Length > 0 ? ModPlayer.NowPlaying : playing.Title;
                // For example, the third of seven tunes from the game while paused shows "♪  Title
                // (3 of 7, from the game)  - paused".
                nowPlaying.Text = string.Format("♪  {0}   ({1} of {2}{3}){4}", title, trackIndex + 1, playlist.Count,
                    playing.Data != null ? ", from the game" : playing.ForGame ? ", for this game" : "",
                    paused ? "  - paused" : "");
            }
            else
            {
                // One tune gives "1 tune ready - press Play", and four give "4 tunes ready - press
                // Play".
                nowPlaying.Text = playlist.Count > 0
                    ? string.Format("♪  {0} tune{1} ready - press Play", playlist.Count, playlist.Count > 1 ? "s" : "")
                    : "♪  No music for this game";
            }
            // Play is lit while playing and Pause while paused. The text colour is recomputed for
            // contrast with the new back colour, and both buttons are repainted.
            playButton.BackColor = active && !paused ? Accent : Bg;
            pauseButton.BackColor = paused ? Accent : Bg;
            foreach (var button in new[] { playButton, pauseButton })
            {
                button.ForeColor = Ui.InkOn(button.BackColor);
                button.Invalidate();
            }
            // Back and Forward are only useful with at least two tunes.
            backButton.Enabled = forwardButton.Enabled = playlist.Count > 1;
            if (!OpenMptSong.Available)
            {
                musicHint.Text = "Get the music player (plays MOD, MED, XM, S3M, IT...)";
                musicHint.Tag = "player";
            }
            else
            {
                musicHint.Text = "Your own tunes: put them in the Music folder";
                musicHint.Tag = "folder";
            }
            // The whole hint text is made the link area.
            musicHint.LinkArea = new LinkArea(0, musicHint.Text.Length);
            UpdateScreenBar();
        }

        void UpdateScreenBar()
        {
            // The release shown is Major.Minor.Build of the assembly version.
            var version = typeof(MainForm).Assembly.GetName().Version;
            string text = string.Format("AmigaWin Launcher release {0}.{1}.{2}.   {3} games in your library.",
                version.Major, version.Minor, version.Build, library.Entries.Count);
            // A running game is shown ahead of any music.
            if ((session?.Running ?? false) && game != null)
                text += "   Now running: " + game.Title;
            else if (playing != null && ModPlayer.Active)
                text += playing.Game ? "   Playing the game's own music." : "   Playing your music.";
            screenBar.Text = text;
        }

        // ---------- artwork ----------
        void ShowArt(LibraryEntry le, ArtInfo info = null)
        {
            // artImages owns every Image shown in the panel. The previous entry's images are
            // disposed and the boxes cleared before new ones are loaded.
            foreach (var img in artImages) img.Dispose();
            artImages = new List<Image>();
            coverBox.Image = null;
            coverBox.PlaceholderTitle = null;
            foreach (var box in shotBoxes) box.Image = null;
            artFix.Visible = le != null;
            if (le == null)
            {
                artSource.Text = "";
                return;
            }

            var cover = ArtService.Load(ArtService.CoverFile(settings, le.Title));
            if (cover != null)
            {
                coverBox.Image = cover;
                artImages.Add(cover);
            }
            else coverBox.PlaceholderTitle = le.Title;

            // As many shots are asked for as there are boxes. A file that fails to load leaves its
            // box blank.
            var shots = ArtService.ShotFiles(settings, le.Title, shotBoxes.Length);
            for (int i = 0; i < shots.Count; i++)
            {
                var shot = ArtService.Load(shots[i]);
                if (shot != null)
                {
                    shotBoxes[i].Image = shot;
                    artImages.Add(shot);
                }
            }

            if (info?.Found == true)
            {
                artSource.Text = "Artwork: OpenRetro.org — " + info.MatchedTitle;
                artSource.Tag = info.PageUrl;
                // "Artwork: " is 9 characters and "OpenRetro.org" is 13, so only the site name is
                // clickable.
                artSource.LinkArea = new LinkArea(9, 13);      // the site name
                return;
            }
            // A null info means no lookup result was passed. The text is left blank when downloads
            // are on, and otherwise says they are off.
            artSource.Text = info == null
                ? (settings.DownloadArt ? "" : "Artwork downloads are off (Settings).")
                : "No artwork found for this title.";
            artSource.Tag = null;
            artSource.LinkArea = new LinkArea(0, 0);
        }

        void FixArtMatch()
        {
            // The entry selected in the list takes priority over the open one.
            var le = gameList.SelectedItem as LibraryEntry ?? entry;
            if (le == null) return;
            using (var match = new MatchDialog(le.Title))
            {
                if (match.ShowDialog(DialogOwner) != DialogResult.OK) return;
                if (match.Clear)
                {
                    // drop the downloaded pictures, keep the ones taken while playing
                    string dir = ArtService.Folder(settings, le.Title);
                    // A missing folder yields no files instead of throwing.
                    foreach (var f in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.png") : new string[0])
                        if (!ArtService.IsFromPlay(f)) File.Delete(f);
                    Directory.CreateDirectory(dir);
                    // The folder is recreated and gets a fresh info.json with only the fetch time
                    // set. The list's cached thumbnail is then dropped and the panel is redrawn
                    // from the cache.
                    File.WriteAllText(Path.Combine(dir, "info.json"), MiniJson.Serialize(new ArtInfo { Fetched = DateTime.Now }));
                    gameList.ForgetThumb(le.Key);
                    ShowArt(le, ArtService.Cached(settings, le.Title));
                    return;
                }
                // A chosen match slug is passed to LoadArt. With no slug and no Clear, nothing
                // changes.
                if (match.Slug != null) LoadArt(le, true, match.Slug);
            }
        }

        // ---------- styling helpers ----------
        static WbWindow Card(string title)
        {
            // WinForms labels show "&&" as a single ampersand, so the title is turned back into
            // plain text for the window.
            return new WbWindow(title.Replace("&&", "&"));
        }

        static void Style(Button b, string text, Color back, int width)
        {
            b.Text = text;
            b.Width = width;
            b.Height = 34;
            b.BackColor = back;
            b.Margin = new Padding(6, 6, 0, 6);
            AmigaUi.StyleButton(b, false);
        }

        void StyleCombo(ComboBox c)
        {
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Panel;
            c.ForeColor = Text1;
            c.Margin = new Padding(3, 3, 3, 3);
        }

        // one row of the option grid: a caption and a drop-down of the choices
        void AddOption<T>(string caption, (T, string)[] items, Func<T> get, Action<T> set)
        {
            var label = new Label
            {
                Text = caption, AutoSize = true, MaximumSize = new Size(146, 0),
                ForeColor = Text2, Margin = new Padding(3, 8, 3, 3)
            };
            var box = new ComboBox();
            StyleCombo(box);
            box.Dock = DockStyle.Fill;
            foreach (var item in items) box.Items.Add(item.Item2);
            // get() supplies the current value to match against the choices. A value not in the
            // list selects the first item.
            int selected = Array.FindIndex(items, it => EqualityComparer<T>.Default.Equals(it.Item1, get()));
            box.SelectedIndex = selected < 0 ? 0 : selected;
            box.SelectedIndexChanged += (s, e) =>
            {
                // loadingUi stops the handler from writing back while the grid is being filled.
                if (loadingUi || box.SelectedIndex < 0) return;
                set(items[box.SelectedIndex].Item1);
                RefreshPlan();
            };
            // RowCount++ hands back the old count as this row's index and grows the grid by one
            // row.
            int row = optionGrid.RowCount++;
            optionGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            optionGrid.Controls.Add(label, 0, row);
            optionGrid.Controls.Add(box, 1, row);
        }

        // ---------- adding games ----------
        // dropping one archive opens it; dropping several adds them to the library
        void WireDrop(Control c)
        {
            c.AllowDrop = true;
            c.DragEnter += (s, e) =>
            {
                var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
                // Only the first dropped file decides whether the copy cursor is shown.
                if (files != null && files.Length != 0 && Scanner.IsSupported(files[0]))
                    e.Effect = DragDropEffects.Copy;
            };
            c.DragDrop += (s, e) =>
            {
                var files = e.Data?.GetData(DataFormats.FileDrop) as string[];
                if (files == null || files.Length == 0) return;
                // A single file is opened straight away. For several, the supported ones are added
                // to Recent without case-insensitive duplicates, and then the library is rescanned
                // without waiting.
                if (files.Length == 1)
                {
                    LoadSource(files[0]);
                    return;
                }
                foreach (var f in files.Where(Scanner.IsSupported))
                    if (!settings.Recent.Contains(f, StringComparer.OrdinalIgnoreCase))
                        settings.Recent.Add(f);
                settings.Save();
                _ = Rescan(false);
            };
            // Every child is wired, including controls added later, so a drop works anywhere on
            // the window.
            foreach (Control child in c.Controls) WireDrop(child);
            c.ControlAdded += (s, e) => { if (e.Control != null) WireDrop(e.Control); };
        }

        void Browse()
        {
            using (var open = new OpenFileDialog
            {
                Title = "Open an Amiga game",
                Filter = "Amiga games|*.zip;*.adf;*.adz;*.dms;*.ipf;*.hdf;*.lha;*.lzh;*.lzx|All files|*.*"
            })
            {
                if (open.ShowDialog(DialogOwner) == DialogResult.OK) LoadSource(open.FileName);
            }
        }

        // a file outside the library folders is remembered; an entry already known gains the new source
        LibraryEntry MergeIntoLibrary(string path, LibraryEntry le)
        {
            // The trailing separator keeps a sibling folder from counting as inside a root.
            // "C:\Games2\x.adf" does not start with "C:\Games\", and a root given as "C:\Games\"
            // is trimmed first.
            if (!settings.LibraryRoots.Any(r => path.StartsWith(r.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                && !settings.Recent.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                // A path is remembered in Recent only when it lies under none of the library roots
                // and isn't already listed.
                settings.Recent.Add(path);
                settings.Save();
            }
            // An entry with the same key gains any new sources, compared case-insensitively. The
            // library's existing object is then returned to the caller in place of the passed one.
            var known = library.Entries.FirstOrDefault(e => e.Key == le.Key);
            if (known != null)
            {
                foreach (var f in le.Sources)
                    if (!known.Sources.Contains(f, StringComparer.OrdinalIgnoreCase))
                        known.Sources.Add(f);
                le = known;
            }
            else
            {
                library.Entries.Add(le);
                // The library is kept sorted by title, ignoring case.
                library.Entries.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            }
            library.Save(settings);
            return le;
        }

        // ---------- download sites ----------
        void ShowSitesMenu()
        {
            var menu = new ContextMenuStrip { ShowImageMargin = false, Font = UiFont.Text(10.5f, GraphicsUnit.Point) };
            foreach (var link in settings.Links)
            {
                // Each item captures its own link, so it opens that link's URL. A null name shows
                // as a blank item.
                menu.Items.Add(link.Name ?? "", null, (s, e) => OpenSite(link.Url)).ToolTipText = link.Url;
            }
            if (settings.Links.Count > 0) menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(settings.Links.Count == 0 ? "+  Add a site…" : "Edit sites…", null, (s, e) => EditSites());
            string watching = settings.WatchDownloads && Directory.Exists(settings.WatchFolder)
                ? "► New downloads in \"" + Path.GetFileName(settings.WatchFolder) + "\" are added automatically"
                : "► Download watching is off (Settings)";
            // The disabled item serves only as a status line about download watching.
            menu.Items.Add(watching).Enabled = false;
            // Disposed once closed, after a clicked item has run.
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
            // The menu opens just below the button.
            menu.Show(getButton, new Point(0, getButton.Height));
        }

        void OpenSite(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the system, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SetStatus("Could not open the browser: " + ex.Message, Warn);
                return;
            }
            SetStatus(settings.WatchDownloads
                ? "Opened in your browser. Games you download to \"" + settings.WatchFolder + "\" appear here automatically."
                : "Opened in your browser. Drop downloaded games onto this window to add them.", Text2);
        }

        void EditSites()
        {
            using (var sites = new LinksForm(settings))
            {
                // Settings are saved only when the dialog ends with OK.
                if (sites.ShowDialog(DialogOwner) == DialogResult.OK) settings.Save();
            }
        }

        void StartDownloadWatch()
        {
            // The old watcher is disposed first, so calling this again never leaves two watchers
            // running.
            downloadWatch?.Dispose();
            downloadWatch = null;
            // With watching off or the folder missing, no watcher is left at all.
            if (!settings.WatchDownloads || !Directory.Exists(settings.WatchFolder)) return;
            try
            {
                var watch = new FileSystemWatcher(settings.WatchFolder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                };
                // Renamed is handled as well as Created, so a file that only gets its final name
                // by a rename is still caught.
                watch.Created += (s, e) => QueueDownload(e.FullPath, false);
                watch.Renamed += (s, e) => QueueDownload(e.FullPath, false);
                watch.EnableRaisingEvents = true;
                downloadWatch = watch;
            }
            catch { }
        }

        // downloads that arrived while the launcher was closed (the first time: the last 30 days)
        void CatchUpDownloads()
        {
            if (!settings.WatchDownloads || !Directory.Exists(settings.WatchFolder)) return;
            // A default LastWatchScan means no scan has ever run, so files from the last 30 days
            // are taken.
            DateTime since = settings.LastWatchScan != default(DateTime)
                ? settings.LastWatchScan
                : DateTime.Now.AddDays(-30);
            // The time is stamped and saved before the scan, so the next catch-up starts from this
            // moment even if this scan fails.
            settings.LastWatchScan = DateTime.Now;
            settings.Save();
            try
            {
                foreach (var f in Directory.GetFiles(settings.WatchFolder))
                    if (File.GetLastWriteTime(f) > since && Scanner.IsSupported(f) && !IsKnown(f))
                        QueueDownload(f, true);
            }
            catch { }
        }

        bool IsKnown(string path)
        {
            // A path is known if it is in Recent or is a source of any library entry, compared
            // ignoring case.
            return settings.Recent.Contains(path, StringComparer.OrdinalIgnoreCase)
                || library.Entries.Any(e => e.Sources.Contains(path, StringComparer.OrdinalIgnoreCase));
        }

        // ---------- window helpers ----------
        static void Cue(TextBox box, string hint)
        {
            // The hint is sent when the handle is created, because the message needs a window
            // handle, and it is sent again if the handle is recreated. A wParam of 1 keeps the
            // hint visible while the box has focus.
            const int EM_SETCUEBANNER = 0x1501;
            box.HandleCreated += (s, e) => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, hint);
        }

        void BeginInvoke(Action a)
        {
            // These overloads let lambdas be passed as an Action without a cast at each call.
            base.BeginInvoke((Delegate)a);
        }

        void Invoke(Action a)
        {
            base.Invoke((Delegate)a);
        }

        void FlashMessage(string text) => toast.Flash(text);

        void FlashWindow()
        {
            // The taskbar flash is only used when the window doesn't have focus.
            if (!ContainsFocus) FlashWindow(Handle, true);
        }

        void SelectCandidate(GameCandidate c)
        {
            game = c;
            opts.CandidateId = c.Id;
            titleLabel.Text = c.Title;
            var meta = new List<string>();
            if (c.Year != "") meta.Add(c.Year);
            if (c.Publisher != "") meta.Add(c.Publisher);
            meta.Add(c.KindText);
            meta.Add(c.Aga ? "AGA (A1200)" : c.Kind == GameKind.Floppy ? "OCS/ECS (A500)" : "");
            if (c.Ntsc) meta.Add("NTSC");
            // The play-time text may be null or empty, and either way it is left out.
            string played = settings.PlayTimeText(entry?.Title ?? c.Title);
            if (played != null && played.Length > 0) meta.Add("played " + played);
            metaLabel.Text = string.Join("   ·   ", meta.Where(m => m != ""));
            ShowRating();
            if (mainWin != null) mainWin.Title = c.Title;
            // The options grid, the plan and the save slots are rebuilt after game and
            // opts.CandidateId already point at the new candidate.
            BuildOptions(c);
            RefreshPlan();
            RefreshSlots();
        }
    }
}
