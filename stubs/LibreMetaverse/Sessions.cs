// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>Group chat and conference sessions: who is in them, and their messages.</summary>
internal static class Sessions
{
    /// <summary>Session id to the avatars in it; a group's session has the group's id.</summary>
    static readonly Dictionary<UUID, HashSet<UUID>> Members = new();
    /// <summary>Group sessions' members who left, so a later message no longer reaches them.</summary>
    static readonly Dictionary<UUID, HashSet<UUID>> Left = new();
    /// <summary>Conferences' names: the starter's name, as a grid names them.</summary>
    static readonly Dictionary<UUID, string> Conferences = new();

    /// <summary>Join a group's chat: members only; the others in it hear of the newcomer.</summary>
    public static void JoinGroup(GridClient client, UUID group)
    {
        var world = World.Current;
        var me = client.Self.AgentID;
        WGroup? g;
        lock (world.Gate)
        {
            g = world.Group(group);
            if (g is null || client.Network.Me?.Groups.Any(m => m.Id == group) != true)
            {
                client.Self.RaiseGroupChatJoined(new GroupChatJoinedEventArgs(group, g?.Name ?? "", group, false));
                return;
            }
            if (Left.TryGetValue(group, out var gone)) gone.Remove(me);
            Add(group, me);
        }
        Roster(group, g.Name, group, client);
        foreach (var other in Others(group, me)) other.Self.RaiseMemberAdded(group, me);
    }

    public static void Leave(GridClient client, UUID session)
    {
        var me = client.Self.AgentID;
        lock (World.Current.Gate)
        {
            if (!Members.TryGetValue(session, out var set) || !set.Remove(me)) return;
            if (!Left.TryGetValue(session, out var gone)) Left[session] = gone = new();
            gone.Add(me);
        }
        client.Self.GroupChatSessions.TryRemove(session, out _);
        foreach (var other in Others(session, me))
        {
            other.Self.RaiseMemberLeft(session, me);
            if (other.Self.GroupChatSessions.TryGetValue(session, out var list)) lock (list) list.RemoveAll(m => m.AvatarKey == me);
        }
    }

    /// <summary>A conference: a new session with the starter and the people asked; it answers with the real session id.</summary>
    public static void StartConference(GridClient client, List<UUID> participants, UUID tmpSession)
    {
        var session = UUID.Random();
        lock (World.Current.Gate)
        {
            foreach (var who in participants.Append(client.Self.AgentID)) Add(session, who);
            Conferences[session] = client.Self.Name;
        }
        Roster(session, "", tmpSession, client);
    }

    /// <summary>
    /// A session message: to every other member of a known session (for a group, every online
    /// member who has not left its chat). False for a session the grid does not know.
    /// </summary>
    public static bool Send(GridClient client, InstantMessage im)
    {
        var world = World.Current;
        var session = im.IMSessionID;
        var me = client.Self.AgentID;
        List<UUID> to;
        string name = "";
        bool group = false;
        lock (world.Gate)
        {
            if (world.Group(session) is { } g)
            {
                if (client.Network.Me?.Groups.Any(m => m.Id == session) != true) return true;
                name = g.Name;
                group = true;
                Left.TryGetValue(session, out var gone);
                foreach (var r in world.Residents.Where(r => r.Groups.Any(m => m.Id == session)))
                    if (world.Online.ContainsKey(r.Id) && gone?.Contains(r.Id) != true) Add(session, r.Id);
                Add(session, me);
            }
            else if (!Members.TryGetValue(session, out var known) || !known.Contains(me)) return false;
            else name = Conferences.GetValueOrDefault(session, "");
            to = Members[session].Where(id => id != me).ToList();
        }
        foreach (var id in to)
        {
            var copy = im;
            copy.ToAgentID = id;
            copy.IMSessionID = session;
            copy.GroupIM = group;
            // A line carries the group's or the conference's name, as the grid sends it, so a newcomer can title
            // the chat and one session stays one chat whoever speaks.
            copy.BinaryBucket = [.. System.Text.Encoding.UTF8.GetBytes(name), 0];
            if (world.OnlineClient(id) is { } other)
            {
                if (!other.Self.GroupChatSessions.ContainsKey(session)) Roster(session, name, session, other, raise: false);
                other.Self.Receive(copy);
            }
            else if (!group) AgentManager.Deliver(copy);   // a conference line is kept for one who is away
        }
        return true;
    }

    static void Add(UUID session, UUID who)
    {
        if (!Members.TryGetValue(session, out var set)) Members[session] = set = new();
        set.Add(who);
    }

    /// <summary>Set a client's roster of the session, and tell it the join succeeded.</summary>
    static void Roster(UUID session, string name, UUID tmp, GridClient client, bool raise = true)
    {
        List<ChatSessionMember> list;
        lock (World.Current.Gate) list = Members[session].Select(id => new ChatSessionMember { AvatarKey = id }).ToList();
        client.Self.GroupChatSessions[session] = list;
        if (raise) client.Self.RaiseGroupChatJoined(new GroupChatJoinedEventArgs(session, name, tmp, true));
    }

    static List<GridClient> Others(UUID session, UUID me)
    {
        var world = World.Current;
        lock (world.Gate)
            return Members.TryGetValue(session, out var set)
                ? set.Where(id => id != me).Select(id => world.Online.GetValueOrDefault(id)).OfType<GridClient>().ToList()
                : new();
    }
}
