using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using FenraLin.Net;

namespace FenraLin.UI;

/// <summary>
/// Turns chat text into inlines where URLs are real links.
///
/// Two forms:
///   [https://example.com/ A Site]   SL's link markup — clean text, real target
///   https://example.com/ ...        a bare URL
///
/// Secondlife:/// profile and group links are rewritten to a short readable
/// word until their name resolves.
/// </summary>
internal static class Links
{
    /// <summary>Where URLs live in chat.</summary>
    private static readonly Regex Rx = new(
        @"\[(?<url>(?:https?|secondlife)://[^\s\]]+)(?:\s+(?<label>[^\]]*))?\]" +
        @"|(?<bare>(?:https?|secondlife)://[^\s<>""\]]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The pattern is anchored at the start and not at the end, so anything after the id, such as a
    /// trailing path, still matches.
    /// </summary>
    private static readonly Regex AppLink = new(
        @"^secondlife:///app/(?<kind>agent|group)/(?<id>[0-9a-f-]{36})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>How names are looked up, whether to ask before leaving, and which sites are trusted.</summary>
    public static Func<string, LibreMetaverse.UUID, Task<string>>? NameOf { get; set; }
    public static Func<bool>? AskOutside { get; set; }
    public static Func<string, bool>? IsTrusted { get; set; }
    public static Action<string>? Trust { get; set; }

    /// <summary>The colour of a link that raised a flag.</summary>
    private static IBrush Danger =>
        Nc.LightBackground ? new SolidColorBrush(Color.FromRgb(200, 0, 0))
                           : new SolidColorBrush(Color.FromRgb(255, 90, 90));

    /// <summary>
    /// A label for a link whose text is nothing but the URL. Profile and group
    /// links get a short word; anything else shows as it is.
    /// </summary>
    private static string Friendly(string url)
    {
        var m = AppLink.Match(url);
        return !m.Success ? url
             : m.Groups["kind"].Value.Equals("agent", StringComparison.OrdinalIgnoreCase)
               ? "(profile)" : "(group)";
    }

    public static void Fill(InlineCollection inlines, string text,
                            Func<string, Task>? open, IBrush linkBrush,
                            FontStyle style = FontStyle.Normal)
    {
        int at = 0;
        foreach (Match m in Rx.Matches(text))
        {
            if (m.Index < at) continue;

            string url, label;
            int end;
            if (m.Groups["bare"].Success)
            {
                url = m.Groups["bare"].Value.TrimEnd('.', ',', ';', ':', '!', '?',
                                                    ')', '\'', '"');
                label = Friendly(url);
                end = m.Index + url.Length;
            }
            else
            {
                url = m.Groups["url"].Value;
                var given = m.Groups["label"].Value.Trim();
                label = given.Length > 0 ? given : Friendly(url);
                end = m.Index + m.Length;
            }

            if (m.Index > at) inlines.Add(new Run(text.Substring(at, m.Index - at)) { FontStyle = style });

            // A generic label is filled in from the network; a specific one
            // already names the thing.
            var app = label == Friendly(url) ? App(url) : null;
            // shown is set only for a label a person wrote. When the label is the URL itself or
            // the short word, LinkSafety has no visible text to compare with the target.
            string? shown = label != url && label != Friendly(url) ? label : null;
            var check = LinkSafety.Check(url, shown);
            inlines.Add(Link(label, url, open, linkBrush, app, check, shown));
            // The host suffix is added only for an outside link with a written label. A bare URL
            // already shows its host, so it needs no suffix.
            if (!check.Inside && shown != null && check.Host.Length > 0)
                inlines.Add(new Run(" [" + check.Host + "]")
                {
                    Foreground = check.Suspicious ? Danger : Nc.Dim,
                    FontStyle = style
                });

            at = end;
        }

        if (at < text.Length)
            inlines.Add(new Run(text.Substring(at)) { FontStyle = style });
    }

    private static Inline Link(string label, string url, Func<string, Task>? open,
                               IBrush brush, (string Kind, LibreMetaverse.UUID Id)? named,
                               LinkCheck check, string? shown)
    {
        // The mark goes after what was clicked, and stays out of the word
        // being filled in from the network.
        string mark = check.Inside ? "" : "↗";

        if (open == null)
        {
            var run = new Run(label + mark)
            {
                Foreground = check.Suspicious ? Danger : brush,
                TextDecorations = TextDecorations.Underline
            };
            ShowName(named, n => run.Text = n);
            return run;
        }

        // NoWrap keeps the label and its mark together on one line.
        var tb = new TextBlock { Foreground = brush, TextWrapping = TextWrapping.NoWrap };
        tb.Cursor = new Cursor(StandardCursorType.Hand);

        // The label gets its own run so that a name arriving later replaces only the label, and
        // the mark stays after it.
        var text = new Run(label) { TextDecorations = TextDecorations.Underline,
                                    Foreground = check.Suspicious ? Danger : brush };
        tb.Inlines!.Add(text);
        if (mark.Length > 0)
            tb.Inlines.Add(new Run(mark) { Foreground = check.Suspicious ? Danger : brush });

        ToolTip.SetTip(tb, Tip(check));

        ShowName(named, n => text.Text = n);
        tb.PointerPressed += async (_, e) =>
        {
            // Handling the press keeps it from also starting a text selection in the surrounding
            // block.
            e.Handled = true;
            if (await MayOpenAsync(tb, check, shown)) await open(url);
        };
        // Aligning to the text bottom keeps the embedded block level with the surrounding runs.
        return new InlineUIContainer(tb) { BaselineAlignment = BaselineAlignment.TextBottom };
    }

    /// <summary>
    /// What hovering a link says about it — before anyone has to commit.
    /// The full address goes here because the visible mark may hide the host.
    /// </summary>
    private static string Tip(LinkCheck check)
    {
        if (check.Inside) return check.Url;
        var lines = new List<string> { check.Url };
        if (check.Host.Length > 0) lines.Add("Site: " + check.Host);
        lines.AddRange(check.Warnings.Select(w => "⚠ " + w));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Inside the organisation goes without a word. Outside it goes without a
    /// word too when asking is off or the site is trusted — unless the link
    /// raised a flag; otherwise a dialog asks before opening anything.
    /// </summary>
    private static async Task<bool> MayOpenAsync(Control from, LinkCheck check,
                                                 string? shown)
    {
        if (check.Inside) return true;
        // A flagged link always goes to the dialog, even for a trusted site or with asking turned
        // off. When AskOutside is unset, the null result is not false, so the dialog still asks.
        // When IsTrusted is unset, the site counts as untrusted.
        if (!check.Suspicious && (AskOutside?.Invoke() == false
                                  || (IsTrusted?.Invoke(check.Host) ?? false)))
            return true;

        // Without a window to own the dialog there is no way to ask, so the link does not open.
        if (TopLevel.GetTopLevel(from) is not Window owner) return false;
        var dlg = new LinkDialog(check, shown);
        await dlg.ShowAsync(owner);
        if (dlg.Choice != "open") return false;
        if (dlg.TrustSite) Trust?.Invoke(check.Host);
        return true;
    }

    private static void ShowName((string Kind, LibreMetaverse.UUID Id)? named, Action<string> set)
    {
        if (named is not { } n) return;
        var pending = NameOf?.Invoke(n.Kind, n.Id);
        if (pending == null) return;
        // A name that is already known is set at once, without a round trip through the
        // dispatcher. An empty name leaves the short word in place.
        if (pending.IsCompletedSuccessfully)
        {
            var done = pending.Result;
            if (done is { Length: > 0 }) set(done);
            return;
        }
        // The continuation runs on the thread pool, so the text change is posted to the UI thread.
        // A failed or cancelled lookup leaves the short word unchanged.
        _ = pending.ContinueWith(t =>
        {
            if (!t.IsCompletedSuccessfully) return;
            string? name = t.Result;
            if (name is { Length: > 0 })
                Avalonia.Threading.Dispatcher.UIThread.Post(() => set(name));
        }, TaskScheduler.Default);
    }

    /// <summary>A stand-alone TextBlock, for chat bubbles.</summary>
    public static SelectableTextBlock Block(string text, Func<string, Task>? open,
                                            IBrush linkBrush)
    {
        var tb = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        Fill(tb.Inlines!, text, open, linkBrush);
        return tb;
    }

    /// <summary>What a secondlife:///app/ link names, or null.</summary>
    public static (string Kind, LibreMetaverse.UUID Id)? App(string url)
    {
        var m = AppLink.Match(url);
        // The kind is lowercased so "Agent" and "agent" both yield "agent". The pattern only
        // requires 36 hex digits and dashes; TryParse rejects any that are not a real UUID.
        return m.Success && LibreMetaverse.UUID.TryParse(m.Groups["id"].Value, out var id)
                ? (m.Groups["kind"].Value.ToLowerInvariant(), id) : null;
    }
}
