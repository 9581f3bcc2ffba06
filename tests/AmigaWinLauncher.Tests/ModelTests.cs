using System.Collections.Generic;
using System.Linq;
using AmigaWinLauncher;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class ModelTests
    {
        [Fact]
        public void TitleKeyIsStableAndIgnoresCaseTagsAndThe()
        {
            Assert.Equal("settlers", LibraryEntry.TitleKey("Settlers, The (1993)(Blue Byte)"));
            Assert.Equal(LibraryEntry.TitleKey("The Settlers"), LibraryEntry.TitleKey("settlers"));
            Assert.Equal("lotusturbochallenge2", LibraryEntry.TitleKey("Lotus Turbo Challenge 2 [!]"));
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
            Assert.Equal("Lotus Turbo Challenge 2 (1991)(Gremlin) [a1]", p.SetKey);
            Assert.Equal("Lotus Turbo Challenge 2 (1991)(Gremlin)", p.Prefix);

            var verified = ParsedName.Parse("Lotus Turbo Challenge 2 (1991)(Gremlin)(Disk 1 of 3)[!].adf");
            Assert.True(verified.Penalty < p.Penalty);
            Assert.NotEqual(verified.SetKey, p.SetKey);

            var aga = ParsedName.Parse("Alien Breed 3D (1995)(Team17)(AGA)(NTSC).lha");
            Assert.True(aga.Aga && aga.Ntsc);
            Assert.Equal(0, aga.DiskNo);

            var save = ParsedName.Parse("Monkey Island (1990)(Lucasfilm)(Save Disk).adf");
            Assert.True(save.IsSave);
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
            string Titles(string text) => string.Join("|", GameSearch.Filter(games, text, e => e.Title == "Turrican" ? "Platform, Shooter" : "").Select(e => e.Title));

            Assert.Equal("Sensible World of Soccer", Titles("swos"));
            Assert.Equal("Lotus Turbo Challenge II", Titles("lotus 2"));
            Assert.Equal("Turrican", Titles("turican"));
            Assert.Equal("Turrican", Titles("shooter"));
            Assert.Equal("Lotus Turbo Challenge II", Titles("1991"));
            Assert.Equal("", Titles("kick off"));
            Assert.Equal(3, GameSearch.Filter(games, "  ", e => "").Count);
        }
    }
}
