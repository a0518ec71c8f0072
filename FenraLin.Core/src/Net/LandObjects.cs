using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>An owner of objects on a parcel: an avatar or a group, how many objects they own there,
/// whether they are online, and when the newest of them was placed.</summary>
public sealed record LandObjectOwner(UUID Id, bool IsGroup, int Count, bool Online, DateTime Newest);

/// <summary>An avatar's entry in a parcel's access list, with when it ends and its flags.</summary>
public sealed record LandEntry(UUID Id, int Until, uint Flags = 0);
