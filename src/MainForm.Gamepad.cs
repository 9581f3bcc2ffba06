/*
 * Builds the picture and document side of the launcher window, steers the launcher and its dialogs
 * from gamepad commands, and runs quick save and quick load around a running game. Pad commands
 * come from the navigator and are posted to OnPad on the UI thread. OnPad sends each one to a
 * front modal dialog as keystrokes, to another known form, or to the game list here. Quick save
 * and quick load set quickAction and then quit the session. FinishQuickAction consumes that flag
 * after the game has closed and restarts the game from the quick-save file. The WHDLoad badge and
 * the weekly sweep clear or keep the pending update in whdUpdate and settings, and two environment
 * variables drive scripted pad input and a quick-save test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AmigaWinLauncher;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Lays out a 2-column by 6-row grid: music bar, box art, two rows of screenshots, art links,
    /// then document buttons. The box art and the music bar span both columns.
    /// </summary>
    private Control BuildArtPanel()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 6,
            Margin = new Padding(0),
            BackColor = Bg,
            Padding = new Padding(2)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // music bar
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 58)); // box art
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 21)); // screenshots
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 21));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // art source + fix-the-match links
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // doc buttons

        var musicBar = BuildMusicBar();
        root.Controls.Add(musicBar, 0, 0);
        root.SetColumnSpan(musicBar, 2);

        coverBox.Dock = DockStyle.Fill;
        coverBox.Margin = new Padding(2, 0, 2, 8);
        coverBox.Placeholder = "Box art appears here";
        coverBox.Click += (_, _) => ShowViewer(coverBox.Image);
        root.Controls.Add(coverBox, 0, 1);
        root.SetColumnSpan(coverBox, 2);

        // Screenshot i goes to column i % 2 and row 2 + i / 2, so boxes 0 to 3 land at (0,2),
        // (1,2), (0,3) and (1,3).
        for (var i = 0; i < 4; i++)
        {
            var box = shotBoxes[i];
            box.Dock = DockStyle.Fill;
            box.PixelArt = true;
            box.Margin = new Padding(2);
            box.Placeholder = "";
            // The lambda captures this iteration's box, so each click opens the viewer on its own
            // image.
            box.Click += (_, _) => ShowViewer(box.Image);
            root.Controls.Add(box, i % 2, 2 + i / 2);
        }

        var links = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 6, 0, 0)
        };
        foreach (var linkLabel in new[] { artSource, artFix })
        {
            linkLabel.AutoSize = true;
            linkLabel.LinkColor = Accent;
            linkLabel.ActiveLinkColor = Color.White;
            linkLabel.ForeColor = Text2;
            linkLabel.Margin = new Padding(2, 2, 0, 0);
        }

        artSource.LinkClicked += (_, _) =>
        {
            // The link's Tag holds the art source URL, and a click with no URL or an empty one
            // does nothing.
            if (artSource.Tag is string url && url.Length > 0)
                OpenUrl(url);
        };
        artFix.Text = "Wrong pictures? Find the right game…";
        artFix.LinkClicked += (_, _) => FixArtMatch();
        links.Controls.Add(artSource);
        links.Controls.Add(artFix);

        root.Controls.Add(links, 0, 4);
        root.SetColumnSpan(links, 2);

        docBar.Dock = DockStyle.Fill;
        docBar.AutoSize = true;
        docBar.WrapContents = true;
        docBar.Margin = new Padding(0, 4, 0, 0);
        root.Controls.Add(docBar, 0, 5);
        root.SetColumnSpan(docBar, 2);

        // Starts with no art, so the panel shows its placeholders until a game is chosen.
        ShowArt(null, null);
        return root;
    }

    private void ShowViewer(Image? clicked)
    {
        if (clicked == null || artImages.Count == 0) return;
        // IndexOf gives -1 for an image that is not in artImages, and Math.Max turns that into the
        // first picture.
        using var viewer = new ImageViewer(artImages, Math.Max(0, artImages.IndexOf(clicked)), entry?.Title ?? "");
        viewer.ShowDialog(DialogOwner);
    }

    private void ShowDocViewer(string text, string title)
    {
        using var viewer = new DocViewer(text, title);
        viewer.ShowDialog(DialogOwner);
    }

    /// <summary>
    /// Rebuilds the document bar from scratch on each call: a status label, one button per
    /// document, and a reviews button when reviews are cached.
    /// </summary>
    private void ShowDocs(LibraryEntry le, DocInfo? info, string? busy = null)
    {
        docBar.SuspendLayout();
        // Copies the controls to a list first, then disposes each old button and label before
        // clearing the bar.
        foreach (var old in docBar.Controls.Cast<Control>().ToList()) old.Dispose();
        docBar.Controls.Clear();
        if (le != null)
        {
            var docs = new List<DocEntry>(info?.Docs ?? new List<DocEntry>());
            // Local documents from the game's files are added only when le is the game currently
            // loaded, since current.FilesDir belongs to that game.
            if (current != null && entry == le)
            {
                try { docs.AddRange(DocService.LocalDocs(current.FilesDir, le.Sources)); } catch { }
            }

            docBar.Controls.Add(new Label
            {
                AutoSize = true,
                ForeColor = Text2,
                Margin = new Padding(2, 9, 4, 0),
                Text = busy ?? (docs.Count > 0 ? "Docs:" : info != null ? "No manual online for this game." : "")
            });
            foreach (var doc in docs)
            {
                var button = new Button();
                Style(button, doc.ButtonText, doc.Scanned ? Accent : Bg, 10);
                button.AutoSize = true;
                button.Padding = new Padding(6, 0, 6, 0);
                button.Height = 28;
                button.Margin = new Padding(2, 3, 2, 3);
                button.Click += async (_, _) =>
                {
                    // The button stays disabled while the text is read on a worker thread, so
                    // repeated clicks do not start more reads.
                    button.Enabled = false;
                    // A text file opens in the reader; a scanned manual opens its PDF in the PDF program.
                    string? text = null;
                    // A failed read or an empty FilePath leaves text null, so the click falls
                    // through to the PDF link when one exists.
                    try { if (doc.FilePath.Length > 0) text = await TaskEx.Run(() => DocService.ReadText(doc.FilePath)); } catch { }
                    button.Enabled = true;
                    if (text != null) ShowDocViewer(text, doc.Title);
                    else if (doc.Pdf.Length > 0) OpenUrl(doc.Pdf);
                };
                docBar.Controls.Add(button);
            }

            // The reviews, from the Amiga magazines - each opens its article.
            var reviews = Reviews.Cached(settings, le.Title);
            // The button only appears when reviews are already cached. A click fetches a fresh
            // list and opens the first article.
            if (reviews is { Count: > 0 })
            {
                var avg = Reviews.Average(reviews);
                var button = new Button();
                Style(button, $"Reviews ({reviews.Count}{(avg.Length > 0 ? ", avg " + avg : "")})", Bg, 10);
                button.AutoSize = true;
                button.Padding = new Padding(6, 0, 6, 0);
                button.Height = 28;
                button.Margin = new Padding(2, 3, 2, 3);
                var tip = new ToolTip();
                tip.SetToolTip(button, "The game's reviews in the Amiga magazines - each opens its article (with the scanned pages) in the Amiga Magazine Rack");
                // ShowDocs disposes old buttons on every rebuild, and this releases the tooltip
                // along with its button.
                button.Disposed += (_, _) => tip.Dispose();
                button.Click += async (_, _) =>
                {
                    button.Enabled = false;
                    var fresh = await Reviews.FetchAsync(settings, le.Title);
                    button.Enabled = true;
                    if (fresh.Count > 0) OpenUrl(fresh[0].Url);
                };
                docBar.Controls.Add(button);
            }
        }
        docBar.ResumeLayout();
    }

    private void UpdatePadHint()
    {
        var profile = PadProfiles.Current();
        // With no known profile, the labels fall back to the Xbox button names.
        string L(string k) => PadProfile.Labels(profile?.Style ?? PadStyle.Xbox, k);
        padHint.Text = (profile != null ? profile.Name : "Gamepad") + ":   " +
                       L("a") + " play    " + L("x") + " continue    " + L("y") + " pictures    " +
                       L("back") + " music    " + L("lb") + "/" + L("rb") + " lists    " +
                       L("lt") + "/" + L("rt") + " page    L3 Big Picture    R3 random      In game: hold " + L("back") + " + " +
                       L("b") + " = back here";
        // A pad the launcher does not know is announced with its own words - guessed
        // buttons get a message rather than a silence.
        if (profile == null || profile.Id == padAnnounced) return;
        padAnnounced = profile.Id;
        settings.PadsSeen ??= new();
        // A pad seen before is announced again only when its buttons are guessed.
        if (settings.PadsSeen.Contains(profile.Id) && !profile.Guessed) return;
        // A new pad id is recorded and saved so it counts as seen on the next run.
        if (!settings.PadsSeen.Contains(profile.Id))
        {
            settings.PadsSeen.Add(profile.Id);
            settings.Save();
        }
        SetStatus(profile.Guessed
            ? "New gamepad: " + profile.Name + ". The launcher does not know this pad - its buttons are guessed. Settings → Gamepad → Teach… sets them in a minute."
            : "Gamepad found: " + profile.Name + " (" + profile.StyleText + ").",
            profile.Guessed ? Warn : Go);
    }

    private void StartPadNavigation()
    {
        // The hint shows at once if a pad is already connected.
        padHint.Visible = Gamepads.Count() > 0;
          // A newly plugged-in pad shows up a few seconds late - keep looking for a while
          var search = new System.Windows.Forms.Timer { Interval = 4000 };
          // At most two ticks. If no pad is found at 4 seconds the timer stops. If one is found,
          // the hint shows and a last check runs 10 seconds later, after which the timer stops.
          search.Tick += (_, _) => { if (Gamepads.Count() > 0) { padHint.Visible = true; if (search.Interval < 10000) { search.Interval = 10000; return; } } search.Stop(); };
          search.Start();

        nav.Allowed = () => PadNavigator.OursInFront();
        // Each command is posted to the form through BeginInvoke, so OnPad runs on the UI thread.
        nav.Command += cmd => BeginInvoke(new Action(() => OnPad(cmd)));
        nav.Begin();

        // Automation: AWL_TEST_PAD=Down,Down,Accept presses buttons through the same
        // path as a real pad, a couple of seconds in (the window must be shown first).
        var injected = Environment.GetEnvironmentVariable("AWL_TEST_PAD");
        if (string.IsNullOrEmpty(injected)) return;
        // The variable is a comma-separated list of command names, each trimmed and parsed into a
        // PadCommand.
        var script = injected.Split(',').Select(x => Compat.ParseEnum<PadCommand>(x.Trim())).ToList();
        ForceForeground();
        // Starting at -8 with 500 ms ticks gives eight idle ticks, so the first scripted command
        // runs on the ninth tick, about 4.5 seconds in.
        var step = -8;
        var t = new System.Windows.Forms.Timer { Interval = 500 };
        t.Tick += (_, _) =>
        {
            if (step < script.Count)
            {
                // Entries that parsed to None only use up a tick.
                if (step >= 0 && script[step] != PadCommand.None) OnPad(script[step]);
                step++;
            }
            else t.Stop();
        };
        t.Start();
    }

    private void OnPad(PadCommand cmd)
    {
        // Commands are dropped while the launcher's own window is not in front.
        if (!PadNavigator.OursInFront()) return;
        padHint.Visible = true;   // pressing a button means there IS a pad
        var front = Form.ActiveForm;
        // A control may have taken focus without the launcher's window coming forward
        // (after a modal dialog, or when a started game had it) - bring it round then.
        var showing = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !f.IsDisposed);
        if (showing != null && front != showing) { ForceForeground(showing); front = Form.ActiveForm ?? showing; }

        // The learn screen knows its own buttons.
        if (front is PadLearnForm || showing is PadLearnForm) return;

        // Big Picture and Random only act when the main window itself is in front.
        if (cmd == PadCommand.BigPicture && front == this) { OpenBigPicture(); return; }
        if (cmd == PadCommand.Random && front == this) { PlayRandom(null); return; }
        if (front is AttractForm attract) { attract.Pad(cmd); return; }
        if (front is BigPictureForm big) { big.Pad(cmd); return; }
        if (front != this)
        {
            // A dialog in front of the launcher - move through it the way the pad
            // navigates here: down/up between controls, right/left along a row, A = OK.
            var list = front == null || front is ImageViewer or DocViewer or SaveDialog or AboutForm;
            var sel = front?.ActiveControl;
            // In SendKeys syntax "+{TAB}" is Shift+Tab. A space presses a focused button or
            // toggles a check box or radio button. In a ComboBox, Right and Left step through its
            // items.
            var keys = cmd switch
            {
                PadCommand.Down => list || sel is ListBox ? "{DOWN}" : "{TAB}",
                PadCommand.Up => list || sel is ListBox ? "{UP}" : "+{TAB}",
                PadCommand.Right => !list && sel is ComboBox ? "{DOWN}" : "{RIGHT}",
                PadCommand.Left => !list && sel is ComboBox ? "{UP}" : "{LEFT}",
                PadCommand.PageDown or PadCommand.NextList => list ? "{PGDN}" : "{TAB}",
                PadCommand.PageUp or PadCommand.PrevList => list ? "{PGUP}" : "+{TAB}",
                PadCommand.Accept or PadCommand.Start => sel is CheckBox or Button or RadioButton ? " " : "{ENTER}",
                PadCommand.Back => "{ESC}",
                _ => null
            };
            // A failed SendKeys call is ignored, and the command is always consumed here.
            if (keys != null) try { SendKeys.Send(keys); } catch { }
            return;
        }

        switch (cmd)
        {
            case PadCommand.Up: MoveSelection(-1); break;
            case PadCommand.Down: MoveSelection(1); break;
            // A page moves the selection eight games.
            case PadCommand.PageUp: MoveSelection(-8); break;
            case PadCommand.PageDown: MoveSelection(8); break;
            // The list cycles with wrap-around. With 3 lists, Next from index 2 gives (2+1+3)%3 =
            // 0, and Prev from 0 gives (0-1+3)%3 = 2. No selection (-1) counts as 0. With fewer
            // than two lists the guard fails and nothing happens.
            case PadCommand.PrevList or PadCommand.NextList when viewBox.Items.Count > 1:
                var n = viewBox.Items.Count;
                viewBox.SelectedIndex = (Math.Max(0, viewBox.SelectedIndex) +
                    (cmd == PadCommand.NextList ? 1 : -1) + n) % n;
                SetStatus("Showing: " + ((ViewItem)viewBox.SelectedItem!).Name, Text2);
                break;
            // Accept does nothing on an empty game list.
            case PadCommand.Accept or PadCommand.Start when gameList.Items.Count > 0:
                StartWhenReady();
                break;
            case PadCommand.Continue:
                ContinueLatest();
                break;
            case PadCommand.Pictures:
                if (artImages.Count > 0) ShowViewer(coverBox.Image ?? artImages[0]);
                else SetStatus("No pictures for this game.", Text2);
                break;
            case PadCommand.Music:
                // Pressing the music button pauses a playing tune, otherwise it starts the
                // playlist.
                if (ModPlayer.Active && !ModPlayer.Paused) MusicPause();
                else if (playlist.Count > 0) MusicPlay();
                else SetStatus("No music for this game (put tunes in the Music folder).", Text2);
                break;
            // Left and Right step through the game's versions with the same wrap-around, and only
            // when the version box is visible with more than one entry.
            case PadCommand.Left or PadCommand.Right when versionBox.Visible && versionBox.Items.Count > 1:
                var m = versionBox.Items.Count;
                versionBox.SelectedIndex = (versionBox.SelectedIndex + (cmd == PadCommand.Right ? 1 : -1) + m) % m;
                break;
            // Back clears a non-empty search. With an empty search it does nothing.
            case PadCommand.Back when searchBox.Text.Length > 0:
                searchBox.Text = "";
                break;
        }
    }

    // Windows' focus rules refuse SetForegroundWindow from a background process - so
    // a window that opened under the game stayed behind it, with the launcher
    // silently accepting pad buttons it could never be seen pressing.
    private void ForceForeground() => ForceForeground(this);

    /// <summary>
    /// Attaches this thread's input to the thread of the current foreground window so that the
    /// foreground request is accepted, then detaches again.
    /// </summary>
    private void ForceForeground(Form form)
    {
        try
        {
            var fgWindow = GetForegroundWindow();
            var fgThread = fgWindow == IntPtr.Zero ? 0u : GetWindowThreadProcessId(fgWindow, IntPtr.Zero);
            var me = GetCurrentThreadId();
            // Only attaches when a foreground thread exists and is a different thread, and only
            // detaches if the attach succeeded.
            var attached = fgThread != 0 && fgThread != me && AttachThreadInput(me, fgThread, true);
            BringWindowToTop(form.Handle);
            SetForegroundWindow(form.Handle);
            if (attached) AttachThreadInput(me, fgThread, false);
        }
        catch { }
        // Activate runs even when a native call throws.
        form.Activate();
    }

    private void MoveSelection(int delta)
    {
        var count = gameList.Items.Count;
        if (count == 0) return;
        // With no selection the move always lands on the first game. Otherwise it is clamped: 20
        // games, index 15, +8 gives 23, clamped to 19.
        var next = gameList.SelectedIndex < 0 ? 0 : Compat.Clamp(gameList.SelectedIndex + delta, 0, count - 1);
        gameList.SelectedIndex = next;
        if (!gameList.Focused) gameList.Focus();
    }

    private void ContinueLatest()
    {
        // The saves belong to the game in the window - a list selection another game holds
        // would make X resume THAT game, one that never ran here.
        if (gameList.SelectedItem is LibraryEntry sel && !ReferenceEquals(sel, entry))
        {
            SetStatus("One moment - reading the game...", Text2);
            return;
        }
        // Nothing can resume until a game and its work folder are loaded.
        if (current == null || game == null) return;

        var auto = 0;
        var latest = DateTime.MinValue;
        // Picks the newest numbered save. The strict > keeps the lower slot when two save times
        // are equal.
        for (var i = 1; i <= SaveSlots.Count; i++)
            if (SaveSlots.Has(current.WorkDir, i) && SaveSlots.When(current.WorkDir, i) > latest)
            { latest = SaveSlots.When(current.WorkDir, i); auto = i; }

        // The quick save wins only if it is newer than every slot save. With no slot saves, latest
        // stays MinValue, so any quick file wins.
        var quick = File.Exists(QuickFile) && File.GetLastWriteTime(QuickFile) > latest;
        if (quick) StartGame(0, QuickFile);
        else if (auto > 0) StartGame(auto);
        else SetStatus("No saves for this game yet - press A to start it.", Text2);
    }

    private void AddPadRow(GameCandidate c, GameHints hints)
    {
        var lbl = new Label
        {
            Text = "Gamepad buttons", AutoSize = true, MaximumSize = new Size(146, 0),
            ForeColor = Text2, Margin = new Padding(3, 8, 3, 3)
        };
        var button = new Button
        {
            Text = "Change...", Dock = DockStyle.Fill, Height = 26, Margin = new Padding(3, 3, 3, 3)
        };
        Style(button, "Change...", Bg, 10);
        button.Dock = DockStyle.Fill;
        button.Height = 26;
        button.Margin = new Padding(3, 3, 3, 3);
        button.Click += (_, _) =>
        {
            // The dialog starts from the base button layout for this game's hints plus the user's
            // current overrides.
            var effective = PadLayout.Base(settings, hints);
            using var dialog = new PadMapDialog(c.Title, effective,
                opts.PadMap ?? new Dictionary<string, string>(),
                false, settings.PadShortcuts);
            if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
            // An accepted mapping is stored in opts and written to options.json in the game's work
            // folder. A write failure is ignored, and RefreshPlan runs either way.
            opts.PadMap = dialog.Result;
            if (current != null)
                try { File.WriteAllText(Path.Combine(current.WorkDir, "options.json"), MiniJson.Serialize(opts)); } catch { }
            RefreshPlan();
        };

        // RowCount++ returns the old count, which becomes the index of the new row.
        var row = optionGrid.RowCount++;
        optionGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        optionGrid.Controls.Add(lbl, 0, row);
        optionGrid.Controls.Add(button, 1, row);
    }

    private void AddWhdOptions(GameCandidate c)
    {
        // Games whose slave declares no options add nothing to the grid.
        var defs = c.Slave?.Options ?? new List<WhdOption>();
        if (defs.Count == 0) return;
        opts.WhdOptions ??= new Dictionary<string, int>();

        var head = new Label
        {
            Text = "The game's own options (WHDLoad):", AutoSize = true, ForeColor = Accent,
            Margin = new Padding(3, 12, 3, 2)
        };
        var row = optionGrid.RowCount++;
        optionGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        optionGrid.Controls.Add(head, 0, row);
        optionGrid.SetColumnSpan(head, 2);

        foreach (var opt in defs)
        {
            // A list option ('L') offers its values by index, and a first value that is blank or
            // only dashes shows as "Off". Any other type becomes Off = 0 and On = 1.
            var values = opt.Type == 'L'
                ? opt.Values.Select((v, i) => (i, i == 0 && v.Trim('-', ' ').Length == 0 ? "Off" : v)).ToArray()
                : new[] { (0, "Off"), (1, "On") };
            AddOption(opt.Text, values,
                () => opts.WhdOptions.TryGetValue(opt.Key, out var v) ? v : 0,
                v => { if (v == 0) opts.WhdOptions.Remove(opt.Key); else opts.WhdOptions[opt.Key] = v; });
        }
    }

    /// <summary>
    /// With no game loaded this is an empty path, which never exists as a file.
    /// </summary>
    private string QuickFile => current == null ? "" : Path.Combine(SaveSlots.Dir(current.WorkDir), "quick.uss");

    private void StartPad()
    {
        // The previous watcher is disposed before a new one replaces it.
        pad?.Dispose();
        var map = plan != null ? PadLayout.Effective(settings, plan.Hints, opts) : new Dictionary<string, string>();
        // The handlers capture the session as it is now, so they keep talking to the session this
        // watcher was started for.
        var s = session;
        pad = new PadWatcher(() => s?.Window ?? IntPtr.Zero,
            trick => s?.Send(trick) == true, map, settings.PadShortcuts,
            PadProfiles.Current() is { XInput: false });
        pad.QuitRequested += () => s?.Quit();
        // Save, load, clip and screenshot requests are posted to the UI thread, and quit is called
        // on the session directly.
        pad.QuickSaveRequested += () => BeginInvoke(new Action(QuickSave));
        pad.QuickLoadRequested += () => BeginInvoke(new Action(QuickLoad));
        pad.ClipRequested += () => BeginInvoke(new Action(RecordClip));
        pad.ScreenshotRequested += () => BeginInvoke(new Action(TakeScreenshot));
        pad.Begin();
    }

    private void QuickSave()
    {
        // Only one quick action can be pending at a time, and only while a game is running.
        if (session?.Running != true || quickAction != QuickAction.None) return;
        quickAction = QuickAction.Save;
        toast.Flash("Quick save...");
        session.Quit();      // quitting saves the state and brings us back to FinishQuickAction
    }

    private void QuickLoad()
    {
        if (session?.Running != true || quickAction != QuickAction.None) return;
        // A quick load needs an existing quick-save file, otherwise it only shows the hint.
        if (!File.Exists(QuickFile)) { toast.Flash("No quick save yet - Ctrl+Shift+F5 (or Back+LB) saves one."); return; }
        quickAction = QuickAction.Load;
        toast.Flash("Quick load...");
        session!.Quit();
    }

    /// <summary>After the game closed: turn a pending quick save or quick load into a restart from the quick save.</summary>
    private bool FinishQuickAction()
    {
        // The flag is read and reset first, so each pending action is handled exactly once,
        // whatever path returns.
        var action = quickAction;
        quickAction = QuickAction.None;
        if (action == QuickAction.None || current == null || game == null) return false;

        var exit = SaveSlots.ExitFile(current.WorkDir);
        if (action == QuickAction.Save)
        {
            // A missing exit state, or one under 1024 bytes, counts as a failed save and the game
            // is not restarted.
            if (!File.Exists(exit) || new FileInfo(exit).Length < 1024)
            { toast.Flash("Quick save failed - the game was not running."); return false; }
            // The exit state replaces the quick file, and the last screenshot is saved beside it
            // as a PNG with the same name.
            Compat.MoveOverwrite(exit, QuickFile);
            try { lastShot?.Save(Path.ChangeExtension(QuickFile, ".png"), System.Drawing.Imaging.ImageFormat.Png); } catch { }
        }
        else if (File.Exists(exit))
            File.Delete(exit);

        // The game restarts from the quick file in both cases, and the method returns true to say
        // it did.
        StartGame(0, QuickFile);
        toast.Flash(action == QuickAction.Save ? "Saved - carrying on" : "Quick save loaded");
        return true;
    }

    private static void TestLogIfTesting(string text)
    {
        // Logs only when AWL_TEST_START is "1" or a quick test is set.
        if (Environment.GetEnvironmentVariable("AWL_TEST_START") != "1" && QuickTest == null) return;
        TestLog(text);
    }

    private static void TestLog(string text)
    {
        try
        {
            // Each line gets an HH:mm:ss stamp, and write errors are ignored.
            File.AppendAllText(Path.Combine(AppSettings.AppDir, "quicktest.log"),
                $"{DateTime.Now:HH:mm:ss} {text}\r\n");
        }
        catch { }
    }

    /// <summary>Starts the selected game, then quick save -> quick load -> a joystick-up
    ///   event sent to the running game, all logged to quicktest.log in the app dir.</summary>
    private void RunQuickTest()
    {
        TestLog("start " + game?.Title);
        StartGame();
        var steps = new (int Sec, Action Do)[]
        {
            (25, () => { TestLog($"quick save (running={session?.Running})"); QuickSave(); }),
            (55, () => { TestLog($"after save: running={session?.Running} quick={(File.Exists(QuickFile) ? new FileInfo(QuickFile).Length : 0)} png={File.Exists(Path.ChangeExtension(QuickFile, ".png"))}"); QuickLoad(); }),
            (80, () => { TestLog($"after load: running={session?.Running}");
                         TestLog($"EVT JOY2_UP 1 -> {session?.Send("EVT JOY2_UP 1")} / 0 -> {session?.Send("EVT JOY2_UP 0")}");
                         session?.Quit(); }),
            (95, () => TestLog($"done: running={session?.Running}")),
        };
        // Step times are measured from this moment, which comes after StartGame has returned.
        var clock = DateTime.Now;
        var next = 0;
        var t = new System.Windows.Forms.Timer { Interval = 500 };
        t.Tick += (_, _) =>
        {
            if (next >= steps.Length) { t.Stop(); return; }
            // Each 500 ms tick runs at most one step, the next one whose time has passed, so the
            // steps fire in order at about 25, 55, 80 and 95 seconds.
            if ((DateTime.Now - clock).TotalSeconds >= steps[next].Sec) steps[next++].Do();
        };
        t.Start();
    }

    private void BuildWhdBadge()
    {
        // Only shown once there is an update.
        Style(whdBadge, "⬆  Update available", Accent, 170);
        whdBadge.Height = 26;
        whdBadge.Margin = new Padding(16, 2, 0, 0);
        whdBadge.Visible = false;
        // A click and the first menu item both run the same update.
        whdBadge.Click += async (_, _) => await UpdateWhdInstall();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Update the WHDLoad install now", null, async (_, _) => await UpdateWhdInstall());
        // With no pending update, the menu opens the WHDLoad home page.
        menu.Items.Add("What's new (whdload.de)", null, (_, _) => OpenUrl(whdUpdate?.Page ?? "https://www.whdload.de/"));
        whdBadge.ContextMenuStrip = menu;
        rateRow.Controls.Add(whdBadge);
    }

    private async Task UpdateWhdInstall()
    {
        // A click with no pending update only hides the badge.
        if (whdUpdate == null) { whdBadge.Visible = false; return; }
        whdBadge.Visible = false;
        whdBadge.Text = "⬆  Updating…";
        whdBadge.Visible = true;
        whdBadge.Enabled = false;

        string failure = null;
        // Any exception becomes the failure text shown below, and the badge is re-enabled either
        // way.
        try { await WhdUpdates.ApplyAsync(settings, whdUpdate, game.Slave, game.Path); }
        catch (Exception ex) { failure = ex.Message; }

        whdBadge.Enabled = true;
        // The form may have closed during the await, and then no further controls are touched.
        if (IsDisposed) return;
        whdBadge.Visible = false;
        whdBadge.Text = "⬆  Update available";

        if (failure != null)
        {
            MessageBox.Show("The update did not complete:\n\n" + failure + "\n\nThe existing install is untouched.",
                "WHDLoad update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Cleared only on success, with the remembered one that puts the list's badge up. After a
        // failure the pending update is kept for the menu and for the next try.
        whdUpdate = null;
        // Passing null clears the remembered update for this game, which removes its badge from
        // the list when the list repaints.
        if (currentFor != null) WhdUpdates.Remember(settings, currentFor, null);
        gameList.Invalidate();
        FlashMessage("WHDLoad updated");
    }

    private async Task SweepWhdInstalls()
    {
        // At most once a week; without automatic updates the newer installs are only remembered.
        if (!settings.CheckWhdUpdates || DateTime.Now - settings.LastWhdSweep < TimeSpan.FromDays(7)) return;
        // The time is saved before the sweep starts, so a sweep that fails still waits a week
        // before the next try.
        settings.LastWhdSweep = DateTime.Now;
        settings.Save();
        var found = await WhdUpdates.UpdateAllAsync(settings, library.Entries, settings.AutoUpdateWhd, null);
        // Updates only count when automatic updating is on. Otherwise no status is shown.
        var copies = settings.AutoUpdateWhd ? found.done.Count : 0;
        if (IsDisposed || copies == 0) return;
        SetStatus("Updated WHDLoad in " + copies + " installed game" + (copies == 1 ? "" : "s"), Text2);
    }
}
