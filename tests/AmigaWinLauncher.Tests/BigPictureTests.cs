/*
 * Checks how attract mode picks the next game. Only entries with at least one source file count,
 * and the game shown last is avoided unless it is the only one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AmigaWinLauncher;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class BigPictureTests
    {
        /// <summary>
        /// A missing game is one whose Sources list is empty.
        /// </summary>
        static LibraryEntry Game(string title, bool missing = false) =>
            new LibraryEntry { Title = title, Sources = missing ? new List<string>() : new List<string> { title + ".adf" } };

        [Fact]
        public void AttractPicksOnlyGamesWithFilesAndNeverThePreviousOne()
        {
            var a = Game("Lemmings");
            var b = Game("Zool");
            var library = new List<LibraryEntry> { Game("Top 100 entry", true), a, Game("New release", true), b };
            var rng = new Random(1);
            // Fifty seeded draws are made with a as the previous pick. The other two entries have
            // no files, so every draw must be b.
            var picks = Enumerable.Range(0, 50).Select(_ => AttractForm.Next(library, rng, a)).ToList();
            Assert.All(picks, p => Assert.Same(b, p));
        }

        [Fact]
        public void AttractRepeatsTheOnlyGameAndHasNoneWithoutFiles()
        {
            var only = Game("Elite");
            Assert.Same(only, AttractForm.Next(new List<LibraryEntry> { only, Game("Gone", true) }, new Random(2), only));
            // With no playable entry the result is null.
            Assert.Null(AttractForm.Next(new List<LibraryEntry> { Game("Gone", true) }, new Random(3), null));
        }
    }
}
