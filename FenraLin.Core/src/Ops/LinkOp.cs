using System.Text.Json.Serialization;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>Make a link to an item or folder in a folder.</summary>
public sealed class LinkOp : InvOp
{
    /// <summary>
    /// Kept as text; DestId turns an empty or bad value into UUID.Zero, which fails the destination
    /// check.
    /// </summary>
    public string Dest { get; set; } = "";
    public string DestName { get; set; } = "";

    /// <summary>
    /// The new link's id, filled once it has been made, then stored.
    /// </summary>
    public string Made { get; set; } = "";
    /// <summary>
    /// Decides whether TargetId is looked up among folders or items.
    /// </summary>
    public bool IsFolder { get; set; }

    [JsonIgnore] public UUID DestId => UUID.TryParse(Dest, out var u) ? u : UUID.Zero;
    [JsonIgnore] public UUID MadeId => UUID.TryParse(Made, out var u) ? u : UUID.Zero;

    public override string Describe()
        => $"{TargetName}: link in {DestName}";

    // A link has no patch.
    public override OSDMap BuildPatch(InventoryModel truth) => new();

    /// <summary>
    /// The made id wins first, so a replay of an already-made link is a no-op.
    /// Otherwise: the thing must still exist, and the destination must.
    /// </summary>
    public override (OpCheck, string) Check(InventoryModel truth)
    {
        // Checked first so a replay after success is AlreadyDone even if the target has since
        // gone.
        if (MadeId != UUID.Zero && truth.Items.ContainsKey(MadeId))
            return (OpCheck.AlreadyDone, "already linked");
        if (IsFolder ? !truth.Folders.ContainsKey(TargetId) : !truth.Items.ContainsKey(TargetId))
            return (OpCheck.Gone, $"the {(IsFolder ? "folder" : "item")} no longer exists");
        // The target is checked before the destination, so a vanished target reports Gone, not
        // Conflict.
        if (!truth.Folders.ContainsKey(DestId))
            return (OpCheck.Conflict, $"the destination ({DestName}) doesn't exist");
        return (OpCheck.Ready, "");
    }
}
