/*
 * Builds a modal About box from a fixed stack of labels and three buttons. The two link buttons
 * pass a fixed address to the opener the caller supplies. The licence button reads three texts
 * embedded in the assembly through Resource, joins them into one page and shows it in a text
 * window owned by this dialog. Cancel is hidden before the buttons are added, so the added buttons
 * sit beside the base dialog's remaining controls.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using FenraLin.Data;

namespace FenraLin.UI;

/// <summary>About: the version, what this is, and where the site and the licences are.</summary>
internal sealed class AboutDialog : NcDialog
{
    /// <summary>
    /// The caller decides how an address is opened; the Click handlers only start that task.
    /// </summary>
    public AboutDialog(Func<string, Task> openUrl) : base("About FenraLin", 620)
    {
        AddLabel($"FenraLin {AppInfo.Display}", Nc.DialogNote)
            .FontWeight = FontWeight.Bold;
        // FullVersion is the string the viewer identifies itself with to the grid, shown apart
        // from the split release and build fields.
        AddLabel($"Release {AppInfo.Version}, build {AppInfo.Build}, " +
            $"for {Data.Updates.Platform}. Reports itself to Second Life as \"FenraLin " +
            $"{AppInfo.FullVersion}\".");
        AddLabel("Your Second Life inventory in two Norton Commander-style panels, with chat, " +
            "groups, teleports and RLV, without the 3D world. An independent third-party viewer, " +
            "made and supported by Dana Quill. It follows Linden Lab's Third-Party Viewer " +
            "Policy.");
        AddLabel("Copyright © 2026 Dana Quill. All rights reserved. " +
            "Free to use, and to share in unchanged copies (Licenses… has the terms).");
        AddLabel("This software is not provided or supported by Linden Lab, the makers of " +
            "Second Life.", Warning);
        AddLabel("Help: the Discord (Help → Discord), hello@viewer-app.example, and bugs to " +
            "bugs@viewer-app.example (Help → Report a problem…).");
        AddLabel("Built on LibreMetaverse, Avalonia, SkiaSharp and .NET, all open source: " +
            "Licenses… lists them. Second Life® is a trademark of Linden Research, Inc. Norton is " +
            "a trademark of Gen Digital Inc. Norton Commander, Midnight Commander and FAR Manager " +
            "are named only to describe the style it follows; it isn't affiliated with or endorsed " +
            "by their makers. The \"MC …\" color themes take their colors from GNU Midnight " +
            "Commander's skins, with thanks to their authors.", Note);
        var web = new Button { Content = "Website" };
        web.Click += (_, _) => openUrl("https://viewer-app.example");
        var privacy = new Button { Content = "Privacy" };
        privacy.Click += (_, _) => openUrl("https://viewer-app.example/privacy.html");
        var licences = new Button { Content = "Licenses…" };
        // The regex joins a single line break only when a non-break character sits on both sides,
        // so "A.\nB.\n\nC." becomes "A. B.\n\nC." and blank-line paragraph breaks survive. CRLF is
        // turned into LF first; otherwise the \r before each \n would count as text and be left in
        // the joined line.
        licences.Click += async (_, _) =>
        {
            // LICENSE.txt ships one sentence per line; rejoin those, so they wrap as prose.
            var license = System.Text.RegularExpressions.Regex.Replace(
                (await Resource("LICENSE.txt")).Replace("\r\n", "\n"),
                @"(?<=[^\n])\n(?=[^\n])", " ");
            // The three texts are divided by a row of 40 '=' with a blank line on each side; a
            // missing resource shows as its placeholder sentence rather than stopping the page.
            var text = license + "\n\n" + new string('=', 40) + "\n\n" + await Resource("THIRD-PARTY-NOTICES.txt")
                + "\n\n" + new string('=', 40) + "\n\n" + await Resource("THIRD-PARTY-NOTICES-SKIASHARP.txt");
            await new TextViewWindow("Licenses",
                "FenraLin's terms, and the libraries it's built with", text,
                "in the program").ShowDialog(this);
        };
        Cancel.IsVisible = false;
        AddButtons(web, privacy, licences);
    }

    /// <summary>
    /// Looks the resource up by its exact manifest name in this assembly. A null stream gives a
    /// bracketed note instead of an exception, so the licence window still opens. The using
    /// disposes the stream after the read finishes.
    /// </summary>
    private static async Task<string> Resource(string name)
    {
        using var s = typeof(AboutDialog).Assembly.GetManifestResourceStream(name);
        return s == null ? "(" + name + " is missing from this build)"
            : await new System.IO.StreamReader(s).ReadToEndAsync();
    }
}
