using System.Text.Json.Serialization;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>
/// Edit a notecard or script <b>asset</b> to new text. One recorded step; for a script the new text
/// has already been compiled by the time this is created.
/// </summary>
public sealed class UpdateNotecardOp : InvOp
{
    // Identified by the asset the item pointed at when it was edited.
    public string OldAsset { get; set; } = "";
    /// <summary>
    /// Null when the old text was not kept; only the asset id is needed to detect a change
    /// elsewhere.
    /// </summary>
    public string? OldText { get; set; }
    public string NewText { get; set; } = "";
    public string NewAsset { get; set; } = "";

    /// <summary>"notecard" or "script".</summary>
    public string Kind { get; set; } = "notecard";

    /// <summary>A script's compile target. Ignored on a notecard; old journals read as true.</summary>
    public bool Mono { get; set; } = true;

    /// <summary>The compiler's errors and warnings, kept in the journal. Empty on a notecard and on a clean script.</summary>
    public List<string> CompileErrors { get; set; } = new();

    /// <summary>The compile target before this update. Null on journals from before it was kept.</summary>
    public bool? OldMono { get; set; }

    /// <summary>
    /// An empty or unparsable OldAsset becomes UUID.Zero, so a later compare sees any real asset as
    /// changed.
    /// </summary>
    [JsonIgnore] public UUID OldAssetId => UUID.TryParse(OldAsset, out var u) ? u : UUID.Zero;
    [JsonIgnore] public bool IsScript => Kind == "script";

    /// <summary>
    /// Describe reports only the new text's length, formatted with thousands separators, e.g.
    /// 12,345 characters.
    /// </summary>
    public override string Describe()
        => IsScript ? $"{TargetName}: new script source ({NewText.Length:N0} characters, {(Mono ? "Mono" : "LSL2")})" : $"{TargetName}: new notecard text ({NewText.Length:N0} characters)";

    public override (OpCheck, string) Check(InventoryModel truth)
    {
        var what = IsScript ? "script" : "notecard";
        // Gone is checked before modify rights, so a deleted item never reports a permission
        // conflict.
        if (!truth.Items.TryGetValue(TargetId, out var it)) return (OpCheck.Gone, $"the {what} no longer exists");
        if (!it.CanModify) return (OpCheck.Conflict, "you can no longer modify it");
        // A script whose asset is still empty is not taken as changed elsewhere.
        if (!Force && it.AssetId != OldAssetId && !(IsScript && it.AssetId == UUID.Zero)) return (OpCheck.Conflict, $"the {what} was changed elsewhere since you edited it");
        return (OpCheck.Ready, "");
    }

    /// <summary>
    /// The edit replaces the asset rather than moving the item, so the patch is always empty.
    /// </summary>
    public override OSDMap BuildPatch(InventoryModel truth) => new();
}
