using LibreMetaverse;

namespace FenraLin.Model;

/// <summary>
/// One inventory item embedded in a notecard: its position, id, name, asset
/// and inventory type, and the owner's permissions.
/// </summary>
public sealed record EmbeddedItem(
    int Index,
    UUID ItemId,
    string Name,
    string AssetType,
    string InvType,
    uint OwnerMask)
{
    /// <summary>Copyable by its owner, same test as <see cref="InvItem.CanCopy"/>.</summary>
    public bool CanCopy => (OwnerMask & Perm.Copy) != 0;
}
