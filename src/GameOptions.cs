using System.Collections.Generic;

namespace AmigaWinLauncher;

// Per-game launch options. One instance can serve as app-wide defaults; each
// game keeps its own copy.
internal sealed class GameOptions
{
    public Machine Machine { get; set; }
    public VideoStd Video { get; set; }
    public bool VSync { get; set; }
    public ScreenMode Screen { get; set; }
    public Scaling Scaling { get; set; }
    public Stereo Stereo { get; set; }
    public ControlMode Controls { get; set; }
    public LoadSpeed Speed { get; set; }
    public SaveDisk SaveDisk { get; set; }
    public HdBoot HdBoot { get; set; }
    public int MaxDrives { get; set; }
    public bool DriveSounds { get; set; } = true;      // drive clunks/whirr
    public Look Look { get; set; } = Look.Crt1084;
    // WHDLoad option flags the user changed:
    public Dictionary<string, int> WhdOptions { get; set; } = new();
    // Gamepad buttons → Amiga (buttons are rebindable per controller)
    public Dictionary<string, string> PadMap { get; set; } = new();
    public MouseFeel Mouse { get; set; }
    public Accuracy Accuracy { get; set; }

    public PlayerTwo PlayerTwo { get; set; }

    // Markers of the upgrades Upgrade has already applied
    public int DrivesVersion { get; set; }
    public int LookVersion { get; set; }

    // Old setting values upgraded in place on load
    public GameOptions Upgrade()
    {
        // Each step runs at most once per config, because its marker is raised right after. A
        // MaxDrives later set back to 4, or a Look set back to Off, is kept.
        if (DrivesVersion < 1)
        {
            if (MaxDrives == 4) MaxDrives = 0;   // pre-built 4-drive default → machine's own
            DrivesVersion = 1;
        }
        if (LookVersion < 1)
        {
            if (Look == Look.Off) Look = Look.Crt1084;   // old default
            LookVersion = 1;
        }
        return this;
    }

    // The exact cataloged game this config belongs to (survives renames)
    public string? CandidateId { get; set; }

    public int LastSlot { get; set; }

    public GameOptions Clone()
    {
        // MemberwiseClone would share both dictionaries, so each gets its own copy. A null one
        // comes back empty, so the clone never holds null dictionaries.
        var g = (GameOptions)MemberwiseClone();
        g.WhdOptions = new Dictionary<string, int>(WhdOptions ?? new());
        g.PadMap = new Dictionary<string, string>(PadMap ?? new());
        return g;
    }
}
