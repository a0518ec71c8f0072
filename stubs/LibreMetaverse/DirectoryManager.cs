// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>Search: people, places and groups.</summary>
public partial class DirectoryManager
{
    /// <summary>
    /// People, place and group searches are answered from the world state under its Gate lock, with
    /// a fresh random query id and at most 100 matches from queryStart. LibreMetaverse instead
    /// sends a directory query to the grid and raises the reply events when the grid answers.
    /// </summary>
    public struct AgentSearchData
    {
        public bool Online;
        public string FirstName;
        public string LastName;
        public UUID AgentID;
    }

    public struct GroupSearchData
    {
        public UUID GroupID;
        public string GroupName;
        public int Members;
    }

    /// <summary>
    /// The place search in this stub never fills in Auction, so it stays false. LibreMetaverse sets
    /// it from the grid's reply.
    /// </summary>
    public struct DirectoryParcel
    {
        public UUID ID;
        public string Name;
        public bool ForSale;
        public bool Auction;
        public float Dwell;
    }

    private readonly GridClient Client;
    public DirectoryManager(GridClient client) => Client = client;

    public event EventHandler<DirPeopleReplyEventArgs>? DirPeopleReply;
    public event EventHandler<DirPlacesReplyEventArgs>? DirPlacesReply;
    public event EventHandler<DirGroupsReplyEventArgs>? DirGroupsReply;

    /// <summary>Whether every word of the search is in one of the texts.</summary>
    static bool Matches(string search, params string[] texts)
        => search.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => texts.Any(t => t.Contains(w, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Residents by name, a page of 100 from queryStart.</summary>
    public UUID StartPeopleSearch(string searchText, int queryStart)
    {
        var query = UUID.Random();
        var world = World.Current;
        List<AgentSearchData> found;
        lock (world.Gate)
            found = world.Residents.Where(r => Matches(searchText, r.Name, r.DisplayName)).Skip(queryStart).Take(100)
                .Select(r => new AgentSearchData { AgentID = r.Id, FirstName = r.First, LastName = r.Last, Online = world.Online.ContainsKey(r.Id) }).ToList();
        World.Raise(Client, () => DirPeopleReply?.Invoke(this, new DirPeopleReplyEventArgs(query, found)));
        return query;
    }

    /// <summary>Parcels shown in search whose name or description holds the text.</summary>
    public UUID StartDirPlacesSearch(string searchText, int queryStart)
    {
        var query = UUID.Random();
        var world = World.Current;
        List<DirectoryParcel> found;
        lock (world.Gate)
            found = world.Regions.SelectMany(r => r.Parcels)
                .Where(p => (p.Flags & (uint)ParcelFlags.ShowDirectory) != 0 && Matches(searchText, p.Name, p.Desc)).Skip(queryStart).Take(100)
                .Select(p => new DirectoryParcel { ID = p.Id, Name = p.Name, Dwell = p.Dwell, ForSale = (p.Flags & (uint)ParcelFlags.ForSale) != 0 }).ToList();
        World.Raise(Client, () => DirPlacesReply?.Invoke(this, new DirPlacesReplyEventArgs(query, found)));
        return query;
    }

    public UUID StartGroupSearch(string searchText, int queryStart)
    {
        var query = UUID.Random();
        var world = World.Current;
        List<GroupSearchData> found;
        lock (world.Gate)
            found = world.Groups.Where(g => Matches(searchText, g.Name)).Skip(queryStart).Take(100)
                .Select(g => new GroupSearchData { GroupID = g.Id, GroupName = g.Name, Members = world.Residents.Count(r => r.Groups.Any(m => m.Id == g.Id)) })
                .ToList();
        World.Raise(Client, () => DirGroupsReply?.Invoke(this, new DirGroupsReplyEventArgs(query, found)));
        return query;
    }
}

public class DirPeopleReplyEventArgs(UUID queryID, List<DirectoryManager.AgentSearchData> matchedPeople) : EventArgs
{
    public UUID QueryID { get; } = queryID;
    public List<DirectoryManager.AgentSearchData> MatchedPeople { get; } = matchedPeople;
}

public class DirPlacesReplyEventArgs(UUID queryID, List<DirectoryManager.DirectoryParcel> matchedParcels) : EventArgs
{
    public UUID QueryID { get; } = queryID;
    public List<DirectoryManager.DirectoryParcel> MatchedParcels { get; } = matchedParcels;
}

public class DirGroupsReplyEventArgs(UUID queryID, List<DirectoryManager.GroupSearchData> matchedGroups) : EventArgs
{
    public UUID QueryID { get; } = queryID;
    public List<DirectoryManager.GroupSearchData> MatchedGroups { get; } = matchedGroups;
}
