namespace FenraLin.Net;

/// <summary>What an object record saw in an <c>ObjectPropertiesFamily</c> — the questions a
/// resident asks about a thing they were handed.</summary>
/// <command>Inspect</command>
public sealed class ObjectFacts
{
    public LibreMetaverse.UUID Id { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public LibreMetaverse.UUID OwnerId { get; init; }
    public LibreMetaverse.UUID GroupId { get; init; }
    public LibreMetaverse.UUID LastOwnerId { get; init; }
    public LibreMetaverse.UUID CreatorId { get; init; }
    /// <summary>When the sim says the object was <i>first</i> rezzed.</summary>
    public DateTime Created { get; init; }
    public LibreMetaverse.SaleType SaleType { get; init; }
    public int SalePrice { get; init; }
    public uint BaseMask { get; init; }
    public uint OwnerMask { get; init; }
    public uint GroupMask { get; init; }
    public uint EveryoneMask { get; init; }
    public uint NextOwnerMask { get; init; }
    public LibreMetaverse.UUID FolderId { get; init; }
    /// <summary>Empty on a message that does not carry the family.</summary>
    public string TouchName { get; init; } = "";
    public string SitName { get; init; } = "";
    /// <summary>True only on a message carrying the whole family, slots and all.</summary>
    public bool Full { get; init; }
    public DateTime Fetched { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Any sale type other than Not counts as for sale, even when SalePrice is zero.
    /// </summary>
    public bool ForSale => SaleType != LibreMetaverse.SaleType.Not;
    /// <summary>
    /// Requires a non-zero group so that an unset owner and unset group, both zero, never read as
    /// group-owned.
    /// </summary>
    public bool GroupOwned => OwnerId == GroupId && GroupId != LibreMetaverse.UUID.Zero;

    /// <summary>A copy of these facts with the creation stamp replaced.</summary>
    public ObjectFacts WithCreated(DateTime created) =>
        new()
        {
            Id = Id, Name = Name, Description = Description, OwnerId = OwnerId, GroupId = GroupId,
            LastOwnerId = LastOwnerId, CreatorId = CreatorId, Created = created, SaleType = SaleType, SalePrice = SalePrice,
            BaseMask = BaseMask, OwnerMask = OwnerMask, GroupMask = GroupMask, EveryoneMask = EveryoneMask,
            NextOwnerMask = NextOwnerMask, FolderId = FolderId, TouchName = TouchName, SitName = SitName,
            Full = Full, Fetched = Fetched,
        };

    /// <summary>Microseconds since the Unix epoch, as the reply field carries them. Zero
    /// seconds, or a value past the end of year 9999, reads as no date.</summary>
    public static DateTime CreatedFrom(ulong microseconds)
    {
        // Integer division drops sub-second microseconds, so any value under one million gives
        // zero seconds and reads as no date.
        var seconds = microseconds / 1_000_000;
        // 253402300799 is the last second of 9999-12-31 UTC; anything larger would make
        // FromUnixTimeSeconds throw, so it maps to default instead.
        return seconds is > 0 and <= 253402300799 // Unix epoch through year 9999
            ? DateTimeOffset.FromUnixTimeSeconds((long)seconds).UtcDateTime
            : default;
    }
}
