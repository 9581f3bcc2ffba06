/*
 * Runs the setup dialog where the user confirms their Windows version, picks a WinUAE build and
 * chooses which tools to fetch, then either downloads them or installs files they already have.
 * The constructor lays out the controls top to bottom with a running y offset and wires their
 * events. Once the form is shown, CheckConnection sets secure and checkedNet, may fetch the latest
 * WinUAE version and refill the build list, and then UpdateMode sets the text and the download
 * button. Run downloads the ticked items one after another, and Provide installs a file the user
 * picks. Both write to the shared AppSettings and save it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AmigaWinLauncher;

sealed class SetupForm : Form
{
    readonly AppSettings s;
    readonly ComboBox winBox = new(), uaeBox = new();
    readonly CheckBox uaeCheck = new(), whdCheck = new(), musicCheck = new();
    readonly Label modeText = new(), status = new(), romText = new();
    readonly TextBox manual = new();
    readonly Button go = new(), later = new(), haveUae = new(),
                    haveWhd = new(), haveRtb = new(), haveMusic = new(), romButton = new(), copy = new();
    readonly ProgressBar bar = new();
    /// <summary>
    /// Created fresh by each Run; the Done button cancels it so an in-flight download stops when
    /// the dialog closes.
    /// </summary>
    CancellationTokenSource? cts;
    /// <summary>
    /// Latest WinUAE version reported online; stays null until CheckConnection fetches it, and
    /// feeds the build list and the download-page choice.
    /// </summary>
    string? latest;
    /// <summary>
    /// checkedNet stays false until the connection check finishes, and UpdateMode leaves the mode
    /// text alone until then.
    /// </summary>
    bool secure, checkedNet;

    /// <summary>
    /// Based on the Windows version selected in the box, not the detected one, so picking a pre-XP
    /// version turns downloads off even on a connected machine.
    /// </summary>
    bool Online => secure && Win.Ver >= WinVer.XP; // older than XP: no chance of a secure connection

    public SetupForm(AppSettings settings, List<RomInfo> roms)
    {
        s = settings;
        Text = "AmigaWin Launcher — Setup";
        AmigaUi.StyleForm(this);
        ClientSize = new Size(720, 640);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        int y = 14;
        Controls.Add(new PixelLabel { Text = "LET'S GET YOUR AMIGA READY", PixelScale = 2,
            Location = new Point(18, y), ForeColor = Ui.Orange });
        y += 40;

        // --- Windows version
        Controls.Add(new Label { Text = "Your Windows:", AutoSize = true, Location = new Point(20, y + 4) });
        winBox.DropDownStyle = ComboBoxStyle.DropDownList;
        winBox.SetBounds(140, y, 260, 24);
        // Adds every WinVer in both 32-bit and 64-bit form except XP 64-bit, so an enum of n
        // values yields 2n-1 entries.
        foreach (WinVer v in Enum.GetValues(typeof(WinVer)))
            foreach (bool bits in new[] { false, true })
                if (!(v == WinVer.XP && bits)) winBox.Items.Add(new WinChoice(v, bits));
        var cur = new WinChoice(WindowsInfo.Current(s), WindowsInfo.Current64(s));
        // Record equality compares Ver and X64; if the current choice is not in the list (such as
        // XP 64-bit), the last entry is selected instead.
        winBox.SelectedItem = winBox.Items.Cast<WinChoice>().FirstOrDefault(c => c.Equals(cur))
                              ?? winBox.Items[winBox.Items.Count - 1];
        winBox.SelectedIndexChanged += (_, _) =>
        {
            // Compares the pick with the detected system; choosing the detected values clears both
            // overrides to null so detection applies again.
            bool sameAsDetected = Win.Equals(new WinChoice(WindowsInfo.Detect(), WindowsInfo.Is64));
            s.WindowsOverride = sameAsDetected ? null : Win.Ver.ToString();
            s.WindowsOverride64 = sameAsDetected ? null : Win.X64;
            FillVersions();
            UpdateMode();
        };
        Controls.Add(winBox);
        Controls.Add(new Label { Text = "(detected - change only if wrong)", AutoSize = true,
            Location = new Point(410, y + 4), ForeColor = Ui.Grey });
        y += 36;

        // --- WinUAE
        uaeCheck.SetBounds(20, y, 116, 24);
        uaeCheck.Text = "WinUAE";
        // Ticked only when no WinUAE executable exists at the stored path, so an existing install
        // is not downloaded again by default.
        uaeCheck.Checked = !File.Exists(s.WinUaePath);
        Controls.Add(uaeCheck);
        uaeBox.DropDownStyle = ComboBoxStyle.DropDownList;
        uaeBox.SetBounds(140, y, 260, 24);
        uaeBox.SelectedIndexChanged += (_, _) => UpdateManual();
        Controls.Add(uaeBox);
        Controls.Add(new Label
        {
            Text = File.Exists(s.WinUaePath)
                ? "found: " + WinUaeFound(s.WinUaePath) : "the Amiga emulator (free)",
            AutoSize = true, Location = new Point(410, y + 4),
            ForeColor = Ui.Grey
        });
        y += 32;

        // --- WHDLoad (free)
        whdCheck.SetBounds(20, y, 460, 24);
        whdCheck.Text = ToolSetup.WhdLoadReady(s) ? "WHDLoad (installed)"
            : "WHDLoad - plays games from hard drive (free)";
        // Same rule as WinUAE: ticked only when WHDLoad is not already set up.
        whdCheck.Checked = !ToolSetup.WhdLoadReady(s);
        Controls.Add(whdCheck);
        y += 30;

        musicCheck.SetBounds(20, y, 680, 24);
        musicCheck.Text =
            ToolSetup.HasMusicPlayer ? "Music player (installed)"
            : "Music player (libopenmpt, free) - plays MOD, MED, XM, S3M, IT and more from games and your Music folder";
        musicCheck.Checked = !ToolSetup.HasMusicPlayer;
        Controls.Add(musicCheck);
        y += 34;

        // --- mode info text
        modeText.SetBounds(20, y, 680, 40);
        // Turned off so the "&" in the mode text shows literally instead of becoming a keyboard
        // accelerator.
        modeText.UseMnemonic = false;
        status.UseMnemonic = false;
        Controls.Add(modeText);
        y += 44;

        // --- manual download box with exact links
        manual.Multiline = true; manual.ReadOnly = true; manual.ScrollBars = ScrollBars.Vertical;
        manual.SetBounds(20, y, 680, 180);
        manual.Font = UiFont.Mono(9);
        manual.BackColor = Ui.DarkBlue; manual.ForeColor = Ui.White;
        Controls.Add(manual);
        y += 188;

        int x = 20;
        // Each button is 132 wide and spaced 137 apart, so the fifth ends at 20 + 4*137 + 132 =
        // 700, matching the right edge of the text box.
        foreach ((Button b, string text) in new[] {
            (haveUae, "I have WinUAE..."), (haveWhd, "I have WHDLoad..."),
            (haveRtb, "I have skick346..."), (haveMusic, "I have libopenmpt..."), (copy, "Copy instructions")
        })
        {
            b.Text = text; AmigaUi.StyleButton(b); b.SetBounds(x, y, 132, 30); x += 137;
            Controls.Add(b);
        }
        // The lambda installs the chosen file and returns the message Provide shows; it unticks
        // the matching download so Run skips it.
        haveMusic.Click += (_, _) => Provide("libopenmpt (dev .zip or libopenmpt.dll)|*.zip;libopenmpt.dll", f =>
        {
            ToolSetup.InstallMusicPlayer(f);
            musicCheck.Checked = false;
            return "Music player installed.";
        });
        // InstallWinUae returns the installed executable path, which replaces the stored WinUAE
        // path.
        haveUae.Click += (_, _) => Provide("WinUAE (.zip or winuae.exe)|*.zip;winuae*.exe", f =>
        { s.WinUaePath = ToolSetup.InstallWinUae(f); uaeCheck.Checked = false; return "WinUAE installed."; });
        haveWhd.Click += (_, _) => Provide("WHDLoad (WHDLoad_usr.lha)|*.lha;*.lzh;WHDLoad", f =>
        { ToolSetup.InstallWhdLoad(f); whdCheck.Checked = false; return "WHDLoad installed."; });
        // Has no checkbox to clear because the Kickstart tables are never downloaded by Run.
        haveRtb.Click += (_, _) => Provide("Kickstart tables (skick346.lha)|*.lha", f =>
        { ToolSetup.InstallRtb(f); return "Kickstart tables installed."; });
        copy.Click += (_, _) =>
        {
            // Clipboard access can fail when another program holds it; the failure is swallowed
            // and the status stays unchanged.
            try { Clipboard.SetText(manual.Text); status.Text = "Instructions copied - paste them anywhere."; }
            catch { /* ignore */ }
        };
        y += 40;

        // --- ROMs
        romText.SetBounds(20, y, 520, 34);
        romText.Text = roms.Count > 0
            ? $"Kickstart ROMs: {roms.Count} found - great."
            : "Kickstart ROMs: none found. They are copyrighted (Amiga Forever or your own Amiga).";
        romText.ForeColor = roms.Count > 0 ? Ui.White : Ui.Orange;
        Controls.Add(romText);
        romButton.Text = "ROM folder...";
        AmigaUi.StyleButton(romButton);
        romButton.SetBounds(556, y, 144, 30);
        romButton.Click += (_, _) =>
        {
            using FolderBrowserDialog d = new();
            if (d.ShowDialog(this) != DialogResult.OK) return;
            var found = RomScanner.Scan(d.SelectedPath);
            // A folder without ROMs leaves RomFolder unchanged.
            if (found.Count == 0) { romText.Text = "No Kickstart ROMs in that folder - try another."; return; }
            s.RomFolder = d.SelectedPath;
            romText.Text = $"Kickstart ROMs: {found.Count} found - great.";
            romText.ForeColor = Ui.White;
        };
        Controls.Add(romButton);
        y += 40;

        bar.SetBounds(20, y, 680, 14);
        Controls.Add(bar);
        y += 18;
        status.SetBounds(20, y, 680, 36);
        Controls.Add(status);

        // The doubled ampersand displays as a single "&" on the button.
        go.Text = "Download && install";
        AmigaUi.StyleButton(go, primary: true);
        // Positions are relative to the 720x640 client area, putting the buttons at x=360 and
        // x=570, 46 pixels above the bottom.
        go.SetBounds(ClientSize.Width - 360, ClientSize.Height - 46, 200, 34);
        go.Click += async (_, _) => await Run();
        Controls.Add(go);
        later.Text = "Done";
        AmigaUi.StyleButton(later);
        later.SetBounds(ClientSize.Width - 150, ClientSize.Height - 46, 130, 34);
        // Setting DialogResult closes the modal dialog. The caller gets OK only when a WinUAE
        // executable now exists, even if other tools were skipped.
        later.Click += (_, _) => { cts?.Cancel(); DialogResult = File.Exists(s.WinUaePath) ? DialogResult.OK : DialogResult.Cancel; };
        Controls.Add(later);
        // Pressing Esc triggers the Done button's click handler.
        CancelButton = later;

        // Runs with latest still null. Because checkedNet is false, the resulting UpdateMode only
        // fills the instructions box.
        FillVersions();
        // Runs on Shown so the dialog is visible while the network check is pending.
        Shown += async (_, _) => await CheckConnection();
    }

    /// <summary>
    /// Assumes the box always has a selection, which the constructor sets.
    /// </summary>
    WinChoice Win => (WinChoice)winBox.SelectedItem!;
    WinUaeBuild Build => ((Item)uaeBox.SelectedItem!).Build;

    void FillVersions()
    {
        // Fills the build list and marks the recommended build. If it is not in the compatible
        // list, FindIndex gives -1 and Math.Max selects the first entry.
        var rec = ToolSetup.Recommended(Win.Ver, Win.X64, latest);
        uaeBox.Items.Clear();
        foreach (var b in ToolSetup.Compatible(Win.Ver, Win.X64, latest))
            uaeBox.Items.Add(new Item(b, b.Version == rec.Version ? b.Label + " - recommended" : b.Label));
        uaeBox.SelectedIndex = Math.Max(0, uaeBox.Items.Cast<Item>().ToList().FindIndex(
            i => i.Build.Version == rec.Version));
    }

    async Task CheckConnection()
    {
        modeText.Text = "Checking your internet connection...";
        go.Enabled = false;
        // The check runs on a worker thread so the dialog stays responsive. The download button
        // stays disabled until UpdateMode decides.
        secure = await TaskEx.Run(() => Web.SecureAvailable());
        checkedNet = true;
        if (Online)
        {
            // Uses no cancellation token, so Done does not interrupt this lookup.
            latest = await ToolSetup.LatestVersion(CancellationToken.None);
            FillVersions();
        }
        UpdateMode();
    }

    void UpdateMode()
    {
        UpdateManual();
        // The instructions box above is still refreshed before the connection check finishes.
        if (!checkedNet) return; // wait until the connection check is done
        bool beforeXp = Win.Ver < WinVer.XP;
        modeText.ForeColor = Online ? Ui.White : Ui.Orange;
        modeText.Text = Online
            ? "Ready to download. Tick what you want and press Download & install - or use the buttons below for files you already have."
            : (beforeXp ? WindowsInfo.Name(Win.Ver) + " cannot use today's secure download sites, so the launcher will not download anything itself. "
                         : "No secure internet connection right now, so nothing is downloaded automatically. ")
              + "Please get these files yourself (on any computer), then pick them with the buttons below:";
        go.Enabled = Online;
    }

    void UpdateManual()
    {
        // Clearing uaeBox during FillVersions raises SelectedIndexChanged with no selection, so
        // this returns early.
        if (uaeBox.SelectedItem == null) return;
        WinUaeBuild b = Build;
        var lines = new List<string>
        {
            $"For {Win}:",
            "",
            "1) WinUAE " + b.Version + " (" + (b.X64 ? "64-bit" : "32-bit") + ")",
            "   File:   " + b.File,
            "   Direct: " + b.Url,
            "   Page:   " + (b.Version == (latest ?? "6.0.3")
                ? "https://www.winuae.net/download/" : "https://www.winuae.net/download-old-versions/"),
            "   -> press \"I have WinUAE...\" and pick the .zip",
            "",
            "2) WHDLoad (free, any recent version): WHDLoad_usr.lha",
            "   Direct: " + ToolSetup.WhdLoadUrls[1],
            "   Page:   http://aminet.net/package/dev/misc/WHDLoad_usr  or  https://www.whdload.de/",
            "   -> press \"I have WHDLoad...\" and pick the .lha",
            "",
            "3) Optional - kickstart tables: skick346.lha",
            "   Direct: http://aminet.net/util/boot/skick346.lha",
            "   -> press \"I have skick346.lha...\"",
            "",
            "4) Optional - music player: " + ToolSetup.MusicPlayerFile(Win.Ver),
            "   Direct: " + ToolSetup.MusicPlayerUrl(Win.Ver, secure: false),
            "   Page:   https://lib.openmpt.org/libopenmpt/download/",
            "   -> press \"I have libopenmpt...\" and pick the .zip",
            "",
            "The \"Direct\" links are plain http, so they also work in old browsers.",
        };
        // Adds a runtime requirement line only for XP and older.
        if (Win.Ver <= WinVer.XP)
            lines.Add(".NET Framework 4.0 or newer must be installed to run AmigaWin Launcher on this Windows.");
        // Joined with CRLF because a multiline TextBox needs it to break lines.
        manual.Text = string.Join("\r\n", lines);
    }

    void Provide(string filter, Func<string, string> install)
    {
        using OpenFileDialog d = new() { Filter = filter + "|All files|*.*" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            status.ForeColor = Ui.White;
            status.Text = install(d.FileName);
            // Settings are saved only after the install succeeds. Any exception's message is shown
            // in orange instead.
            s.Save();
        }
        catch (Exception ex) { status.ForeColor = Ui.Orange; status.Text = ex.Message; }
    }

    async Task Run()
    {
        go.Enabled = false;
        cts = new CancellationTokenSource();
        // Progress captures the UI thread here, so the callback can touch controls. The percentage
        // is clamped to the bar's 0–100 range.
        var progress = new Progress<(string, int)>(p =>
        {
            status.Text = p.Item1;
            bar.Value = Compat.Clamp(p.Item2, 0, 100);
        });
        status.ForeColor = Ui.White;
        string? error = null;

        // Items download one after another. A failure is appended to error and the next item still
        // runs, but cancellation returns at once without saving because Done has already closed
        // the dialog.
        if (uaeCheck.Checked)
        {
            try
            {
                s.WinUaePath = await ToolSetup.DownloadWinUae(Build, progress, cts.Token);
                // Unticked on success so a retry after a later failure does not fetch it again.
                uaeCheck.Checked = false;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { error = "WinUAE could not be downloaded (" + ex.Message + ")."; }
        }
        if (whdCheck.Checked)
        {
            try { await ToolSetup.DownloadWhdLoad(progress, cts.Token); whdCheck.Checked = false; }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { error = (error == null ? "" : error + " ") + "WHDLoad could not be downloaded (" + ex.Message + ")."; }
        }
        if (musicCheck.Checked)
        {
            try { await ToolSetup.DownloadMusicPlayer(Win.Ver, progress, cts.Token); musicCheck.Checked = false; }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { error = (error == null ? "" : error + " ") + "The music player could not be downloaded (" + ex.Message + ")."; }
        }
        // Saves even after partial failure so paths from successful downloads persist.
        s.Save();
        if (error != null)
        {
            status.ForeColor = Ui.Orange;
            status.Text = error + " Get it yourself as listed above, then use the \"I have ...\" buttons.";
            modeText.Text = "Automatic download failed. Please get the files yourself (on any computer):";
            modeText.ForeColor = Ui.Orange;
            // Re-enables the button so the user can retry; only items still ticked are fetched
            // again.
            go.Enabled = true;
        }
        else
        {
            bar.Value = 100; status.Text = "All set - have fun!";
            // Pauses 700 ms so the final message is visible before the dialog closes with OK.
            await TaskEx.Delay(700);
            DialogResult = DialogResult.OK;
        }
    }

    static string WinUaeFound(string exe)
    {
        string v = "";
        // Leaves the version empty if it cannot be read; otherwise it carries a leading space for
        // the label.
        try { v = " " + FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Trim(); } catch { }
        string dir = Path.GetDirectoryName(exe) ?? "";
        // Shortens long folders to 34 characters: first 12, "...", then last 19, so a 50-character
        // path also becomes 34.
        if (dir.Length > 34) dir = dir.Substring(0, 12) + "..." + dir.Substring(dir.Length - 19);
        return "WinUAE" + v + " in " + dir;
    }

    /// <summary>Windows choice for setup.</summary>
    sealed record WinChoice(WinVer Ver, bool X64)
    { public override string ToString() => WindowsInfo.Name(Ver) + "  " + (X64 ? "64-bit" : "32-bit"); }
    /// <summary>
    /// The combo box displays Text, while Build carries the data read by the Build property.
    /// </summary>
    sealed record Item(WinUaeBuild Build, string Text) { public override string ToString() => Text; }
}
