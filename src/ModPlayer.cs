/*
 * Plays tracker modules through waveOut, one background thread per song, and can also render a
 * module into a WAV file. Open tries OpenMPT first and falls back to ProTracker when the module
 * carries a recognised tag. Play makes a new Voice the current one under the gate lock and marks
 * the previous voice as stopping. Each Run thread keeps four buffers cycling: whenever the driver
 * marks one done, it renders the next block into it and queues it again. Pause, Resume and Stop
 * only set flags on the shared Voice, which Run reads each time it refills a buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace AmigaWinLauncher
{
    // Plays tracker music in the background through the waveOut API, on a thread of its own.
    internal static class ModPlayer
    {
        internal const int Rate = 44100;
        /// <summary>
        /// Each frame is two 16-bit samples, so one buffer holds 4096 * 4 = 16384 bytes, about 93
        /// ms of sound at 44100 Hz.
        /// </summary>
        const int Frames = 4096;
        const int Buffers = 4;

        /// <summary>
        /// Every music thread increments this with Interlocked each time it queues a buffer, so it
        /// is a running total across songs.
        /// </summary>
        public static int BuffersPlayed;

        // SongEnded fires once per run, the first time the song reports that it has ended.
        public static event Action SongEnded;

        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr h, uint dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr h);

        [StructLayout(LayoutKind.Sequential)]
        struct WAVEFORMATEX { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec;
                              public ushort nBlockAlign, wBitsPerSample, cbSize; }
        [StructLayout(LayoutKind.Sequential)]
        struct WAVEHDR { public IntPtr lpData; public uint dwBufferLength, dwBytesRecorded;
                         public IntPtr dwUser; public uint dwFlags, dwLoops; public IntPtr lpNext, reserved; }

        /// <summary>
        /// Stop sets current to null at once, so a voice that is still fading out no longer counts
        /// as active.
        /// </summary>
        public static bool Active { get { return current != null; } }
        public static bool Paused { get { var c = current; return c != null && c.Paused; } }
        public static string NowPlaying { get { var c = current; return c != null ? c.Song.Title : ""; } }

        // OpenMPT first, the built-in ProTracker player as the fallback for plain 4/6/8-channel modules.
        public static ISong Open(byte[] module, string name)
        {
            var tracker = OpenMptSong.Load(module, name);
            if (tracker != null) return tracker;
            // The tag read below sits at offsets 1080 to 1083, so shorter data cannot hold it.
            if (module.Length < 1084) return null;
            var tag = System.Text.Encoding.ASCII.GetString(module, 1080, 4);
            if (tag == "M.K." || tag == "M!K!" || tag == "FLT4" || tag == "4CHN" || tag == "6CHN"
                              || tag == "8CHN" || tag == "CD81" || tag == "OCTA")
            { try { return new ProTracker(module, Rate); } catch { return null; } }
            return null;
        }

        public static bool Play(byte[] module, string name = "")
        {
            var song = Open(module, name);
            if (song == null) return false;
            lock (gate)
            {
                // The old voice is not torn down here: its thread sees Stopping, fades to silence
                // and closes its own device, so two threads can briefly overlap.
                if (current != null) current.Stopping = true;
                var v = new Voice { Song = song };
                current = v;
                new Thread(() => Run(v)) { IsBackground = true, Name = "music", Priority = ThreadPriority.AboveNormal }.Start();
            }
            return true;
        }

        // Pausing leaves the tracker where it is; resuming carries on from the same pattern row.
        public static void Pause()  { lock (gate) { if (current != null) current.Paused = true;  } }
        public static void Resume() { lock (gate) { if (current != null) current.Paused = false; } }

        public static void Stop()
        {
            lock (gate)
            {
                if (current != null) current.Stopping = true;
                current = null;
            }
        }

        static void Run(Voice v)
        {
            var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 2, nSamplesPerSec = Rate,
                                         nAvgBytesPerSec = Rate * 4, nBlockAlign = 4, wBitsPerSample = 16 };
            IntPtr h;
            // uint.MaxValue is WAVE_MAPPER. With no callback and flags 0, finished buffers are
            // found by polling the done flag below.
            if (waveOutOpen(out h, uint.MaxValue, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) { (v.Song as IDisposable)?.Dispose(); return; }

            int hdrSize = Marshal.SizeOf(typeof(WAVEHDR));
            int bytes = Frames * 2 * 2;
            var hdrs = new IntPtr[Buffers];
            var samples = new short[Frames * 2];
            const uint WHDR_DONE = 1;
            // The driver updates dwFlags in unmanaged memory, so the flag is read and written
            // directly at this offset rather than copying the struct back.
            int flagsOff = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");
            bool announced = false;
            try
            {
                for (int i = 0; i < Buffers; i++)
                {
                    var hdr = new WAVEHDR { lpData = Marshal.AllocHGlobal(bytes), dwBufferLength = (uint)bytes };
                    hdrs[i] = Marshal.AllocHGlobal(hdrSize);
                    Marshal.StructureToPtr(hdr, hdrs[i], false);
                    waveOutPrepareHeader(h, hdrs[i], hdrSize);
                    // born finished, so the loop below fills and sends it: all buffers start full,
                    // and there is only one point at which they get written.
                    Marshal.WriteInt32(hdrs[i], flagsOff, Marshal.ReadInt32(hdrs[i], flagsOff) | (int)WHDR_DONE);
                }
                // This loop only ends by the return on a finished stop fade, or by an exception.
                while (true)
                {
                    bool any = false;
                    for (int i = 0; i < Buffers; i++)
                    {
                        // A buffer still queued has its done flag clear. The driver sets the flag
                        // again once the buffer has played.
                        if ((Marshal.ReadInt32(hdrs[i], flagsOff) & WHDR_DONE) == 0) continue;

                        // When paused, the gain falls 0.16 per buffer: 0.6, 0.44, 0.28, 0.12, then
                        // 0 after four buffers (about 0.37 s). A stop takes the other branch, even
                        // while paused.
                        if (v.Paused && !v.Stopping)
                        {
                            // The music fades out and comes back where it stopped: once the fade
                            // reaches silence the tracker is no longer rendered.
                            v.Gain = Math.Max(0f, v.Gain - 0.16f);
                            if (v.Gain <= 0f) Array.Clear(samples, 0, samples.Length);
                            else v.Song.Render(samples, Frames, v.Gain);
                        }
                        else
                        {
                            // The gain moves 0.08 per buffer toward the target. From 0 up to 0.6
                            // that takes eight buffers (about 0.74 s), and the same ramp smooths
                            // resumes and Volume changes.
                            float want = v.Stopping ? 0f : Volume;
                            v.Gain = v.Gain < want ? Math.Min(want, v.Gain + 0.08f)
                                                   : Math.Max(want, v.Gain - 0.08f);
                            // Returning here skips the render, and the finally block resets the
                            // device, dropping anything still queued.
                            if (v.Stopping && v.Gain <= 0f) return;
                            v.Song.Render(samples, Frames, v.Gain);
                        }
                        // lpData is the first field of WAVEHDR, so the IntPtr at the header's
                        // start is the data buffer.
                        IntPtr data = Marshal.ReadIntPtr(hdrs[i]);
                        Marshal.Copy(samples, 0, data, samples.Length);
                        // The done flag is cleared before the write, so the loop cannot pick this
                        // buffer again until the driver sets the flag.
                        Marshal.WriteInt32(hdrs[i], flagsOff,
                            Marshal.ReadInt32(hdrs[i], flagsOff) & ~(int)WHDR_DONE);
                        waveOutWrite(h, hdrs[i], hdrSize);
                        Interlocked.Increment(ref BuffersPlayed);
                        any = true;

                        if (v.Song.Ended && !announced && !v.Stopping)
                        {
                            // Announced exactly once, for the whole run: the track keeps playing,
                            // only the caller is told.
                            announced = true;
                            try { SongEnded?.Invoke(); } catch { }
                        }
                    }
                    // The sleep happens only when no buffer was free. At 15 ms it is well under
                    // the roughly 93 ms each buffer lasts.
                    if (!any) Thread.Sleep(15);
                }
            }
            // A song that fails to render ends its thread; it then no longer counts as playing.
            catch { lock (gate) if (current == v) current = null; }
            finally
            {
                // waveOutReset hands back every pending buffer, which lets them be unprepared and
                // freed below.
                waveOutReset(h);
                foreach (var hdr in hdrs)
                {
                    // A slot stays zero if the setup loop threw before allocating it.
                    if (hdr == IntPtr.Zero) continue;
                    waveOutUnprepareHeader(h, hdr, hdrSize);
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(hdr));
                    Marshal.FreeHGlobal(hdr);
                }
                waveOutClose(h);
                (v.Song as IDisposable)?.Dispose();
            }
        }

        // Renders the module offline into a wav file and never touches the sound card.
        public static void RenderWav(byte[] module, string path, int seconds)
        {
            var song = Open(module, "") ?? throw new System.IO.InvalidDataException("not a playable module");
            var chunk = new short[Frames * 2];
            using (song as IDisposable)
            using (var w = new System.IO.BinaryWriter(System.IO.File.Create(path)))
            {
                // Total frames to write. For 60 s that is 2,646,000 frames and 10,584,000 data
                // bytes, and the RIFF size is 36 more than that.
                int total = Rate * seconds;
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + total * 4);
                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(Rate);
                w.Write(Rate * 4); w.Write((short)4); w.Write((short)16);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                w.Write(total * 4);
                for (int done = 0; done < total; done += Frames)
                {
                    // The last chunk can be short. Only n frames, that is n * 2 samples, are
                    // rendered and written.
                    int n = Math.Min(Frames, total - done);
                    // The WAV uses a fixed gain of 0.6, independent of Volume.
                    song.Render(chunk, n, 0.6f);
                    for (int i = 0; i < n * 2; i++) w.Write(chunk[i]);
                }
            }
        }

        /// <summary>
        /// Run reads this target gain on every buffer refill, so a change reaches a playing song
        /// through the 0.08 ramp.
        /// </summary>
        public static float Volume = 0.6f;

        static readonly object gate = new object();
        static Voice current;

        sealed class Voice
        {
            public ISong Song;
            /// <summary>
            /// Other threads set these under gate, while Run reads them without the lock.
            /// </summary>
            public volatile bool Stopping;
            public volatile bool Paused;
            /// <summary>
            /// Only the voice's own Run thread reads or changes Gain. It starts at 0, so each song
            /// fades in.
            /// </summary>
            public float Gain;
        }
    }
}
