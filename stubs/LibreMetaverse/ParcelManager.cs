// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>Land: parcel properties, parcel info, dwell.</summary>
public partial class ParcelManager
{
    private readonly GridClient Client;
    public ParcelManager(GridClient client) => Client = client;

    public event EventHandler<ParcelPropertiesEventArgs>? ParcelProperties;
    public event EventHandler<ParcelInfoReplyEventArgs>? ParcelInfoReply;
    public event EventHandler<ParcelDwellReplyEventArgs>? ParcelDwellReply;

    public event EventHandler<ParcelObjectOwnersReplyEventArgs>? ParcelObjectOwnersReply;

    /// <summary>Who owns how many objects on a parcel.</summary>
    public struct ParcelPrimOwners
    {
        public UUID OwnerID;
        public bool IsGroupOwned;
        public int Count;
        public bool OnlineStatus;
        public DateTime NewestPrim;
    }

    /// <summary>The world's parcel of the avatar's region with this local id.</summary>
    WParcel? ParcelOf(int localID) => Client.Network.Region?.Parcels.FirstOrDefault(p => p.LocalId == localID);

    /// <summary>The parcel at a point of the avatar's region: ParcelProperties, and the same on the event queue.</summary>
    public void RequestParcelProperties(Simulator simulator, float north, float east, float south, float west,
        int sequenceID, bool snapSelection)
    {
        if (Client.Network.Region is not { } region) return;
        Parcel parcel;
        WParcel? wp;
        List<WObject> prims;
        lock (World.Current.Gate)
        {
            // In this stub only north and east choose the parcel, and south and west are ignored.
            // A region uses the whole box that the four edges span.
            wp = region.ParcelAt(new Vector3(east, north, 0));
            if (wp is null) return;
            parcel = ToParcel(wp);
            prims = region.Objects.Where(o => region.ParcelAt(o.Position) == wp).ToList();
        }
        var e = new ParcelPropertiesEventArgs(simulator, parcel, 0, sequenceID, snapSelection);
        World.Raise(Client, () => ParcelProperties?.Invoke(this, e));
        Client.Network.QueueEvent("ParcelProperties", PropertiesEvent(wp, region, sequenceID, prims));
    }

    static Parcel ToParcel(WParcel p) => new(p.LocalId)
    {
        GlobalID = p.Id, Name = p.Name, Desc = p.Desc, OwnerID = p.Owner, GroupID = p.Group, IsGroupOwned = p.GroupOwned,
        Area = p.Area, Flags = (ParcelFlags)p.Flags, MusicURL = p.Music, Media = new ParcelMedia { MediaURL = p.Media }, Dwell = p.Dwell,
    };

    /// <summary>The ParcelProperties event as a region's event queue carries it.</summary>
    static StructuredData.OSDMap PropertiesEvent(WParcel p, WRegion region, int sequence, List<WObject> prims)
    {
        var flags = StructuredData.OSD.FromBinary([(byte)(p.Flags >> 24), (byte)(p.Flags >> 16), (byte)(p.Flags >> 8), (byte)p.Flags]);
        // In this stub, MaxPrims comes from the area alone and SimWideMaxPrims is always 15000.
        // SalePrice and Status are always 0. A region reports its own limits and the parcel's real
        // sale and status.
        var data = new StructuredData.OSDMap
        {
            ["RequestResult"] = StructuredData.OSD.FromInteger(0), ["SequenceID"] = StructuredData.OSD.FromInteger(sequence),
            ["LocalID"] = StructuredData.OSD.FromInteger(p.LocalId), ["Name"] = StructuredData.OSD.FromString(p.Name),
            ["Desc"] = StructuredData.OSD.FromString(p.Desc), ["Area"] = StructuredData.OSD.FromInteger(p.Area),
            ["OwnerID"] = StructuredData.OSD.FromUUID(p.Owner), ["IsGroupOwned"] = StructuredData.OSD.FromBoolean(p.GroupOwned),
            ["GroupID"] = StructuredData.OSD.FromUUID(p.Group), ["Status"] = StructuredData.OSD.FromInteger(0),
            ["ParcelFlags"] = flags, ["SalePrice"] = StructuredData.OSD.FromInteger(0),
            ["MusicURL"] = StructuredData.OSD.FromString(p.Music), ["MediaURL"] = StructuredData.OSD.FromString(p.Media),
            ["MaxPrims"] = StructuredData.OSD.FromInteger(p.Area / 64), ["TotalPrims"] = StructuredData.OSD.FromInteger(prims.Count),
            // Whose they are, as About Land counts them: the parcel owner's, the group's (deeded to it), everyone else's.
            ["OwnerPrims"] = StructuredData.OSD.FromInteger(prims.Count(o => o.Owner == p.Owner)),
            ["GroupPrims"] = StructuredData.OSD.FromInteger(prims.Count(o => o.Owner == p.Group && p.Group != UUID.Zero)),
            ["OtherPrims"] = StructuredData.OSD.FromInteger(prims.Count(o => o.Owner != p.Owner && (o.Owner != p.Group || p.Group == UUID.Zero))),
            ["SimWideMaxPrims"] = StructuredData.OSD.FromInteger(15000), ["SimWideTotalPrims"] = StructuredData.OSD.FromInteger(region.Objects.Count),
            ["OtherCleanTime"] = StructuredData.OSD.FromInteger(p.CleanTime),
            ["SeeAVs"] = StructuredData.OSD.FromBoolean(true), ["AnyAVSounds"] = StructuredData.OSD.FromBoolean(true),
            ["GroupAVSounds"] = StructuredData.OSD.FromBoolean(true),
        };
        return new StructuredData.OSDMap { ["ParcelData"] = new StructuredData.OSDArray { data } };
    }

    /// <summary>A parcel as search and landmarks describe it.</summary>
    public void RequestParcelInfo(UUID parcelID)
    {
        var world = World.Current;
        ParcelInfo info;
        lock (world.Gate)
        {
            var region = world.Regions.FirstOrDefault(r => r.Parcels.Any(p => p.Id == parcelID));
            if (region is null) return;
            var p = region.Parcels.First(x => x.Id == parcelID);
            info = new ParcelInfo
            {
                ID = p.Id, OwnerID = p.Owner, Name = p.Name, Description = p.Desc, ActualArea = p.Area, BillableArea = p.Area,
                Mature = region.SimAccess != SimAccess.PG, SimName = region.Name, Dwell = p.Dwell,
                GlobalX = region.X * 256f + (p.Min[0] + p.Max[0]) / 2, GlobalY = region.Y * 256f + (p.Min[1] + p.Max[1]) / 2, GlobalZ = 25,
            };
        }
        World.Raise(Client, () => ParcelInfoReply?.Invoke(this, new ParcelInfoReplyEventArgs(info)));
    }

    public void RequestDwell(Simulator simulator, int localID)
    {
        WParcel? p;
        lock (World.Current.Gate) p = ParcelOf(localID);
        if (p is null) return;
        var e = new ParcelDwellReplyEventArgs(p.Id, localID, p.Dwell);
        World.Raise(Client, () => ParcelDwellReply?.Invoke(this, e));
    }

    /// <summary>A parcel's access and ban lists, as ParcelAccessListReply packets (one per list).</summary>
    public void RequestParcelAccessList(Simulator simulator, int localID, AccessList flags, int sequenceID)
    {
        List<UUID> access, ban;
        lock (World.Current.Gate)
        {
            if (ParcelOf(localID) is not { } p) return;
            access = p.Access.ToList();
            ban = p.Ban.ToList();
        }
        foreach (var (list, bit) in new[] { (access, AccessList.Access), (ban, AccessList.Ban) })
            if (flags.HasFlag(bit))
                Client.Network.Deliver(new Packets.ParcelAccessListReplyPacket
                {
                    Data = { Flags = (uint)bit, LocalID = localID },
                    List = list.Select(id => new Packets.ParcelAccessListReplyPacket.ListBlock { ID = id, Flags = (uint)bit }).ToArray(),
                });
    }

    public void RequestObjectOwners(Simulator simulator, int localID)
    {
        var world = World.Current;
        List<ParcelPrimOwners> owners;
        lock (world.Gate)
        {
            if (Client.Network.Region is not { } region || ParcelOf(localID) is not { } p) return;
            // In this stub, IsGroupOwned is always false and NewestPrim is today's date. A region
            // reports whether each owner is a group and when that owner's newest object there was
            // made.
            owners = region.Objects.Where(o => region.ParcelAt(o.Position) == p).GroupBy(o => o.Owner)
                .Select(g => new ParcelPrimOwners { OwnerID = g.Key, Count = g.Count(), OnlineStatus = world.Online.ContainsKey(g.Key), NewestPrim = DateTime.UtcNow.Date })
                .ToList();
        }
        World.Raise(Client, () => ParcelObjectOwnersReply?.Invoke(this, new ParcelObjectOwnersReplyEventArgs(simulator, owners)));
    }

    /// <summary>Send objects on a parcel back to their owners' lost and found (parcel owner only).</summary>
    public void ReturnObjects(Simulator simulator, int localID, ObjectReturnType type, List<UUID> ownerIDs)
    {
        var world = World.Current;
        if (Client.Network.Region is not { } region) return;
        List<WObject> gone;
        lock (world.Gate)
        {
            if (ParcelOf(localID) is not { } p || p.Owner != Client.Self.AgentID) return;
            gone = region.Objects.Where(o => region.ParcelAt(o.Position) == p && (
                type.HasFlag(ObjectReturnType.Owner) && o.Owner == p.Owner || type.HasFlag(ObjectReturnType.Other) && o.Owner != p.Owner
                || type.HasFlag(ObjectReturnType.List) && ownerIDs.Contains(o.Owner))).ToList();
            foreach (var o in gone)
            {
                region.Objects.Remove(o);
                world.Resident(o.Owner)?.Inventory?.Folders.FirstOrDefault(f => f.FolderType == FolderType.LostAndFound)?.Items
                    .Add(new WItem { Id = UUID.Random(), Name = o.Name, Desc = o.Desc, Type = "Object", Creator = o.Creator, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            }
        }
        foreach (var o in gone)
        {
            World.Log($"return by {Client.Self.Name} of {o.Name} ({o.Id})");
            ObjectManager.Killed(region, o.LocalId);
        }
    }
}

public class ParcelObjectOwnersReplyEventArgs(Simulator simulator, List<ParcelManager.ParcelPrimOwners> primOwners) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public List<ParcelManager.ParcelPrimOwners> PrimOwners { get; } = primOwners;
}

/// <summary>A parcel of land, as its region describes it.</summary>
public class Parcel
{
    public int LocalID;
    public UUID GlobalID;
    public string Name = "";
    public string Desc = "";
    public UUID OwnerID;
    public UUID GroupID;
    public bool IsGroupOwned;
    public int Area;
    public ParcelFlags Flags;
    public ParcelStatus Status;
    public ParcelCategory Category;
    public string MusicURL = "";
    public ParcelMedia Media;
    public UUID SnapshotID;
    public int SalePrice;
    public Vector3 UserLocation;
    public Vector3 UserLookAt;
    public LandingType Landing;
    public float Dwell;

    public Parcel(int localID) => LocalID = localID;

    public override string ToString() => Name;
}

/// <summary>A parcel as search and landmarks describe it.</summary>
public struct ParcelInfo
{
    public UUID ID;
    public UUID OwnerID;
    public string Name;
    public string Description;
    public int ActualArea;
    public int BillableArea;
    public bool Mature;
    public float GlobalX;
    public float GlobalY;
    public float GlobalZ;
    public string SimName;
    public UUID SnapshotID;
    public float Dwell;
    public int SalePrice;
    public int AuctionID;

    public ParcelInfo()
    {
        Name = ""; Description = ""; SimName = "";
    }
}

/// <summary>A parcel's media settings.</summary>
public struct ParcelMedia
{
    public UUID MediaID;
    public string MediaURL;
    public string MediaDesc;
    public string MediaType;
    public bool MediaAutoScale;
    public bool MediaLoop;
    public int MediaWidth;
    public int MediaHeight;

    public ParcelMedia()
    {
        MediaURL = ""; MediaDesc = ""; MediaType = "";
    }
}

/// <summary>
/// This stub has no Result property. LibreMetaverse's ParcelPropertiesEventArgs also carries the
/// result of the request.
/// </summary>
public class ParcelPropertiesEventArgs(Simulator simulator, Parcel parcel, int selectedPrims,
    int sequenceID, bool snapSelection) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public Parcel Parcel { get; } = parcel;
    public int SelectedPrims { get; } = selectedPrims;
    public int SequenceID { get; } = sequenceID;
    public bool SnapSelection { get; } = snapSelection;
}

public class ParcelInfoReplyEventArgs(ParcelInfo parcel) : EventArgs
{
    public ParcelInfo Parcel { get; } = parcel;
}

public class ParcelDwellReplyEventArgs(UUID parcelID, int localID, float dwell) : EventArgs
{
    public UUID ParcelID { get; } = parcelID;
    public int LocalID { get; } = localID;
    public float Dwell { get; } = dwell;
}

public partial class ParcelManager
{
    /// <summary>Whether this avatar may change a parcel: its owner, or for a group's parcel a member with the land powers.</summary>
    bool MayChange(WParcel p)
    {
        if (p.Owner == Client.Self.AgentID) return true;
        var world = World.Current;
        return p.Group != UUID.Zero && world.Group(p.Group) is { } g
            && g.Roles.Where(r => r.Id == UUID.Zero || r.Members.Contains(Client.Self.AgentID))
                .Any(r => ((GroupPowers)r.Powers).HasFlag(GroupPowers.LandOptions));
    }

    /// <summary>A ParcelPropertiesUpdate body: the parcel's name, description, flags, music and media. False when not allowed.</summary>
    internal bool Update(StructuredData.OSDMap u)
    {
        var world = World.Current;
        lock (world.Gate)
        {
            if (ParcelOf(u["local_id"].AsInteger()) is not { } p || !MayChange(p)) return false;
            if (u.ContainsKey("name")) p.Name = u["name"].AsString();
            if (u.ContainsKey("description")) p.Desc = u["description"].AsString();
            if (u.ContainsKey("music_url")) p.Music = u["music_url"].AsString();
            if (u.ContainsKey("media_url")) p.Media = u["media_url"].AsString();
            if (u.ContainsKey("group_id")) p.Group = u["group_id"].AsUUID();
            if (u.TryGetValue("parcel_flags", out var f))
                p.Flags = f is StructuredData.OSDBinary bin && bin.AsBinary() is { Length: 4 } b
                    ? (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3] : f.AsUInteger();
        }
        World.Log($"parcel {u["local_id"].AsInteger()} changed by {Client.Self.Name}");
        // The others standing on the parcel hear its new properties, as the region tells them.
        if (Client.Network.Region is { } region)
            foreach (var c in World.Current.InRegion(region, Client))
                if (c.Network.CurrentSim is { } sim && c.Self.SimPosition is var at && ParcelOf(u["local_id"].AsInteger()) == region.ParcelAt(at))
                    c.Parcels.RequestParcelProperties(sim, at.Y, at.X, at.Y, at.X, 0, false);
        return true;
    }

    /// <summary>A section of a new access or ban list; the first section replaces the list.</summary>
    internal void UpdateAccessList(Packets.ParcelAccessListUpdatePacket packet)
    {
        lock (World.Current.Gate)
        {
            if (ParcelOf(packet.Data.LocalID) is not { } p || !MayChange(p)) return;
            var list = ((AccessList)packet.Data.Flags).HasFlag(AccessList.Ban) ? p.Ban : p.Access;
            if (packet.Data.SequenceID <= 1) list.Clear();
            list.AddRange(packet.List.Where(e => e.ID != UUID.Zero && !list.Contains(e.ID)).Select(e => e.ID));
        }
    }

    internal void SetCleanTime(int localID, int minutes)
    {
        lock (World.Current.Gate)
            if (ParcelOf(localID) is { } p && MayChange(p)) p.CleanTime = minutes;
    }
}
