/*
 * Handles what happens when the user opens a link, a group, a teleport offer, a batch of item
 * offers, a group notice, an entry of one of the virtual listings, or a grid search.
 * OpenVirtualAsync is the hub: it asks each listing space in turn whether the entry belongs to it,
 * and hands the entry to the first one that claims it. Most paths need the current avatar (Cur) to
 * have an online session. Status text goes through SetStatus, and after a dialog closes the active
 * panel (_active) takes focus again. The last grid search kind and text are kept between searches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using FenraLin.Hosting;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IMusicDesk, IAvatarHosts
{
    /// <summary>Opens a link: links to residents and groups open their profile or
    /// group info, slurls teleport, other http/https pages go to the default browser;
    /// anything else says it can't be opened yet.</summary>
    private async Task OpenLinkAsync(Avatar av, string url)
    {
        var s = av.Session;
        // App links are checked first, so a resident or group link is never treated as a slurl or
        // a web page. With no online session the method returns without setting any status.
        if (Links.App(url) is var app && app.HasValue)
        {
            if (s == null || !s.Online) return;
            // Only the "agent" kind opens a profile; any other app kind opens group info. When the
            // name lookup yields null, the placeholder "someone" or "group" is used.
            if (app.Value.Kind == "agent")
                await ShowProfileAsync(av, app.Value.Id, await s.NameAsync(app.Value.Id) ?? "someone");
            else
                await ShowGroupInfoAsync(av, app.Value.Id, await s.NameAsync(app.Value.Id, group: true) ?? "group");
            return;
        }
        // A slurl must be both found in the text and parsed; if either fails, the link falls
        // through to the http check.
        if (Slurl.FindIn(url).Any() && Slurl.TryParse(url) is { } loc)
        { await TeleportAsync(av, loc, loc.Region, 0); return; }
        // Only absolute http or https URIs go to the launcher; relative links and other schemes
        // end at the status message.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme is "http" or "https")
        { await TopLevel.GetTopLevel(this)!.Launcher.LaunchUriAsync(u); return; }
        SetStatus("FenraLin can't open that kind of link yet: " + url);
    }

    /// <summary>The group info dialog: the group's profile, its founder, whether the
    /// avatar is a member and with which titles, and the group's chat mode. Members
    /// with the powers for it can manage the group, members can leave, and anyone
    /// else can join.</summary>
    private async Task ShowGroupInfoAsync(Avatar av, UUID group, string name)
    {
        var s = av.Session;
        if (s == null || !s.Online) return;
        SetStatus("Asking for " + name + "…");
        // The avatar's group folder whose part matches this group id is looked up; whether one
        // exists decides membership below.
        var knownFolder = av.Groups.Folder.Folders.FirstOrDefault(f => GroupsSpace.PartOf(f)?.GroupId == group);
        var known = knownFolder == null ? null : GroupsSpace.PartOf(knownFolder);
        // The grid's profile is preferred. If the grid returns null, the locally known Group data
        // is used; failing both, the default value is taken, and its UUID.Zero ID ends the method.
        var g = await s.GroupProfileAsync(group) ?? (known?.Data is Group kg ? kg : default);
        if (g.ID == UUID.Zero)
        { SetStatus("The grid didn't send " + name + "'s details."); return; }
        // The local AcceptNotices and ListInProfile values replace the ones that came with the
        // grid profile.
        if (known?.Data is Group gk)
        { g.AcceptNotices = gk.AcceptNotices; g.ListInProfile = gk.ListInProfile; }
        // A missing founder name falls back to the key as text; a zero founder shows "?".
        var founder = g.FounderID != UUID.Zero
            ? await s.NameAsync(g.FounderID) ?? g.FounderID.ToString() : "?";
        var member = known != null;
        // Titles are only fetched for members; non-members get an empty list.
        var titles = member ? await s.GroupTitlesAsync(group) : new List<GroupTitle>();
        // Local powers win when they are not None; otherwise the profile's powers are used.
        var powers = known?.Data is Group full && full.Powers != GroupPowers.None
            ? full.Powers : g.Powers;
        SetStatus("");
        var hub = av.Chat;
        // GroupScope bundles the state the dialog's callbacks share, so each callback works on the
        // same group, session and folder.
        var scope = new GroupScope { group = group, owner = this, av = av, s = s, g = g, knownFolder = knownFolder, known = known, hub = hub, powers = powers };
        // The chat mode defaults to "quiet" without a chat hub. Manage is passed only to members
        // holding at least one of the five listed powers. Leave goes only to members and Join only
        // to non-members; null is passed otherwise.
        await new GroupInfoDialog(g, founder, member, titles,
                hub?.GroupMode(group) ?? "quiet",
            scope.OpenLink, scope.WearTitle, scope.SetNotices, scope.SetChatMode, scope.Activate,
            member && (powers & (GroupPowers.Invite | GroupPowers.CreateRole | GroupPowers.DeleteRole
                    | GroupPowers.RoleProperties | GroupPowers.ChangeIdentity)) != 0
                ? scope.ManageAsync : null,
            member ? scope.LeaveAsync : null,
            member ? null : scope.JoinAsync).ShowAsync(this);
        _active.Focus();
    }

	/// <summary>Offers the chosen friends a teleport to you, with a message that is
	/// asked for first.</summary>
	private async Task OfferTeleportAsync(List<FriendTag> friends)
	{
		var a = Cur;
		// Nothing happens offline or with an empty friend list.
		if (a == null || a.Session is not { } s || !s.Online || friends.Count == 0)
			return;
		var names = string.Join(", ", friends.Select(f => f.Name));
		var msg = await InputDialog.Ask(this, "Offer teleport",
			$"Offer {names} a teleport to you in {s.RegionName}. Message:",
			"Join me in " + s.RegionName + "!");
		_active.Focus();
		// A null message means the dialog was cancelled. An empty message is still sent.
		if (msg == null)
			return;
		// Each friend gets a separate offer with the same message.
		foreach (var f in friends)
			s.OfferTeleport(f.Id, msg);
		SetStatus("Teleport offered to " + names + ".");
	}

	/// <summary>Accepts every waiting item offer (F5) into its usual folder, after
	/// asking, then reloads those folders.</summary>
	private async Task AcceptManyAsync(List<Offer> offers)
	{
		if (Cur is not { Session: { Online: true } s } av)
			return;
		// Item offers only; teleports, invitations and friendships are answered one at a time.
		var items = offers.Where(o => !o.Answered && o.Kind is OfferKind.Inventory or OfferKind.ObjectInventory or OfferKind.NoticeAttachment).ToList();
		if (items.Count == 0) {
			SetStatus("F5 accepts inventory offers. Teleports, invitations and friendships are answered one at a time (F3).");
			return;
		}
		if (!await MessageDialog.Confirm(this, "Accept", $"Accept {items.Count} item offer(s) into their usual folders (Objects, Notecards…)?"))
		{ _active.Focus(); return; }
        _active.Focus();
		// Each destination folder is kept once, so three notecards going to the same folder lead
		// to a single refresh of it.
		var folders = new HashSet<UUID>();
		foreach (var offer in items)
		{
			// With no default folder for the asset type, UUID.Zero is sent as the destination and
			// no folder is queued for a refresh.
			var f = DefaultFolderFor(av.Model, offer.AssetType);
			s.Answer(offer, true, f?.Id ?? UUID.Zero);
			if (f != null)
				folders.Add(f.Id);
			// The offer leaves the inbox right after its answer is sent, before any folder is
			// reloaded.
			av.Inbox.Remove(offer);
		}
		RefreshAvatar(av);
        SetStatus($"Accepted {items.Count} offer(s).");
		await Task.Delay(2000);
        var runner = new OpRunner(s);
		foreach (var id in folders)
			await runner.RefreshTreeAsync(av.Model, id);
		// Link runs while holding the lock on the model object, so it is serialized with other
		// code that locks the same model.
		lock (av.Model)
			av.Model.Link();
		RefreshAvatar(av);
	}

	/// <summary>A group's notice arrived: its "Notices" folder is unloaded so that it
	/// is read again. Unless the group is muted it sounds, and unless notifications
	/// are quiet a popup says who sent it and what it says, and the window flashes.</summary>
	private void OnGroupNotice(Avatar av, GroupNoticeInfo n)
	{
		// The notices folder is unloaded before the mute check, so even a muted group's notices
		// are read again.
		var folder = av.Groups.NoticesOf(n.GroupId);
		if (folder != null)
			av.Groups.Unload(folder);
        var hub = av.Chat;
		// Muted groups are matched by the string form of the group key.
		if (hub != null && hub.Settings.MutedGroups.Contains(n.GroupId.ToString()))
			return;
		Sound(av, SoundEvent.GroupNotice);
		// Under "quiet" the sound has already played, but there is no popup and no flash.
		if (Prefs.Notifications is "quiet") return;
		var who = n.FromName.Length > 0 ? " from " + n.FromName : "";
		// A zero group key gives a bare "Notice" heading without a group name.
		var head = n.GroupId == UUID.Zero ? "Notice" + who : "Notice in " + n.GroupName + who;
		_toasts.Show(head + ": " + n.Subject,
			n.Body.Length > 240 ? n.Body[..240] + "…" : n.Body, seconds: 25);
		WindowFlash.Flash(this);
	}

	/// <summary>Return (enter) or F3 on an entry of one of the virtual listings: group
	/// parts, gestures, blocks, contents, HUDs, nearby objects, cleanup and worn
	/// attachments, RLV sources, friends, saved searches, reports, the outbox, grid
	/// searches and their hits, offers and visited places. A plain folder is opened.</summary>
	private async Task OpenVirtualAsync(InvEntry e, bool enter = false)
	{
		var av = Cur;
		if (av == null)
			return;
		// The order of checks matters, because the first space to claim the entry handles it. A
		// group part counts only when the entry is an item.
		if (GroupsSpace.PartOf(e) is { } part && e is InvItem)
		{ await OpenGroupPartAsync(av, part, enter); return; }
		if (GesturesSpace.GestureOf(e) is { } gesture)
		{
			if (enter) await RunGestureAsync(av, gesture.ItemId, gesture.AssetId, gesture.Name);
			else await ShowGestureAsync(av, gesture.ItemId, gesture.AssetId, gesture.Name);
			return;
		}
		if (BlockedSpace.TagOf(e) is { } blocked)
		{
			// A resident block with a key opens the profile, a group chat mute shows what the mute
			// means, and any other block shows its type and key.
			if (blocked.Type == MuteType.Resident && blocked.Id != UUID.Zero)
			{ await ShowProfileAsync(av, blocked.Id, blocked.Name); return; }
			if (blocked.ChatOf is { } chatGroup)
			{
				await new LinesDialog(e.Name, new List<(string Label, string Text)>
				{
					("Muted", "this group's chat (logged, never shown)"),
					("Group", chatGroup.ToString()),
					("Kept as", blocked.Name + " (Firestorm's way)"),
					("", "F8 unmutes. Ctrl+B in the group's folder toggles it."),
				}).ShowAsync(this);
				_active.Focus();
				return;
			}
			await new LinesDialog(e.Name, new List<(string Label, string Text)>
			{
				("Blocked", blocked.Type.ToString()),
				("ID", blocked.Id.ToString()),
				("", "F8 unblocks."),
			}).ShowAsync(this);
			_active.Focus();
			return;
		}
		if (ContentsSpace.TagOf(e) is { } content)
		{ await ContentOpenAsync(av, content); return; }
		if (HudSpace.TagOf(e) is { } hud)
		{
			if (enter) await HudTouchAsync(av, hud);
			else await HudDetailsAsync(av, hud);
			return;
		}
		if (NearbySpace.TagOf(e) is { } near)
		{
			if (enter) await ObjectDefaultAsync(av, near);
			else await ObjectDetailsAsync(av, near);
			return;
		}
		if (CleanupSpace.TagOf(e) is { } cleanup)
		{
			// Enter jumps to the real entry only when it was found and has no status; otherwise
			// Enter also shows the details.
			if (enter && cleanup.Real != null && cleanup.Status.Length == 0)
			{ _active.Reveal(cleanup.Real); return; }
			var lines = new List<(string Label, string Text)>
			{
				("Decision", CleanupSpace.Label(cleanup.Entry.Decision)),
				("What", cleanup.Entry.Folder ? "a folder" : "an item"),
				("Where", cleanup.Real != null
					? av.Model.PathOf(cleanup.Real) + (cleanup.Status.Length > 0 ? " (" + cleanup.Status + ")" : "")
					: "not found in the inventory (it was \"" + cleanup.Entry.Name + "\")"),
				("On the list since", cleanup.Entry.Added.ToLocalTime().ToString("yyyy-MM-dd HH:mm")),
			};
			if (cleanup.Entry.Note.Length > 0) lines.Add(("Note", cleanup.Entry.Note));
			lines.Add(("", "Enter goes to it; F4 decides; F5 / F6 copy or move it to the other panel (moved, it's off the list); F8 takes it off the list or sends it to Trash."));
			await new LinesDialog(e.Name, lines).ShowAsync(this);
			_active.Focus();
			return;
		}
		if (WearingSpace.TagOf(e) is { } worn)
		{
			// Enter reveals a worn item only when it is in the inventory; attachments with no item
			// show their details instead.
			if (enter && worn.Item != null)
			{ _active.Reveal(worn.Item); return; }
			var lines = new List<(string Label, string Text)>
			{
				("Where", worn.Where),
				("What", worn.Kind),
				("Item", worn.Item != null ? av.Model.PathOf(worn.Item) : "not in your inventory (attached by a script or an experience)"),
			};
			if (worn.Item is { } item) lines.Add(("Creator", av.Model.CreatorName(item)));
			if (worn.Locked) lines.Add(("RLV", "held on: an RLV restriction keeps it from being taken off"));
			if (worn.Note.Length > 0) lines.Add(("Note", worn.Note));
			lines.Add(("", worn.Item != null ? "Enter goes to it in your inventory; F8 or Ctrl+W takes it off." : "Only what attached it can take it off."));
			await new LinesDialog(e.Name, lines).ShowAsync(this);
			_active.Focus();
			return;
		}
		var src = RlvSpace.SourceOf(e);
		// Without a session, an RLV source falls through to the checks below.
		if (src != null && av.Session is { } rs)
		{
			var names = new AccessListNames { rs = rs };
			// Each rule is split on ':' and '=' and its second piece is parsed as a key. A rule of
			// the form x:K=y yields K. A rule with neither separator has one piece and is skipped.
			// Unparsable keys become UUID.Zero and are dropped, and Distinct makes each key get
			// looked up once.
			var ids = src.Rules
				.Select(rule => rule.Split(':', '='))
				.Where(p => p.Length > 1)
				.Select(p => UUID.TryParse(p[1], out var key) ? key : UUID.Zero)
				.Where(key => key != UUID.Zero)
				.Distinct().ToList();
			// Offline, no lookups run and the dialog shows the rules with whatever names are
			// already known.
			if (ids.Count > 0 && rs.Online)
			{
				SetStatus($"Looking up {ids.Count} name(s)…");
				// The names are fetched up front, so the dialog can name the keys in the rules.
				await Task.WhenAll(ids.Select(names.NameAsync));
				SetStatus("");
			}
			await new LinesDialog("RLV: " + e.Name, src.Rules
				.SelectMany(names.RuleLines)
				.Prepend(("Object", $"{e.Name} ({src.Id})"))
				.Append(("", "F8 lets go of these (as if the object had been detached)."))
				.ToList()).ShowAsync(this);
			return;
		}
		if (FriendsSpace.FriendOf(e) is { } friend)
		{
			// Enter with a chat hub opens an IM. Enter while offline, for a friend who is not a
			// former one, writes an offline IM. Every other case, including F3, shows the profile.
			if (enter && av.Chat is { } chat) chat.OpenIm(friend.Id, friend.Name);
			else if (enter && !av.Online && !friend.Former) await WriteOfflineImAsync(av, friend);
			else await ShowProfileAsync(av, friend.Id, friend.Name);
			return;
		}
		// A saved search is handled only when the entry is a folder.
		if (SearchesSpace.SearchOf(e) is { } search && e is InvFolder searchFolder)
		{
			if (enter) _active.Navigate(searchFolder, null);
			else await MessageDialog.Show(this, search.Name, "Lists " + search.Describe() + ".\n\nEnter runs it, F4 changes it, F8 deletes it.");
			return;
		}
		if (ReportsSpace.KindOf(e) is { } report)
		{ await OpenReportAsync(av, report, enter); return; }
		if (OutboxSpace.ImOf(e) is { } im)
		{
			if (enter) await EditOutboxAsync(av, im);
			else await MessageDialog.Show(this, "IM to " + im.ToName, $"Written {im.Written:yyyy-MM-dd HH:mm}, sent at your next login:\n\n{im.Text}");
			return;
		}
		if (GridSearchSpace.AskOf(e) is { } ask)
		{ await GridSearchAsync(ask.Kind); return; }
		if (GridSearchSpace.HitOf(e) is { } hit)
		{ await OpenGridHitAsync(av, hit, enter); return; }
		// These are the last fallbacks: an offer is answered, a place is teleported to, a folder
		// is opened. Any other entry does nothing.
		if (Inbox.OfferOf(e) is { } offer)
			await AnswerOfferAsync(av, offer);
		else if (Places.PlaceOf(e) is { } place)
			await TeleportAsync(av, Places.SlurlOf(place), e.Name, 0);
		else if (e is InvFolder folder)
			_active.Navigate(folder, null);
	}

	/// <summary>Searches the grid's directories: the dialog asks what kind and for
	/// what (3 letters at least), the results are kept as a search folder the panel
	/// opens on, and the status line says how many were found and what the keys do.</summary>
	private async Task GridSearchAsync(DirKind? kind = null)
	{
		if (Cur is not { Session: { Online: true } s } av)
		{ SetStatus("Log in to search the grid (F2)."); return; }
		var dlg = new GridSearchDialog(kind ?? _lastGridKind, _lastGridText);
		// Cancel or an empty text refocuses the panel and stops without remembering anything.
		if (!await dlg.ShowAsync(this) || dlg.Text.Length == 0)
		{ _active.Focus(); return; }
		_active.Focus();
		// Kind and text are remembered before the length check, so a too-short text still fills in
		// the next dialog.
		_lastGridKind = dlg.Kind;
		_lastGridText = dlg.Text;
		if (dlg.Text.Length < 3)
		{ SetStatus("The grid wants at least 3 letters to search for."); return; }
		// Any kind other than People or Places is worded as groups.
		var what = dlg.Kind switch { DirKind.People => "people", DirKind.Places => "places", _ => "groups" };
		var one = dlg.Kind switch { DirKind.People => "person", DirKind.Places => "place", _ => "group" };
		SetStatus($"Searching the grid for {what}: \"{dlg.Text}\"…");
		var hits = DirHit.Ranked(await s.SearchDirectoryAsync(dlg.Kind, dlg.Text), dlg.Text);
		// If the avatar's session changed while the search was awaited, the results are dropped.
		if (av.Session != s)
			return;
		var folder = av.GridSearch.Add(dlg.Kind, dlg.Text, hits);
		RefreshAvatar(av);
		_active.Navigate(folder, null);
		string status;
		if (hits.Count == 0)
			status = $"No {what} found for \"{dlg.Text}\" (or the grid didn't answer). Ctrl+F searches again.";
		else
		{
			// The count only picks the wording. One hit reads "1 person", 57 reads "57 places",
			// and anything over 100 reads "The first 100".
			var head = hits.Count <= 100
				? $"{hits.Count} {(hits.Count == 1 ? one : what)} for \"{dlg.Text}\". "
				: $"The first 100 {what} for \"{dlg.Text}\" (there are more: add words to narrow it). ";
			status = head + dlg.Kind switch
			{
				DirKind.People => "Enter: IM · F3: profile · Ctrl+B: block · F5 from the other panel: give.",
				DirKind.Places => "F3: where and what · Enter: teleport.",
				_ => "Enter or F3: the group (Join is there for open groups).",
			};
		}
		SetStatus(status);
	}

	/// <summary>A grid search hit chosen: a person gets an IM (Enter) or the profile
	/// (F3), a group opens its info, and a place is asked about: Enter teleports
	/// there, F3 shows its details.</summary>
	private async Task OpenGridHitAsync(Avatar av, DirHit hit, bool enter)
	{
		if (av.Session is not { Online: true } s) { SetStatus("Log in to use grid search results."); return; }
		// People and Groups return from the switch; any other kind falls through to the place
		// lookup.
		switch (hit.Kind)
		{
			case DirKind.People:
				if (enter && av.Chat is { } chat) chat.OpenIm(hit.Id, hit.Name);
				else await ShowProfileAsync(av, hit.Id, hit.Name);
				return;
			case DirKind.Groups:
				await ShowGroupInfoAsync(av, hit.Id, hit.Name);
				return;
		}
		SetStatus("Asking where " + hit.Name + " is…");
		// A null answer from the grid ends the method with a status message.
		if (await s.PlaceInfoAsync(hit.Id) is not { } info) { SetStatus("The grid didn't say where " + hit.Name + " is."); return; }
		SetStatus("");
		var to = SlSession.SlurlOf(info);
		// Enter teleports using the place's name, falling back to the hit's name, along with the
		// region handle derived from the place info.
		if (enter) { await TeleportAsync(av, to, info.Name.Length > 0 ? info.Name : hit.Name, SlSession.RegionHandleOf(info)); return; }
		// The owner name is only asked for when the owner key is set. If the grid gives no name,
		// the line says it may be a group.
		var owner = info.OwnerID != UUID.Zero ? await s.NameAsync(info.OwnerID) : null;
		var lines = new List<(string Label, string Text)>
		{
			("Region", $"{info.SimName} ({to.X:0}, {to.Y:0}, {to.Z:0})"),
			("Owner", owner ?? (info.OwnerID != UUID.Zero ? "a group, or someone the grid didn't name" : "?")),
			("Area", $"{info.ActualArea:N0} m²"),
			("Traffic", info.Dwell.ToString("N0")),
			("Rating", info.Mature ? "Moderate or Adult" : "General"),
			("SLURL", to.ToString()),
		};
		// The price is shown only when it is positive and the hit is marked for sale.
		if (info.SalePrice > 0 && hit.ForSale) lines.Add(("For sale", $"L${info.SalePrice:N0}"));
		if (info.Description.Length > 0) lines.Add(("About", info.Description));
		lines.Add(("", "Enter on it teleports there (asks first)."));
		await new LinesDialog(info.Name.Length > 0 ? info.Name : hit.Name, lines).ShowAsync(this);
		_active.Focus();
	}

}
