/*
 * Records a give of an item or folder to a recipient without changing the local model, since
 * BuildPatch returns an empty map. Check decides whether it can still run: a folder need only
 * still exist, while an item must exist and be transferable.
 */
using System.Text.Json.Serialization;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>
/// Give an item or folder to someone. The original stays in your inventory.
/// </summary>
public sealed class GiveOp : InvOp
{
    public string Recipient { get; set; } = "";
    public string RecipientName { get; set; } = "";

    public string Dest { get; set; } = "";
    public string DestName { get; set; } = "";
    public bool IsFolder { get; set; }

    /// <summary>
    /// Text that doesn't parse as a UUID yields UUID.Zero rather than throwing.
    /// </summary>
    [JsonIgnore] public UUID RecipientId => UUID.TryParse(Recipient, out var u) ? u : UUID.Zero;
    [JsonIgnore] public UUID DestId => UUID.TryParse(Dest, out var u) ? u : UUID.Zero;

    /// <summary>
    /// An empty DestName is described as an offer rather than a give into a named folder.
    /// </summary>
    public override string Describe()
        => DestName.Length > 0
            ? $"{TargetName}: give to {RecipientName}, into {DestName}"
            : $"{TargetName}: offer to {RecipientName}";

    // A give has no patch: the original stays where it is.
    public override OSDMap BuildPatch(InventoryModel truth) => new();

    public override (OpCheck, string) Check(InventoryModel truth)
    {
        // A folder is never checked for transfer permission, only for existence.
        if (IsFolder)
        {
            if (!truth.Folders.ContainsKey(TargetId)) return (OpCheck.Gone, "the folder no longer exists");
            return (OpCheck.Ready, "");
        }
        if (!truth.Items.TryGetValue(TargetId, out var it)) return (OpCheck.Gone, "the item is no longer in your inventory");
        if (!it.CanTransfer) return (OpCheck.Conflict, "it's no-transfer");
        return (OpCheck.Ready, "");
    }
}
