using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FenraLin.UI;

/// <summary>
/// A brush for a contact set's colour, made once for each hex colour and remembered.
/// </summary>
internal static class SetColours
{
    /// <summary>
    /// Keys compare without case, so "#e05050" and "#E05050" share one brush.
    /// </summary>
    static readonly Dictionary<string, IBrush> Made = new(StringComparer.OrdinalIgnoreCase);

    public static IBrush? Brush(string hex)
    {
        // Empty or unparsable text means no colour, and nothing is cached for it.
        if (string.IsNullOrEmpty(hex) || !Color.TryParse(hex, out var colour)) return null;
        // The lock lets callers on any thread share the cache.
        lock (Made) return Made.TryGetValue(hex, out var b) ? b : Made[hex] = new ImmutableSolidColorBrush(colour);
    }
}
