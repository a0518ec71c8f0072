using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace FenraLin.Net;

/// <summary>What MC can say about a web link before anyone opens it.</summary>
public sealed record LinkCheck(string Url, string Host, bool Inside, IReadOnlyList<string> Warnings)
{
    /// <summary>Whether there's anything to warn about</summary>
    public bool Suspicious => Warnings.Count > 0;
}

/// <summary>
/// Why a link might not go where it says: a mismatched label, a "@" disguise,
/// lookalike letters, a shortener, a bare address. It can't name who's really
/// behind a link - only that there's something to ask about.
/// </summary>
public static class LinkSafety
{
    /// <summary>Link shorteners, by host</summary>
    private static readonly HashSet<string> Shorteners = new(StringComparer.OrdinalIgnoreCase)
    {
        "bit.ly", "tinyurl.com", "t.co", "goo.gl", "ow.ly", "is.gd",
        "buff.ly", "rebrand.ly", "cutt.ly", "shorturl.at", "tiny.cc",
        "rb.gy", "bl.ink", "s.id", "t.ly", "v.gd", "lnkd.in",
        "shorte.st", "adf.ly", "tiny.one", "x.gd",
    };

    /// <summary>
    /// A host name in a label, with or without a scheme in front. Any letters
    /// count as a top-level domain, and there's no word break in front of the
    /// name, so "phisingsecondlife.com" counts whole.
    /// </summary>
    private static readonly Regex SiteInLabel = new(
        @"(?:[a-z][a-z0-9+.-]*://)?" +
        @"(?<host>(?:[\p{L}\p{N}](?:[\p{L}\p{N}-]{0,61}[\p{L}\p{N}])?\.)+[\p{L}]{2,})" +
        @"(?![\p{L}\p{N}-])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly IdnMapping Idn = new();

    /// <summary>Secondlife.com and its subdomains, punctuation aside</summary>
    public static bool IsSecondLifeHost(string host)
    {
        host = host.TrimEnd('.').ToLowerInvariant();
        return host == "secondlife.com" || host.EndsWith(".secondlife.com", StringComparison.Ordinal);
    }

    /// <summary>
    /// What's worth saying about <paramref name="url"/> before going to it.
    /// <paramref name="label"/> is the words the link wears in a notecard or
    /// chat, when it has any: a label naming a different site than the link
    /// goes to is how most scams start.
    /// </summary>
    public static LinkCheck Check(string url, string? label = null)
    {
        var warnings = new List<string>();

        // secondlife: links never reach Uri parsing, so they get no warnings at all.
        if (url.StartsWith("secondlife:", StringComparison.OrdinalIgnoreCase))
            return new(url, "Second Life", true, warnings);

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return new(url, "", false, new[] { "MC can't read this address." });
        if (uri.Scheme is not ("http" or "https"))
        {
            warnings.Add($"It isn't a web link ({uri.Scheme}:).");
            return new(url, uri.Host, false, warnings);
        }

        // Compared in ASCII so a Unicode lookalike can't match secondlife.com or a shortener by
        // its displayed form.
        string host = AsciiHost(uri);
        // "Inside" is secondlife.com over https, or a slurl on it; anything
        // before an @ makes it an ordinary web link
        bool inside = uri.UserInfo.Length == 0
            && (uri.Scheme == "https" && IsSecondLifeHost(host)
                || IsSecondLifeHost(host) && Slurl.TryParse(url) != null);

        // Everything before the @ is a user name and says nothing about
        // where the link goes
        if (uri.UserInfo.Length > 0)
            warnings.Add($"Everything before the \"@\" ({Shorten(uri.UserInfo)}) is a disguise: it goes to {host}.");

        // Punycode stands for non-Latin letters, which can look just like Latin ones
        if (host.Split('.').Any(p => p.StartsWith("xn--", StringComparison.OrdinalIgnoreCase)))
            warnings.Add($"The site's name ({Readable(host)}) uses letters from other alphabets, which can look like ordinary ones: it's really {host}.");

        // The second test catches addresses the Uri type didn't classify as IP, once brackets are
        // stripped.
        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6
            || IPAddress.TryParse(host.Trim('[', ']'), out _))
            warnings.Add("It goes to a bare IP address, not a site's name.");

        if (Shorteners.Contains(host) || Shorteners.Contains(host.StartsWith("www.") ? host[4..] : host))
            warnings.Add($"{host} is a link shortener: where it really ends up can't be seen.");
        // Catches names like secondlife-login.example; the real site and its subdomains pass.
        if (!IsSecondLifeHost(host) && host.Contains("secondlife", StringComparison.Ordinal))
            warnings.Add($"It has \"secondlife\" in its name, but {host} isn't Second Life's own site.");

        // A label naming no dotted site gives no warning; a label naming a parent or subdomain of
        // the host counts as the same site.
        if (label is { Length: > 0 } && LabelSite(label) is { } named && !SameSite(named, host))
            warnings.Add($"The label says {named}, but the link goes to {host}.");

        return new(url, host, inside, warnings);
    }

    /// <summary>The site a label names, in plain ASCII, if it names one with
    /// a dot in it</summary>
    public static string? LabelSite(string label)
    {
        var match = SiteInLabel.Match(label.Trim());
        if (!match.Success) return null;
        string host = match.Groups["host"].Value.TrimEnd('.').ToLowerInvariant();
        // Labels too long or malformed for IDN stay as typed, so the comparison then fails and
        // warns.
        try { host = Idn.GetAscii(host); }
        catch (ArgumentException) { }
        // Requiring a dot drops single words the pattern could take in trailing text.
        return host.Contains('.') ? host : null;
    }

    /// <summary>The same host, "www." aside, or one a subdomain of the other</summary>
    private static bool SameSite(string named, string host)
    {
        static string Bare(string h) => h.StartsWith("www.", StringComparison.Ordinal) ? h[4..] : h;
        named = Bare(named.ToLowerInvariant());
        host = Bare(host.ToLowerInvariant());
        // Subdomains match either way: label "secondlife.com" with host
        // "marketplace.secondlife.com" is the same site.
        return host == named
            || host.EndsWith("." + named, StringComparison.Ordinal)
            || named.EndsWith("." + host, StringComparison.Ordinal);
    }

    /// <summary>The host in ASCII</summary>
    private static string AsciiHost(Uri uri)
    {
        // IdnHost is already ASCII as a rule; GetAscii here mainly normalises, and on failure the
        // host is kept as is.
        string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        try { return Idn.GetAscii(host); }
        catch (ArgumentException) { return host; }
    }

    /// <summary>The host with its punycode shown as letters, where that works</summary>
    private static string Readable(string host)
    {
        try { return Idn.GetUnicode(host); }
        catch (ArgumentException) { return host; }
    }

    /// <summary>Cut to 40 characters and an ellipsis</summary>
    private static string Shorten(string s) => s.Length <= 40 ? s : s[..40] + "…";
}
