/*
 * Describes the catalogue of non-game Amiga software, demos and freeware games, and downloads the
 * free entries into the library. Each entry is either built by hand with a link to a seller, or
 * built by FromAminet from one or more Aminet archive paths, which makes it count as free. Found
 * compares an entry's search words with the titles already in the library. DownloadAsync fetches
 * every archive path in order into the group's folder under the games folder and returns the first
 * file's path, which is the one to start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace AmigaWinLauncher {
    /// <summary>
    /// Program entries are plain objects; All is the fixed list that the catalogue windows filter
    /// by Group.
    /// </summary>
    internal sealed class AmigaProgram {
        // One program that is not a game, plus everything the catalogue needs to
        // know about it.
        public string Name = "";
        /// <summary>
        /// Hand-built entries leave Group at its default, and GroupName and NeedsWorkbench treat
        /// any value other than Demos or PdGames as Programs.
        /// </summary>
        public CatalogGroup Group;
        public string What = "";                     // one line for the catalogue
        public string[] Finds = new string[0];       // words to look for in the library
        public string[] Aminet = new string[0];      // exact archive paths on aminet.net, one per disk
        public string Link = "";                     // where to get it instead (or just more)
        public string LinkText = "";

        /// <summary>
        /// Only entries made by FromAminet have archive paths, so only those show a Download
        /// button; hand-built entries only point to their Link.
        /// </summary>
        public bool Free { get { return Aminet.Length > 0; } }
        // Programs always need Workbench; demos and games only when they come as
        // .lha archives rather than bootable disk images.
        public bool NeedsWorkbench { get { return Group != CatalogGroup.Programs ? Array.Exists(Aminet, delegate(string a) { return a.EndsWith(".lha", StringComparison.OrdinalIgnoreCase); }) : true; } }

        /// <summary>
        /// Needs at least one file, because the link page is built from files[0]. With several
        /// files, each one is a separate disk, in disk order.
        /// </summary>
        static AmigaProgram FromAminet(CatalogGroup g, string name, string what, params string[] files) {
            var a = new AmigaProgram();
            a.Group = g;
            a.Name = name; a.What = what;
            // The search word is the name cut at the first '(' and lowercased, so "State of the
            // Art (Spaceballs)" is looked for as "state of the art". A name with no '(' is used
            // whole.
            a.Finds = new [] { name.Split('(')[0].Trim().ToLowerInvariant() };
            a.Aminet = files;
            a.Link = "https://aminet.net" + files[0];
            a.LinkText = "Aminet";
            return a;
        }

        /// <summary>
        /// The order here is the order in which cards appear in each catalogue window.
        /// </summary>
        public static readonly AmigaProgram[] All = new [] {
            new AmigaProgram { Name = "Workbench and Kickstart", What = "The Amiga's own operating system - needed to run the other programs here.",
                Finds = new [] { "workbench" }, Link = "https://www.amigaforever.com/", LinkText = "Amiga Forever (Cloanto) - licensed Kickstart ROMs and Workbench" },
            new AmigaProgram { Name = "AmigaOS 3.2", What = "The newest classic AmigaOS (Workbench 3.2), still sold.",
                Finds = new [] { "amigaos" }, Link = "https://www.hyperion-entertainment.com/", LinkText = "Hyperion Entertainment" },
            // Free - downloaded from Aminet
            FromAminet(CatalogGroup.Programs, "ProTracker 3.15", "The classic music tracker (MOD files). Freeware.", "/mus/edit/ProTracker-3.15.lha"),
            FromAminet(CatalogGroup.Programs, "OctaMED SoundStudio 1.03c", "Eight-channel tracker and sequencer. Released as freeware.", "/mus/edit/OctamedSS1.03c.lha"),
            FromAminet(CatalogGroup.Programs, "DigiBooster 1.7", "Eight-channel tracker. Freeware.", "/mus/edit/DigiBooster1_7.lha"),
            FromAminet(CatalogGroup.Programs, "AMOS Professional", "The BASIC that many Amiga games were written in. Made free by its makers.", "/dev/amos/AMOSProfessional.lha"),
            FromAminet(CatalogGroup.Programs, "AmiBlitz 3", "Blitz Basic 2, continued as open source.", "/dev/blitz/AmiBlitz3.11.lha"),
            FromAminet(CatalogGroup.Programs, "Directory Opus 5", "The famous file manager, open source since 2012.", "/util/dopus/Dopus5_91_os3.lha"),
            // Not downloadable - the offer is where to get them legally
            new AmigaProgram { Name = "Personal Paint", What = "Paint program by Cloanto.",
                Finds = new [] { "personal paint" }, Link = "https://www.amigaforever.com/", LinkText = "Cloanto (comes with Amiga Forever)" },
            new AmigaProgram { Name = "PageStream", What = "Desktop publishing - still sold for the Amiga.",
                Finds = new [] { "pagestream" }, Link = "https://www.pagestream.org/", LinkText = "Grasshopper LLC (PageStream)" },
            new AmigaProgram { Name = "Deluxe Paint", What = "Electronic Arts' legendary paint program. No longer sold: original disks turn up second-hand.",
                Finds = new [] { "deluxe paint", "dpaint" }, Link = "https://www.ebay.com/sch/i.html?_nkw=deluxe+paint+amiga", LinkText = "Second-hand originals (eBay)" },
            new AmigaProgram { Name = "Imagine, LightWave, Brilliance, Scala, Wordworth, Final Writer", What = "Classic commercial programs, no longer sold: original disks turn up second-hand.",
                Finds = new [] { "imagine 3d", "lightwave", "brilliance", "scala", "wordworth", "final writer" },
                Link = "https://www.ebay.com/sch/i.html?_nkw=amiga+software", LinkText = "Second-hand originals (eBay)" },
            // Demos - everything offered here is freely shareable
            FromAminet(CatalogGroup.Demos, "State of the Art (Spaceballs)", "1992. The demo that put dancing silhouettes on every Amiga.", "/demo/mega/StateOfTheArt.dms"),
            FromAminet(CatalogGroup.Demos, "Enigma (Phenomena)", "1991. Vector bobs, glenz and one of the best-loved demo tunes.", "/demo/disk/Enigma.dms"),
            FromAminet(CatalogGroup.Demos, "Hardwired (The Silents and Crionics)", "1991. A two-disk classic.", "/demo/mega/hardwired1.dms", "/demo/mega/hardwired_d2.dms"),
            FromAminet(CatalogGroup.Demos, "Mental Hangover (Scoopex)", "1990. Sprites, scrollers and copper at full speed.", "/demo/disk/Mentalhangover.dms"),
            FromAminet(CatalogGroup.Demos, "Arte (Sanity)", "1993. Winner at The Party 1993, two disks.", "/demo/mega/Sanity.Arte-a.dms", "/demo/mega/Sanity.Arte-b.dms"),
            FromAminet(CatalogGroup.Demos, "The Wall (Kefrens)", "1991. Kefrens' famous megademo part.", "/demo/mega/KefrensTheWall.dms"),
            FromAminet(CatalogGroup.Demos, "Tech Tech (Sodan and Magic)", "1987. One of the very first big Amiga demos.", "/demo/mega/TechTech.lha"),
            FromAminet(CatalogGroup.Demos, "Coma (Parallax)", "1994. Moody and technical, from the ECS era's end.", "/demo/funet/Coma.lha"),
            FromAminet(CatalogGroup.Demos, "Gloom Deluxe (game demo)", "The playable demo of the Amiga's Doom-style shooter.", "/game/demo/Gloom_Deluxe.dms"),
            // Public-domain and freeware games
            FromAminet(CatalogGroup.PdGames, "MegaBall AGA", "The great Breakout game by Ed Mackey. Freeware.", "/game/misc/MegaBallAGA.lha"),
            FromAminet(CatalogGroup.PdGames, "Deluxe Galaga 2.6", "Galaga, better than the arcade. By Edgar Vigdal.", "/game/shoot/DGalaga26C.lha"),
            FromAminet(CatalogGroup.PdGames, "Black Dawn", "A freeware first-person role-playing game.", "/game/role/BlackDawn.lha"),
            FromAminet(CatalogGroup.PdGames, "Blitz Bombers", "Bomberman for up to four players. Freeware.", "/game/2play/BlitzBombers.lha"),
            FromAminet(CatalogGroup.PdGames, "Mangled Fenders", "Top-down racing, freeware.", "/game/misc/MangledFenders.lha"),
        };

        /// <summary>
        /// Each group downloads into its own folder under the library's games folder, for example
        /// Games\PD Games for PdGames.
        /// </summary>
        public string Folder { get { return System.IO.Path.Combine(LibraryIndex.GamesFolder, GroupName(Group)); } }

        /// <summary>
        /// These three names must stay in step with IsCatalogFolder, which checks the same strings.
        /// </summary>
        public static string GroupName(CatalogGroup g) {
            switch (g) { case CatalogGroup.Demos: return "Demos"; case CatalogGroup.PdGames: return "PD Games"; default: return "Programs"; }
        }
        // The folder names the catalogue fills under Games.
        public static bool IsCatalogFolder(string folderName) { return folderName == "Programs" || folderName == "Demos" || folderName == "PD Games"; }

        /// <summary>
        /// True when any library title contains any search word. Both sides go through the same
        /// Normalize and lose their spaces, so "deluxe paint" also matches a title written as
        /// "DeluxePaint".
        /// </summary>
        public bool Found(IEnumerable<LibraryEntry> library) {
            return library.Any(delegate (LibraryEntry e) {
                var t = GameSearch.Normalize(e.Title).Replace(" ", "");
                return Finds.Any(delegate (string f) { return t.Contains(GameSearch.Normalize(f).Replace(" ", "")); });
            });
        }

        /// <summary>
        /// Characters that Windows does not allow in file names become spaces, and the extension
        /// comes from the Aminet path. A one-file entry gives "ProTracker 3.15.lha"; Hardwired's
        /// second disk gives "Hardwired (The Silents and Crionics) (Disk 2 of 2).dms".
        /// </summary>
        string FileName(int i) {
            var safe = Regex.Replace(Name, @"[\\/:*?""<>|]", " ");
            var ext = Path.GetExtension(Aminet[i]);
            return Aminet.Length == 1 ? safe + ext : safe + " (Disk " + (i + 1) + " of " + Aminet.Length + ")" + ext;
        }

        // Downloads every Aminet file of the program into Games\<category> and
        // returns the path of the first one (the one to start).
        public async Task<string> DownloadAsync() {
            // CreateDirectory does nothing if the folder already exists, so a second download only
            // writes over the same file names.
            Directory.CreateDirectory(Folder);
            var first = "";
            // Disks are fetched one after another. If one fails, the loop stops and throws, and
            // any earlier disks stay on disk.
            for (var i = 0; i < Aminet.Length; i++) {
                var path = Path.Combine(Folder, FileName(i));
                // The helper reports failure as false instead of throwing, and that is turned into
                // an IOException here whose message the catalogue window shows to the user.
                if (!await Web.TryDownloadAsync("https://aminet.net" + Aminet[i], path, CancellationToken.None))
                    throw new IOException("Aminet did not answer - try again later, or use the Aminet page button.");
                // Only disk 1 is returned, because it is the disk the emulator boots or starts
                // from.
                if (i == 0) first = path;
            }
            // Stays empty if the entry has no archive paths.
            return first;
        }
    }
}
