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
        lock (World.Current.Gate)
            if (Client.Network.Me?.Inventory?.AllItems().Any(i => i.Id == itemID) != true) return;
        // An object without a point of its own goes on the right hand, as on the grid.
        if (attachPoint == AttachmentPoint.Default) attachPoint = (AttachmentPoint)6;
        List<UUID> replaced;
        lock (_worn)
            replaced = replace ? _worn.Where(kv => kv.Value.PrimData.AttachmentPoint == attachPoint).Select(kv => kv.Key).ToList() : [];
        foreach (var item in replaced) Detach(item);
        var prim = new Primitive
        {
            ID = UUID.Random(), LocalID = World.Current.NextLocalId(), ParentID = Client.Self.LocalID, OwnerID = ownerID,
            Flags = PrimFlags.ObjectYouOwner | PrimFlags.ObjectModify | PrimFlags.ObjectCopy | PrimFlags.ObjectTransfer | PrimFlags.ObjectOwnerModify,
            PrimData = new Primitive.ConstructionData { PCode = PCode.Prim, AttachmentPoint = attachPoint },
            NameValues = [new NameValue { Name = "AttachItemID", Value = itemID.ToString() }], Text = "",
        };
        lock (_worn) _worn[itemID] = prim;
        var objects = Client.Objects;
        World.Raise(Client, () => objects.RaiseUpdate(new PrimEventArgs(sim, prim, 0, true, true)));
    }

    /// <summary>In a new region the worn items show again.</summary>
    internal void ShowWorn()
    {
        if (Client.Network.CurrentSim is not { } sim) return;
        List<Primitive> worn;
        lock (_worn) worn = _worn.Values.ToList();
        var objects = Client.Objects;
        foreach (var prim in worn)
        {
            prim.ParentID = Client.Self.LocalID;
            World.Raise(Client, () => objects.RaiseUpdate(new PrimEventArgs(sim, prim, 0, true, true)));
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
    }
}
