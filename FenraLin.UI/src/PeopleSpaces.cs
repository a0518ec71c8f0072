using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;
using LibreMetaverse;

namespace FenraLin.UI;

/// <summary>
/// The friends list as a panel, ordered online first, with the friendship's three rights in the
/// description. Enter on a friend composes an IM (for the Outbox, sent at the next login, when
/// offline), F3 shows the profile and F5 offers a teleport. Former friends get their own folder,
/// kept in the FriendCache, and the user's contact sets sit above the friends.
/// </summary>
internal sealed class FriendsSpace
{
    private readonly UUID _agent;
    public FriendCache Cache { get; }
    /// <summary>The ids of the friends that were online at the last update.</summary>
    private System.Collections.Generic.HashSet<string>? _online;   // null until we know who is on

    /// <summary>The left column's list of people.</summary>
    public InvFolder Folder { get; }
    private readonly InvFolder _former;
    /// <summary>The folder of former friends, shown inside the friends list while it has any.</summary>
    public InvFolder FormerFolder => _former;
    /// <summary>Sets the user made, shown above the friends.</summary>
    public InvFolder SetsFolder { get; }

    public FriendsSpace(UUID agent)
    {
        _agent = agent;
        Folder = new InvFolder { Id = GroupsSpace.Mix(agent, 95), ParentId = UUID.Zero,
            Name = "Friends", PreferredType = "virtual", IsVirtual = true };
        _former = new InvFolder { Id = GroupsSpace.Mix(agent, 94), ParentId = Folder.Id,
            Name = "Former friends", PreferredType = "virtual", IsVirtual = true };
        SetsFolder = new InvFolder { Id = GroupsSpace.Mix(agent, 93), ParentId = Folder.Id,
            Name = "Contact sets", PreferredType = "virtual", IsVirtual = true };
        Cache = FriendCache.Load(agent);
        Fill(null);
    }

    public bool HasCache => Cache.Friends.Count > 0 || Cache.Former.Count > 0;

    /// <summary>The friendship behind a Friends-panel entry — the friends list proper or any set it sits
    /// in — or null when it is not one.</summary>
    public static FriendTag? FriendOf(InvEntry? e) =>
        e?.Tag is FriendTag tag ? tag
        : e?.Tag is SetMember member ? member.Person
        : null;

    /// <summary>The set membership an entry stands for, or null when it is not one.</summary>
    public static SetMember? MemberOf(InvEntry? e) => e?.Tag as SetMember;

    /// <summary>The name of the set an entry stands for, or null when it is not a set.</summary>
    public static string? SetOf(InvEntry? e) => (e?.Tag as SetTag)?.Name;

    /// <summary>Redraws the panel at the online state the last update left it.</summary>
    public void Refill() => Fill(_online);

    /// <summary>A fresh friends list from the simulator arrived; returns the formers it noticed.
    /// With atLogin the vanish is assumed rather than seen — see FriendCache.Update.</summary>
    /// <remarks>nameOf names a friend at the moment their rights came in, before this update saves anything
    /// — the cache must not answer for a person it cannot yet know.</remarks>
    public System.Collections.Generic.List<FriendCache.Ended> Set(System.Collections.Generic.IEnumerable<FriendInfo> friends,
        System.Func<UUID, string> nameOf, bool atLogin = false)
    {
        // A friend whose name came in empty is named through nameOf before Cache.Update and Save
        // run, so the name reflects what was known when the rights arrived; a null answer becomes
        // an empty name, shown later as "(looking up…)".
        var incoming = friends.Select(f => (f.UUID, f.Name.Length > 0 ? f.Name : nameOf(f.UUID) ?? "",
            f.IsOnline, f.CanSeeMeOnline, f.CanSeeMeOnMap, f.CanModifyMyObjects)).ToList();
        // The cache is updated and saved before the redraw, so the formers returned here are
        // already stored in the list Fill draws.
        var ended = Cache.Update(incoming, atLogin);
        Cache.Save(_agent);
        var online = incoming.Where(r => r.IsOnline).Select(r => r.UUID.ToString()).ToHashSet();
        Fill(online);
        return ended;
    }

    /// <summary>A friend's rights changed (we can no longer see their presence) or they stopped being
    /// our friend; returns the Former entry, and saves.</summary>
    public FriendCache.Ended Ended(UUID id, string name)
    {
        var ended = Cache.EndedNow(id, name);
        Cache.Save(_agent);
        Fill(_online);
        return ended;
    }

    /// <summary>The user cleared the formers list (F8 there) — the simulator is told separately.</summary>
    public void Forget(System.Collections.Generic.IEnumerable<UUID> ids)
    {
        var gone = ids.Select(i => i.ToString()).ToHashSet();
        Cache.Former.RemoveAll(e => gone.Contains(e.Id));
        Cache.Save(_agent);
        Fill(_online);
    }

    public void Offline() => Fill(null);

    private void Fill(System.Collections.Generic.HashSet<string>? online)
    {
        _online = online;
        Folder.Items.Clear();
        Folder.Folders.Clear();
        int idx = 0, onlineCount = 0;
        // Online friends come first, then by name ignoring case; with online null every friend
        // counts as offline and the order is by name alone.
        foreach (var f in Cache.Friends
                     .OrderByDescending(f => online?.Contains(f.Id) == true)
                     .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            // An entry whose id does not parse as a UUID is skipped, and it takes no index, so it
            // does not count toward the folder's total.
            if (!UUID.TryParse(f.Id, out var id)) continue;
            bool isOnline = online?.Contains(f.Id) == true;
            if (isOnline) onlineCount++;
            string name = f.Name.Length > 0 ? f.Name : "(looking up…)";
            var rights = new System.Collections.Generic.List<string>();
            if (f.SeesMeOnline) rights.Add("sees you online");
            if (f.FindsMeOnMap) rights.Add("finds you on the map");
            if (f.EditsMyObjects) rights.Add("can edit your objects");
            // "Last seen" is shown only when the friend is not known to be online, which includes
            // every friend when the presence state is unknown.
            string seen = online is null || !isOnline
                ? (f.LastOnline is { } l ? $"last seen online {l:yyyy-MM-dd HH:mm} · " : "")
                : "";
            // The per-friend index feeds the id mix so two entries get distinct ids; 97 keeps
            // friend ids apart from formers (98) and set members (99).
            Folder.Items.Add(new InvItem { Id = GroupsSpace.Mix(id, 97, idx++), ParentId = Folder.Id, Name = name,
                Type = online is null ? "Friend" : isOnline ? "Online" : "Offline",
                Desc = seen + (rights.Count > 0 ? string.Join(", ", rights) : "no rights given")
                       + (online is null ? " · Enter writes an IM for the Outbox, sent at your next login"
                                          : " · Enter IM, F3 profile, F5 offer teleport"),
                CreatedAt = f.LastOnline is { } lo ? (int)new DateTimeOffset(lo).ToUnixTimeSeconds() : 0,
                IsVirtual = true, Tag = new FriendTag(id, name, isOnline) });
        }

        _former.Items.Clear();
        idx = 0;
        foreach (var e in Cache.Former)
        {
            if (!UUID.TryParse(e.Id, out var id)) continue;
            // A former with no name shows the first eight characters of its id; this assumes the
            // stored id is at least eight long, which a parsed UUID string is.
            string name = e.Name.Length > 0 ? e.Name : e.Id[..8];
            _former.Items.Add(new InvItem { Id = GroupsSpace.Mix(id, 98, idx++), ParentId = _former.Id, Name = name,
                Type = "Former",
                Desc = e.WhileOnline ? $"ended {e.Noticed:yyyy-MM-dd HH:mm} while you were online · F3 profile, F8 forgets"
                    : $"gone at login {e.Noticed:yyyy-MM-dd HH:mm} (ended by them, or by you elsewhere) · F8 forgets",
                CreatedAt = (int)new DateTimeOffset(e.Noticed).ToUnixTimeSeconds(),
                IsVirtual = true, Tag = new FriendTag(id, name, false, true) });
        }

        FillSets(online);

        // Renaming happens before the former folder's count is appended, so the count suffix is
        // not part of what Rename sees.
        People.Rename(Folder);
        People.Rename(_former);
        // The former folder is attached only while it holds entries, so an empty one disappears
        // from the panel.
        if (_former.Items.Count > 0)
        {
            _former.Name = $"Former friends ({_former.Items.Count})";
            Folder.Folders.Add(_former);
        }
        // The user's own groupings of those friends sit above them in the panel.
        Folder.Folders.Insert(0, SetsFolder);

        int count = Folder.Items.Count;
        // With presence known the title reads online/total, e.g. "Friends (3/12)"; an empty list
        // keeps the bare name.
        Folder.Name = count == 0 ? "Friends"
            : online is null ? $"Friends ({count})"
            : $"Friends ({onlineCount}/{count})";
    }

    /// <summary>Fills the contact sets, one folder each, listing every member by name and presence (as in
    /// the friends list); a member who is no friend shows as a person, and a nickname and the other sets
    /// a member is in are in the description.</summary>
    private void FillSets(System.Collections.Generic.HashSet<string>? online)
    {
        var book = ContactBook.For(_agent);
        // ToDictionary throws on a duplicate id, so the cache is expected to hold each friend
        // once.
        var friends = Cache.Friends.ToDictionary(f => f.Id, f => f);
        SetsFolder.Folders.Clear();
        SetsFolder.Items.Clear();
        // Set folders count from 1: (agent, 92, 0) is the Searches folder.
        int setIdx = 0;
        foreach (var set in book.Sets.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            var folder = new InvFolder
            {
                Id = GroupsSpace.Mix(_agent, 92, ++setIdx), ParentId = SetsFolder.Id, PreferredType = "virtual",
                IsVirtual = true, Tag = new SetTag(set.Name),
            };
            int idx = 0, onlineCount = 0;
            foreach (var (id, cached, known, isOnline) in set.Members.Select(m =>
            {
                // A member missing from the friends list leaves f null; the name then falls back
                // to the contact book and the entry shows as "Person".
                friends.TryGetValue(m, out var f);
                return (m, name: f?.Name is { Length: > 0 } n ? n : book.Names.GetValueOrDefault(m, ""), known: f is not null,
                    online: online?.Contains(m) == true);
            }).OrderByDescending(p => p.online).ThenBy(p => p.name, StringComparer.OrdinalIgnoreCase))
            {
                if (!UUID.TryParse(id, out var uuid)) continue;
                if (isOnline) onlineCount++;
                string name = cached.Length > 0 ? cached : id[..8];
                var others = book.SetsOf(uuid).Where(s => !ReferenceEquals(s, set)).Select(s => s.Name).ToList();
                // setIdx was already incremented for this folder, so set n uses n*1000 plus the
                // member index, e.g. the third member of the second set mixes 2002; distinct ids
                // hold only while a set has fewer than 1000 members.
                folder.Items.Add(new InvItem { Id = GroupsSpace.Mix(uuid, 99, setIdx * 1000 + idx++), ParentId = folder.Id, Name = name,
                    Type = !known ? "Person" : online is null ? "Friend" : isOnline ? "Online" : "Offline",
                    Desc = (book.Nickname(uuid) is not null ? $"nickname for {SlSession.RealName(uuid, name)} · " : "")
                        + (others.Count > 0 ? $"also in {string.Join(", ", others)} · " : "")
                        + "Enter IM, F3 profile, F5 offer teleport, F4 nickname, F8 out of the set",
                    IsVirtual = true, Tag = new SetMember(set.Name, new FriendTag(uuid, name, isOnline)) });
            }
            int count = folder.Items.Count;
            // The online count is shown only when some member is online, e.g. "Close (2/5)";
            // otherwise just the total, "Close (5)".
            folder.Name = online is null || onlineCount == 0 ? $"{set.Name} ({count})" : $"{set.Name} ({onlineCount}/{count})";
            SetsFolder.Folders.Add(folder);
        }
        SetsFolder.Name = book.Sets.Count == 0 ? "Contact sets" : $"Contact sets ({book.Sets.Count})";
    }
}

/// <summary>
/// The gestures the agent has switched on, as a panel of their own. Enter on one runs it, F3 shows
/// its steps, and F8 switches the gesture off.
/// </summary>
internal sealed class GesturesSpace
{
    public InvFolder Folder { get; }
    public GesturesSpace(UUID agent) => Folder = new InvFolder
    {
        Id = GroupsSpace.Mix(agent, 110), ParentId = UUID.Zero, Name = "Gestures",
        PreferredType = "virtual", IsVirtual = true,
    };

    public static GestureInfo? GestureOf(InvEntry? e) => e?.Tag as GestureInfo;

    public void Set(SlSession s, InventoryModel model)
    {
        Folder.Items.Clear();
        var gestures = new System.Collections.Generic.List<GestureInfo>();
        // The model is locked while reading its items; a gesture whose item is not in the model is
        // named by the first eight characters of its item id.
        lock (model) foreach (var (itemId, assetId) in s.ActiveGestures)
            gestures.Add(new GestureInfo(itemId, assetId,
                model.Items.TryGetValue(itemId, out var it) ? it.Name : itemId.ToString()[..8], s.KnownGesture(assetId)));
        int index = 0;
        foreach (var g in gestures.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
            Folder.Items.Add(new InvItem
            {
                Id = GroupsSpace.Mix(g.ItemId, 111, index++), ParentId = Folder.Id, Name = g.Name,
                Type = "gesture",
                Desc = (g.Trigger.Length > 0 ? "trigger " + g.Trigger : g.Asset is null ? "steps not read yet" : "no trigger")
                     + " · Enter runs it, F3 its steps, F8 switches it off",
                IsVirtual = true, Tag = g,
            });
        Folder.Name = gestures.Count > 0 ? $"Gestures ({gestures.Count} active)" : "Gestures";
    }
}

/// <summary>What a friend's entry carries: who, whether online at the last update, and whether the
/// friendship has ended (a former friend, kept in the FriendCache).</summary>
internal sealed record FriendTag(UUID Id, string Name, bool Online, bool Former = false);

/// <summary>What a contact set's member entry carries: the set and the person in it.</summary>
internal sealed record SetMember(string Set, FriendTag Person);

/// <summary>What a contact set's folder carries: the set's name.</summary>
internal sealed record SetTag(string Name);
