using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Imaging;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, FenraLin.Media.IMusicDesk
{
	/// <summary>Offers the items embedded in a notecard and copies the chosen ones out into the
	/// inventory, one folder per asset type, then checks which of them arrived.</summary>
	private async Task TakeEmbeddedAsync(Window owner, Avatar av, InvItem notecard, LindenNotecard nc)
	{
		var online = av.Session is { Online: true };
		var dlg = new EmbeddedItemsDialog(nc.Items, online);
		// Online is tested against the state from before the dialog. The session is read again
		// after it, so a logout while the dialog is open ends here without sending anything.
		if (!await dlg.ShowAsync(owner) || !online || av.Session is not { } session)
			return;

		// one folder per kind: the inventory's own folder for the item's asset type, else the root
		var model = av.Model;
		var root = model.Roots.FirstOrDefault(r => r.PreferredType == "root_inv" && !r.IsLibrary);
		var wanted = new List<(EmbeddedItem item, InvFolder dest, HashSet<UUID> before)>();
		foreach (var it in dlg.Selected)
		{
			// The first non-library folder whose preferred type equals the item's asset type. With
			// none, the inventory root is used. With no root either, the item is skipped, and it
			// is neither sent nor reported.
			var dest = model.Folders.Values.FirstOrDefault(f => f.PreferredType == it.AssetType && !f.IsLibrary) ?? root;
			if (dest is null)
				continue;
			HashSet<UUID> before;
			// The ids already in the folder are taken before the copy is asked for, so the later
			// check counts only items that turned up afterwards. The lock keeps the snapshot
			// consistent while session updates write into the model.
			lock (model) before = dest.Items.Select(i => i.Id).ToHashSet();
			SetStatus($"Copying \"{it.Name}\" out of \"{notecard.Name}\"…");
			await session.CopyFromNotecardAsync(notecard.Id, it.ItemId, dest.Id, CancellationToken.None);
			wanted.Add((it, dest, before));
		}

		// A sent request doesn't mean the item arrived: give the grid a moment, refetch every
		// folder written into, and look there for new items by name.
		SetStatus("Checking what arrived…");
		// A fixed pause before refetching. If the grid is slower than this, a real copy is
		// reported as failed.
		await Task.Delay(1500);
		var runner = new OpRunner(session);
		// Each destination folder is refetched once, even when several items went into it.
		foreach (var dest in wanted.Select(w => w.dest).Distinct())
			await runner.RefreshTreeAsync(model, dest.Id, CancellationToken.None);

		var copied = 0;
		var failed = new List<string>();
		foreach (var (it, dest, before) in wanted)
		{
			bool arrived;
			lock (model)
				arrived = model.Items.Values.Any(i => i.ParentId == dest.Id && !before.Contains(i.Id) && i.Name == it.Name);
			if (arrived) copied++;
			else failed.Add(it.Name);
		}
		RefreshAvatar(av);
		var where = string.Join(", ", wanted.Select(w => w.dest.Name).Distinct());
		SetStatus(failed.Count == 0
			? $"Copied {copied} item(s) into {where}."
			: $"Copied {copied} item(s); the grid didn't copy {string.Join(", ", failed.Take(3))}"
			  + $"{(failed.Count > 3 ? "…" : "")} (it may refuse copies out of some notecards).");
	}

	/// <summary>
	/// Shows a texture in its own window, from the local cache or downloaded from the grid.
	/// </summary>
	private async Task ViewTextureAsync(InvItem it)
	{
		if (CurModel is null) return;
		// the grid hasn't handed out this texture's image id: there is nothing to fetch
		if (it.AssetId == UUID.Zero)
		{
			await MessageDialog.Show(this, it.Name, "The grid doesn't share this texture's image ID with viewers, so it can't be shown.");
			_active.Focus();
			return;
		}
		var cached = TextureCache.Get(it.AssetId);
		var source = "kept from an earlier view";
		if (cached is null)
		{
			if (CurSession is not { Online: true })
			{
				await MessageDialog.Show(this, it.Name,
					"Log in (F2) to see this. Pictures you've opened once stay viewable offline.");
				_active.Focus();
				return;
			}
			SetStatus("Downloading \"" + it.Name + "\"…");
			var (fetched, fetchError) = await CurSession.DownloadTextureAsync(it.AssetId);
			if (fetched is null)
			{
				SetStatus($"Couldn't get \"{it.Name}\": {fetchError}.");
				return;
			}
			cached = fetched;
			// Only a successful download is cached, so offline viewing works for anything opened
			// once.
			TextureCache.Put(it.AssetId, cached);
			source = "downloaded";
		}

		SetStatus("Decoding \"" + it.Name + "\"…");
		DecodedTexture? texture;
		var bytes = cached;
		// Decoding runs off the UI thread. The bytes are copied into a local first, so the lambda
		// captures a value that is no longer reassigned.
		try { texture = await Task.Run(() => TextureDecoder.Decode(bytes)); }
		catch (Exception ex) { texture = null; source = ex.Message; }
		if (texture is null)
		{
			SetStatus("Couldn't decode \"" + it.Name + "\".");
			return;
		}

		SetStatus($"Viewing \"{it.Name}\" ({texture.Width} × {texture.Height}).");
		// saving is offered only for a full-permission texture
		var savable = it.CanCopy && it.CanModify && it.CanTransfer;
		await new TextureViewWindow(it.Name, CurModel.PathOf(it), texture, source, savable,
			() => ShowInfo(it)).ShowDialog(this);
		_active.Focus();
	}

	private async Task EditKeyAsync()
	{
		// a single notecard opens the notecard editor; a single script opens the script editor
		var marked = _active.MarkedOrCurrent();
		if (marked.Count == 1 && marked[0] is InvItem { } item)
		{
			// a link opens the item it points at
			if (item.IsLink && CurModel?.Items.TryGetValue(item.AssetId, out var target) == true)
				item = target;
			if (item.Type == "notecard")
			{
				await EditNotecardAsync(item);
				return;
			}
			if (item.Type == "lsltext")
			{
				await EditScriptAsync(item);
				return;
			}
		}
		await EditAsync();
	}

	/// <summary>RLV won't let you look at something? Say why and stop.</summary>
	private bool RlvBlocksView(string behaviour, string what)
	{
		var session = CurSession;
		if (session is null || !session.Rlv.Has(behaviour)) return false;
		SetStatus($"{what} is blocked by {session.Rlv.Holder(behaviour)} (RLV).");
		return true;
	}

	private async Task EditNotecardAsync(InvItem it)
	{
		if (CurModel is null || CurQueue is null) return;
		if (RlvBlocksView("viewnote", "Reading notecards")) return;
		// The first reason that applies wins, in this order: pending copy, library, no-modify,
		// then missing raw text while offline.
		string? why = CurQueue.IsGhost(it.Id) ? "it's a pending copy: wait until it exists"
			: CurModel.FindFolder(it.ParentId)?.IsLibrary == true ? "Library notecards are read-only"
			: !it.CanModify ? "it's no-modify"
			: TextCache.HasEmbeddedItems(it.AssetId) && TextCache.Raw(it.AssetId) is null
				// without the raw text a save would drop the embedded items, and offline it can't
				// be read again
				&& CurSession?.Online is not true
				? "it has embedded items, and MC needs to read it once more while online to keep them (F3 does that)"
				: null;
		if (why is not null)
		{
			SetStatus($"Can't edit \"{it.Name}\": {why}. F3 views it.");
			return;
		}

		// offline: a notecard written earlier is still sitting in the change queue; open that text
		// for editing again instead of the copy the grid has (which is the old one)
		var text = CurQueue.PendingNotecardText(it.Id) ?? TextCache.Get(it.AssetId);
		// a cached copy doesn't count for a notecard with embedded items when its raw text is
		// missing: saving from it would drop them
		if (text is not null && CurQueue.PendingNotecardText(it.Id) is null &&
			TextCache.HasEmbeddedItems(it.AssetId) && TextCache.Raw(it.AssetId) is null)
			text = null;
		if (text is null)
		{
			if (CurSession is not { Online: true })
			{
				await MessageDialog.Show(this, it.Name,
					"Log in (F2) to edit this one. Once you've opened a notecard, you can edit it offline too.");
				_active.Focus();
				return;
			}
			SetStatus("Reading \"" + it.Name + "\" from the grid…");
			var (fetched, error, _, raw) = await CurSession.ReadTextAsync(it);
			if (fetched is null)
			{
				SetStatus($"Couldn't read \"{it.Name}\": {error}.");
				return;
			}
			// The raw text is kept alongside the display text, so later edits can preserve the
			// embedded items.
			TextCache.Put(it.AssetId, fetched, raw);
			text = fetched;
		}

		var how = (CurSession is { Online: true })
			? "saved straight to the grid"
			: "offline: saved to the queue, sent at your next login";
		// a notecard with embedded items shows each of them as a marker in the text
		if (TextCache.HasEmbeddedItems(it.AssetId))
			how += " · ⟦n: name⟧ is an embedded item: move or copy the marker to move it, delete it to drop the item from the text";
		var editor = new NotecardEditWindow(it.Name, CurModel.PathOf(it), text, how, null);
		var saved = await editor.ShowDialog<string?>(this);
		_active.Focus();
		if (saved is null)
		{
			SetStatus("Notecard not changed.");
			return;
		}

		await AddOpsAsync([new UpdateNotecardOp
		{
			Target = it.Id.ToString(), TargetName = it.Name,
			OldAsset = it.AssetId.ToString(), NewText = saved
		}]);
	}

	private async Task EditScriptAsync(InvItem it)
	{
		// the avatar the script belongs to, for the saves made later from the editor
		if (CurModel is null || CurQueue is null || Cur is not { } av) return;
		if (RlvBlocksView("viewscript", "Reading scripts")) return;
		string? why = CurQueue.IsGhost(it.Id) ? "it's a pending copy: wait until it exists"
			: CurModel.FindFolder(it.ParentId)?.IsLibrary == true ? "Library scripts are read-only"
			: !it.CanModify ? "it's no-modify"
			: null;
		if (why is not null)
		{
			SetStatus($"Can't edit \"{it.Name}\": {why}. F3 views it if you may read it.");
			return;
		}

		// scripts are cached under a key of their own; with no asset id known, a fresh read is
		// taken while online
		var key = TextCache.KeyFor(it);
		// Pending queued text comes first. A cached copy is ignored while online when no asset id
		// is known, which forces a fresh read.
		var text = CurQueue.PendingNotecardText(it.Id)
			?? (it.AssetId == UUID.Zero && CurSession?.Online == true ? null : TextCache.Get(key));
		if (text is null)
		{
			if (CurSession is not { Online: true })
			{
				await MessageDialog.Show(this, it.Name,
					"Log in (F2) to edit this one. Once you've opened a script, you can edit it offline too.");
				_active.Focus();
				return;
			}
			SetStatus("Reading \"" + it.Name + "\" from the grid…");
			var (fetched, error, _, _) = await CurSession.ReadTextAsync(it);
			if (fetched is null)
			{
				SetStatus($"Couldn't read \"{it.Name}\": {error}.");
				return;
			}
			TextCache.Put(key, fetched);
			text = fetched;
		}

		// the text before each save and the Mono flag of the last successful save, kept with
		// every save as what it replaced
		var before = text;
		// The Mono flag comes from the first succeeded save for this item found in the last 1000
		// journal entries, and stays null if there is none.
		var beforeMono = CurQueue.ReadJournal(1000).OfType<UpdateNotecardOp>()
			.FirstOrDefault(o => o.Target == it.Id.ToString() && o.Status == OpStatus.Done)?.Mono;
		var how = (CurSession is { Online: true })
			? "saved and compiled by the grid"
			: "offline: queued, compiled at your next login";
		var editor = new NotecardEditWindow(it.Name, CurModel.PathOf(it), text, how, async (source, mono) =>
		{
			// save against the avatar's current copy of the item: an earlier save from this
			// editor may have given it a new asset
			var current = av.Model.Items.TryGetValue(it.Id, out var seen) ? seen : it;
			var op = new UpdateNotecardOp
			{
				Target = it.Id.ToString(), TargetName = it.Name,
				OldAsset = current.AssetId.ToString(), NewText = source,
				Kind = "script", Mono = mono, OldText = before, OldMono = beforeMono
			};
			await AddOpsAsync([op]);
			// After each save, the saved text and flag become what the next save replaces.
			before = source;
			beforeMono = mono;
			if (av.Session is not { Online: true })
				return new ScriptResult(true, "queued: saved and compiled at your next login", Array.Empty<string>());
			// the latest queued operation for this script tells how the save went
			var final = av.Queue.Ops.OfType<UpdateNotecardOp>().LastOrDefault(o => o.Target == op.Target) ?? op;
			return final.Status switch
			{
				OpStatus.Done when final.CompileErrors.Count == 0 =>
					new ScriptResult(true, "saved and compiled (" + (mono ? "Mono" : "LSL2") + ")", Array.Empty<string>()),
				OpStatus.Done => new ScriptResult(true, $"saved, but it didn't compile ({final.CompileErrors.Count} error(s))",
					final.CompileErrors),
				OpStatus.Pending => new ScriptResult(false, "not sent yet (see the change queue)", Array.Empty<string>()),
				_ => new ScriptResult(false, "not saved: " + final.Message, Array.Empty<string>())
			};
		});
		await editor.ShowDialog<string?>(this);
		_active.Focus();
	}

	// Checks the update feed for a newer version. Unasked (manual false) it only tells you when
	// there's something, and skips a version you chose to skip.
	private async Task CheckUpdatesAsync(bool manual)
	{
		if (!manual)
		{
			var age = DateTime.Now - Prefs.LastUpdateCheck;
			// Unasked checks wait the configured number of days, at least one. An hour of slack is
			// allowed so that a check made at about the same time each day isn't pushed back a
			// day. With a 1-day setting, a check 23 h 10 min after the last one runs.
			if (!Prefs.CheckUpdates || age < TimeSpan.FromDays(Math.Max(1, Prefs.CheckUpdatesDays)) - TimeSpan.FromHours(1))
				return;
		}
		if (manual) SetStatus("Looking for a new version…");

		// the feed in use, kept in the settings
		Prefs.UpdateFeed = Updates.Current(Prefs.UpdateFeed);
		var (update, error) = await Updates.CheckAsync(Prefs.UpdateFeed, listingOnly: !manual);
		SelfUpdate.Record(update, error);
		if (!manual)
		{
			// Only an unasked check moves the timestamp, so a manual check doesn't delay the next
			// automatic one.
			Prefs.LastUpdateCheck = DateTime.Now;
			_settings.Save();
		}
		if (update is null)
		{
			if (manual)
			{
				SetStatus("");
				await MessageDialog.Show(this, "Updates",
					error is null
						? "FenraLin " + AppInfo.Display + " is the latest version."
						: "Couldn't check for updates: " + error + ".");
				_active.Focus();
			}
			return;
		}
		// Skipping a version only quiets unasked checks. A manual check still offers it.
		if (!manual && update.Version == Prefs.SkipVersion)
			return;

		// Unasked, a toast is the whole of it: set to install, the new version installs itself
		// once MC has been quiet; set to download, it's fetched ahead.
		if (!manual)
		{
			var canUpdate = Updates.WhyNotSelfUpdating() is null;
			// Starting an install is skipped while one is already underway. A failure falls
			// through to the download attempt and then to the plain toast.
			if (canUpdate && Prefs.UpdateAction == "install" && SelfUpdate.Underway is null)
			{
				try
				{
					await SelfUpdate.StartAsync(update.Version);
					_toasts.Show("FenraLin " + update.Display + " is out",
						"It installs by itself when MC has been quiet for "
							+ $"{SelfUpdate.QuietFor.TotalMinutes:0} minutes, then restarts and logs "
							+ "avatars back in.", "Details…", () => OfferUpdateAsync(update), seconds: 60);
					return;
				}
				catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
				{
					SetStatus("The new version won't install by itself: " + ex.Message);
				}
			}
			if (canUpdate && Prefs.UpdateAction == "download")
			{
				try
				{
					await Updates.PrefetchAsync(update);
					_toasts.Show("FenraLin " + update.Display + " is downloaded",
						"You have " + AppInfo.Display + ". Install it when it suits you.",
						"Install…", () => OfferUpdateAsync(update), seconds: 60);
					return;
				}
				catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
				{
					SetStatus("The new version didn't download: " + ex.Message);
				}
			}
			// This is reached when self-updating is blocked, when the action is neither install
			// nor download, or when install or download failed.
			_toasts.Show("FenraLin " + update.Display + " is out",
				"You have " + AppInfo.Display + ".", "Details…",
				() => OfferUpdateAsync(update), seconds: 60);
			return;
		}
		await OfferUpdateAsync(update);
	}

	private async Task OfferUpdateAsync(UpdateInfo update)
	{
		var notes = Updates.PlainNotes(update.Notes);
		// The notes are cut at 1500 characters so the dialog stays a manageable size.
		if (notes.Length > 1500) notes = notes[..1500] + "…";
		var blocked = Updates.WhyNotSelfUpdating();
		// The size is shown in MiB with at most one decimal. For example, 15 728 640 bytes shows
		// as "(15 MB)".
		var downloaded = update.AssetSize > 0 ? $" ({update.AssetSize / 1_048_576.0:0.#} MB)" : "";
		var text = $"{update.Name}\n\nYou have {AppInfo.Display}. The new version's notes:\n\n"
			+ (notes.Length > 0 ? notes : "(none)") + "\n\n"
			+ (blocked is null
				? (Updates.IsDownloaded(update)
					? "It's downloaded already. Update checks it against the release's checksums, "
						+ "puts it in place of this copy and restarts. Online avatars are logged out "
						+ "first, and back in after."
					: $"Update downloads {update.AssetName}{downloaded}, checks it against the release's "
						+ "checksums, puts it in place of this copy and restarts. Online avatars are "
						+ "logged out first, and back in after.")
				: "This copy can't update itself: " + blocked + ".");
		var pick = blocked is null
			? await MessageDialog.Show(this, "New version", text, "Update and restart", "Later", "Skip this version")
			: await MessageDialog.Show(this, "New version", text, "OK", "Skip this version");
		_active.Focus();
		if (pick == "Skip this version")
		{
			Prefs.SkipVersion = update.Version;
			_settings.Save();
			return;
		}
		if (pick != "Update and restart") return;

		var cancel = new CancellationTokenSource();
		try
		{
			var window = new UpdateProgressWindow("Updating to FenraLin " + update.Display, cancel);
			window.ShowDialog(this);   // modal, and not awaited: it stays up while the install runs
			Installed installed;
			try
			{
				var progress = new Progress<UpdateStep>(window.Show);
				installed = await Updates.InstallAsync(update, progress, cancel.Token);
			}
			catch (Exception ex)
			{
				// a failed install leaves the working copy on exactly the version it was
				window.Finish();
				SetStatus("");
				if (ex is OperationCanceledException)
				{
					SetStatus("Update canceled; nothing changed.");
					return;
				}
				await MessageDialog.Show(this, "Not updated",
					"The update didn't go in: " + ex.Message + "\n\nNothing changed; this copy keeps working.");
				return;
			}
			// The avatars online now are recorded with the old and new versions before the
			// restart, so they can be logged back in after it.
			SelfUpdate.WriteResume(AppInfo.Version, update.Version,
				_avatars.Where(a => a.Online).Select(a => a.Session.AvatarName).ToList());
			await RestartIntoAsync(installed, update.Display, window);
		}
		finally
		{
			// Disposed only after the progress window has been finished or the restart has been
			// handed over, because the window holds this source to cancel the install.
			cancel.Dispose();
		}
	}
}
