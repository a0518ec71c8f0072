using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// One attachment this tab wears, rezzed on the bot. <see cref="Hud"/> is null until it's known.
/// </summary>
internal sealed class OpenHud
{
    /// <summary>The worn object's root.</summary>
    public required UUID Root { get; init; }
    /// <summary>
    /// The inventory item the attachment was worn from, kept beside Root, the rezzed object's root.
    /// </summary>
    public required UUID Item { get; init; }
    public required string Name { get; init; }
    /// <summary>The very node the Wearing section holds, kept rather than found again: two
    /// attachments under one name are two rows.</summary>
    public required InvFolder Folder { get; init; }
    /// <summary>
    /// Settable, since it stays null until the attachment is known.
    /// </summary>
    public HudOf? Hud { get; set; }
}
