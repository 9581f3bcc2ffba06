/*
 * Tests the library model without any window: title keys and TOSEC name parsing, forgiving search,
 * the metadata cache across a simulated restart, and refreshing the new-release list. Restart
 * clears GameMeta's private static cache state by reflection, so a later read must come from disk.
 * Tests that touch files use a fresh temporary library folder and delete it in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using AmigaWinLauncher;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class ModelTests
    {
        [Fact]
        public void TitleKeyIsStableAndIgnoresCaseTagsAndThe()
        {
            // The tags and the trailing ", The" are dropped and case is folded, so both spellings
            // give settlers.
            Assert.Equal("settlers", LibraryEntry.TitleKey("Settlers, The (1993)(Blue Byte)"));
            Assert.Equal(LibraryEntry.TitleKey("The Settlers"), LibraryEntry.TitleKey("settlers"));
            // Digits are kept while spaces and the [!] tag vanish, giving lotusturbochallenge2.
            Assert.Equal("lotusturbochallenge2", LibraryEntry.TitleKey("Lotus Turbo Challenge 2 [!]"));
            // A name made only of a tag yields an empty key, not the tag text.
            Assert.Equal("", LibraryEntry.TitleKey("(AGA)"));
        }

        [Fact]
        public void ParsedNameReadsTosecDiskSets()
        {
            var p = ParsedName.Parse("Lotus Turbo Challenge 2 (1991)(Gremlin)(Disk 2 of 3)[a1].adf");
            Assert.Equal("Lotus Turbo Challenge 2", p.Title);
            Assert.Equal("1991", p.Year);
            Assert.Equal("Gremlin", p.Publisher);
            Assert.Equal((2, 3), (p.DiskNo, p.DiskCount));
            // SetKey drops the disk number but keeps the dump tag [a1], so disks of one dump group
            // together while another dump stays apart.
            Assert.Equal("Lotus Turbo Challenge 2 (1991)(Gremlin) [a1]", p.SetKey);
            // Prefix is title, year and publisher without any disk or dump tags.
            Assert.Equal("Lotus Turbo Challenge 2 (1991)(Gremlin)", p.Prefix);

            var verified = ParsedName.Parse("Lotus Turbo Challenge 2 (1991)(Gremlin)(Disk 1 of 3)[!].adf");
            // The [!] dump ranks ahead because a lower penalty is preferred.
            Assert.True(verified.Penalty < p.Penalty);
            Assert.NotEqual(verified.SetKey, p.SetKey);

            var aga = ParsedName.Parse("Alien Breed 3D (1995)(Team17)(AGA)(NTSC).lha");
            Assert.True(aga.Aga && aga.Ntsc);
            // Without a Disk n of m tag the disk number is 0.
            Assert.Equal(0, aga.DiskNo);

            var save = ParsedName.Parse("Monkey Island (1990)(Lucasfilm)(Save Disk).adf");
            Assert.True(save.IsSave);
            // The Save Disk tag sets IsSave and is stripped from the title.
            Assert.Equal("Monkey Island", save.Title);
        }

        [Fact]
        public void SearchForgivesInitialsRomanNumbersTyposAndFindsGenres()
        {
            var games = new List<LibraryEntry>
            {
                new LibraryEntry { Title = "Sensible World of Soccer", Year = "1994" },
                new LibraryEntry { Title = "Lotus Turbo Challenge II", Year = "1991" },
                new LibraryEntry { Title = "Turrican", Year = "1990" },
            };
            // Genre text comes from the lambda; only Turrican has any, so the shooter query can
            // match on genre alone.
            string Titles(string text) => string.Join("|", GameSearch.Filter(games, text, e => e.Title == "Turrican" ? "Platform, Shooter" : "").Select(e => e.Title));

            // swos matches the initials of Sensible World of Soccer.
            Assert.Equal("Sensible World of Soccer", Titles("swos"));
            // The digit 2 matches the roman II in the title.
            Assert.Equal("Lotus Turbo Challenge II", Titles("lotus 2"));
            // A misspelling missing one r still finds Turrican.
            Assert.Equal("Turrican", Titles("turican"));
            Assert.Equal("Turrican", Titles("shooter"));
            Assert.Equal("Lotus Turbo Challenge II", Titles("1991"));
            // A query with no near match returns nothing rather than every game.
            Assert.Equal("", Titles("kick off"));
            // Whitespace-only text applies no filter, so all three come back.
            Assert.Equal(3, GameSearch.Filter(games, "  ", e => "").Count);
        }

        // The launcher starting again: nothing cached and the cache file not read yet.
        static void Restart()
        {
            const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Static;
            ((IDictionary)typeof(GameMeta).GetField("Cache", F).GetValue(null)).Clear();
            ((IDictionary)typeof(GameMeta).GetField("manuals", F).GetValue(null)).Clear();
            // loaded false forces the cache file to be read again, and preload is cleared so no
            // earlier preload is reused.
            typeof(GameMeta).GetField("loaded", F).SetValue(null, false);
            typeof(GameMeta).GetField("preload", F).SetValue(null, null);
            typeof(GameMeta).GetProperty("Ready").SetValue(null, false);
        }

        [Fact]
        public void MetaOfAGameWhoseManualAloneWasCachedIsReadAfterARestart()
        {
            var s = new AppSettings { LibraryFolder = Path.Combine(Path.GetTempPath(), "meta-" + Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(ArtService.Folder(s, "Zool"));
            // A meta.txt with tags and players lines, CRLF separated, in the game's art folder.
            File.WriteAllText(Path.Combine(ArtService.Folder(s, "Zool"), "meta.txt"), "tags=platform\r\nplayers=1\r\n");
            try
            {
                Restart();
                // The manual state is learned and saved before the meta was ever looked at.
                GameMeta.ManualsChanged(s, "Zool");
                GameMeta.SaveCache(s);
                Restart();
                // After the restart the preload must see that the entry lacks meta and read
                // meta.txt, giving the capitalised genre Platform.
                GameMeta.PreloadAsync(s, new[] { "Zool" }).Wait();
                Assert.Equal(new[] { "Platform" }, GameMeta.Genres(s, "Zool"));
            }
            finally { Restart(); Directory.Delete(s.LibraryFolder, true); }
        }

        [Fact]
        public void RefreshKeepsTheDownloadMarkOfAReleaseFoundAgain()
        {
            // Nothing leaves this machine: every site is unreachable, the saved scene-disk
            // catalogue (read a moment ago) offers the release again.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            var s = new AppSettings { LibraryFolder = Path.Combine(Path.GetTempPath(), "new-" + Guid.NewGuid().ToString("N")) };
            string dir = Path.Combine(s.LibraryFolder, "_new");
            Directory.CreateDirectory(dir);
            // Fetched now, this catalogue offers Rocket Run again at the same page and file.
            File.WriteAllText(Path.Combine(dir, "amigapd.json"), MiniJson.Serialize(new Dictionary<string, object> { ["Fetched"] = DateTime.Now,
                ["Items"] = new[] { new AmigaPd.Disk { Name = "Rocket Run", Year = "2021", Page = "https://pd.example/rr", File = "https://pd.example/rr.adf" } } }));
            // A day-old list in which Rocket Run already has a Local path, the mark that must
            // survive.
            File.WriteAllText(Path.Combine(dir, "releases.json"), MiniJson.Serialize(new Dictionary<string, object> { ["Fetched"] = DateTime.Now.AddDays(-1),
                ["Items"] = new[] { new NewReleases.Item { Title = "Rocket Run", Source = "amigapd.com", Page = "https://pd.example/rr", Download = "https://pd.example/rr.adf",
                    Date = "2021-01-01", Local = "Games/New Games/Rocket Run.adf" } } }));
            try
            {
                // One release is found, and its Local path must carry over from the old list
                // rather than being lost to a fresh item.
                Assert.Equal(1, NewReleases.RefreshAsync(s).Result);
                Assert.Equal("Games/New Games/Rocket Run.adf", NewReleases.Load(s)[0].Local);
            }
            finally { Directory.Delete(s.LibraryFolder, true); }
        }
    }
}
