using LibreMetaverse;

namespace FenraLin.Rlv;

/// <summary>One worn attachment: the object, its inventory item and its attachment point.</summary>
public sealed record RlvAttachment(UUID Object, UUID Item, int Point);

/// <summary>
/// Where a command came from: what is worn, and which of it sent the command,
/// when that is known.
/// </summary>
public sealed record RlvContext(IReadOnlyList<RlvAttachment> Attachments, RlvAttachment? Caller);
