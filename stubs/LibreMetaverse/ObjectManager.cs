// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>The objects of the regions the avatar is in.</summary>
public partial class ObjectManager
{
    private readonly GridClient Client;
    public ObjectManager(GridClient client) => Client = client;

    public event EventHandler<PrimEventArgs>? ObjectUpdate;
    public event EventHandler<KillObjectEventArgs>? KillObject;
    public event EventHandler<PayPriceReplyEventArgs>? PayPriceReply;
    public event EventHandler<AvatarUpdateEventArgs>? AvatarUpdate;
    public event EventHandler<ObjectPropertiesEventArgs>? ObjectProperties;
    public event EventHandler<ObjectPropertiesFamilyEventArgs>? ObjectPropertiesFamily;

    public delegate void ObjectMediaCallback(bool success, string version, MediaEntry[]? faceMedia);

    /// <summary>This avatar and the others in the region see each other (AvatarUpdate both ways).</summary>
    internal void MeetAvatars(WRegion region)
    {
        foreach (var other in World.Current.InRegion(region, Client))
        {
            if (other.Network.CurrentSim is { } theirs)
            {
                var me = AvatarOf(Client);
                World.Raise(other, () => other.Objects.AvatarUpdate?.Invoke(other.Objects, new AvatarUpdateEventArgs(theirs, me, 0, true)));
            }
            if (Client.Network.CurrentSim is { } mine)
            {
                var them = AvatarOf(other);
                World.Raise(Client, () => AvatarUpdate?.Invoke(this, new AvatarUpdateEventArgs(mine, them, 0, true)));
            }
        }
    }

    static Avatar AvatarOf(GridClient c) => new()
    {
        ID = c.Self.AgentID, LocalID = c.Self.LocalID, FirstName = c.Self.FirstName, LastName = c.Self.LastName,
        Position = c.Self.SimPosition, PrimData = new Primitive.ConstructionData { PCode = PCode.Avatar },
    };

    internal void RaiseUpdate(PrimEventArgs e) => ObjectUpdate?.Invoke(this, e);
    internal void RaiseKill(KillObjectEventArgs e) => KillObject?.Invoke(this, e);

    /// <summary>Every object of the avatar's region, as ObjectUpdate.</summary>
    internal void SendRegionObjects() => Send(_ => true);

    /// <summary>
    /// The simulator argument is ignored in this stub: the answer comes straight from the avatar's
    /// current region. LibreMetaverse instead sends a request for these local ids to the given
    /// simulator and waits for its updates.
    /// </summary>
    public void RequestObjects(Simulator simulator, List<uint> localIDs) => Send(o => localIDs.Contains(o.LocalId));

    void Send(Func<WObject, bool> which)
    {
        if (Client.Network.Region is not { } region || Client.Network.CurrentSim is not { } sim) return;
        List<Primitive> prims;
        lock (World.Current.Gate) prims = region.Objects.Where(which).Select(o => ToPrim(o, region)).ToList();
        // In this stub, every update has time dilation 0 and is marked new, even for an object
        // that was already sent. LibreMetaverse marks an update new only when the object was not
        // yet tracked for that simulator.
        foreach (var p in prims) World.Raise(Client, () => ObjectUpdate?.Invoke(this, new PrimEventArgs(sim, p, 0, true, false)));
    }

    /// <summary>A world object as the region describes it to this avatar.</summary>
    Primitive ToPrim(WObject o, WRegion region)
    {
        var flags = (PrimFlags)o.Flags;
        if (o.Touch != null) flags |= PrimFlags.Touch;
        if (o.Contents.Any(c => c.AssetType == AssetType.LSLText)) flags |= PrimFlags.Scripted;
        if (o.PayPrice != -2 || o.PayButtons.Any(b => b != -2)) flags |= PrimFlags.Money;
        if (o.Owner == Client.Self.AgentID) flags |= PrimFlags.ObjectYouOwner | PrimFlags.ObjectModify | PrimFlags.ObjectCopy | PrimFlags.ObjectTransfer | PrimFlags.ObjectOwnerModify;
        // This stub fills in only the id, local id, region handle, flags, position, text, click
        // action and owner. A region's object update also carries the object's shape, scale,
        // rotation and textures.
        return new Primitive
        {
            ID = o.Id, LocalID = o.LocalId, RegionHandle = region.Handle, Flags = flags, Position = o.Position, Text = o.Text,
            ClickAction = Enum.TryParse<ClickAction>(o.ClickAction, true, out var c) ? c : ClickAction.Touch, OwnerID = o.Owner,
            PrimData = new Primitive.ConstructionData { PCode = PCode.Prim },
        };
    }

    /// <summary>An object gone from the region (taken, deleted, returned): every avatar there hears KillObject.</summary>
    internal static void Killed(WRegion region, uint local)
    {
        foreach (var c in World.Current.InRegion(region))
        {
            if (c.Network.CurrentSim is not { } sim) continue;
            var objects = c.Objects;
            World.Raise(c, () => objects.KillObject?.Invoke(objects, new KillObjectEventArgs(sim, local)));
        }
    }

    /// <summary>The properties of a world object, as a selection or a family request tells them.</summary>
    Primitive.ObjectProperties PropertiesOf(WObject o)
    {
        var saleType = Enum.TryParse<SaleType>(o.SaleType, true, out var st) ? st : SaleType.Not;
        var perms = o.Owner == Client.Self.AgentID ? 0x7fffffffu : 0u;
        // In this stub, CreationDate is always today's date, LastOwnerID repeats the owner and
        // SitName is empty. A region reports when the object was made, its previous owner and its
        // sit text.
        return new Primitive.ObjectProperties
        {
            ObjectID = o.Id, Name = o.Name, Description = o.Desc, OwnerID = o.Owner, CreatorID = o.Creator, LastOwnerID = o.Owner,
            SaleType = saleType, SalePrice = o.SalePrice, CreationDate = DateTime.UtcNow.Date, TouchName = o.Touch is null ? "" : "Touch",
            SitName = "", Permissions = new Permissions(perms, 0, 0, 0x7fffffff, perms),
        };
    }

    /// <summary>Selecting objects: the region answers with each one's full properties.</summary>
    public void SelectObjects(Simulator simulator, uint[] localIDs, bool automaticDeselect = true)
    {
        if (Client.Network.Region is not { } region) return;
        List<Primitive.ObjectProperties> found;
        lock (World.Current.Gate) found = region.Objects.Where(o => localIDs.Contains(o.LocalId)).Select(PropertiesOf).ToList();
        // What avatars there wear is selected the same way.
        foreach (var c in World.Current.InRegion(region))
            foreach (var local in localIDs)
                if (c.Appearance.WornProperties(p => p.LocalID == local) is { } worn) found.Add(worn);
        foreach (var p in found) World.Raise(Client, () => ObjectProperties?.Invoke(this, new ObjectPropertiesEventArgs(simulator, p)));
    }

    /// <summary>
    /// Does nothing in this stub. LibreMetaverse sends an ObjectDeselect packet for these local ids
    /// to the simulator.
    /// </summary>
    public void DeselectObjects(Simulator simulator, uint[] localIDs) { }

    /// <summary>An object's properties without selecting it.</summary>
    public void RequestObjectPropertiesFamily(Simulator simulator, UUID objectID, bool reliable = true)
    {
        if (Client.Network.Region is not { } region) return;
        Primitive.ObjectProperties? p;
        lock (World.Current.Gate) p = region.Objects.FirstOrDefault(o => o.Id == objectID) is { } o ? PropertiesOf(o) : null;
        p ??= World.Current.InRegion(region).Select(c => c.Appearance.WornProperties(w => w.ID == objectID)).FirstOrDefault(w => w != null);
        if (p != null) World.Raise(Client, () => ObjectPropertiesFamily?.Invoke(this, new ObjectPropertiesFamilyEventArgs(simulator, p)));
    }

    /// <summary>The stand-in's objects show no media on their faces.</summary>
    public void RequestObjectMedia(UUID primID, Simulator simulator, ObjectMediaCallback callback)
        => World.Raise(Client, () => callback(true, "x-mv:0000000000/00000000-0000-0000-0000-000000000000", []));

    /// <summary>
    /// Buy an object for its price: L$ go to the owner; a copy sale gives a copy into the folder,
    /// an original sale hands the object over, a contents sale gives its contents in a folder.
    /// </summary>
    public void BuyObject(Simulator simulator, uint localID, SaleType saleType, int price, UUID groupID, UUID categoryID)
    {
        if (Client.Network.Region is not { } region) return;
        WObject? o;
        lock (World.Current.Gate) o = region.Objects.FirstOrDefault(x => x.LocalId == localID);
        if (o is null || (Enum.TryParse<SaleType>(o.SaleType, true, out var st) ? st : SaleType.Not) != saleType || saleType == SaleType.Not
            || price != o.SalePrice)
        {
            Client.Self.Alert("Unable to buy: the object is not for sale at that price.");
            return;
        }
        if (price > 0 && !Client.Self.Pay(o.Owner, price, "Bought " + o.Name, MoneyTransactionType.ObjectSale, o.Name)) return;
        World.Log($"purchase by {Client.Self.Name} of {o.Name} ({o.Id}) for L${price}");
        if (saleType == SaleType.Contents)
        {
            var folder = new WFolder { Id = UUID.Random(), Name = o.Name };
            lock (World.Current.Gate) folder.Items.AddRange(o.Contents.Select(i => i.ForNextOwner()));
            Offers.Store(Client, null, folder, categoryID);
            return;
        }
        Offers.Store(Client, new WItem { Name = o.Name, Desc = o.Desc, Type = "Object", Creator = o.Creator, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
            null, categoryID);
        if (saleType == SaleType.Original)
        {
            lock (World.Current.Gate) region.Objects.Remove(o);
            Killed(region, o.LocalId);
        }
    }

    /// <summary>The object's pay prices from the world: the default and the four buttons (-2 hides one).</summary>
    public void RequestPayPrice(Simulator simulator, UUID objectID)
    {
        if (Client.Network.Region is not { } region) return;
        WObject? o;
        lock (World.Current.Gate) o = region.Objects.FirstOrDefault(x => x.Id == objectID);
        if (o is null) return;
        var e = new PayPriceReplyEventArgs(simulator, o.Id, o.PayPrice, o.PayButtons.ToArray());
        World.Raise(Client, () => PayPriceReply?.Invoke(this, e));
    }
}

/// <summary>An object part (prim) as the region describes it.</summary>
public class Primitive
{
    /// <summary>The shape of a prim, and where it is worn when attached.</summary>
    public struct ConstructionData
    {
        public PCode PCode;
        public byte State;
        public AttachmentPoint AttachmentPoint
        {
            get => (AttachmentPoint)(((State & 0xF0) >> 4) | ((State & 0x0F) << 4));
            set => State = (byte)((((byte)value & 0xF0) >> 4) | (((byte)value & 0x0F) << 4));
        }
    }

    /// <summary>The faces' textures, with a default face for those not set.</summary>
    public class TextureEntry
    {
        public const int MAX_FACES = 32;
        public TextureEntryFace? DefaultTexture;
        public TextureEntryFace[] FaceTextures = new TextureEntryFace[MAX_FACES];

        public TextureEntry(UUID defaultTextureID) => DefaultTexture = new TextureEntryFace(null) { TextureID = defaultTextureID };

        /// <summary>The face's own entry, made from the default face the first time it is asked for.</summary>
        public TextureEntryFace GetFace(uint index)
        {
            if (index >= MAX_FACES) throw new Exception(index + " is outside the range of MAX_FACES");
            return FaceTextures[index] ??= new TextureEntryFace(DefaultTexture);
        }
    }

    public class TextureEntryFace
    {
        private readonly TextureEntryFace? DefaultTexture;
        private Color4? rgba;
        private float? repeatU, repeatV, offsetU, offsetV, rotation;
        private UUID? textureID;

        public TextureEntryFace(TextureEntryFace? defaultTexture) => DefaultTexture = defaultTexture;

        public Color4 RGBA { get => rgba ?? DefaultTexture?.RGBA ?? new Color4(1f, 1f, 1f, 1f); set => rgba = value; }
        public float RepeatU { get => repeatU ?? DefaultTexture?.RepeatU ?? 1f; set => repeatU = value; }
        public float RepeatV { get => repeatV ?? DefaultTexture?.RepeatV ?? 1f; set => repeatV = value; }
        public float OffsetU { get => offsetU ?? DefaultTexture?.OffsetU ?? 0f; set => offsetU = value; }
        public float OffsetV { get => offsetV ?? DefaultTexture?.OffsetV ?? 0f; set => offsetV = value; }
        public float Rotation { get => rotation ?? DefaultTexture?.Rotation ?? 0f; set => rotation = value; }
        public UUID TextureID { get => textureID ?? DefaultTexture?.TextureID ?? UUID.Zero; set => textureID = value; }
    }

    public UUID ID;
    public uint LocalID;
    public uint ParentID;
    public ulong RegionHandle;
    public PrimFlags Flags;
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.Identity;
    public Vector3 Scale = new(1f, 1f, 1f);
    public string Text = "";
    public ClickAction ClickAction;
    public UUID OwnerID;
    public ConstructionData PrimData;
    public TextureEntry? Textures;
    public NameValue[] NameValues = [];
    public string MediaURL = "";
    public bool IsAttachment => PrimData.AttachmentPoint != AttachmentPoint.Default && ParentID != 0;

    /// <summary>What a selection or a family request tells of an object.</summary>
    public class ObjectProperties
    {
        public UUID ObjectID;
        public DateTime CreationDate;
        public Permissions Permissions;
        public int OwnershipCost;
        public SaleType SaleType;
        public int SalePrice;
        public byte AggregatePerms;
        public byte AggregatePermTextures;
        public byte AggregatePermTexturesOwner;
        public uint Category;
        public short InventorySerial;
        public UUID ItemID;
        public UUID FolderID;
        public UUID FromTaskID;
        public UUID GroupID;
        public UUID LastOwnerID;
        public UUID OwnerID;
        public UUID CreatorID;
        public string Name = "";
        public string Description = "";
        public string TouchName = "";
        public string SitName = "";
        public UUID[] TextureIDs = [];
    }

    public override string ToString() => $"{ID} ({LocalID})";
}

public class PrimEventArgs(Simulator simulator, Primitive prim, ushort timeDilation, bool isNew, bool isAttachment) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public Primitive Prim { get; } = prim;
    public ushort TimeDilation { get; } = timeDilation;
    public bool IsNew { get; } = isNew;
    public bool IsAttachment { get; } = isAttachment;
}

public class KillObjectEventArgs(Simulator simulator, uint objectLocalID) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public uint ObjectLocalID { get; } = objectLocalID;
}

public class PayPriceReplyEventArgs(Simulator simulator, UUID objectID, int defaultPrice, int[] buttonPrices) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public UUID ObjectID { get; } = objectID;
    public int DefaultPrice { get; } = defaultPrice;
    public int[] ButtonPrices { get; } = buttonPrices;
}

public class AvatarUpdateEventArgs(Simulator simulator, Avatar avatar, ushort timeDilation, bool isNew) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public Avatar Avatar { get; } = avatar;
    public ushort TimeDilation { get; } = timeDilation;
    public bool IsNew { get; } = isNew;
}

public class ObjectPropertiesEventArgs(Simulator simulator, Primitive.ObjectProperties props) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public Primitive.ObjectProperties Properties { get; } = props;
}

public class ObjectPropertiesFamilyEventArgs(Simulator simulator, Primitive.ObjectProperties props) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public Primitive.ObjectProperties Properties { get; } = props;
}
