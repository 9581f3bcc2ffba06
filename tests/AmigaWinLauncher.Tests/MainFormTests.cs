using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share one UI thread's worth of WinForms state: no two run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmigaWinLauncher.Tests
{
    public class MainFormTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "mf-" + Guid.NewGuid().ToString("N"));
        static string SettingsFile => Path.Combine(AppSettings.AppDir, "AmigaWinLauncher.settings.json");

        public MainFormTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "games"));
            // Nothing leaves this machine: every web request goes to a closed local port.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
        }

        public void Dispose()
        {
            File.Delete(SettingsFile);
            try { Directory.Delete(dir, true); } catch { }
        }

        static T Field<T>(MainForm form, string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        static bool Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(60);
            while (!done())
            {
                if (DateTime.Now > until) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void StartUpListsTheLibrarySelectsTheGameAndStartHandsWinUaeItsConfig()
        {
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Moon Miner (1990)(Stand-in)(Disk 1 of 2).adf"), "Moon1");
            AdfInfo.CreateBlank(Path.Combine(dir, "games", "Moon Miner (1990)(Stand-in)(Disk 2 of 2).adf"), "Moon2");
            // The emulator here keeps the config it was started with and ends.
            string seen = Path.Combine(dir, "seen.uae"), winuae = Path.Combine(dir, "winuae");
            File.WriteAllText(winuae, "#!/bin/sh\ncp \"$2\" '" + seen + "'\n");
            Process.Start("chmod", "+x \"" + winuae + "\"").WaitForExit();
            var s = new AppSettings
            {
                WinUaePath = winuae, LibraryFolder = Path.Combine(dir, "lib"), LibraryInitialized = true, SetupDismissed = true,
                DownloadArt = false, DownloadDocs = false, CheckUpdates = false, CheckWhdUpdates = false, WatchDownloads = false, MusicOn = false,
            };
            s.LibraryRoots.Add(Path.Combine(dir, "games"));
            File.WriteAllText(SettingsFile, MiniJson.Serialize(s));

            using (var form = new MainForm(null))
            {
                form.Show();
                Assert.True(Pump(() => Field<ImportResult>(form, "current") != null && Field<Button>(form, "startButton").Enabled));
                Assert.Equal(new[] { "Moon Miner" }, Field<GameList>(form, "gameList").Items.Cast<LibraryEntry>().Select(e => e.Title));
                Assert.Equal(2, Field<LaunchPlan>(form, "plan").Disks.Count(d => !d.IsSave));

                Field<Button>(form, "startButton").PerformClick();
                Assert.True(Pump(() => File.Exists(seen)));
                string cfg = File.ReadAllText(seen);
                Assert.Contains("(Disk 1 of 2).adf", cfg);
                Assert.Contains("(Disk 2 of 2).adf", cfg);
            }
        }
    }
}
