using System.Text.RegularExpressions;

namespace FenraLin.Ops;

/// <summary>What to do with the letter case of a renamed item.</summary>
public enum CaseChange
{
    Keep,
    Lower,
    Upper,
    Title
}

/// <summary>
/// A bulk-rename rule, applied to a set of picked items at once: replace,
/// number, case and template. Pure: <see cref="Compile"/> gives the
/// per-item function.
/// </summary>
public sealed record RenameRule
{
    public const int MaxName = 63;

    public string Find { get; init; } = "";
    public string Replace { get; init; } = "";
    /// <summary>Off: Find is literal, and $ in Replace doesn't count.</summary>
    public bool UseRegex { get; init; }
    public bool MatchCase { get; init; }
    /// <summary>
    /// The new name: [N] is the item's old or replaced name, [C] is the
    /// counter, [D] is the date passed in (empty when there is none).
    /// </summary>
    public string Template { get; init; } = "[N]";
    public int CounterStart { get; init; } = 1;
    public int CounterStep { get; init; } = 1;
    public int CounterDigits { get; init; } = 1;
    /// <summary>Applied last, to the whole result.</summary>
    public CaseChange Case { get; init; } = CaseChange.Keep;
    /// <summary>Trim the result and collapse runs of spaces.</summary>
    public bool Tidy { get; init; } = true;

    /// <summary>
    /// Builds the per-item function. Index is the item's position in the
    /// applied set; the counter is CounterStart + index * CounterStep.
    /// </summary>
    public Func<string, int, DateTime?, string> Compile()
    {
        Regex? rx = null;
        if (Find.Length > 0) {
            RegexOptions options = MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
            // The one-second match timeout bounds a user-written pattern; a pattern that runs
            // longer throws RegexMatchTimeoutException out of the returned function.
            rx = new Regex(UseRegex ? Find : Regex.Escape(Find), options,
                TimeSpan.FromSeconds(1));
        }

        // Doubling $ stops Regex.Replace reading literal replace text as group references, so "$1"
        // is inserted as written.
        string replacement = UseRegex ? Replace : Replace.Replace("$", "$$");
        // An empty template would erase every name, so it falls back to the plain name.
        string template = Template.Length == 0 ? "[N]" : Template;
        var title = System.Globalization.CultureInfo.InvariantCulture.TextInfo;

        return (name, index, date) =>
        {
            string result = rx is not null ? rx.Replace(name, replacement) : name;

            // The long product keeps a large index times step from overflowing int. With start 1,
            // step 5, digits 3, index 2 gives "011".
            string counter = (CounterStart + (long)index * CounterStep)
                .ToString().PadLeft(Math.Max(1, CounterDigits), '0');

            result = Expand(template, result, counter, date);
            // Title lowers first so ToTitleCase recases all-caps words, which it would otherwise
            // leave as they are.
            result = Case switch {
                CaseChange.Lower => result.ToLowerInvariant(),
                CaseChange.Upper => result.ToUpperInvariant(),
                CaseChange.Title => title.ToTitleCase(result.ToLowerInvariant()),
                _ => result
            };
            // Only spaces are collapsed; tabs and other whitespace stay.
            if (Tidy)
                result = string.Join(' ', result.Split(' ',
                    StringSplitOptions.RemoveEmptyEntries));
            return result;
        };
    }

    private static string Expand(string template, string name, string counter,
        DateTime? date)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < template.Length; i++)
        {
            // Only a three-character tag with one letter between brackets matches; "[x]" or "[NN]"
            // is copied through unchanged.
            if (template[i] == '[' && i + 2 < template.Length && template[i + 2] == ']')
            {
                // Tags match in either case, so "[n]" works like "[N]".
                char tag = char.ToUpperInvariant(template[i + 1]);
                switch (tag)
                {
                    case 'N': sb.Append(name); i += 2; continue;
                    case 'C': sb.Append(counter); i += 2; continue;
                    case 'D': sb.Append(date?.ToString("yyyy-MM-dd") ?? ""); i += 2; continue;
                }
            }
            sb.Append(template[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Clean-up for a finished name: `|` becomes a space, the name is
    /// trimmed and cut to <see cref="MaxName"/> characters.
    /// </summary>
    public static string Valid(string name, out bool changed)
    {
        string clean = name.Replace('|', ' ').Trim();
        if (clean.Length > MaxName)
            clean = clean[..MaxName].TrimEnd();
        // changed is also true when only the bar or the outer spaces differed.
        changed = clean != name;
        return clean;
    }
}
