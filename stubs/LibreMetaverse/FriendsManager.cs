// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>The avatar's friends: presence, rights, offers and their answers.</summary>
public partial class FriendsManager
{
    private readonly GridClient Client;
    public FriendsManager(GridClient client) => Client = client;

    public event EventHandler<FriendInfoEventArgs>? FriendOnline;
    public event EventHandler<FriendInfoEventArgs>? FriendOffline;
    public event EventHandler<FriendInfoEventArgs>? FriendRightsUpdate;
    public event EventHandler<FriendNamesEventArgs>? FriendNames;
    public event EventHandler<FriendshipResponseEventArgs>? FriendshipResponse;
    public event EventHandler<FriendshipTerminatedEventArgs>? FriendshipTerminated;
    public event EventHandler<FriendsReadyEventArgs>? friendsListReady;

    /// <summary>The avatar's friends, by id.</summary>
    public System.Collections.Concurrent.ConcurrentDictionary<UUID, FriendInfo> FriendList = new();

    /// <summary>At login: the friends list from the world, and the online friends told both ways.</summary>
    internal void Arrived()
    {
        var world = World.Current;
        var me = Client.Network.Me!;
        var online = new List<(FriendInfo Info, GridClient? Them)>();
        lock (world.Gate)
        {
            FriendList.Clear();
            foreach (var f in me.Friends)
                if (world.Resident(f.Id) is { } r)
                {
                    var info = Info(me, r);
                    FriendList[r.Id] = info;
                    world.Online.TryGetValue(r.Id, out var them);
                    info.IsOnline = them != null && info.CanSeeThemOnline;
                    online.Add((info, them));
                }
        }
        var names = FriendList.Values.ToDictionary(f => f.UUID, f => f.Name);
        var count = FriendList.Count;
        World.Raise(Client, () =>
        {
            friendsListReady?.Invoke(this, new FriendsReadyEventArgs(count));
            FriendNames?.Invoke(this, new FriendNamesEventArgs(names));
        });
        foreach (var (info, them) in online)
        {
            if (them is null) continue;
            if (info.IsOnline) World.Raise(Client, () => FriendOnline?.Invoke(this, new FriendInfoEventArgs(info)));
            them.Friends.Presence(me.Id, true);
        }
    }

    /// <summary>At logout: online friends who may see it are told this avatar went offline.</summary>
    internal void Left(WResident me)
    {
        foreach (var f in me.Friends)
            World.Current.OnlineClient(f.Id)?.Friends.Presence(me.Id, false);
        FriendList.Clear();
    }

    /// <summary>A friend came online or went offline: raised here when they let this avatar see it.</summary>
    void Presence(UUID friend, bool online)
    {
        if (!FriendList.TryGetValue(friend, out var info) || !info.CanSeeThemOnline) return;
        info.IsOnline = online;
        World.Raise(Client, () =>
        {
            if (online) FriendOnline?.Invoke(this, new FriendInfoEventArgs(info));
            else FriendOffline?.Invoke(this, new FriendInfoEventArgs(info));
        });
    }

    /// <summary>The friendship of me with r as my side sees it: what I give them, and what they give me.</summary>
    static FriendInfo Info(WResident me, WResident r)
    {
        var gives = me.Friends.FirstOrDefault(f => f.Id == r.Id)?.Gives ?? 0;
        var has = r.Friends.FirstOrDefault(f => f.Id == me.Id)?.Gives ?? 0;
        return new FriendInfo(r.Id, (FriendRights)gives, (FriendRights)has) { Name = r.Name };
    }

    /// <summary>Offer friendship: the other avatar gets a FriendshipOffered IM.</summary>
    public void OfferFriendship(UUID agentID, string message = "Would you be my friend?")
        => Client.Self.InstantMessage(Client.Self.Name, agentID, message, UUID.Random(), InstantMessageDialog.FriendshipOffered,
                                      InstantMessageOnline.Offline, Client.Self.SimPosition, UUID.Zero, []);

    /// <summary>Accept an offer: both become friends (seeing each other online), and the one who offered hears the answer.</summary>
    public void AcceptFriendship(UUID fromAgentID, UUID imSessionID)
    {
        var world = World.Current;
        if (Client.Network.Me is not { } me) return;
        WResident? them;
        lock (world.Gate)
        {
            them = world.Resident(fromAgentID);
            if (them is null) return;
            if (me.Friends.All(f => f.Id != them.Id)) me.Friends.Add(new WFriend { Id = them.Id, Gives = (int)FriendRights.CanSeeOnline });
            if (them.Friends.All(f => f.Id != me.Id)) them.Friends.Add(new WFriend { Id = me.Id, Gives = (int)FriendRights.CanSeeOnline });
            FriendList[them.Id] = Info(me, them);
        }
        var other = world.OnlineClient(them.Id);
        FriendList[them.Id].IsOnline = other != null;
        World.Raise(Client, () => FriendNames?.Invoke(this, new FriendNamesEventArgs(new() { [them.Id] = them.Name })));
        other?.Friends.Answered(me, true);
    }

    public void DeclineFriendship(UUID fromAgentID, UUID imSessionID)
    {
        if (Client.Network.Me is { } me) World.Current.OnlineClient(fromAgentID)?.Friends.Answered(me, false);
    }

    /// <summary>The answer to this avatar's offer.</summary>
    void Answered(WResident who, bool accepted)
    {
        if (accepted && Client.Network.Me is { } me)
        {
            lock (World.Current.Gate) FriendList[who.Id] = Info(me, who);
            FriendList[who.Id].IsOnline = true;
        }
        World.Raise(Client, () => FriendshipResponse?.Invoke(this, new FriendshipResponseEventArgs(who.Id, who.Name, accepted)));
    }

    /// <summary>End a friendship: both sides lose it and both hear FriendshipTerminated.</summary>
    public void TerminateFriendship(UUID agentID)
    {
        var world = World.Current;
        if (Client.Network.Me is not { } me) return;
        WResident? them;
        lock (world.Gate)
        {
            them = world.Resident(agentID);
            if (them is null) return;
            me.Friends.RemoveAll(f => f.Id == agentID);
            them.Friends.RemoveAll(f => f.Id == me.Id);
        }
        FriendList.TryRemove(agentID, out _);
        World.Raise(Client, () => FriendshipTerminated?.Invoke(this, new FriendshipTerminatedEventArgs(them.Id, them.Name)));
        if (world.OnlineClient(agentID) is { } other)
        {
            other.Friends.FriendList.TryRemove(me.Id, out _);
            World.Raise(other, () => other.Friends.FriendshipTerminated?.Invoke(other.Friends, new FriendshipTerminatedEventArgs(me.Id, me.Name)));
        }
    }

    /// <summary>Change what a friend may do; the friend hears FriendRightsUpdate.</summary>
    public void GrantRights(UUID friendID, FriendRights rights)
    {
        var world = World.Current;
        if (Client.Network.Me is not { } me) return;
        lock (world.Gate)
        {
            if (me.Friends.FirstOrDefault(f => f.Id == friendID) is not { } f || world.Resident(friendID) is not { } them) return;
            f.Gives = (int)rights;
            // What the granter sees of the friend doesn't change with what it gives.
            var online = FriendList.TryGetValue(friendID, out var was) && was.IsOnline;
            FriendList[friendID] = Info(me, them);
            FriendList[friendID].IsOnline = online;
        }
        var mine = FriendList[friendID];
        World.Raise(Client, () => FriendRightsUpdate?.Invoke(this, new FriendInfoEventArgs(mine)));
        if (world.OnlineClient(friendID) is { } other)
        {
            FriendInfo theirs;
            lock (world.Gate) theirs = other.Friends.FriendList[me.Id] = Info(world.Resident(friendID)!, me);
            // The granter is online, but the friend sees that only while allowed to.
            theirs.IsOnline = theirs.CanSeeThemOnline;
            World.Raise(other, () => other.Friends.FriendRightsUpdate?.Invoke(other.Friends, new FriendInfoEventArgs(theirs)));
        }
    }
}

/// <summary>One friend and the rights given each way.</summary>
public class FriendInfo
{
    public FriendInfo(UUID id, FriendRights theirRights, FriendRights myRights)
    {
        UUID = id; TheirFriendRights = theirRights; MyFriendRights = myRights;
    }

    public UUID UUID { get; }
    public string Name { get; set; } = "";
    public bool IsOnline { get; set; }
    public FriendRights TheirFriendRights { get; set; }
    public FriendRights MyFriendRights { get; set; }
    public bool CanSeeMeOnline => (TheirFriendRights & FriendRights.CanSeeOnline) != 0;
    public bool CanSeeMeOnMap => (TheirFriendRights & FriendRights.CanSeeOnMap) != 0;
    public bool CanModifyMyObjects => (TheirFriendRights & FriendRights.CanModifyObjects) != 0;
    public bool CanSeeThemOnline => (MyFriendRights & FriendRights.CanSeeOnline) != 0;
    public bool CanSeeThemOnMap => (MyFriendRights & FriendRights.CanSeeOnMap) != 0;
    public bool CanModifyTheirObjects => (MyFriendRights & FriendRights.CanModifyObjects) != 0;
}

public class FriendInfoEventArgs(FriendInfo friend) : EventArgs
{
    public FriendInfo Friend { get; } = friend;
}

public class FriendNamesEventArgs(Dictionary<UUID, string> names) : EventArgs
{
    public Dictionary<UUID, string> Names { get; } = names;
}

public class FriendshipResponseEventArgs(UUID agentID, string name, bool accepted) : EventArgs
{
    public UUID AgentID { get; } = agentID;
    public string AgentName { get; } = name;
    public bool Accepted { get; } = accepted;
}

public class FriendshipTerminatedEventArgs(UUID agentID, string name) : EventArgs
{
    public UUID AgentID { get; } = agentID;
    public string AgentName { get; } = name;
}

public class FriendsReadyEventArgs(int count) : EventArgs
{
    public int Count { get; } = count;
}
