using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraLin.Data;

/// <summary>
/// A preference the avatar can set - how it is read, how it is written, and what it takes.
/// </summary>
public sealed class PrefSetting
{
    public required string Name { get; init; }
    /// <summary>The section it sits under.</summary>
    public required string Section { get; init; }
    public required string Help { get; init; }
    /// <summary>Whether it is kept per avatar.</summary>
    public bool PerAvatar { get; init; }
    public bool IsSwitch { get; init; }
    /// <summary>For a numeric choice, what it takes.</summary>
    public (int Low, int High)? Range { get; init; }

    public required Func<AppSettings, string, string> Get { get; init; }
    public required Action<AppSettings, string, string> Put { get; init; }
    public Func<IReadOnlyList<string>> Choices { get; init; } = () => Array.Empty<string>();

    /// <summary>What the setting takes, in words.</summary>
    public string Takes => IsSwitch ? "on or off" :
        Range is { } r ? $"{r.Low} to {r.High}" :
        Choices() is var c ? c.Count switch { 0 => "", 1 => c[0], _ => string.Join(", ", c.Take(c.Count - 1)) + " or " + c[^1] } : "";

    /// <summary>What the avatar typed, written as the setting is named - null when it is not.</summary>
    public string? Parse(string typed)
    {
        // Surrounding spaces are ignored for every kind of setting.
        typed = typed.Trim();
        if (IsSwitch)
            return typed.ToLowerInvariant() switch
            {
                "on" or "yes" or "true" or "1" => "on",
                "no" or "off" or "false" or "0" => "off",
                _ => null,
            };
        // A trailing "%" is allowed, so "50%" reads as 50. Ends are inclusive, and the result is
        // written in invariant digits, so "+7" gives "7".
        if (Range is (int low, int high))
            return int.TryParse(typed.TrimEnd('%'), System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out int v) && v >= low && v <= high
                ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

        // An empty answer matches no prefix, so it is accepted only if a choice is itself empty. A
        // prefix shared by two or more choices gives null.
        var all = Choices();
        // A name spelled out exactly, then told from the others by enough of it typed, in either
        // case - so a choice the rest start with is reachable.
        return all.FirstOrDefault(c => c.Equals(typed, StringComparison.OrdinalIgnoreCase))
            ?? (all.Where(c => typed.Length > 0 && c.StartsWith(typed, StringComparison.OrdinalIgnoreCase)).ToList() is [var one]
            ? one : null);
    }
}
