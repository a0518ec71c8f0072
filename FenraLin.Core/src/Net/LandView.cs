namespace FenraLin.Net;

/// <summary>One parcel's land rights — what both the land studio and the object dialog's
/// Land section show.</summary>
/// <command>Land</command>
public sealed record LandView(
    LandParcel Parcel,
    LandRights Rights,
    LandRegion Region,
    IReadOnlyList<LandEntry> Allowed,
    IReadOnlyList<LandEntry> Banned,
    IReadOnlyList<LandEntry> AllowedExperiences,
    IReadOnlyList<LandEntry> BlockedExperiences,
    float? Traffic,
    LandCovenant Covenant);
