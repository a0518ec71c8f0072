using LibreMetaverse;
using LibreMetaverse.Assets;
using FenraLin.Model;

namespace FenraLin.Net;

/// <summary>What an active gesture is called, and what activating it names, now.</summary>
public sealed record GestureInfo(UUID ItemId, UUID AssetId, string Name, AssetGesture? Asset)
{
    /// <summary>The trigger, which is what the viewer's chat filter reacts to.</summary>
    public string Trigger => Asset?.Trigger?.Trim() ?? "";

    /// <summary>The text the trigger becomes, where there is one.</summary>
    public string ReplaceWith => Asset?.ReplaceWith ?? "";

    /// <summary>
    /// What is active here, by name. The name comes from the inventory line and
    /// falls back to the start of the item id where there is no such line.
    /// </summary>
    public static List<GestureInfo> Active(SlSession s, InventoryModel? model)
    {
        var acc = new List<GestureInfo>();
        foreach (var (item, asset) in s.ActiveGestures)
        {
            // The first eight characters of the id stand in where no inventory name is found.
            var name = item.ToString()[..8];
            // The model is locked while read because it is shared with whatever fills it.
            if (model != null)
                lock (model)
                    if (model.Items.TryGetValue(item, out var line)) name = line.Name;
            acc.Add(new GestureInfo(item, asset, name, s.KnownGesture(asset)));
        }
        // Sorted by name, ignoring case, so the list reads the same whatever order the session
        // holds them in.
        return acc.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>One of them by name, which is what gets typed. <c>null</c> for none, or for
    /// more than one and saying which.</summary>
    public static (GestureInfo? Gesture, string? Problem) Named(List<GestureInfo> all, string typed)
    {
        // Every test below uses the trimmed text, and so do the messages.
        typed = typed.Trim();

        // Exact name or trigger first, so a name that is also part of a
        // longer one still picks itself.
        var hit = all.Where(g => g.Name.Equals(typed, StringComparison.OrdinalIgnoreCase)
                              || g.Trigger.Equals(typed, StringComparison.OrdinalIgnoreCase)).ToList();

        // Then the item's id.
        if (hit.Count == 0 && UUID.TryParse(typed, out var id))
            hit = all.Where(g => g.ItemId == id).ToList();

        // Part of a name is tried last, so "wave" is ambiguous only if no gesture is called
        // exactly that.
        if (hit.Count == 0)
            hit = all.Where(g => g.Name.Contains(typed, StringComparison.OrdinalIgnoreCase)).ToList();

        // Two or more matches are never guessed between; the names are listed so the user can type
        // one exactly.
        return hit.Count switch
        {
            0 => (null, $"No active gesture called \"{typed}\"."),
            1 => (hit[0], null),
            _ => (null, $"Several active gestures fit \"{typed}\": {string.Join(", ", hit.Select(g => g.Name))}."),
        };
    }
}
