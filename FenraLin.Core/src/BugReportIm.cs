using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace FenraLin;

/// <summary>Packing a bug report into IM chunks. One IM is 1024 bytes, so long reports go out as
/// several, each tagged so the recipient can put them back together.</summary>
public static class BugReportIm
{
    /// <summary>Bytes per IM, under the 1024-byte cap, leaving room for the tag.</summary>
    public const int MaxBytes = 1000;
    /// <summary>More than this many IM's is spam, however long the text is.</summary>
    public const int MaxParts = 8;

    /// <summary>The tag the recipient groups by. Anchored and short, so normal chat that happens to start
    /// with something bracketed is never mistaken for one of these.</summary>
    public static readonly Regex Header = new(@"^\[MC bug report ([A-Z0-9]{6}) (\d)/(\d)\]\n", RegexOptions.CultureInvariant);

    public static List<string> Build(string text, string version, string system, string? id = null)
    {
        id ??= NewId();
        // The version and system lines lead the first part. CRLF is normalised so byte counts
        // match what is sent.
        string full = $"{version}\n{system}\n\n{text.Replace("\r\n", "\n").Trim()}";
        // The worst-case tag is measured with the real id. For example, "[MC bug report ABCDEF
        // 9/9]\n" is 27 bytes, leaving 973 for text. MaxParts is a single digit, so 9/9 is the
        // longest tag.
        int room = MaxBytes - System.Text.Encoding.UTF8.GetByteCount("[MC bug report " + id + " 9/9]\n");
        List<string> chunks = Split(full, room);
        // The split completes before the count is checked, so an oversized report throws without
        // anything being sent.
        if (chunks.Count > MaxParts)
            throw new ArgumentException($"Too long for IMs: keep it under about {MaxParts * room / MaxBytes}k characters.");
        // Part numbers are 1-based, and every part carries the same id and total.
        return [.. chunks.Select((c, i) => $"[MC bug report {id} {i + 1}/{chunks.Count}]\n{c}")];
    }

    /// <summary>How many IM's <see cref="Build"/> would send, for telling the user up front.</summary>
    public static int Parts(string text, string version, string system) =>
        Split($"{version}\n{system}\n\n{text.Replace("\r\n", "\n").Trim()}",
            MaxBytes - System.Text.Encoding.UTF8.GetByteCount("[MC bug report AAAAAA 9/9]\n")).Count;

    /// <summary>Six characters from a 32-glyph alphabet. Unambiguous glyphs only (no 0/O, 1/I),
    /// because a human has to type this one back.</summary>
    private static string NewId() =>
        new(RandomNumberGenerator.GetBytes(6).Select(b => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[b % 32]).ToArray());

    /// <summary>Cut on a newline, then a space, then mid-line, never inside a surrogate pair, so
    /// every part is valid UTF-8.</summary>
    private static List<string> Split(string text, int room)
    {
        List<string> parts = [];
        while (System.Text.Encoding.UTF8.GetByteCount(text) > room)
        {
            int end = 0, used = 0;
            while (end < text.Length)
            {
                // A high surrogate is measured together with its low surrogate; splitting them
                // would give each half a replacement encoding and overshoot the count. A lone
                // trailing high surrogate is taken alone.
                int cp = char.IsHighSurrogate(text[end]) && end + 1 < text.Length ? 2 : 1;
                int n = System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(end, cp));
                if (used + n > room)
                    break;
                used += n;
                end += cp;
            }

            // The search covers only the latter half of the fitting prefix, so a break point never
            // leaves a part under half full.
            int cut = text.LastIndexOf('\n', end - 1, end / 2);
            if (cut < 0)
                cut = text.LastIndexOf(' ', end - 1, end / 2);
            // Falling back to a hard cut also covers a match at index 0, which would otherwise
            // yield an empty part and never advance.
            if (cut <= 0)
                cut = end;
            parts.Add(text[..cut].TrimEnd());
            // Leading newlines and spaces are dropped, so the next part never starts with the
            // separator it was cut on.
            text = text[cut..].TrimStart('\n', ' ');
        }

        // The remainder fits within the room, and it may be empty when the text was already
        // consumed.
        parts.Add(text);
        return parts;
    }
}
