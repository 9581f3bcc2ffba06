/*
 * Builds and wires the launcher's main window. The constructor first loads and saves the settings,
 * makes WinUAE portable and scans the ROM folder, then sizes the window to the primary screen,
 * builds the controls and hooks up system, music, drop and lifecycle events. BuildUi lays the
 * window out as a three-row grid: a header of buttons, a body of three columns (games library,
 * main window, artwork) and a footer with status, Start and Quit. The main window stacks the drop,
 * game and away panels on top of each other, and which one shows decides what the user sees. The
 * fields hold the state the handlers share: the current import, selected game, running session,
 * library entry, playlist and timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace AmigaWinLauncher
{
    /// <summary>Classic, friendly Workbench 1.3-style launcher window.</summary>
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and never replaced; readonly, so every handler sees the
        /// same settings object.
        /// </summary>
        readonly AppSettings settings;
        /// <summary>
        /// Filled in the constructor by scanning settings.RomFolder, which replaces this initial
        /// empty list.
        /// </summary>
        List<RomInfo> roms = new List<RomInfo>();
        ImportResult current;
        GameOptions opts = new GameOptions();
        GameCandidate game;
        Session session;
        LaunchPlan plan;
        readonly Toast toast = new Toast();
        bool loadingUi;

        readonly Panel dropPanel = new Panel();
        readonly Panel gamePanel = new Panel();
        readonly Panel awayPanel = new Panel();
        readonly Label titleLabel = new Label();
        readonly Label metaLabel = new Label();
        readonly Label statusLabel = new Label();
        readonly Label notesLabel = new Label();
        readonly Label dropLabel = new Label();
        readonly ComboBox versionBox = new ComboBox();
        readonly Label versionCaption = new Label();
        readonly TableLayoutPanel optionGrid = new TableLayoutPanel();
        readonly ListView diskList = new ListView();
        readonly Button startButton = new Button();
        readonly Button quitButton = new Button();
        readonly Button settingsButton = new Button();
        readonly Button openButton = new Button();
        readonly Button getButton = new Button();

        LibraryIndex library = new LibraryIndex();
        LibraryEntry entry;
        readonly GameList gameList = new GameList();
        readonly TextBox searchBox = new TextBox();
        readonly ComboBox viewBox = new ComboBox();
        readonly Button bigPictureButton = new Button();
        readonly Button aboutButton = new Button();
        readonly Button randomButton = new Button();
        readonly Label libCount = new Label();
        readonly Label libEmpty = new Label();
        readonly Button addFolderButton = new Button();
        readonly Button rescanButton = new Button();
        BigPictureForm bigPicture;
        /// <summary>
        /// Static, so it is shared by every instance and can be set before any form exists.
        /// </summary>
        public static bool AttractArg;
        public static bool BigPictureArg;

        readonly Button allArtButton = new Button();
        CancellationTokenSource artCts, allArtCts;
        bool scanning;
        WbWindow mainWin;
        CancellationTokenSource docCts;

        readonly ArtBox coverBox = new ArtBox();
        /// <summary>
        /// Four screenshot slots beside the single cover box in the artwork column.
        /// </summary>
        readonly ArtBox[] shotBoxes = { new ArtBox(), new ArtBox(), new ArtBox(), new ArtBox() };
        readonly Label artCaption = new Label();
        readonly LinkLabel artSource = new LinkLabel();
        readonly LinkLabel artFix = new LinkLabel();
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread; it is only created here and
        /// not started.
        /// </summary>
        readonly Timer selectDelay = new Timer { Interval = 220 };
        List<Image> artImages = new List<Image>();
        readonly ScreenBar screenBar = new ScreenBar();
        readonly WbWindow artWin = new WbWindow("Artwork");

        readonly Button musicButton = new Button();
        readonly Button statsButton = new Button();
        readonly Button lookButton = new Button();
        readonly LinkLabel updateLink = new LinkLabel();
        AmigaLogo logo;
        TableLayoutPanel rootGrid, bodyColumns, footerGrid;
        bool fillingViews;
        DateTime playStart;
        bool checkingNew;
        readonly FlowLayoutPanel rateRow = new FlowLayoutPanel();
        readonly Label[] rateStars = new Label[5];
        readonly LinkLabel notesLink = new LinkLabel();
        readonly FlowLayoutPanel docBar = new FlowLayoutPanel();
        readonly Label nowPlaying = new Label();
        readonly LinkLabel musicHint = new LinkLabel();
        readonly Button backButton = new Button(), playButton = new Button(), pauseButton = new Button(), forwardButton = new Button(), stopButton = new Button();
        (Button Button, int Width)[] headerButtons = new (Button, int)[0];
        HashSet<string> favSet = new HashSet<string>();
        int favCount = -1;
        string playKey = "";
        readonly ToolTip newsTips = new ToolTip();
        readonly Random random = new Random();
        Timer lemonWatch;
        bool? display50;
        bool copiesAsked;
        readonly LinkLabel copiesLink = new LinkLabel();
        readonly LinkLabel programsLink = new LinkLabel();
        readonly PadNavigator nav = new PadNavigator();
        readonly Label padHint = new Label();
        string padAnnounced = "";
        PadWatcher pad;
        AutoSwap autoSwap;
        enum QuickAction { None, WaitHandle, RestoreDisks, Copies, Update, EndConfirm, Returned, NewWhd, ImproveWhd, Save, Load }
        QuickAction quickAction = QuickAction.None;
        bool quickTestStarted;
        WhdUpdates.Update whdUpdate; GameCandidate whdFor;
        readonly LinkLabel quickLink = new LinkLabel();
        readonly LinkLabel retryLink = new LinkLabel();
        readonly Button whdBadge = new Button();
        readonly ToolTip whdTip = new ToolTip { AutoPopDelay = 15000 };
        List<Track> playlist = new List<Track>();
        int trackIndex = -1, musicSeq;
        Track playing;
        bool userStopped;
        readonly Random shuffle = new Random();
        /// <summary>
        /// Ordinal case-insensitive, so two paths that differ only in letter case count as one
        /// pending download.
        /// </summary>
        readonly HashSet<string> pendingDownloads = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        FileSystemWatcher downloadWatch;
        readonly Label awayTitle = new Label();
        readonly Label awayState = new Label();
        readonly Label awayMeta = new Label();
        readonly Label awayAbout = new Label();
        readonly Label awayNote = new Label();
        readonly PictureBox awayPicture = new PictureBox();
        readonly Button awayMain = new Button();
        readonly Button awayPage = new Button();
        readonly SlotTile[] slotTiles = new SlotTile[5];
        /// <summary>
        /// Ticks once a second; the constructor wires it to ShotTimerTick, but it is not started
        /// here.
        /// </summary>
        readonly Timer shotTimer = new Timer { Interval = 1000 };
        int loadSeq;
        LibraryEntry currentFor, awayEntry;
        /// <summary>
        /// MinValue makes any comparison with the current time treat the last capture as long ago.
        /// </summary>
        DateTime lastCapture = DateTime.MinValue;
        TimeSpan cpuAtStart;
        DateTime gameStartedAt;
        Bitmap lastShot;
        /// <summary>
        /// IntPtr.Zero means no emulator window handle is known.
        /// </summary>
        IntPtr uaeWindow = IntPtr.Zero;
        bool controlsShown;
        readonly string initial;
        ClipRecorder clipRecorder;
        int quitVk;
        AutoShots autoShots;
        double frontSeconds;
        int autoShotsKept;

        /// <summary>
        /// Win32 imports for finding window threads, attaching thread input and bringing a window
        /// to the front.
        /// </summary>
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint a, uint b, bool attach);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr h);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern bool FlashWindow(IntPtr hwnd, bool invert);
        /// <summary>
        /// With CharSet.Unicode the string lParam is marshalled as a UTF-16 pointer for the
        /// duration of the call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        /// <summary>
        /// Sequential layout of four ints matches the Win32 RECT order (left, top, right, bottom)
        /// that GetClientRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref Point p);

        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, HookProc fn, IntPtr mod, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
        [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string name);
        /// <summary>
        /// IntPtr.Zero means no Windows hook is installed.
        /// </summary>
        IntPtr hook = IntPtr.Zero;
        /// <summary>
        /// Holds the delegate handed to SetWindowsHookEx; native code keeps only a function
        /// pointer, so the delegate must stay referenced here or the garbage collector can free it
        /// while the hook is still live.
        /// </summary>
        HookProc hookProc;
        bool swapBusy;

        // Colours, from the theme.
        static Color Bg { get { return Ui.Blue; } } static Color Panel { get { return Ui.DarkBlue; } }
        static Color Edge { get { return Ui.Blue; } } static Color Text1 { get { return Ui.White; } }
        static Color Text2 { get { return Ui.Grey; } } static Color Accent { get { return Ui.Orange; } }
        /// <summary>
        /// Go and Accent both map to Ui.Orange, so the START button and the Get games button share
        /// one colour, while QUIT uses black.
        /// </summary>
        static Color Go { get { return Ui.Orange; } } static Color Stop { get { return Ui.Black; } }
        static Color Warn { get { return Ui.Warn; } }

        /// <summary>
        /// Order matters: settings must be loaded before WinUAE is made portable and ROMs are
        /// scanned from the paths they hold, and all of that happens before BuildUi reads state for
        /// its controls.
        /// </summary>
        public MainForm(string initial)
        {
            this.initial = initial;
            settings = AppSettings.Load();
            settings.Save();
            Portable.MakeWinUaePortable(settings.WinUaePath);
            roms = RomScanner.Scan(settings.RomFolder);

            Text = "AmigaWin Launcher";
            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Bg;
            ForeColor = Text1;
            Font = UiFont.Text(9.75f, GraphicsUnit.Point);
            Cursor = AmigaUi.Pointer;

            // Fit the primary screen's working area; a small screen starts maximised.
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Example: a 1920x1040 working area gives a 1500x900 client and no maximise; a
            // 1366x728 area gives 1326x688, and because 1366 < 1400 the window also starts
            // maximised.
            ClientSize = new Size(Math.Min(1500, work.Width - 40), Math.Min(900, work.Height - 40));
            // Each minimum is capped at the working area, so the minimum size can never be larger
            // than the screen.
            MinimumSize = new Size(Math.Min(800, work.Width), Math.Min(540, work.Height));
            if (work.Width < 1400 || work.Height < 860) WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            // Runs after the defaults above, so anything it sets overrides the computed size,
            // state and position.
            RestoreWindow();
            AllowDrop = true;
            // The form gets key events before the focused child control, so MainFormKeyDown sees
            // keys typed anywhere in the window.
            KeyPreview = true;

            BuildUi();
            if (Ui.Flat)
            {
                // The handler is kept in a local so the very same delegate can be removed on
                // close; SystemEvents is static and would otherwise keep calling into the closed
                // form.
                UserPreferenceChangedEventHandler changed = SystemLookChanged;
                SystemEvents.UserPreferenceChanged += changed;
                FormClosed += delegate { SystemEvents.UserPreferenceChanged -= changed; };
            }

            // A static event on ModPlayer; this subscription is not removed anywhere in the
            // constructor.
            ModPlayer.SongEnded += OnSongEnded;
            // Failures to create the music or video folders are ignored, so startup continues
            // without them.
            try { Directory.CreateDirectory(MusicFolder.Dir(settings)); } catch { }
            try { Directory.CreateDirectory(Previews.VideosFolder); } catch { }
            UpdateNowPlaying();

            shotTimer.Tick += ShotTimerTick;
            WireDrop(this);
            ShowDropState();
            Shown += MainFormShown;
            FormClosing += MainFormClosing;
            KeyDown += MainFormKeyDown;
        }

        void BuildUi()
        {
            rootGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(14, 8, 14, 12) };
            rootGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            rootGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rootGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 80f));
            Controls.Add(rootGrid);
            Controls.Add(screenBar);
            UpdateScreenBar();

            // Header: the logo and update link, then nine buttons.
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 10, Margin = new Padding(0) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Nine AutoSize columns, one per header button.
            for (int col = 0; col < 9; col++) header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            logo = new AmigaLogo("AmigaWin Launcher") { Margin = new Padding(0, 8, 0, 0) };
            FlowLayoutPanel brand = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            brand.Controls.Add(logo);
            updateLink.AutoSize = true;
            // Hidden at start; the link opens the launcher's web page when clicked.
            updateLink.Visible = false;
            updateLink.LinkColor = Accent;
            updateLink.ActiveLinkColor = Text1;
            updateLink.Font = UiFont.Strong(10f, GraphicsUnit.Point);
            updateLink.Margin = new Padding(14, 18, 0, 0);
            updateLink.LinkClicked += delegate { OpenUrl("https://launcher-maker.example/amigawinlauncher"); };
            brand.Controls.Add(updateLink);
            header.Controls.Add(brand, 0, 0);

            Style(musicButton, "", Bg, 128);
            musicButton.Click += delegate { ToggleMusic(); };
            UpdateMusicButton();

            Style(openButton, "Open...", Bg, 96);
            openButton.Click += delegate { Browse(); };

            Style(settingsButton, "Settings", Bg, 96);
            settingsButton.Click += delegate { OpenSettings(); };

            Style(bigPictureButton, "Big Picture", Bg, 112);
            bigPictureButton.Click += delegate { OpenBigPicture(); };
            // Each ToolTip is created inline and not stored; it exists only to show this one
            // button's tip.
            new ToolTip().SetToolTip(bigPictureButton, "Full-screen mode for the gamepad and the TV  (F11, or click a stick on the pad)");

            Style(getButton, "Get games ▼", Accent, 150);
            getButton.Click += delegate { ShowSitesMenu(); };

            header.Controls.Add(musicButton, 1, 0);
            header.Controls.Add(getButton, 2, 0);
            header.Controls.Add(openButton, 3, 0);
            header.Controls.Add(settingsButton, 4, 0);
            header.Controls.Add(bigPictureButton, 5, 0);

            Style(aboutButton, "About", Bg, 80);
            aboutButton.Click += delegate { ShowAbout(0); };
            new ToolTip().SetToolTip(aboutButton, "About, help and what's new  (F1)");
            header.Controls.Add(aboutButton, 9, 0);

            Style(lookButton, "Look ▼", Bg, 84);
            lookButton.Click += delegate { ShowLookMenu(); };
            new ToolTip().SetToolTip(lookButton, "The launcher's look: Workbench 1.3 (blue) or Workbench 2.0 / 3.1 (grey)");
            header.Controls.Add(lookButton, 8, 0);

            Style(statsButton, "Stats", Bg, 72);
            statsButton.Click += delegate { ShowStats(); };
            new ToolTip().SetToolTip(statsButton, "My games: time played, most played, my top rated, never started");
            header.Controls.Add(statsButton, 7, 0);

            Style(randomButton, "Random", Bg, 88);
            randomButton.Click += delegate { PlayRandom(null); };
            new ToolTip().SetToolTip(randomButton, "Pick and start a random game from the list  (Ctrl+R, right stick click)");
            header.Controls.Add(randomButton, 6, 0);

            rootGrid.Controls.Add(header, 0, 0);

            // Body: the library, the main window and the artwork, side by side.
            bodyColumns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 6, 0, 6) };
            bodyColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320f));
            bodyColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bodyColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 372f));
            rootGrid.Controls.Add(bodyColumns, 0, 1);

            WbWindow gamesWin = new WbWindow("Games") { Margin = new Padding(0) };
            gamesWin.Controls.Add(BuildLibraryPanel());
            bodyColumns.Controls.Add(gamesWin, 0, 0);

            // artWin is a field rather than a local like gamesWin, so it can be reached after
            // construction.
            artWin.Margin = new Padding(0);
            artWin.Controls.Add(BuildArtPanel());
            bodyColumns.Controls.Add(artWin, 2, 0);

            mainWin = new WbWindow("AmigaWin") { Margin = new Padding(10, 0, 10, 0) };
            bodyColumns.Controls.Add(mainWin, 1, 0);

            dropPanel.Dock = DockStyle.Fill;
            dropPanel.BackColor = Bg;
            // The dashed border is inset 10 px; for a 400 px wide panel it spans x = 10 to 389,
            // because DrawRectangle covers width + 1 pixels, leaving the same margin on both
            // sides.
            dropPanel.Paint += delegate (object _, PaintEventArgs e) {
                using (Pen pen = new Pen(Text1, 2f) { DashStyle = DashStyle.Dash })
                    e.Graphics.DrawRectangle(pen, 10, 10, dropPanel.Width - 21, dropPanel.Height - 21);
            };
            dropLabel.Dock = DockStyle.Fill;
            dropLabel.TextAlign = ContentAlignment.MiddleCenter;
            dropLabel.ForeColor = Text1;
            dropLabel.Font = UiFont.Text(14f, GraphicsUnit.Point);
            dropLabel.Text = "Pick a game on the left\n- or drop one here -\n\n.zip  ·  .adf  ·  .adz  ·  .dms  ·  .hdf  ·  .lha  ·  WHDLoad folder  ·  CD32 / CDTV .iso .cue\n\nDrop a whole folder of games to add it to your library.";
            // Clicking the drop hint opens the same Browse dialog as the Open button.
            dropLabel.Click += delegate { Browse(); };
            dropPanel.Controls.Add(dropLabel);
            mainWin.Controls.Add(dropPanel);

            // All three panels are docked to fill mainWin, so only visibility decides which one
            // shows; the game panel starts hidden and the drop panel shows first.
            gamePanel.Dock = DockStyle.Fill;
            gamePanel.Visible = false;
            mainWin.Controls.Add(gamePanel);
            // The away panel is built before it is added to mainWin, while the game panel is added
            // first and filled afterwards by BuildGamePanel.
            BuildAwayPanel();
            mainWin.Controls.Add(awayPanel);
            BuildGamePanel();

            // Footer: status and pad hint, then Start and Quit.
            footerGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = new Padding(0) };
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210f));
            footerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            footerGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            statusLabel.Dock = DockStyle.Fill;
            statusLabel.ForeColor = Text2;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            footerGrid.Controls.Add(statusLabel, 0, 0);

            // Second row holds only the pad hint; Start and Quit span both rows, so the hint sits
            // under the status text alone.
            footerGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            padHint.AutoSize = false;
            padHint.AutoEllipsis = true;
            padHint.Dock = DockStyle.Fill;
            padHint.Height = 20;
            padHint.ForeColor = Accent;
            padHint.Margin = new Padding(3, 0, 3, 4);
            UpdatePadHint();
            padHint.Visible = false;
            footerGrid.Controls.Add(padHint, 0, 1);

            // The width passed to Style has no effect once Dock is Fill; the 210 px column decides
            // the real width.
            Style(startButton, "START", Go, 200);
            startButton.Font = UiFont.Display(18f, GraphicsUnit.Point);
            startButton.Dock = DockStyle.Fill;
            startButton.Enabled = false;
            startButton.Click += delegate { StartGame(); };
            footerGrid.Controls.Add(startButton, 1, 0);
            footerGrid.SetRowSpan(startButton, 2);

            Style(quitButton, "QUIT", Stop, 140);
            quitButton.Font = UiFont.Display(18f, GraphicsUnit.Point);
            quitButton.Dock = DockStyle.Fill;
            // While a game is running, the first click captures the game and asks the session to
            // quit, then returns without closing; only a click with no running session closes the
            // window.
            quitButton.Click += delegate {
                if (session != null && session.Running)
                {
                    CaptureGame(true);
                    session.Quit();
                    return;
                }
                Close();
            };
            footerGrid.Controls.Add(quitButton, 2, 0);
            footerGrid.SetRowSpan(quitButton, 2);

            rootGrid.Controls.Add(footerGrid, 0, 2);

            // The widths repeat the ones passed to Style above, so a change to a button's width
            // needs changing in both places.
            headerButtons = new[] { (musicButton, 128), (getButton, 150), (openButton, 96), (settingsButton, 96), (bigPictureButton, 112), (randomButton, 88), (statsButton, 72), (lookButton, 84), (aboutButton, 80) };
            // FitLayout runs on every resize and once right away, so the layout fits the starting
            // size before the first resize happens.
            Resize += delegate { FitLayout(); };
            FitLayout();
        }
    }
}
