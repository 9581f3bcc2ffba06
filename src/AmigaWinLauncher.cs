/*
 * Defines the launcher's colour themes and the bundle of settings used to start a game. BpTheme
 * keeps a fixed table of themes that callers look up by key, with a fallback when the key is
 * unknown. A theme with a TitleImage id gets a cached screenshot: TitleFile gives its path,
 * FetchTitleAsync downloads it there if it is missing, and LoadTitle reads it back. LaunchPlan is
 * a plain holder of fields describing the machine, ROM, disks, drives, hints and display text for
 * one launch.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace AmigaWinLauncher
{
/// <summary>
/// One launcher colour scheme.
/// </summary>
internal sealed class BpTheme
{
    /// <summary>
    /// Get matches on Key, and TitleFile uses it as the cache file name, so each entry needs its
    /// own Key; Name is only display text.
    /// </summary>
    public string Key = "";
    public string Name = "";
    /// <summary>
    /// Every entry in All builds Inside with alpha 235, so the inner panel lets a little of the
    /// background through.
    /// </summary>
    public Color Back1, Back2, Accent, Accent2, Frame, FrameText, Inside, Logo;
    /// <summary>
    /// Only the "workbench" entry sets Copper, Stars and Boing; the other entries leave Copper null
    /// and both flags false, so code that reads Copper must allow for null.
    /// </summary>
    public Color[] Copper;
    public bool Stars, Boing;
    public SceneKind Scene = SceneKind.Game;
    /// <summary>
    /// An empty TitleImage means the theme has no title art: LoadTitle returns null and
    /// FetchTitleAsync returns false without touching the disk.
    /// </summary>
    public string TitleImage = "";

    /// <summary>
    /// Unpacks a 0xRRGGBB integer with an optional alpha; for example, C(0x003377, 235) gives
    /// A=235, R=0, G=0x33=51, B=0x77=119.
    /// </summary>
    private static Color C(int rgb, int a = 255) => Color.FromArgb(a, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

    /// <summary>The built-in themes; "workbench" is the Workbench theme, the others are game themes.</summary>
    public static readonly BpTheme[] All = new BpTheme[]
    {
        new BpTheme { Key = "workbench", Name = "Workbench", Scene = SceneKind.Workbench,
            Back1 = C(0x000C28), Back2 = C(0x003377), Accent = AmigaUi.Orange, Accent2 = C(0xFFDC78),
            Frame = AmigaUi.White, FrameText = AmigaUi.Blue, Inside = C(0x003377, 235), Logo = AmigaUi.White,
            Copper = new[] { C(0xFF3C3C), C(0xFFAA00), C(0x50C8FF), C(0xB45AFF) }, Stars = true, Boing = true },
        new BpTheme { Key = "beast", Name = "Shadow of the Beast", Back1 = C(0x000000), Back2 = C(0x221122),
            TitleImage = "12c38d49c5da208c4f72952861bda6c7263a4831",
            Accent = C(0x80A050), Accent2 = C(0xC02020), Frame = C(0x665566), FrameText = C(0xE0E8C8),
            Inside = C(0x221122, 235), Logo = C(0x80A050) },
        new BpTheme { Key = "turrican", Name = "Turrican II", Back1 = C(0x000000), Back2 = C(0x440000),
            TitleImage = "78d7f3eeefc404ded20c8b521fcee14d6893ed5e",
            Accent = C(0xDD8822), Accent2 = C(0xBBBBDD), Frame = C(0xBBBBDD), FrameText = C(0x2200AA),
            Inside = C(0x220000, 235), Logo = C(0x6644FF) },
        new BpTheme { Key = "lemmings", Name = "Lemmings", Back1 = C(0x55BBFF), Back2 = C(0x116600),
            TitleImage = "447f3c7746cce4e312f71dd21ae61149e7a989b9",
            Accent = C(0x00C000), Accent2 = C(0xCCCCFF), Frame = C(0x804030), FrameText = C(0xF0F0F0),
            Inside = C(0x000030, 235), Logo = C(0x118800) },
        new BpTheme { Key = "soccer", Name = "Sensible World of Soccer", Back1 = C(0x000020), Back2 = C(0x000020),
            TitleImage = "d8cccf8163241d3c2d0ae06980f89af102bb6c68",
            Accent = C(0xBB0022), Accent2 = C(0x0088CC), Frame = C(0x8080F0), FrameText = C(0xF0F0F0),
            Inside = C(0x000040, 235), Logo = C(0xEEEEEE) },
        new BpTheme { Key = "monkey", Name = "The Secret of Monkey Island", Back1 = C(0x111133), Back2 = C(0x001166),
            TitleImage = "9beb9c52504b4f473f50b135120f28ba99100352",
            Accent = C(0xAA00AA), Accent2 = C(0xFF55FF), Frame = C(0x000000), FrameText = C(0x55FF55),
            Inside = C(0x000011, 235), Logo = C(0xAA22AA) },
        new BpTheme { Key = "lotus", Name = "Lotus Turbo Challenge 2", Back1 = C(0x000000), Back2 = C(0x000000),
            TitleImage = "442c8b1c38b8158b1e594657d2705067906ca1c0",
            Accent = C(0xE08000), Accent2 = C(0xE0E0E0), Frame = C(0xE09000), FrameText = C(0x003000),
            Inside = C(0x101010, 235), Logo = C(0xE0E0E0) },
        new BpTheme { Key = "speedball", Name = "Speedball 2", Back1 = C(0x202040), Back2 = C(0x102020),
            TitleImage = "7dbafc4e55733de9d7450f356557b358f4d4e906",
            Accent = C(0x40C040), Accent2 = C(0x8090A0), Frame = C(0x8090A0), FrameText = C(0x102020),
            Inside = C(0x203030, 235), Logo = C(0x8090A0) },
        new BpTheme { Key = "fodder", Name = "Cannon Fodder", Back1 = C(0x000000), Back2 = C(0x000000),
            TitleImage = "e4bf93b0a8ad6b145fad7d89b1b21aa2d38913ce",
            Accent = C(0xAA2200), Accent2 = C(0xFFFFDD), Frame = C(0x405040), FrameText = C(0xFFFFDD),
            Inside = C(0x000000, 235), Logo = C(0xFFFFDD) },
        new BpTheme { Key = "anotherworld", Name = "Another World", Back1 = C(0x000000), Back2 = C(0x000000),
            TitleImage = "0e6064d044ba2bf75d5bfa090ab12bda4953d507",
            Accent = C(0x0040D0), Accent2 = C(0x8080F0), Frame = C(0x300070), FrameText = C(0xC0C0FF),
            Inside = C(0x100040, 235), Logo = C(0x4040E0) }
    };

    /// <summary>
    /// The key match is exact and case-sensitive. If nothing matches, "turrican2" maps to All[2],
    /// the entry keyed "turrican", and every other key, including null, falls back to All[0];
    /// reordering All would change both fallbacks.
    /// </summary>
    public static BpTheme Get(string key) =>
        All.FirstOrDefault(t => t.Key == key)
        ?? (key == "turrican2" ? All[2] : All[0]);

    // Where a theme's own screenshot is cached: <library>\_art\_themes\<key>.png.
    public static string TitleFile(AppSettings s, BpTheme t) =>
        Path.Combine(s.LibraryFolder, "_art", "_themes", t.Key + ".png");

    /// <summary>
    /// Only reads what is already cached and never downloads; call FetchTitleAsync first so the
    /// file exists.
    /// </summary>
    public static Image LoadTitle(AppSettings s, BpTheme t) =>
        t.TitleImage.Length > 0 ? ArtService.Load(TitleFile(s, t)) : null;

    /// <summary>
    /// Pulls the theme's title-screen artwork when it is not already on disk.
    /// Returns whether an image is available now.
    /// </summary>
    public static async Task<bool> FetchTitleAsync(AppSettings s, BpTheme t)
    {
        // Themes without an image id stop here, before any path is built.
        if (t.TitleImage.Length == 0) return false;
        string file = TitleFile(s, t);
        // An existing file counts as available and its contents are not checked, so a broken
        // download stays cached until it is deleted.
        if (File.Exists(file)) return true;
        // If the cache folder cannot be created, the method reports that no image is available
        // instead of throwing.
        try { Directory.CreateDirectory(Path.GetDirectoryName(file)); }
        catch { return false; }
        // The result reflects whether the download succeeded; the URL is built from the theme's
        // image id with the "?s=2x" size query appended.
        return await Web.TryDownloadAsync("https://openretro.org/image/" + t.TitleImage + "?s=2x", file);
    }
}

/// <summary>Everything needed to start a game.</summary>
internal sealed class LaunchPlan
{
    public Machine Machine;
    public RomInfo Rom;
    /// <summary>
    /// Machine values not listed here fall to the default text, which describes a faster 1200-class
    /// setup.
    /// </summary>
    public string MachineText => Machine switch
    {
        Machine.A500 => "Amiga 500 (OCS, 68000, 1 MB)",
        Machine.A500Plus => "Amiga 500+ (ECS, 68000, 1 MB)",
        Machine.A600 => "Amiga 600 (ECS, 68000, 1 MB)",
        Machine.A1200 => "Amiga 1200 (AGA, 68020, 2 MB + 8 MB)",
        Machine.CD32 => "Amiga CD32 (AGA, 68020, 2 MB)",
        Machine.CDTV => "Commodore CDTV (68000, 1 MB)",
        _ => "Amiga 1200 (AGA, fast CPU, 2 MB + 8 MB)"
    };
    public bool Ntsc;
    public int FloppySpeed;
    public bool AutoSwap;
    public int LateInsertSeconds;
    public string ControlsText = "";
    public List<DiskImage> Disks = new List<DiskImage>();
    /// <summary>
    /// Drives always has four slots regardless of DriveCount, which starts at one.
    /// </summary>
    public DiskImage[] Drives = new DiskImage[4];
    public int DriveCount = 1;
    public string BootDir = "";
    public string QuitFlag = "";
    public string QuitKeyText = "";
    public List<string> Warnings = new List<string>();
    public GameHints Hints = new GameHints();
    public string ExtRom = "";
    public string PadsText = "";
    public string LateInsert = "";
}
}
