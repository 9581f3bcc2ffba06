/*
 * Builds the control trees for the launcher's game detail pane and library pane, and refits sizes
 * when the window changes size. BuildGamePanel adds its grid straight into gamePanel, while
 * BuildLibraryPanel returns its grid for the caller to place. The panels' event handlers run
 * against shared form state: the current game, settings, the loadingUi and fillingViews guards,
 * and the selectDelay timer. FitLayout reads the client size against fixed pixel thresholds and
 * resizes header buttons, logo, columns, slot tiles, transport buttons and footer. It does nothing
 * until rootGrid, bodyColumns, footerGrid and logo are all set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    internal sealed partial class MainForm : Form
    {
        // Shrinks the header, columns and footer step by step as the window gets narrower or
        // shorter.
        void FitLayout()
        {
            // A minimized window has no usable client area, so the method returns early and keeps
            // the sizes from the last normal layout.
            if (rootGrid == null || bodyColumns == null || footerGrid == null || logo == null || WindowState == FormWindowState.Minimized)
                return;

            int width = ClientSize.Width;
            int height = ClientSize.Height;
            if (width <= 0)
                return;

            // The thresholds nest, so tiny implies narrow and narrow implies tightHeader. At a
            // width of 1400, tightHeader and narrow are true and tiny is false.
            bool tightHeader = width < 1500;
            bool narrow = width < 1450;
            bool tiny = width < 1050;

            SuspendLayout();

            // In a tight header each button shrinks to its text width plus 22, but never beyond
            // its full width. When the window widens again, every button gets its full width back.
            foreach (var (button, fullWidth) in headerButtons)
                button.Width = tightHeader
                    ? Math.Min(fullWidth, TextRenderer.MeasureText(button.Text, button.Font).Width + 22)
                    : fullWidth;

            // logoRoom is the header width left after the grid padding, each header button with
            // its margins, and 16 more pixels.
            int logoRoom = width - rootGrid.Padding.Horizontal
                - headerButtons.Sum(h => h.Button.Width + h.Button.Margin.Horizontal) - 16;
            // Zoom is reset to 3 on every call so the logo can grow back after the window widens.
            // If it does not fit, the logo drops to zoom 2, and if that still does not fit it is
            // hidden.
            logo.Zoom = 3;
            if (logo.Width > logoRoom)
                logo.Zoom = 2;
            logo.Visible = logo.Width <= logoRoom;

            addFolderButton.Width = narrow ? 100 : 120;
            rescanButton.Width = narrow ? 50 : 56;
            allArtButton.Width = narrow ? 82 : 118;

            // compact uses the lowest threshold apart from tiny. The order of widths is therefore
            // tiny (below 1050), then compact (below 1350), then narrow (below 1450).
            bool compact = width < 1350;
            bodyColumns.ColumnStyles[0].Width = narrow ? 250 : 320;
            // A width of 0 collapses the right column. For example, 1000 gives 0, 1200 gives 300,
            // 1400 gives 336 and 1500 gives 372.
            bodyColumns.ColumnStyles[2].Width = tiny ? 0 : compact ? 300 : narrow ? 336 : 372;
            optionGrid.ColumnStyles[0].Width = compact ? 118 : 150;

            // The null-conditional skips slot entries that are still null. The 112 wide width
            // matches the width the tiles are created with in BuildGamePanel.
            foreach (SlotTile tile in slotTiles)
                tile?.SetTileWidth(compact ? 92 : 112);

            foreach (Button button in new[] { backButton, playButton, pauseButton, forwardButton, stopButton })
                button.Width = compact ? 52 : 64;

            // A MaximumSize height of 0 leaves the height unlimited, so both labels wrap at 280 or
            // 340 pixels and grow taller instead of wider.
            nowPlaying.MaximumSize = musicHint.MaximumSize = new Size(compact ? 280 : 340, 0);

            artWin.Visible = !tiny;
            libCount.MaximumSize = new Size(narrow ? 225 : 290, 0);
            footerGrid.ColumnStyles[1].Width = narrow ? 170 : 210;
            footerGrid.ColumnStyles[2].Width = narrow ? 120 : 150;
            // The footer row height depends on the window height, not its width.
            rootGrid.RowStyles[2].Height = height < 700 ? 68 : 80;
            rootGrid.Padding = narrow ? new Padding(8, 6, 8, 8) : new Padding(14, 8, 14, 12);

            // Because all changes sit between SuspendLayout and ResumeLayout(true), they are laid
            // out in one pass rather than once per property.
            ResumeLayout(true);
        }

        void BuildGamePanel()
        {
            // Rows 0 to 3 size to their content and row 4 takes the remaining height. Row 4 holds
            // the options card in column 0 and the disks and setup stack in column 1.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Margin = new Padding(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            gamePanel.Controls.Add(grid);

            // Title
            titleLabel.AutoSize = true;
            // A height of 0 in MaximumSize means no height limit, so a long title wraps at 700
            // pixels.
            titleLabel.MaximumSize = new Size(700, 0);
            titleLabel.Font = UiFont.Display(18f, GraphicsUnit.Point);
            titleLabel.ForeColor = Accent;
            grid.Controls.Add(titleLabel, 0, 0);
            grid.SetColumnSpan(titleLabel, 2);

            // Details line, rating and notes
            metaLabel.AutoSize = true;
            metaLabel.MaximumSize = new Size(700, 0);
            metaLabel.ForeColor = Text2;
            metaLabel.Margin = new Padding(3, 0, 3, 2);
            var infoStack = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
            infoStack.Controls.Add(metaLabel);

            rateRow.AutoSize = true;
            rateRow.WrapContents = false;
            rateRow.Margin = new Padding(0);
            rateRow.Controls.Add(new Label { Text = "My rating", AutoSize = true, ForeColor = Text2, Margin = new Padding(3, 7, 4, 0) });
            // This builds five clickable stars for ratings 1 to 5 and keeps them in rateStars.
            for (int i = 0; i < 5; i++)
            {
                // stars is declared inside the loop body, so each click handler captures its own
                // value. Capturing i instead would share one variable, and every star would see 5
                // after the loop ends.
                int stars = i + 1;
                Label star = rateStars[i] = new Label
                {
                    Text = "☆",
                    AutoSize = true,
                    Font = UiFont.Text(14f, GraphicsUnit.Point),
                    ForeColor = Accent,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0)
                };
                star.Click += (s, e) => RateSelected(stars);
                new ToolTip().SetToolTip(star, string.Format("{0} of 5", stars));
                rateRow.Controls.Add(star);
            }

            notesLink.AutoSize = true;
            notesLink.LinkColor = Accent;
            notesLink.ActiveLinkColor = Text1;
            notesLink.Margin = new Padding(16, 7, 3, 0);
            // With mnemonics off, an ampersand in the notes text is shown literally instead of
            // underlining the next letter.
            notesLink.UseMnemonic = false;
            notesLink.LinkClicked += (s, e) => EditNotes(null);
            rateRow.Controls.Add(notesLink);
            BuildWhdBadge();
            infoStack.Controls.Add(rateRow);
            grid.Controls.Add(infoStack, 0, 1);
            grid.SetColumnSpan(infoStack, 2);

            // Version picker
            var versionRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
            versionCaption.Text = "Version";
            versionCaption.AutoSize = true;
            versionCaption.ForeColor = Text2;
            versionCaption.Margin = new Padding(3, 7, 10, 0);
            StyleCombo(versionBox);
            versionBox.Width = 560;
            gamePanel.Resize += (s, e) =>
                versionBox.Width = Math.Max(220, Math.Min(560, gamePanel.ClientSize.Width - 140));
            versionBox.SelectedIndexChanged += (s, e) =>
            {
                // While loadingUi is set, selection changes are ignored, so filling or setting the
                // box from code does not trigger SelectCandidate.
                if (loadingUi)
                    return;
                // The as cast yields null for any item that is not a GameCandidate, and such items
                // are ignored.
                var picked = versionBox.SelectedItem as GameCandidate;
                if (picked != null)
                    SelectCandidate(picked);
            };
            versionRow.Controls.Add(versionCaption);
            versionRow.Controls.Add(versionBox);
            grid.Controls.Add(versionRow, 0, 2);
            grid.SetColumnSpan(versionRow, 2);

            // Continue: quick save and the five save slots
            var continueRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            continueRow.Controls.Add(new Label { Text = "Continue", AutoSize = true, ForeColor = Text2, Margin = new Padding(3, 30, 14, 0) });

            quickLink.AutoSize = true;
            quickLink.LinkColor = Accent;
            quickLink.ActiveLinkColor = Color.White;
            quickLink.Margin = new Padding(3, 30, 10, 0);
            // The link starts hidden and is only shown if other code makes it visible.
            quickLink.Visible = false;
            quickLink.LinkClicked += (s, e) =>
            {
                // The game and the quick-save file are checked again at click time. The call
                // passes slot 0, which is outside the 1 to 5 numbering the tiles use, together
                // with the quick-save path.
                if (current != null && File.Exists(QuickFile))
                    StartGame(0, QuickFile);
            };
            new ToolTip().SetToolTip(quickLink, "Carry on from your last quick save (Ctrl+Shift+F5 or Back+LB while playing)");
            continueRow.Controls.Add(quickLink);

            for (int i = 0; i < 5; i++)
            {
                // Tiles are numbered 1 to 5 while the array index runs from 0 to 4. Their starting
                // width of 112 matches FitLayout's wide setting.
                SlotTile tile = slotTiles[i] = new SlotTile(i + 1, 112);
                // tile is declared inside the loop, so each handler refers to its own tile.
                // Clicking an empty slot, or clicking with no current game, does nothing.
                tile.Click += (s, e) =>
                {
                    if (current != null && SaveSlots.Has(current.WorkDir, tile.Slot))
                        StartGame(tile.Slot);
                };

                // Each slot gets its own context menu, attached to the tile's Picture control
                // rather than the tile itself.
                var slotMenu = new ContextMenuStrip();
                slotMenu.Items.Add("►  Continue from here", null, (s, e) =>
                {
                    if (current != null && SaveSlots.Has(current.WorkDir, tile.Slot))
                        StartGame(tile.Slot);
                });
                slotMenu.Items.Add("X  Delete this save", null, (s, e) =>
                {
                    // The save is checked again when the item is chosen, so deleting from an empty
                    // slot does nothing.
                    if (current == null || !SaveSlots.Has(current.WorkDir, tile.Slot))
                        return;
                    // A Yes answer is required before anything is removed. The form's Text is used
                    // as the dialog caption.
                    if (MessageBox.Show(DialogOwner, string.Format("Delete the save in slot {0}?", tile.Slot), Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        SaveSlots.Delete(current.WorkDir, tile.Slot);
                        // RefreshSlots runs only after a delete, so the tiles redraw without the
                        // removed save.
                        RefreshSlots();
                    }
                });
                tile.Picture.ContextMenuStrip = slotMenu;
                continueRow.Controls.Add(tile);
            }
            grid.Controls.Add(continueRow, 0, 3);
            grid.SetColumnSpan(continueRow, 2);

            // Options
            WbWindow optionsCard = Card("Options");
            // optionGrid is docked to the top and grows or shrinks with its rows inside an
            // auto-scrolling panel. The card therefore scrolls once the options are taller than
            // the space it has.
            var optionScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            optionGrid.Dock = DockStyle.Top;
            optionGrid.AutoSize = true;
            optionGrid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            optionGrid.ColumnCount = 2;
            // FitLayout changes this first column to 118 pixels when the layout is compact.
            optionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            optionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            optionScroll.Controls.Add(optionGrid);
            optionsCard.Controls.Add(optionScroll);
            // WinForms docks controls from the back of the z-order forward. Bringing the Fill
            // panel to the front makes it take only the space left by the card's other docked
            // children.
            optionScroll.BringToFront();
            grid.Controls.Add(optionsCard, 0, 4);

            // Disks and setup
            var sideStack = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(8, 0, 0, 0) };
            // The disks card gets 48% of the side column's height and the setup card gets 52%.
            sideStack.RowStyles.Add(new RowStyle(SizeType.Percent, 48f));
            sideStack.RowStyles.Add(new RowStyle(SizeType.Percent, 52f));

            WbWindow disksCard = Card("Disks && drives");
            diskList.Dock = DockStyle.Fill;
            diskList.View = View.Details;
            diskList.FullRowSelect = true;
            diskList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            diskList.BackColor = Panel;
            diskList.ForeColor = Text1;
            diskList.BorderStyle = BorderStyle.None;
            diskList.Columns.Add("Key", 66);
            diskList.Columns.Add("Disk", 100);
            diskList.Columns.Add("Drive", 56);
            diskList.Columns.Add("Volume / format", 170);
            diskList.Resize += (s, e) =>
            {
                // The last column takes whatever width the first three columns leave, less 4
                // pixels. For example, a client width of 400 gives 400 − 66 − 100 − 56 − 4 = 174.
                // If 60 pixels or fewer would be left, the column keeps its previous width.
                int rest = diskList.ClientSize.Width - diskList.Columns[0].Width - diskList.Columns[1].Width - diskList.Columns[2].Width - 4;
                if (rest > 60)
                    diskList.Columns[3].Width = rest;
            };
            disksCard.Controls.Add(diskList);
            diskList.BringToFront();
            sideStack.Controls.Add(disksCard, 0, 0);

            WbWindow setupCard = Card("Setup");
            notesLabel.Dock = DockStyle.Fill;
            notesLabel.ForeColor = Text1;
            notesLabel.Padding = new Padding(4);
            var noteScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // The later Dock = None overrides the earlier Fill. The label ends up auto-sized and
            // undocked, growing downward inside noteScroll so that panel can scroll it.
            notesLabel.AutoSize = true;
            notesLabel.MaximumSize = new Size(380, 0);
            notesLabel.Dock = DockStyle.None;
            noteScroll.Controls.Add(notesLabel);
            noteScroll.Resize += (s, e) =>
                notesLabel.MaximumSize = new Size(Math.Max(200, noteScroll.Width - 14 - SystemInformation.VerticalScrollBarWidth), 0);
            // Horizontal scrolling is turned off, so the notes only scroll vertically.
            noteScroll.HorizontalScroll.Enabled = false;
            setupCard.Controls.Add(noteScroll);
            noteScroll.BringToFront();

            retryLink.Dock = DockStyle.Bottom;
            retryLink.Height = 22;
            retryLink.LinkColor = Accent;
            retryLink.ActiveLinkColor = Color.White;
            retryLink.TextAlign = ContentAlignment.MiddleLeft;
            retryLink.Text = "Not working? Try another setup";
            retryLink.LinkClicked += (s, e) => TryAnotherSetup();
            setupCard.Controls.Add(retryLink);
            sideStack.Controls.Add(setupCard, 0, 1);
            grid.Controls.Add(sideStack, 1, 4);
        }

        Control BuildLibraryPanel()
        {
            // The view picker sits in row 0 and the search box in row 1. The list fills row 2 and
            // the footer takes row 3.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0), BackColor = Bg, Padding = new Padding(2) };
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Search
            searchBox.Dock = DockStyle.Fill;
            Cue(searchBox, "Search games...");
            searchBox.BackColor = Panel;
            searchBox.ForeColor = Text1;
            searchBox.BorderStyle = BorderStyle.FixedSingle;
            searchBox.Font = UiFont.Text(11f, GraphicsUnit.Point);
            searchBox.Margin = new Padding(2, 0, 2, 8);
            // The list is refiltered on every change to the search text.
            searchBox.TextChanged += (s, e) => FillList(false);
            searchBox.KeyDown += (s, e) =>
            {
                bool arrow = e.KeyCode == Keys.Up || e.KeyCode == Keys.Down;
                if (arrow && gameList.Items.Count > 0)
                {
                    // Up and Down move the list selection while the focus stays in the search box.
                    // The new index is clamped to the list's range, so from no selection (-1) both
                    // Up and Down land on 0, and Down on the last item stays there. Handled keeps
                    // the keys from moving the text caret.
                    gameList.SelectedIndex = Compat.Clamp(gameList.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1), 0, gameList.Items.Count - 1);
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.Enter)
                {
                    StartWhenReady();
                    // SuppressKeyPress stops the Enter key press from reaching the text box after
                    // the game has been started.
                    e.SuppressKeyPress = true;
                }
            };
            grid.Controls.Add(searchBox, 0, 1);

            // View picker
            viewBox.Dock = DockStyle.Fill;
            viewBox.DropDownStyle = ComboBoxStyle.DropDownList;
            viewBox.FlatStyle = FlatStyle.Flat;
            viewBox.BackColor = Panel;
            viewBox.ForeColor = Text1;
            viewBox.Font = UiFont.Text(10f, GraphicsUnit.Point);
            viewBox.MaxDropDownItems = 24;
            viewBox.Margin = new Padding(2, 0, 2, 6);
            viewBox.SelectedIndexChanged += (s, e) =>
            {
                // fillingViews lets code repopulate the view list without saving a view or
                // refilling the game list.
                if (fillingViews)
                    return;
                var view = viewBox.SelectedItem as ViewItem;
                if (view == null)
                    return;
                // The chosen view key is saved to settings at once, before the list is refilled.
                settings.View = view.Key;
                settings.Save();
                FillList(true);
                // If the Top 100 view is chosen while its stored list is empty, the status line
                // tells the user how to fetch it.
                if (view.Key == "top100" && LemonTop.Load(settings).Count == 0)
                    SetStatus("Press Enter (or A) on the first line to get the Lemon Amiga Top 100.", Text2);
            };
            new ToolTip().SetToolTip(viewBox, "Show all games, your favourites, recently played, a genre or the Lemon Amiga Top 100  (LB / RB on the pad)");
            grid.Controls.Add(viewBox, 0, 0);

            // The list itself, with the empty-library hint on top
            var listHolder = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            gameList.Dock = DockStyle.Fill;
            // The list gets delegates for covers, favourite marks and update notes. Update notes
            // are an empty string while update checks are off in settings.
            gameList.CoverPath = e => ArtService.CoverFile(settings, e.Title);
            gameList.IsFavourite = IsFavourite;
            gameList.UpdateFor = e => settings.CheckWhdUpdates ? WhdUpdates.PendingFor(settings, e) : "";
            gameList.SelectedIndexChanged += (s, e) =>
            {
                // Restarting the timer on every selection change means fast scrolling through the
                // list loads only the entry that is selected when the timer finally ticks.
                selectDelay.Stop();
                selectDelay.Start();
            };
            gameList.DoubleClick += (s, e) => StartWhenReady();
            gameList.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    StartWhenReady();
                    e.SuppressKeyPress = true;
                }
            };
            gameList.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right)
                    return;
                // A right click first selects the item under the pointer, so the context menu acts
                // on that item. Clicking empty space returns -1 and leaves the selection as it
                // was.
                int index = gameList.IndexFromPoint(e.Location);
                if (index >= 0)
                    gameList.SelectedIndex = index;
            };
            gameList.ContextMenuStrip = BuildListMenu();

            selectDelay.Tick += (s, e) =>
            {
                // The timer is stopped first so each burst of selection changes leads to one tick.
                selectDelay.Stop();
                var picked = gameList.SelectedItem as LibraryEntry;
                if (picked == null)
                    return;
                // An entry marked Missing shows the away panel instead of being loaded.
                if (picked.Missing)
                {
                    ShowAway(picked);
                    return;
                }
                if (awayPanel.Visible)
                    HideAway();
                // The entry is reloaded only when a different object is picked, checked by
                // reference.
                if (!ReferenceEquals(picked, entry))
                    LoadEntry(picked, false);
            };

            libEmpty.Dock = DockStyle.Fill;
            libEmpty.TextAlign = ContentAlignment.MiddleCenter;
            libEmpty.ForeColor = Text2;
            libEmpty.BackColor = Panel;
            libEmpty.Text = "No games yet.\n\nPut games in the \"Games\" folder\nnext to the launcher, click  + Add folder,\nor drop games onto this window.";
            // Any error creating the Games folder is swallowed, so the panel is still built.
            try
            {
                Directory.CreateDirectory(LibraryIndex.GamesFolder);
            }
            catch
            {
            }
            listHolder.Controls.Add(gameList);
            listHolder.Controls.Add(libEmpty);
            // The empty-library hint shares the holder with the list and covers it while it is in
            // front.
            libEmpty.BringToFront();
            grid.Controls.Add(listHolder, 0, 2);

            // Footer: buttons, count and links
            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // These starting widths of 120, 56 and 118 match FitLayout's wide settings, which
            // shrink them to 100, 50 and 82 in a narrow layout.
            Style(addFolderButton, "+  Add folder", Edge, 120);
            addFolderButton.Dock = DockStyle.Fill;
            addFolderButton.Click += (s, e) => AddFolder();
            Style(rescanButton, "Scan", Edge, 56);
            rescanButton.Click += async (s, e) => await Rescan(false);
            Style(allArtButton, "Get all art", Edge, 118);
            allArtButton.Click += async (s, e) => await FetchAllArtAsync();

            var tips = new ToolTip();
            tips.SetToolTip(rescanButton, "Look for new games in your folders");
            tips.SetToolTip(allArtButton, "Download box art and screenshots for every game in the list");
            tips.SetToolTip(addFolderButton, "Add a folder that contains Amiga games (zips, disk images, WHDLoad folders)");
            footer.Controls.Add(addFolderButton, 0, 0);
            footer.Controls.Add(rescanButton, 1, 0);
            footer.Controls.Add(allArtButton, 2, 0);

            footer.RowCount = 2;
            libCount.AutoSize = true;
            libCount.ForeColor = Text2;
            libCount.Margin = new Padding(4, 6, 0, 0);
            footer.Controls.Add(libCount, 0, 1);
            footer.SetColumnSpan(libCount, 3);

            footer.RowCount = 3;
            // The copies link has a fixed height with AutoEllipsis, so long text is cut off with
            // an ellipsis instead of wrapping.
            copiesLink.AutoSize = false;
            copiesLink.Dock = DockStyle.Fill;
            copiesLink.Height = 22;
            copiesLink.AutoEllipsis = true;
            copiesLink.Margin = new Padding(4, 2, 0, 0);
            copiesLink.LinkColor = Accent;
            copiesLink.ActiveLinkColor = Text1;
            copiesLink.LinkBehavior = LinkBehavior.HoverUnderline;
            copiesLink.Visible = false;
            copiesLink.LinkClicked += (s, e) => AskCopies(true);
            footer.Controls.Add(copiesLink, 0, 2);
            footer.SetColumnSpan(copiesLink, 3);

            footer.RowCount = 4;
            programsLink.AutoSize = false;
            programsLink.Dock = DockStyle.Fill;
            programsLink.Height = 22;
            programsLink.Margin = new Padding(4, 2, 0, 0);
            programsLink.LinkColor = Accent;
            programsLink.ActiveLinkColor = Text1;
            programsLink.LinkBehavior = LinkBehavior.HoverUnderline;
            programsLink.Text = "Get programs: Workbench, ProTracker, OctaMED, AMOS ...";
            programsLink.Visible = false;
            programsLink.LinkClicked += ProgramsLinkClicked;
            footer.Controls.Add(programsLink, 0, 3);
            footer.SetColumnSpan(programsLink, 3);

            grid.Controls.Add(footer, 0, 3);
            // Unlike BuildGamePanel, this method does not insert its grid anywhere. The caller
            // must add the returned control to the form.
            return grid;
        }
    }
}
