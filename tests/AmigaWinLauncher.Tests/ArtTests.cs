/*
 * Checks the art cache kept under the library folder. The tests cover where a game's art folder
 * is, how the cover, screenshots and info.json read back, what a refetch clears, and how search
 * and game pages are parsed. Each test that touches disk gets its own library folder from Library,
 * so tests share no files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AmigaWinLauncher;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class ArtTests
    {
        /// <summary>
        /// The folder name comes from a new GUID, so separate runs never see each other's art.
        /// </summary>
        static AppSettings Library() => new AppSettings { LibraryFolder = Path.Combine(Path.GetTempPath(), "awl-art-" + Guid.NewGuid().ToString("N")) };

        static void Png(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            // A tiny 4 by 3 PNG is enough for the code under test to treat the file as a real
            // picture.
            using (var b = new Bitmap(4, 3)) b.Save(Path.Combine(dir, name), ImageFormat.Png);
        }

        [Fact]
        public void ReadsBackCoverShotsAndInfo()
        {
            var s = Library();
            string dir = ArtService.Folder(s, "Lotus: Turbo Challenge");
            // The colon is dropped from the title when it becomes a folder name under _art.
            Assert.Equal(Path.Combine(s.LibraryFolder, "_art", "Lotus Turbo Challenge"), dir);
            Png(dir, "cover.png"); Png(dir, "shot2.png"); Png(dir, "shot1.png");
            // PageUrl is not written here; the assertion below shows it is built from Slug.
            File.WriteAllText(Path.Combine(dir, "info.json"), MiniJson.Serialize(new ArtInfo { Slug = "lotus", Found = true, MatchedTitle = "Lotus", Shots = 2 }));

            var info = ArtService.Cached(s, "Lotus: Turbo Challenge");
            Assert.True(info.Found);
            Assert.Equal("https://openretro.org/amiga/lotus", info.PageUrl);
            // The shots were written shot2 first, yet they come back sorted by name.
            Assert.Equal(new[] { "shot1.png", "shot2.png" }, ArtService.ShotFiles(s, "Lotus: Turbo Challenge", 8).Select(Path.GetFileName));
            using (var cover = ArtService.Load(ArtService.CoverFile(s, "Lotus: Turbo Challenge"))) Assert.Equal(4, cover.Width);
            // The file is not held open by the image.
            File.Delete(Path.Combine(dir, "cover.png"));
            // After the delete, CoverFile gives null rather than the path of a missing file.
            Assert.Null(ArtService.CoverFile(s, "Lotus: Turbo Challenge"));
            // A title that was never cached gives null info, not an empty record.
            Assert.Null(ArtService.Cached(s, "Never Looked Up"));
        }

        [Fact]
        public void LoadGivesNullForBrokenOrMissingFiles()
        {
            string f = Path.GetTempFileName();
            File.WriteAllText(f, "not a picture");
            Assert.Null(ArtService.Load(f));
            // A null path also gives null rather than throwing.
            Assert.Null(ArtService.Load(null));
        }

        [Fact]
        public void RefetchKeepsShotsTakenWhilePlaying()
        {
            var s = Library();
            string dir = ArtService.Folder(s, "Turrican");
            Png(dir, "cover.png"); Png(dir, "shot1.png"); Png(dir, "auto-20240101-120000-1.png");
            // NewOwnShot only names a file; once the test creates it, the next call must pick a
            // different name.
            string own = ArtService.NewOwnShot(s, "Turrican");
            Png(dir, Path.GetFileName(own));
            Assert.NotEqual(own, ArtService.NewOwnShot(s, "Turrican"));

            // Removes the cover and the numbered shot, but keeps the shot from NewOwnShot and the
            // auto-named one.
            ArtService.ClearFetched(dir);

            Assert.Null(ArtService.CoverFile(s, "Turrican"));
            // The own shot is listed before the auto-named one.
            Assert.Equal(new[] { own, Path.Combine(dir, "auto-20240101-120000-1.png") }, ArtService.ShotFiles(s, "Turrican", 8));
        }

        [Fact]
        public void SearchPagePicksTheSameTitleAndTheAgaOneForAga()
        {
            string page = "<ul><li><a href=\"/amiga/alien-breed\">Alien Breed</a></li>" +
                          "<li><a href=\"/amiga/alien-breed\" class=\"x\">Alien Breed</a></li>" +
                          "<li><a href=\"/amiga/alien-breed-aga\">Alien Breed (AGA)</a></li>" +
                          "<li><a href=\"/amiga/alien-breed-ii\">Alien Breed II &amp; more</a></li></ul>";
            List<ArtService.Hit> hits = ArtService.ParseSearch(page);
            // The repeated link to alien-breed is listed only once, and page order is kept.
            Assert.Equal(new[] { "alien-breed", "alien-breed-aga", "alien-breed-ii" }, hits.Select(h => h.Slug));
            // HTML entities in link text are decoded.
            Assert.Equal("Alien Breed II & more", hits[2].Title);
            // The bracketed tag in the wanted title is ignored when matching. With the AGA flag
            // false, the plain title wins over the AGA one.
            Assert.Equal("alien-breed", ArtService.Pick(hits, "Alien Breed [cr]", false).Slug);
            Assert.Equal("alien-breed-aga", ArtService.Pick(hits, "Alien Breed", true).Slug);
            // A title with no exact match gives null rather than the nearest title.
            Assert.Null(ArtService.Pick(hits, "Alien Breed 3D", false));
        }

        [Fact]
        public void GamePageGivesNameCoverAndScreensTitleFirst()
        {
            string a = new string('a', 40), b = new string('b', 40), c = new string('c', 40);
            // Row builds one key/value table row in the shape the parser reads.
            string Row(string k, string v) => "<tr><td style='width: 180px;'>" + k + "</td><td><div>" + v + "</div></td></tr>\n";
            string page = "<table class='key-value-table'>" + Row("game_name", "Star &amp; Dodger") + Row("front_sha1", a) +
                          Row("screen1_sha1", b + "<span class='inherited'>" + a + "</span>") + Row("screen2_sha1", "none") +
                          Row("title_sha1", c) + "</table><table class='key-value-table'>" + Row("variant_name", "WHDLoad") +
                          Row("front_sha1", b) + "</table>";
            var game = ArtService.ParseGame(page);
            Assert.Equal("Star & Dodger", game.Title);
            Assert.Equal(a, game.Cover);
            // The title shot comes first, then screen1 with its inherited span dropped. Screen2
            // holding "none" adds nothing, and the second table's front_sha1 does not replace the
            // cover.
            Assert.Equal(new[] { c, b }, game.Shots);
        }
    }
}
