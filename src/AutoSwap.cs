using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace AmigaWinLauncher;

/// <summary>
/// Follows WinUAE's disk log to notice when a game keeps asking for a disk, and tries the game's other disks
/// in DF0: until the game reads from one of them.
///
/// Each "disk read DMA started" line is one read of the disk heads. While a game waits for a disk it reads
/// a few tracks over and over; once it has the disk it wants, the reads move on to other tracks.
/// </summary>
internal sealed class AutoSwap : IDisposable
{
	private const int Fps = 50;

	private static readonly Regex ReadLine = new Regex(@"\[(\d+) [^\]]*\]: disk read DMA started, drvmask=(\d+) track (\d+)",
		RegexOptions.Compiled);

	// Pressed in order until WinUAE reacts: which of them a given game answers to is not something this app can know,
	// and a press that changes nothing costs a fraction of a second.
	private static readonly string[] Presses = { "JOY2_FIRE_BUTTON", "JOY2_FIRE_BUTTON", "KEY_RETURN", "JOY2_FIRE_BUTTON", "KEY_SPACE", "JOY2_FIRE_BUTTON", "JOY2_FIRE_BUTTON" };

	/// <summary>
	/// Marker file written in a work folder when the game turned out to read from more than one drive.
	/// </summary>
	public static string MultiDriveFlag(string workDir) => Path.Combine(workDir, "uses-more-drives.txt");

	private readonly Session session;
	private readonly LaunchPlan plan;
	private readonly string winuaeDir;
	private readonly string workDir;
	private readonly Action<string> notify;
	private readonly DateTime started = DateTime.Now;

	private readonly List<(int frame, int track)> reads = new();   // frame and track of each read from DF0
	private DateTime lastReadAt = DateTime.Now;
	private HashSet<int> loopTracks = new();    // the tracks the game was re-reading when the search started
	private int originalDisk = -1;              // what was in DF0 when the search started
	private readonly List<int> candidates = new();
	private volatile bool stop;

	/// <summary>The newest frame number seen in the log; Now goes on from it at 50 frames a second.</summary>
	private int lastFrame;
	/// <summary>
	/// Frames keep counting at 50 a second while no reads arrive, so quiet spells can be measured.
	/// For example, lastFrame 5000 and two seconds since the last read give 5100.
	/// </summary>
	private int Now => lastFrame + (int)((DateTime.Now - lastReadAt).TotalSeconds * Fps);
	private State state = State.Watching;
	private int stateSince;
	private bool settledLoaded;
	private int settledAt;
	/// <summary>Lets the launcher hold back presses.</summary>
	public Func<bool> pressAllowed = () => true;

	public int ReadsSeen { get; private set; }
	public string? LogFile { get; private set; }
	public Action<string>? Trace;

	public AutoSwap(Session session, LaunchPlan plan, string winuaeExe, string workDir, Action<string> notify)
	{
		this.session = session;
		this.plan = plan;
		winuaeDir = Path.GetDirectoryName(winuaeExe) ?? "";
		this.workDir = workDir;
		this.notify = notify;
		new Thread(Run) { IsBackground = true, Name = "autoswap" }.Start();
	}

	/// <summary>
	/// The thread sees the flag at its next check, after at most one pause.
	/// </summary>
	public void Dispose() => stop = true;

	/// <summary>
	/// The newest winuaelog.txt WinUAE is writing - in its own folder, or in a user folder when WinUAE could not
	/// write there. Only a file written since shortly before this launch counts.
	/// </summary>
	private string? FindLog()
	{
		IEnumerable<string> dirs = new[]
		{
			winuaeDir,
			Path.Combine(Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public", "Documents", "Amiga Files", "WinUAE"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Amiga Files", "WinUAE"),
		};
		return dirs.Select(d => Path.Combine(d, "winuaelog.txt"))
			.Where(File.Exists)
			.Where(f => File.GetLastWriteTime(f) >= started.AddSeconds(-5))
			.OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
	}

	private void Run()
	{
		try
		{
			// Wait up to 60 × 250 ms = 15 seconds for the pipe.
			for (var i = 0; i < 60 && !stop && !session.PipeReady; i++) Thread.Sleep(250);
			if (stop || !session.PipeReady) return;
			session.Send("DBG did 1");

			string? log = null;
			// The log is looked for only after each pause, for up to 15 seconds.
			for (var i = 0; i < 60 && !stop && log == null; i++, log = FindLog()) Thread.Sleep(250);
			if (log == null) return;
			LogFile = log;
			Trace?.Invoke("following " + log);

			// The file is shared for writing and deleting so WinUAE can keep writing it.
			using var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			using var reader = new StreamReader(stream, Compat.Latin1);
			var carry = "";
			while (!stop && session.Running)
			{
				Thread.Sleep(300);
				// This returns only text added since the last read, because the stream keeps its
				// place.
				var chunk = reader.ReadToEnd();
				if (chunk.Length == 0) { lock (reads) Decide(); continue; }
				chunk = carry + chunk;
				var cut = chunk.LastIndexOf('\n');
				// A partial last line waits in carry until the rest arrives. For example, "a\nb"
				// parses "a" and keeps "b".
				carry = cut < 0 ? chunk : chunk[(cut + 1)..];
				if (cut < 0) { lock (reads) Decide(); continue; }

				// Held while the reads and the state change, since ForceSearch changes them from the
				// launcher's thread.
				lock (reads)
				{
				foreach (Match m in ReadLine.Matches(chunk[..cut]))
				{
					var frame = int.Parse(m.Groups[1].Value);
					var mask = int.Parse(m.Groups[2].Value);
					var track = int.Parse(m.Groups[3].Value);
					lastFrame = Math.Max(lastFrame, frame);
					// This game also reads from a drive other than DF0:
					if ((mask & ~1) != 0) RememberMoreDrives();
					// Only reads from DF0 count.
					if ((mask & 1) != 0) reads.Add((frame, track));
					ReadsSeen++;
					lastReadAt = DateTime.Now;
				}
				// Dropping the oldest half keeps the list bounded.
				if (reads.Count > 4000) reads.RemoveRange(0, 2000);
				Decide();
				}
			}
		}
		catch { /* the launcher goes on without automatic disk handling */ }
	}

	private void RememberMoreDrives()
	{
		try
		{
			if (!File.Exists(MultiDriveFlag(workDir)))
				File.WriteAllText(MultiDriveFlag(workDir), "This game reads from more than one drive.\r\n");
		}
		catch { /* the flag is only a hint between launches */ }
	}

	/// <summary>Indexes of the disks that are not save disks, in order.</summary>
	private List<int> GameDisks() =>
		plan.Disks.Select((d, i) => (d, i)).Where(x => !x.d.IsSave).Select(x => x.i).ToList();

	/// <summary>Groups of reads (each group a span with no pause longer than a second) from the given frame on.</summary>
	private List<List<(int frame, int track)>> Bursts(int fromFrame)
	{
		var bursts = new List<List<(int, int)>>();
		List<(int, int)>? cur = null;
		var prev = -1000;
		foreach (var r in reads)
		{
			if (r.frame < fromFrame) continue;
			// A gap of more than 50 frames (one second) starts a new burst.
			if (cur == null || r.frame - prev > Fps) { cur = new List<(int, int)>(); bursts.Add(cur); }
			cur.Add(r);
			prev = r.frame;
		}
		return bursts;
	}

	/// <summary>Whether the game keeps re-reading a few tracks, as it does while waiting for a disk, and which tracks.</summary>
	private bool CheckingForDisk(int fromFrame, out HashSet<int> tracks)
	{
		tracks = new HashSet<int>();
		var bursts = Bursts(fromFrame);
		if (bursts.Count == 0) return false;
		// True when the last read was more than a second ago.
		var allDone = Now - bursts[^1][^1].frame > Fps;
		var cur = bursts[^1];
		var cset = new HashSet<int>(cur.Select(r => r.track));
		// One or two tracks read again and again for at least three seconds:
		if (cset.Count <= 2 && cur.Count >= 12 && cur[^1].frame - cur[0].frame >= 150)
		{
			tracks = cset;
			return true;
		}
		// A short burst on one or two tracks, with quiet before and after it:
		var settled = Now - cur[^1].frame > 100;
		var quietBefore = bursts.Count == 1 || cur[0].frame - bursts[^2][^1].frame > 100;
		if (allDone && settled && quietBefore && cset.Count <= 2)
		{
			var n = cur.Count;
			if (n >= 3 && n <= 60) { tracks = cset; return true; }
		}
		// The same tracks read in two bursts in a row, not too far apart:
		if (allDone && settled && bursts.Count >= 2 && cset.Count <= 2 && cur.Count <= 60)
		{
			var prev = bursts[^2];
			var pset = new HashSet<int>(prev.Select(r => r.track));
			// With only two bursts there is nothing before the earlier one, so it counts as quiet
			// before.
			var bothSides = bursts.Count == 2 ? prev.Count > 0 :
				prev[0].frame - bursts[^3][^1].frame > 100;
			// The two bursts must be less than 1500 frames (30 seconds) apart.
			if (bothSides && pset.SetEquals(cset) && cur[0].frame - prev[^1].frame < 1500)
			{
				tracks = cset;
				return true;
			}
		}
		return false;
	}

	private void Decide()
	{
		var disks = GameDisks();
		// With fewer than two game disks there is nothing to swap to.
		if (disks.Count < 2) return;

		switch (state)
		{
			case State.Watching:
			{
				// Reads before frame 1000 (20 seconds of emulation) never start a search.
				if (lastFrame < 1000 || !CheckingForDisk(stateSince, out var tracks)) break;
				loopTracks = tracks;
				// This is -1 if DF0 holds no planned disk. Then the search starts from the first
				// game disk, and every game disk becomes a candidate.
				var current = plan.Disks.IndexOf(plan.Drives[0]);
				originalDisk = current;
				candidates.Clear();
				// Try the other game disks in order after the one in DF0, then the save disks:
				var at = Math.Max(0, disks.IndexOf(current));
				for (var step = 1; step <= disks.Count; step++)
				{
					var idx = disks[(at + step) % disks.Count];
					if (idx != current) candidates.Add(idx);
				}
				candidates.AddRange(plan.Disks.Select((d, i) => (d, i)).Where(x => x.d.IsSave && x.i != current).Select(x => x.i));
				TryNext();
				break;
			}
			case State.Probing:
			{
				// Only bursts that start 75 frames after the switch count as a reaction to it.
				const int window = 75;
				var ready = stateSince + window;
				var ok = Bursts(ready).Where(bu => bu[0].frame >= ready).ToList();
				var reacted = ok.SelectMany(bu => bu).ToList();
				// Reads over four tracks, or over three with one outside the old circle, mean the game took the disk:
				if (reacted.Count > 0 && (reacted.Select(r => r.track).Distinct().Count() >= 4
					|| (reacted.Any(r => !loopTracks.Contains(r.track)) && reacted.Select(r => r.track).Distinct().Count() >= 3)))
				{
					notify($"Disk changed automatically: {plan.Drives[0]?.Label} in DF0:");
					Enter(State.Settled);
					break;
				}
				// The game is still reading, so wait until it has been quiet for a window.
				if (reacted.Count > 0 && Now - reacted[^1].frame <= window)
				{
					// A long last burst that did not meet the bar above counts as the wrong disk:
					if (ok[^1][^1].frame - ok[^1][0].frame > 200) WrongDisk();
					break;
				}
				// Two separate bursts after the switch, neither enough for the bar above, mean the
				// wrong disk.
				if (ok.Count >= 2) { WrongDisk(); break; }

				// Wait a while after the last read before pressing:
				var next = Math.Max(ready, reacted.Count > 0 ? reacted[^1].frame + window : ready);
				if (Now < next) break;
				// A new burst starts a new series of presses:
				if (ok.Count != burstsAtPress) { burstsAtPress = ok.Count; pressesDone = 0; pressedAt = 0; }
				// The first press of a series comes at once, and the rest come at least 75 frames
				// apart.
				if (pressesDone < Presses.Length && (pressesDone == 0 || Now - pressedAt >= window) && pressAllowed())
				{
					Press(Presses[pressesDone++]);
					pressedAt = Now;
				}
				else if (pressesDone >= Presses.Length && Now - pressedAt >= window)
				{
					// No reads at all after every press means the game was not waiting for a disk.
					if (ok.Count == 0)
					{
						Trace?.Invoke($"frame {Now}: no reaction - the game was not asking for a disk");
						if (originalDisk >= 0) session.InsertIntoDf0(originalDisk);
						Enter(State.Cooldown);
					}
					else WrongDisk();
				}
				break;
			}
			case State.Settled:
				// The switch is over once the game has read at least six different tracks:
				if (!settledLoaded && reads.Select(r => r.track).Distinct().Count() >= 6)
				{
					settledLoaded = true;
					settledAt = Now;
				}
				// Go back to watching 250 frames (five seconds) after the load was seen.
				if (settledLoaded && Now - settledAt > 250)
				{
					settledLoaded = false;
					Enter(State.Watching);
				}
				break;
			case State.Cooldown:
				// Leave the game alone for a while before watching again.
				if (Now - stateSince > 3000) Enter(State.Watching);
				break;
		}
	}

	private int pressesDone;
	private int pressedAt;
	/// <summary>The burst count the current series of presses was made for - a new burst starts a new series.</summary>
	private int burstsAtPress;

	private void TryNext()
	{
		// Callers only get here with at least one candidate.
		var idx = candidates[0];
		candidates.RemoveAt(0);
		Trace?.Invoke($"frame {Now}: trying {plan.Disks[idx].Label} in DF0 (loop tracks {string.Join(",", loopTracks.Select(t => t.ToString()))})");
		session.InsertIntoDf0(idx);
		Enter(State.Probing);
	}

	private void WrongDisk()
	{
		if (candidates.Count > 0) { TryNext(); return; }
		if (originalDisk >= 0) session.InsertIntoDf0(originalDisk);
		notify("The game seems to want another disk - press Ctrl+Shift+1...9 to pick it");
		Enter(State.Cooldown);
	}

	private void Press(string evt)
	{
		Trace?.Invoke($"frame {Now}: pressing {evt}");
		session.Send($"EVT {evt} 1");
		// The input is held for 150 ms between the down (1) and up (0) events.
		Thread.Sleep(150);
		session.Send($"EVT {evt} 0");
	}

	private void Enter(State s)
	{
		state = s;
		pressesDone = pressedAt = burstsAtPress = 0;
		stateSince = Now;
		// Watching and Cooldown start from no reads, so the old circle cannot set off a new search
		// at once. Probing keeps them, since it only looks at reads from 75 frames after the
		// switch.
		if (s != State.Probing && s != State.Settled) reads.Clear();
		// In Settled only the reads from shortly before the switch on are kept, so the old circle does not
		// count toward the new load.
		if (s == State.Settled) reads.RemoveAll(r => r.frame < stateSince - Fps);
	}

	/// <summary>
	/// Start the search now, from the tracks the game read last, instead of waiting for the game to be
	/// detected asking for a disk.
	/// </summary>
	public void ForceSearch()
	{
		lock (reads)
		{
		// The tracks of the last twelve reads from DF0 stand in for the loop.
		loopTracks = new HashSet<int>(reads.Skip(Math.Max(0, reads.Count - 12)).Select(r => r.track));
		originalDisk = plan.Disks.IndexOf(plan.Drives[0]);
		candidates.Clear();
		// Unlike the automatic search, only game disks are tried here, not save disks.
		candidates.AddRange(GameDisks().Where(i => i != originalDisk));
		if (candidates.Count > 0) TryNext();
		}
	}

	private enum State { Watching, Probing, Settled, Cooldown }
}
