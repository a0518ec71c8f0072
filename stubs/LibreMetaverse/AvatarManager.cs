// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>Other avatars: names, display names, name search, animations.</summary>
public partial class AvatarManager
{
    /// <summary>
    /// Every call here is answered from the shared world state, read under its Gate lock, and
    /// replies are raised through World.Raise. LibreMetaverse instead sends a request to the grid
    /// and raises these events when the grid's answer arrives.
    /// </summary>
    private readonly GridClient Client;
    public AvatarManager(GridClient client) => Client = client;

    public event EventHandler<UUIDNameReplyEventArgs>? UUIDNameReply;
    public event EventHandler<AvatarPickerReplyEventArgs>? AvatarPickerReply;
    public event EventHandler<DisplayNameUpdateEventArgs>? DisplayNameUpdate;
    public event EventHandler<AvatarAnimationEventArgs>? AvatarAnimation;

    internal void RaiseAnimation(AvatarAnimationEventArgs e) => World.Raise(Client, () => AvatarAnimation?.Invoke(this, e));

    /// <summary>The stand-in grid serves display names once logged in.</summary>
    public bool DisplayNamesAvailable() => Client.Network.Connected;

    /// <summary>Display names from the world; ids of no resident come back as bad ids.</summary>
    public Task<(bool success, AgentDisplayName[]? names, UUID[]? badIDs)> GetDisplayNamesAsync(List<UUID> ids,
        CancellationToken cancellationToken = default)
    {
        var world = World.Current;
        var names = new List<AgentDisplayName>();
        var bad = new List<UUID>();
        lock (world.Gate)
            foreach (var id in ids)
                if (world.Resident(id) is { } r) names.Add(DisplayNameOf(r));
                else bad.Add(id);
        return Task.FromResult<(bool, AgentDisplayName[]?, UUID[]?)>((true, names.ToArray(), bad.ToArray()));
    }

    internal static AgentDisplayName DisplayNameOf(WResident r) => new()
    {
        ID = r.Id, LegacyFirstName = r.First, LegacyLastName = r.Last,
        UserName = r.Last == "Resident" ? r.First.ToLowerInvariant() : (r.First + "." + r.Last).ToLowerInvariant(),
        DisplayName = r.DisplayName.Length > 0 ? r.DisplayName : r.Name.Replace(" Resident", ""),
        IsDefaultDisplayName = r.DisplayName.Length == 0, NextUpdate = DateTime.UtcNow,
    };

    public void RequestAvatarName(UUID id) => RequestAvatarNames([id]);

    /// <summary>Legacy names of residents from the world; unknown ids get no answer.</summary>
    public void RequestAvatarNames(List<UUID> ids)
    {
        var world = World.Current;
        var names = new Dictionary<UUID, string>();
        lock (world.Gate)
            foreach (var id in ids)
                if (world.Resident(id) is { } r) names[id] = r.Name;
        if (names.Count > 0) World.Raise(Client, () => UUIDNameReply?.Invoke(this, new UUIDNameReplyEventArgs(names)));
    }

    /// <summary>Residents whose name holds the text, as the avatar picker finds them.</summary>
    public void RequestAvatarNameSearch(string name, UUID queryID)
    {
        var world = World.Current;
        var found = new Dictionary<UUID, string>();
        var words = name.Split(' ', '.', StringSplitOptions.RemoveEmptyEntries);
        lock (world.Gate)
            foreach (var r in world.Residents)
                if (words.All(w => r.Name.Contains(w, StringComparison.OrdinalIgnoreCase) || r.DisplayName.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    found[r.Id] = r.Name;
        World.Raise(Client, () => AvatarPickerReply?.Invoke(this, new AvatarPickerReplyEventArgs(queryID, found)));
    }
}

/// <summary>An avatar as a region sees it.</summary>
public partial class Avatar : Primitive
{
    public List<UUID> Groups = new();
    public string FirstName = "";
    public string LastName = "";
    public string Name => FirstName.Length == 0 ? "" : FirstName + " " + LastName;
}

/// <summary>An avatar's display name and user name, from the display name service.</summary>
public class AgentDisplayName
{
    public UUID ID { get; set; }
    public string? UserName { get; set; }
    public string? DisplayName { get; set; }
    public string? LegacyFirstName { get; set; }
    public string? LegacyLastName { get; set; }
    public bool IsDefaultDisplayName { get; set; }
    public DateTime NextUpdate { get; set; }
    public string LegacyFullName => $"{LegacyFirstName} {LegacyLastName}";
}

public class UUIDNameReplyEventArgs(Dictionary<UUID, string> names) : EventArgs
{
    public Dictionary<UUID, string> Names { get; } = names;
}

public class AvatarPickerReplyEventArgs(UUID queryID, Dictionary<UUID, string> avatars) : EventArgs
{
    public UUID QueryID { get; } = queryID;
    public Dictionary<UUID, string> Avatars { get; } = avatars;
}

public class DisplayNameUpdateEventArgs(string oldDisplayName, AgentDisplayName displayName) : EventArgs
{
    public string OldDisplayName { get; } = oldDisplayName;
    public AgentDisplayName DisplayName { get; } = displayName;
}

public class AvatarAnimationEventArgs(UUID avatarID, List<Animation> anims) : EventArgs
{
    public UUID AvatarID { get; } = avatarID;
    public List<Animation> Animations { get; } = anims;
}
