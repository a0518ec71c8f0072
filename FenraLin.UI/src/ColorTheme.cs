/*
 * Holds the program's color palettes, each a named set of role-to-color strings, and turns the
 * chosen one into the live look of the app. Palettes come from the built-in list and from JSON
 * files in a themes folder, which All merges and Find searches by exact name, falling back to the
 * Norton palette. ColorOf resolves one role to a color, using the Norton palette for anything
 * missing or unparsable. Apply pushes every role into the brushes on Nc, then, when an Avalonia
 * application is running, sets its light or dark variant and replaces the list and menu highlight
 * colors with the cursor colors. Save and Copy let edited palettes be written back as files that
 * All picks up next time.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace FenraLin.UI;

/// <summary>
/// A named palette of 20 colors, one per UI role. Built-ins plus user
/// themes in the data folder's themes/*.json.
/// </summary>
public sealed class ColorTheme
{
    /// <summary>
    /// Identity of the theme: All, Find and IsBuiltIn all compare it with ==, so matching is exact
    /// and case-sensitive; Save also derives the file name from it.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Only picks the Avalonia theme variant in Apply; the light-background flag there is worked
    /// out from the Back color on its own.
    /// </summary>
    public bool Dark { get; set; }
    /// <summary>
    /// Role name to color text, parsed with Color.TryParse when used, so a value that fails to
    /// parse is not rejected on load but replaced in ColorOf.
    /// </summary>
    public Dictionary<string, string> Colors { get; set; } = new();

    // Applied on top of the theme's variant – Avalonia's fluent list
    // selection is grey (high contrast: blue), which no theme wants
    static Style? _selection;

    /// <summary>
    /// ToDictionary throws on a repeated role, so each built-in list must name every role once.
    /// </summary>
    static ColorTheme Make(string name, bool dark, params (string, string)[] colors) =>
        new() { Name = name, Dark = dark, Colors = colors.ToDictionary(c => c.Item1, c => c.Item2) };

    // (role, where it applies) – drives the Themes dialog and validation
    public static readonly (string Role, string Where)[] Roles =
    {
        ("Back", "panel background"), ("Text", "items"), ("Folder", "folders"),
        ("Border", "panel frame"), ("Header", "column headings, group headings"),
        ("Marked", "marked entries"), ("CursorBack", "cursor bar, menu, key labels (background)"),
        ("CursorText", "cursor bar text"), ("Dim", "links, quieter text"),
        ("NoCopy", "no-copy permissions"), ("Pending", "changes not yet sent"),
        ("Screen", "window background, status line"), ("StatusText", "status line text"),
        ("DialogBack", "dialog background"), ("DialogText", "dialog text"),
        ("DialogNote", "dialog notes"), ("DialogWarning", "dialog warnings"),
        ("DialogLink", "links in dialogs"), ("KeyNumber", "key bar numbers"),
        ("KeyDisabled", "unavailable keys"),
    };

    // Standard Norton Commander blue
    public static readonly ColorTheme Norton = Make("Norton Commander", false,
        ("Back", "#0000AA"), ("Text", "#55FFFF"), ("Folder", "#FFFFFF"),
        ("Border", "#55FFFF"), ("Header", "#FFFF55"), ("Marked", "#FFFF55"),
        ("CursorBack", "#00AAAA"), ("CursorText", "#000000"), ("Dim", "#AAAAAA"),
        ("NoCopy", "#FF5555"), ("Pending", "#FF55FF"), ("Screen", "#000000"),
        ("StatusText", "#C0C0C0"),
        ("DialogBack", "#AAAAAA"), ("DialogText", "#000000"), ("DialogNote", "#282828"),
        ("DialogWarning", "#8C0000"), ("DialogLink", "#00008B"),
        ("KeyNumber", "#FFFFFF"), ("KeyDisabled", "#006464"));

    /// <summary>
    /// List order is the order All returns, ahead of any user themes; Norton is listed first and is
    /// also the fallback used by Find and ColorOf.
    /// </summary>
    static readonly ColorTheme[] BuiltIn =
    {
        Norton,
        Make("Midnight Commander", false,
            ("Back", "#0000AA"), ("Text", "#C0C0C0"), ("Folder", "#FFFFFF"),
            ("Border", "#C0C0C0"), ("Header", "#FFFF55"), ("Marked", "#FFFF55"),
            ("CursorBack", "#00AAAA"), ("CursorText", "#000000"), ("Dim", "#808080"),
            ("NoCopy", "#FF5555"), ("Pending", "#FF55FF"), ("Screen", "#000000"),
            ("StatusText", "#C0C0C0"),
            ("DialogBack", "#C0C0C0"), ("DialogText", "#000000"), ("DialogNote", "#303030"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#FFFFFF"), ("KeyDisabled", "#007070")),
        Make("FAR Manager", false,
            ("Back", "#000080"), ("Text", "#00FFFF"), ("Folder", "#FFFFFF"),
            ("Border", "#00FFFF"), ("Header", "#FFFF00"), ("Marked", "#FFFF00"),
            ("CursorBack", "#008080"), ("CursorText", "#000000"), ("Dim", "#808080"),
            ("NoCopy", "#FF6060"), ("Pending", "#FF80FF"), ("Screen", "#000000"),
            ("StatusText", "#C0C0C0"),
            ("DialogBack", "#C0C0C0"), ("DialogText", "#000000"), ("DialogNote", "#303030"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#000080"),
            ("KeyNumber", "#C0C0C0"), ("KeyDisabled", "#006060")),
        Make("Dark", true,
            ("Back", "#1E1E1E"), ("Text", "#D4D4D4"), ("Folder", "#4FC1FF"),
            ("Border", "#707070"), ("Header", "#DCDCAA"), ("Marked", "#E8B04B"),
            ("CursorBack", "#264F78"), ("CursorText", "#FFFFFF"), ("Dim", "#808080"),
            ("NoCopy", "#F48771"), ("Pending", "#C586C0"), ("Screen", "#141414"),
            ("StatusText", "#A0A0A0"),
            ("DialogBack", "#252526"), ("DialogText", "#E0E0E0"), ("DialogNote", "#A0A0A0"),
            ("DialogWarning", "#F48771"), ("DialogLink", "#4FC1FF"),
            ("KeyNumber", "#E0E0E0"), ("KeyDisabled", "#3A5068")),
        Make("Light", false,
            ("Back", "#FFFFFF"), ("Text", "#1E1E1E"), ("Folder", "#0040A0"),
            ("Border", "#A0A0A0"), ("Header", "#805000"), ("Marked", "#C04000"),
            ("CursorBack", "#CCE4F7"), ("CursorText", "#000000"), ("Dim", "#808080"),
            ("NoCopy", "#C00000"), ("Pending", "#9000A0"), ("Screen", "#F0F0F0"),
            ("StatusText", "#303030"),
            ("DialogBack", "#F3F3F3"), ("DialogText", "#000000"), ("DialogNote", "#505050"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0050C0"),
            ("KeyNumber", "#303030"), ("KeyDisabled", "#9AB7CC")),
        Make("High contrast", true,
            ("Back", "#000000"), ("Text", "#FFFFFF"), ("Folder", "#FFFF00"),
            ("Border", "#FFFFFF"), ("Header", "#00FFFF"), ("Marked", "#00FF00"),
            ("CursorBack", "#FFFFFF"), ("CursorText", "#000000"), ("Dim", "#C0C0C0"),
            ("NoCopy", "#FF4040"), ("Pending", "#FF80FF"), ("Screen", "#000000"),
            ("StatusText", "#FFFFFF"),
            ("DialogBack", "#000000"), ("DialogText", "#FFFFFF"), ("DialogNote", "#E0E0E0"),
            ("DialogWarning", "#FF6060"), ("DialogLink", "#00FFFF"),
            ("KeyNumber", "#FFFF00"), ("KeyDisabled", "#606060")),

        // themes ported from Midnight Commander skins
        Make("MC Dark", true,
            ("Back", "#000000"), ("Text", "#C0C0C0"), ("Folder", "#FFFFFF"),
            ("Border", "#C0C0C0"), ("Header", "#FFFF55"), ("Marked", "#FFFF55"),
            ("CursorBack", "#00AAAA"), ("CursorText", "#000000"), ("Dim", "#737373"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#000000"),
            ("StatusText", "#C0C0C0"),
            ("DialogBack", "#0000AA"), ("DialogText", "#55FFFF"), ("DialogNote", "#3CB2E6"),
            ("DialogWarning", "#FF6E6E"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#C44D4D"), ("KeyDisabled", "#005555")),
        Make("MC Gotar", true,
            ("Back", "#000000"), ("Text", "#C0C0C0"), ("Folder", "#55FFFF"),
            ("Border", "#C0C0C0"), ("Header", "#FF5555"), ("Marked", "#FF5555"),
            ("CursorBack", "#0000AA"), ("CursorText", "#FFFFFF"), ("Dim", "#737373"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#000000"),
            ("StatusText", "#C0C0C0"),
            ("DialogBack", "#0000AA"), ("DialogText", "#55FFFF"), ("DialogNote", "#3CB2E6"),
            ("DialogWarning", "#FF6E6E"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#C0C0C0"), ("KeyDisabled", "#000055")),
        Make("MC Julia", false,
            ("Back", "#3A3A3A"), ("Text", "#C0C0C0"), ("Folder", "#FFFFFF"),
            ("Border", "#C0C0C0"), ("Header", "#FFFF55"), ("Marked", "#FFFF55"),
            ("CursorBack", "#00AAAA"), ("CursorText", "#000000"), ("Dim", "#8A8A8A"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#202020"),
            ("StatusText", "#C0C0C0"),
            ("DialogBack", "#C0C0C0"), ("DialogText", "#000000"), ("DialogNote", "#3A3A3A"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#CC6666"), ("KeyDisabled", "#106565")),
        Make("MC Modarin", true,
            ("Back", "#3A3A3A"), ("Text", "#D0D0D0"), ("Folder", "#AFAF87"),
            ("Border", "#D0D0D0"), ("Header", "#D7AF87"), ("Marked", "#FFFF87"),
            ("CursorBack", "#005F5F"), ("CursorText", "#DADADA"), ("Dim", "#949494"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#202020"),
            ("StatusText", "#D0D0D0"),
            ("DialogBack", "#4E4E4E"), ("DialogText", "#D0D0D0"), ("DialogNote", "#A9A9A9"),
            ("DialogWarning", "#FF9A9A"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#FFAF00"), ("KeyDisabled", "#104040")),
        Make("MC Nicedark", true,
            ("Back", "#000000"), ("Text", "#C0C0C0"), ("Folder", "#4D4DC4"),
            ("Border", "#C0C0C0"), ("Header", "#C0C0C0"), ("Marked", "#AA5500"),
            ("CursorBack", "#0000AA"), ("CursorText", "#C0C0C0"), ("Dim", "#737373"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#000000"),
            ("StatusText", "#C0C0C0"),
            ("DialogBack", "#000000"), ("DialogText", "#C0C0C0"), ("DialogNote", "#868686"),
            ("DialogWarning", "#FF6E6E"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#C0C0C0"), ("KeyDisabled", "#000055")),
        Make("MC Sand", false,
            ("Back", "#FFFFD7"), ("Text", "#000000"), ("Folder", "#000000"),
            ("Border", "#000000"), ("Header", "#AA0000"), ("Marked", "#D70000"),
            ("CursorBack", "#D7FF87"), ("CursorText", "#000000"), ("Dim", "#666656"),
            ("NoCopy", "#B00000"), ("Pending", "#9000A0"), ("Screen", "#8C8C76"),
            ("StatusText", "#000000"),
            ("DialogBack", "#FFFFAF"), ("DialogText", "#000000"), ("DialogNote", "#4C4C34"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#000000"), ("KeyDisabled", "#B2C67E")),
        Make("MC Xoria", false,
            ("Back", "#1C1C1C"), ("Text", "#BCBCBC"), ("Folder", "#FFFFFF"),
            ("Border", "#BCBCBC"), ("Header", "#D7AF87"), ("Marked", "#FFFF87"),
            ("CursorBack", "#5F5F87"), ("CursorText", "#D7D7D7"), ("Dim", "#7C7C7C"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#0F0F0F"),
            ("StatusText", "#BCBCBC"),
            ("DialogBack", "#BCBCBC"), ("DialogText", "#000000"), ("DialogNote", "#383838"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#B76666"), ("KeyDisabled", "#37374B")),
        Make("MC Yadt", true,
            ("Back", "#000000"), ("Text", "#BCBCBC"), ("Folder", "#AFAF87"),
            ("Border", "#BCBCBC"), ("Header", "#D7AF87"), ("Marked", "#FFFF87"),
            ("CursorBack", "#0000AA"), ("CursorText", "#FFFFFF"), ("Dim", "#717171"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#000000"),
            ("StatusText", "#BCBCBC"),
            ("DialogBack", "#4E4E4E"), ("DialogText", "#D0D0D0"), ("DialogNote", "#A9A9A9"),
            ("DialogWarning", "#FF9A9A"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#FFAF00"), ("KeyDisabled", "#000055")),
        Make("MC Autumn", true,
            ("Back", "#992005"), ("Text", "#FFFFAA"), ("Folder", "#FFFFFF"),
            ("Border", "#FFFFAA"), ("Header", "#FFFF55"), ("Marked", "#FFFF55"),
            ("CursorBack", "#681400"), ("CursorText", "#FFFFAA"), ("Dim", "#D6A668"),
            ("NoCopy", "#FF7474"), ("Pending", "#FF78FF"), ("Screen", "#541203"),
            ("StatusText", "#FFFFAA"),
            ("DialogBack", "#85A918"), ("DialogText", "#000000"), ("DialogNote", "#283307"),
            ("DialogWarning", "#FF6E6E"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#FFFFAA"), ("KeyDisabled", "#5E1302")),
        Make("MC Spring", false,
            ("Back", "#F3FFE7"), ("Text", "#000000"), ("Folder", "#000000"),
            ("Border", "#000000"), ("Header", "#D14576"), ("Marked", "#D14576"),
            ("CursorBack", "#D5F1B7"), ("CursorText", "#000000"), ("Dim", "#61665C"),
            ("NoCopy", "#B00000"), ("Pending", "#9000A0"), ("Screen", "#868C7F"),
            ("StatusText", "#000000"),
            ("DialogBack", "#D5F1B7"), ("DialogText", "#000000"), ("DialogNote", "#404837"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#000000"), ("KeyDisabled", "#AEBE9B")),
        Make("MC Summer", false,
            ("Back", "#FFEDB3"), ("Text", "#000000"), ("Folder", "#000000"),
            ("Border", "#000000"), ("Header", "#E311AA"), ("Marked", "#E311AA"),
            ("CursorBack", "#D9B64A"), ("CursorText", "#000000"), ("Dim", "#665F48"),
            ("NoCopy", "#B00000"), ("Pending", "#9000A0"), ("Screen", "#8C8262"),
            ("StatusText", "#000000"),
            ("DialogBack", "#A7F25A"), ("DialogText", "#000000"), ("DialogNote", "#32491B"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#000000"), ("KeyDisabled", "#B29C56")),
        Make("MC Winter", false,
            ("Back", "#E4E3ED"), ("Text", "#000000"), ("Folder", "#000000"),
            ("Border", "#000000"), ("Header", "#3064A9"), ("Marked", "#3064A9"),
            ("CursorBack", "#CBD1E1"), ("CursorText", "#000000"), ("Dim", "#5B5B5F"),
            ("NoCopy", "#B00000"), ("Pending", "#9000A0"), ("Screen", "#7D7D82"),
            ("StatusText", "#000000"),
            ("DialogBack", "#CBD1E1"), ("DialogText", "#000000"), ("DialogNote", "#3D3F44"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#FFFFFF"), ("KeyDisabled", "#A4A7B2")),
        Make("MC Tokyo Night", true,
            ("Back", "#1A1B26"), ("Text", "#A9B1D6"), ("Folder", "#7AA2F7"),
            ("Border", "#A9B1D6"), ("Header", "#7AA2F7"), ("Marked", "#E0AF68"),
            ("CursorBack", "#283457"), ("CursorText", "#C0CAF5"), ("Dim", "#707590"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#0E0F15"),
            ("StatusText", "#A9B1D6"),
            ("DialogBack", "#444B6A"), ("DialogText", "#BAC1DE"), ("DialogNote", "#979EBB"),
            ("DialogWarning", "#FF9A9A"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#F7768E"), ("KeyDisabled", "#1B2236")),
        Make("MC Gray-green-purple", false,
            ("Back", "#E4E4E4"), ("Text", "#000000"), ("Folder", "#000000"),
            ("Border", "#000000"), ("Header", "#AF00AF"), ("Marked", "#AF00AF"),
            ("CursorBack", "#5FD75F"), ("CursorText", "#000000"), ("Dim", "#5B5B5B"),
            ("NoCopy", "#B00000"), ("Pending", "#9000A0"), ("Screen", "#7D7D7D"),
            ("StatusText", "#000000"),
            ("DialogBack", "#D0D0D0"), ("DialogText", "#000000"), ("DialogNote", "#3E3E3E"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#000000"), ("KeyDisabled", "#6EAA6E")),
        Make("MC Gray-orange-blue", false,
            ("Back", "#E4E4E4"), ("Text", "#000000"), ("Folder", "#000000"),
            ("Border", "#000000"), ("Header", "#0000D7"), ("Marked", "#0000D7"),
            ("CursorBack", "#FFAF00"), ("CursorText", "#000000"), ("Dim", "#5B5B5B"),
            ("NoCopy", "#B00000"), ("Pending", "#9000A0"), ("Screen", "#7D7D7D"),
            ("StatusText", "#000000"),
            ("DialogBack", "#D0D0D0"), ("DialogText", "#000000"), ("DialogNote", "#3E3E3E"),
            ("DialogWarning", "#A00000"), ("DialogLink", "#0000A0"),
            ("KeyNumber", "#000000"), ("KeyDisabled", "#BE963E")),
        Make("MC Mashdark", true,
            ("Back", "#121212"), ("Text", "#949494"), ("Folder", "#FFFFFF"),
            ("Border", "#575757"), ("Header", "#626262"), ("Marked", "#FFFFFF"),
            ("CursorBack", "#5F5F87"), ("CursorText", "#FFFFFF"), ("Dim", "#606060"),
            ("NoCopy", "#FF6464"), ("Pending", "#FF78FF"), ("Screen", "#0A0A0A"),
            ("StatusText", "#949494"),
            ("DialogBack", "#444444"), ("DialogText", "#D0D0D0"), ("DialogNote", "#A6A6A6"),
            ("DialogWarning", "#FF8B8B"), ("DialogLink", "#6EBEFF"),
            ("KeyNumber", "#FFAF00"), ("KeyDisabled", "#343448")),
    };

    public static string Dir
    {
        get
        {
            // The getter creates the folder on every access (a no-op when it exists), so All and
            // Save can use the path without checking it first.
            var d = Path.Combine(AppInfo.DataDir, "themes");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>Built-ins plus user themes from disk (built-in wins on name).</summary>
    public static List<ColorTheme> All()
    {
        // Starts from a new list each call, so callers may add to or sort the result without
        // touching BuiltIn.
        var list = BuiltIn.ToList();
        try
        {
            // Sorting ordinally ignoring case fixes which file wins when two user files carry the
            // same Name: "a.json" is read before "B.json", and only the first is kept.
            foreach (var f in Directory.EnumerateFiles(Dir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Default options here and in Save differ only in indentation, so property
                    // names written by Save match those read back.
                    var t = JsonSerializer.Deserialize<ColorTheme>(File.ReadAllText(f));
                    // A theme is skipped when it is null, has an empty name, or reuses a name
                    // already in the list; since built-ins are added first, a file cannot replace
                    // a built-in.
                    if (t != null && t.Name is { Length: > 0 } && !list.Any(x => x.Name == t.Name))
                        list.Add(t);
                }
                catch (Exception) { }
            }
        }
        catch (IOException) { }
        // Any per-file failure (unreadable file, bad JSON) was swallowed above, and an IOException
        // while listing the folder leaves just the built-ins, so a broken themes folder never
        // stops the caller from getting a list.
        return list;
    }

    /// <summary>
    /// Reads the themes folder again on each call; an unknown or deleted name yields Norton rather
    /// than null.
    /// </summary>
    public static ColorTheme Find(string name) =>
        All().FirstOrDefault(t => t.Name == name) ?? Norton;

    /// <summary>
    /// Checks only the built-in list, so a user theme saved to disk never counts as built-in.
    /// </summary>
    public static bool IsBuiltIn(string name) => BuiltIn.Any(t => t.Name == name);

    public void Save()
    {
        // Each character that is not allowed in a file name becomes '_', so "Day/Night" is written
        // as "Day_Night.json"; names that map to the same file overwrite each other.
        var file = string.Concat(Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // A theme saved under a built-in's name is still written, but All drops it on load because
        // the built-in comes first.
        File.WriteAllText(Path.Combine(Dir, file + ".json"),
            JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// Used only for writing, to keep saved files readable by hand.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// The dictionary is copied, so editing the copy's colors leaves this theme unchanged.
    /// </summary>
    public ColorTheme Copy(string name) =>
        new() { Name = name, Dark = Dark, Colors = new Dictionary<string, string>(Colors) };

    /// <summary>
    /// Tries the theme's own value, then Norton's value for that role, then magenta or black. For
    /// example, a user theme with "Back": "blue-ish" fails to parse and gets Norton's #0000AA;
    /// since Norton defines every role in Roles, magenta or black only appear for a role name
    /// outside that list.
    /// </summary>
    public Color ColorOf(string role) =>
        Colors.TryGetValue(role, out var s) && Color.TryParse(s, out var c) ? c
        : Norton.Colors.TryGetValue(role, out var n) && Color.TryParse(n, out var c2) ? c2
        // a role missing from a non-empty theme shows up in magenta
        : Colors.Count > 0 ? Avalonia.Media.Colors.Magenta
        : Avalonia.Media.Colors.Black;

    /// <summary>
    /// Makes the theme the active palette: fills the <see cref="Nc"/> brushes,
    /// and the application's theme variant so native controls (buttons,
    /// combo boxes, menus) are drawn for it too.
    /// </summary>
    public void Apply()
    {
        // Each call builds a new immutable brush, so brushes from an earlier Apply keep their old
        // color; anything holding one must read Nc again after Apply.
        IBrush B(string role) => new ImmutableSolidColorBrush(ColorOf(role));
        Nc.Back = B("Back");
        Nc.Text = B("Text");
        Nc.Folder = B("Folder");
        Nc.Border = B("Border");
        Nc.Header = B("Header");
        Nc.Marked = B("Marked");
        Nc.CursorBack = B("CursorBack");
        Nc.CursorText = B("CursorText");
        Nc.Dim = B("Dim");
        Nc.NoCopy = B("NoCopy");
        Nc.Pending = B("Pending");
        Nc.Screen = B("Screen");
        Nc.StatusText = B("StatusText");
        Nc.DialogBack = B("DialogBack");
        Nc.DialogText = B("DialogText");
        Nc.DialogNote = B("DialogNote");
        Nc.DialogWarning = B("DialogWarning");
        Nc.DialogLink = B("DialogLink");
        Nc.KeyNumber = B("KeyNumber");
        Nc.KeyDisabled = B("KeyDisabled");
        // Back is read through ColorOf, so a bad value here is judged by the fallback color
        // actually shown.
        var back = ColorOf("Back");
        // Weighted brightness on a 0–255 scale with a cut at 140: Light's #FFFFFF gives 255
        // (light), MC Sand's #FFFFD7 gives about 250 (light), Norton's #0000AA gives about 19
        // (dark), and MC Julia's #3A3A3A gives 58 (dark) although its Dark flag is false.
        Nc.LightBackground = 0.299 * back.R + 0.587 * back.G + 0.114 * back.B > 140;
        if (Application.Current is { } app)
        {
            // Without a running application only the brushes above are set; the variant, selection
            // style and menu resources are left as they were.
            app.RequestedThemeVariant = Dark ? ThemeVariant.Dark : ThemeVariant.Light;
            // The theme variant's native list highlight is grey (blue in high
            // contrast) – own it with the panel palette instead
            if (_selection is not null) app.Styles.Remove(_selection);
            // Targets the ContentPresenter inside a selected ListBoxItem's template, where the
            // fluent theme draws the selection; setting the item itself would not reach that
            // background.
            _selection = new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template()
                .OfType<ContentPresenter>());
            // The setters take the brushes just stored on Nc, so those assignments must come
            // before this point; the old style is removed first because it still holds the
            // previous theme's brushes.
            _selection.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Nc.CursorBack));
            _selection.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, Nc.CursorText));
            // Added at application level after any removal, so repeated Apply calls keep at most
            // one such style in app.Styles.
            app.Styles.Add(_selection);
            // Menu highlight (fluent defaults to blue and hover hardly moves –
            // white on white) in the panel cursor palette
            string[] hot = { "MenuFlyoutItemBackgroundPointerOver", "MenuFlyoutItemBackgroundPressed" };
            // Foreground keys cover item text, accelerator text and the submenu chevron, so every
            // part of a hovered or pressed menu item takes CursorText against the CursorBack
            // background.
            string[] hotFg =
            {
                "MenuFlyoutItemForegroundPointerOver", "MenuFlyoutItemForegroundPressed",
                "MenuFlyoutItemKeyboardAcceleratorTextForegroundPointerOver",
                "MenuFlyoutItemKeyboardAcceleratorTextForegroundPressed",
                "MenuFlyoutSubItemChevronPointerOver", "MenuFlyoutSubItemChevronPressed",
            };
            // Writing these keys into the application's resources lets them take precedence over
            // the fluent theme's values of the same names; they are replaced on each Apply, never
            // removed.
            foreach (var k in hot) app.Resources[k] = Nc.CursorBack;
            foreach (var k in hotFg) app.Resources[k] = Nc.CursorText;
        }
    }
}
