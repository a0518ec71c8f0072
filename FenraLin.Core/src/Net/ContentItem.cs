/*
 * Immutable record bundling an InvItem with an owner UUID and two flags, where Running may be
 * null.
 */
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Net;

public sealed record ContentItem(InvItem Item, UUID OwnerId, bool? Running, bool Mono);
