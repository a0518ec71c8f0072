using System.Text.RegularExpressions;
using System.Globalization;

namespace FenraLin.Net;

/// <summary>
/// SLURL parsing and formatting.
/// </summary>
public sealed record Slurl(string Region, float X, float Y, float Z)
{
    /// <summary>
    /// Coordinates print with no decimals, so 128.7 is written as 129; the region name is escaped
    /// so spaces survive the path.
    /// </summary>
    public override string ToString() =>
        $"http://maps.secondlife.com/secondlife/{Uri.EscapeDataString(Region)}/{X:0}/{Y:0}/{Z:0}";

    /// <summary>The http form (maps.secondlife.com/secondlife/Region/x/y/z),
    /// secondlife:// URI, or bare "Region 128 128 0" text. Null if it isn't one.</summary>
    public static Slurl? TryParse(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;

        var m = Regex.Match(text,
            @"^(?:secondlife://(?:/app/(?:teleport|region)/)?|https?://(?:maps\.secondlife\.com|slurl\.com|world\.secondlife\.com)/secondlife/)([^/]+)(?:/(-?[\d.]+))?(?:/(-?[\d.]+))?(?:/(-?[\d.]+))?/?",
            RegexOptions.IgnoreCase);
        if (m.Success)
            return Make(Uri.UnescapeDataString(m.Groups[1].Value.Replace('+', ' ')),
                        m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value);

        // A URL is only ever a maps/slurl link. Any other URL is not a destination,
        // so it is not read as bare "Region x y z" text.
        if (text.Contains("://")) return null;

        // Coordinates come in pairs or a full triple; "Ahern 10" alone is taken as a region name
        // with default position.
        m = Regex.Match(text, @"^(.+?)(?:[ /]+(-?[\d.]+)[ /,]+(-?[\d.]+)(?:[ /,]+(-?[\d.]+))?)?$");
        return m.Success ? Make(m.Groups[1].Value.Trim(),
            m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value) : null;
    }

    private static Slurl? Make(string region, string x, string y, string z)
    {
        // Unparsable or absent numbers take the default, so "1.2.3" becomes 128 for x.
        static float F(string s, float d) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : d;
        region = region.Trim();
        if (region.Length == 0) return null;
        // Out-of-range values are clamped, not rejected: x = 300 becomes 255, z = -5 becomes 0.
        return new Slurl(region,
            Math.Clamp(F(x, 128), 0, 255), Math.Clamp(F(y, 128), 0, 255),
            Math.Clamp(F(z, 30), 0, 4096));
    }

    /// <summary>Find SLURLs embedded in text.</summary>
    public static IEnumerable<Match> FindIn(string text) =>
        Regex.Matches(text, @"(?:secondlife://\S+|https?://(?:maps\.secondlife\.com|slurl\.com)/secondlife/\S+)",
            RegexOptions.IgnoreCase);
}
