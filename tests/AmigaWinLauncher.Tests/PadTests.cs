/*
 * Tests the pad layer without hardware: mapping lines become profiles that turn raw joystick
 * states into button bits, key names and button labels are looked up, and the automatic screenshot
 * collector is checked for its timing and for which pictures it keeps. Raw states are built by
 * hand and the screenshots are plain striped bitmaps, so every result follows from fixed input.
 * Screenshot tests write into a throwaway library folder that finally removes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using AmigaWinLauncher;
using Xunit;

namespace AmigaWinLauncher.Tests
{
    public class PadTests
    {
        [Fact]
        public void SdlMappingLineIsReadAndRawStateTranslatedToButtons()
        {
            // A DualShock 4 line as the community list stores it, without GUID, name and platform.
            var p = PadProfile.FromMapping("a:b1,b:b2,back:b8,dpdown:h0.4,dpleft:h0.8,dpright:h0.2,dpup:h0.1,leftshoulder:b4,leftx:a0,lefty:a1,"
                + "rightshoulder:b5,start:b9,x:b0,y:b3,lefttrigger:b6,righttrigger:b7", "DualShock 4", 0x054C, 0x09CC, PadStyle.PlayStation, "pad list");
            // The id is vendor and product as four lowercase hex digits each, joined by a colon.
            Assert.Equal("054c:09cc", p.Id);
            // FireButton comes from the a entry, b1.
            Assert.Equal(1, p.FireButton);
            // Cross and Options held, the hat up-right, the stick pushed left.
            var raw = new PadWatcher.Raw { Buttons = 1 << 1 | 1 << 9, Pov = 4500, X = 0, Y = 32767, Z = 32767, R = 32767 };
            // Only the left stick direction shows, because every other axis is centred.
            Assert.Equal(PadWatcher.A | PadWatcher.Start | PadWatcher.DUp | PadWatcher.DRight | PadWatcher.SLeft, p.Translate(in raw));
        }

        [Fact]
        public void XInputTriggersShareTheZAxisAndACentredHatIsNoDirection()
        {
            var p = PadProfile.FromMapping("a:b0,b:b1,dpup:h0.1,dpright:h0.2,dpdown:h0.4,dpleft:h0.8", "Xbox", 0x045E, 0x02FF, PadStyle.Xbox, "built in");
            p.XInput = true;
            var lt = new PadWatcher.Raw { X = 32767, Y = 32767, Z = 65535, Pov = 65535 };
            var rt = new PadWatcher.Raw { X = 32767, Y = 32767, Z = 0, Pov = 65535 };
            // With XInput the triggers share Z: 65535 reads as LT, 0 as RT, and the hat at 65535
            // is centred and adds no direction.
            Assert.Equal(PadWatcher.LT, p.Translate(in lt));
            Assert.Equal(PadWatcher.RT, p.Translate(in rt));
        }

        [Fact]
        public void BoundKeyNamesParseWhateverTheirCase()
        {
            // The table holds "CTRL"; lookup ignores case.
            Assert.Equal(29, PadAction.Parse("Ctrl").Scan);
            // Blank input parses to null rather than to a key.
            Assert.Null(PadAction.Parse(" "));
        }

        [Fact]
        public void NintendoLabelsGoByPosition()
        {
            // Labels follow button position, so the a position shows B on a Nintendo pad while a
            // generic pad shows LB for the left shoulder.
            Assert.Equal("B", PadProfile.Labels(PadStyle.Nintendo, "a"));
            Assert.Equal("ZL", PadProfile.Labels(PadStyle.Nintendo, "lefttrigger"));
            Assert.Equal("LB", PadProfile.Labels(PadStyle.Generic, "leftshoulder"));
        }

        static AppSettings Temp(out string dir)
        {
            dir = Path.Combine(Path.GetTempPath(), "awl-pad-" + Guid.NewGuid().ToString("N"));
            return new AppSettings { LibraryFolder = dir, AutoScreenshots = true };
        }

        /// <summary>Stripes across (or down) a 320 x 240 picture, `bands` of them.</summary>
        static Bitmap Stripes(int bands, bool across)
        {
            var b = new Bitmap(320, 240);
            using (var g = Graphics.FromImage(b))
                for (int i = 0; i < bands; i++)
                    g.FillRectangle(i % 2 == 0 ? Brushes.White : Brushes.Black,
                        across ? new Rectangle(0, i * 240 / bands, 320, 240 / bands) : new Rectangle(i * 320 / bands, 0, 320 / bands, 240));
            return b;
        }

        [Fact]
        public void AutoShotsAreDueOnScheduleAndKeepTheTitleThenVariedPictures()
        {
            var s = Temp(out string dir);
            try
            {
                using var shots = AutoShots.For(s, "Test Game");
                // Nothing is due before 5 seconds; at 5 the first shot is due.
                Assert.False(shots.Due(4));
                Assert.True(shots.Due(5));
                // A new bitmap has nothing drawn on it, so it is offered as a blank picture and
                // dropped.
                using (var black = new Bitmap(320, 240)) shots.Offer(black, 5);      // blank: dropped
                Assert.False(shots.Due(10));                                      // the next is due at 15 s
                using (var title = Stripes(4, false)) { shots.Offer(title, 15); shots.Offer(title, 30); }  // the repeat is dropped
                using (var game = Stripes(4, true)) shots.Offer(game, 50);
                var kept = shots.Finish();
                // Taken counts all four offers, while only the two distinct pictures are kept.
                Assert.Equal(4, shots.Taken);
                Assert.Equal(2, kept.Count);
                using var first = new Bitmap(kept[0]);
                // With 4 vertical bands x 10 falls in the white band (0 to 79) and x 100 in the
                // black one (80 to 159); horizontal bands would give the same colour at both
                // points.
                Assert.NotEqual(first.GetPixel(10, 120).R, first.GetPixel(100, 120).R);   // the title screen (stripes down) comes first
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void AutoShotsAreOffWhenSwitchedOffOrTheGameHasItsPictures()
        {
            var s = Temp(out string dir);
            try
            {
                s.AutoScreenshots = false;
                // Switched off, For returns null, so callers must handle null.
                Assert.Null(AutoShots.For(s, "Test Game"));
                s.AutoScreenshots = true;
                using (var shots = AutoShots.For(s, "Test Game"))
                {
                    // Stripe counts 2, 4, 6 and 8 in alternating directions, all offered at 5
                    // seconds, give four distinct pictures that are all kept.
                    for (int i = 0; i < 4; i++) using (var b = Stripes(2 + 2 * i, i % 2 == 0)) shots.Offer(b, 5);
                    Assert.Equal(4, shots.Finish().Count);
                }
                // The game now has its pictures, so For returns null again.
                Assert.Null(AutoShots.For(s, "Test Game"));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
