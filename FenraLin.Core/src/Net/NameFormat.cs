namespace FenraLin.Net;

/// <summary>Name handling: the grid's legacy "First Last" answer folded into a
///     username, and how names are shown. One rule, so the picker and the name
///     lookup agree.</summary>
public static class NameFormat
{
    /// <summary>
    /// Any unknown or missing setting reads as Display, and Key writes Display back as "display",
    /// so a round trip always yields one of the three keys.
    /// </summary>
    public static NameStyle Parse(string s) => s switch { "user" => NameStyle.User, "both" => NameStyle.Both, _ => NameStyle.Display };
    public static string Key(NameStyle s) => s switch { NameStyle.User => "user", NameStyle.Both => "both", _ => "display" };

    /// <summary>The grid's answer as an account name. A single word or a name
    ///     ending in "Resident" gives the first word; anything else is joined
    ///     with dots. All lower case. An empty answer stays empty, so nothing is
    ///     looked up for an id that has no name.</summary>
    public static string UserFromLegacy(string legacy)
    {
        // Splitting with RemoveEmptyEntries collapses double spaces, so "Ann  Lee" gives "ann.lee"
        // rather than an empty middle part.
        var parts = legacy.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        // "Ann Resident" gives "ann", "Bo" gives "bo", "Ann Lee" gives "ann.lee". The Resident
        // check ignores case here, while Clean matches it exactly.
        return parts.Length == 1 || parts[^1].Equals("Resident", StringComparison.OrdinalIgnoreCase)
            ? parts[0].ToLowerInvariant()
            : string.Join('.', parts).ToLowerInvariant();
    }

    /// <summary>The same answer with its " Resident" tail taken off, for
    ///     display.</summary>
    public static string Clean(string legacy) =>
        legacy.EndsWith(" Resident", StringComparison.Ordinal) ? legacy[..^" Resident".Length] : legacy;

    /// <summary>True when the display name is empty or really just the account
    ///     name.</summary>
    public static bool Same(string display, string user) =>
        display.Length == 0 || UserFromLegacy(display) == user || display.Equals(user, StringComparison.OrdinalIgnoreCase);

    /// <summary>How a name is printed in the client's own text (status lines,
    ///     chat titles, the session list).</summary>
    public static string Show(NameStyle style, string display, string user)
    {
        // Without an account name there is nothing to choose between, so the display name is
        // returned as is, even when empty.
        if (user.Length == 0) return display;
        return style switch
        {
            NameStyle.User => user,
            NameStyle.Both => Same(display, user) ? (display.Length > 0 ? display : user) : $"{display} ({user})",
            _ => display.Length > 0 ? display : user,
        };
    }
}
