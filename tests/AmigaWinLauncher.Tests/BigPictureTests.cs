using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AmigaWinLauncher;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class BigPictureTests
    {
        static LibraryEntry Game(string title, bool missing = false) =>
            new LibraryEntry { Title = title, Sources = missing ? new List<string>() : new List<string> { title + ".adf" } };

        [Fact]
        public void AttractPicksOnlyGamesWithFilesAndNeverThePreviousOne()
        {
            var a = Game("Lemmings");
            var b = Game("Zool");
            var library = new List<LibraryEntry> { Game("Top 100 entry", true), a, Game("New release", true), b };
            var rng = new Random(1);
            var picks = Enumerable.Range(0, 50).Select(_ => AttractForm.Next(library, rng, a)).ToList();
            Assert.All(picks, p => Assert.Same(b, p));
        }

        [Fact]
        public void AttractRepeatsTheOnlyGameAndHasNoneWithoutFiles()
        {
            var only = Game("Elite");
            Assert.Same(only, AttractForm.Next(new List<LibraryEntry> { only, Game("Gone", true) }, new Random(2), only));
            Assert.Null(AttractForm.Next(new List<LibraryEntry> { Game("Gone", true) }, new Random(3), null));
        }

        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        static bool Pump(Func<bool> done)
        {
            for (var until = DateTime.Now.AddSeconds(60); !done(); Thread.Sleep(20))
            {
                if (DateTime.Now > until) return false;
                Application.DoEvents();
            }
            return true;
        }

        [Fact]
        public void PadSearchNarrowsTheGridAndXLeavesItNarrowed()
        {
            string dir = Path.Combine(Path.GetTempPath(), "bp-" + Guid.NewGuid().ToString("N")), file = Path.Combine(AppSettings.AppDir, "AmigaWinLauncher.settings.json");
            Directory.CreateDirectory(dir);
            foreach (string t in new[] { "Lemmings", "Lotus", "Zool" }) AdfInfo.CreateBlank(Path.Combine(dir, t + " (1991)(Stand-in).adf"), t);
            var s = new AppSettings
            {
                LibraryFolder = Path.Combine(dir, "lib"), LibraryInitialized = true, SetupDismissed = true, DownloadArt = false, DownloadDocs = false,
                CheckUpdates = false, CheckWhdUpdates = false, WatchDownloads = false, MusicOn = false,
            };
            s.LibraryRoots.Add(dir);
            File.WriteAllText(file, MiniJson.Serialize(s));
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try
            {
                using (var main = new MainForm(null))
                {
                    main.Show();
                    Assert.True(Pump(() => main.ViewEntries("all").Count == 3));
                    main.OpenBigPicture();
                    var big = Field<BigPictureForm>(main, "bigPicture");
                    // As PadNavigator does, from its own thread: Back / Select, down, down, left to Z, A picks it, X is done.
                    new Thread(() => { foreach (var c in new[] { PadCommand.Music, PadCommand.Down, PadCommand.Down, PadCommand.Left, PadCommand.Accept, PadCommand.Continue }) big.Pad(c); }).Start();
                    Assert.True(Pump(() => !Field<bool>(big, "picking") && Field<List<LibraryEntry>>(big, "games").Count < 3));
                    Assert.Equal(new[] { "Zool" }, Field<List<LibraryEntry>>(big, "games").Select(e => e.Title));
                    big.Close();
                }
            }
            finally
            {
                File.Delete(file);
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}
