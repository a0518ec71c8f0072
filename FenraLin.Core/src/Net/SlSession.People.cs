using LibreMetaverse;
using FenraLin.Data;

namespace FenraLin.Net;

// ─── people: IMs and offers, the block list, friends, names, profiles and picks ──
public sealed partial class SlSession : IDisposable
{
    /// <summary>A group notice arrived (not one <see cref="ReadNoticeAsync"/> asked for).</summary>
    public event Action<GroupNoticeInfo>? GroupNoticeReceived;
    /// <summary>An object offers a web page to open.</summary>
    public event Action<WebLinkRequest>? WebLinkRequested;

    /// <summary>Every IM the grid hands us: typing notices, group notices, offers, and the lines
    /// for the log. Offline messages come through here as well.</summary>
    private void OnInstantMessage(object? sender, InstantMessageEventArgs e)
    {
        var im = e.IM;
        if (OnTypingIm(im)) return;
        // Nothing from a blocked sender shows, and an offer from them is declined.
        if (im.FromAgentID != AgentId && im.FromAgentID != UUID.Zero && IsBlocked(im.FromAgentID))
        {
            if (ToOffer(im) is { } refused) Answer(refused, false);
            return;
        }
        if (im.Dialog is InstantMessageDialog.GroupNotice or InstantMessageDialog.GroupNoticeRequested)
        {
            OnNotice(im);
            return;
        }
        if (ToOffer(im) is { } o)
        {
            ExpectedOffer? wanted = null;
            if (o.Kind == OfferKind.Inventory)
                lock (_expected)
                {
                    wanted = _expected.FirstOrDefault(x => x.From == o.FromId && x.Name == o.Message
                                                           && x.IsFolder == (o.AssetType == AssetType.Folder));
                    if (wanted != null) _expected.Remove(wanted);
                }
            // An offer someone waits for is taken into its folder without asking.
            if (wanted != null)
            {
                Answer(o, true, wanted.Folder);
                wanted.Accepted.TrySetResult(o.ItemId);
                return;
            }
            OfferReceived?.Invoke(o);
            return;
        }
        LogMessage(im);
    }

    // ─── the block list ────────────────────────────────────────────────────

    /// <summary>The block list, or the names of its groups, changed.</summary>
    public event Action? BlockedChanged;

    /// <summary>The grid's block list with our own changes since it last sent it.</summary>
    public List<MuteEntry> Blocked
    {
        get
        {
            lock (_blockOverlay)
                return Client.Self.MuteList.Values
                    .Where(m => !_unblockedNow.Contains(m.ID) && !_blockedNow.ContainsKey(m.ID))
                    .Concat(_blockedNow.Values).ToList();
        }
    }

    public bool IsBlocked(UUID id)
    {
        if (id == UUID.Zero) return false;
        lock (_blockOverlay)
        {
            if (_unblockedNow.Contains(id)) return false;
            if (_blockedNow.ContainsKey(id)) return true;
        }
        return Client.Self.MuteList.Values.Any(m => m.ID == id);
    }

    /// <summary>Whether an object's name is blocked (a by-name entry).</summary>
    public bool IsBlockedName(string name) =>
        name.Length > 0 && Blocked.Any(m => m.Type == MuteType.ByName && m.Name == name);

    /// <summary>Block a person, or an object by its name.</summary>
    public void Block(UUID id, string name, bool byName = false)
    {
        var type = byName ? MuteType.ByName : MuteType.Resident;
        Client.Self.UpdateMuteListEntry(type, id, name);
        // Shown as blocked at once; the grid's next list replaces the overlay.
        lock (_blockOverlay)
        {
            _unblockedNow.Remove(id);
            _blockedNow[id] = new MuteEntry { Type = type, ID = id, Name = name };
        }
        BlockedChanged?.Invoke();
    }

    public void Unblock(UUID id, string name)
    {
        Client.Self.RemoveMuteListEntry(id, name);
        lock (_blockOverlay)
        {
            _blockedNow.Remove(id);
            _unblockedNow.Add(id);
        }
        BlockedChanged?.Invoke();
    }

    /// <summary>The group a by-name block entry mutes the chat of: such an entry is named with
    /// the group's key. Null for any other name.</summary>
    public static UUID? GroupOfMuteName(string muteName) =>
        UUID.TryParse(muteName.Trim(), out var group) && group != UUID.Zero ? group : null;

    public bool IsGroupChatMuted(UUID group) =>
        Blocked.Any(m => m.Type == MuteType.ByName && GroupOfMuteName(m.Name) == group);

    /// <summary>Mute or unmute a group's chat on the grid's block list, so other viewers keep it too.</summary>
    public void MuteGroupChat(UUID group, bool mute)
    {
        if (mute == IsGroupChatMuted(group)) return;
        if (mute) Block(group, group.ToString(), byName: true);
        else Unblock(group, group.ToString());
    }

    // ─── friends ───────────────────────────────────────────────────────────

    public event Action? FriendsChanged;
    /// <summary>A friend came online (true) or went offline (false), with their name as the grid gave it.</summary>
    public event Action<UUID, string, bool>? FriendPresence;
    /// <summary>Someone ended their friendship with us.</summary>
    public event Action<UUID, string>? FriendshipEnded;

    public IEnumerable<FriendInfo> Friends => Client.Friends.FriendList.Values.ToList();

    public bool IsFriend(UUID id) => Client.Friends.FriendList.ContainsKey(id);

    void Presence(FriendInfo friend, bool online) => FriendPresence?.Invoke(friend.UUID, friend.Name ?? "", online);

    public void OfferFriendship(UUID who, string message) => Client.Friends.OfferFriendship(who, message);

    public void EndFriendship(UUID who)
    {
        Client.Friends.TerminateFriendship(who);
        // The grid tells only the other side, so our own list is said to have changed here.
        FriendsChanged?.Invoke();
    }

    /// <summary>What we let a friend do: see us online, find us on the map, edit our objects.
    /// Null for someone who isn't a friend.</summary>
    public (bool Online, bool Map, bool Modify)? RightsGiven(UUID friend) =>
        Client.Friends.FriendList.TryGetValue(friend, out var f)
            ? (f.CanSeeMeOnline, f.CanSeeMeOnMap, f.CanModifyMyObjects) : null;

    public void GiveRights(UUID friend, bool online, bool map, bool modify) =>
        Client.Friends.GrantRights(friend,
            (online ? FriendRights.CanSeeOnline : 0) | (map ? FriendRights.CanSeeOnMap : 0)
            | (modify ? FriendRights.CanModifyObjects : 0));

    /// <summary>An avatar by name, exactly ("First Last", "first.last", or a single name for a
    /// Resident); null when search finds nobody of that name.</summary>
    public async Task<UUID?> FindAvatarAsync(string name, CancellationToken ct = default)
    {
        var (first, last) = SplitName(name);
        if (first.Length == 0) return null;
        var want = Clean(first + " " + last);
        var found = await FindPeopleAsync(first + " " + last, ct).ConfigureAwait(false);
        var hit = found.FirstOrDefault(kv => string.Equals(Clean(kv.Value), want, StringComparison.OrdinalIgnoreCase));
        return hit.Key != UUID.Zero ? hit.Key : null;
    }

    // ─── names ─────────────────────────────────────────────────────────────

    /// <summary>Shown names may read differently now: display names arrived, or the style or a
    /// nickname changed.</summary>
    public static event Action? NamesChanged;

    public static void RaiseNamesChanged() => NamesChanged?.Invoke();

    /// <summary>Show "First Last" account names rather than the grid's user names.</summary>
    public static bool UseLegacyNames { get; set; }

    /// <summary>The name shown for someone: <see cref="RealName"/>.</summary>
    public static string ShowName(UUID id, string name) => RealName(id, name);

    /// <summary>A creator whose name we don't know yet.</summary>
    bool Unresolved(UUID id)
    {
        if (id == UUID.Zero) return false;
        lock (_names) return !_names.ContainsKey(id);
    }

    /// <summary>An inventory item's name as the library holds it, or a placeholder.</summary>
    string Name(UUID item) =>
        item != UUID.Zero && Client.Inventory.Store is { } store && store.TryGetValue(item, out var b) && b is { Name.Length: > 0 }
            ? b.Name : "an attachment";

    /// <summary>A group's name as far as this session knows it, or null.</summary>
    public string? GroupName(UUID group)
    {
        lock (_names) return _names.TryGetValue(group, out var name) ? name : null;
    }

    /// <summary>This avatar's contact book: nicknames, sets and notes.</summary>
    public ContactBook Data => ContactBook.For(AgentId);

    public void LeaveGroup(UUID group)
    {
        Client.Groups.LeaveGroup(group);
        lock (_names) _myGroups.Remove(group);
    }

    // ─── profiles and picks ────────────────────────────────────────────────

    /// <summary>Someone's profile: the properties, groups, interests and picks replies gathered
    /// for up to ten seconds. Null when the properties didn't come.</summary>
    public async Task<ProfileInfo?> ProfileAsync(UUID who, CancellationToken ct = default)
    {
        var props = new TaskCompletionSource<Avatar.AvatarProperties>(TaskCreationOptions.RunContinuationsAsynchronously);
        var groups = new TaskCompletionSource<List<AvatarGroup>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var interests = new TaskCompletionSource<Avatar.Interests>(TaskCreationOptions.RunContinuationsAsynchronously);
        var picks = new TaskCompletionSource<Dictionary<UUID, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnProps(object? s, AvatarPropertiesReplyEventArgs e) { if (e.AvatarID == who) props.TrySetResult(e.Properties); }
        void OnGroups(object? s, AvatarGroupsReplyEventArgs e) { if (e.AvatarID == who) groups.TrySetResult(e.Groups); }
        void OnInterests(object? s, AvatarInterestsReplyEventArgs e) { if (e.AvatarID == who) interests.TrySetResult(e.Interests); }
        void OnPicks(object? s, AvatarPicksReplyEventArgs e) { if (e.AvatarID == who) picks.TrySetResult(e.Picks); }
        var av = Client.Avatars;
        av.AvatarPropertiesReply += OnProps; av.AvatarGroupsReply += OnGroups;
        av.AvatarInterestsReply += OnInterests; av.AvatarPicksReply += OnPicks;
        try
        {
            av.RequestAvatarProperties(who);
            av.RequestAvatarPicks(who);
            // The properties are what a profile can't do without; the rest is waited for a
            // moment longer and left out when it doesn't come.
            if (await Task.WhenAny(props.Task, Task.Delay(10000, ct)).ConfigureAwait(false) != props.Task) return null;
            await Task.WhenAny(Task.WhenAll(groups.Task, interests.Task, picks.Task), Task.Delay(3000, ct)).ConfigureAwait(false);
        }
        finally
        {
            av.AvatarPropertiesReply -= OnProps; av.AvatarGroupsReply -= OnGroups;
            av.AvatarInterestsReply -= OnInterests; av.AvatarPicksReply -= OnPicks;
        }
        var p = props.Task.Result;
        var name = await NameAsync(who, ct: ct).ConfigureAwait(false) ?? who.ToString();
        var partner = p.Partner == UUID.Zero ? "" : await NameAsync(p.Partner, ct: ct).ConfigureAwait(false) ?? p.Partner.ToString();
        var i = interests.Task.IsCompletedSuccessfully ? interests.Task.Result : default;
        return new ProfileInfo(who, name, p.BornOn ?? "", partner, p.AboutText ?? "", p.FirstLifeText ?? "",
            groups.Task.IsCompletedSuccessfully ? groups.Task.Result.Select(g => g.GroupName).ToList() : [],
            picks.Task.IsCompletedSuccessfully ? picks.Task.Result.Select(kv => (kv.Key, kv.Value)).ToList() : [],
            p.ProfileImage)
        {
            FirstLifeImage = p.FirstLifeImage,
            Interests = new ProfileInterests(i.WantToMask, i.WantToText ?? "", i.SkillsMask, i.SkillsText ?? "", i.LanguagesText ?? ""),
            InSearch = p.AllowPublish,
        };
    }

    /// <summary>Write our own profile and read it back; null when it reads back as sent, else what
    /// differs.</summary>
    public async Task<string?> UpdateProfileAsync(ProfileEdit edit, CancellationToken ct = default)
    {
        if (!Online) return "log in first";
        Client.Self.UpdateProfile(new Avatar.AvatarProperties
        {
            AboutText = edit.About, FirstLifeText = edit.FirstLife,
            ProfileImage = edit.Image, FirstLifeImage = edit.FirstLifeImage, AllowPublish = edit.InSearch,
        });
        var i = edit.Interests;
        Client.Self.UpdateInterests(new Avatar.Interests
        {
            WantToMask = i.WantTo, WantToText = i.WantToText, SkillsMask = i.Skills,
            SkillsText = i.SkillsText, LanguagesText = i.Languages,
        });
        if (await ProfileAsync(AgentId, ct).ConfigureAwait(false) is not { } back) return "sent, but the grid didn't send it back";
        var differs = new (bool Same, string What)[]
        {
            (back.About == edit.About, "about"), (back.FirstLife == edit.FirstLife, "first life"),
            (back.Image == edit.Image, "picture"), (back.FirstLifeImage == edit.FirstLifeImage, "first life picture"),
            (back.InSearch == edit.InSearch, "in search"), (back.Interests == edit.Interests, "interests"),
        }.Where(f => !f.Same).Select(f => f.What).ToList();
        return differs.Count == 0 ? null : "sent, but it reads back with a different " + string.Join(", ", differs);
    }

    /// <summary>One of someone's picks, in full; null when the grid didn't send it within ten seconds.</summary>
    public async Task<PickInfo?> PickAsync(UUID who, UUID pick, CancellationToken ct = default)
    {
        var got = new TaskCompletionSource<ProfilePick>(TaskCreationOptions.RunContinuationsAsynchronously);
        void On(object? s, PickInfoReplyEventArgs e) { if (e.PickID == pick) got.TrySetResult(e.Pick); }
        Client.Avatars.PickInfoReply += On;
        try
        {
            Client.Avatars.RequestPickInfo(who, pick);
            if (await Task.WhenAny(got.Task, Task.Delay(10000, ct)).ConfigureAwait(false) != got.Task) return null;
        }
        finally { Client.Avatars.PickInfoReply -= On; }
        var p = got.Task.Result;
        var g = p.PosGlobal;
        return new PickInfo(p.PickID, p.Name ?? "", p.Desc ?? "",
            new Slurl(p.SimName ?? "", (float)(g.X % 256), (float)(g.Y % 256), (float)g.Z), p.OriginalName ?? "", p.SnapshotID)
        {
            PosGlobal = g, ParcelId = p.ParcelID, TopPick = p.TopPick,
        };
    }

    /// <summary>Save a pick: an existing one keeps its place, a new one (null) is of where we
    /// stand. Null once sent.</summary>
    public Task<string?> SavePickAsync(PickInfo? pick, string name, string description, UUID snapshot, CancellationToken ct = default)
    {
        if (!Online) return Task.FromResult<string?>("log in first");
        if (name.Trim().Length == 0) return Task.FromResult<string?>("a pick needs a name");
        // A new pick names no parcel: the grid finds it from the position.
        Client.Self.PickInfoUpdate(pick?.Id ?? UUID.Random(), pick?.TopPick ?? false, pick?.ParcelId ?? UUID.Zero, name.Trim(),
            pick?.PosGlobal ?? Client.Self.GlobalPosition, snapshot, description);
        return Task.FromResult<string?>(null);
    }

    public Task<string?> DeletePickAsync(UUID pick, CancellationToken ct = default)
    {
        if (!Online) return Task.FromResult<string?>("log in first");
        Client.Self.PickDelete(pick);
        return Task.FromResult<string?>(null);
    }
}
