/*
 * Shows a fixed-size dialog with three read-only text pages (About, Help, Changelog) that the user
 * moves between with a strip of tab buttons or with the keyboard. ShowPage is the one place that
 * sets the current page index, fills the shared text box and recolours the tabs, so the buttons,
 * the key handler and the constructor all route page changes through it. ProcessCmdKey catches
 * navigation keys before any control sees them: left and right switch pages, up and down keys
 * scroll the text through a Win32 message, and Enter or Escape closes the dialog. An optional
 * diagnostics delegate adds buttons that copy its text to the clipboard and open the log file in
 * Notepad. The page texts are static properties that build their strings each time they are read,
 * with the About page opening with the assembly version.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>The launcher's in-app guide and changelog: About, Help, Changelog.
    /// Tab / Right / Left move between the pages.</summary>
    internal sealed class AboutForm : Form
    {
        /// <summary>
        /// Win32 SendMessage, used only by ScrollBody to send EM_LINESCROLL to the text box's
        /// native window; the last argument carries a signed line count.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        private static string Version
        {
            get
            {
                var v = typeof(AboutForm).Assembly.GetName().Version;
                return v == null ? "" : string.Format("{0}.{1}", v.Major, v.Minor);
            }
        }

        /// <summary>
        /// The order of this array fixes the tab order and the page indices that startPage, page
        /// and tabs refer to. It is a field initializer, so it runs before the constructor body,
        /// and pages.Length is ready when the tab buttons are built. Each static text getter
        /// therefore runs once for each form that is created.
        /// </summary>
        private readonly (string Title, string Text)[] pages =
        {
            ("About", AboutText),
            ("Help", HelpText),
            ("Changelog", ChangelogText)
        };

        /// <summary>
        /// Matches pages index for index; ShowPage uses this to mark the button of the current
        /// page.
        /// </summary>
        private readonly Button[] tabs;
        /// <summary>
        /// One text box is shared by every page; ShowPage swaps its text instead of creating a
        /// control for each page.
        /// </summary>
        private readonly TextBox body = new TextBox();
        /// <summary>
        /// Index of the page on show, written only by ShowPage, so after a normal page step it
        /// stays between 0 and pages.Length - 1.
        /// </summary>
        private int page;

        /// <summary>diagnostics: produces the text copied to the clipboard for bug
        /// reports.</summary>
        public AboutForm(int startPage = 0, Func<string> diagnostics = null)
        {
            AmigaUi.StyleForm(this);
            Text = "AmigaWin Launcher — About";
            Font = UiFont.Text(10f);
            // The height is 640 at most and shrinks to fit short screens: a working area 700
            // pixels high gives 700 - 80 = 620, and one 768 high gives 688, which is capped to
            // 640.
            ClientSize = new Size(760, Math.Min(640, Screen.PrimaryScreen.WorkingArea.Height - 80));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form receive key events before the focused control, in step with
            // the ProcessCmdKey override, which takes the navigation keys first.
            KeyPreview = true;

            var logo = new AmigaLogo("AmigaWin Launcher " + Version) { Dock = DockStyle.Top, Height = 64 };

            var strip = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 44,
                Padding = new Padding(14, 6, 14, 0)
            };
            // One button is created for each entry in pages, so adding a page to the array also
            // adds its tab.
            tabs = new Button[pages.Length];
            for (int i = 0; i < pages.Length; i++)
            {
                // The copy gives each click handler its own index. A C# for loop shares one
                // variable across all closures, so capturing i would make every tab pass
                // pages.Length (3 here), which ShowPage would wrap to page 0.
                int j = i;
                // TabStop is off on every button so that focus never moves through them; Tab is
                // used for page changes in ProcessCmdKey.
                var b = new Button
                {
                    Text = pages[i].Title,
                    Width = 130, Height = 32,
                    TabStop = false
                };
                AmigaUi.StyleButton(b, false);
                // A click goes through ShowPage, the same path the keyboard takes, so the
                // highlight and text stay in step.
                b.Click += (_, __) => ShowPage(j);
                strip.Controls.Add(b);
                tabs[i] = b;
            }

            // The body is multiline and read-only with a vertical scroll bar. TabStop is off so it
            // never takes focus through the keyboard, and the scroll keys reach it only through
            // ScrollBody.
            body.Multiline = true;
            body.ReadOnly = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.Dock = DockStyle.Fill;
            body.BackColor = Ui.DarkBlue;
            body.ForeColor = Ui.White;
            body.BorderStyle = BorderStyle.None;
            body.Font = UiFont.Text(11f);
            body.TabStop = false;

            // The text box has no border, so this dark blue panel with padding gives the text a
            // margin in the same colour around it.
            var frame = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(16, 10, 16, 10),
                BackColor = Ui.DarkBlue
            };
            frame.Controls.Add(body);
            // An outer panel whose padding leaves a gap in the form's own background between the
            // frame and the tab strip and buttons.
            var box = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 8) };
            box.Controls.Add(frame);

            // With a right-to-left flow, the first control added sits at the far right: Close,
            // then Copy diagnostics and Open log when present, then the hint label to the left of
            // them.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 52,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(14, 6, 14, 6)
            };
            var close = new Button { Text = "Close", Width = 120, Height = 34, TabStop = false };
            AmigaUi.StyleButton(close, true);
            // Close() ends the dialog whether it was opened with Show or ShowDialog.
            close.Click += (_, __) => Close();
            buttons.Controls.Add(close);
            // The diagnostics and log buttons only appear when a caller passes a delegate; without
            // one, only Close and the hint label are shown.
            if (diagnostics != null)
            {
                var diag = new Button { Text = "Copy diagnostics", Width = 160, Height = 34, TabStop = false };
                AmigaUi.StyleButton(diag, false);
                // The delegate is called at each click, so the copied text reflects the state at
                // that moment. Errors from the delegate or from the clipboard are caught, the
                // button caption reports the result, and the exception goes to the log. The
                // caption is not reset afterwards, so it keeps the last result.
                diag.Click += (_, __) =>
                {
                    try { Clipboard.SetText(diagnostics()); diag.Text = "Copied ✓"; }
                    catch (Exception ex) { diag.Text = "Not copied"; Log.Error("copy diagnostics", ex); }
                };
                var openLog = new Button { Text = "Open log", Width = 110, Height = 34, TabStop = false };
                AmigaUi.StyleButton(openLog, false);
                // The log path is wrapped in quotes so that Notepad receives it as one argument
                // even if it contains spaces. Any failure to start Notepad is ignored, and the
                // button simply does nothing.
                openLog.Click += (_, __) => { try { System.Diagnostics.Process.Start("notepad.exe", "\"" + Log.FilePath + "\""); } catch { } };
                buttons.Controls.Add(diag);
                buttons.Controls.Add(openLog);
            }
            // The hint label describes gamepad buttons; this form handles only keyboard keys, so
            // those pad actions must arrive as the matching keys.
            buttons.Controls.Add(new Label
            {
                Text = "Pad: Left / Right = page,  Up / Down = scroll,  B = close",
                AutoSize = true, ForeColor = Ui.Grey,
                Margin = new Padding(3, 12, 20, 3)
            });
            // CancelButton makes Escape act as a click on Close. ProcessCmdKey already closes on
            // Escape first, so this mainly tells the form which button cancels the dialog.
            CancelButton = close;

            // WinForms docks controls in reverse order of adding, so the last added takes its edge
            // first. That order puts the logo at the very top, the tab strip under it and the
            // button row at the bottom, and the box, added first, fills the space left in the
            // middle.
            Controls.Add(box);
            Controls.Add(buttons);
            Controls.Add(strip);
            Controls.Add(logo);
            // Once the window is visible, focus is cleared and the selection is emptied, so the
            // text box shows no highlighted text or caret when the dialog first appears.
            Shown += (_, __) => { ActiveControl = null; body.SelectionLength = 0; };

            // The start page goes through the same wrapping as a key press, so a startPage of -1
            // opens the last page, Changelog.
            ShowPage(startPage);
        }

        /// <summary>
        /// Wraps one step past either end: from page 0, Left passes -1, giving (-1 + 3) % 3 = 2
        /// (Changelog), and from page 2, Right passes 3, giving (3 + 3) % 3 = 0 (About). It then
        /// loads that page's text and recolours every tab.
        /// </summary>
        private void ShowPage(int i)
        {
            page = (i + pages.Length) % pages.Length;
            // A multiline TextBox only breaks lines at CRLF, so bare LF newlines in the page
            // strings are widened to CRLF before display.
            body.Text = pages[page].Text.Replace("\n", "\r\n");
            // Putting the caret at the start with nothing selected brings each newly shown page
            // back to its top instead of keeping the previous page's scroll position.
            body.SelectionStart = 0;
            body.SelectionLength = 0;
            for (int j = 0; j < tabs.Length; j++)
            {
                // The current tab gets the orange background and selection ink; all others go back
                // to blue with white text, so exactly one tab is marked.
                tabs[j].BackColor = j == page ? Ui.Orange : Ui.Blue;
                tabs[j].ForeColor = j == page ? Ui.SelInk : Ui.White;
            }
        }

        /// <summary>
        /// Scrolls the text box view by whole lines without moving the caret. EM_LINESCROLL takes
        /// the horizontal count in wParam, zero here, and the vertical count in lParam, where a
        /// negative count scrolls up. Reading body.Handle creates the native window if it does not
        /// exist yet.
        /// </summary>
        private void ScrollBody(int lines)
        {
            const int EM_LINESCROLL = 0xB6;
            SendMessage(body.Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)lines);
        }

        /// <summary>
        /// Runs before the focused control handles the key, and returning true stops any further
        /// handling, so these keys never reach the buttons or the text box. keyData includes the
        /// modifier keys, so Shift+Tab or Ctrl+Right do not match any case and go to the base
        /// handler instead.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left: ShowPage(page - 1); return true;
                // Tab steps forward exactly like Right, wrapping from Changelog back to About.
                case Keys.Tab:
                case Keys.Right: ShowPage(page + 1); return true;
                // Up and Down scroll 3 lines, and Page Up and Page Down scroll 15, all through
                // ScrollBody.
                case Keys.Up: ScrollBody(-3); return true;
                case Keys.Down: ScrollBody(3); return true;
                case Keys.PageUp: ScrollBody(-15); return true;
                case Keys.PageDown: ScrollBody(15); return true;
                // Enter closes the dialog as well as Escape, because no button ever holds focus to
                // receive Enter.
                case Keys.Enter:
                case Keys.Escape: Close(); return true;
            }
            // All other keys, including any with modifiers, get the normal Form handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Puts the short version string in front of a verbatim text, so the first line of the
        /// About page matches the logo caption. The whole string is built again on each read.
        /// </summary>
        private static string AboutText
        {
            get
            {
                return
"AmigaWin Launcher " + Version + @"

Play Amiga 500 and 1200 games on Windows: drop a game in and press START.

AmigaWin Launcher is a front-end for the WinUAE emulator. It works out what each game needs - machine, chipset, memory, Kickstart, controllers, disk drives - and sets WinUAE up for it, so nobody has to learn the emulator's hundreds of settings to enjoy a game. It runs from any folder or USB stick, on Windows XP up to Windows 11.

Box art, screenshots and manuals come from OpenRetro.org, the setups from the WHDLoad database and OpenRetro, the Top 100 from Lemon Amiga. The launcher never downloads games: use your own game files.


Created by Pixel_Wizard, with the assistance of Claude (an AI by Anthropic), to benefit the Amiga community and to make the Amiga's games more accessible to everyone.

Only Amiga makes it possible.


Thanks to:
  Jon Example and everyone behind WinUAE
  Max Sample and the WHDLoad developers and installers
  OpenRetro.org, Lemon Amiga, the Amiberry project (WHDLoad database)
  the authors of libopenmpt
  and every Amiga coder, artist and musician who made these games.";
            }
        }

        /// <summary>
        /// Built from one verbatim literal, where each doubled quote stands for a single quote mark
        /// on screen. The column alignment depends on spaces and the fixed layout of the text box.
        /// </summary>
        private static string HelpText
        {
            get
            {
                return
@"GETTING STARTED
  1. Settings -> ""Download tools..."" fetches WinUAE and WHDLoad (free).
  2. Point Settings at your Kickstart ROMs (e.g. from Amiga Forever).
  3. Put games in the ""Games"" folder next to the launcher, or drop them onto the window.
  4. Pick a game and press START.

THE LIBRARY
  Show: (above the search) picks a list - all games, favourites, recently played, the Lemon Amiga Top 100, genres and more.
  Type to search. Right-click a game: favourite, my rating and notes, artwork, files.
  Under the game's title: click the stars to rate it, ""Add notes..."" for passwords and where you got to.
  Stats (top right): time played, most played, my top rated, never started (also lists under Show:).
  Ctrl+D = favourite.  F11 = Big Picture Mode.  F1 = this window.

WHILE PLAYING
  Ctrl+F11            back to the launcher (it asks which save slot keeps your progress)
  Ctrl+Shift+F5 / F9  quick save / quick load
  Ctrl+Shift+1...9    put that disk into DF0:  (games usually get their disks swapped automatically)
  Ctrl+Shift+R        record a 10-second preview clip for Big Picture
  Ctrl+Shift+S        screenshot - saved into the game's artwork, shown first
  F12                 WinUAE's own menu

GAMEPAD
  In the launcher:  d-pad / stick = move,  A or Start = play,  X = continue the newest save,
                    Y = pictures,  Back = music,  LB / RB = lists,  LT / RT = page,
                    stick click = Big Picture Mode
  While playing:    hold Back + B = back to the launcher  (Back = Select / Share / −)
                    Back + LB / Back + RB = quick save / quick load
                    Back + Y = record a preview clip,  Back + X = screenshot
  A is fire, B is joystick up (jump), Y the Amiga's 2nd fire button, X its 3rd, the right stick click opens the on-screen keyboard.
  Any pad works: Xbox and other XInput pads, PlayStation, Switch Pro, 8BitDo and more; buttons go by position
  (A = the bottom face button). Unknown pad: Settings -> Gamepad -> Teach... or Pad list.
  Options -> ""Gamepad buttons: Change..."" sets every button per game.

BIG PICTURE MODE
  Full screen for the TV. A = play, X = continue, Y = favourite, B = back to the desktop view, LB / RB = lists.
  Screenshots, your preview clips and your own videos (""Videos"" folder, named like the game) play beside the covers.
  A game with fewer than 4 pictures gets screenshots by itself while you play: the title screen and a few varied in-game ones (Settings -> Games switches it off).
  T = next theme, R = random game, D or left stick click = attract mode (a demo loop; fire plays the game shown).
  Back / Select or S = search: pick letters with the d-pad and A (or type), B deletes, X done, B again leaves the search.

DISKS
  Games that only read DF0: get their next disk inserted automatically when they ask for it.
  Games that use several drives get all their disks in DF0-DF3.
  A save disk is made for every game.

THE LOOK
  Every game starts with ""Amiga 1084 CRT (15 kHz)"" (Options -> Look): it recreates a Commodore 1084 monitor, sized for your screen and graphics card.

SETTINGS WORTH KNOWING
  Launcher look: the ""Look"" button at the top (or Settings): Workbench 1.3 (blue), Workbench 2.0 / 3.1 (grey), or like your Windows desktop (its light or dark mode and accent colour).
  Back up saves to: a folder (e.g. your Google Drive or OneDrive folder); after every game its saves, options,
  play time, ratings and notes are copied there - only what changed, nothing is ever deleted.
  To restore, copy a game's folder from the backup back into the Library folder.
  WHDLoad games: a newer install on whdload.de shows an orange ""Update available"" button under the game; the old slave is kept as .old.
  Settings -> WHDLoad installs: keep them up to date automatically, or ""Update all"".
  Boot screens: the Amiga's ""insert disk"" screen (floppies) and the CD32 / CDTV start-up animation before the game.
  New games / New demos: ""My sites…"" adds your own news sites (RSS / Atom, or a page that names its feed).
  Once a day the launcher looks on its itch.io page for a newer version and shows a link (nothing is installed by itself).

NOT WORKING?
  ""Not working? Try another setup"" (under the game) tries the next best machine.
  Options can be changed per game; the launcher remembers them.
  WHDLoad games need a real Kickstart 2.0 or newer ROM.";
            }
        }

        /// <summary>
        /// A single verbatim literal listing releases newest first. Its line breaks come through to
        /// the text box only after ShowPage widens them.
        /// </summary>
        private static string ChangelogText
        {
            get
            {
                return
@"1.16.0  (November 2026)
  * A third launcher look, ""Like my Windows desktop"" (Look button or Settings): Windows' own light or dark mode and accent colour, flat buttons and frames, the normal mouse pointer, and dark title bars and scroll bars in dark mode (Windows 10 / 11). On older Windows it is the light version with your selection colour. When Windows' colours change, the launcher says so; choosing the look again takes them over. Big Picture keeps its Amiga look.
  * The Android app is now its own download: AmigaWinDroid Launcher, a separate file on the same itch.io page. This download is the Windows launcher only.

1.15.0  (November 2026)
  * The download has an Android folder with AmigaWin Launcher for Android (Big Picture on a Samsung Galaxy phone, in Samsung DeX or on a TV through DeX; games play in RetroArch with its PUAE core) and how to set it up. Copy the launcher folder to a USB drive or the phone and the app finds it by itself.
  * After a game, a note says when screenshots were added to its pictures; Big Picture says that a game without pictures gets them while it's played.

1.14.0  (November 2026)
  * A game with fewer than 4 pictures gets screenshots by itself while you play: pictures are taken at moments spread over the session (only while the game is in front), and when it ends the most varied are kept - the title screen first, then in-game pictures that differ from each other and from the ones the game has. Black, blank and loading screens and repeats are left out. They show after your own and the downloaded ones and stay when artwork is fetched again. Settings -> Games switches it off.

1.13.2  (October 2026)
  * Leaving Big Picture always brings the launcher back (it could stay minimized after a game).

1.13.1  (October 2026)
  * Much faster start from a USB or other slow disk: every game's genres, players and manuals are kept in one file (one read instead of thousands - the window took one to two minutes to appear on a 2,700-game library on a USB disk), and the first start reads them in the background instead of making the window wait.
  * The library scan remembers which games are copies of each other (by file size and date): it read every copied game's files again on each start - 103 s on that library, now a few seconds.

1.13.0  (October 2026)
  * Much faster with big libraries: building the lists (""Show:"" and Big Picture's) took about half a second with 2,700 games and now takes about 20 ms; typing in the search no longer recounts every list (about 40 ms per letter instead of 600). Coming back from a game is quicker too.
  * The window opens where you left it - size, place and maximized - as long as that place is still on a screen.
  * Big Picture shows when a WHDLoad game has a newer install on whdload.de.
  * The log notes a slow list build, for bug reports.

1.12.0  (October 2026)
  * Games use as much of the screen as possible, in whole pixels, on any resolution. The Amiga 1084 CRT look gives each line as many whole screen rows as fit (NTSC games, with fewer lines, get more) and allows the picture up to 8% narrower than 4:3 rather than a whole row less: 1280 x 1024 and 1024 x 768 are now filled completely. The sharp looks (""4:3, borders trimmed"") scale pixel-perfect whenever that fills at least 90% of the height (1080p, 1280 x 1024, 4K), otherwise they stretch to fill.

1.11.2  (October 2026)
  * Fixed for 1280 x 1024 and other 5:4 / 4:3 screens: games were cropped at the sides with the Amiga 1084 CRT look (the picture is now sized to fit the width too), Big Picture's bottom line and scroller overlapped and ran off the screen, and the desktop window cut off a save slot and the option texts.

1.11.1  (October 2026)
  * Faster while playing: Big Picture and the attract mode no longer animate behind a running game (measured: up to a third of a CPU core), and the picture for the save slots is taken every 10 seconds instead of every 2.5 (and right when the launcher ends the game).
  * The log notes how much CPU the launcher used during each game.

1.11.0  (October 2026)
  * WHDLoad games with a newer install on whdload.de are marked with an orange ⬆ in the game list (checked once a week, gently: a game's page is only read when whdload.de's list shows a newer install).
  * Settings is split into four pages - Folders, Games & pad, Look & Big Picture, Online & backups - and fits without scrolling.

1.10.0  (October 2026)
  * WHDLoad install updates: for a WHDLoad game the launcher looks on whdload.de for a newer install of its slave (matched by the slave's own name, so German, CD32 or AGA versions are only compared with themselves). an orange ""Update available"" button under the game's title puts the new slave in place of the old one, which is kept as .old - only the install is downloaded, never game data. Old installs can fail with newer WHDLoad versions (e.g. ""error during resload_Patch"").
  * Settings -> WHDLoad installs: keep them up to date automatically (when a game is shown, and all once a week), or ""Update all"".

1.9.1  (October 2026)
  * Fixed: picking games quickly one after another could store a game's OpenRetro setup in the previous game's folder, so that game then started with another game's machine, memory and controls. Wrong setups are removed and fetched again.
  * Fixed: a WHDLoad game on a machine chosen by hand with Kickstart 1.3 (Amiga 500) stopped at the AmigaDOS prompt (""Unknown command Stack""); WHDLoad games now always get a Kickstart 2.0+ ROM.

1.9.0  (October 2026)
  * New categories: CD32 and CDTV (the discs, and the CD32 / CDTV versions of games) - in Show: and in Big Picture.
  * Discs say which system they are for (""CD32 disc"", ""CDTV disc"").

1.8.2  (October 2026)
  * Save backups: the CD32 / CDTV save memory is included in ""Back up now"", and after a CD game only the game's own folder is looked at (not the folder its disc image is in).
  * My sites: a removed site stays removed when the window is closed with its X.

1.8.1  (October 2026)
  * Fixed: the CDTV's start-up screen was off-centre (shifted left and down, cut off).

1.8.0  (October 2026)
  * Smaller screens (1366 x 768, 1280 x 720, 1024 x 600 ...): the launcher fills the screen and its layout fits - smaller header and logo, narrower columns, the artwork column left out when there is no room.
  * Boot screens (Settings, optional): floppy games show the Amiga's ""insert disk"" screen first, CD32 and CDTV games play the console's own start-up animation, then the disk or disc goes in.
  * CD32 games: the pad's buttons are the CD32 pad's by position on any pad (bottom red, right blue, left green, top yellow, LB / RB rewind / fast forward, Start play). CDTV games: B is the CDTV pad's second button.
  * Fixed: a CDTV or CD32 disc as .cue next to its .iso was not found (""No Amiga disk images"").
  * My news sites: add your own sites (any RSS / Atom feed, or a page that names its feed) to New games and New demos - ""My sites…"" in those lists.
  * The log now times the way back from a game (WinUAE closing, the save question, Big Picture's lists), to find the slow returns.

1.7.1  (October 2026)
  * ""Look ▼"" button at the top: switch between the Workbench 1.3 (blue) and 2.0 / 3.1 (grey) look in one click.

1.7.0  (October 2026)
  * My rating and notes: rate a game with 1-5 stars under its title, keep notes (passwords, level codes, where you got to). New lists: ""Top rated by me"" and ""Never started"".
  * Stats: time played in all, most played, top rated by me and the games never started; double-click one to go to it.
  * Screenshots while playing: Back + X on the pad or Ctrl+Shift+S - saved into the game's artwork and shown first (also in Big Picture and the attract mode). Fetching artwork again keeps them.
  * Save backups: choose a folder (e.g. Google Drive / OneDrive) in Settings; after every game its saves are copied there. ""Back up now"" copies every game's saves.
  * Launcher look: Workbench 1.3 (blue) or Workbench 2.0 / 3.1 (grey), in Settings.
  * Update check: once a day the launcher looks on its itch.io page and shows a link when a newer version is out.

1.6.7  (October 2026)
  * Fixed: with two pads connected, WinUAE could move player 1's buttons onto the other pad (e.g. an 8BitDo did nothing in Alien Breed 2 while an Xbox pad worked). Pads are now given to WinUAE by name.
  * The mouse stays in its port (menus, WHDLoad); a second pad is player 2 when chosen under Options -> Player 2.

1.6.6  (October 2026)
  * Pads: the first pad you press after starting the launcher is player 1 until you close it; the next pad is player 2, a third and fourth are players 3 and 4 (4-player adapter games).

1.6.5  (October 2026)
  * Two pads connected and one person playing: every pad controls player 1, so whichever pad you pick up works (no more control jumping between two pads in two-player games like Alien Breed 2). The second pad becomes player 2 only when two people use pads.
  * The log notes which pad is which player for each game.

1.6.4  (October 2026)
  * Two pads connected: player 1 is the pad you are using (the one pressed last in the launcher), the other is player 2. Before, Windows and WinUAE could count the pads in a different order, so a pad could do nothing in some games (e.g. an 8BitDo next to an Xbox pad).

1.6.3  (October 2026)
  * Back to the launcher with the pad: hold Back + B (Select + B on 8BitDo pads, where Select + Start pairs the pad). Back + Start still works on other pads.

1.6.2  (October 2026)
  * CD32 and CDTV games: .iso, .cue/.bin, .ccd, .mds, .nrg and .chd discs are found and play on a CD32 or CDTV, with the pad as a CD32 joypad.
  * A log (launcher.log) and About -> ""Copy diagnostics"" for bug reports; problems show a short note instead of a crash.
  * Starts much faster with big libraries (2,700 games: the list is there in 2 seconds instead of 16).
  * The release zip unpacks correctly everywhere; the first run no longer picks up a WinUAE left in a Temp folder; the title bar shows the full version.

1.6.1  (October 2026)
  * A game that is not on this PC (New games, New demos, Top 100) shows its own page - where it comes from, its picture and a Download or Open button - and START stays off, instead of the last game staying ready.
  * Downloads: saved under the game's own name, shown as your game straight away and selected, ready for START; scene.org files come through working mirrors; a web page sent instead of a file is refused.
  * Indie Retro News: each game links to the source the article names (itch.io, the author's page ...), not to the news article.
  * Newer games, PD games and demos get the 1 MB memory expansion they are written for (fixes ""returncode 20"" on start, e.g. AmiHexagon).

1.6  (October 2026)
  * Gamepads of every kind: Xbox and any XInput pad, PlayStation 4/5, Switch Pro, 8BitDo, Logitech and SNES-style pads are recognised and their buttons matched by position; on-screen hints use each pad's own button names. Others: the community pad list (SDL GameControllerDB) or ""Teach..."" in Settings.
  * Games found in more than one place are listed once; the launcher asks which copy to use and leaves the others untouched.
  * Play time for every game, in the game's details and in Big Picture.
  * Search that forgives: initials (""swos""), 2 = II, typos, genres and years; in Big Picture with the pad (Back / Select) or by typing.
  * New games and New demos: new Amiga releases from itch.io, Aminet, Indie Retro News and Pouët, with downloads where free.
  * Magazine reviews for each game, linking to its articles in the Amiga Magazine Rack.
  * Demos and PD games to download (demoscene classics, freeware games), from Aminet; the whole Assassins PD collection from amigapd.com and every Amiga demo on Pouët, searchable.
  * New lists: Demos and Programs. Programs shows where to get the well-known Amiga programs legally and downloads the free ones from Aminet.
  * Big Picture: the game you just played is highlighted when you come back (also after Random); a calmer look - softened title-screen backdrops, a pane behind the covers, title bands, cards for games without a cover, a lighter scroller and a glow round the selected game.
  * New fonts: Segoe UI and Bahnschrift for text, and an Amiga Workbench-style typeface of our own for titles - Amiga letterforms, smooth edges instead of blocks.
  * Removed: the black borders option.

1.5  (October 2026)
  * Automatic disk swapping: the next disk goes into DF0: about 2 seconds after a game checks for it, and fire is pressed for you; games that use more drives are noticed and remembered.
  * Big Picture Mode: full screen for the TV and the gamepad, with copper bars, the Boing Ball, a starfield, a sine scroller and Workbench windows; screenshots, preview clips and your own videos.
  * Lists and categories: favourites, recently played, genres, two players, co-op, AGA, WHDLoad, decades, with manual.
  * The Lemon Amiga Top 100, with your games marked and in-app updating.
  * A banner with the controls when a game starts.
  * Attract mode (a demo loop of your games, PRESS FIRE TO PLAY), Big Picture themes with classic title screens in each game's own colours, and a Random game button.
  * Mouse: ""Authentic Amiga feel"" by default; Screen: ""Fullscreen, 50 Hz"" for perfectly smooth scrolling; games pause while their window is not in front.
  * Look: ""Amiga 1084 CRT (15 kHz)"" - the Commodore monitor's scanlines, shape and phosphor stripes, sized for your display.
  * Pad: LB / RB switch lists, LT / RT page.
  * Pad: B = jump, Y = the Amiga's 2nd fire button (Turrican II and others use it), X = 3rd, right stick click = on-screen keyboard; WinUAE only gets the stick, d-pad and fire, so no button does two things.
  * Fixes: the save window works with the pad and arrow keys; games set up by 1.4 get automatic swapping; Settings layout.
  * This About / Help / Changelog window.

1.4  (October 2026)
  * Runs on Windows XP SP3 up to Windows 11; portable, from any drive.
  * Manuals, code wheels and hint books download automatically.
  * Music: the game's own tunes, your own Music folder, an optional music player (libopenmpt), Play / Pause / Back / Forward / Stop.
  * The best setup for each game from the WHDLoad database and OpenRetro; ""Try another setup"".
  * WHDLoad cheats and options; gamepad shortcuts; quick save and quick load; two-player games.
  * The whole launcher works with just a controller; pad buttons can be changed per game.

1.3
  * Save states: five slots per game with pictures, ""Continue"" picks up where you left off.
  * ""Get games"": your own list of sites, and new downloads are added automatically.

1.2
  * Setup downloads WinUAE and WHDLoad; built-in LHA unpacker; WHDLoad games boot without a Workbench.

1.1
  * The game library, box art and screenshots from OpenRetro.org.

1.0
  * Drop a game, the launcher detects it, sets WinUAE up and plays it: START and QUIT.";
            }
        }
    }
}
