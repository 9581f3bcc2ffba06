using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;

namespace AmigaWinLauncher
{
    /// <summary>One emulated computer: a running WinUAE process.</summary>
    internal sealed class Session : IDisposable
    {
        public string LastReply { get; private set; } = "";
        private readonly Process proc;
        private readonly LaunchPlan plan;
        private readonly object sendLock = new object();
        private string pipe;                 // the instance's IPC pipe
        private FileSystemWatcher quitWatch;

        public event Action Exited;

        private Session(Process p, LaunchPlan plan) { proc = p; this.plan = plan; }

        public static Session Start(string winuae, string cfg, LaunchPlan plan)
        {
            // Taken before the start, so this instance's pipe can be told apart from those of
            // WinUAE copies already running.
            var before = Pipes();
            var info = new ProcessStartInfo(winuae, $"-f \"{cfg}\"")
            {
                WorkingDirectory = Path.GetDirectoryName(winuae),
                UseShellExecute = false,
            };
            var p = Process.Start(info) ?? throw new InvalidOperationException("WinUAE did not start.");
            var s = new Session(p, plan);

            p.EnableRaisingEvents = true;
            // Raised on a thread-pool thread, so handlers that touch forms must marshal back to
            // the UI thread.
            p.Exited += delegate { if (s.Exited != null) s.Exited(); };

            // Find our instance's pipe: the one that did not exist before.
            _ = TaskEx.Run(async () =>
            {
                // Polls every 250 ms, 40 times at most (about 10 s), and stops once a pipe is
                // found or WinUAE exits. From the 14th try, about 3.5 s in, any WinUAE pipe is
                // accepted while no other WinUAE copy is running, so it can only be this one's.
                for (int i = 0; i < 40 && s.pipe == null && !p.HasExited; i++)
                {
                    await TaskEx.Delay(250);
                    s.pipe = Pipes().Except(before).FirstOrDefault()
                          ?? (i > 12 && Process.GetProcessesByName(p.ProcessName).All(o => o.Id == p.Id) ? Pipes().FirstOrDefault() : null);   // late enough: take any WinUAE pipe there is
                }
            });

            if (plan.QuitFlag.Length > 0)
            {
                var w = new FileSystemWatcher(Path.GetDirectoryName(plan.QuitFlag), Path.GetFileName(plan.QuitFlag));
                // Created and Changed both call Quit, so a single write can trigger it more than
                // once.
                w.Created += delegate { s.EndedInShell = true; s.Quit(); };
                w.Changed += delegate { s.EndedInShell = true; s.Quit(); };
                w.EnableRaisingEvents = true;
                s.quitWatch = w;
            }
            return s;
        }

        static List<string> Pipes()
        {
            try
            {
                // Matches "WinUAE", or "WinUAE_" followed by digits only; "WinUAE_" itself also
                // matches, since All is true on an empty suffix. Any listing error yields an empty
                // list.
                return Directory.GetFiles(@"\\.\pipe\")
                    .Select(Path.GetFileName)
                    .OfType<string>()
                    .Where(n => n.Equals("WinUAE", StringComparison.OrdinalIgnoreCase)
                             || (n.StartsWith("WinUAE_", StringComparison.OrdinalIgnoreCase)
                                 && n.Substring(7).All(char.IsDigit)))
                    .ToList();
            }
            catch { return new List<string>(); }
        }

        public bool Running => !proc.HasExited;
        public bool PipeReady => pipe != null;
        public bool EndedInShell { get; private set; }   // the quit flag file appeared

        /// <summary>WinUAE's main window, or zero if there is none.</summary>
        public IntPtr Window
        {
            get
            {
                // Without Refresh, the handle cached from the first read would be returned.
                try { proc.Refresh(); return proc.MainWindowHandle; }
                catch { return IntPtr.Zero; }
            }
        }

        // ---- commands ---------------------------------------------------------------------

        public bool Send(string command)
        {
            if (pipe == null) return false;
            // Without a pipe this returns false at once and never waits on the lock.
            lock (sendLock) return SendNow(command);
        }

        bool SendNow(string command)
        {
            try
            {
                using (var c = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
                {
                    c.Connect(1500);
                    try { c.ReadMode = PipeTransmissionMode.Message; } catch { }
                    // Sent as a BOM, the command, then one zero byte: "IPC_QUIT" becomes 3 + 8 + 1
                    // = 12 bytes.
                    var data = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes(command)).Concat(new byte[] { 0 }).ToArray();
                    c.Write(data, 0, data.Length);
                    c.Flush();

                    // A reply may never come, so the read has to have a deadline:
                    // a reply, or none, and either way we carry on.
                    var buf = new byte[1024];
                    int n = -1;
                    var reader = new System.Threading.Thread(() =>
                    {
                        try { n = c.Read(buf, 0, buf.Length); } catch { }
                    }) { IsBackground = true };
                    reader.Start();
                    // A timeout or failed read counts as delivered, so callers do not fall back.
                    if (!reader.Join(1500) || n < 0) { LastReply = "no reply"; return true; }   // assume it heard us
                    int off = n >= 3 && buf[0] == 0xEF ? 3 : 0;   // skip a UTF-8 BOM, if the server wrote one
                    var reply = Encoding.UTF8.GetString(buf, off, n - off).TrimEnd('\0');
                    LastReply = reply;
                    // Only a reply beginning with 501 counts as refused.
                    return !reply.StartsWith("501");
                }
            }
            catch (Exception ex) { LastReply = ex.Message; return false; }
        }

        /// <summary>
        /// A null disk sends nothing and yields false.
        /// </summary>
        bool SetDrive(int drive, DiskImage disk) =>
            disk != null && Send($"CFG floppy{drive} \"{disk.Path}\"");

        /// <summary>Put a new disk into the drive the OS boots from.</summary>
        public string InsertIntoDf0(int index)
        {
            // An empty result makes Toast.Flash show nothing.
            if (index < 0 || index >= plan.Disks.Count) return "";
            var disk = plan.Disks[index];
            var was = plan.Drives[0];
            if (ReferenceEquals(was, disk)) return "DF0: already holds " + disk.Label;

            // Only a disk in another drive is swapped; -1 (in no drive) leaves the other drives
            // unchanged. A failed swap send is ignored.
            int old = Array.IndexOf(plan.Drives, disk);
            if (old > 0) { plan.Drives[old] = was; SetDrive(old, was); }   // swap, so the others keep their own

            // The plan records the new disk even when the send fails.
            plan.Drives[0] = disk;
            return SetDrive(0, disk) ? "DF0:  " + disk.Label
                                     : "DF0:  " + disk.Label + "  (swap failed: " + LastReply + ")";
        }

        public string NextDisk(int dir)
        {
            if (plan.Disks.Count == 0) return "";
            // A DF0 disk missing from the list counts as index 0.
            int n = plan.Disks.IndexOf(plan.Drives[0]) is int i && i >= 0 ? i : 0;
            // Adding Count keeps the result non-negative when dir is negative: with 5 disks,
            // stepping back from 0 gives (0 - 1 + 5) % 5 = 4.
            return InsertIntoDf0((n + dir + plan.Disks.Count) % plan.Disks.Count);
        }

        public DateTime? QuitAt { get; private set; }   // when the quit was first asked for

        public void Quit()
        {
            if (proc.HasExited) return;
            // Only the first call sets QuitAt; later calls still resend IPC_QUIT.
            if (QuitAt == null) QuitAt = DateTime.Now;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool sent = Send("IPC_QUIT");
            Log.Write($"quit: IPC_QUIT {(sent ? "sent" : "not sent")} in {sw.ElapsedMilliseconds} ms ({LastReply})" + (sent ? "" : " - closing the window instead"));
            if (!sent)
            {
                try { proc.CloseMainWindow(); } catch { }
            }
            // Each call starts its own 10 s deadline, after which a still-running WinUAE is
            // killed.
            _ = TaskEx.Run(async () =>
            {
                await TaskEx.Delay(10000);
                try { if (!proc.HasExited) { Log.Write("quit: WinUAE was still running 10 s after the quit - stopped"); proc.Kill(); } } catch { }
            });
        }

        public void Dispose() { if (quitWatch != null) quitWatch.Dispose(); proc.Dispose(); }
    }
}
