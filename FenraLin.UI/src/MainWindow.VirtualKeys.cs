/*
 * Maps function keys to actions on the virtual entries shown in the active pane: friends, sets,
 * searches, Outbox IMs, Inbox offers, nearby objects, HUDs, worn items, cleanup tags, RLV sources,
 * gestures, blocked people and places. VirtualKey reads the marked-or-current entries once, then
 * tests switch cases in order. Each case's guard asks a space's lookup (TagOf, FriendOf, SetOf and
 * the like) whether the entries belong to it, and the first guard that holds wins. Most cases
 * start an async helper with those entries and Cur, or report through SetStatus. A false return
 * hands the key back to the caller, and true means it was consumed here.
 */
using Avalonia.Controls;
using Avalonia.Input;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using System.Collections.Generic;
using System.Linq;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
	/// <summary>
	/// Returns false when the key is not handled here. Returns true when an action was started, a
	/// status message was shown, or the key was swallowed with the help text at the end.
	/// </summary>
	private bool VirtualKey(int key)
	{
		// Holds the marked entries, or the one under the cursor when nothing is marked; every case
		// below reads this same list.
		var entries = _active.MarkedOrCurrent();
		// Virtual handling applies if any entry is virtual or, outside search results, if the open
		// folder itself is virtual. So an empty virtual folder still gets its keys, while ordinary
		// inventory and results with no virtual entry go back to the caller.
		if (!entries.Any(e => e.IsVirtual) &&
			(_active.InResults || _active.CurrentFolder is not { IsVirtual: true }))
			return false;

		switch (key)
		{
			// These keys are passed back untouched, even inside virtual folders.
			case Vk.F1:
			case Vk.F2:
			case Vk.F9:
			case Vk.F10:
				return false;

			case Vk.F3:
				{
					// F3 always reports the key as handled, even when the cursor entry is not
					// virtual and nothing opens.
					var focus = _active.Current;
					if (focus is { IsVirtual: true })
						OpenVirtualAsync(focus);
					return true;
				}

			// Guarded cases are tested top to bottom, so the F4 order is a priority: picked
			// contents, exactly one HUD, a nearby object, cleanup tags, a friend set, a set
			// member, a saved search, an Outbox IM, and last a current friend. With two HUDs
			// picked, the Count: 1 pattern fails and F4 falls on to the later cases, ending at the
			// help text if none match.
			case Vk.F4 when ContentPicked() is { Count: > 0 } contents && Cur is { } contentsOwner:
				ContentPropsAsync(contentsOwner, contents);
				return true;

			case Vk.F4 when HudPicked() is { Count: 1 } hudOne && Cur is { } hudViewer:
				HudSpotAsync(hudViewer, hudOne[0]);
				return true;

			// Only the cursor entry counts here, not the marked ones.
			case Vk.F4 when _active.Current is { } listed
					&& NearbySpace.TagOf(listed) is { } tag && Cur is { } nearbyOwner:
				ObjectActionsAsync(nearbyOwner, tag);
				return true;

			// Every entry carrying a cleanup tag is edited in one call; entries of other kinds are
			// dropped by OfType.
			case Vk.F4 when entries.Select(CleanupSpace.TagOf)
					.OfType<CleanupTag>().ToList() is { Count: > 0 } editing
					&& Cur is { } cleanupOwner:
				CleanupEditAsync(cleanupOwner, editing);
				return true;

			case Vk.F4 when _active.Current is { } edited
					&& FriendsSpace.SetOf(edited) is { } name && Cur is { } renameOwner:
				EditSetAsync(renameOwner, name);
				return true;

			case Vk.F4 when _active.Current is { } memberEntry
				&& FriendsSpace.MemberOf(memberEntry) is { } editedMember && Cur is { } nicknameOwner:
				NicknameAsync(nicknameOwner, editedMember.Person.Id, editedMember.Person.Name);
				return true;

			case Vk.F4 when _active.Current is { } searchEntry
					&& SearchesSpace.SearchOf(searchEntry) is { } search && Cur is { } editor:
				EditSearchAsync(editor, search, null);
				return true;

			// F4 edits an IM still waiting in the Outbox.
			case Vk.F4 when _active.Current is { } queued
					&& OutboxSpace.ImOf(queued) is { } im && Cur is { } sender:
				EditOutboxAsync(sender, im);
				return true;

			// Former friends fail this pattern, and with no F4 case left they reach the help text.
			case Vk.F4 when _active.Current is { } friendEntry
					&& FriendsSpace.FriendOf(friendEntry) is { Former: false } friend && Cur is { } rightsOwner:
				FriendRightsAsync(rightsOwner, friend);
				return true;

			// Picked contents come before nearby objects, so F5 copies content out before it would
			// take a copy of an object.
			case Vk.F5 when ContentPicked() is { Count: > 0 } stamps && Cur is { } stampsOwner:
				ContentCopyOutAsync(stampsOwner, stamps);
				return true;

			// Taking objects: F5 takes a copy, F6 takes them.
			case Vk.F5 when NearPicked() is { Count: > 0 } objects && Cur is { } viewerOwner:
				ObjectTakeAsync(viewerOwner, objects, copy: true);
				return true;

			case Vk.F6 when NearPicked() is { Count: > 0 } more && Cur is { } moreOwner:
				ObjectTakeAsync(moreOwner, more, copy: false);
				return true;

			// Marked cleanup entries leave F5 and F6 unhandled here, instead of falling into the
			// friend or Inbox cases below.
			case Vk.F5 or Vk.F6 when entries.Any(e => CleanupSpace.TagOf(e) is not null):
				return false;

			// F5 works across panes. When the other pane has a friend set open and has an avatar
			// in _paneAvatar, the people among these entries are added to that set.
			case Vk.F5
				when Other.CurrentFolder is { } sentTo && FriendsSpace.SetOf(sentTo) is { } sentSet
					&& _paneAvatar.GetValueOrDefault(Other) is { } sentAvatar
					&& entries.Any(e => People.Of(e) is not null):
				AddToSet(sentAvatar, sentSet, People.In(entries));
				return true;

			// This check must come before the teleport case: a null Cur or one not Online gets
			// only this hint.
			case Vk.F5 when entries.Any(e => FriendsSpace.FriendOf(e) is { Former: false })
					&& Cur is not { Online: true }:
				SetStatus("Log in to offer teleports. Enter on a friend writes an IM for the Outbox.");
				return true;

			// Every friend tag among the entries is passed on, and non-friend entries are dropped
			// by OfType.
			case Vk.F5 when entries.Any(e => FriendsSpace.FriendOf(e) is not null):
				OfferTeleportAsync(entries.Select(FriendsSpace.FriendOf)
					.OfType<FriendTag>().ToList());
				return true;

			// F5 accepts whatever notifications are marked in the Inbox.
			case Vk.F5 when entries.Any(e => Inbox.OfferOf(e) is not null):
				AcceptManyAsync(entries.Select(Inbox.OfferOf).OfType<Offer>().ToList());
				return true;

			// Only a clothing layer with an item behind it can be reordered; other worn kinds fall
			// to the help text.
			case Vk.F6 when _active.Current is { } layer
					&& WearingSpace.TagOf(layer) is { Kind: "Clothing", Item: not null } worn
					&& Cur is { } wearer:
				ReorderLayerAsync(wearer, worn);
				return true;

			// The nearby folder is matched by Id, while the sets, friends and searches folders
			// below are matched by reference.
			case Vk.F7
				when _active.CurrentFolder is { } folder && Cur is { } listerOwner
					&& folder.Id == listerOwner.Nearby.Folder.Id:
				NearbyFilterAsync(listerOwner);
				return true;

			case Vk.F7 when _active.CurrentFolder is { } setsFolder && Cur is { } setsOwner
					&& ReferenceEquals(setsFolder, setsOwner.Friends.SetsFolder):
				EditSetAsync(setsOwner, null);
				return true;

			// Example: inside a set with one friend marked and three members online, the marked
			// count of 1 is under 2, so those three online members form the conference. With only
			// one member online, the status message explains instead. With two friends marked,
			// this case is skipped and the later F7 case uses just the marked ones.
			case Vk.F7 when _active.CurrentFolder is { } setFolder
					&& FriendsSpace.SetOf(setFolder) is { } setName
					&& entries.Count(e => FriendsSpace.FriendOf(e) is not null) < 2
					&& Cur?.Chat is { } caller:
				if (setFolder.Items.Select(FriendsSpace.FriendOf)
						.OfType<FriendTag>().Where(f => f.Online).ToList() is { Count: >= 2 } freeAtOnce)
					StartConferenceAsync(caller, freeAtOnce);
				else
					SetStatus("Fewer than two of " + setName
						+ " are online (as far as MC can tell: friends' status shows).");
				return true;

			case Vk.F7
				when _active.CurrentFolder is { } noticesFolder
					&& GroupsSpace.PartOf(noticesFolder) is { Kind: GroupPartKind.Notices } notices
					&& Cur is { } notesOwner:
				ComposeNoticeAsync(notesOwner, notices, null);
				return true;

			// F7 starts a group conference with the friends on hand.
			case Vk.F7 when entries.Count(e => FriendsSpace.FriendOf(e) is not null) >= 2
					&& Cur?.Chat is { } starter:
				StartConferenceAsync(starter,
					[.. entries.Select(FriendsSpace.FriendOf).OfType<FriendTag>()]);
				return true;

			// Reached with fewer than two friends marked in the friends folder, so it only
			// explains how to mark them.
			case Vk.F7 when _active.CurrentFolder is { } friendsFolder && Cur is { } offered
					&& ReferenceEquals(friendsFolder, offered.Friends.Folder):
				SetStatus("Mark two or more friends (Ins), then F7 starts a conference with them.");
				return true;

			case Vk.F7 when _active.CurrentFolder is { } onSearches && Cur is { } searcher
					&& ReferenceEquals(onSearches, searcher.Searches.Folder):
				EditSearchAsync(searcher, null, null);
				return true;

			case Vk.F8 when HudPicked() is { Count: > 0 } hudMarked && Cur is { } hudOwner:
				HudForgetAsync(hudOwner, hudMarked);
				return true;

			case Vk.F8 when ContentPicked() is { Count: > 0 } mine && Cur is { } myOwner:
				ContentDeleteAsync(myOwner, mine);
				return true;

			case Vk.F8 when NearPicked() is { Count: > 0 } objectsToDeRez && Cur is { } loadedOwner:
				ObjectRemoveAsync(loadedOwner, objectsToDeRez, giveBack: false);
				return true;

			// After the picked HUDs, contents and nearby objects, the F8 cases test entry kinds in
			// turn. The first kind found among the entries decides, so a mixed marking acts on
			// that kind alone.
			case Vk.F8 when entries.Select(CleanupSpace.TagOf)
					.OfType<CleanupTag>().ToList() is { Count: > 0 } switching
					&& Cur is { } stopOwner:
				CleanupOffAsync(stopOwner, switching);
				return true;

			case Vk.F8 when entries.Any(e => FriendsSpace.SetOf(e) is not null)
				&& Cur is { } deletingOwner:
				DeleteSetsAsync(deletingOwner,
					entries.Select(FriendsSpace.SetOf).OfType<string>().ToList());
				return true;

			// F8 takes the marked members out of the set.
			case Vk.F8 when entries.Any(e => FriendsSpace.MemberOf(e) is not null)
				&& Cur is { } removingOwner:
				RemoveFromSetAsync(removingOwner,
					entries.Select(FriendsSpace.MemberOf).OfType<SetMember>().ToList());
				return true;

			case Vk.F8 when entries.Any(e => SearchesSpace.SearchOf(e) is not null):
				DeleteSearchesAsync([.. entries
					.Select(SearchesSpace.SearchOf).OfType<SavedSearch>()]);
				return true;

			// A message still in the Outbox is not sent.
			case Vk.F8 when entries.Any(e => OutboxSpace.ImOf(e) is not null)
				&& Cur is { } canceller:
				canceller.Outbox.Remove(entries
					.Select(OutboxSpace.ImOf).OfType<OutgoingIm>());
				// Cancelling changes the local Outbox directly, so the avatar view is refreshed
				// here instead of by an async helper.
				RefreshAvatar(canceller);
				SetStatus("Canceled: not sent.");
				return true;

			// Former friends are only forgotten locally, and current ones go to EndFriendshipAsync
			// below. A marking that mixes both matches this case first.
			case Vk.F8
				when entries.Any(e => FriendsSpace.FriendOf(e) is { Former: true })
					&& Cur is { } terminated:
				terminated.Friends.Forget(entries.Select(FriendsSpace.FriendOf)
					.OfType<FriendTag>().Where(f => f.Former).Select(f => f.Id));
				RefreshAvatar(terminated);
				SetStatus("Forgotten.");
				return true;

			case Vk.F8 when entries.Any(e => FriendsSpace.FriendOf(e) is { Former: false })
				&& Cur is { } ender:
				EndFriendshipAsync(ender, entries.Select(FriendsSpace.FriendOf)
					.OfType<FriendTag>().Where(f => !f.Former).ToList());
				return true;

			// Leaving a group needs exactly one entry; with more marked, this case does not match.
			case Vk.F8 when entries.Count == 1
					&& GroupsSpace.PartOf(entries[0]) is { Kind: GroupPartKind.Group } membership
					&& Cur is { } leaver:
				LeaveGroupAsync(leaver, membership.GroupId, membership.GroupName);
				return true;

			case Vk.F8 when entries.Any(e => GesturesSpace.GestureOf(e) is not null)
				&& Cur is { } gestureOwner:
				SetGesturesAsync(gestureOwner, entries.Select(GesturesSpace.GestureOf)
					.OfType<GestureInfo>().Select(g => (g.ItemId, g.AssetId, g.Name)).ToList(), false);
				return true;

			case Vk.F8 when entries.Any(e => BlockedSpace.TagOf(e) is not null):
				UnblockAsync(entries.Select(BlockedSpace.TagOf).OfType<BlockedTag>().ToList());
				return true;

			case Vk.F8 when entries.Any(e => WearingSpace.TagOf(e) is not null):
				TakeOffWornAsync(entries.Select(WearingSpace.TagOf).OfType<WornTag>().ToList());
				return true;

			case Vk.F8 when entries.Any(e => RlvSpace.SourceOf(e) is not null):
				ReleaseRlvAsync(entries.Select(RlvSpace.SourceOf).OfType<RlvSource>().ToList());
				return true;

			case Vk.F8 when entries.Any(e => Places.PlaceOf(e) is not null):
				// Without Cur, the key is still consumed and nothing is forgotten.
				if (Cur is { } visitor)
				{
					visitor.Places.Forget(entries.Select(Places.PlaceOf).OfType<VisitedPlace>());
					RefreshAvatar(visitor);
					SetStatus("Forgotten.");
				}
				return true;

			// Any F8 that no earlier case took declines the Inbox offers among the entries; with
			// none, the list passed is empty.
			case Vk.F8:
				DeclineAsync(entries.Select(Inbox.OfferOf).OfType<Offer>().ToList());
				return true;
		}

		// Keys that no case matched are consumed with this hint, so inside virtual folders they
		// never reach inventory handling.
		SetStatus("That key works on inventory. Inbox: F3/Enter answers, F5 accepts the marked items, F8 declines. Friends: Enter IMs, F3 profile, F5 offers a teleport. Places: Enter teleports, F8 forgets.");
		return true;
	}

	/// <summary>
	/// Passes the model and asset type straight to AvatarHost.DefaultFolderFor and returns its
	/// folder, which may be null.
	/// </summary>
	private static InvFolder? DefaultFolderFor(InventoryModel m, AssetType t) =>
		FenraLin.Hosting.AvatarHost.DefaultFolderFor(m, t);
}
