// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>The estate the avatar's region belongs to: its covenant.</summary>
public class EstateTools
{
    private readonly GridClient Client;
    public EstateTools(GridClient client) => Client = client;

    public event EventHandler<EstateCovenantReplyEventArgs>? EstateCovenantReply;

    /// <summary>The region's covenant: a notecard asset of the world (zero for none), and the estate's name and owner.</summary>
    public void RequestCovenant()
    {
        if (Client.Network.Region is not { } r) return;
        string owner;
        lock (World.Current.Gate) owner = World.Current.Resident(r.Owner)?.Name ?? "";
        var e = new EstateCovenantReplyEventArgs(r.Covenant, 0, r.Estate.Length > 0 ? r.Estate : r.Name, r.Owner);
        World.Raise(Client, () => EstateCovenantReply?.Invoke(this, e));
    }
}

public class EstateCovenantReplyEventArgs(UUID covenantID, long timestamp, string estateName, UUID estateOwnerID) : EventArgs
{
    public UUID CovenantID { get; } = covenantID;
    public long Timestamp { get; } = timestamp;
    public string EstateName { get; } = estateName;
    public UUID EstateOwnerID { get; } = estateOwnerID;
}

/// <summary>Sounds played in the world.</summary>
public class SoundManager
{
    private readonly GridClient Client;
    public SoundManager(GridClient client) => Client = client;

    /// <summary>Play a sound at the avatar; only the grid would hear it, so it is logged.</summary>
    public void SendSoundTrigger(UUID soundID) => World.Log($"sound {soundID} played by {Client.Self.Name}");
}
