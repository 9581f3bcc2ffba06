/*
 * Covers small helpers: MiniJson round trips and parsing, Compat's hex and file move, Web's
 * download failure paths, and restoring the desktop look in Ui.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AmigaWinLauncher;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Saved holds a local time, an enum, a dictionary, a list, a member with an initial value
        /// and a get-only property.
        /// </summary>
        sealed class Saved
        {
            public DateTime When { get; set; }
            public Machine Model { get; set; }
            public Dictionary<string, long> Seconds { get; set; } = new();
            public List<string> Roots { get; set; } = new();
            public string Kept { get; set; } = "initial";
            public string Computed => "not written";
        }

        [Fact]
        public void SettingsRoundTripKeepLocalTimeEnumNamesAndMissingValues()
        {
            var when = new DateTime(2024, 5, 6, 23, 30, 0, DateTimeKind.Local);
            // The collection initializers add to the list and dictionary that the property
            // initializers created.
            string json = MiniJson.Serialize(new Saved { When = when, Model = Machine.A1200, Seconds = { ["lotus"] = 125 }, Roots = { @"C:\Games" } });
            Assert.Contains("\"A1200\"", json);
            // Get-only properties are not written.
            Assert.DoesNotContain("Computed", json);

            // Removing Kept from the text shows that a missing member keeps its initial value.
            var back = MiniJson.Deserialize<Saved>(json.Replace(",\"Kept\":\"initial\"", ""));
            Assert.Equal(when, back.When);
            Assert.Equal(Machine.A1200, back.Model);
            // The number is read as long and stored as the dictionary's long value.
            Assert.Equal(125, back.Seconds["lotus"]);
            Assert.Equal(@"C:\Games", back.Roots[0]);
            Assert.Equal("initial", back.Kept);
        }

        [Fact]
        public void ParseGivesDictionariesAndListsAndNullOnBadText()
        {
            var root = (Dictionary<string, object>)MiniJson.Parse("{\"prods\":[{\"name\":\"State of the Art\",\"id\":99}]}");
            var first = (Dictionary<string, object>)((List<object>)root["prods"])[0];
            Assert.Equal("State of the Art", first["name"]);
            Assert.Null(MiniJson.Parse(""));
            // Non-JSON text gives null rather than an exception.
            Assert.Null(MiniJson.Parse("<html>"));
        }

        [Fact]
        public void HexIsUpperCaseAndMoveOverwriteReplacesTarget()
        {
            Assert.Equal("00AF", Compat.Hex(new byte[] { 0x00, 0xAF }));
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b");
            File.WriteAllText(a, "new");
            File.WriteAllText(b, "old");
            Compat.MoveOverwrite(a, b);
            Assert.Equal("new", File.ReadAllText(b));
            Assert.False(File.Exists(a));
            Directory.Delete(dir, true);
        }

        [Fact]
        public async Task DownloadCancelledByTheCallerThrowsAndAFailedOneIsFalse()
        {
            // Every default web request goes to a proxy on a local port, so the download fails
            // without reaching the host.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // A token that is already cancelled makes the call throw instead of returning false.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Web.TryDownloadAsync("http://files.example/game.lha", file, cancelled.Token));
            // Without a token, the same failure is reported as false.
            Assert.False(await Web.TryDownloadAsync("http://files.example/game.lha", file));
        }

        [Fact]
        public void DesktopLookWithAForcedModeSeesNoChangeWhileWindowsStaysTheSame()
        {
            // The look is saved here and restored in finally, so later tests see the original.
            string was = Ui.Current;
            try
            {
                Ui.UseDesktop();
                // Forcing the opposite of the current desktop mode must not make DesktopChanged
                // report a change.
                Ui.UseDesktop(!Ui.DarkDesktop);
                Assert.False(Ui.DesktopChanged());
            }
            finally { Ui.Use(was); }
        }
    }
}
