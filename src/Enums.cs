namespace AmigaWinLauncher
{
    // The launcher's option and kind enums. The first value of each is what an unset option
    // means; EntryKind and WinVer are saved by name.

    internal enum Machine { Auto, A500, A500Plus, A600, A1200, A1200Fast, CD32, CDTV }

    /// <summary>How a launch candidate is started. Lha is the WHDLoad archive, Hard the hard-disk image.</summary>
    internal enum GameKind { Floppy, WhdLoad, WhdLoadArchive, Folder, HardFile, CD, Lha = WhdLoadArchive }

    /// <summary>What a library entry is; the names are saved in library.json and the archive-peek cache.</summary>
    internal enum EntryKind { Floppy, WhdLoad, Archive, HardDisk, CD }

    internal enum DiskFormat { Custom, AmigaDos }

    internal enum CatalogGroup { Programs, Demos, PdGames }

    internal enum VideoStd { Auto, PAL, NTSC }

    /// <summary>Exclusive is WinUAE's real full screen, the one the config calls Fullscreen.</summary>
    internal enum ScreenMode { Borderless, Window, Fullscreen, Pal50, Exclusive = Fullscreen }

    internal enum Scaling { Auto43, Integer, Full43, Stretch }

    /// <summary>Sharp pixels is the plain look, once saved as Off.</summary>
    internal enum Look { Off, Crt1084, Scanlines, Smooth, Sharp = Off }

    internal enum Stereo { Headphones, Authentic, Mono }

    internal enum MouseFeel { Authentic, Slow, Medium, Fast, Windows }

    internal enum ControlMode { Auto, Gamepad, KeyboardCursor, KeyboardNumpad }

    internal enum Accuracy { Auto, Compatible, Fast }

    internal enum PlayerTwo { Auto, Mouse, Gamepad, Keyboard }

    internal enum LoadSpeed { Auto, Authentic, Turbo }

    internal enum SaveDisk { Auto, Off }

    internal enum HdBoot { Direct, Workbench }

    /// <summary>Numbered oldest to newest: callers compare them.</summary>
    internal enum WinVer { XP, Vista, Win7, Win8, Win10, Win11 }

    internal enum SceneKind { Game, Workbench }

    internal enum PadStyle { Generic, Xbox, PlayStation, Nintendo }

    internal enum PadCommand { None, Up, Down, Left, Right, PageUp, PageDown, PrevList, NextList, BigPicture, Random, Accept, Back, Continue, Pictures, Music, Start }
}
