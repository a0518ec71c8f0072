// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>What the avatar wears: attachments, which the region shows as prims on the avatar.</summary>
public partial class AppearanceManager
{
    private readonly GridClient Client;
    public AppearanceManager(GridClient client) => Client = client;

    /// <summary>The prims of the items worn now, by item id.</summary>
    readonly Dictionary<UUID, Primitive> _worn = new();

    /// <summary>Wear an object item: the region shows it on the avatar (an ObjectUpdate whose parent is the avatar).</summary>
    public void Attach(UUID itemID, UUID ownerID, string name, string description, Permissions perms, uint itemFlags,
        AttachmentPoint attachPoint, bool replace = true)
    {
        if (Client.Network.CurrentSim is not { } sim) return;
        WItem? worn;
        lock (World.Current.Gate)
            if ((worn = Client.Network.Me?.Inventory?.AllItems().FirstOrDefault(i => i.Id == itemID)) is null) return;
        List<UUID> replaced;
        lock (_worn)
            replaced = replace ? _worn.Where(kv => kv.Value.PrimData.AttachmentPoint == attachPoint).Select(kv => kv.Key).ToList() : [];
        foreach (var item in replaced) Detach(item);
        var prim = new Primitive
        {
            ID = UUID.Random(), LocalID = World.Current.NextLocalId(), ParentID = Client.Self.LocalID, OwnerID = ownerID,
            Flags = PrimFlags.ObjectYouOwner | PrimFlags.ObjectModify | PrimFlags.ObjectCopy | PrimFlags.ObjectTransfer | PrimFlags.ObjectOwnerModify
                | (worn.Touch != null ? PrimFlags.Touch : PrimFlags.None),
            // Worn at its default point, the grid puts it in the right hand.
            PrimData = new Primitive.ConstructionData { PCode = PCode.Prim, AttachmentPoint = attachPoint == AttachmentPoint.Default ? AttachmentPoint.RightHand : attachPoint },
            Textures = worn.Texture != UUID.Zero ? new Primitive.TextureEntry(worn.Texture) : null,
            NameValues = [new NameValue { Name = "AttachItemID", Value = itemID.ToString() }], Text = "",
        };
        lock (_worn) _worn[itemID] = prim;
        var objects = Client.Objects;
        World.Raise(Client, () => objects.RaiseUpdate(new PrimEventArgs(sim, prim, 0, true, true)));
        foreach (var other in Others()) other.Appearance.See(prim);
    }

    /// <summary>The other avatars in this one's region, who see what it wears.</summary>
    List<GridClient> Others() => Client.Network.Region is { } region ? World.Current.InRegion(region, Client) : [];

    /// <summary>Another avatar's worn prim, as this avatar sees it: not its own. HUDs (points 31 to 38) show to nobody else.</summary>
    void See(Primitive worn)
    {
        if (Client.Network.CurrentSim is not { } sim || (byte)worn.PrimData.AttachmentPoint is >= 31 and <= 38) return;
        var prim = new Primitive
        {
            ID = worn.ID, LocalID = worn.LocalID, ParentID = worn.ParentID, OwnerID = worn.OwnerID, Flags = worn.Flags & PrimFlags.Touch,
            PrimData = worn.PrimData, Textures = worn.Textures, NameValues = worn.NameValues, Text = worn.Text,
        };
        var objects = Client.Objects;
        World.Raise(Client, () => objects.RaiseUpdate(new PrimEventArgs(sim, prim, 0, true, true)));
    }

    /// <summary>A worn prim's properties, from the item it was worn from; null when it isn't one of this avatar's.</summary>
    internal Primitive.ObjectProperties? WornProperties(Func<Primitive, bool> which)
    {
        KeyValuePair<UUID, Primitive> hit;
        lock (_worn) hit = _worn.FirstOrDefault(kv => which(kv.Value));
        if (hit.Value is null || WornItem(hit.Key) is not { } i) return null;
        return new Primitive.ObjectProperties
        {
            ObjectID = hit.Value.ID, Name = i.Name, Description = i.Desc, OwnerID = Client.Self.AgentID, LastOwnerID = Client.Self.AgentID,
            CreatorID = i.Creator, ItemID = i.Id, CreationDate = DateTimeOffset.FromUnixTimeSeconds(i.Created).UtcDateTime,
            TouchName = i.Touch is null ? "" : "Touch", Permissions = new Permissions(i.Perms[0], i.Perms[3], i.Perms[2], i.Perms[4], i.Perms[1]),
        };
    }

    /// <summary>A worn prim as an object of the world, for a touch on it; null when it isn't one of this avatar's.</summary>
    internal WObject? WornObject(uint local)
    {
        KeyValuePair<UUID, Primitive> hit;
        lock (_worn) hit = _worn.FirstOrDefault(kv => kv.Value.LocalID == local);
        if (hit.Value is null || WornItem(hit.Key) is not { } i) return null;
        var at = Client.Self.SimPosition;
        return new WObject
        {
            Id = hit.Value.ID, LocalId = local, Name = i.Name, Desc = i.Desc, Owner = Client.Self.AgentID, Creator = i.Creator,
            Pos = [at.X, at.Y, at.Z], Touch = i.Touch,
        };
    }

    WItem? WornItem(UUID item)
    {
        lock (World.Current.Gate) return Client.Network.Me?.Inventory?.AllItems().FirstOrDefault(i => i.Id == item);
    }

    /// <summary>In a new region the worn items show again, to this avatar and the others there; it sees what they wear.</summary>
    internal void ShowWorn()
    {
        if (Client.Network.CurrentSim is not { } sim) return;
        List<Primitive> worn;
        lock (_worn) worn = _worn.Values.ToList();
        var objects = Client.Objects;
        var others = Others();
        foreach (var prim in worn)
        {
            prim.ParentID = Client.Self.LocalID;
            World.Raise(Client, () => objects.RaiseUpdate(new PrimEventArgs(sim, prim, 0, true, true)));
            foreach (var other in others) other.Appearance.See(prim);
        }
        foreach (var other in others)
        {
            List<Primitive> theirs;
            lock (other.Appearance._worn) theirs = other.Appearance._worn.Values.ToList();
            foreach (var prim in theirs) See(prim);
        }
    }

    /// <summary>Take off a worn item: its prim goes (KillObject).</summary>
    public void Detach(UUID itemID)
    {
        Primitive? prim;
        lock (_worn) _worn.Remove(itemID, out prim);
        if (prim is null || Client.Network.CurrentSim is not { } sim) return;
        var objects = Client.Objects;
        World.Raise(Client, () => objects.RaiseKill(new KillObjectEventArgs(sim, prim.LocalID)));
        foreach (var other in Others())
            if (other.Network.CurrentSim is { } theirs)
                World.Raise(other, () => other.Objects.RaiseKill(new KillObjectEventArgs(theirs, prim.LocalID)));
    }
}
