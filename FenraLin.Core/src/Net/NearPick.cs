namespace FenraLin.Net;

/// <summary>Pick one of the things in radar range by name, nearest when there are several. Kept
///     apart from the UI so the matching is testable on its own.</summary>
public static class NearPick
{
    /// <summary>
    /// The typed text against the nearby list: an exact name (ignoring case) wins over a
    /// fragment, several fragment hits resolve to the nearest one, and several different names
    /// are a list to type from rather than a guess. Names count only once their properties
    /// have come in, because until then there is nothing to match against. The third part of
    /// the result is what to say when nothing was picked.
    /// </summary>
    public static (NearObject? Pick, bool Settled, string? Problem) Named(IEnumerable<NearObject> near, string typed)
    {
        typed = typed.Trim();
        // Objects whose properties have not arrived carry no name yet and are left out entirely.
        var items = near.Where(o => o.Facts?.Name is { Length: > 0 }).ToList();
        var exact = items.Where(o => o.Name.Equals(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        // Several exact hits are one name, so the nearest is taken without asking.
        if (exact.Count > 0) return (exact.MinBy(o => o.Distance), true, null);
        // An empty typed text is contained in every name, so it matches all named objects and
        // usually ends in the list of several.
        var partial = items.Where(o => o.Name.Contains(typed, StringComparison.OrdinalIgnoreCase)).ToList();
        var names = partial.Select(o => o.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Fragment hits that differ only in case count as one name, and the nearest is picked.
        if (names.Count == 1) return (partial.MinBy(o => o.Distance), true, null);
        if (names.Count > 1)
            return (null, true,
                $"Several things nearby fit \"{typed}\": {string.Join(", ", names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(8))}"
                + (names.Count > 8 ? "…" : "") + ". Type more of the name.");
        // Settled is false only here, because names still arriving may yet match.
        return (null, false, $"Nothing nearby is called \"{typed}\" (names come in over a few seconds; Nearby objects lists them).");
    }
}
