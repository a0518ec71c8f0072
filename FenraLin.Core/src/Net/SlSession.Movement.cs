using System;
using System.Text.Json.Nodes;
using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>
/// Permission checks for an object whose contents are being shown.
/// </summary>
public sealed record ContentsOf(UUID Id, uint LocalId, string Name, PrimFlags Flags, bool Attached)
{
    /// <summary>You own it. Attachments are on your avatar, so they are yours to do with what you will.</summary>
    public bool YouOwn => Attached || Flags.HasFlag(PrimFlags.ObjectYouOwner);

    /// <summary>You may edit it: an attachment reporting no flags, or an object with the modify bit.</summary>
    public bool CanModify => (Attached && Flags == PrimFlags.None) || Flags.HasFlag(PrimFlags.ObjectModify);

    /// <summary>You may drop inventory into it: you can modify it, or the owner set the allow-inventory-drop bit.</summary>
    public bool TakesDrops => CanModify || Flags.HasFlag(PrimFlags.AllowInventoryDrop);

    /// <summary>
    /// Set when the object holds at least one script.
    /// </summary>
    public bool Scripted => Flags.HasFlag(PrimFlags.Scripted);
}
