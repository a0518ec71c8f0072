using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// Your groups in <c>Settings</c>: a virtual <c>Groups</c> root with one folder per group, each
/// holding Info, Chat and Tag entries and Members, Roles and Notices folders. Everything fetched
/// is kept in <see cref="GroupCache"/>, so the folders open offline as well.
/// </summary>
internal sealed class GroupsSpace
{
    private readonly UUID _agent;
    private readonly GroupCache _cache;
    private const string ChatDesc = "Enter opens the group's chat · Ctrl+B mutes it";

    /// <summary>Whether a group's chat is muted; set by <see cref="MarkMuted"/>.</summary>
    private Func<UUID, bool>? _chatMuted;

    /// <summary>The virtual Groups root; one child folder per group.</summary>
    public InvFolder Folder { get; }

    public GroupsSpace(UUID agent)
    {
        _agent = agent;

        Folder = new InvFolder
        {
            Id = Mix(agent, 71, 0),
            ParentId = UUID.Zero,
            Name = "Groups",
            PreferredType = "virtual",
            IsVirtual = true
        };
        _cache = GroupCache.Load(agent);
        // Cached groups are redrawn with remember false, so loading the cache doesn't write it
        // straight back.
        if (_cache.Groups.Count > 0) SetGroups(_cache.Groups.Select(c => new Group
        {
            ID = UUID.Parse(c.Id), Name = c.Name,
            MemberTitle = c.Title, AcceptNotices = c.Notices, ListInProfile = c.InProfile
        }), remember: false);
        // The constructor always starts offline, even with nothing cached; SetGroups clears the
        // mark once the server answers.
        Offline(true);
    }

    /// <summary>Anything here yet, cached or fetched?</summary>
    public bool HasCache => Folder.Folders.Count > 0;
    /// <summary>Folders whose contents have been filled.</summary>
    private readonly HashSet<UUID> _loaded = [];

    /// <summary>
    /// The notice as the cache holds it: sender, date, subject, body and attachment name.
    /// Null when the cache holds no such notice.
    /// </summary>
    public GroupNoticeInfo? CachedNotice(UUID notice, UUID group, string groupName)
        => _cache.NoticeBodies.TryGetValue(notice.ToString(), out var b)
            ? new GroupNoticeInfo(group, groupName, UUID.Zero, b.From, b.Subject, b.Text, b.When,
                false, AssetType.Unknown, b.Attachment, UUID.Zero)
            : null;

    /// <summary>Remembers an opened notice in full so it opens the same offline.</summary>
    public void RememberNotice(UUID notice, GroupNoticeInfo n)
    {
        // Keyed by the notice id's string form, the same key CachedNotice looks up; a later open
        // of the same notice overwrites the entry.
        _cache.NoticeBodies[notice.ToString()] = new GroupCache.Body
        {
            Subject = n.Subject, Text = n.Body, From = n.FromName, When = n.When,
            Attachment = n.AttachmentName
        };
        _cache.Save(_agent);
    }

    /// <summary>
    /// A cached folder's records in place of the request. True when there was anything to show.
    /// </summary>
    public bool FillFromCache(InvFolder f)
    {
        // Only Members, Roles and Notices folders with a cache entry for their group are filled;
        // anything else, or a group never fetched, returns false and is left as it was.
        if (PartOf(f) is not GroupPart p) return false;
        var g = p.GroupId.ToString();
        switch (p.Kind)
        {
            case GroupPartKind.Members when _cache.Members.TryGetValue(g, out var m):
                // ToDictionary throws on a duplicate member id, so the cached roster must hold
                // each id once.
                FillMembers(f, p, m.ToDictionary(x => UUID.Parse(x.Id),
                    x => new GroupMember { ID = UUID.Parse(x.Id), Title = x.Title, OnlineStatus = x.Online, IsOwner = x.Owner }),
                    m.ToDictionary(x => UUID.Parse(x.Id), x => x.Name), remember: false);
                break;
            case GroupPartKind.Roles when _cache.Roles.TryGetValue(g, out var r):
                FillRoles(f, p, r.ToDictionary(x => UUID.Parse(x.Id),
                    x => new GroupRole { ID = UUID.Parse(x.Id), Name = x.Name, Title = x.Title,
                        Description = x.Description, Members = x.Members, Powers = (GroupPowers)x.Powers }),
                    remember: false);
                break;
            case GroupPartKind.Notices when _cache.Notices.TryGetValue(g, out var n):
                FillNotices(f, p, n.Select(x => new GroupNoticesListEntry
                {
                    NoticeID = UUID.Parse(x.Id), Timestamp = x.Time, FromName = x.From,
                    Subject = x.Subject, HasAttachment = x.Attachment
                }).ToList(), remember: false);
                break;
            default:
                return false;
        }
        // The suffix is added on every fill from cache, so the name is expected to be reset by the
        // next Fill call before this runs again.
        f.Name += " (offline)";
        MarkLoaded(f);
        return true;
    }

    /// <summary>An id mixed with a salt, and <paramref name="extra"/> into the low end so siblings
    /// made of the same id can't collide.</summary>
    public static UUID Mix(UUID id, byte salt, int extra = 0)
    {
        // Only bytes 0, 7, 14 and 15 change. For example, salt 65 XORs 65 into byte 0 and 255 into
        // byte 7, and extra 258 XORs 2 into byte 15 and 1 into byte 14. Extras past 65535 wrap
        // onto earlier ones.
        var x = id.GetBytes();
        x[0] ^= salt;
        x[7] ^= (byte)(salt * 31);
        x[15] ^= (byte)(extra & 0xFF);
        x[14] ^= (byte)(extra >> 8 & 0xFF);
        return new UUID(x, 0);
    }

    // Every group entry in this space carries its part in the tag, and the tag is how they are
    // told apart.
    public static GroupPart? PartOf(InvEntry e) => e.Tag as GroupPart;

    /// <summary>
    /// Rebuilds in place, so the Settings tree's node for this folder stays valid.
    /// </summary>
    public void SetGroups(IEnumerable<Group> groups, bool remember = true)
    {
        // Materialized once, because the groups are enumerated twice, once for the cache and once
        // to build.
        groups = groups.ToList();
        // What the server said is what the next session is drawn with.
        if (remember)
        {
            _cache.Groups = groups.Select(g => new GroupCache.Group
            {
                Id = g.ID.ToString(), Name = g.Name,
                Title = g.MemberTitle, Notices = g.AcceptNotices, InProfile = g.ListInProfile
            }).ToList();
            _cache.Save(_agent);
        }
        // Clearing _loaded along with the folders keeps stale ids of the old children from
        // counting as filled.
        Folder.Folders.Clear();
        _loaded.Clear();

        // Ordered by name with case ignored; the cache keeps the server's order.
        foreach (var g in groups.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var f = new InvFolder
            {
                Id = Mix(g.ID, 17, 0),
                ParentId = Folder.Id,
                Name = g.Name,
                PreferredType = "virtual",
                IsVirtual = true,
                // The group's own folder is tagged as the group itself (F8 leaves it).
                Tag = new GroupPart(GroupPartKind.Group, g.ID, g.Name, g)
            };
            f.Items.Add(One(GroupPartKind.Info, "Info", "Info",
                "charter, founder, enrollment, your title (F3)", 33));
            f.Items.Add(One(GroupPartKind.Chat, "Chat", "Chat", ChatDesc, 34));
            f.Items.Add(One(GroupPartKind.Activate, "Wear this group's tag", "Tag",
                "your title here: " + g.MemberTitle, 35));
            f.Folders.Add(Nav(GroupPartKind.Members, "Members", 49));
            f.Folders.Add(Nav(GroupPartKind.Roles, "Roles", 50));
            f.Folders.Add(Nav(GroupPartKind.Notices, "Notices", 51));
            Folder.Folders.Add(f);

            // Local functions capture g and f from this loop pass, so each entry's ParentId and
            // tag belong to its own group.
            InvItem One(GroupPartKind kind, string name, string type, string desc, byte salt) => new()
            {
                Id = Mix(g.ID, salt),
                ParentId = f.Id,
                Name = name,
                Type = type,
                Desc = desc,
                IsVirtual = true,
                Tag = new GroupPart(kind, g.ID, g.Name, g)
            };

            InvFolder Nav(GroupPartKind kind, string name, byte salt) => new()
            {
                Id = Mix(g.ID, salt),
                ParentId = f.Id,
                Name = name,
                PreferredType = "virtual",
                IsVirtual = true,
                Tag = new GroupPart(kind, g.ID, g.Name, g)
            };
        }
        // This is overwritten at once by Offline(false), which sets the same text and also clears
        // _loaded.
        Folder.Name = $"Groups ({Folder.Folders.Count})";
        Offline(false);
        // Rebuilding resets Chat names to plain "Chat", so the mute marking is applied again.
        ShowMuted();
    }

    /// <summary>
    /// Takes the check that says whether a group's chat is muted and marks every Chat entry by it.
    /// </summary>
    public void MarkMuted(Func<UUID, bool> chatMuted)
    {
        _chatMuted = chatMuted;
        ShowMuted();
    }

    /// <summary>
    /// Applies <see cref="_chatMuted"/> to every Chat entry in the tree; run when that's set
    /// (<see cref="MarkMuted"/>) and again when the groups are (re)built.
    /// </summary>
    private void ShowMuted()
    {
        // Until MarkMuted is called, Chat entries keep their plain name and description.
        if (_chatMuted == null) return;
        foreach (var folder in Folder.Folders)
            foreach (var item in folder.Items)
                if (PartOf(item) is { Kind: GroupPartKind.Chat } p)
                {
                    var muted = _chatMuted(p.GroupId);
                    item.Name = muted ? "Chat (muted)" : "Chat";
                    item.Desc = muted ? "muted for good · Ctrl+B unmutes" : ChatDesc;
                }
    }

    /// <summary>
    /// Whether this folder's contents still need fetching: reopening a filled one comes from memory.
    /// </summary>
    public bool NeedsLoad(InvFolder f) =>
        PartOf(f) is { Kind: GroupPartKind.Members or GroupPartKind.Roles or GroupPartKind.Notices }
        && !_loaded.Contains(f.Id);

    public void MarkLoaded(InvFolder f) => _loaded.Add(f.Id);
    public void Forget(InvFolder f) => _loaded.Remove(f.Id);

    /// <summary>
    /// Fills a Members folder with the roster.
    /// </summary>
    public void FillMembers(InvFolder f, GroupPart part, Dictionary<UUID, GroupMember> members,
        Dictionary<UUID, string> names, bool remember = true)
    {
        // The roster is kept per group so it opens offline.
        if (remember)
        {
            _cache.Members[part.GroupId.ToString()] = members.Values
                .Select(m => new GroupCache.Member
                {
                    Id = m.ID.ToString(), Name = names.GetValueOrDefault(m.ID, ""),
                    Title = m.Title, Online = m.OnlineStatus, Owner = m.IsOwner
                }).ToList();
            _cache.Save(_agent);
        }
        f.Items.Clear();
        // The row index goes into Mix, so rows in one folder get distinct ids even if two source
        // ids mixed alike.
        var i = 0;
        // Online members first, then by name.
        foreach (var m in members.Values
            .OrderByDescending(m => m.OnlineStatus == "Online")
            .ThenBy(m => names.GetValueOrDefault(m.ID, ""), StringComparer.OrdinalIgnoreCase))
        {
            // A member without a known name is shown by the first 8 characters of its id. Sorting
            // uses an empty name instead, so those members come first within their online group.
            var n = names.GetValueOrDefault(m.ID, m.ID.ToString()[..8]);
            f.Items.Add(new InvItem
            {
                Id = Mix(m.ID, 65, i++),
                ParentId = f.Id,
                Name = n,
                Type = m.IsOwner ? "Owner" : "Member",
                Desc = (m.Title.Length > 0 ? m.Title + " · " : "") +
                    (m.OnlineStatus.Length > 0 ? m.OnlineStatus : "?"),
                IsVirtual = true,
                Tag = part with { Kind = GroupPartKind.Member, Data = (m, n) }
            });
        }
        // N0 groups thousands, for example 1,234; roles and notices counts are shown unformatted.
        f.Name = $"Members ({members.Count:N0})";
        People.Rename(f);
    }

    /// <summary>
    /// Fills a Roles folder; the role with an empty name is shown as Everyone.
    /// </summary>
    public void FillRoles(InvFolder f, GroupPart part, Dictionary<UUID, GroupRole> roles, bool remember = true)
    {
        if (remember)
        {
            _cache.Roles[part.GroupId.ToString()] = roles.Values
                .Select(r => new GroupCache.Role
                {
                    Id = r.ID.ToString(), Name = r.Name, Title = r.Title,
                    Description = r.Description, Members = r.Members, Powers = (ulong)r.Powers
                }).ToList();
            _cache.Save(_agent);
        }
        f.Items.Clear();
        var i = 0;
        // The role with an empty name sorts first and is shown as Everyone.
        foreach (var r in roles.Values.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            f.Items.Add(new InvItem
            {
                Id = Mix(r.ID, 66, i++),
                ParentId = f.Id,
                Name = r.Name.Length > 0 ? r.Name : "Everyone",
                Type = "Role",
                Desc = $"title \"{r.Title}\" · {r.Members} member(s)",
                IsVirtual = true,
                Tag = part with { Kind = GroupPartKind.Role, Data = r }
            });
        f.Name = $"Roles ({roles.Count})";
    }

    public void FillNotices(InvFolder f, GroupPart part, List<GroupNoticesListEntry> notices,
        bool remember = true)
    {
        if (remember)
        {
            _cache.Notices[part.GroupId.ToString()] = notices
                .Select(n => new GroupCache.Notice
                {
                    Id = n.NoticeID.ToString(), Time = n.Timestamp, From = n.FromName,
                    Subject = n.Subject, Attachment = n.HasAttachment
                }).ToList();
            _cache.Save(_agent);
        }
        f.Items.Clear();
        var i = 0;
        // Newest first; Timestamp is read as Unix seconds, and CreatedAt narrows it to int.
        foreach (var n in notices.OrderByDescending(n => n.Timestamp))
        {
            var when = DateTimeOffset.FromUnixTimeSeconds(n.Timestamp).LocalDateTime;
            f.Items.Add(new InvItem
            {
                Id = Mix(n.NoticeID, 67, i++),
                ParentId = f.Id,
                Name = $"{n.Subject} · {n.FromName}",
                Type = n.HasAttachment ? "Notice+att" : "Notice",
                Desc = $"{when:yyyy-MM-dd HH:mm} · F3 reads it",
                CreatedAt = (int)n.Timestamp,
                IsVirtual = true,
                Tag = part with { Kind = GroupPartKind.Notice, Data = n }
            });
        }
        f.Name = $"Notices ({notices.Count})";
    }

    /// <summary>
    /// The Notices folder of one group, possibly not filled yet.
    /// </summary>
    public InvFolder? NoticesOf(UUID group) =>
        Folder.Folders.FirstOrDefault(f => PartOf(f)?.GroupId == group)
            ?.Folders.FirstOrDefault(f => PartOf(f)?.Kind == GroupPartKind.Notices);

    /// <summary>
    /// Does the same as Forget.
    /// </summary>
    public void Unload(InvFolder f) => _loaded.Remove(f.Id);

    /// <summary>Marks the root as offline or not.</summary>
    public void Offline(bool offline)
    {
        var n = $"Groups ({Folder.Folders.Count})";
        Folder.Name = offline ? n + " (offline)" : n;
        // Whatever was filled is fetched anew.
        _loaded.Clear();
    }
}
