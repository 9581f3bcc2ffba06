/*
 * Parses a ProTracker module in the constructor into sample headers, sample data, the order list
 * and raw pattern cells, then mixes it in Render. Render drives a tick clock: each tick lasts rate
 * * 2.5 / bpm frames, Tick applies per-tick effects before those frames are mixed, and Advance
 * counts ticks to speed and then moves the row or order and calls Row to read the next cells. Row
 * and Advance share the breakRow, jumpPos and loopJump state to carry jumps from one row into the
 * next move. Ended is set on a backward jump, on running past the song length or after 720
 * seconds, but mixing carries on.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace AmigaWinLauncher
{
    // Native ProTracker MOD replayer. Renders the module into interleaved 16-bit stereo frames.
    sealed class ProTracker : ISong {
        public string Title { get; private set; }
        public bool Ended { get; private set; }
        /// <summary>
        /// Resampling step per output frame is this clock divided by period times rate, e.g. period
        /// 428 at 44100 Hz gives about 0.188 sample bytes per frame.
        /// </summary>
        private const double PaulaClock = 3546895.0;
        /// <summary>
        /// Periods of 36 notes at finetune 0, from 856 down to 113; a note index is a position in
        /// this table.
        /// </summary>
        static readonly int[] Base = {
            856,808,762,720,678,640,604,570,538,508,480,453,428,404,381,360,
            339,320,302,285,269,254,240,226,214,202,190,180,170,160,151,143,
            135,127,120,113};
        /// <summary>
        /// Half a sine period peaking at 255; Wave negates it for positions 32 to 63.
        /// </summary>
        static readonly int[] Sine = {0,24,49,74,97,120,141,161,180,197,212,224,235,244,250,253,
            255,253,250,244,235,224,212,197,180,161,141,120,97,74,49,24};

        class Sample {
            public sbyte[] Data = new sbyte[0];
            /// <summary>
            /// Len is the number of bytes actually present; Fine is signed, -8 to 7.
            /// </summary>
            public int Len, LoopStart, LoopLen, Vol, Fine;
        }
        class Chan {
            public Sample S;
            public double Pos;
            public bool On;
            /// <summary>
            /// Period is the base value kept between ticks; OutPeriod and OutVol are what the mixer
            /// uses on the current tick after vibrato, arpeggio or tremolo.
            /// </summary>
            public int Note = -1, Period, OutPeriod, Target, PortaSpeed;
            public int Vol, OutVol, Fine;
            public int Eff, Param;
            public int VibPos, VibSpeed, VibDepth, VibWave;
            public int TremPos, TremSpeed, TremDepth, TremWave;
            /// <summary>
            /// DelayTick of -1 means no note delay is pending; OffsetMem keeps the last nonzero
            /// sample offset.
            /// </summary>
            public int LoopRow, LoopCount, OffsetMem, DelayTick = -1;
            public Sample DelayedS;
            public int DelayedNote = -1;
        }

        readonly int rate, nch, songLen, restart;
        readonly Sample[] samples = new Sample[31];
        readonly byte[] order = new byte[128];
        readonly byte[] pat;
        readonly Chan[] ch;
        /// <summary>
        /// pos indexes the order list, row the pattern row and tick counts up to speed; breakRow
        /// and jumpPos stay -1 when no jump is pending.
        /// </summary>
        int speed = 6, bpm = 125, tick, row, pos, breakRow = -1, jumpPos = -1;
        /// <summary>
        /// patDelay is requested by the current row and moved into patDelayLeft at the row's end.
        /// </summary>
        int patDelay, patDelayLeft;
        int frameLeft;
        /// <summary>
        /// Marks a jump made by pattern loop so Advance does not take it for the song looping.
        /// </summary>
        bool loopJump;
        long framesPlayed;
        bool started;

        /// <summary>
        /// Header layout: 20-byte title, 31 sample headers of 30 bytes from offset 20, song length
        /// at 950, restart at 951, 128 orders from 952 and pattern data from 1084.
        /// </summary>
        public ProTracker(byte[] m, int sampleRate) {
            rate = sampleRate;
            nch = ModFinder.Channels(m);
            Title = Compat.Latin1.GetString(m, 0, 20).TrimEnd('\0', ' ');
            songLen = Math.Max(1, (int)m[950]);
            // An out-of-range restart position becomes 0.
            restart = m[951] < songLen ? m[951] : 0;
            Array.Copy(m, 952, order, 0, 128);
            // Pattern count comes from the highest order entry, including entries beyond songLen.
            int patterns = order.Max() + 1;
            // Each pattern is 64 rows of 4-byte cells per channel, e.g. 4 channels and highest
            // order 9 give 10 * 64 * 4 * 4 = 10240 bytes.
            int patBytes = patterns * 64 * nch * 4;
            pat = new byte[patBytes];
            Array.Copy(m, 1084, pat, 0, Math.Min(patBytes, m.Length - 1084));
            int off = 1084 + patBytes;
            for (int i = 0; i < 31; i++) {
                int h = 20 + i * 30;
                // Lengths and loop values are stored in 16-bit words, hence * 2.
                int len = ((m[h + 22] << 8) | m[h + 23]) * 2;
                // Finetune nibbles 8 to 15 become -8 to -1.
                int fine = m[h + 24] & 15;
                int vol = Math.Min(64, (int)m[h + 25]);
                int rs = ((m[h + 26] << 8) | m[h + 27]) * 2;
                int rl = ((m[h + 28] << 8) | m[h + 29]) * 2;
                var s = new Sample { Len = len, Vol = vol, Fine = fine > 7 ? fine - 16 : fine };
                // Truncated files keep only the bytes present, possibly none.
                int take = Math.Max(0, Math.Min(len, m.Length - off));
                s.Data = new sbyte[take + 1];
                for (int k = 0; k < take; k++) s.Data[k] = (sbyte)m[off + k];
                s.Len = take;
                // When the loop runs past the sample but would fit with half its start, the start
                // is halved.
                if (rs + rl > len && rs / 2 + rl <= len) rs /= 2;
                // A loop needs more than 2 bytes and a start inside the data, and is clipped to
                // the data end.
                if (rl > 2 && rs < take) { s.LoopStart = rs; s.LoopLen = Math.Min(rl, take - rs); }
                samples[i] = s;
                // Moves on by the header length, not by the bytes read, so later samples stay at
                // their stated offsets.
                off += len;
            }
            ch = new Chan[nch];
            for (int i = 0; i < nch; i++) ch[i] = new Chan();
            pos = 0; row = 0; tick = 0; frameLeft = 0;
        }

        /// <summary>
        /// Finetune is in eighths of a semitone, e.g. note 24 (214) with fine -8 gives 214 *
        /// 2^(8/96) ≈ 227.
        /// </summary>
        static int PeriodOf(int note, int fine) {
            note = Compat.Clamp(note, 0, Base.Length - 1);
            return (int)Math.Round(Base[note] * Math.Pow(2, -fine / 96.0));
        }
        /// <summary>
        /// Picks the closest table entry; on a tie the lower index wins because the comparison is
        /// strict.
        /// </summary>
        static int NoteOf(int period) {
            int best = 0, bd = int.MaxValue;
            for (int i = 0; i < Base.Length; i++) {
                int d = Math.Abs(Base[i] - period);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The channel only sounds when a non-empty sample is set; VibWave or TremWave with value 4
        /// set keep the waveform position running across notes.
        /// </summary>
        void Trigger(Chan c, int note) {
            c.Note = note;
            c.Period = PeriodOf(note, c.Fine);
            c.Pos = 0;
            c.On = c.S != null && c.S.Len > 0;
            if ((c.VibWave & 4) == 0) c.VibPos = 0;
            if ((c.TremWave & 4) == 0) c.TremPos = 0;
        }

        /// <summary>
        /// Reads one row for every channel and applies effects that act on the row's first tick.
        /// </summary>
        void Row() {
            int pattern = order[pos % 128];
            for (int c = 0; c < nch; c++) {
                Chan x = ch[c];
                // Cells past the pattern buffer are skipped.
                int o = ((pattern * 64 + row) * nch + c) * 4;
                if (o + 3 >= pat.Length) continue;
                // Sample number is the high nibble of byte 0 plus the high nibble of byte 2; the
                // period is 12 bits and the effect is the low nibble of byte 2.
                int sn = (pat[o] & 0xF0) | (pat[o + 2] >> 4);
                int period = ((pat[o] & 15) << 8) | pat[o + 1];
                int eff = pat[o + 2] & 15, param = pat[o + 3];
                x.Eff = eff; x.Param = param; x.DelayTick = -1;
                // EDx with x above 0 delays the note; the new sample and note are parked for Tick.
                bool delayed = eff == 14 && (param >> 4) == 13 && (param & 15) > 0;
                if (sn > 0 && sn <= 31) {
                    if (delayed) x.DelayedS = samples[sn - 1]; else { x.S = samples[sn - 1]; x.Vol = x.S.Vol; x.Fine = x.S.Fine; }
                }
                // E5x replaces finetune before the period is turned into a note.
                if (eff == 14 && (param >> 4) == 5) { int f = param & 15; x.Fine = f > 7 ? f - 16 : f; }
                if (period > 0) {
                    int note = NoteOf(period);
                    // Portamento effects set a target instead of restarting the note.
                    if (eff == 3 || eff == 5) { x.Target = PeriodOf(note, x.Fine); }
                    else if (delayed) { x.DelayedNote = note; x.DelayTick = param & 15; }
                    else {
                        Trigger(x, note);
                        if (eff == 9) {
                            // Sample offset counts in 256-byte steps, and 0 reuses the last one.
                            if (param > 0) x.OffsetMem = param * 256;
                            x.Pos = x.OffsetMem;
                            // An offset past the end leaves the channel on only for a looping
                            // sample, which the mixer wraps into the loop.
                            if (x.S != null && x.Pos >= x.S.Len) x.On = x.S.LoopLen > 2;
                        }
                    }
                } else if (delayed && sn > 0) x.DelayTick = param & 15;

                switch (eff) {
                    case 3: if (param > 0) x.PortaSpeed = param; break;
                    case 4: if ((param >> 4) > 0) x.VibSpeed = param >> 4; if ((param & 15) > 0) x.VibDepth = param & 15; break;
                    case 7: if ((param >> 4) > 0) x.TremSpeed = param >> 4; if ((param & 15) > 0) x.TremDepth = param & 15; break;
                    // A break set by an earlier channel in the same row keeps its row; otherwise
                    // the jump lands on row 0.
                    case 11: jumpPos = param; breakRow = breakRow < 0 ? 0 : breakRow; break;
                    case 12: x.Vol = Math.Min(64, param); break;
                    case 13:
                        // The parameter is read as two decimal digits, e.g. 0x32 gives row 32,
                        // capped at 63.
                        breakRow = Math.Min(63, (param >> 4) * 10 + (param & 15));
                        if (jumpPos < 0) jumpPos = pos + 1;
                        break;
                    // Values below 32 set ticks per row, higher ones set bpm, and 0 is ignored.
                    case 15: if (param != 0) { if (param < 32) speed = param; else bpm = param; } break;
                    case 14:
                        int sub = param & 15;
                        switch (param >> 4) {
                            case 1: x.Period = Math.Max(113, x.Period - sub); break;
                            case 2: x.Period = Math.Min(856, x.Period + sub); break;
                            case 4: x.VibWave = sub; break;
                            case 6:
                                if (sub == 0) x.LoopRow = row;
                                else {
                                    // First E6x arms the count; later passes count down, so E63
                                    // plays the section 4 times in all.
                                    if (x.LoopCount == 0) x.LoopCount = sub; else x.LoopCount--;
                                    if (x.LoopCount > 0) { breakRow = x.LoopRow; jumpPos = pos; loopJump = true; }
                                }
                                break;
                            case 7: x.TremWave = sub; break;
                            case 10: x.Vol = Math.Min(64, x.Vol + sub); break;
                            case 11: x.Vol = Math.Max(0, x.Vol - sub); break;
                            case 12: if (sub == 0) x.Vol = 0; break;
                            // A new delay is ignored while one is running.
                            case 14: if (patDelayLeft == 0) patDelay = sub; break;
                        }
                        break;
                }
                // Row effects such as fine slides and volume set must reach the first tick's
                // output.
                x.OutPeriod = x.Period; x.OutVol = x.Vol;
            }
        }

        /// <summary>
        /// Runs once per tick, before the tick's frames are mixed.
        /// </summary>
        void Tick() {
            for (int c = 0; c < nch; c++) {
                Chan x = ch[c];
                x.OutPeriod = x.Period; x.OutVol = x.Vol;
                int param = x.Param, up = param >> 4, dn = param & 15;
                // Fires the parked note delay; a delay of speed or more never fires.
                if (x.DelayTick == tick && tick > 0) {
                    if (x.DelayedS != null) { x.S = x.DelayedS; x.OutVol = x.Vol = x.S.Vol; x.Fine = x.S.Fine; x.DelayedS = null; }
                    if (x.DelayedNote >= 0) { Trigger(x, x.DelayedNote); x.OutPeriod = x.Period; x.DelayedNote = -1; }
                    else if (x.Note >= 0) { Trigger(x, x.Note); x.OutPeriod = x.Period; }
                }
                // Tick 0 only refreshes the output values, since Row already handled it.
                if (tick == 0) continue;
                switch (x.Eff) {
                    case 0:
                        if (param != 0 && x.Note >= 0) {
                            // Cycles base, +high nibble, +low nibble semitones, e.g. 0x47 on tick
                            // 1 plays note + 4 and on tick 2 note + 7.
                            int arp = (tick % 3) == 1 ? up : (tick % 3) == 2 ? dn : 0;
                            x.OutPeriod = PeriodOf(x.Note + arp, x.Fine);
                        }
                        break;
                    case 1: x.Period = Math.Max(113, x.Period - param); x.OutPeriod = x.Period; break;
                    case 2: x.Period = Math.Min(856, x.Period + param); x.OutPeriod = x.Period; break;
                    case 3: Porta(x); break;
                    case 5: Porta(x); VolSlide(x, up, dn); break;
                    case 4: Vibrato(x); break;
                    case 6: Vibrato(x); VolSlide(x, up, dn); break;
                    case 7: {
                        // Depth scales the wave by 1/64, e.g. sine peak 255 with depth 8 adds up
                        // to 31 volume steps.
                        int d = Wave(x.TremWave, x.TremPos) * x.TremDepth / 64;
                        x.OutVol = Compat.Clamp(x.Vol + d, 0, 64);
                        x.TremPos = (x.TremPos + x.TremSpeed) & 63;
                        break;
                    }
                    case 10: VolSlide(x, up, dn); break;
                    case 14:
                        // E9x retriggers every x ticks and ECx cuts the volume on tick x.
                        if (up == 9 && dn > 0 && (tick % dn) == 0) { x.Pos = 0; x.On = x.S != null && x.S.Len > 0; }
                        else if (up == 12 && tick == dn) { x.Vol = 0; x.OutVol = 0; }
                        break;
                }
            }
        }

        /// <summary>
        /// An up value wins when both nibbles are set.
        /// </summary>
        static void VolSlide(Chan c, int up, int dn) {
            c.Vol = up > 0 ? Math.Min(64, c.Vol + up) : Math.Max(0, c.Vol - dn);
            c.OutVol = c.Vol;
        }
        /// <summary>
        /// A zero target means no portamento target has been set, so nothing slides; the slide
        /// stops exactly at the target.
        /// </summary>
        static void Porta(Chan c) {
            if (c.Target == 0) return;
            if (c.Period < c.Target) c.Period = Math.Min(c.Target, c.Period + c.PortaSpeed);
            else if (c.Period > c.Target) c.Period = Math.Max(c.Target, c.Period - c.PortaSpeed);
            c.OutPeriod = c.Period;
        }
        /// <summary>
        /// Only OutPeriod changes, e.g. depth 15 at the sine peak shifts it by 255 * 15 / 128 = 29.
        /// </summary>
        static void Vibrato(Chan c) {
            int d = (Wave(c.VibWave, c.VibPos) * c.VibDepth) / 128;
            c.OutPeriod = c.Period + d;
            c.VibPos = (c.VibPos + c.VibSpeed) & 63;
        }
        /// <summary>
        /// Type 1 is a ramp of (p &amp; 31) * 8, type 2 a square of 255, 0 and 3 the sine.
        /// </summary>
        static int Wave(int type, int p) {
            p &= 63; int w;
            switch (type & 3) { case 1: w = (p & 31) * 8; break; case 2: w = 255; break; default: w = Sine[p & 31]; break; }
            return p < 32 ? w : -w;
        }

        /// <summary>
        /// Called after each tick's frames; a new row is read only when the tick count reaches
        /// speed.
        /// </summary>
        void Advance() {
            if (++tick < speed) return;
            tick = 0;
            // A row with EEx repeats its ticks patDelay more times with no new cells read.
            if (patDelay > 0) { patDelayLeft = patDelay; patDelay = 0; }
            if (patDelayLeft > 0) { patDelayLeft--; return; }
            if (jumpPos >= 0 || breakRow >= 0) {
                // A jump to the same or an earlier order means the song has looped, unless it came
                // from a pattern loop; playback still follows it.
                if (jumpPos >= 0 && jumpPos <= pos && !loopJump) Ended = true;
                pos = jumpPos >= 0 ? jumpPos : pos + 1;
                loopJump = false;
                row = Math.Max(0, breakRow); breakRow = jumpPos = -1;
            } else if (++row >= 64) { row = 0; pos++; }
            // Running past the song length wraps to the restart order.
            if (pos >= songLen) { pos = restart; Ended = true; }
            Row();
        }

        /// <summary>
        /// frameLeft carries over between calls, so a tick can span two buffers.
        /// </summary>
        public void Render(short[] buf, int frames, float gain) {
            // The first call reads row 0 before any tick runs.
            if (!started) { started = true; Row(); frameLeft = 0; }
            // Fewer than five channels get more gain.
            double volAmp = gain * (nch > 4 ? 1.2 : 2.2);
            int done = 0;
            while (done < frames) {
                // Tick length in frames, e.g. 44100 Hz at 125 bpm gives 882; bpm is floored at 32.
                if (frameLeft <= 0) { Tick(); frameLeft = (int)(rate * 2.5 / Math.Max(32, bpm)); }
                int n = Math.Min(frameLeft, frames - done);
                for (int i = 0; i < n; i++) {
                    int L = 0, R = 0;
                    for (int c = 0; c < nch; c++) {
                        Chan x = ch[c];
                        // Very small periods are skipped, since they would step through the sample
                        // too fast.
                        if (!x.On || x.S == null || x.OutPeriod < 50) continue;
                        Sample s = x.S;
                        int p0 = (int)x.Pos;
                        int end = s.LoopLen > 2 ? s.LoopStart + s.LoopLen : s.Len;
                        // Overshoot past the loop end carries into the loop; a one-shot sample
                        // stops.
                        if (p0 >= end) { if (s.LoopLen > 2) { x.Pos = s.LoopStart + (x.Pos - end) % s.LoopLen; p0 = (int)x.Pos; } else { x.On = false; continue; } }
                        double f = x.Pos - p0;
                        // The interpolation partner wraps to the loop start, or repeats the last
                        // byte of a one-shot sample.
                        int p1 = p0 + 1 < end ? p0 + 1 : (s.LoopLen > 2 ? s.LoopStart : p0);
                        int smp = (int)((s.Data[p0] * (1 - f) + s.Data[p1] * f) * x.OutVol);
                        // Channels 0 and 3 of each group of four go left, 1 and 2 right.
                        if (((c & 3) == 0) || ((c & 3) == 3)) L += smp; else R += smp;
                        x.Pos += PaulaClock / (x.OutPeriod * (double)rate);
                    }
                    // Each side gets a quarter of the other side to soften the hard split.
                    double l = L * 0.75 + R * 0.25, r = R * 0.75 + L * 0.25;
                    buf[(done + i) * 2] = (short)Compat.Clamp((int)(l * volAmp), -32768, 32767);
                    buf[(done + i) * 2 + 1] = (short)Compat.Clamp((int)(r * volAmp), -32768, 32767);
                }
                done += n; frameLeft -= n; framesPlayed += n;
                // Caps playback at 720 seconds of frames.
                if (framesPlayed > rate * 720L) Ended = true;
                // Ending a tick here puts the next row in place before the next Tick call.
                if (frameLeft <= 0) Advance();
            }
        }
    }
}
