using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AmigaWinLauncher
{
    /// <summary>What Big Picture plays beside the covers: the player's own videos and the preview
    /// clips recorded while playing.</summary>
    internal static class Previews
    {
        /// <summary>The player's own videos, named like the game, beside the launcher.</summary>
        public static string VideosFolder => Path.Combine(AppSettings.AppDir, "Videos");
        public const int ClipFps = 10;
        /// <summary>A preview clip is a folder of numbered PNG frames (000.png, 001.png ...) shown
        /// ClipFps a second, in the game's artwork.</summary>
        public static string ClipFolder(AppSettings s, string title) => Path.Combine(ArtService.Folder(s, title), "clip");
    }

    /// <summary>Records a 10-second preview clip of the game's window on the UI thread; a clip of at
    /// least a second replaces the old one, and done(ok) is called at the end.</summary>
    internal sealed class ClipRecorder : IDisposable
    {
        readonly Timer timer = new Timer { Interval = 1000 / Previews.ClipFps };
        readonly string folder, temp;
        readonly Func<IntPtr> window;
        readonly Func<bool> running;
        readonly Action<bool> done;
        int frames, ticks;
        public bool Done { get; private set; }

        public ClipRecorder(AppSettings s, string title, Func<IntPtr> window, Func<bool> running, Action<bool> done)
        {
            folder = Previews.ClipFolder(s, title); temp = folder + ".new";
            this.window = window; this.running = running; this.done = done;
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); Directory.CreateDirectory(temp); } catch { }
            timer.Tick += (_, __) => Tick();
            timer.Start();
        }

        void Tick()
        {
            if (++ticks > 10 * Previews.ClipFps || !running()) { Finish(); return; }
            try
            {
                // A frame only while the game is in front, from its client area, 320 pixels wide.
                var w = window();
                if (w == IntPtr.Zero || GetForegroundWindow() != w || !GetClientRect(w, out RECT r) || r.R < 64 || r.B < 64) return;
                var at = Point.Empty;
                ClientToScreen(w, ref at);
                using var full = new Bitmap(r.R, r.B);
                using (var g = Graphics.FromImage(full)) g.CopyFromScreen(at, Point.Empty, full.Size);
                using var small = new Bitmap(full, 320, r.B * 320 / r.R);
                small.Save(Path.Combine(temp, frames.ToString("000") + ".png"), ImageFormat.Png);
                frames++;
            }
            catch { }
        }

        void Finish()
        {
            timer.Stop();
            Done = true;
            bool ok = frames >= Previews.ClipFps;
            try
            {
                if (ok && Directory.Exists(folder)) Directory.Delete(folder, true);
                if (ok) Directory.Move(temp, folder); else Directory.Delete(temp, true);
            }
            catch { ok = false; }
            done(ok);
        }

        /// <summary>A clip still recording ends with what it has.</summary>
        public void Dispose() { if (!Done) Finish(); timer.Dispose(); }

        struct RECT { public int L, T, R, B; }
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr h, ref Point p);
    }

    /// <summary>Screenshots for a game with fewer than 4 pictures: offered at moments spread over
    /// the time the game is in front; blank screens and repeats are dropped, and at the end the
    /// title screen (the first picture) and then the most varied are saved into its artwork.</summary>
    internal sealed class AutoShots : IDisposable
    {
        public const int Wanted = 4;
        /// <summary>Seconds in front at which the next picture is due.</summary>
        static readonly int[] Times = { 5, 15, 30, 50, 80, 120, 180, 240, 300, 420, 600, 900 };
        readonly string folder;
        readonly int room;
        readonly List<byte[]> had;
        readonly List<(Bitmap Shot, byte[] Look)> offered = new List<(Bitmap, byte[])>();
        public int Taken { get; private set; }

        AutoShots(string folder, int room, List<byte[]> had) { this.folder = folder; this.room = room; this.had = had; }

        /// <summary>Null when automatic screenshots are off or the game has its pictures.</summary>
        public static AutoShots For(AppSettings s, string title)
        {
            if (!s.AutoScreenshots) return null;
            var have = ArtService.ShotFiles(s, title, Wanted);
            if (have.Count >= Wanted) return null;
            var looks = new List<byte[]>();
            foreach (var f in have) using (var im = ArtService.Load(f)) if (im != null) looks.Add(Look(im));
            return new AutoShots(ArtService.Folder(s, title), Wanted - have.Count, looks);
        }

        public bool Due(double seconds) => Taken < Times.Length && seconds >= Times[Taken];

        public void Offer(Bitmap shot, double seconds)
        {
            Taken++;
            var look = Look(shot);
            double mean = look.Average(b => (double)b);
            // Black, blank and loading screens hardly vary; a repeat of one already seen is left out.
            if (Math.Sqrt(look.Average(b => (b - mean) * (b - mean))) < 12) return;
            if (offered.Any(o => Diff(o.Look, look) < 12) || had.Any(h => Diff(h, look) < 12)) return;
            offered.Add((new Bitmap(shot), look));
        }

        /// <summary>Saves the kept pictures as auto-*.png in the game's artwork and returns their paths.</summary>
        public List<string> Finish()
        {
            var pick = new List<(Bitmap Shot, byte[] Look)>();
            var seen = new List<byte[]>(had);
            // The first is the title screen; then each time the one furthest from all chosen and had.
            while (pick.Count < room && pick.Count < offered.Count)
            {
                var next = pick.Count == 0 ? offered[0]
                    : offered.Except(pick).OrderByDescending(o => seen.Min(l => Diff(l, o.Look))).First();
                pick.Add(next); seen.Add(next.Look);
            }
            Directory.CreateDirectory(folder);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var paths = pick.Select((p, i) => Path.Combine(folder, "auto-" + stamp + "-" + (i + 1) + ".png")).ToList();
            for (int i = 0; i < pick.Count; i++) pick[i].Shot.Save(paths[i], ImageFormat.Png);
            return paths;
        }

        public void Dispose() { foreach (var o in offered) o.Shot.Dispose(); offered.Clear(); }

        /// <summary>The picture as 16 x 12 grey levels, to compare pictures by.</summary>
        static byte[] Look(Image im)
        {
            using var small = new Bitmap(16, 12);
            using (var g = Graphics.FromImage(small)) { g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.DrawImage(im, 0, 0, 16, 12); }
            var look = new byte[16 * 12];
            for (int i = 0; i < look.Length; i++) { var c = small.GetPixel(i % 16, i / 16); look[i] = (byte)((c.R * 3 + c.G * 6 + c.B) / 10); }
            return look;
        }

        static double Diff(byte[] a, byte[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Average();
    }
}
