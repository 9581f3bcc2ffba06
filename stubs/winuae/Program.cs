// Stand-in for the WinUAE Amiga emulator, which is a Windows host program and not part of this
// project. Started as the launcher starts WinUAE (winuae.exe -f <config>), it emulates nothing:
// it reads the config and shows in a window titled "WinUAE" what the config sets up. When the
// window closes (by hand, or by the launcher's CloseMainWindow, which Mono sends as SIGTERM) it
// writes the exit state file named by statefile_quit (the config and the zero-filled chip memory it
// names) and ends; a kill just ends it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Mono.Unix;
using Mono.Unix.Native;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        int f = Array.IndexOf(args, "-f");
        if (f < 0 || f + 1 >= args.Length) { MessageBox.Show("usage: winuae -f <config>", "WinUAE"); return 1; }
        var cfg = File.ReadAllLines(args[f + 1]).Select(l => l.Split(new[] { '=' }, 2))
                      .Where(p => p.Length == 2).Select(p => (Key: p[0].Trim(), Value: p[1].Trim())).ToList();
        string V(string k) => cfg.LastOrDefault(p => p.Key == k).Value ?? "";

        var lines = new List<string> {
            "Config:  " + args[f + 1], "  " + V("config_description"), "",
            $"Model:  {V("chipset_compatible")}   chipset {V("chipset")}   CPU {V("cpu_model")} ({V("cpu_type")})" + (V("ntsc") == "true" ? "   NTSC" : "   PAL"),
            $"Memory:  chip {V("chipmem_size")}   slow {V("bogomem_size")}   fast {V("fastmem_size")}" + (V("z3mem_size").Length > 0 ? "   Z3 " + V("z3mem_size") : ""),
            "Kickstart ROM:  " + V("kickstart_rom_file") + (V("kickstart_ext_rom_file").Length > 0 ? "   extended: " + V("kickstart_ext_rom_file") : ""),
            "", $"Floppy drives:  {V("nr_floppies")}"
        };
        int.TryParse(V("nr_floppies"), out int drives);
        for (int i = 0; i < drives; i++) lines.Add($"  DF{i}:  " + (V($"floppy{i}").Length > 0 ? V($"floppy{i}") : "(empty)"));
        var swap = cfg.Where(p => p.Key.StartsWith("diskimage")).Select(p => p.Value).ToList();
        if (swap.Count > 0) lines.Add($"  Disk swapper: {swap.Count} disk(s): " + string.Join(", ", swap.Select(Path.GetFileName)));
        if (cfg.Any(p => p.Key == "cdimage0")) lines.Add("CD:  " + (V("cdimage0").Length > 0 ? V("cdimage0") : "(empty)"));

        lines.Add(""); lines.Add("Hard drives:");
        foreach (var (key, value) in cfg.Where(p => p.Key == "filesystem2" || p.Key == "hardfile2"))
        {
            // filesystem2=rw,DH0:AWLBOOT:<folder>,5   hardfile2=rw,DH1:<file>,32,1,2,512,-128,,uae0
            var a = value.Split(',');
            var dev = a[1].Split(new[] { ':' }, 3);
            if (key == "hardfile2") lines.Add($"  {dev[0]}:  hard file {a[1].Substring(dev[0].Length + 1)}  ({a[0]}, boot priority {a[6]})");
            else
            {
                lines.Add($"  {dev[0]}:  {dev[1]}:  {dev[2]}  ({a[0]}, boot priority {a[a.Length - 1]})");
                var seq = Path.Combine(dev[2], "S", "Startup-Sequence");
                var whd = File.Exists(seq) ? File.ReadAllLines(seq).Where(l => l.Contains("WHDLoad")).ToList() : new List<string>();
                if (whd.Count > 0) lines.Add("      WHDLoad boot volume:  " + string.Join("  |  ", whd.Select(l => l.Trim())));
            }
        }
        if (!cfg.Any(p => p.Key == "filesystem2" || p.Key == "hardfile2")) lines.Add("  (none)");
        lines.Add("");
        lines.Add($"Ports:  joyport0 = {V("joyport0")}   joyport1 = {V("joyport1")}");
        lines.Add("State to restore:  " + (V("statefile").Length > 0 ? V("statefile") : "(none - cold start)"));
        lines.Add("State saved on quit:  " + (V("statefile_quit").Length > 0 ? V("statefile_quit") : "(none)"));

        var form = new Form { Text = "WinUAE", ClientSize = new Size(900, 560), StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Padding = new Padding(8),
                                      Font = new Font(FontFamily.GenericMonospace, 9f), Text = string.Join("\n", lines) });
        form.FormClosed += delegate
        {
            var quit = V("statefile_quit");
            if (quit.Length == 0) return;
            // A state holds the machine: here the config it was started with, then the chip
            // memory it names (chipmem_size counts 512 KB), zero-filled.
            int.TryParse(V("chipmem_size"), out int chip);
            using (var st = File.Create(quit))
            {
                var text = File.ReadAllBytes(args[f + 1]);
                st.Write(text, 0, text.Length);
                st.Write(new byte[chip * 512 * 1024], 0, chip * 512 * 1024);
            }
        };
        // CloseMainWindow arrives as SIGTERM under Mono: close the window as a click on its X would.
        var term = new UnixSignal(Signum.SIGTERM);
        form.Shown += delegate { new Thread(() => { term.WaitOne(); form.BeginInvoke(new Action(form.Close)); }) { IsBackground = true }.Start(); };
        Application.Run(form);
        return 0;
    }
}
