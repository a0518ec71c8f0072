using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>An incoming offer or prompt awaiting the operator's answer: a teleport or friendship
/// offer, a group invitation, an item handed across, or a prompt from an object.</summary>
public sealed class Offer
{
    /// <summary>Stable identity for view-model bookkeeping (matching the panel to its view).</summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// Selects the Title wording. Any kind not listed there shows the raw Message.
    /// </summary>
    public OfferKind Kind { get; init; }
    /// <summary>The offering agent, or a group's founder on an invitation.</summary>
    public UUID FromId { get; init; }
    /// <summary>
    /// Kept alongside FromId so that an answer can refer back to the offer's session.
    /// </summary>
    public UUID SessionId { get; init; }
    /// <summary>For inventory offers: the offered item.</summary>
    public UUID ItemId { get; init; }

    /// <summary>The headline the alert banner shows: built from the offer kind and who made it.</summary>
    public string Title => Kind switch
    {
        OfferKind.Teleport => $"Teleport offer from {Who}",
        OfferKind.Inventory => $"{Who} offers {(AssetType == AssetType.Folder ? "a folder" : "an item")}: {Message}",
        OfferKind.ObjectInventory => $"Object \"{FromName}\" offers: {Message}",
        OfferKind.GroupInvite => $"{InviteTitle(Message, FromName)}{(Fee > 0 ? $" (fee L${Fee})" : "")}",
        OfferKind.Friendship => $"Friendship offer from {Who}",
        OfferKind.NoticeAttachment => $"Notice attachment from {FromName}: {Message}",
        OfferKind.TeleportRequest => $"{Who} asks you for a teleport",
        _ => Message,
    };

    /// <summary>How the offering agent is named in offer titles: their name without a trailing
    /// " Resident", through the show-names mapping.</summary>
    private string Who => SlSession.ShowName(FromId,
        FromName.EndsWith(" Resident", StringComparison.Ordinal)
            ? FromName.Substring(0, FromName.Length - " Resident".Length)
            : FromName);

    /// <summary>The group and sender of a group invite, read from its message. The group is the
    /// text after "Group:", the sender is what precedes " (…) has invited". Without a match the
    /// sender falls back to the offering name, and the group is left out.</summary>
    public static string InviteTitle(string message, string fromName)
    {
        // Lazy match anchored at the start, so the sender is the text before the first " (…) has
        // invited". With "Ann Lee (Owner) has invited you", the sender is "Ann Lee".
        var who = System.Text.RegularExpressions.Regex.Match(message, @"^(.+?) \([^)]*\) has invited");
        // After "Group:", one optional line break may sit between the label and the name. The name
        // stops at the end of its line, or at a colon followed by space, a line break or the end
        // that isn't part of a "::" pair. "Group: Builders: join now" yields "Builders".
        var group = System.Text.RegularExpressions.Regex.Match(message,
            @"Group:[ \t]*\r?\n?[ \t]*([^\r\n]+?)(?:(?<!:):(?=[ \t]|\r?\n|$)|[ \t]*(?:\r?\n|$))");
        // The fallback can be empty when FromName is "", and then the title carries no " from"
        // part.
        var sender = who.Success ? who.Groups[1].Value.Trim() : fromName;
        // A message matching neither pattern still gives the bare "Group invitation", plus the
        // sender fallback if there is one.
        return "Group invitation" + (group.Success ? $" to {group.Groups[1].Value.Trim()}" : "") +
               (sender.Length > 0 ? $" from {sender}" : "");
    }

    /// <summary>The offering agent's full name ("First Last"), or an object's name.</summary>
    public string FromName { get; init; } = "";
    /// <summary>
    /// Defaults to "" rather than null, so the titles interpolate it without a null check.
    /// </summary>
    public string Message { get; init; } = "";
    /// <summary>
    /// Local time, taken when the record is built rather than when the grid sent it.
    /// </summary>
    public DateTime Received { get; init; } = DateTime.Now;
    /// <summary>True once accepted/declined, so the alert disables its buttons.</summary>
    public bool Answered { get; set; }
    /// <summary>For group invitations: the group.</summary>
    public UUID GroupId { get; init; }
    /// <summary>For group invitations: the offered role.</summary>
    public UUID RoleId { get; init; }
    /// <summary>The group invite fee demanded by a fee-collecting group.</summary>
    public int Fee { get; init; }
    /// <summary>For inventory offers: the offered item's asset type (folder vs a single item).</summary>
    public AssetType AssetType { get; init; } = AssetType.Unknown;
    /// <summary>Offers that arrived through the offline service rather than live.</summary>
    public bool ViaOfflineService { get; init; }
}
