/*
 * Tracks an avatar's open prompts as numbered records and turns them, and the core records they
 * wrap, into JSON. Add gives each prompt the next id and trims the oldest menus beyond the cap.
 * Each removal goes through Drop, which raises Resolved with how the prompt ended. The Describe
 * overloads build the Info payload for offers, script menus and permission requests.
 */
namespace FenraLin.Hosting;

using System.Text.Json.Nodes;

/// <param name="Source">The core record it came from: ScriptMenu, Offer, PendingData, ScriptPermissionAsk.</param>
public sealed record Prompt(
    int Id,
    PromptKind Kind,
    object Source,
    DateTime Received,
    JsonObject Info)
{
    /// <summary>The envelope's keys with the payload's own alongside, payload on a clash.</summary>
    public JsonObject ToJson()
    {
        // The envelope keys go in first, so the loop below overwrites any of them that Info also
        // holds.
        var j = new JsonObject { ["id"] = Id, ["kind"] = Kind.ToString().ToLowerInvariant(),
                                 ["received"] = Received.ToUniversalTime().ToString("o") };
        // Values are deep-cloned because a JsonNode can belong to only one parent, and Info stays
        // attached to the prompt.
        foreach (var (k, v) in Info) j[k] = v?.DeepClone();
        return j;
    }
}

/// <summary>
/// An avatar's pending prompts -- script menus, offers and permission requests -- oldest first.
/// </summary>
public sealed class PromptList
{
    public const int MaxMenus = 30;
    private readonly List<Prompt> _open = [];
    /// <summary>
    /// Last id handed out; the first prompt gets 1, and ids are not reused within this list.
    /// </summary>
    private int _next;

    public IReadOnlyList<Prompt> Open => _open;
    public event Action<Prompt, string /*resolution*/>? Resolved;

    public Prompt Add(PromptKind kind, object source, JsonObject info)
    {
        // Stored as local time; ToJson converts it to UTC when rendering.
        var p = new Prompt(++_next, kind, source, DateTime.Now, info);
        _open.Add(p);
        var menus = _open.Where(x => x.Kind == PromptKind.Menu).ToList();
        // Only menus are capped. With 31 menus open, Count - MaxMenus is 1, so the oldest menu is
        // dropped as "expired" and the new one, being last, stays.
        foreach (var dead in menus.Take(Math.Max(0, menus.Count - MaxMenus))) Drop(dead, "expired");
        return p;
    }

    public Prompt? Get(int id) => _open.FirstOrDefault(p => p.Id == id);
    /// <summary>
    /// Matches by reference, so only the exact source object passed to Add is found.
    /// </summary>
    public Prompt? Of(object source) => _open.FirstOrDefault(p => ReferenceEquals(p.Source, source));

    public void Resolve(object source) { if (Of(source) is { } p) Drop(p, "answered"); }
    /// <summary>
    /// Iterates over a copy because Drop removes from the list being walked.
    /// </summary>
    public void Clear() { foreach (var p in _open.ToList()) Drop(p, "logged out"); }

    private void Drop(Prompt p, string how)
    {
        // The prompt is removed before the event fires, so handlers already see the list without
        // it.
        _open.Remove(p);
        Resolved?.Invoke(p, how);
    }

    public static JsonObject Describe(Net.Offer o) => new()
    {
        ["offer"] = o.Kind switch
        {
            Net.OfferKind.Teleport => "teleport", Net.OfferKind.TeleportRequest => "teleport_request",
            Net.OfferKind.Inventory => "inventory", Net.OfferKind.ObjectInventory => "object_inventory",
            Net.OfferKind.GroupInvite => "group_invite", Net.OfferKind.Friendship => "friendship",
            Net.OfferKind.NoticeAttachment => "notice_attachment", _ => o.Kind.ToString().ToLowerInvariant()
        },
        ["from_id"] = o.FromId.ToString(),
        ["from_name"] = o.FromName,
        ["title"] = o.Title,
        ["message"] = o.Message,
        ["is_folder"] = o.AssetType == LibreMetaverse.AssetType.Folder,
        ["asset_type"] = o.Kind is Net.OfferKind.Inventory or Net.OfferKind.ObjectInventory
            or Net.OfferKind.NoticeAttachment
            ? Net.SlSession.AssetTypeName(o.AssetType) : null,
        ["fee"] = o.Kind == Net.OfferKind.GroupInvite ? o.Fee : null,
    };

    public static JsonObject Describe(Net.ScriptMenu m) => new()
    {
        ["object_name"] = m.ObjectName,
        ["object_id"] = m.ObjectId.ToString(),
        ["owner_id"] = m.OwnerId.ToString(),
        ["owner_name"] = m.OwnerName,
        ["message"] = m.Message,
        ["text_box"] = m.IsTextBox,
        // A text box has no buttons.
        ["buttons"] = m.IsTextBox ? new JsonArray() : new JsonArray(m.Buttons.Select(b => (JsonNode?)b).ToArray()),
    };

    public static JsonObject Describe(Net.ScriptPermissionAsk a) => new()
    {
        ["object_name"] = a.ObjectName,
        ["object_id"] = a.TaskId.ToString(),
        ["owner_name"] = a.OwnerName,
        ["asks"] = new JsonArray(Net.ScriptPermissionAsk.Describe(a.Questions).Select(d => (JsonNode?)d).ToArray()),
        ["asks_debit"] = a.Questions.HasFlag(LibreMetaverse.ScriptPermission.Debit),
    };
}
