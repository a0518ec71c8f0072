namespace FenraLin.Net;

/// <summary>Parcel flags.</summary>
public static class PF
{
    /// <summary>
    /// Each flag is one bit of the parcel's flag word, so a value is tested with (flags &amp; PF.X)
    /// != 0.
    /// </summary>
    public const uint AllowFly = 0x00000001;
    public const uint AllowOtherScripts = 0x00000002;
    public const uint ForSale = 0x00000004;
    public const uint AllowLandmark = 0x00000008;
    public const uint AllowTerraform = 0x00000010;
    public const uint AllowDamage = 0x00000020;
    public const uint CreateObjects = 0x00000040;
    public const uint ForSaleObjects = 0x00000080;
    public const uint UseAccessGroup = 0x00000100;
    public const uint UseAccessList = 0x00000200;
    public const uint UseBanList = 0x00000400;
    public const uint UsePassList = 0x00000800;
    public const uint ShowDirectory = 0x00001000;
    public const uint AllowDeedToGroup = 0x00002000;
    public const uint ContributeWithDeed = 0x00004000;
    public const uint SoundLocal = 0x00008000;
    public const uint SellParcelObjects = 0x00010000;
    public const uint AllowPublish = 0x00020000;
    public const uint MaturePublish = 0x00040000;
    /// <summary>
    /// Bits 0x00080000 to 0x00100000 and 0x00800000 to 0x01000000 have no constant here.
    /// </summary>
    public const uint RestrictPushObject = 0x00200000;
    public const uint DenyAnonymous = 0x00400000;
    public const uint AllowGroupScripts = 0x02000000;
    public const uint CreateGroupObjects = 0x04000000;
    public const uint AllowAllObjectEntry = 0x08000000;
    public const uint AllowGroupObjectEntry = 0x10000000;
    public const uint AllowVoiceChat = 0x20000000;
    public const uint UseEstateVoiceChan = 0x40000000;
    /// <summary>
    /// The u suffix keeps the top bit as an unsigned value rather than a negative int.
    /// </summary>
    public const uint DenyAgeUnverified = 0x80000000u;
}

/// <summary>How widely an object derez acts; Take returns a copy when copyable.</summary>
public enum Derez : byte
{
    /// <summary>A new item in the named folder; attachments (always copy-derived); sends PID.</summary>
    TakeCopy = 0x01,
    /// <summary>Into Current Outfit when attachment, Objects when loose.</summary>
    Take = 0x04,
    /// <summary>
    /// Moves the object to the trash folder.
    /// </summary>
    Trash = 0x06,
    /// <summary>HUDs return to their wearer (their named folder applies); anything else is just returned.</summary>
    ReturnToOwner = 0x09,
}

/// <summary>A parcel's access lists and their limits (L7).</summary>
public static class LandList
{
    /// <summary>
    /// Bits select which lists one request concerns; they combine, as All does.
    /// </summary>
    public const uint Access = 1 << 0;

    /// <summary>On a private estate, entry onto the parcel is still banned.</summary>
    public const uint Ban = 1 << 1;

    // XP is separate from the access lists, but still belongs in the one packet.
    public const uint AllowExperience = 1 << 3;

    /// <summary>
    /// Bit 2 is unused, so All is 0b11011, which is 27.
    /// </summary>
    public const uint BlockExperience = 1 << 4;

    /// <summary>
    /// Every list at once.
    /// </summary>
    public const uint All = Access | Ban | AllowExperience | BlockExperience;

    /// <summary>
    /// The most entries an access or ban list may hold.
    /// </summary>
    public const int MaxPeople = 300;

    /// <summary>
    /// The most experiences an allow or block list may hold.
    /// </summary>
    public const int MaxExperiences = 24;

    /// <summary>
    /// Entries sent per packet; a full list of 300 takes 7 packets, six of 48 and one of 12.
    /// </summary>
    public const int PerPacket = 48;
}
