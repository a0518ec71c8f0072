using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// The single-window, two-pane commander. Everything it does is shortcuts and panes: no buttons to
/// find, nothing to dock, no tabs. One window, one keyboard.
/// </summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// Virtual folders (an object's contents, an open HUD, a saved search, a group's members, roles and notices)
    /// have nothing to pull over HTTP: each is filled its own way. Group parts come from the grid while online
    /// and from what was last seen offline; force asks the grid again.
    private async Task LoadVirtualAsync(PaneControl pane, InvFolder f, bool force = false)
    {
        // The kinds are tried in this order and the first match wins; each returns, so a folder is
        // filled by only one of them.
        var box = ContentsSpace.BoxOf(f);
        if (box != null)
        {
            await LoadContentsAsync(pane, box);
            return;
        }

        var open = HudSpace.OpenOf(f);
        if (open != null)
        {
            await LoadHudAsync(pane, open);
            return;
        }

        var search = SearchesSpace.SearchOf(f);
        // A saved search needs a pane avatar to run as; without one it falls through to the group
        // check, where PartOf returns null and nothing happens.
        if (search != null && _paneAvatar.GetValueOrDefault(pane) is { } viewer)
        {
            await RunSearchAsync(pane, viewer, search, f);
            return;
        }

        var part = GroupsSpace.PartOf(f);
        if (part == null)
        {
            return;
        }

        // A group's members and roles are pulled from the grid when someone opens them, while their
        // session is up (and only once, unless asked again)
        var av = _paneAvatar.GetValueOrDefault(pane);
        // Matches only an avatar that exists and is offline; a pane with no avatar falls through
        // to the session check below and returns there.
        if (av is { Online: false })
        {
            // Offline: what the grid last said about them, never these (empty) folders presented as fact
            if (!av.Groups.NeedsLoad(f))
            {
                return;
            }
            // FillFromCache is false when nothing was ever seen online for this folder; then the
            // folder stays empty and the status says why, for the three kinds that come from the
            // grid.
            if (av.Groups.FillFromCache(f))
            {
                RefreshAvatar(av);
                SetStatus(part.GroupName + ": " + f.Name + ", as last seen online.");
            }
            else if (part.Kind is GroupPartKind.Members or GroupPartKind.Roles or GroupPartKind.Notices)
            {
                SetStatus(part.GroupName + "'s " + f.Name.ToLowerInvariant() + " haven't been loaded yet: open them once while online.");
            }
            return;
        }

        // Besides needing a live session, this also covers a logged-in avatar whose session has
        // dropped, which the offline branch above doesn't catch.
        if (av?.Session is not { Online: true } session)
        {
            return;
        }

        if (force)
        {
            // Forget clears the loaded mark, so NeedsLoad below is true and the grid is asked
            // again even for a folder already filled.
            av.Groups.Forget(f); // pulls them again rather than showing what was already there
        }
        if (!av.Groups.NeedsLoad(f))
        {
            return;
        }
        // Marked loaded before the first await, so a second open of the same folder while the
        // request is out finds nothing to load. Every failure path below must call Forget, or the
        // folder stays marked and is never asked for again until Ctrl+R.
        av.Groups.MarkLoaded(f); // before awaiting, so a second open during the request doesn't start another
        // Uses only the first word of the folder name, so a folder named e.g. "Members (12)" reads
        // as "members" in the status.
        SetStatus($"Asking the grid for {part.GroupName}'s {f.Name.Split(' ')[0].ToLowerInvariant()}…");

        switch (part.Kind)
        {
            case GroupPartKind.Members:
                var members = await session.GroupMembersAsync(part.GroupId, CancellationToken.None);
                if (members == null)
                {
                    // Forget undoes the early MarkLoaded, so the next open (or Ctrl+R) asks the
                    // grid again instead of leaving the folder empty.
                    av.Groups.Forget(f);
                    SetStatus("The grid didn't send the member list (try again: Ctrl+R).");
                    return;
                }
                // Member ids arrive without names; a second request resolves them before the
                // folder is filled, so a large group waits on both.
                SetStatus($"Looking up {members.Count:N0} names…");
                var names = await session.NamesAsync(members.Keys, CancellationToken.None);
                av.Groups.FillMembers(f, part, members, names, true);
                break;

            case GroupPartKind.Roles:
                var roles = await session.GroupRolesAsync(part.GroupId, CancellationToken.None);
                if (roles == null)
                {
                    av.Groups.Forget(f);
                    SetStatus("The grid didn't send the roles (try again: Ctrl+R).");
                    return;
                }
                av.Groups.FillRoles(f, part, roles, true);
                break;

            case GroupPartKind.Notices:
                var notices = await session.GroupNoticesAsync(part.GroupId, CancellationToken.None);
                if (notices == null)
                {
                    av.Groups.Forget(f);
                    SetStatus("The grid didn't send the notices (try again: Ctrl+R).");
                    return;
                }
                av.Groups.FillNotices(f, part, notices, true);
                break;
        }

        RefreshAvatar(av);
        SetStatus(part.GroupName + ": " + f.Name + ".");
    }

    /// Sends a group a notice, reviewed first in a dialog, with an item attached where there is one.
    private async Task ComposeNoticeAsync(Avatar av, GroupPart part, InvItem? attachment)
    {
        if (av.Session is not { Online: true } session)
        {
            return;
        }

        var dialog = new ComposeNoticeDialog(part.GroupName, attachment?.Name);
        if (!await dialog.ShowAsync(this))
        {
            // Focus goes back to the active pane on both outcomes, because the dialog took it.
            _active.Focus();
            return;
        }
        _active.Focus();

        // UUID.Zero stands for "no attachment" when no item was picked.
        session.SendGroupNotice(part.GroupId, dialog.Subject, dialog.Message, attachment?.Id ?? UUID.Zero);
        SetStatus("Notice sent to " + part.GroupName
            + (attachment != null ? ", with \"" + attachment.Name + "\"." : "."));

        // The grid lists the new notice a beat later: the notices folder is loaded again in both panes
        var pastFolder = av.Groups.NoticesOf(part.GroupId);
        if (pastFolder != null)
        {
            // The grid lists a new notice only after a delay, so reloading at once would show the
            // old list. 2500 ms is a fixed wait and the new notice may still be missing.
            await Task.Delay(2500);
            // Both panes are reloaded with force. The first reload forgets and refills the folder;
            // the second pane then asks the grid again too, because force clears the mark every
            // time.
            foreach (var pane in new[] { _left, _right })
            {
                await LoadVirtualAsync(pane, pastFolder, force: true);
            }
        }
    }

    /// Friendships found ended (at login, or just now): they go to the panel's Former friends, and the
    /// toast says so.
    private void FriendsEnded(Avatar av, List<string> names, bool atLogin)
    {
        // An empty name is shown as "(name unknown)", so the count and the joined list still match
        // the input one for one.
        var shown = names.Select(n => n.Length > 0 ? n : "(name unknown)").ToList();
        var subject = shown.Count == 1 ? shown[0] + " is no longer your friend" : $"{shown.Count} people are no longer your friends";
        // The avatar's name is added only when more than one avatar is online, since only then
        // could the toast be about someone else's friend.
        var who = _avatars.Count(a => a.Online) > 1 ? " (of " + NameOf(av) + ")" : "";
        var detail = (shown.Count > 1 ? string.Join(", ", shown) + "\n" : "")
            + (atLogin ? "Found at login: ended since you were last here, by them or by you in another viewer."
                       : "The friendship was just ended.")
            + " Listed under Friends → Former friends.";

        // Long-lived, with a button that shows them
        _toasts.Show(subject + who, detail, "Show", () => ShowFormerFriends(av), 60);
        SetStatus(subject + who + ".");
        WindowFlash.Flash(this); // a dropped friendship is not a quiet fact
    }

    /// Puts "Former friends" in the panel that's showing that avatar (the active one otherwise).
    private void ShowFormerFriends(Avatar av)
    {
        // Prefers the active pane, then the other one, if either already shows this avatar. If
        // neither does, the active pane is used even though it shows another avatar.
        var pane = _paneAvatar.GetValueOrDefault(_active) == av ? _active
            : _paneAvatar.GetValueOrDefault(Other) == av ? Other : _active;
        pane.Navigate(av.Friends.FormerFolder);
    }

    /// Writes somebody an IM that's waiting out the avatar being offline (the avatar's Outbox keeps it and
    /// sends it at the next login).
    private async Task WriteOfflineImAsync(Avatar av, FriendTag friend)
    {
        var text = await InputDialog.Ask(this, "IM to " + friend.Name, "Sent when you next log in as " + NameOf(av) + ":", "", false);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // Only the trimmed text is queued. Empty or whitespace-only input, or a cancel (null),
        // queues nothing.
        av.Outbox.Add(friend.Id, friend.Name, text.Trim());
        RefreshAvatar(av);
        SetStatus("In the Outbox: sent to " + friend.Name + " at your next login.");
    }

    /// The textures in the avatar's own inventory, to pick a profile picture from.
    private static List<(string Name, string Path, UUID AssetId)> TexturesOf(Avatar av)
    {
        // The model is locked for the whole query, so its folders can't change while they are
        // enumerated and paths are built.
        lock (av.Model)
        {
            return av.Model.Folders.Values
                .Where(f => !f.IsLibrary)
                .SelectMany(f => f.Items
                    .Where(i => i.Type is "texture" or "snapshot" && i.AssetId != UUID.Zero)
                    .Select(i => (i.Name, av.Model.PathOf(f), i.AssetId)))
                .OrderBy(t => t.Item1, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// Makes a contact set (name null) or edits the one with that name.
    private async Task EditSetAsync(Avatar av, string? name)
    {
        var book = ContactBook.For(av.AgentId);
        var set = name == null ? null : book.Find(name);
        // The set being edited is left out of the names passed to the dialog, so keeping its own
        // name doesn't count as a clash.
        var dialog = new ContactSetDialog(set, book.Sets.Where(s => !ReferenceEquals(s, set)).Select(s => s.Name).ToList());
        if (!await dialog.ShowAsync(this))
        {
            _active.Focus();
            return;
        }
        _active.Focus();

        // A null set means either a new set was asked for, or the name was given but Find didn't
        // find it; both make a new set.
        if (set == null)
        {
            set = new ContactSet();
            book.Sets.Add(set);
        }
        set.Name = dialog.SetName;
        set.Color = dialog.Colour;
        set.Notices = dialog.Notices;
        book.Save(av.AgentId);
        SetStatus(name == null
            ? "Made the set " + set.Name + ". Add people: F5 from Friends in the other panel, or Ctrl+Shift+S on anyone."
            : "Saved " + set.Name + ".");
    }

    /// Deletes contact sets, asked first: the people in them stay friends.
    private async Task DeleteSetsAsync(Avatar av, List<string> names)
    {
        if (!await MessageDialog.Confirm(this, "Delete sets", "Delete " + string.Join(", ", names) + "? Only the set goes: nobody is unfriended."))
        {
            return;
        }
        var book = ContactBook.For(av.AgentId);
        // Sets are matched by exact name, so a name that is in the list but isn't a set removes
        // nothing.
        book.Sets.RemoveAll(s => names.Contains(s.Name));
        book.Save(av.AgentId);
        SetStatus("Deleted.");
    }

    /// Takes people out of their sets (asked first when deletes are confirmed).
    private async Task RemoveFromSetAsync(Avatar av, List<SetMember> members)
    {
        var what = members.Count == 1 ? members[0].Person.Name + " out of " + members[0].Set : $"{members.Count} people out of their sets";
        if (Prefs.ConfirmDelete && !await MessageDialog.Confirm(this, "Out of the set", "Take " + what + "? Only the set changes."))
        {
            return;
        }
        var book = ContactBook.For(av.AgentId);
        foreach (var m in members)
        {
            // A set deleted meanwhile comes back as null from Find, and that member is skipped.
            book.Find(m.Set)?.Members.Remove(m.Person.Id.ToString());
        }
        book.Save(av.AgentId);
        SetStatus("Done.");
    }

    /// Adds people to a set, making it if there's none by that name; their names are remembered with them.
    private void AddToSet(Avatar av, string setName, List<(UUID Id, string Name)> people)
    {
        var book = ContactBook.For(av.AgentId);
        var set = book.Find(setName);
        if (set == null)
        {
            // A new set gets the trimmed name, but Find above was called with the untrimmed one; a
            // name with spaces around it never finds that set again and makes another each time.
            set = new ContactSet { Name = setName.Trim() };
            book.Sets.Add(set);
        }

        var added = 0;
        var addedName = "";
        foreach (var (id, name) in people)
        {
            // Ids are always added, but an empty name doesn't overwrite a name already remembered
            // for that id.
            if (name.Length > 0)
            {
                book.Names[id.ToString()] = name;
            }
            // Members are kept once each. Someone already in the set doesn't count as added, so
            // added can be 0 and the status says "Already in".
            if (!set.Members.Contains(id.ToString()))
            {
                set.Members.Add(id.ToString());
                added++;
                // Only read when added is 1, so it then holds the one person who was added.
                addedName = name;
            }
        }
        book.Save(av.AgentId);
        SetStatus(added != 0
            ? $"Added {(added == 1 ? addedName : $"{added} people")} to {set.Name}."
            : "Already in " + set.Name + ".");
    }

    /// Ctrl+Shift+S: the marked people (or the one under the cursor) into a set picked in a dialog.
    private async Task AddToSetAsync()
    {
        if (Cur is not { } av)
        {
            return;
        }
        var people = People.In(_active.MarkedOrCurrent());
        if (people.Count == 0)
        {
            SetStatus("Ctrl+Shift+S works on people: friends, group members, grid search's people, someone blocked.");
            return;
        }

        var book = ContactBook.For(av.AgentId);
        // With exactly one person, their shown name (which may be a nickname) is used when there
        // is a session, and the legacy name otherwise.
        var who = people.Count != 1
            ? $"{people.Count} people"
            : av.Session?.Shown(people[0].Item1, people[0].Item2) ?? people[0].Item2;
        var dialog = new AddToSetDialog(who, book.Sets.Select(s => s.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList());
        // OK closes the dialog even with no name given; then nothing is added.
        if (!await dialog.ShowAsync(this) || dialog.SetName.Length == 0)
        {
            _active.Focus();
            return;
        }
        _active.Focus();
        AddToSet(av, dialog.SetName, people);
    }

    /// Ctrl+Shift+N: a nickname for the person under the cursor.
    private async Task NicknameAsync()
    {
        if (Cur is not { } av || _active.Current is not { } entry || People.Of(entry) is not { } person)
        {
            SetStatus("Ctrl+Shift+N works on people: friends, set members, group members, grid search's people.");
            return;
        }
        await NicknameAsync(av, person.Item1, person.Item2);
    }

    private async Task NicknameAsync(Avatar av, UUID id, string legacy)
    {
        var book = ContactBook.For(av.AgentId);
        var real = SlSession.RealName(id, legacy);
        var nick = await InputDialog.Ask(this, "Nickname",
            "Shown in place of " + real + " wherever names are shown (logs keep the real name). Empty: none.",
            book.Nickname(id) ?? "", false);
        _active.Focus();
        // Null means the dialog was cancelled, which leaves the nickname as it was; an empty or
        // blank answer removes it.
        if (nick == null)
        {
            return;
        }

        if (nick.Trim().Length == 0)
        {
            book.Nicknames.Remove(id.ToString());
        }
        else
        {
            book.Nicknames[id.ToString()] = nick.Trim();
        }
        // The legacy name is stored only when known, so an empty one never overwrites a stored
        // name.
        if (legacy.Length > 0)
        {
            book.Names[id.ToString()] = legacy;
        }
        book.Save(av.AgentId);
        SetStatus(nick.Trim().Length == 0 ? real + ": no nickname." : real + " shows as " + nick.Trim() + ".");
    }

    /// Brings in Firestorm's contact sets and nicknames for this avatar, asked first; Firestorm's file stays as it is.
    private async Task ImportSetsAsync()
    {
        if (Cur is not { } av)
        {
            return;
        }
        var name = av.Session?.AvatarName ?? NameOf(av);
        var file = ContactBook.FirestormFile(name);
        if (file == null)
        {
            await MessageDialog.Show(this, "Import contact sets", "Firestorm has no contact sets for " + name + " on this computer.");
            return;
        }
        if (!await MessageDialog.Confirm(this, "Import contact sets",
                $"Bring in {name}'s contact sets and nicknames from Firestorm?\n\n{file}\n\nSets with a name already here get the newcomers added; nicknames you have here stay. Firestorm's file isn't changed."))
        {
            return;
        }

        var book = ContactBook.For(av.AgentId);
        try
        {
            var (sets, places, nicknames) = book.ImportFirestorm(file);
            book.Save(av.AgentId);
            SetStatus($"Imported from Firestorm: {sets} set(s), {places} place(s) in sets, {nicknames} nickname(s). They're in Friends/Contact sets.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            await MessageDialog.Show(this, "Import contact sets", "Couldn't read Firestorm's file: " + e.Message);
        }
    }

    private async Task MyProfileAsync()
    {
        // Needs the session object online, not just an avatar, since the profile is fetched with
        // the session's agent id.
        if (Cur is not { Session: { Online: true } s } av)
        {
            SetStatus("Your profile needs this panel's avatar online (F2 logs in).");
            return;
        }
        await ShowProfileAsync(av, s.AgentId, s.AvatarName);
    }

    /// <summary>Someone's profile in a window, with what can be done about them: IM, teleports, pay,
    /// outfit and friendship; your own with editing and picks.</summary>
    private async Task ShowProfileAsync(Avatar av, UUID id, string name, List<(string, string)>? extra = null)
    {
        if (av.Session is not { Online: true } s)
        {
            SetStatus("Profiles need you online.");
            return;
        }
        var scope = new ProfileScope { owner = this, av = av, id = id, name = name, extra = extra, s = s, shown = s.Shown(id, name) };
        SetStatus("Asking for " + scope.shown + "'s profile…");
        var p = await s.ProfileAsync(id, CancellationToken.None);
        if (p == null)
        {
            SetStatus("The grid didn't send " + scope.shown + "'s profile.");
            return;
        }
        SetStatus("");
        bool own = id == s.AgentId;
        var actions = new List<(string, Action)>();
        if (own) actions.Add(("Edit profile…", scope.EditOwn));
        else
        {
            actions.Add(("IM", scope.Im));
            actions.Add(("Offer teleport", scope.OfferTeleport));
            actions.Add(("Request teleport", scope.RequestTeleport));
            actions.Add(("Pay…", scope.Pay));
            // What someone wears can only be asked while they are in this region.
            if (s.NearbyAvatars().Any(scope.IsHere)) actions.Add(("Outfit", scope.ShowOutfit));
            actions.Add(s.IsFriend(id) ? ("End friendship", scope.EndFriendship) : ("Offer friendship", scope.OfferFriendship));
        }
        scope.w = new ProfileWindow(p, extra ?? new(), PictureAsync, scope.LoadPick, scope.Teleport, scope.OpenLink, actions,
            own ? scope.EditPickAsync : null, own ? scope.DeletePickAsync : null);
        scope.w.Closed += scope.OnClosed;
        scope.w.Show(this);

        // A picture is decoded off the UI thread; one that can't be had stays blank.
        async Task<Avalonia.Media.Imaging.Bitmap?> PictureAsync(UUID texture) =>
            await FetchTextureAsync(texture, CancellationToken.None) is { } data
            && await Task.Run(new TextureDecode { data = data }.Decode) is { } picture
                ? TextureViewWindow.ToBitmap(picture) : null;
    }

    /// "Edit profile…": your own profile, fetched, edited in a dialog and saved.
    private async Task<bool> EditProfileAsync(Avatar av, Avalonia.Controls.Window? owner = null)
    {
        if (av.Session is not { Online: true } s)
        {
            SetStatus("Editing your profile needs you online.");
            return false;
        }

        SetStatus("Asking for your profile…");
        var current = await s.ProfileAsync(s.AgentId, CancellationToken.None);
        if (current == null)
        {
            SetStatus("The grid didn't send your profile.");
            return false;
        }
        SetStatus("");

        var dialog = new EditProfileDialog(current, TexturesOf(av));
        if (!await dialog.ShowAsync(owner ?? this))
        {
            return false;
        }
        // Result can be null even after the dialog is accepted; that case is treated as cancelled.
        if (dialog.Result is not { } edit)
        {
            return false;
        }

        SetStatus("Saving your profile…");
        var problem = await s.UpdateProfileAsync(edit, CancellationToken.None);
        SetStatus(problem == null ? "Profile saved." : "Profile: " + problem + ".");
        // Returns true even when the grid reports a problem, because the dialog was accepted; the
        // problem text is in the status line only.
        return true;
    }

    /// Pays somebody, reviewed first in a dialog.
    private async Task PayAsync(Avatar av, UUID who, string name, int amount = 0, string reason = "")
    {
        if (av.Session is not { Online: true } s)
        {
            SetStatus("Paying needs you online.");
            return;
        }

        // RLV can forbid paying: the payment stops before it's sent
        var denied = s.Rlv.CheckPay(who);
        if (denied != null)
        {
            SetStatus("Not paid: " + denied + " (RLV).");
            return;
        }

        var dialog = new PayDialog(s.AvatarName, name, s.Balance, s.BalanceKnown, amount, reason);
        if (!await dialog.ShowAsync(this))
        {
            SetStatus("Not paid.");
            return;
        }

        SetStatus($"Paying {name} {MoneyText.Format(dialog.Amount)}…");
        var t = await s.PayAsync(who, dialog.Amount, dialog.Reason);
        // A null result means no reply came, so whether the money moved is unknown. That's why the
        // status asks to check the balance rather than retry.
        if (t == null)
        {
            SetStatus("No answer from the grid about paying " + name + "; check your balance (the status line) before trying again.");
            return;
        }
        if (!t.Success)
        {
            await MessageDialog.Show(this, "Not paid",
                t.GridText.Length > 0 ? t.GridText : "The grid refused the payment to " + name + ".");
            return;
        }

        SetStatus($"Paid {name} {MoneyText.Format(dialog.Amount)}. Balance {MoneyText.Format(t.BalanceAfter)}.");
    }

    /// Every payment: the status line keeps what the grid said, and money arriving is announced.
    private void OnMoney(Avatar av, SlSession s, MoneyTransaction t)
    {
        UpdateStatus();
        // A zero amount updates the status but plays no sound; the two branches below also skip
        // it.
        if (t.Amount != 0)
        {
            Sound(av, t.Amount > 0 ? SoundEvent.MoneyIn : SoundEvent.MoneyOut);
        }

        var who = t.OtherName.Length > 0 ? t.OtherName : "someone";
        if (t.Amount > 0)
        {
            var viewer = _avatars.Count(a => a.Online) > 1 ? " (to " + s.AvatarName + ")" : "";
            // A paid-to avatar isn't always in front of anybody: a toast makes sure it's seen
            if (Prefs.Notifications != "quiet")
            {
                _toasts.Show($"+{MoneyText.Format(t.Amount)} from {who}{viewer}",
                    (t.What.Length > 0 ? t.What + " · " : "") + t.Kind + " · balance "
                    + MoneyText.Format(t.BalanceAfter), null, null, 25);
                WindowFlash.Flash(this);
            }
            SetStatus($"{s.AvatarName} received {MoneyText.Format(t.Amount)} from {who} ({t.Kind}).");
        }
        else if (t.Amount < 0)
        {
            SetStatus($"{s.AvatarName}: {MoneyText.Format(t.Amount)} to {who} ({t.Kind}"
                + (t.What.Length > 0 ? ": " + t.What : "") + $"). Balance {MoneyText.Format(t.BalanceAfter)}.");
        }
    }
}
