using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>
/// What the logged-in avatar may change about a parcel, boiled down from
/// its group powers. Used to grey out the buttons it can't use.
/// </summary>
public sealed record LandRights(bool Identity, bool Options, bool Landing,
    bool Media, bool Search, bool Allowed, bool Banned,
    bool ReturnOwner, bool ReturnGroup, bool ReturnOther, bool SetGroup,
    bool AllowDeed)
{
    public static readonly LandRights None =
        new(false, false, false, false, false, false, false, false, false, false, false, false);

    /// <summary>What <paramref name="agent"/> may set on 
    /// <paramref name="p"/>. <paramref name="hasPower"/> answers 
    /// whether we hold the given power in the group that owns the parcel, 
    /// <paramref name="blockSearch"/> turns the search setting off and
    /// <paramref name="inGroup"/> whether we belong to a group (needed for 
    /// AllowDeed)</summary>
    public static LandRights Of(LandParcel p, UUID agent,
        Func<UUID, GroupPowers, bool> hasPower, bool blockSearch, Func<UUID, bool> inGroup)
    {
        // An owner holds every right outright; otherwise the parcel must be group-land, and None
        // is never passed to hasPower, so SetGroup on another's parcel is always false.
        bool Owned(GroupPowers power) =>
            p.OwnerId == agent
            || (!p.IsPublic && power != GroupPowers.None // "I've got no power" isn't an answer it should be asked
                && hasPower(p.OwnerId, power));

        // Owned plus a further check: an owner may change settings only while the parcel is
        // Leased, while group powers apply whatever the status.
        bool Modifiable(GroupPowers power) =>
            Owned(power) && (p.OwnerId != agent || p.Status == (int)ParcelStatus.Leased);

        // Search also needs blockSearch off, and Allowed also needs the region to allow the access
        // override.
        return new LandRights(
            Identity: Modifiable(GroupPowers.LandChangeIdentity),
            Options: Modifiable(GroupPowers.LandOptions),
            Landing: Modifiable(GroupPowers.SetLandingPoint),
            Media: Modifiable(GroupPowers.ChangeMedia),
            Search: Modifiable(GroupPowers.FindPlaces) && !blockSearch,
            Allowed: p.RegionAllowAccessOverride && Modifiable(GroupPowers.LandManageAllowed),
            Banned: Modifiable(GroupPowers.LandManageBanned),
            ReturnOwner: Modifiable(GroupPowers.ReturnGroupOwned),
            ReturnGroup: Modifiable(GroupPowers.ReturnGroupSet),
            ReturnOther: Modifiable(GroupPowers.ReturnNonGroup),
            SetGroup: Modifiable(GroupPowers.None) && !p.IsGroupOwned,
            AllowDeed: p.OwnerId == agent && p.GroupId != UUID.Zero && inGroup(p.GroupId));
    }

    public bool AnyReturn => ReturnOwner || ReturnGroup || ReturnOther;
    /// <summary>
    /// AllowDeed is left out, so a parcel the owner can only deed still counts as nothing to
    /// change.
    /// </summary>
    public bool Any => Identity || Options || Landing || Media || Search
        || Allowed || Banned || AnyReturn || SetGroup;
}
