namespace FenraLin.Net;

/// <summary>What a directory search looks for, and so what a hit is: a hit carries the kind it was
/// searched under, and the hit names stand for the same values.</summary>
public enum DirKind { People, Places, Groups, Event, Voice, Avatar = People, Person = People, Parcel = Places, Group = Groups }

/// <summary>How people's names are shown.</summary>
public enum NameStyle { Display, User, Both }

/// <summary>What an incoming offer is.</summary>
public enum OfferKind
{
    /// <summary>
    /// Values in the order incoming offers are classified.
    /// </summary>
    Teleport,
    Inventory,
    ObjectInventory,
    GroupInvite,
    Friendship,
    NoticeAttachment,
    /// <summary>
    /// A request to be teleported, unlike Teleport, which is an offer to take us.
    /// </summary>
    TeleportRequest,
}

/// <summary>How far the radar looks.</summary>
public enum RadarRange { Chat, Region }
