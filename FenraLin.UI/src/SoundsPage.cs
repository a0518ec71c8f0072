/*
 * Runs the Sounds preferences page, editing one shared SoundSettings and a per-avatar dictionary
 * of SoundSettings, which Apply writes back into Preferences. Build must run once: it adds the
 * controls through the caller's callbacks, wires every handler and calls Load. Load redraws all
 * controls from Current, which is the selected avatar's own settings or the shared ones, and sets
 * _loading so the handlers ignore the changes it makes itself. The handlers write user changes
 * straight into Current. Each per-event picker maps its item index to an entry in Row.Refs, and
 * the import entry goes through the file picker and SoundFiles.Import.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FenraLin.Data;

namespace FenraLin.UI;

/// <summary>
/// Preferences → Sounds: the shared theme and per-sound choices, or one avatar's own.
/// </summary>
internal sealed class SoundsPage
{
    private readonly SoundSettings _shared;

    /// <summary>Each avatar's own sounds, present → the avatar uses them instead of the shared.</summary>
    private readonly Dictionary<string, SoundSettings> _own;
    /// <summary>
    /// Holds the same order as the _who items, so a picker index indexes this list; entry 0 has a
    /// null id and stands for the shared settings.
    /// </summary>
    private readonly List<(string Id, string Name)> _avatars;
    private readonly Func<TopLevel?> _top;

    private readonly ComboBox _who = new();
    private readonly CheckBox _useOwn = new()
    { Content = "Give this avatar sounds of its own" };
    private readonly TextBlock _whoNote = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) };
    private readonly CheckBox _on = new() { Content = "Play sounds" };
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 100, SmallChange = 5, LargeChange = 10 };
    private readonly ComboBox _theme = new();
    /// <summary>
    /// Holds the same order as the _theme items, so the theme picker's index maps to a theme name;
    /// Load rebuilds it each time.
    /// </summary>
    private List<(string Name, string Label)> _themes = Sounds.AllThemes();
    private readonly List<Row> _rows = [];
    private readonly StackPanel _settingsPanel = new() { Spacing = 4 };
    /// <summary>
    /// True while Load fills the controls, so handlers that fire from its own assignments don't
    /// write back into Current or recurse into Load.
    /// </summary>
    private bool _loading;

    /// <summary>The picker ref that imports a file of your own.</summary>
    private const string Import = "\0import";

    private IBrush? _note;

    public SoundsPage(Preferences p, IReadOnlyDictionary<string, string> avatarNames, Func<TopLevel?> top)
    {
        // Edits go to these fields and reach the preferences only when Apply assigns them.
        _shared = p.Sounds.Copy();
        _own = p.AvatarSounds.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
        _top = top;

        // The shared entry comes first with a null id; the avatars follow, sorted by name without
        // regard to case.
        _avatars = [(null!, "All avatars (shared)")];
        _avatars.AddRange(avatarNames.OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
            .Select(kv => (kv.Key, kv.Value)));
        _who.ItemsSource = _avatars.Select(a => a.Id != null && _own.ContainsKey(a.Id) ? $"{a.Name} (own sounds)" : a.Name).ToList();
        _who.SelectedIndex = 0;
    }

    /// <summary>Fills the page's rows.</summary>
    public void Build(Action<string, Control> row, Func<Control, Control> add, IBrush note)
    {
        _note = note;

        row("Sounds for", _who);
        add(_useOwn);
        _whoNote.Foreground = note;
        add(_whoNote);
        add(_settingsPanel);

        _settingsPanel.Children.Add(_on);
        var volume = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*,40") };
        volume.Children.Add(new TextBlock { Text = "Volume", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_volume, 1);
        volume.Children.Add(_volume);
        var playVolume = PlayButton();
        // Previews the current theme's message sound at the slider's position, even before that
        // volume is stored.
        playVolume.Click += (_, _) => SoundPlayer.Play(Sounds.BuiltIn(Current.Theme, "message"), (int)_volume.Value);
        Grid.SetColumn(playVolume, 2);
        volume.Children.Add(playVolume);
        _settingsPanel.Children.Add(volume);

        var theme = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*") };
        theme.Children.Add(new TextBlock { Text = "Theme", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_theme, 1);
        _theme.HorizontalAlignment = HorizontalAlignment.Stretch;
        theme.Children.Add(_theme);
        _settingsPanel.Children.Add(theme);

        _settingsPanel.Children.Add(new TextBlock
        {
            Text = "Each event plays its theme's sound unless you choose another: any theme's, none, or one of "
                + "your own (WAV, MP3 or OGG, up to 10 seconds; MC keeps a copy).\n"
                + "No sounds at all while Chat → Notifications is set to Quiet. A message in the chat tab "
                + "you're looking at makes no sound; one in another tab does.",
            Foreground = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4)
        });

        // One row per event, grouped.
        foreach (var group in Sounds.Events.GroupBy(e => e.Group))
        {
            _settingsPanel.Children.Add(new TextBlock
            {
                Text = group.Key, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 6, 0, 0)
            });
            foreach (var e in group)
            {
                var evt = e.Event;
                var on = new CheckBox { Content = new TextBlock { Text = e.Label, TextWrapping = TextWrapping.Wrap } };
                var sound = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 420 };
                var play = PlayButton();
                var r = new Row(evt, on, sound, play);
                var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,230,40") };
                rowGrid.Children.Add(on);
                Grid.SetColumn(sound, 1); Grid.SetColumn(play, 2);
                rowGrid.Children.Add(sound); rowGrid.Children.Add(play);
                _settingsPanel.Children.Add(rowGrid);
                _rows.Add(r);

                // Only a change made by the user is stored; Load sets IsChecked itself under
                // _loading.
                on.IsCheckedChanged += (_, _) => { if (!_loading) Current.SetOn(r.Event, on.IsChecked == true); };
                sound.SelectionChanged += async (_, _) => await SoundChosen(r);
                // Plays whatever the event would play now: an empty choice gives null, so nothing
                // plays.
                play.Click += (_, _) => { if (SoundOf(r.Event) is { } wav) SoundPlayer.Play(wav, (int)_volume.Value); };
            }
        }

        _settingsPanel.Children.Add(new TextBlock
        {
            Text = "A theme of your own: a folder in the sounds folder's \"themes\", with a file for each of "
                + $"{string.Join(", ", Sounds.Roles)} (message.wav, mention.mp3…; WAV, MP3 or OGG). It "
                + "joins the Theme list; a sound it doesn't have plays Norton's.",
            Foreground = _note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        });
        var theirButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0) };
        var newTheme = new Button { Content = "New theme of your own…" };
        newTheme.Click += async (_, _) => await NewThemeAsync();
        var openFolder = new Button { Content = "Open the sounds folder" };
        openFolder.Click += async (_, _) =>
        {
            // The folder is created first so the launcher has something to open.
            System.IO.Directory.CreateDirectory(Sounds.CustomDir);
            var launcher = _top()?.Launcher;
            if (launcher != null) await launcher.LaunchUriAsync(new Uri(Sounds.CustomDir));
        };
        theirButtons.Children.Add(newTheme);
        theirButtons.Children.Add(openFolder);
        _settingsPanel.Children.Add(theirButtons);

        // Events.
        _who.SelectionChanged += (_, _) => { if (!_loading) Load(); };
        // Checking the box seeds the avatar's own settings from a copy of the shared ones, and
        // unchecking drops them. Load then redraws the page and relabels the avatar list.
        _useOwn.IsCheckedChanged += (_, _) =>
        {
            if (_loading || SelectedAvatar is not { } id) return;
            if (_useOwn.IsChecked == true) _own[id] = _shared.Copy();
            else _own.Remove(id);
            Load();
        };
        _on.IsCheckedChanged += (_, _) => { if (!_loading) Current.On = _on.IsChecked == true; };
        _volume.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the slider, so only Value changes are
            // stored.
            if (e.Property == RangeBase.ValueProperty && !_loading) Current.Volume = (int)_volume.Value;
        };
        _theme.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // Math.Max turns a cleared selection (-1) into the first theme. Load then rebuilds the
            // lists, and the message sound of the new theme is played as a preview.
            Current.Theme = _themes[Math.Max(0, _theme.SelectedIndex)].Name;
            Load();
            SoundPlayer.Play(Sounds.BuiltIn(Current.Theme, "message"), Current.Volume);
        };
        Load();
    }

    /// <summary>The file a sound makes right now, in the current settings.</summary>
    private string? SoundOf(SoundEvent e)
    {
        // An entry for the event overrides the theme, and an empty string means no sound, which
        // returns null. Without an entry, the theme's file for the event's role is used.
        if (Current.Chosen.TryGetValue(e.ToString(), out var file)) return file.Length == 0 ? null : file;
        return Sounds.BuiltIn(Current.Theme, Sounds.Info(e).Role);
    }

    private static Button PlayButton() => new() { Content = "▶", Padding = new Thickness(8, 2), HorizontalAlignment = HorizontalAlignment.Right };

    /// <summary>
    /// With no selection (-1), index 0 is used, which is the shared entry.
    /// </summary>
    private string? SelectedAvatar => _avatars[Math.Max(0, _who.SelectedIndex)].Id;

    /// <summary>The settings being edited: the avatar's own, or the shared ones.</summary>
    private SoundSettings Current =>
        SelectedAvatar is { } id && _own.TryGetValue(id, out var own) ? own : _shared;

    /// <summary>Whether the current sounds are editable here: the shared ones, or an avatar's own.</summary>
    private bool Editable => SelectedAvatar is not { } id || _own.ContainsKey(id);

    /// <summary>Shows the current avatar's sounds in the page.</summary>
    private void Load()
    {
        _loading = true;
        try
        {
            var id = SelectedAvatar;
            _useOwn.IsVisible = id != null;
            _useOwn.IsChecked = id != null && _own.ContainsKey(id);
            _whoNote.Text = id == null
                ? "Every avatar uses these, unless you give it its own: then you can tell by ear which avatar is wanted."
                : _own.ContainsKey(id)
                    ? "This avatar's own sounds; the others don't change."
                    : "This avatar uses the shared sounds (below, as they are).";
            // Disabling the panel keeps the shared values from being edited while an avatar
            // without its own sounds is selected.
            _settingsPanel.IsEnabled = Editable;

            var s = Current;
            _on.IsChecked = s.On;
            _volume.Value = s.Volume;

            _themes = Sounds.AllThemes();
            if (!_themes.Any(t => t.Name == s.Theme))
                _themes.Add((s.Theme, $"{Sounds.ThemeName(s.Theme)} (missing: Norton plays)"));
            _theme.ItemsSource = _themes.Select(t => t.Label).ToList();
            _theme.SelectedIndex = Math.Max(0, _themes.FindIndex(t => t.Name == s.Theme));

            var customFiles = SoundFiles.Custom();
            foreach (var r in _rows)
            {
                r.On.IsChecked = s.IsOn(r.Event);
                var role = Sounds.Info(r.Event).Role;
                // For each row the refs run: theme sound (null), none (""), every role of every
                // theme, each custom file, then the import marker. With 3 themes, 4 roles and 2
                // files that gives 2 + 12 + 2 + 1 = 17 items.
                r.Refs = [null, ""]; // the theme's sound, and no sound at all
                var labels = new List<string> { $"Theme: {role}", "(none)" };
                // Any theme's sounds.
                foreach (var (name, label) in _themes)
                    foreach (var rl in Sounds.Roles)
                    {
                        r.Refs.Add(Sounds.BuiltIn(name, rl));
                        labels.Add($"{label}: {rl}");
                    }
                foreach (var file in customFiles)
                {
                    r.Refs.Add(file);
                    labels.Add(Sounds.Describe(file));
                }
                r.Refs.Add(Import);
                labels.Add("Your own file…");
                r.Sound.ItemsSource = labels;
                var chosen = s.Chosen.TryGetValue(r.Event.ToString(), out var f) ? f : null;
                // With no stored choice, chosen is null and IndexOf finds it at 0, the theme item.
                // A null choice therefore never reaches the missing-file branch, which is why
                // chosen! is safe there.
                var i = r.Refs.IndexOf(chosen);
                if (i < 0) // a file that's gone: keep the label, changing nothing
                {
                    // The missing ref goes in at index 2, shifting the rest down, so the stored
                    // choice stays selected and unchanged until the user picks another.
                    r.Refs.Insert(2, chosen);
                    labels.Insert(2, $"{Sounds.Describe(chosen!)} (missing)");
                    // A new list is assigned so the picker takes a fresh source rather than the
                    // list it already holds.
                    r.Sound.ItemsSource = labels.ToList();
                    i = 2;
                }
                r.Sound.SelectedIndex = i;
            }

            // Name (own sounds) marks the avatars that have their own.
            _who.ItemsSource = _avatars.Select(a => a.Id != null && _own.ContainsKey(a.Id) ? $"{a.Name} (own sounds)" : a.Name).ToList();
            // Replacing ItemsSource clears the selection, so the avatar that was selected is
            // picked again; _loading keeps this from calling Load again.
            _who.SelectedIndex = _avatars.FindIndex(a => a.Id == id);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>What one sound does in the picker: remember it, import a file, or nothing.</summary>
    private async Task SoundChosen(Row r)
    {
        // The picker can report -1 or a stale index while its items are being replaced, so
        // anything out of range is ignored.
        if (_loading || r.Sound.SelectedIndex < 0 || r.Sound.SelectedIndex >= r.Refs.Count) return;
        var file = r.Refs[r.Sound.SelectedIndex];
        var key = r.Event.ToString();
        // If the import is cancelled or fails, Load puts the picker back on the stored choice and
        // nothing is saved.
        if (file == Import && (file = await ImportAsync()) == null) { Load(); return; }
        // The null ref (theme item) removes the entry so the theme's sound applies; "" and file
        // paths are stored as they are.
        if (file == null) Current.Chosen.Remove(key); else Current.Chosen[key] = file;
        // A freshly imported file isn't in Refs yet, so Load rebuilds the pickers to include it
        // and select it.
        if (file == Import || r.Refs.IndexOf(file) < 0) Load();
        if (SoundOf(r.Event) is { } wav) SoundPlayer.Play(wav, Current.Volume);
    }

    /// <summary>Makes an empty theme folder of your own, selects it, and opens it for the files.</summary>
    private async Task NewThemeAsync()
    {
        if (_top() is not Window owner) return;
        var name = await InputDialog.Ask(owner, "New sound theme", "Its name (the folder's name):", "My sounds");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The trimmed name goes through SoundFiles.SafeName before it becomes the folder name; the
        // theme is then stored as "user/" plus that folder's name.
        var folder = Path.Combine(Sounds.ThemesDir, SoundFiles.SafeName(name.Trim()));
        try
        {
            Directory.CreateDirectory(folder);
            var info = Path.Combine(folder, "README.txt");
            // The README is written only when absent, so making a theme with an existing name
            // keeps its file.
            if (!File.Exists(info))
                await File.WriteAllTextAsync(info, "A FenraLin sound theme. Put a sound here for each of these "
                    + "(WAV, MP3 or OGG, up to 10 seconds):\n\n"
                    + string.Join("\n", Sounds.Roles.Select(r => $"  {r}.wav  ({string.Join("; ", Sounds.Events.Where(e => e.Role == r).Select(e => e.Label))})"))
                    + "\n\nAny you leave out play the Norton theme's sound. Changes count straight away.\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Folder or file errors are shown, and the theme stays unchanged.
            await MessageDialog.Show(owner, "Couldn't make the theme", ex.Message);
            return;
        }
        Current.Theme = "user/" + Path.GetFileName(folder);
        Load();
        var launcher = owner.Launcher;
        if (launcher != null) await launcher.LaunchUriAsync(new Uri(folder));
    }

    /// <summary>Picks a WAV, MP3 or OGG and returns MC's copy of it in the sounds folder.</summary>
    private async Task<string?> ImportAsync()
    {
        // Without a window or storage provider, the result is null, which SoundChosen treats as a
        // cancelled import.
        if (_top()?.StorageProvider is not { } sp) return null;
        var picked = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Your own sound (WAV, MP3 or OGG)",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Sounds") { Patterns = SoundFiles.Extensions.Select(e => "*" + e).ToList() }],
        });
        // Nothing picked, or a file with no local path, also gives null.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } path) return null;
        // Returns the path of the imported copy. Any invalid-data, I/O or access error is shown in
        // a dialog and gives null.
        try { return SoundFiles.Import(path); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            if (_top() is Window owner)
                await MessageDialog.Show(owner, "Not a sound MC can use", ex.Message);
            return null;
        }
    }

    /// <summary>Writes the page into the preferences (OK pressed).</summary>
    public void Apply(Preferences p)
    {
        // Hands over the page's own objects; later edits on this page would still change them.
        p.Sounds = _shared;
        p.AvatarSounds = _own;
    }

    private string Avatar((string Id, string Name) a) => a.Id != null && _own.ContainsKey(a.Id)
        ? $"{a.Name} (own sounds)" : a.Name;

    /// <summary>
    /// Refs runs parallel to the Sound picker's items, index for index, and Load replaces it on
    /// every redraw.
    /// </summary>
    private sealed record Row(SoundEvent Event, CheckBox On, ComboBox Sound, Button Play)
    {
        /// <summary>What each picker item stands for: null for the theme's sound, empty for none, a file, or <see cref="Import"/>.</summary>
        public List<string?> Refs { get; set; } = [];
    }
}
