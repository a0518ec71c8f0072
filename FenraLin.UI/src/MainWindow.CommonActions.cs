/*
 * Carries out the window's user actions on the grid: conferences, RLV release, standing up,
 * teleport requests, friendships and friend rights, joining and leaving groups, home and
 * landmarks, blocking, group chat muting, and block list import and export. Most methods follow
 * one pattern: check that the current or given avatar's session is online, ask the user through an
 * InputDialog or MessageDialog, put focus back on _active, call the SlSession, then report through
 * SetStatus. A cancelled dialog returns early, in most methods after refocusing. Methods that
 * change inventory or group membership re-read that state from the grid and call RefreshAvatar so
 * the views show it. BlockAsync picks its target from what _active.Current points at: a group chat
 * entry, a Nearby object, a person, or else a name the user types.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LibreMetaverse;
using LibreMetaverse.Packets;
using FenraLin.Model;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Net;
using FenraLin.Rlv;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    private async Task StartConferenceAsync(ChatHub hub, List<FriendTag> friends)
    {
        // Friend names are joined only for the status text; the hub gets the ids and names as
        // pairs.
        SetStatus("Starting a conference with " + string.Join(", ", friends.Select(f => f.Name)) + "…");
        string? error = await hub.StartConferenceAsync(friends.Select(f => (f.Id, f.Name)).ToList());
        // The hub returns an error string or null, and null means success. Marked is cleared
        // afterwards whether or not there was an error.
        SetStatus(error ?? "Conference started: say hello in the chat window.");
        _active.Marked.Clear();
    }

    private async Task ReleaseRlvAsync(List<RlvSource> sources)
    {
        // Needs a session but not an online one, since releasing only changes local RLV state; an
        // empty source list does nothing.
        if (Cur is not { Session: { } s } || sources.Count == 0) return;
        // A source with an empty name is shown by its id instead.
        string names = string.Join(", ", sources.Select(x => x.Name.Length > 0 ? x.Name : x.Id.ToString()));
        if (!await MessageDialog.Confirm(this, "Release RLV",
            $"Let go of every restriction held by {names}? It's as if they'd been detached; they'll set them again if they're still worn when you next log in or they're re-attached."))
        {
            _active.Focus(); return;
        }
        foreach (RlvSource source in sources) s.Rlv.Release(source.Id);
        // The release is also written as a line in the RLV log, with no sender id.
        s.RlvLine("RLV", "Released by the user: " + names, false, UUID.Zero);
        SetStatus("Released " + names + ".");
        _active.Focus();
    }

    private void StandUp()
    {
        if (Cur?.Session is not { Online: true } s) { SetStatus("Not online."); return; }
        // StandUp returns false when RLV holds "unsit"; the holder of that restriction is named in
        // the status.
        SetStatus(s.StandUp() ? s.AvatarName + " stood up." : "Standing up is blocked by " + s.Rlv.Holder("unsit") + " (RLV).");
    }

    private async Task RequestTeleportAsync(Avatar av, UUID who, string name)
    {
        if (av.Session is not { Online: true } s) return;
        // If RLV forbids teleport requests, RlvBlocksTeleport returns true and nothing is asked or
        // sent.
        if (RlvBlocksTeleport(s, "tprequest", "Requesting teleports")) return;
        string? message = await InputDialog.Ask(this, "Request teleport", "Ask " + name + " to send you a teleport offer. Message:",
            "May I come to you?");
        // Null means the dialog was cancelled; an empty message is still sent.
        if (message == null) return;
        s.RequestTeleport(who, message);
        SetStatus("Teleport requested from " + name + ": when they accept, the offer arrives in your Inbox.");
    }

    /// <summary>
    /// Adds " (to Name)" only when more than one avatar is online, e.g. two online gives " (to
    /// Name)", one gives "".
    /// </summary>
    private string ToWhom(Avatar av) => _avatars.Count(a => a.Online) > 1 ? $" (to {NameOf(av)})" : "";

    /// <summary>Removes the current outfit folder's links to the given item.</summary>
    private async Task DropCurrentOutfitLinkAsync(Avatar av, SlSession s, UUID item)
    {
        // If the avatar has since moved to another session, the stale call does nothing.
        if (av.Session != s) return;
        List<UUID> links;
        // The outfit folder is read under the model's lock, and the network calls come after the
        // lock is released.
        lock (av.Model)
        {
            // The current outfit folder is the first non-library folder whose PreferredType is
            // "current".
            InvFolder? current = av.Model.Folders.Values.FirstOrDefault(f => f.PreferredType == "current" && !f.IsLibrary);
            // Every link in that folder whose AssetId is the item is collected; with no such
            // folder the list is empty.
            links = current?.Items.Where(i => i.IsLink && i.AssetId == item).Select(i => i.Id).ToList() ?? [];
        }
        if (links.Count == 0) return;
        try
        {
            await s.UnlinkAsync(links);
            // Only the current outfit subtree is re-read, then the avatar's views are redrawn.
            await new OpRunner(s).RefreshTreeAsync(av.Model, SlSession.CofOf(av.Model));
            RefreshAvatar(av);
        }
        catch (Exception)
        {
            // The item is off; the outfit link stays until a rescan sees it's gone.
        }
    }

    // ===== common actions =====

    private async Task OfferFriendshipAsync(Avatar av, UUID who, string name)
    {
        if (av.Session is not { Online: true } s) return;
        string? message = await InputDialog.Ask(this, "Offer friendship", "Offer " + name + " your friendship. Message:",
            "Would you be my friend?");
        // Focus goes back before the cancel check, so a cancelled dialog also returns focus.
        _active.Focus();
        if (message == null) return;
        s.OfferFriendship(who, message);
        SetStatus("Friendship offered to " + name + ": they'll answer in their viewer.");
    }

    private async Task EndFriendshipAsync(Avatar av, List<FriendTag> friends)
    {
        if (av.Session is not { Online: true } s || friends.Count == 0) { SetStatus("Log in to end a friendship."); return; }
        // At most five names are listed, e.g. seven friends gives the first five and " and 2
        // more".
        string names = string.Join(", ", friends.Take(5).Select(f => f.Name)) + (friends.Count > 5 ? $" and {friends.Count - 5} more" : "");
        if (!await MessageDialog.Confirm(this, "End friendship",
            $"End your friendship with {names}?\n\nThey're told, and you both lose what the friendship allowed (seeing each other online, on the map, editing objects)."))
        {
            _active.Focus(); return;
        }
        _active.Focus();
        // Each friend gets its own EndFriendship call.
        foreach (FriendTag f in friends) s.EndFriendship(f.Id);
        SetStatus("Friendship ended: " + names + ".");
    }

    private async Task FriendRightsAsync(Avatar av, FriendTag friend)
    {
        // RightsGiven returns null when no rights are known for this friend, and that gives the
        // same message as being offline.
        if (av.Session is not { Online: true } s || s.RightsGiven(friend.Id) is not { } now)
        { SetStatus("Log in to change what a friend may do."); return; }
        FriendRightsDialog dialog = new(friend.Name, now);
        if (!await dialog.ShowAsync(this)) { _active.Focus(); return; }
        _active.Focus();
        (bool Online, bool Map, bool Modify) rights = dialog.Rights;
        // Tuple equality compares all three flags, so nothing is sent unless one of them changed.
        if (rights == now) return;                      // unchanged: don't spend a packet
        s.GiveRights(friend.Id, rights.Online, rights.Map, rights.Modify);
        // Lists only the granted rights, e.g. Online alone gives "may now: see you online."; with
        // none granted, DefaultIfEmpty makes it "nothing extra".
        SetStatus(friend.Name + " may now: " + string.Join(", ", new[]
            { rights.Online ? "see you online" : "", rights.Map ? "find you on the map" : "", rights.Modify ? "edit your objects" : "" }
            .Where(x => x.Length > 0).DefaultIfEmpty("nothing extra")) + ".");
    }

    private async Task LeaveGroupAsync(Avatar av, UUID group, string name)
    {
        if (av.Session is not { Online: true } s) { SetStatus("Log in to leave a group."); return; }
        if (!await MessageDialog.Confirm(this, "Leave group", "Leave " + name + "?\n\nIf joining costs L$, coming back costs it again; a group by invitation needs a new invitation."))
        { _active.Focus(); return; }
        _active.Focus();
        s.LeaveGroup(group);
        SetStatus("Leaving " + name + "…");
        // Waits 2.5 seconds before asking for the group list, so the grid can handle the leave
        // first.
        await Task.Delay(2500);
        av.Groups.SetGroups(await s.LearnGroupsAsync(), true);
        RefreshAvatar(av);
        SetStatus("You left " + name + ".");
    }

    private async Task<bool> JoinGroupAsync(Avatar av, SlSession s, Group g)
    {
        // The fee and balance use N0 formatting, e.g. 1500 shows as "L$1,500" in an English
        // culture.
        string cost = g.MembershipFee > 0 ? $"Joining costs L${g.MembershipFee:N0}, paid to the group (you have L${s.Balance:N0})." : "Joining is free.";
        // Returns false when the user cancels; this method does not refocus _active.
        if (!await MessageDialog.Confirm(this, "Join group", "Join " + g.Name + "?\n\n" + cost)) return false;
        SetStatus("Joining " + g.Name + "…");
        // A false result means the grid refused the join.
        if (!await s.JoinGroupAsync(g.ID))
        {
            SetStatus("The grid didn't let you join " + g.Name + " (full of groups, not enough L$, or no longer open).");
            return false;
        }
        av.Groups.SetGroups(await s.LearnGroupsAsync(), true);
        RefreshAvatar(av);
        SetStatus("You joined " + g.Name + ". It's in Groups now.");
        return true;
    }

    private async Task SetHomeAsync()
    {
        if (Cur?.Session is not { Online: true } s) { SetStatus("Log in to set your home."); return; }
        if (!await MessageDialog.Confirm(this, "Set home", "Make where you stand in " + s.RegionName + " your home? (The region only allows it on land you may use.)"))
        { _active.Focus(); return; }
        _active.Focus();
        // The request is sent without waiting for an answer; the region reports a refusal itself,
        // so the status says only "asked".
        s.SetHomeHere();
        SetStatus("Asked to make this spot in " + s.RegionName + " your home (the region says if it refuses).");
    }

    private async Task LandmarkHereAsync()
    {
        if (Cur is not { Session: { Online: true } s } av) { SetStatus("Log in to make a landmark."); return; }
        // A landmark would reveal the location, so it is refused while RLV hides it.
        if (s.Rlv.HidesLocation) { SetStatus("Not made: your location is hidden (RLV)."); return; }
        InvFolder? folder = av.Model.Folders.Values.FirstOrDefault(f => f.PreferredType == "landmark" && !f.IsLibrary);
        if (folder == null) { SetStatus("There's no Landmarks folder to put it in."); return; }
        // The suggested name is "Parcel (Region)", or just the region name when the parcel has no
        // name.
        string label = s.CurrentParcel?.Name is { Length: > 0 } parcel ? $"{parcel} ({s.RegionName})" : s.RegionName;
        string? name = await InputDialog.Ask(this, "Landmark here", "Name of the landmark (it goes into Landmarks):", label);
        _active.Focus();
        // Both cancel and a blank name stop here; the name is trimmed before use.
        if (string.IsNullOrWhiteSpace(name)) return;
        SetStatus("Making a landmark \"" + name.Trim() + "\"…");
        if (!await s.CreateLandmarkHereAsync(folder.Id, name.Trim()))
        {
            SetStatus("The region didn't let you make a landmark here.");
            return;
        }
        // Only the Landmarks folder is re-read, which is enough to show the new entry.
        await new OpRunner(s).RefreshTreeAsync(av.Model, folder.Id);   // make it show right away
        RefreshAvatar(av);
        SetStatus("Landmark \"" + name.Trim() + "\" made in Landmarks.");
    }

    /// <summary>The avatar under the cursor here: a friend, a group member, the sender of an offer, or a person found in a grid search.</summary>
    private (UUID Id, string Name)? PersonUnderCursor()
    {
        InvEntry? current = _active.Current;
        // The checks run in order: friend, group member, offer sender, then a person found in grid
        // search; the first match wins.
        if (current == null) return null;
        if (FriendsSpace.FriendOf(current) is { } friend) return (friend.Id, friend.Name);
        if (GroupsSpace.PartOf(current) is { Kind: GroupPartKind.Member, Data: (GroupMember member, string memberName) })
            return (member.ID, memberName);
        // An offer with no sender id does not count as a person.
        if (Inbox.OfferOf(current) is { } offer && offer.FromId != UUID.Zero) return (offer.FromId, offer.FromName);
        return GridSearchSpace.HitOf(current) is { Kind: DirKind.Person } hit ? (hit.Id, hit.Name) : null;
    }

    private async Task BlockAsync()
    {
        // Blocking is done on the grid's list, so an online session is required.
        if (Cur is not { Session: { Online: true } s } av) { SetStatus("Log in to block someone (the block list is kept on the grid)."); return; }
        // On a group's chat entry: mute or unmute that chat.
        if (_active.Current is { } selected && GroupsSpace.PartOf(selected) is { Kind: not GroupPartKind.Member } mute)
        {
            // Any group entry that is not a member row stands for the group's chat, so the key
            // toggles that chat's mute.
            await ToggleGroupChatMuteAsync(av, s, mute.GroupId, mute.GroupName);
            return;
        }
        // On a Nearby object: block it.
        if (_active.Current is { } nearCurrent && NearbySpace.TagOf(nearCurrent) is { } nearTag &&
            s.NearObjectById(nearTag.Object.Id) is { } near)
        {
            // An object is blocked only while the session still knows it as a nearby object.
            await ObjectBlockAsync(av, near);
            return;
        }
        (UUID Id, string Name)? target = PersonUnderCursor();
        if (target == null)
        {
            // Nowhere to point at: search by name.
            string? name = await InputDialog.Ask(this, "Block", "Who? (First Last, or a single name)", "");
            _active.Focus();
            if (string.IsNullOrWhiteSpace(name)) return;
            SetStatus("Looking for " + name + "…");
            // FindAvatarAsync returns null when no avatar has that name.
            if (await s.FindAvatarAsync(name) is not { } who) { SetStatus("No avatar called \"" + name.Trim() + "\" found."); return; }
            target = (who, name.Trim());
        }
        (UUID Id, string Name) t = target.Value;
        UUID blockId = t.Id;
        string blockName = t.Name;
        // Refuses to block the user's own avatar, and an avatar that is already blocked, before
        // asking.
        if (blockId == s.AgentId) { SetStatus("You can't block yourself."); return; }
        if (s.IsBlocked(blockId)) { SetStatus(blockName + " is already blocked (see the Blocked folder)."); return; }
        if (!await MessageDialog.Confirm(this, "Block", "Block " + blockName + "?\n\nNothing from them will show or be logged: IMs, their lines in group chat, conferences and local chat, and messages from objects they own. Their offers are declined without a word. It's the same block list every viewer uses, so Firestorm will block them too."))
        { _active.Focus(); return; }
        _active.Focus();
        s.Block(blockId, blockName);
        SetStatus(blockName + " is blocked.");
    }

    private async Task UnblockAsync(List<BlockedTag> tags)
    {
        if (Cur is not { Session: { Online: true } s } av) return;
        string names = string.Join(", ", tags.Take(5).Select(t => t.Label)) + (tags.Count > 5 ? $" and {tags.Count - 5} more" : "");
        // The "Unmute" wording is used only when every tag is a chat mute; a mix of chats and
        // people uses "Unblock".
        bool allChats = tags.All(t => t.ChatOf != null);
        if (!await MessageDialog.Confirm(this, allChats ? "Unmute" : "Unblock", (allChats ? "Unmute" : "Unblock") + " " + names + "?"))
        { _active.Focus(); return; }
        _active.Focus();
        foreach (BlockedTag tag in tags)
        {
            if (tag.ChatOf is { } chatId)
            {
                // With a chat hub, an unmuted chat goes back to the "quiet" mode; without one, the
                // grid mute is cleared directly.
                if (av.Chat is { } hub) hub.SetGroupMode(chatId, s.GroupName(chatId) ?? tag.Label, "quiet");
                else s.MuteGroupChat(chatId, false);
            }
            else s.Unblock(tag.Id, tag.Name);
        }
        SetStatus((allChats ? "Unmuted" : "Unblocked") + " " + names + ".");
    }

    private async Task ToggleGroupChatMuteAsync(Avatar av, SlSession s, UUID group, string name)
    {
        // A chat counts as muted if the hub has it at "always" or the grid list mutes it.
        bool muted = av.Chat?.GroupMode(group) == "always" || s.IsGroupChatMuted(group);
        if (!await MessageDialog.Confirm(this, muted ? "Unmute group chat" : "Mute group chat",
            muted ? "Unmute " + name + "'s chat? It goes back to quiet: a count only, unless you're mentioned."
                  : "Mute " + name + "'s chat for good?\n\nIt's still logged, but never opened or counted. Notices still come. It's kept on the grid's block list, so Firestorm mutes it too."))
        { _active.Focus(); return; }
        _active.Focus();
        // Through the hub: a mute backs up a mode set by hand (the 'always' level), and un-muting a quiet chat restores the count.
        if (av.Chat is { } hub) hub.SetGroupMode(group, name, muted ? "quiet" : "always");
        else s.MuteGroupChat(group, !muted);
        // Each group's muted mark is recomputed with the same test as above, now that the state
        // has changed.
        av.Groups.MarkMuted(g => av.Chat?.GroupMode(g) == "always" || s.IsGroupChatMuted(g));
        RefreshAvatar(av);
        SetStatus(muted ? name + "'s chat is unmuted." : name + "'s chat is muted (see the Blocked folder).");
    }

    /// <summary>Blocks everyone in a file of the export's form: "UUID, name" lines, "#" lines being notes.</summary>
    private async Task ImportBlockListAsync()
    {
        if (Cur is not { Session: { Online: true } s }) { SetStatus("Log in to import a block list (it's kept on the grid)."); return; }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Import a block list", AllowMultiple = false });
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path == null) return;
        // Counts only the blocks actually sent, so skipped lines are left out of the total.
        int added = 0;
        foreach (var line in File.ReadAllLines(path))
        {
            // Splits on the first comma only, so a name containing commas stays whole, e.g. "id,
            // Name, Jr" gives the name "Name, Jr".
            var parts = line.Split(',', 2);
            // Notes, lines without a key and those already blocked are passed over.
            if (line.StartsWith('#') || !UUID.TryParse(parts[0].Trim(), out var id) || s.Blocked.Any(m => m.ID == id)) continue;
            // A line with only a key is blocked with an empty name.
            s.Block(id, parts.Length > 1 ? parts[1].Trim() : "");
            added++;
        }
        SetStatus($"Blocked {added} avatar(s) from {path}.");
    }

    /// <summary>Saves the resident blocks (UUID, name) to a text file.</summary>
    private async Task ExportBlockListAsync()
    {
        if (Cur is not { Session: { Online: true } s }) { SetStatus("Log in to export the block list (it's kept on the grid)."); return; }
        string? path = (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export the block list",
            SuggestedFileName = s.AvatarName + " block list.txt",
            DefaultExtension = "txt",
        }))?.TryGetLocalPath();
        if (path == null) return;
        // Only resident entries are written, so group chat mutes are left out; names are sorted
        // without regard to case.
        List<MuteEntry> blocked = s.Blocked.Where(m => m.Type == MuteType.Resident).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // The header starts with "#", so ImportBlockListAsync skips it when the file is read back;
        // the date is the local one.
        File.WriteAllLines(path, new[] { $"# Block list of {s.AvatarName}, {DateTime.Now:yyyy-MM-dd}: UUID, name" }
            .Concat(blocked.Select(m => $"{m.ID}, {m.Name}")));
        SetStatus($"Exported {blocked.Count} blocked avatar(s) to {path}.");
    }
}
