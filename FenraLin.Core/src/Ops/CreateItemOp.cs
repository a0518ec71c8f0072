using System.Text.Json.Serialization;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>
/// Create a notecard or script asset and add it to its folder. <see cref="InvOp.Target"/> is the new
/// item's client-minted id, taken from the op's own id when it is constructed.
/// </summary>
public sealed class CreateItemOp : InvOp
{
    /// <summary>"notecard" or "script".</summary>
    public string Kind { get; set; } = "notecard";
    /// <summary>
    /// An unparsable Parent reads as UUID.Zero, which Check then treats as a missing folder.
    /// </summary>
    public string Parent { get; set; } = "";
    public string ParentName { get; set; } = "";

    /// <summary>The name it's created with.</summary>
    public string Name { get; set; } = "";

    /// <summary>The text the asset is created from.</summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// The id of the item this create actually made, so a replay that already ran is recognised.
    /// </summary>
    public string Made { get; set; } = "";
    /// <summary>
    /// UUID.Zero means not yet made, so the idempotence check in Check is skipped.
    /// </summary>
    [JsonIgnore] public UUID MadeId => UUID.TryParse(Made, out var u) ? u : UUID.Zero;

    /// <summary>Ignored on a notecard. Old journals read as true.</summary>
    public bool Mono { get; set; } = true;

    /// <summary>
    /// Kept in the journal; nothing in this class reads it.
    /// </summary>
    public string Trigger { get; set; } = "";

    /// <summary>
    /// Whether the created item is to be activated once it has been made.
    /// </summary>
    public bool Activate { get; set; }

    /// <summary>The compiler's errors and warnings, in full. Empty on a notecard.</summary>
    public List<string> CompileErrors { get; set; } = new();

    /// <summary>
    /// The id of the item this create replaces, if any.
    /// </summary>
    public string ReplaceWith { get; set; } = "";

    public CreateItemOp()
    {
        // Id must be a 32-hex-digit "N" Guid string or ParseExact throws; the item id thus equals
        // the op id, so a replay reuses the same item id.
        Target = new UUID(Guid.ParseExact(Id, "N")).ToString();
    }

    /// <summary>
    /// A pending create is shown under the name it will get, since no item exists yet.
    /// </summary>
    public override string PendingName => Name;

    [JsonIgnore] public UUID ParentId => UUID.TryParse(Parent, out var u) ? u : UUID.Zero;

    /// <summary>The transaction type and the asset type for this kind. A script's transaction type is
    /// "lsltext", its asset type "lsl".</summary>
    public static (string TransactionType, string AssetType) TypesOf(string kind) => kind switch
    {
        "script" => ("lsltext", "lsl"),
        "gesture" => ("gesture", "gesture"),
        _ => ("notecard", "notecard"),
    };

    /// <summary>
    /// Example: new script "Door" in Objects.
    /// </summary>
    public override string Describe() => $"new {Kind} \"{Name}\" in {ParentName}";

    // A create is never Gone: another asset can always be made. Only its folder has to exist.
    public override (OpCheck, string) Check(InventoryModel truth)
    {
        // Idempotence for replay: if this precise item is already in the model it was already made.
        if (MadeId != UUID.Zero && truth.Items.ContainsKey(MadeId)) return (OpCheck.AlreadyDone, "already made");
        // A missing folder is a Conflict rather than Gone, because the create itself can still be
        // made elsewhere.
        if (!truth.Folders.ContainsKey(ParentId)) return (OpCheck.Conflict, $"the folder it goes in ({ParentName}) is gone");
        return (OpCheck.Ready, "");
    }

    /// <summary>
    /// Creation goes through the asset upload, not a patch, so the patch is empty.
    /// </summary>
    public override OSDMap BuildPatch(InventoryModel truth) => new();
}
