/*
 * Checks and carries out what the agent may do with items inside an in-world object. Each public
 * action first runs a WhyNo… check that returns a sentence or null, then needs a current region
 * and the object's local ID from LocalOf, and only then sends one LibreMetaverse inventory request
 * without waiting for a reply. Item records become LibreMetaverse items through ToLibre, which
 * maps type names with AssetTypeOf and InventoryTypeOf. The rest of the partial class exposes
 * session state such as position, facing and sitting, its events, and a static constructor that
 * sets the library's resource folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Net;

public sealed partial class SlSession : IDisposable
{
    /// <summary>What your object pane shows, for a child object of the one it opened.</summary>
    /// <remarks>
    /// If you own the object or the item, the owner rights count. Otherwise
    /// everyone's rights count, plus the group's when the item's group is your
    /// active one; of those only modify and copy are kept, and transfer comes
    /// from the owner rights.
    /// </remarks>
    public uint YourMask(ContentsOf o, ContentItem c)
    {
        var it = c.Item;
        // Owning either the item or the object that holds it returns the owner mask whole, with no
        // filtering.
        if (c.OwnerId == AgentId || o.YouOwn)
            return it.OwnerMask;
        const uint move = 0x00004000;   // PERM_MODIFY
        const uint copyTrusted = 0x00008000;    // PERM_COPY
        // Example: everyone mask 0x8000 and group mask 0x4000, with the item's group being the
        // active group, gives (0x8000|0x4000) & 0xC000 = 0xC000, plus 0x2000 if the owner mask has
        // transfer. A zero item group never counts, even when the active group is also zero.
        return ((it.EveryoneMask | (it.GroupId != UUID.Zero && it.GroupId == Client.Self.ActiveGroup ? it.GroupMask : 0)) & (move | copyTrusted))
               | (it.OwnerMask & 0x00002000);
    }

    /// <summary>
    /// Object-level gate used by deleting and by script running changes: the general contents check
    /// first, then the object's CanModify flag; null means allowed.
    /// </summary>
    public string? WhyNoChange(ContentsOf o)
    {
        var r = WhyNoContents(o);
        if (r != null) return r;
        return o.CanModify ? null : "you may not change what's inside it";
    }
    public string? WhyNoRead(ContentsOf o, ContentItem c)
    {
        var g = WhyNoContents(o);
        if (g != null) return g;
        var m = YourMask(o, c);
        // A notecard needs the copy bit. A script needs both copy and modify, so both bits are
        // masked and compared to the pair. A picture needs only a nonzero asset ID. Any other type
        // is refused.
        return c.Item.Type switch {
            "notecard" => (m & 0x00008000) == 0 ? "reading a notecard inside an object takes copy permission" : null,
            "lsltext"  => (m & (0x00008000 | 0x00004000)) == (0x00008000 | 0x00004000) ? null : "reading a script takes copy and modify permission",
            _ => c.Item.IsPicture
                   ? c.Item.AssetId == UUID.Zero ? "the grid doesn't share its image ID, so it can't be shown" : null
                   : "only notecards, scripts and pictures can be looked at",
        };
    }

    /// <summary>
    /// What a notecard or script inside an object says, and naming why there
    /// is nothing to read. An empty notecard reads as an empty text.
    /// </summary>
    public async Task<(string? Text, string? Why)> ReadObjectTextAsync(
        ContentsOf o, ContentItem c, CancellationToken ct = default)
    {
        if (WhyNoRead(o, c) is { } why) return (null, why);
        // The object must still resolve to a local ID, otherwise the Gone reason comes back.
        if (LocalOf(o) is null) return (null, Gone);
        // With no asset ID a notecard yields an empty text and an empty reason, while a script
        // yields no text and a reason.
        if (c.Item.AssetId == UUID.Zero)
            return (c.Item.Type == "notecard" ? "" : null,
                    c.Item.Type == "notecard" ? "" : "the grid doesn't share it");
        // The object ID and the item owner are passed so the read targets the copy inside the
        // object; the last two tuple values are dropped.
        var (text, reason, _, _) = await ReadTextAsync(c.Item, ct, o.Id, c.OwnerId).ConfigureAwait(false);
        return (text, reason);
    }

    /// <summary>Whether the object lets its owner modify it, or is worn and came with no flags at all.</summary>
    private static bool OwnerModify(ContentsOf o) =>
        o.Flags.HasFlag(PrimFlags.ObjectOwnerModify) || o.Attached && o.Flags == PrimFlags.None;

    /// <summary>
    /// Used by UpdateObjectItem whenever a name or description is given: the object must allow
    /// owner modify, the item must carry the modify bit in YourMask, and calling cards are refused.
    /// </summary>
    public string? WhyNoRename(ContentsOf o, ContentItem c)
    {
        var h = WhyNoContents(o);
        if (h != null) return h;
        if (!OwnerModify(o)) return "only in an object of your own you may modify";
        if ((YourMask(o, c) & 0x00004000) == 0) return "it's no modify";
        return c.Item.Type == "callcard" ? "calling cards keep their names" : null;
    }

    /// <summary>What has to hold before your object pane may edit the next-owner set of an item inside the object.</summary>
    public string? WhyNoNextOwner(ContentsOf o, ContentItem c)
    {
        var g = WhyNoContents(o);
        if (g != null) return g;
        if (!OwnerModify(o)) return "only in an object of your own you may modify";
        // Either the item's owner or the object's owner passes this step.
        if (c.OwnerId != AgentId && !o.YouOwn) return "it isn't yours";
        return c.Item.Type switch {   // these always pass on as they are, whatever their mask says
            "landmark" or "callcard" => "landmarks and calling cards always pass on as they are",
            _ when (c.Item.OwnerMask & 0x00002000) == 0 => "it's no transfer, so there's no next owner",
            _ => null,
        };
    }

    /// <summary>What a next owner mask may actually be, given what the author could give on.</summary>
    public static uint FixNextOwner(InvItem it, uint next)
    {
        // Keeps only the copy, modify and transfer bits the base mask also has. Example: next
        // 0xC000 with base 0x6000 gives 0x4000; copy is absent, so transfer is added, giving
        // 0x6000.
        next &= it.BaseMask & 0xE000;
        if ((next & 0x8000) == 0) next |= 0x2000;   // without copy, transfer holds
        return next;
    }

    /// <summary>
    /// The owner's own version of an item in an object's inventory: a new name,
    /// a new description, a new next owner set, what the grid allows. Nulls leave
    /// their field alone. One round trip carries all three.
    /// </summary>
    public string? UpdateObjectItem(ContentsOf o, ContentItem c,
        string? name, string? desc, uint? next)
    {
        // The rename check runs only when a name or description is given and the next-owner check
        // only when a mask is given, so one call can be refused by either.
        if (name != null || desc != null) if (WhyNoRename(o, c) is { } h) return h;
        if (next != null) if (WhyNoNextOwner(o, c) is { } n) return n;
        var sim = Client.Network.CurrentSim;
        if (sim is null) return "not in a region";
        if (LocalOf(o) is not { } lid) return Gone;
        var it = c.Item;
        // The name is trimmed; if nothing is left the old name stays, otherwise it is cut to 63
        // characters. The description is cut to 127 characters without trimming. Only the 0xE000
        // bits of the next-owner mask are replaced by the fixed value; its other bits are kept.
        var moved = new InvItem
        {
            Id = it.Id, ParentId = o.Id,
            Name = (name ?? it.Name).Trim() is { Length: > 0 } m ? m[..Math.Min(m.Length, 63)] : it.Name,
            Desc = desc != null ? desc[..Math.Min(desc.Length, 127)] : it.Desc,
            Type = it.Type, InvType = it.InvType, AssetId = it.AssetId,
            CreatorId = it.CreatorId, LastOwnerId = it.LastOwnerId,
            GroupId = it.GroupId, GroupOwned = it.GroupOwned,
            BaseMask = it.BaseMask, OwnerMask = it.OwnerMask,
            GroupMask = it.GroupMask, EveryoneMask = it.EveryoneMask,
            NextOwnerMask = next != null
                ? it.NextOwnerMask & ~0xE000u | FixNextOwner(it, next.Value)
                : it.NextOwnerMask,
            SaleType = it.SaleType, SalePrice = it.SalePrice,
            CreatedAt = it.CreatedAt, Flags = it.Flags,
        };
        // Flag bit 0x100 is added only for object items whose next-owner mask actually changed.
        if (it.Type == "object" && moved.NextOwnerMask != it.NextOwnerMask)
            moved.Flags |= 0x100;
        // ToLibre sets no owner, so the item owner is put on after conversion.
        var libre = ToLibre(moved);
        ((InventoryBase)libre).OwnerID = c.OwnerId;
        Client.Inventory.UpdateTaskInventory(lid, libre, sim, true);
        // Null means the request was sent, not that the grid accepted it.
        return null;
    }

    public string? CopyOutOfObject(ContentsOf o, ContentItem c, UUID folder)
    {
        // The extra output of the copy-out check is not needed here and is discarded.
        var why = WhyNoCopyOut(o, c, out _);
        if (why != null) return why;
        if (Client.Network.CurrentSim is not { } sim) return "not in a region";
        if (LocalOf(o) is not { } lid) return Gone;
        Client.Inventory.MoveTaskInventory(lid, c.Item.Id, folder, sim);
        // The target folder is read back afterwards, since nothing here waits for the moved copy.
        ReadBackLater(folder);
        return null;
    }
    public string? CopyIntoObject(ContentsOf o, InvItem it, bool worn)
    {
        var why = WhyNoCopyIn(o, it, worn);
        if (why != null) return why;
        if (Client.Network.CurrentSim is not { } sim) return "not in a region";
        if (LocalOf(o) is not { } lid) return Gone;
        var li = ToLibre(it);
        // Scripts go through the dedicated script copy call; every other type goes through an
        // inventory update.
        if (it.Type == "lsltext") Client.Inventory.CopyScriptToTask(lid, li, true, sim);
        else Client.Inventory.UpdateTaskInventory(lid, li, sim, false);
        // A no-copy item's source folder is passed to Delivered five seconds later, on the default
        // scheduler. That timer is not tied to any reply or cancellation.
        if (!it.CanCopy)
            Task.Delay(5000).ContinueWith(_ => Delivered(new[] { it.ParentId }), TaskScheduler.Default);
        return null;
    }
    public string? DeleteFromObject(ContentsOf o, ContentItem c)
    {
        // Deleting checks only the object-level rights, not the item's own mask.
        var why = WhyNoChange(o);
        if (why != null) return why;
        if (Client.Network.CurrentSim is not { } sim) return "not in a region";
        if (LocalOf(o) is not { } lid) return Gone;
        Client.Inventory.RemoveTaskInventory(lid, c.Item.Id, sim);
        return null;
    }
    public string? SetScriptRunning(ContentsOf o, ContentItem c, bool running)
    {
        // The type is checked before permissions, so a non-script reports that even in an object
        // you can't change.
        if (c.Item.Type != "lsltext") return "it isn't a script";
        var why = WhyNoChange(o);
        if (why != null) return why;
        // This call takes the object's UUID rather than its local ID, so no region or LocalOf
        // check is made.
        Client.Inventory.RequestSetScriptRunning(o.Id, c.Item.Id, running);
        return null;
    }

    /// <summary>
    /// The permission constructor takes base, everyone, group, next owner and owner masks in that
    /// order. Sale types "orig", "copy" and "cntn" map to their values and anything else means not
    /// for sale. CreatedAt is read as Unix seconds and turned into UTC.
    /// </summary>
    private static InventoryItem ToLibre(InvItem it)
    {
        var asset = AssetTypeOf(it.Type);
        var li = new InventoryItem(InventoryTypeOf(it.InvType, asset), it.Id)
        {
            ParentUUID = it.ParentId, Name = it.Name, Description = it.Desc,
            AssetType = asset, AssetUUID = it.AssetId, CreatorID = it.CreatorId,
            LastOwnerID = it.LastOwnerId, GroupID = it.GroupId, GroupOwned = it.GroupOwned,
            Permissions = new LibreMetaverse.Permissions(it.BaseMask, it.EveryoneMask,
                it.GroupMask, it.NextOwnerMask, it.OwnerMask),
            SaleType = it.SaleType switch { "orig" => LibreMetaverse.SaleType.Original,
                "copy" => LibreMetaverse.SaleType.Copy, "cntn" => LibreMetaverse.SaleType.Contents,
                _ => LibreMetaverse.SaleType.Not },
            SalePrice = it.SalePrice, Flags = it.Flags,
            CreationDate = DateTimeOffset.FromUnixTimeSeconds(it.CreatedAt).UtcDateTime,
        };
        return li;
    }

    internal static AssetType AssetTypeOf(string name)
    {
        // Linear scan over every AssetType value comparing its name; a name with no match returns
        // -1 as a sentinel.
        foreach (var t in Enum.GetValues<AssetType>())
            if (AssetTypeName(t) == name) return t;
        return (AssetType)(-1);
    }
    private static InventoryType InventoryTypeOf(string name, AssetType asset)
    {
        // Special names come first, then a case-insensitive enum parse, which also accepts numeric
        // strings. For example "script" gives LSL, "notecard" parses to Notecard, and an unknown
        // name falls back to the asset type.
        var it = name switch {
            "callcard" => InventoryType.CallingCard, "script" => InventoryType.LSL,
            "attach" => InventoryType.Attachment, "root" => InventoryType.RootCategory,
            "category" => InventoryType.Category,
            _ => Enum.TryParse<InventoryType>(name, true, out var t) ? t : (InventoryType)(-1),
        };
        if (it != (InventoryType)(-1)) return it;
        // Fallback from the asset type; -1 still means neither the name nor the asset gave a type.
        return asset switch {
            AssetType.Texture => InventoryType.Texture, AssetType.Sound => InventoryType.Sound,
            AssetType.CallingCard => InventoryType.CallingCard, AssetType.Landmark => InventoryType.Landmark,
            AssetType.Clothing or AssetType.Bodypart => InventoryType.Wearable,
            AssetType.Object => InventoryType.Object, AssetType.Notecard => InventoryType.Notecard,
            AssetType.LSLText => InventoryType.LSL,
            AssetType.Animation => InventoryType.Animation, AssetType.Gesture => InventoryType.Gesture,
            AssetType.Mesh => InventoryType.Mesh, AssetType.Settings => InventoryType.Settings,
            AssetType.Material => InventoryType.Material,
            _ => (InventoryType)(-1),
        };
    }

    /// <summary>The last known position of the given key, if any.</summary>
    public Vector3? PositionOf(UUID id)
    {
        // _nearGate guards _nearPositions; an unknown key gives null.
        lock (_nearGate) return _nearPositions.TryGetValue(id, out var p) ? p : null;
    }
    public event Action<string>? Status;
    public event Action<string>? Disconnected;
    public bool Online => Client.Network.Connected;
    /// <summary>
    /// Empty when there is no current region.
    /// </summary>
    public string RegionName => Client.Network.CurrentSim?.Name ?? "";
    public UUID AgentId => Client.Self.AgentID;

    public event Action<Offer>? OfferReceived;
    public event Action<ChatLine>? ChatReceived;
    public event Action? LocationChanged;
    /// <summary>Progress and failure of a teleport; a success ends at <see cref="LocationChanged"/>.</summary>
    public event Action<string>? TeleportStatus;
    /// <summary>A teleport ended.</summary>
    public event Action<bool>? TeleportEnded;
    public string? TeleportingTo { get; private set; }
    public Parcel? CurrentParcel { get; private set; }
    /// <summary>
    /// Recomputed through MyPosition on each read.
    /// </summary>
    public Vector3 Position => MyPosition();
    public double FacingDegrees
    {
        // Only the yaw of the body rotation is used, then converted by Facing.FromHeading.
        get { Client.Self.Movement.BodyRotation.GetEulerAngles(out _, out _, out var yaw); return Facing.FromHeading(yaw); }
    }

    /// <summary>
    /// True when the library reports a nonzero seat or when _sittingOn holds a key.
    /// </summary>
    public bool Sitting => Client.Self.SittingOn != 0 || _sittingOn != UUID.Zero;

    /// <summary>Where to face, in degrees.</summary>
    public void Face(double degrees) => Client.Self.Movement.UpdateFromHeading(Facing.ToHeading(degrees), true);

    public bool SendAppearance
    {
        get => Client.Settings.Agent.SendAppearance;
        // Writes straight through to the library's agent settings, so the change is shared by
        // everything using that client.
        set => Client.Settings.Agent.SendAppearance = value;
    }
    private static readonly UUID ShadowMagic = new("3c115e51-04f4-523c-9fa6-98aff1034730");

    /// <summary>
    /// Static, so one style holds for every session.
    /// </summary>
    public static NameStyle Style { get; set; } = NameStyle.Display;

    static SlSession()
    {
        var baseDir = AppContext.BaseDirectory;
        var resources = Path.GetFullPath(Path.Combine(baseDir, "..", "Resources", "linden"));
        // Runs once before the type is first used. It prefers ../Resources/linden next to the app
        // and otherwise uses a linden folder under the base directory, which is not checked for
        // existence.
        LibreMetaverse.Settings.ResourceDir = Directory.Exists(resources) ? resources : Path.Combine(baseDir, "linden");
    }
}
