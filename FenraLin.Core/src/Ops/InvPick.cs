using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>
/// Pick what a typed name refers to.
/// </summary>
public static class InvPick
{
    /// <summary>
    /// If <paramref name="typed"/> is a path or an id, what it points at. Otherwise every entry whose
    /// name is it exactly (then, failing that, whose name contains all its words), skipping the
    /// library, the trash and the current outfit. <paramref name="fits"/> filters what may be picked.
    /// Returns the one it was, or, if there are several, <c>(null, true, message)</c>.
    /// </summary>
    public static (InvEntry? Found, bool Named, string? Error) Named(InventoryModel m, string typed,
        Func<InvEntry, bool> fits, InvFolder? here = null)
    {
        typed = typed.Trim();
        // Strips one pair of surrounding quotes so a name with spaces can be typed quoted; a lone
        // '"' is left alone.
        if (typed.Length > 1 && typed[0] == '"' && typed[^1] == '"') typed = typed[1..^1].Trim();
        if (typed.Length == 0) return (null, false, "Which one? Type its name.");

        // The model is locked for the whole lookup so the pool and each check see one consistent
        // state.
        lock (m)
        {
            // A slash path or a UUID is looked up as such first.
            if (typed.Contains('/') || UUID.TryParse(typed, out _))
            {
                // Path and id hits ignore the Trash and Library exclusions; with no fitting hit
                // the search falls through to name matching.
                var hits = InvRules.Find(m, typed, false).Where(fits).ToList();
                if (hits.Count == 1) return (hits[0], true, null);
                if (hits.Count > 1) return (null, true, Several(m, hits, typed, "are at"));
            }
            // Virtual folders are never candidates.
            var pool = m.Folders.Values.Where(f => !f.IsVirtual).Cast<InvEntry>().Concat(m.Items.Values)
                        .Where(e => fits(e) && !LeftOut(m, e)).ToList();
            // Names are trimmed before comparing, so "Box " matches a typed "box".
            var exact = pool.Where(e => e.Name.Trim().Equals(typed, StringComparison.OrdinalIgnoreCase)).ToList();
            if (exact.Count > 0) return One(m, exact, typed, here, "are called");
            var words = typed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Every word must occur somewhere in the name, in any order: "red hat" fits "Hat,
            // Red".
            var fuzzy = pool.Where(e => words.All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
            if (fuzzy.Count > 0) return One(m, fuzzy, typed, here, "fit");
            return (null, false, $"Nothing in the inventory is called \"{typed}\" (Trash and the Library left out; /find looks).");
        }
    }

    /// <summary>
    /// Several things called one name are one thing when they're all views of the same target — a
    /// link and the original; the original is preferred.
    /// Failing that, the one directly under the folder you're standing in.
    /// </summary>
    private static (InvEntry? Found, bool Named, string? Error) One(InventoryModel m, List<InvEntry> hits, string typed, InvFolder? here, string verb)
    {
        // A link and its original collapse to one group; ordering puts non-links first, so the
        // original is kept.
        var distinct = hits.GroupBy(e => TargetOf(m, e)).Select(g =>
            g.OrderBy(e => e is InvItem it && it.IsLink ? 1 : 0).First()).ToList();
        if (distinct.Count == 1) return (distinct[0], true, null);
        if (here != null)
        {
            // Only used to break a tie; entries deeper under the current folder do not count.
            var mine = distinct.Where(e => e.ParentId == here.Id).ToList();
            if (mine.Count == 1) return (mine[0], true, null);
        }
        return (null, true, Several(m, distinct, typed, verb));
    }

    /// <summary>What an entry is a view of — a link's target when it is known; anything else, itself.</summary>
    private static UUID TargetOf(InventoryModel m, InvEntry e) =>
        e is InvItem link && link.IsLink && (m.Items.ContainsKey(link.AssetId) || m.Folders.ContainsKey(link.AssetId))
            ? link.AssetId : e.Id;

    /// <summary>
    /// Entries a typed name never picks: library folders and what lies directly in them, and
    /// anything under the trash or the current outfit.
    /// </summary>
    private static bool LeftOut(InventoryModel m, InvEntry e) =>
        (e is InvFolder f && f.IsLibrary) || (m.FindFolder(e.ParentId)?.IsLibrary ?? false)
        || m.SystemAncestor(e, "trash") != null || m.SystemAncestor(e, "current") != null;

    /// <summary>
    /// Lists at most six candidates, sorted without case, and adds an ellipsis when more exist.
    /// </summary>
    private static string Several(InventoryModel m, List<InvEntry> things, string typed, string verb)
    {
        var shown = things.Select(e => Typable(m, e) + " (" + Kind(e) + ")").OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        return $"{things.Count} things {verb} \"{typed}\": {string.Join(", ", shown.Take(6))}{(shown.Count > 6 ? "…" : "")}. " +
               "Type more of the name, or its path as shown.";
    }

    /// <summary>What you would type to mean this one: its full path, without the leading name of
    /// the inventory's own root folder.</summary>
    public static string Typable(InventoryModel m, InvEntry e)
    {
        // Any leading slash is dropped before the root name is compared.
        var full = InvRules.FullPath(m, e).TrimStart('/');
        // Only the user's own root is stripped, never a library root.
        var root = m.Roots.FirstOrDefault(r => r.PreferredType == "root_inv" && !r.IsLibrary);
        return root != null && full.StartsWith(root.Name + "/", StringComparison.OrdinalIgnoreCase)
            ? full[(root.Name.Length + 1)..] : full;
    }

    /// <summary>
    /// Links are labelled "link" before their type, so a linked body part still shows as a link.
    /// </summary>
    private static string Kind(InvEntry e) => e switch
    {
        InvFolder => "folder",
        InvItem { IsLink: true } => "link",
        InvItem { Type: "bodypart" } => "body part",
        InvItem it => TypeNames.Label(it.Type).ToLowerInvariant(),
        _ => "",
    };
}
