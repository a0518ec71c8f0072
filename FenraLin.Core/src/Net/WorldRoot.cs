using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>A root object rezzed in the current region, as its last update described it: what
/// <see cref="NearObject"/> snapshots are made from.</summary>
public sealed record WorldRoot(
    UUID Id,
    uint LocalId,
    Vector3 Position,
    Quaternion Rotation,
    PrimFlags Flags,
    ClickAction Click,
    UUID OwnerId,
    string Text,
    PCode Kind,
    bool HasMedia);
