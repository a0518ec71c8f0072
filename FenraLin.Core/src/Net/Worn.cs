using System.Collections.Generic;
using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>
/// One attachment of someone's <see cref="OutfitOf" />. <c>Point</c> is the attachment point number.
/// <see cref="Touchable" /> tells whether a local id for touching the object is known.
/// </summary>
public sealed record WornThing(UUID Id, uint LocalId, int Point, ObjectFacts? Facts, uint TouchLocal = 0)
{
    /// <summary>
    /// Zero means no touch id is known; LocalId is not consulted, so a thing with a nonzero LocalId
    /// can still be untouchable.
    /// </summary>
    public bool Touchable => TouchLocal != 0;
    /// <summary>
    /// Missing facts and an empty name both show the same placeholder, so callers cannot tell the
    /// two apart by Name.
    /// </summary>
    public string Name => Facts?.Name is { Length: > 0 } name ? name : "(no name yet)";

    /// <summary>The thing's own description if there is one; otherwise "". The "(No Description)" placeholder
    /// counts as none.</summary>
    public string Description => Facts?.Description is { Length: > 0 } d && d != "(No Description)" ? d : "";

    /// <summary>The creator from <see cref="ObjectFacts.CreatorId" /> when the facts are full; otherwise
    /// <see cref="UUID.Zero" />.</summary>
    public UUID CreatorId => Facts is { Full: true } f ? f.CreatorId : UUID.Zero;

    /// <summary>The attachment point's name.</summary>
    public string PointName => Rlv.WearReplace.PointName(Point);
}

public sealed record OutfitOf(UUID Avatar, IReadOnlyList<WornThing> Things, bool InRegion, bool AllNamed);

public sealed record AbuseSubject(UUID ObjectId, string ObjectName, UUID AbuserId, string AbuserName, Vector3 Position);
