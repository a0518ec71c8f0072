// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>Groups: the avatar's own, profiles, members, roles, titles, notices, joining.</summary>
public partial class GroupManager
{
    private readonly GridClient Client;
    public GroupManager(GridClient client) => Client = client;

    public event EventHandler<CurrentGroupsEventArgs>? CurrentGroups;
    public event EventHandler<GroupNamesEventArgs>? GroupNamesReply;
    public event EventHandler<GroupProfileEventArgs>? GroupProfile;
    public event EventHandler<GroupMembersReplyEventArgs>? GroupMembersReply;
    public event EventHandler<GroupRolesDataReplyEventArgs>? GroupRoleDataReply;
    public event EventHandler<GroupTitlesReplyEventArgs>? GroupTitlesReply;
    public event EventHandler<GroupNoticesListReplyEventArgs>? GroupNoticesListReply;
    public event EventHandler<GroupOperationEventArgs>? GroupJoinedReply;

    /// <summary>A resident's powers in a group: those of every role they are in, the Everyone role (zero id) included.</summary>
    static GroupPowers PowersOf(WGroup g, UUID who) => (GroupPowers)g.Roles
        .Where(r => r.Id == UUID.Zero || r.Members.Contains(who)).Aggregate(0UL, (p, r) => p | r.Powers);

    static string TitleOf(WGroup g, WMembership m) => g.Roles.FirstOrDefault(r => r.Id == m.Role)?.Title
        ?? g.Roles.FirstOrDefault(r => r.Id == UUID.Zero)?.Title ?? "";

    Group ToGroup(WGroup g, WMembership? m)
    {
        var world = World.Current;
        var me = Client.Self.AgentID;
        return new Group
        {
            ID = g.Id, Name = g.Name, Charter = g.Charter, OpenEnrollment = g.OpenEnrollment, MembershipFee = g.Fee,
            FounderID = g.Founder, OwnerRole = g.Roles.FirstOrDefault(r => r.Owner)?.Id ?? UUID.Zero, ShowInList = true,
            Powers = m is null ? GroupPowers.None : PowersOf(g, me), AcceptNotices = m?.AcceptNotices ?? false,
            ListInProfile = m?.ListInProfile ?? false, MemberTitle = m is null ? "" : TitleOf(g, m),
            GroupMembershipCount = world.Residents.Count(r => r.Groups.Any(x => x.Id == g.Id)), GroupRolesCount = g.Roles.Count,
        };
    }

    /// <summary>The avatar's groups from the world.</summary>
    public void RequestCurrentGroups()
    {
        var world = World.Current;
        if (Client.Network.Me is not { } me) return;
        var groups = new Dictionary<UUID, Group>();
        lock (world.Gate)
            foreach (var m in me.Groups)
                if (world.Group(m.Id) is { } g) groups[g.Id] = ToGroup(g, m);
        World.Raise(Client, () => CurrentGroups?.Invoke(this, new CurrentGroupsEventArgs(groups)));
    }

    public void RequestGroupName(UUID groupID) => RequestGroupNames([groupID]);

    public void RequestGroupNames(List<UUID> groupIDs)
    {
        var world = World.Current;
        var names = new Dictionary<UUID, string>();
        lock (world.Gate)
            foreach (var id in groupIDs)
                if (world.Group(id) is { } g) names[id] = g.Name;
        if (names.Count > 0) World.Raise(Client, () => GroupNamesReply?.Invoke(this, new GroupNamesEventArgs(names)));
    }

    public void RequestGroupProfile(UUID group)
    {
        var world = World.Current;
        Group profile;
        lock (world.Gate)
        {
            if (world.Group(group) is not { } g) return;
            profile = ToGroup(g, Client.Network.Me?.Groups.FirstOrDefault(m => m.Id == group));
        }
        World.Raise(Client, () => GroupProfile?.Invoke(this, new GroupProfileEventArgs(profile)));
    }

    public UUID RequestGroupMembers(UUID group)
    {
        var request = UUID.Random();
        var world = World.Current;
        var members = new Dictionary<UUID, GroupMember>();
        lock (world.Gate)
        {
            if (world.Group(group) is not { } g) return request;
            foreach (var r in world.Residents)
                if (r.Groups.FirstOrDefault(m => m.Id == group) is { } m)
                    members[r.Id] = new GroupMember(r.Id)
                    {
                        Title = TitleOf(g, m), Powers = PowersOf(g, r.Id), OnlineStatus = world.Online.ContainsKey(r.Id) ? "Online" : "Offline",
                        IsOwner = g.Roles.Any(x => x.Owner && x.Members.Contains(r.Id)),
                    };
        }
        World.Raise(Client, () => GroupMembersReply?.Invoke(this, new GroupMembersReplyEventArgs(request, group, members)));
        return request;
    }

    public UUID RequestGroupRoles(UUID group)
    {
        var request = UUID.Random();
        var world = World.Current;
        var roles = new Dictionary<UUID, GroupRole>();
        lock (world.Gate)
        {
            if (world.Group(group) is not { } g) return request;
            var count = world.Residents.Count(r => r.Groups.Any(m => m.Id == group));
            foreach (var r in g.Roles)
                roles[r.Id] = new GroupRole
                {
                    GroupID = group, ID = r.Id, Name = r.Name, Title = r.Title, Description = r.Description, Powers = (GroupPowers)r.Powers,
                    Members = (uint)(r.Id == UUID.Zero ? count : r.Members.Count),
                };
        }
        World.Raise(Client, () => GroupRoleDataReply?.Invoke(this, new GroupRolesDataReplyEventArgs(request, group, roles)));
        return request;
    }

    /// <summary>The titles this avatar may wear in a group: one per role it is in, the worn one selected.</summary>
    public UUID RequestGroupTitles(UUID group)
    {
        var request = UUID.Random();
        var world = World.Current;
        var titles = new Dictionary<UUID, GroupTitle>();
        lock (world.Gate)
        {
            if (world.Group(group) is not { } g || Client.Network.Me?.Groups.FirstOrDefault(m => m.Id == group) is not { } mine) return request;
            foreach (var r in g.Roles.Where(r => r.Id == UUID.Zero || r.Members.Contains(Client.Self.AgentID)))
                titles[r.Id] = new GroupTitle { GroupID = group, RoleID = r.Id, Title = r.Title, Selected = r.Id == mine.Role };
        }
        World.Raise(Client, () => GroupTitlesReply?.Invoke(this, new GroupTitlesReplyEventArgs(request, group, titles)));
        return request;
    }

    public void RequestGroupNoticesList(UUID group)
    {
        var world = World.Current;
        var list = new List<GroupNoticesListEntry>();
        lock (world.Gate)
        {
            if (world.Group(group) is not { } g) return;
            foreach (var n in g.Notices.OrderByDescending(n => n.Time))
                list.Add(new GroupNoticesListEntry
                {
                    NoticeID = n.Id, Timestamp = (uint)n.Time, FromName = world.Resident(n.From)?.Name ?? "", Subject = n.Subject,
                    HasAttachment = n.Attachment != null, AssetType = n.Attachment?.AssetType ?? AssetType.Unknown,
                });
        }
        World.Raise(Client, () => GroupNoticesListReply?.Invoke(this, new GroupNoticesListReplyEventArgs(group, list)));
    }

    /// <summary>A notice, sent to this avatar as a GroupNoticeRequested IM.</summary>
    public void RequestGroupNotice(UUID noticeID)
    {
        var world = World.Current;
        InstantMessage im;
        lock (world.Gate)
        {
            var g = world.Groups.FirstOrDefault(x => x.Notices.Any(n => n.Id == noticeID));
            if (g is null) return;
            im = NoticeIM(world, g, g.Notices.First(n => n.Id == noticeID), InstantMessageDialog.GroupNoticeRequested, Client.Self.AgentID);
        }
        Client.Self.Receive(im);
    }

    /// <summary>A notice as an IM: "subject|message", the bucket holding the attachment flag and type, the group and the item's name.</summary>
    static InstantMessage NoticeIM(World world, WGroup g, WNotice n, InstantMessageDialog dialog, UUID to)
    {
        var bucket = new List<byte> { (byte)(n.Attachment != null ? 1 : 0), (byte)(sbyte)(n.Attachment?.AssetType ?? AssetType.Unknown) };
        bucket.AddRange(g.Id.GetBytes());
        bucket.AddRange(System.Text.Encoding.UTF8.GetBytes(n.Attachment?.Name ?? ""));
        bucket.Add(0);
        return new InstantMessage
        {
            FromAgentID = n.From, FromAgentName = world.Resident(n.From)?.Name ?? "", ToAgentID = to, IMSessionID = n.Id,
            Dialog = dialog, GroupIM = false, Timestamp = DateTimeOffset.FromUnixTimeSeconds(n.Time).UtcDateTime,
            Message = n.Subject + "|" + n.Message, Offline = InstantMessageOnline.Online, BinaryBucket = bucket.ToArray(),
        };
    }

    /// <summary>Send a notice: kept in the group's list, and sent to every member who takes notices.</summary>
    public void SendGroupNotice(UUID group, GroupNotice notice)
    {
        var world = World.Current;
        var to = new List<InstantMessage>();
        lock (world.Gate)
        {
            if (world.Group(group) is not { } g || Client.Network.Me is not { } me) return;
            // The library sends a notice to the grid without checking powers itself. This stub
            // drops the notice when the sender lacks SendNotices, and raises no event and stores
            // nothing.
            if (!PowersOf(g, me.Id).HasFlag(GroupPowers.SendNotices)) return;
            var n = new WNotice
            {
                Id = UUID.Random(), From = me.Id, Subject = notice.Subject, Message = notice.Message,
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Attachment = notice.AttachmentID == UUID.Zero ? null : me.Inventory?.AllItems().FirstOrDefault(i => i.Id == notice.AttachmentID)?.Copy(),
            };
            g.Notices.Add(n);
            foreach (var r in world.Residents)
                if (r.Groups.FirstOrDefault(m => m.Id == group) is { AcceptNotices: true })
                    to.Add(NoticeIM(world, g, n, InstantMessageDialog.GroupNotice, r.Id));
        }
        foreach (var im in to) AgentManager.Deliver(im);
    }

    /// <summary>Join a group open to all; a fee is paid from the balance.</summary>
    public void RequestJoinGroup(UUID group)
    {
        WGroup? g;
        lock (World.Current.Gate) g = World.Current.Group(group);
        // The library leaves the decision to the grid. Here the answer is worked out at once from
        // the world: an unknown group, a group closed to enrollment or a fee the balance can't
        // cover gives Success false.
        var ok = g is { OpenEnrollment: true } && Join(group, UUID.Zero);
        World.Raise(Client, () => GroupJoinedReply?.Invoke(this, new GroupOperationEventArgs(group, ok)));
    }

    /// <summary>Become a member, in a role; a fee is paid to the group's founder. False when the fee can't be paid.</summary>
    internal bool Join(UUID group, UUID role)
    {
        var world = World.Current;
        if (Client.Network.Me is not { } me) return false;
        WGroup? g;
        lock (world.Gate)
        {
            g = world.Group(group);
            if (g is null) return false;
            if (me.Groups.Any(m => m.Id == group)) return true;
            if (g.Fee > me.Balance) return false;
        }
        if (g.Fee > 0 && !Client.Self.Pay(g.Founder, g.Fee, "Joining " + g.Name, MoneyTransactionType.GroupJoin, g.Name)) return false;
        lock (world.Gate)
        {
            me.Groups.Add(new WMembership { Id = group, Role = role });
            if (role != UUID.Zero && g.Roles.FirstOrDefault(r => r.Id == role) is { } r && !r.Members.Contains(me.Id)) r.Members.Add(me.Id);
        }
        RequestCurrentGroups();
        return true;
    }

    /// <summary>Leave a group; the avatar's groups are sent again.</summary>
    public void LeaveGroup(UUID groupID)
    {
        var world = World.Current;
        if (Client.Network.Me is not { } me) return;
        lock (world.Gate)
        {
            me.Groups.RemoveAll(m => m.Id == groupID);
            if (world.Group(groupID) is { } g) foreach (var r in g.Roles) r.Members.Remove(me.Id);
        }
        if (Client.Self.ActiveGroup == groupID) Client.Self.ActiveGroup = UUID.Zero;
        // The library raises GroupLeaveReply when the grid answers a leave. This stub has no such
        // event, and only sends CurrentGroups again through RequestCurrentGroups.
        RequestCurrentGroups();
    }

    /// <summary>Make a group the active one (zero for none): it shows as the avatar's tag.</summary>
    public void ActivateGroup(UUID groupID)
    {
        var world = World.Current;
        string name = "", title = "";
        var powers = GroupPowers.None;
        lock (world.Gate)
            if (world.Group(groupID) is { } g && Client.Network.Me?.Groups.FirstOrDefault(m => m.Id == groupID) is { } m)
            {
                name = g.Name; title = TitleOf(g, m); powers = PowersOf(g, Client.Self.AgentID);
            }
            else groupID = UUID.Zero;
        Client.Self.ActiveGroup = groupID;
        var e = new AgentDataReplyEventArgs(Client.Self.FirstName, Client.Self.LastName, groupID, title, powers, name);
        Client.Self.RaiseAgentData(e);
    }

    /// <summary>Wear the title of one of the avatar's roles in a group.</summary>
    public void ActivateTitle(UUID group, UUID role)
    {
        lock (World.Current.Gate)
            if (Client.Network.Me?.Groups.FirstOrDefault(m => m.Id == group) is { } m) m.Role = role;
        if (Client.Self.ActiveGroup == group) ActivateGroup(group);
    }

    public void SetGroupAcceptNotices(UUID groupID, bool acceptNotices, bool listInProfile)
    {
        lock (World.Current.Gate)
            if (Client.Network.Me?.Groups.FirstOrDefault(m => m.Id == groupID) is { } m)
            {
                m.AcceptNotices = acceptNotices;
                m.ListInProfile = listInProfile;
            }
    }

    /// <summary>Invite someone into the group, in the first role given (Everyone when none).</summary>
    public void Invite(UUID group, List<UUID> roles, UUID personkey)
    {
        WGroup? g;
        lock (World.Current.Gate) g = World.Current.Group(group);
        // Only the first role in the list is used, and an empty list means the Everyone role. The
        // library sends one invitation entry for each role given.
        if (g != null && Client.Network.Me != null && PowersOf(g, Client.Self.AgentID).HasFlag(GroupPowers.Invite))
            Offers.Invite(Client, personkey, g, roles.FirstOrDefault());
    }

    /// <summary>Change the group's charter, enrollment and fee (those who may change its identity).</summary>
    public void UpdateGroup(UUID id, Group group)
    {
        // Only the charter, enrollment and fee are kept here. The library also sends the insignia,
        // ShowInList, AllowPublish and MaturePublish from the Group, which this stub ignores.
        lock (World.Current.Gate)
            if (World.Current.Group(id) is { } g && PowersOf(g, Client.Self.AgentID).HasFlag(GroupPowers.ChangeIdentity))
            {
                g.Charter = group.Charter;
                g.OpenEnrollment = group.OpenEnrollment;
                g.Fee = group.MembershipFee;
            }
    }

    public void CreateRole(UUID group, GroupRole role)
    {
        lock (World.Current.Gate)
            if (World.Current.Group(group) is { } g && PowersOf(g, Client.Self.AgentID).HasFlag(GroupPowers.CreateRole))
                g.Roles.Add(new WRole
                {
                    Id = role.ID == UUID.Zero ? UUID.Random() : role.ID, Name = role.Name, Title = role.Title,
                    Description = role.Description, Powers = (ulong)role.Powers,
                });
    }

    public void DeleteRole(UUID group, UUID roleID)
    {
        lock (World.Current.Gate)
            if (World.Current.Group(group) is { } g && roleID != UUID.Zero && PowersOf(g, Client.Self.AgentID).HasFlag(GroupPowers.DeleteRole))
                g.Roles.RemoveAll(r => r.Id == roleID && !r.Owner);
    }

    public void UpdateRole(GroupRole role)
    {
        lock (World.Current.Gate)
            if (World.Current.Group(role.GroupID) is { } g && PowersOf(g, Client.Self.AgentID).HasFlag(GroupPowers.RoleProperties)
                && g.Roles.FirstOrDefault(r => r.Id == role.ID) is { } r)
            {
                r.Name = role.Name; r.Title = role.Title; r.Description = role.Description; r.Powers = (ulong)role.Powers;
            }
    }
}

/// <summary>A group, as a profile or as one of the avatar's groups.</summary>
public struct Group
{
    public UUID ID;
    public UUID InsigniaID;
    public UUID FounderID;
    public UUID OwnerRole;
    public string Name;
    public string Charter;
    public string MemberTitle;
    public bool OpenEnrollment;
    public bool ShowInList;
    public GroupPowers Powers;
    public bool AcceptNotices;
    public bool AllowPublish;
    public bool ListInProfile;
    public bool MaturePublish;
    public int MembershipFee;
    public int Money;
    public int Contribution;
    public int GroupMembershipCount;
    public int GroupRolesCount;

    public Group()
    {
        Name = ""; Charter = ""; MemberTitle = "";
    }

    public override string ToString() => Name;
}

public struct GroupMember
{
    public UUID ID;
    public int Contribution;
    public string OnlineStatus;
    public GroupPowers Powers;
    public string Title;
    public bool IsOwner;

    public GroupMember()
    {
        OnlineStatus = ""; Title = "";
    }

    public GroupMember(UUID id) : this() => ID = id;
}

public struct GroupRole
{
    public UUID GroupID;
    public UUID ID;
    public string Name;
    public string Title;
    public string Description;
    public GroupPowers Powers;
    public uint Members;

    public GroupRole()
    {
        Name = ""; Title = ""; Description = "";
    }

    public override string ToString() => Name;
}

public struct GroupTitle
{
    public UUID GroupID;
    public UUID RoleID;
    public string Title;
    public bool Selected;

    public GroupTitle()
    {
        Title = "";
    }

    public override string ToString() => Title;
}

public struct GroupNotice
{
    public string Subject;
    public string Message;
    public UUID AttachmentID;
    public UUID OwnerID;

    public GroupNotice()
    {
        Subject = ""; Message = "";
    }
}

public struct GroupNoticesListEntry
{
    public UUID NoticeID;
    public uint Timestamp;
    public string FromName;
    public string Subject;
    public bool HasAttachment;
    public AssetType AssetType;

    public GroupNoticesListEntry()
    {
        FromName = ""; Subject = "";
    }
}

public class CurrentGroupsEventArgs(Dictionary<UUID, Group> groups) : EventArgs
{
    public Dictionary<UUID, Group> Groups { get; } = groups;
}

public class GroupNamesEventArgs(Dictionary<UUID, string> groupNames) : EventArgs
{
    public Dictionary<UUID, string> GroupNames { get; } = groupNames;
}

public class GroupProfileEventArgs(Group group) : EventArgs
{
    public Group Group { get; } = group;
}

public class GroupMembersReplyEventArgs(UUID requestID, UUID groupID, Dictionary<UUID, GroupMember> members) : EventArgs
{
    public UUID RequestID { get; } = requestID;
    public UUID GroupID { get; } = groupID;
    public Dictionary<UUID, GroupMember> Members { get; } = members;
}

public class GroupRolesDataReplyEventArgs(UUID requestID, UUID groupID, Dictionary<UUID, GroupRole> roles) : EventArgs
{
    public UUID RequestID { get; } = requestID;
    public UUID GroupID { get; } = groupID;
    public Dictionary<UUID, GroupRole> Roles { get; } = roles;
}

public class GroupTitlesReplyEventArgs(UUID requestID, UUID groupID, Dictionary<UUID, GroupTitle> titles) : EventArgs
{
    public UUID RequestID { get; } = requestID;
    public UUID GroupID { get; } = groupID;
    public Dictionary<UUID, GroupTitle> Titles { get; } = titles;
}

public class GroupNoticesListReplyEventArgs(UUID groupID, List<GroupNoticesListEntry> notices) : EventArgs
{
    public UUID GroupID { get; } = groupID;
    public List<GroupNoticesListEntry> Notices { get; } = notices;
}

public class GroupOperationEventArgs(UUID groupID, bool success) : EventArgs
{
    public UUID GroupID { get; } = groupID;
    public bool Success { get; } = success;
}
