using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace FenraLin.UI;

// The classic Norton Commander look: blue panels, cyan borders and text, yellow headings and the
// marked-file colour, a cyan bar for the cursor, black command line. The palette is mutable so it
// can be redrawn without a relaunch.
internal static class Nc
{
    public const string DefaultFonts =
        "Cascadia Mono, Consolas, Menlo, SF Mono, DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, monospace";

    public static IBrush Back { get; set; } = B(0x00, 0x00, 0xAA);
    public static IBrush Text { get; set; } = B(0x55, 0xFF, 0xFF);
    public static IBrush Folder { get; set; } = B(0xFF, 0xFF, 0xFF);
    public static IBrush Border { get; set; } = B(0x55, 0xFF, 0xFF);
    public static IBrush Header { get; set; } = B(0xFF, 0xFF, 0x55);
    public static IBrush Marked { get; set; } = B(0xFF, 0xFF, 0x55);
    public static IBrush CursorBack { get; set; } = B(0x00, 0xAA, 0xAA);
    public static IBrush CursorText { get; set; } = B(0x00, 0x00, 0x00);
    public static IBrush Dim { get; set; } = B(0xAA, 0xAA, 0xAA);
    public static IBrush NoCopy { get; set; } = B(0xFF, 0x55, 0x55);
    public static IBrush Pending { get; set; } = B(0xFF, 0x55, 0xFF);
    public static IBrush Screen { get; set; } = B(0x00, 0x00, 0x00);
    public static IBrush StatusText { get; set; } = B(0xC0, 0xC0, 0xC0);

    // Dialog palette is separate from panel chrome, so panels can change without dialogs also
    // changing colour.
    public static IBrush DialogBack { get; set; } = B(0xAA, 0xAA, 0xAA);
    public static IBrush DialogText { get; set; } = B(0x00, 0x00, 0x00);
    public static IBrush DialogNote { get; set; } = B(0x28, 0x28, 0x28);
    public static IBrush DialogWarning { get; set; } = B(0x8C, 0x00, 0x00);
    public static IBrush DialogLink { get; set; } = B(0x00, 0x00, 0x8B);

    // F9 panel body colours. Key numbers stand out; disabled entries recede into teal.
    public static IBrush KeyNumber { get; set; } = B(0xFF, 0xFF, 0xFF);
    public static IBrush KeyDisabled { get; set; } = B(0x00, 0x64, 0x64);

    public static FontFamily MonoFamily { get; private set; } = new(DefaultFonts);
    public static Typeface Mono { get; private set; } = new(MonoFamily);
    public static string FontName { get; private set; } = "";

    // Sizes come from code, not the style sheet, so FontSize is mutable too.
    public static double FontSize { get; set; } = 15;
    public const double DialogFontSize = 13;

    // Empty or not installed on the machine is not an error: an unresolved family falls down the
    // list and never draws a box.
    public static void UseFont(string name)
    {
        // FontName is stored trimmed, so spaces around the name never count as a choice.
        FontName = name.Trim();
        // The chosen name goes first and the default list stays behind it as fallback; empty or
        // whitespace leaves only the defaults.
        MonoFamily = new FontFamily(name.Trim().Length > 0
            ? name.Trim() + ", " + DefaultFonts
            : DefaultFonts);
        Mono = new Typeface(MonoFamily);
    }

    // The monospaced ones, for the font pickers, since a panel has to line its columns up.
    public static List<string> MonospacedFonts()
    {
        var pitch = new List<string>();
        foreach (var family in FontManager.Current.SystemFonts)
        {
            try
            {
                var face = new Typeface(family);
                // Measured at size 20 with no brush; only relative widths matter.
                double Width(string s) => new FormattedText(s,
                    System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    face, 20, null).WidthIncludingTrailingWhitespace;
                double narrow = Width("iiiiiiiiii");
                // A font counts as monospaced when narrow, wide and punctuation runs of ten glyphs
                // match within half a unit; a zero width means nothing was drawn and the font is
                // rejected.
                if (narrow > 0 && Math.Abs(narrow - Width("WWWWWWWWWW")) < 0.5 &&
                    Math.Abs(narrow - Width("..........")) < 0.5)
                    pitch.Add(family.Name);
            }
            catch (Exception) { }
        }
        // Families can repeat in the system list, so duplicates are removed and names sorted
        // without regard to case.
        return pitch.Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Ctrl with plus, minus or zero, on the main keys or the keypad.
    public static Action<int>? Zoom { get; set; }

    /// <summary>
    /// Returns +1, -1, or 0 for reset, and null when Ctrl is not held or some other key is pressed,
    /// so callers can pass the event on.
    /// </summary>
    public static int? ZoomStep(KeyEventArgs e) =>
        !e.KeyModifiers.HasFlag(KeyModifiers.Control) ? null :
            e.Key is Key.Add or Key.OemPlus ? 1 :
            e.Key is Key.Subtract or Key.OemMinus ? -1 :
            e.Key is Key.D0 or Key.NumPad0 ? 0 : null;

    // Truncate or pad to exactly n glyphs, marking an overflow with "}". n==1 gives just "}" (no
    // truncation marker can be placed in zero columns). n<=0 gives an empty string defensive
    // against a caller that passes a non-positive width (e.g. "not yet measured").
    public static string Fit(string s, int n)
    {
        if (n <= 0) return "";
        // An exact fit returns the string unchanged; shorter strings are padded with spaces to n.
        if (s.Length == n) return s;
        if (s.Length < n) return s.PadRight(n);
        // Truncate to n-1 and drop in the "}" marker, which fills the cell exactly.
        return n == 1 ? "}" : s[..(n - 1)] + "}";
    }

    // Like Fit, but keeps the tail of the string and puts the "{" marker at the left edge.
    // Used when the cursor is near the right end of an editable input field, so the user sees
    // what they're typing instead of a static prefix.
    public static string FitLeft(string s, int n)
    {
        if (n <= 0) return "";
        // Short strings are padded on the right, the same as Fit, so the field width never
        // changes.
        if (s.Length <= n) return s.PadRight(n);
        // Example: "abcdef" with n=4 gives "{def", the last three characters behind the marker.
        return n == 1 ? "{" : "{" + s[^(n - 1)..];
    }

    // The app icon, for every window and dialog. Avalonia reads the platform's own formats
    // out of the bytes, so it has to be a PNG.
    private static WindowIcon? _icon;
    public static WindowIcon? Icon
    {
        get
        {
            // Cached after first load; a missing resource yields null and is looked up again on
            // the next call.
            if (_icon != null) return _icon;
            using Stream? stream = typeof(Nc).Assembly.GetManifestResourceStream("icon-256.png");
            return _icon = stream == null ? null : new WindowIcon(stream);
        }
    }

    /// <summary>
    /// Immutable brushes can be shared across threads and controls; changing a colour means
    /// assigning a new brush.
    /// </summary>
    private static IBrush B(byte r, byte g, byte b) => new ImmutableSolidColorBrush(Color.FromRgb(r, g, b));

    // Whether the light palette is in use.
    public static bool LightBackground { get; set; }
}
