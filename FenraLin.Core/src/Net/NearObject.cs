using LibreMetaverse;

namespace FenraLin.Net;

/// <remarks>A snapshot of one nearby object, taken from the properties <see cref="NearObjects" /> already holds.
/// Every affordance below is computed from those properties alone.</remarks>
public sealed record NearObject(
    UUID Id,
    uint LocalId,
    Vector3 Position,
    double Distance,
    PrimFlags Flags,
    ClickAction Click,
    UUID OwnerId,
    string HoverText,
    PCode Kind,
    ObjectFacts? Facts,
    bool SatOn,
    bool HasMedia = false)
{
    /// <summary>
    /// An empty or missing name falls back to a placeholder by kind, and both tree codes share one.
    /// </summary>
    public string Name => Facts?.Name is { Length: > 0 } name ? name
        : Kind is PCode.Tree or PCode.NewTree ? "(a tree)"
        : Kind == PCode.Grass ? "(grass)"
        : "(object)";

    public bool YouOwn => Flags.HasFlag(PrimFlags.ObjectYouOwner);
    public bool Scripted => Flags.HasFlag(PrimFlags.Scripted);

    /// <summary>
    /// An object is touchable when it carries the touch flag, or when it is scripted and its click action is
    /// <see cref="ClickAction.Touch" />.
    /// </summary>
    public bool Touchable => Flags.HasFlag(PrimFlags.Touch) || (Click == ClickAction.Touch && Scripted);

    /// <summary>
    /// An object is sittable when its click action is <see cref="ClickAction.Sit" />, or when its facts carry a
    /// <see cref="ObjectFacts.SitName" />.
    /// </summary>
    public bool Sittable =>
        Click == ClickAction.Sit || !string.IsNullOrEmpty(Facts?.SitName);
    public bool Payable => Flags.HasFlag(PrimFlags.Money);
    /// <summary>
    /// Reads false while facts are absent.
    /// </summary>
    public bool ForSale => Facts?.ForSale ?? false;
    /// <summary>
    /// The owner can always take; anyone else needs both modify and transfer rights.
    /// </summary>
    public bool CanTake => YouOwn || (Flags.HasFlag(PrimFlags.ObjectModify) && Transferable);
    /// <summary>
    /// The copy flag is required even for the owner; ownership only stands in for transfer.
    /// </summary>
    public bool CanCopy => Flags.HasFlag(PrimFlags.ObjectCopy) && (YouOwn || Transferable);
    /// <summary>
    /// Either the transfer flag or the transfer bit of the owner mask is enough; without facts only
    /// the flag counts.
    /// </summary>
    private bool Transferable => Flags.HasFlag(PrimFlags.ObjectTransfer) || (Facts is { } f && (f.OwnerMask & (uint)PermissionMask.Transfer) != 0);
}
