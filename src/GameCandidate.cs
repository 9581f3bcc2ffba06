using System;
using System.Collections.Generic;
using System.Linq;

namespace AmigaWinLauncher;

// One possible way to launch a folder — a single game can produce several
// (floppy, hard-drive install, WHD archive...), which the user picks from.
internal sealed class DiskImage
{
    public required string Path { get; init; }
    public required string Label { get; init; }
    public bool IsSave { get; init; }                // a save/data disk, not a game disk
    public AdfInfo Adf { get; init; } = new();
    public bool Generated { get; init; }             // synthesized, not found on disk
}

internal sealed class GameCandidate
{
    public required string Id { get; init; }
    public required GameKind Kind { get; init; }
    public int ExpectedDisks;                        // catalog disk count (0 = unknown)
    public WhdSlave? Slave;                          // WHDLoad only; null for archives
    public bool Aga;
    public bool Ntsc;
    public bool Modern;
    public string Title = "", Year = "", Publisher = "", Variant = "";
    public List<DiskImage> Disks = new();            // floppy images
    public string Path = "";                         // root for non-floppy kinds
    public string GameDir = "";                      // WHD game folder
    public string MachineTag = "";                   // catalog's declared model ("CD32"/"CDTV")
    public int Score;                                // catalog notability, for sensible ordering
    public List<string> Notes = new();               // caveats hit while building the launch

    /// <summary>
    /// Save disks are left out of the count, so two game disks and one save disk read "2 floppy
    /// disks". A CD whose tag isn't exactly "CDTV" shows as CD32.
    /// </summary>
    public string KindText => Kind switch
    {
        GameKind.Floppy       => Disks.Count(d => !d.IsSave) == 1 ? "Floppy disk" : $"{Disks.Count(d => !d.IsSave)} floppy disks",
        GameKind.WhdLoad      => "WHDLoad hard-drive install",
        GameKind.WhdLoadArchive => "WHDLoad archive (.lha)",
        GameKind.HardFile     => "Hard disk image (.hdf)",
        GameKind.CD           => MachineTag == "CDTV" ? "CDTV disc" : "CD32 disc",
        _                     => "Amiga program folder",
    };

    /// <summary>
    /// An empty Variant shows the bare Title with no trailing dash.
    /// </summary>
    public string Display =>
        Variant.Length > 0 ? $"{Title}  —  {Variant}" : Title;

    /// <summary>The version a game's saved options were made for.</summary>
    public bool SameGame(GameOptions o) => Id == o.CandidateId;

    public override string ToString() => $"{Display}  [{KindText}]";
}
