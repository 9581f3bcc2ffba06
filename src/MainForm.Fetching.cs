using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace AmigaWinLauncher
{
	sealed partial class MainForm : Form
	{
		async void ShowWhdUpdateAsync()
		{
			whdBadge.Visible = false;
			whdUpdate = null;
			var g = game;
			if (!settings.CheckWhdUpdates || g == null || g.Kind != GameKind.WhdLoad) return;
			var sl = g.Slave;
			if (sl == null || !File.Exists(g.Path)) return;
			// Tags this check with its game so a result that arrives after another check has
			// started can be told apart and dropped.
			whdFor = g;
			// Taken before the await, so the verdict is stored for the entry that was open when
			// the check was asked for (and whose sources the game came from).
			var asked = ReferenceEquals(currentFor, entry) ? entry : null;

			WhdUpdates.Update u;
			try { u = await WhdUpdates.CheckAsync(settings, sl, g.Path, false); }
			catch (Exception ex) { Log.Write("whdload.de check: " + ex.Message); return; }

			// The verdict is worth keeping whatever happened since - even if the user has moved to another game.
			if (asked != null)
			{
				WhdUpdates.Remember(settings, asked, u);
				gameList.Invalidate();
			}
			// Shown only if the same game is still open and no newer check has claimed whdFor
			// meanwhile.
			if (u == null || !ReferenceEquals(game, g) || !ReferenceEquals(whdFor, g)) return;

			whdUpdate = u;
			// Updated on its own only while no game is running.
			if (settings.AutoUpdateWhd && session?.Running != true)
			{
				await UpdateWhdInstall();
				return;
			}
			whdTip.SetToolTip(whdBadge,
				"A newer WHDLoad install of this game is on whdload.de:\n  " + u.Version +
				"\nYours:\n  " + (u.Mine.Length > 0 ? u.Mine : "an older one") +
				"\n\nClick to update: the new slave goes in place of yours (yours is kept as .old).\n" +
				"Only the install is downloaded, never game data. Right-click: what's new.");
			whdBadge.Visible = true;
		}
		async void BrowseNewsSitesAsync()
		{
			using (var f = new NewsSitesForm(settings))
			{
				f.ShowDialog(DialogOwner);
				if (f.Changed) await CheckNewReleases(false);  // it saved; pick up whatever is new on them
			}
		}
		// An all-night downloader: walk the library, get the art of the games that don't have any yet.
		// Pressing it again stops it; every picture found so far is kept.
		async Task FetchAllArtAsync()
		{
			// A second press cancels the running walk; its finally block resets the button and the
			// field.
			if (allArtCts != null) { allArtCts.Cancel(); return; }
			// Only entries with nothing cached are taken, so games already checked without a find
			// are not tried again.
			List<LibraryEntry> todo = library.Entries.Where(e => ArtService.Cached(settings, e.Title) == null).ToList();
			if (todo.Count == 0) { SetStatus("Every game already has its artwork checked.", Text2); return; }

			var cts = allArtCts = new CancellationTokenSource();
			allArtButton.Text = "■  Stop";
			int done = 0, found = 0;
			try
			{
				foreach (var le in todo)
				{
					SetStatus(string.Format("Fetching artwork {0} of {1}: {2}", done + 1, todo.Count, le.Title), Text2);
					ArtInfo info = null;
					// Any other failure is skipped so one game can't end the walk, while
					// cancellation is rethrown to reach the outer handler.
					try { info = await ArtService.FetchAsync(settings, le.Title, le.Aga, null, cts.Token); }
					catch (OperationCanceledException) { throw; }
					catch { }
					done++;
					if (info?.Found == true) found++;
					// Drops the old thumbnail so the list redraws with the new art.
					gameList.ForgetThumb(le.Key);
					if (ReferenceEquals(entry, le)) ShowArt(le, info);
				}
				SetStatus(string.Format("Artwork done: found pictures for {0} of {1} games.", found, done), Text2);
			}
			catch (OperationCanceledException) { SetStatus(string.Format("Artwork download stopped ({0} of {1}).", done, todo.Count), Text2); }
			finally { allArtCts = null; allArtButton.Text = "Get all art"; }
		}
		// Fetch, in the background, the details of the games whose artwork was found but whose details are not known yet.
		// The views are painted again every ten answers and once at the end.
		async Task FillCategories()
		{
			await GameMeta.WhenReady;   // wait until the details store is ready
			List<LibraryEntry> todo = library.Entries.Where(e => !GameMeta.Known(settings, e.Title)
				&& ArtService.Cached(settings, e.Title)?.Found == true).ToList();
			int n = 0;
			foreach (var le in todo) {
				if (IsDisposed) return;
				try { if (await GameMeta.FetchAsync(settings, le.Title, CancellationToken.None)) n++; }
				catch { }
				if (n > 0 && n % 10 == 0) RefreshViews();
			}
			if (n > 0) RefreshViews();
		}
		async void LoadArt(LibraryEntry le, bool refetch = false, string slug = null)
		{
			// Cancels the previous load so a slow fetch for another game can't paint over this
			// one.
			artCts?.Cancel();
			var cts = artCts = new CancellationTokenSource();
			var info = ArtService.Cached(settings, le.Title);
			ShowArt(le, info);
			if ((info == null && settings.DownloadArt) || refetch)
			{
				artSource.Text = "Looking for artwork…";
				artSource.Tag = null;
				try { info = await ArtService.FetchAsync(settings, le.Title, le.Aga, slug, cts.Token); }
				catch (OperationCanceledException) { return; }
				catch { info = null; }
				// The fetch may finish normally after cancellation, so the token is checked again.
				if (cts.IsCancellationRequested) return;
				gameList.ForgetThumb(le.Key);
				if (ReferenceEquals(entry, le)) ShowArt(le, info);
			}
			if (ReferenceEquals(entry, le) && !cts.IsCancellationRequested)
			{
				LoadDocs(le, info);
				LoadSetupHints();
			}
		}
		async void LoadDocs(LibraryEntry le, ArtInfo info)
		{
			// Cancelled before any early return so an older fetch never shows its docs.
			docCts?.Cancel();
			var cached = DocService.Cached(settings, le.Title); ShowDocs(le, cached, null);
			if (settings.DownloadDocs && !le.Missing && Reviews.Cached(settings, le.Title) == null)
			{
				// The continuation runs off the UI thread, hence BeginInvoke; it refreshes only if
				// the review arrived and the game is still selected.
				Reviews.FetchAsync(settings, le.Title).ContinueWith(_ =>
					BeginInvoke((Action)(() => { if (ReferenceEquals(entry, le) && Reviews.Cached(settings, le.Title) != null) ShowDocs(le, DocService.Cached(settings, le.Title)); })));
			}
			if (!settings.DownloadDocs || info?.Found != true || info.Slug.Length == 0) return;
			if (cached != null && cached.Slug == info.Slug) return;
			var cts = docCts = new CancellationTokenSource();
			// Progress from a fetch that docCts no longer points to is ignored.
			var prog = new Progress<string>(p => { if (ReferenceEquals(docCts, cts) && ReferenceEquals(entry, le)) ShowDocs(le, cached, p + " …"); });
			DocInfo d = null;
			try { d = await DocService.FetchAsync(settings, le.Title, info.Slug, prog, cts.Token); }
			catch (OperationCanceledException) { return; }
			catch { }
			if (ReferenceEquals(entry, le) && !cts.IsCancellationRequested) ShowDocs(le, d, null);
		}
		async void LoadEntry(LibraryEntry le, bool thenStart)
		{
			if (session?.Running == true)
			{
				SetStatus("Quit the running game first.", Warn);
				return;
			}
			entry = le;
			GameChanging();
			LoadArt(le, false, null);
			if (await LoadSources(le.Sources, le.Title, false) && thenStart && startButton.Enabled)
				StartGame();
		}
		async void LoadSetupHints()
		{
			try { await SetupDb.EnsureAsync(settings); }
			catch { }   // one of the sources may simply be unreachable - use what is on disk
			// The await can resume after the form has closed.
			if (!IsDisposed && game != null && session?.Running != true) RefreshPlan();
		}
		async void TryOpenRetroCacheAsync()
		{
			if (entry == null || game == null || current == null || !ReferenceEquals(currentFor, entry)) return;
			var ci = ArtService.Cached(settings, entry.Title);
			if (ci?.Found != true || ci.Slug.Length == 0) return;
			var le = entry;
			var cand = game;
			bool got;
			try { got = await SetupDb.FetchOpenRetroAsync(ci.Slug, cand, current.WorkDir, CancellationToken.None); }
			catch { return; }
			if (got && ReferenceEquals(entry, le) && ReferenceEquals(game, cand) && session?.Running != true) RefreshPlan();
		}
	}
}
