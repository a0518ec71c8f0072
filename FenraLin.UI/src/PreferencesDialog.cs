/*
 * Builds a tabbed preferences window over AppSettings.Prefs and writes the user's choices back
 * when Apply is called. The constructor creates each control, reads its starting state from Prefs,
 * and calls Section before each group: Section adds a TabItem and makes its StackPanel the current
 * _page, so the Add, Row and AddLabel calls that follow land on that tab. Combo boxes hold display
 * strings, while the stored values sit in static arrays in the same order, so a selected index
 * maps straight to a stored value. Per-avatar choices are edited in hash sets through PerAvatar,
 * and the sounds and API pages build their own controls. Apply copies everything into Prefs,
 * records the API page's result in Problem, and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FenraLin.Api;
using FenraLin.Data;

namespace FenraLin.UI;

/// Preferences in one dialog: tabbed categories so it stays easy to navigate as it grows. Every control
/// keeps its own variable; the tabs only change where they sit. The recent API activity is passed in.
internal sealed class PreferencesDialog : NcDialog
{
    // --- fields (declared once; each lives on a tab or in a shared helper) ---
    private readonly AppSettings _settings;
    /// <summary>
    /// The selected index of _sort maps into Sorts, _size into Sizes and _delay into Delays; _start
    /// maps to the "last" or "home" string.
    /// </summary>
    private readonly ComboBox _sort, _size, _start, _delay;
    /// <summary>
    /// _theme's items are built from _themes in the same order, so a selected index points into
    /// _themes. The list is reloaded after the theme editor saves.
    /// </summary>
    private readonly ComboBox _theme; private List<ColorTheme> _themes;
    private readonly CheckBox _library, _quickView, _systemFirst, _wearReplaces, _confirmWearReplace, _lynx, _confirmCopy, _confirmDelete, _userMenuAtStart, _confirmLogout, _review, _dressed, _chatLogs, _paymentsInChat, _radarBorders, _musicAuto, _musicExternal, _musicInChat;
    private readonly Slider _musicVolume;
    private readonly ComboBox _nameStyle, _friendNotices;
    /// <summary>
    /// Five combos in a fixed order: chat-range arrive, chat-range leave, region arrive, region
    /// leave, arrival summary. The constructor and Apply both use this order.
    /// </summary>
    private readonly ComboBox[] _radar;
    private readonly CheckBox _legacyNames;
    private readonly ComboBox _notify, _popupTime;
    private readonly CheckBox _warnFs, _keepTexts; private readonly TextBlock _textStats;
    private readonly CheckBox _typingShow, _typingSend;
    /// <summary>
    /// These hold avatar ids for which the typing notice is off, so an avatar in neither set has
    /// both directions on.
    /// </summary>
    private HashSet<string> _typingShowOff = new(), _typingSendOff = new();
    /// <summary>
    /// Unlike the typing sets, these hold the ids for which RLV, and RLV wearing, are switched on.
    /// </summary>
    private readonly CheckBox _rlvBox, _rlvWear; private HashSet<string> _rlvOn = new(), _rlvWearOn = new();
    private readonly CheckBox _keepTextures; private readonly TextBlock _textureStats;
    private readonly SoundsPage _sounds;
    private readonly ApiPage _apiPage;
    private readonly CheckBox _checkUpdates;
    private readonly ComboBox _checkDays, _whenFound;
    /// <summary>
    /// _font's item 0 is the built-in font stack, so the font at combo index i is _fonts[i - 1].
    /// </summary>
    private List<string> _fonts = new();
    private ComboBox _font = null!;
    private readonly CheckBox _askLinks;
    /// <summary>
    /// An observable collection lets the ListBox show removals and Clear at once; Apply copies it
    /// back into Prefs.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<string> _trustedSites = new();
    private readonly ListBox _trusted;

    // --- tabs ---
    private readonly TabControl _tabs;
    private StackPanel _page = null!; // the content of the tab being built, which Row/Add appends to

    /// <summary>
    /// Exposes the API tab's page to code outside the dialog.
    /// </summary>
    internal ApiPage ApiTab => _apiPage;

    /// <summary>
    /// Each Prefs value is read once here into its control; nothing in Prefs changes until Apply
    /// runs. When recentApi is null, the API page gets a function that returns an empty list.
    /// </summary>
    public PreferencesDialog(AppSettings settings, Func<List<ApiActivity>>? recentApi = null) : base("Preferences", 900)
    {
        _library = new CheckBox { Content = "Show the Library at the top level" };
        _quickView = new CheckBox { Content = "Pop up a preview when the cursor or mouse rests on a texture" };
        _systemFirst = new CheckBox { Content = "Keep system folders (Trash, Landmarks, Objects…) above my own" };
        _wearReplaces = new CheckBox { Content = "Ctrl+W: make Wear (replaces what's on the same layer or attachment point) the default, not Add" };
        _confirmWearReplace = new CheckBox { Content = "Wear on an object: ask before taking off what's already on its attachment point" };
        _lynx = new CheckBox { Content = "Lynx-like motion: → opens a folder, ← goes back up (as in Midnight Commander)" };
        _confirmCopy = new CheckBox { Content = "Before copying (F5)" };
        _confirmDelete = new CheckBox { Content = "Before moving to Trash (F8)" };
        _userMenuAtStart = new CheckBox { Content = "Open the F2 menu when MC starts and no avatar logs in by itself" };
        _confirmLogout = new CheckBox { Content = "Before logging out" };
        _review = new CheckBox { Content = "Let me review changes made offline before they're sent" };
        _dressed = new CheckBox { Content = "Appear dressed (as your graphical viewer left you), not as a cloud" };
        _chatLogs = new CheckBox { Content = "Keep chat and IM logs" };
        _paymentsInChat = new CheckBox { Content = "L$ payments (in and out) as a line in local chat too" };
        _radarBorders = new CheckBox { Content = "Across region borders: people in neighboring regions within 100 m too" };
        _musicAuto = new CheckBox { Content = "Automatically play parcel media" };
        _musicExternal = new CheckBox { Content = "Open it in my computer's media player instead of playing it in MC" };
        _musicInChat = new CheckBox { Content = "The station's name and each new song as a line in local chat" };
        _musicVolume = new Slider { Minimum = 0, Maximum = 100, SmallChange = 5, LargeChange = 10, Width = 240 };
        _nameStyle = new ComboBox { ItemsSource = new[] { "Display name", "Username", "Display name (username)" } };
        _friendNotices = new ComboBox { ItemsSource = new[] { "In local chat and a pop-up", "In local chat", "As a pop-up", "Not at all" } };
        // Each of the five combos gets its own copy of the items, in the same order as
        // FriendNoticeModes.
        _radar = System.Linq.Enumerable.Range(0, 5).Select(_ => new ComboBox { ItemsSource = new[] { "In local chat and a pop-up", "In local chat", "As a pop-up", "Not at all" } }).ToArray();
        _legacyNames = new CheckBox { Content = "Use legacy names (Pixel Moonbeam) instead of usernames (pixel.moonbeam)" };
        _notify = new ComboBox { ItemsSource = new[] { "Quiet: counts only, no pop-ups", "Normal: IMs, mentions, offers and notices", "Everything: also group and local chat" } };
        // The items line up with PopupTimes: the first is stored as 0 (each kind's own time) and
        // the last as -1 (until closed).
        _popupTime = new ComboBox { ItemsSource = new[] { "As each kind needs (8 s to a minute)", "5 seconds", "10 seconds", "15 seconds", "30 seconds", "1 minute", "2 minutes", "Until I close them" } };
        _warnFs = new CheckBox { Content = "Warn when another viewer is logged in as the same avatar" };
        _keepTexts = new CheckBox { Content = "Keep notecard and script texts for offline reading and editing" };
        _textStats = new TextBlock { Foreground = Note, Margin = new Thickness(26, 0, 0, 0) };
        _typingShow = new CheckBox { Content = "Show when others are typing" };
        _typingSend = new CheckBox { Content = "Let others see when I'm typing (and while a program writes a reply)" };
        _rlvBox = new CheckBox { Content = "RLV on" };
        _rlvWear = new CheckBox { Content = "…and let it change what they wear (experimental)" };
        _keepTextures = new CheckBox { Content = "Keep textures I've viewed, for offline viewing" };
        _textureStats = new TextBlock { Foreground = Note, Margin = new Thickness(26, 0, 0, 0) };
        _checkUpdates = new CheckBox { Content = "Look for a new version by itself (Help → Check for updates looks now)" };
        // The items line up with CheckDays, so "week" is stored as 7.
        _checkDays = new ComboBox { ItemsSource = new[] { "day", "2 days", "3 days", "week", "2 weeks", "30 days" } };
        _whenFound = new ComboBox { ItemsSource = new[] { "Tell me", "Download it, then ask me to install it", "Install it by itself at a quiet moment and restart" } };
        _askLinks = new CheckBox { Content = "Ask before opening a link that leaves Second Life" };
        _trusted = new ListBox { Height = 160 };
        // A vertical StackPanel as ItemsPanel stacks the headers in the left-hand strip.
        _tabs = new TabControl { Height = 520, TabStripPlacement = Dock.Left, ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel()) };
        _settings = settings; var p = settings.Prefs;

        // _page is still null here, so Add falls through to the dialog's own content. Every Add
        // after the first Section goes onto a tab.
        Add(_tabs);
        Resizable();

        // --- Look ---
        Section("Look");
        _themes = FenraLin.UI.ColorTheme.All();
        // FindIndex returns -1 when the saved theme no longer exists; Math.Max turns that into the
        // first theme.
        _theme = new ComboBox { ItemsSource = _themes.Select(t => t.Name).ToList(), SelectedIndex = Math.Max(0, _themes.FindIndex(t => t.Name == p.Theme)) };
        Row("Color theme", _theme);
        var edit = new Button { Content = "Edit colors…" };
        edit.Click += async (_, _) =>
        {
            // The editor opens on the currently selected theme, or on the first one if nothing is
            // selected.
            var dialog = new ThemeEditorDialog(_themes[Math.Max(0, _theme.SelectedIndex)]);
            // The list is reloaded only when the editor returns true and hands back a saved theme.
            if (await dialog.ShowAsync(this) is not true || dialog.Saved is not { } saved) return;
            // The themes are reread because the editor may have written a theme under a new name.
            // The saved theme is then selected by name.
            _themes = FenraLin.UI.ColorTheme.All(); _theme.ItemsSource = _themes.Select(t => t.Name).ToList();
            _theme.SelectedIndex = Math.Max(0, _themes.FindIndex(t => t.Name == saved.Name));
        };
        var openThemes = new Button { Content = "Open themes folder" };
        // If there is no top level or launcher, the click does nothing.
        openThemes.Click += async (_, _) => { if (TopLevel.GetTopLevel(this)?.Launcher is { } l) await l.LaunchUriAsync(new Uri(FenraLin.UI.ColorTheme.Dir)); };
        // The 230 left margin lines the buttons up with the control column that Row uses.
        Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(230, 2, 0, 0), Children = { edit, openThemes } });

        // --- Panels ---
        Section("Panels");
        // A DefaultSort missing from Sorts gives -1, which is shown as "Name".
        _sort = new ComboBox { ItemsSource = new[] { "Name", "Type", "Date (newest first)" }, SelectedIndex = Math.Max(0, Array.IndexOf(Sorts, p.DefaultSort)) };
        Row("Sort new panels by", _sort);
        // The stored size is matched to the nearest entry in Sizes. For 19 pt, 18 and 20 are
        // equally close, and MinBy keeps the first, so 18 is selected.
        _size = new ComboBox { ItemsSource = Sizes.Select(s => $"{s:0} pt").ToList(), SelectedIndex = Math.Max(0, Array.IndexOf(Sizes, Sizes.MinBy(s => Math.Abs(s - p.FontSize)))) };
        Row("Font size", _size);
        // The note appears only while a zoom is active, and shows the size actually displayed.
        if (p.FontZoom != 0) Add(new TextBlock
        {
            Text = $"Zoomed to {p.ShownFontSize():0} pt (Ctrl+= and Ctrl+-); Ctrl+0 comes back to this size, and so does choosing one here.",
            Margin = new Thickness(230, 0, 0, 2), Foreground = Note, TextWrapping = TextWrapping.Wrap,
        });
        _fonts = Nc.MonospacedFonts();
        _font = new ComboBox
        {
            ItemsSource = new[] { "MC's own (Cascadia Mono, Consolas, Menlo…)" }.Concat(_fonts).ToList(),
            SelectedIndex = p.Font.Length == 0 ? 0 : Math.Max(0, _fonts.FindIndex(f => f.Equals(p.Font, StringComparison.OrdinalIgnoreCase)) + 1),
        };
        Row("Font", _font);
        var sample = new TextBlock { Text = "Notecards  ►FOLDER  CMT  2026-10-19  └─┐ ↗ • 0O 1lI", Margin = new Thickness(230, 2, 0, 0), Foreground = Note };
        void Preview()
        {
            const string fallback = "Cascadia Mono, Consolas, Menlo, SF Mono, DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, monospace";
            // The chosen font goes first and the fallback stack follows it, so characters it lacks
            // still draw in a monospaced face.
            sample.FontFamily = _font.SelectedIndex > 0 ? new FontFamily(_fonts[_font.SelectedIndex - 1] + ", " + fallback) : new FontFamily(fallback);
            // Preview runs once now and again whenever the font or the size changes.
            sample.FontSize = Sizes[Math.Max(0, _size.SelectedIndex)];
        }
        _font.SelectionChanged += (_, _) => Preview();
        _size.SelectionChanged += (_, _) => Preview();
        Preview();
        Add(sample);
        Add(new TextBlock { Text = "For the panels, dialogs and chat window. Only fonts whose letters are all one width are listed: the panels line up their columns by character.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(230, 0, 0, 4) });
        _systemFirst.IsChecked = p.SystemFoldersFirst;
        Add(_systemFirst);
        Add(new TextBlock { Text = "Folders always list above items. By date, a folder counts as new as the newest item inside it.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 0) });
        _lynx.IsChecked = p.LynxMotion;
        Add(_lynx);
        _wearReplaces.IsChecked = p.WearReplacesByDefault;
        Add(_wearReplaces);
        _confirmWearReplace.IsChecked = p.ConfirmWearReplace;
        Add(_confirmWearReplace);
        _library.IsChecked = p.ShowLibrary;
        Add(_library);
        _quickView.IsChecked = p.QuickViewTextures;
        Add(_quickView);
        // Labels switch to seconds from 1000 up: 750 shows as "750 ms", 1000 as "1 s" and 1500 as
        // "1.5 s". MinBy always returns an element of Delays, so IndexOf never gives -1 here.
        _delay = new ComboBox
        {
            ItemsSource = Delays.Select(d => d < 1000 ? $"{d} ms" : $"{d / 1000.0:0.#} s").ToList(),
            SelectedIndex = Array.IndexOf(Delays, Delays.MinBy(d => Math.Abs(d - p.QuickViewDelayMs))),
        };
        Row("    …after resting for", _delay);
        // The delay combo can be used only while quick view is ticked.
        _quickView.IsCheckedChanged += (_, _) => _delay.IsEnabled = _quickView.IsChecked == true;
        // This sets the starting state, since IsCheckedChanged fires only on a later change.
        _delay.IsEnabled = p.QuickViewTextures;

        // --- Confirm ---
        Section("Confirm");
        _confirmCopy.IsChecked = p.ConfirmCopy;
        _confirmDelete.IsChecked = p.ConfirmDelete;
        _confirmLogout.IsChecked = p.ConfirmLogout;
        Add(_confirmCopy); Add(_confirmDelete); Add(_confirmLogout);

        // --- Logging in ---
        Section("Logging in");
        // Any stored value other than "home" shows as the last location. Apply writes back either
        // "home" or "last".
        _start = new ComboBox { ItemsSource = new[] { "My last location", "My home" }, SelectedIndex = settings.Start == "home" ? 1 : 0 };
        Row("Start at", _start);
        _userMenuAtStart.IsChecked = p.UserMenuAtStart;
        Add(_userMenuAtStart);
        _review.IsChecked = p.ReviewOfflineChanges;
        _warnFs.IsChecked = p.WarnOtherViewerSameAvatar;
        Add(_review);
        Add(new TextBlock { Text = "Off: changes that still apply are sent right after login. Conflicts are always shown.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 0) });
        Add(_warnFs);
        _dressed.IsChecked = p.ShowDressed;
        Add(_dressed);

        // --- Chat ---
        Section("Chat");
        // The same pattern is used for each stored string: find it in its array, and fall back to
        // the first entry (Quiet here) when it is missing.
        _notify.SelectedIndex = Math.Max(0, Array.IndexOf(NotifyLevels, p.Notifications));
        Row("Notifications", _notify);
        // A PopupSeconds value not in PopupTimes shows as the first entry, the per-kind default.
        _popupTime.SelectedIndex = Math.Max(0, Array.IndexOf(PopupTimes, p.PopupSeconds));
        Row("Pop-ups stay for", _popupTime);
        _nameStyle.SelectedIndex = Math.Max(0, Array.IndexOf(NameStyles, p.NameStyle));
        Row("Show people as", _nameStyle);
        _legacyNames.IsChecked = p.LegacyNames;
        Add(_legacyNames);
        _friendNotices.SelectedIndex = Math.Max(0, Array.IndexOf(FriendNoticeModes, p.FriendNotices));
        Row("Friends online / offline", _friendNotices);
        _paymentsInChat.IsChecked = p.PaymentsInChat;
        // The trusted sites are loaded here, although they are shown on the Links tab; they are
        // kept sorted for display.
        foreach (var m in p.TrustedSites.Order()) _trustedSites.Add(m);
        Add(_paymentsInChat);
        _chatLogs.IsChecked = p.KeepChatLogs;
        Add(_chatLogs);
        Add(new TextBlock { Text = $"In {AppInfo.Pretty(ChatLog.Root)}: one folder per avatar, never another viewer's logs.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 0) });
        // The stored lists are copied into sets, and edits stay in these copies until Apply writes
        // them back.
        _typingShowOff = p.TypingShowOff.ToHashSet(); _typingSendOff = p.TypingSendOff.ToHashSet();
        // Both entries are inverted: a ticked box means the avatar's id is absent from the
        // matching off set.
        PerAvatar("Typing notices for", settings, (_typingShow, _typingShowOff, true), (_typingSend, _typingSendOff, true),
            () => { var off = _typingShowOff.Union(_typingSendOff).Select(id => settings.AvatarNames.GetValueOrDefault(id, id)).Order().ToList();
                return off.Count == 0 ? "On (both ways) for every avatar." : "Not on both ways for: " + string.Join(", ", off) + "."; });
        Add(new TextBlock { Text = "In IMs, \"… is typing\" above the box; in local chat, the typing others see on your avatar. Group chats and conferences have none.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) });
        var openLogs = new Button { Content = "Open the chat logs folder", Margin = new Thickness(26, 2, 0, 0) };
        // The folder is created first, so the launcher always has a real path to open.
        openLogs.Click += async (_, _) => { Directory.CreateDirectory(ChatLog.Root); if (TopLevel.GetTopLevel(this)?.Launcher is { } l) await l.LaunchUriAsync(new Uri(ChatLog.Root)); };
        Add(openLogs);

        // --- Links ---
        Section("Links");
        _askLinks.IsChecked = p.AskBeforeLinks;
        Add(_askLinks);
        Add(new TextBlock { Text = "Links to Second Life's own sites (secondlife.com and the sites under it, map links) never ask. A link to any other site has a small ↗ after it; one whose label hides its address shows the real site after the label. A link that looks like a trick (a label naming another site, a disguised address, look-alike letters, a bare IP address, a link shortener) has a red ↗, and always asks, whatever is set here.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) });
        AddLabel("Sites that open without asking (\"Don't ask again for this site\"):");
        _trusted.ItemsSource = _trustedSites;
        Add(_trusted);
        var unTrust = new Button { Content = "Forget this site" };
        // Only the selected site is removed; with no selection, nothing happens.
        unTrust.Click += (_, _) => { if (_trusted.SelectedItem is string s) _trustedSites.Remove(s); };
        var unTrustAll = new Button { Content = "Forget them all" }; unTrustAll.Click += (_, _) => _trustedSites.Clear();
        Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { unTrust, unTrustAll } });

        // --- Radar ---
        Section("Radar");
        Add(new TextBlock { Text = "Who comes and goes around your avatars: a line in local chat (in italics, as friends coming online are, and in the log), a pop-up, or both.", Foreground = Note, TextWrapping = TextWrapping.Wrap });
        // This order must match the _radar indexes used in Apply.
        var radarModes = new[] { p.RadarChatArrive, p.RadarChatLeave, p.RadarRegionArrive, p.RadarRegionLeave, p.RadarSummary };
        var radarWhat = new[] { "Someone comes into chat range", "Someone leaves chat range", "Someone arrives in the region", "Someone leaves the region", "I arrive somewhere: who's there" };
        // A stored mode missing from FriendNoticeModes shows as index 0, "both".
        for (var i = 0; i < 5; i++) { _radar[i].SelectedIndex = Math.Max(0, Array.IndexOf(FriendNoticeModes, radarModes[i])); Row(radarWhat[i], _radar[i]); }
        _radarBorders.IsChecked = p.RadarBorders;
        Add(_radarBorders);
        Add(new TextBlock { Text = "The radar and its notices then reach into the neighboring regions, as far as a shout carries: each person there shows with their region. MC connects to the neighboring regions for it, as graphical viewers do, which means more traffic; you'll also hear chat from across the border. Also /radar borders on or off, and right-clicking the radar.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) });
        Add(new TextBlock { Text = "Chat range is 20 m, where you'd be heard talking; someone counts as having left it past 21 m, so a person standing at the edge doesn't come and go every second. Arriving somewhere yourself (logging in, a teleport) doesn't announce everyone already there; the last choice says in one line how many are there instead: \"Sondraman: 21 people here, 3 in chat range.\" Someone who arrives right beside you gets one line: \"arrived in the region, in chat range (12 m).\"", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        Add(new TextBlock { Text = "Never for anyone you've blocked, and nothing while RLV hides who's near (@shownearby or @shownames). Pop-ups follow Chat → Notifications (none when it's Quiet). Programs get a \"radar\" event for each one that's on. The sounds for these are under Sounds → People.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        // --- Sounds ---
        Section("Sounds");
        // The page gets a getter rather than a top level, so the top level is looked up when the
        // page needs it.
        _sounds = new SoundsPage(p, settings.AvatarNames, () => TopLevel.GetTopLevel(this));
        // The page builds through this dialog's Row and Add, so its controls land on the Sounds
        // tab.
        _sounds.Build(Row, c => Add(c), Note);

        // --- Music ---
        Section("Music");
        Add(new TextBlock { Text = "A parcel's music stream. A ♪ after the parcel's name on the status line says the parcel you're on has one. Ctrl+P plays it or stops it (also /stream in chat, and Commands → Parcel music), and it keeps playing for that avatar as it moves: when a parcel has another stream it switches, and where there's none it goes quiet until the next. Stopped by hand, it stays stopped until you play it again. Ctrl+Shift+P shows what's playing, with the volume.", Foreground = Note, TextWrapping = TextWrapping.Wrap });
        _musicAuto.IsChecked = p.MusicAutoPlay;
        Add(_musicAuto);
        Add(new TextBlock { Text = "For the avatar in the active panel, on arriving somewhere with music. Playing a stream connects to the server the parcel's owner chose, which sees your computer's internet address: that's why it waits to be asked unless this is ticked.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) });
        _musicExternal.IsChecked = p.MusicInMediaPlayer;
        Add(_musicExternal);
        Add(new TextBlock { Text = "MC hands the stream to the program your computer opens playlists (.m3u) with, and hands it the new one whenever the stream changes. MC can't stop it there, or say what it's playing.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) });
        _musicInChat.IsChecked = p.MusicInChat;
        Add(_musicInChat);
        // A stored volume outside 0 to 100 is clamped before it reaches the slider.
        _musicVolume.Value = Math.Clamp(p.MusicVolume, 0, 100);
        var volumeText = new TextBlock { Text = $"{(int)_musicVolume.Value}%", VerticalAlignment = VerticalAlignment.Center, MinWidth = 44 };
        // PropertyChanged fires for every property, so only Value changes update the percentage
        // text.
        _musicVolume.PropertyChanged += (_, e) => { if (e.Property == Slider.ValueProperty) volumeText.Text = $"{(int)_musicVolume.Value}%"; };
        Row("Volume (MC's player)", new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { _musicVolume, volumeText } });
        Add(new TextBlock { Text = "The stream's address is in About Land (Ctrl+Shift+L), on the Sound tab. MC plays Shoutcast and Icecast streams (MP3 and Ogg; AAC on Windows and macOS) through BASS, from un4seen.com.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

        // --- RLV ---
        Section("RLV");
        Add(new TextBlock { Text = "Lets your own HUDs and relays control these avatars while they're logged in here: restrict them, teleport them (towing an alt along), sit and stand them. Off, MC ignores RLV like a viewer without it.", Foreground = Note, TextWrapping = TextWrapping.Wrap });
        Add(new TextBlock { Text = "Switching RLV on takes effect at the avatar's next login: HUDs and relays only look for RLV when they're worn or at login. Switching it off takes effect at once.", Foreground = Warning, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) });
        // These are copies, like the typing sets; only Apply writes them back.
        _rlvOn = p.RlvAvatars.ToHashSet(); _rlvWearOn = p.RlvWearing.ToHashSet();
        _rlvWear.Margin = new Thickness(26, 0, 0, 0);
        // The wear choice can be used only while RLV is ticked for the chosen avatar.
        _rlvBox.IsCheckedChanged += (_, _) => _rlvWear.IsEnabled = _rlvBox.IsChecked == true;
        // Not inverted: a ticked box adds the chosen avatar's id to the set.
        PerAvatar("RLV for", settings, (_rlvBox, _rlvOn, false), (_rlvWear, _rlvWearOn, false),
            () => { var on = _rlvOn.Select(id => settings.AvatarNames.GetValueOrDefault(id, id)).Order().ToList();
                return on.Count == 0 ? "RLV is off for every avatar." : "RLV is on for: " + string.Join(", ", on) + "."; });
        // PerAvatar's Load has already set _rlvBox, and this applies the matching enabled state
        // without waiting for a change.
        _rlvWear.IsEnabled = _rlvBox.IsChecked == true;
        if (settings.AvatarNames.Count > 0) Add(new TextBlock { Text = "Wearing: HUDs may attach, detach and take off things (#RLV folders, @remoutfit…), through Current Outfit like a graphical viewer.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) });
        if (settings.AvatarNames.Count == 0) AddLabel("(log an avatar in first)", Note);

        // --- API ---
        Section("API");
        // The API page's controls are created and placed on this tab by its Build call.
        _apiPage = new ApiPage(p, settings.SavedLogins, () => TopLevel.GetTopLevel(this), recentApi ?? (() => new List<ApiActivity>()));
        _apiPage.Build(Row, c => Add(c), Note, Warning);

        // --- Offline ---
        Section("Offline");
        _keepTexts.IsChecked = p.KeepTexts;
        Add(_keepTexts);
        var clearTexts = new Button { Content = "Clear kept texts", Margin = new Thickness(26, 2, 0, 0) };
        // After the cache is cleared, the counts are refreshed so the line reads "Nothing kept
        // yet."
        clearTexts.Click += (_, _) => { TextCache.Clear(); ShowStats(); };
        Add(_textStats); Add(clearTexts);
        _keepTextures.IsChecked = p.KeepTextures;
        Add(_keepTextures);
        var clearTextures = new Button { Content = "Clear kept textures", Margin = new Thickness(26, 2, 0, 0) };
        clearTextures.Click += (_, _) => { TextureCache.Clear(); ShowStats(); };
        Add(_textureStats); Add(clearTextures);
        // This fills in both stats lines once the Offline tab's controls exist.
        ShowStats();

        // --- Updates ---
        Section("Updates");
        _checkUpdates.IsChecked = p.CheckUpdates;
        Add(_checkUpdates);
        // A stored count below 1 is raised to 1 first. A value not in CheckDays, such as 5, falls
        // back to index 0, every day.
        _checkDays.SelectedIndex = Math.Max(0, Array.IndexOf(CheckDays, Math.Max(1, p.CheckUpdatesDays)));
        Row("    …every", _checkDays);
        _whenFound.SelectedIndex = Math.Max(0, Array.IndexOf(WhenFound, p.UpdateAction));
        Row("When there's a new version", _whenFound);
        // Both update combos are enabled only while automatic checking is ticked. This runs once
        // now and again on each change.
        void SetEnabled() { _checkDays.IsEnabled = _whenFound.IsEnabled = _checkUpdates.IsChecked == true; }
        _checkUpdates.IsCheckedChanged += (_, _) => SetEnabled();
        SetEnabled();
        Add(new TextBlock { Text = "Installing by itself waits until nothing has happened for a few minutes (no chat, IMs, prompts, or keys pressed in MC), restarts MC as it was started, and logs the avatars that were online back in. If the new version doesn't start, the old one is put back.", Foreground = Note, TextWrapping = TextWrapping.Wrap });
        Add(new TextBlock { Text = "The site counts these daily checks by version and platform, to know roughly how many people use MC: no ID, nothing else (project-site.example/privacy.html). Unticked, MC never asks on its own.", Foreground = Note, TextWrapping = TextWrapping.Wrap });
        // This returns null when this copy can update itself; otherwise it gives the reason shown
        // below.
        var why = Updates.WhyNotSelfUpdating();
        Add(new TextBlock { Text = why != null ? $"This copy can't update itself: {why}." : "Updates come from project-site.example. They replace the program and restart it, after checking the download's checksum.", Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

        // The buttons are added after every Section, so they go on the current page.
        AddButtons();
    }

    // --- dialog chrome ---
    private void Resizable()
    {
        // The outer scroller's height cap is lifted, so height is governed by _tabs, whose pages
        // scroll on their own.
        Scroller.MaxHeight = double.PositiveInfinity;
        MinWidth = 640; MinHeight = 400;
        double around = 0;
        Opened += (_, _) =>
        {
            // Measured once on open: the client height not taken by the tabs (buttons, margins).
            // Sizing then switches to manual so the user's size holds.
            around = ClientSize.Height - _tabs.Bounds.Height; // dialog's own height outside the tabs
            SizeToContent = SizeToContent.Manual;
            CanResize = true;
        };
        Resized += (_, e) =>
        {
            // For example, with 80 outside the tabs, a 600 high window gives tabs of 520; a 300
            // high window would give 220, which is raised to the floor of 280.
            if (SizeToContent == SizeToContent.Manual && around > 0)
                _tabs.Height = Math.Max(280, e.ClientSize.Height - around); // so a tab's content scrolls when it doesn't fit
        };
        // Ctrl+Tab / Ctrl+Shift+Tab and Ctrl+PageDown / Ctrl+PageUp between tabs
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || _tabs.ItemCount == 0) return;
            var dir = e.Key switch { Key.Tab => e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1, Key.PageDown => 1, Key.PageUp => -1, _ => 0 };
            if (dir == 0) return;
            // C#'s % keeps the sign, so the count is added before the second modulo. From tab 0
            // going back with 13 tabs: -1 % 13 = -1, plus 13 is 12, and 12 % 13 = 12, the last
            // tab.
            _tabs.SelectedIndex = ((_tabs.SelectedIndex + dir) % _tabs.ItemCount + _tabs.ItemCount) % _tabs.ItemCount;
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// Select the tab whose header matches.
    internal void ShowTab(string title)
    {
        // Headers are the TextBlocks created in Section, matched on their exact text. With no
        // match, the current tab stays selected.
        _tabs.SelectedItem = _tabs.Items.OfType<TabItem>()
            .FirstOrDefault(t => t.Header is TextBlock b && b.Text == title) ?? _tabs.SelectedItem;
    }

    /// <summary>
    /// Each call starts a new tab and sets _page, so all the adds until the next Section land on
    /// it. The ScrollViewer has horizontal scrolling disabled, so wrapped text wraps to the tab's
    /// width instead of widening it.
    /// </summary>
    private void Section(string title)
    {
        _page = new StackPanel { Spacing = 4, Margin = new Thickness(4, 8, 20, 4) };
        _tabs.Items.Add(new TabItem { Header = new TextBlock { Text = title, FontSize = 13 }, Content = new ScrollViewer { Content = _page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }, MinHeight = 0, Padding = new Thickness(12, 7) });
    }

    /// <summary>
    /// Add hides the base Add so that the shared builders and the sound and API pages place their
    /// controls on the current tab.
    /// </summary>
    private new T Add<T>(T c) where T : Control
    {
        if (_page == null) return base.Add(c);
        _page.Children.Add(c);
        return c;
    }

    /// <summary>
    /// This adds a wrapping label with a small top gap; the color is set only when given.
    /// </summary>
    private TextBlock AddLabel(string text, IBrush? color = null)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        if (color != null) t.Foreground = color;
        Add(t);
        return t;
    }

    /// <summary>
    /// Each row is a two-column grid, a 230-wide label column and the control stretched across the
    /// rest. The notes and buttons elsewhere use 230 margins to line up with it.
    /// </summary>
    private void Row(string label, Control c)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*") };
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        c.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(c, 1);
        grid.Children.Add(l);
        grid.Children.Add(c);
        Add(grid);
    }

    /// <summary>
    /// Text sizes are shown in whole KB and texture sizes in MB to one decimal: 3,145,728 texture
    /// bytes show as "3.0 MB".
    /// </summary>
    private void ShowStats()
    {
        var (files, bytes) = TextCache.Stats();
        _textStats.Text = files == 0 ? "Nothing kept yet." : $"{files:N0} kept · {bytes / 1024.0:N0} KB";
        var (texFiles, texBytes) = TextureCache.Stats();
        _textureStats.Text = texFiles == 0 ? "Nothing kept yet." : $"{texFiles:N0} kept · {texBytes / (1024.0 * 1024):N1} MB";
    }

    /// Which avatars an on/off per-avatar choice applies to. `inverted` sets hold the avatars NOT
    /// ticked (typing notices).
    private void PerAvatar(string label, AppSettings settings,
        (CheckBox box, HashSet<string> set, bool inverted) a, (CheckBox box, HashSet<string> set, bool inverted) b, Func<string> summary)
    {
        // The entries are sorted by display name, case-insensitively. Each key is the avatar id
        // stored in the sets.
        var avatars = settings.AvatarNames.OrderBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase).ToList();
        // With no known avatars, only a note is added, and neither box is placed on the page.
        if (avatars.Count == 0) { AddLabel(label + ": (log an avatar in first)", Note); return; }
        var who = new ComboBox { ItemsSource = avatars.Select(kv => kv.Value).ToList(), SelectedIndex = 0 };
        var sum = new TextBlock { Foreground = Note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(26, 0, 0, 4) };
        // While Load sets the boxes from the sets, loading makes the change handlers skip, so the
        // sets aren't rewritten from their own values.
        bool loading = false;
        void Load() { loading = true;
            // A box is ticked when the set's membership differs from inverted. On an inverted set,
            // an id that is present shows as unticked.
            foreach (var (box, set, inverted) in new[] { a, b }) box.IsChecked = set.Contains(Chosen()) != inverted;
            loading = false; sum.Text = summary(); }
        // This guards against SelectedIndex -1 by falling back to the first avatar.
        string Chosen() => avatars[Math.Max(0, who.SelectedIndex)].Key;
        foreach (var (box, set, inverted) in new[] { a, b })
            box.IsCheckedChanged += (_, _) => { if (loading) return;
                // A typing example: unticking gives false != true, which is true, so the id is
                // added to the off set. Ticking it again removes the id.
                if (box.IsChecked == true != inverted) set.Add(Chosen()); else set.Remove(Chosen()); sum.Text = summary(); };
        who.SelectionChanged += (_, _) => Load();
        Row(label, who);
        Add(a.box); Add(b.box); Add(sum);
        // The first Load runs after the boxes are on the page, so they show the first avatar's
        // state and the summary is filled in.
        Load();
    }

    /// <summary>
    /// This holds whatever the API page's Apply returned during the last Apply.
    /// </summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// Every control is read back into Prefs, with Math.Max turning a -1 selection into the first
    /// entry of its lookup array. The settings are saved at the end, even when the API page reports
    /// a problem.
    /// </summary>
    public void Apply()
    {
        var p = _settings.Prefs;
        p.Theme = _themes[Math.Max(0, _theme.SelectedIndex)].Name;
        p.DefaultSort = Sorts[Math.Max(0, _sort.SelectedIndex)];
        var newSize = Sizes[Math.Max(0, _size.SelectedIndex)];
        // The stored size is compared with the entry the combo first showed, the nearest one in
        // Sizes. If the user left it alone, the zoom stays; picking another size resets the zoom
        // to 0.
        if (newSize != Sizes.MinBy(s => Math.Abs(s - p.FontSize))) p.FontZoom = 0; // a size chosen by hand beats a zoom
        p.FontSize = newSize;
        // Index 0 stores an empty string, which the constructor reads back as the built-in stack.
        p.Font = _font.SelectedIndex > 0 ? _fonts[_font.SelectedIndex - 1] : "";
        p.ShowLibrary = _library.IsChecked == true;
        p.QuickViewTextures = _quickView.IsChecked == true;
        p.QuickViewDelayMs = Delays[Math.Max(0, _delay.SelectedIndex)];
        p.SystemFoldersFirst = _systemFirst.IsChecked == true;
        p.LynxMotion = _lynx.IsChecked == true;
        p.WearReplacesByDefault = _wearReplaces.IsChecked == true;
        p.ConfirmWearReplace = _confirmWearReplace.IsChecked == true;
        p.ConfirmCopy = _confirmCopy.IsChecked == true;
        p.ConfirmDelete = _confirmDelete.IsChecked == true;
        p.ConfirmLogout = _confirmLogout.IsChecked == true;
        p.UserMenuAtStart = _userMenuAtStart.IsChecked == true;
        p.ReviewOfflineChanges = _review.IsChecked == true;
        p.WarnOtherViewerSameAvatar = _warnFs.IsChecked == true;
        p.ShowDressed = _dressed.IsChecked == true;
        p.KeepChatLogs = _chatLogs.IsChecked == true;
        p.NameStyle = NameStyles[Math.Max(0, _nameStyle.SelectedIndex)];
        p.LegacyNames = _legacyNames.IsChecked == true;
        p.PaymentsInChat = _paymentsInChat.IsChecked == true;
        p.AskBeforeLinks = _askLinks.IsChecked == true;
        // The current list order is stored; the constructor sorts it again on the next open.
        p.TrustedSites = _trustedSites.ToList();
        p.FriendNotices = FriendNoticeModes[Math.Max(0, _friendNotices.SelectedIndex)];
        p.RadarChatArrive = FriendNoticeModes[Math.Max(0, _radar[0].SelectedIndex)];
        p.RadarChatLeave = FriendNoticeModes[Math.Max(0, _radar[1].SelectedIndex)];
        p.RadarRegionArrive = FriendNoticeModes[Math.Max(0, _radar[2].SelectedIndex)];
        p.RadarRegionLeave = FriendNoticeModes[Math.Max(0, _radar[3].SelectedIndex)];
        p.RadarSummary = FriendNoticeModes[Math.Max(0, _radar[4].SelectedIndex)];
        p.RadarBorders = _radarBorders.IsChecked == true;
        p.MusicAutoPlay = _musicAuto.IsChecked == true;
        p.MusicInMediaPlayer = _musicExternal.IsChecked == true;
        p.MusicInChat = _musicInChat.IsChecked == true;
        // The slider's double value is rounded to a whole percent.
        p.MusicVolume = (int)Math.Round(_musicVolume.Value);
        p.Notifications = NotifyLevels[Math.Max(0, _notify.SelectedIndex)];
        p.PopupSeconds = PopupTimes[Math.Max(0, _popupTime.SelectedIndex)];
        _sounds.Apply(p);
        p.KeepTexts = _keepTexts.IsChecked == true;
        p.KeepTextures = _keepTextures.IsChecked == true;
        p.CheckUpdates = _checkUpdates.IsChecked == true;
        p.CheckUpdatesDays = CheckDays[Math.Max(0, _checkDays.SelectedIndex)];
        p.UpdateAction = WhenFound[Math.Max(0, _whenFound.SelectedIndex)];
        // The per-avatar sets are stored as lists, in the sets' own order.
        p.RlvAvatars = _rlvOn.ToList(); p.RlvWearing = _rlvWearOn.ToList();
        p.TypingShowOff = _typingShowOff.ToList(); p.TypingSendOff = _typingSendOff.ToList();
        // The API page writes its own preferences, and its result is kept for the caller to read
        // through Problem.
        Problem = _apiPage.Apply(p);
        _settings.Start = _start.SelectedIndex == 1 ? "home" : "last";
        _settings.Save();
    }

    /// <summary>
    /// Each lookup array must stay in the same order as its combo's items; a selected index is used
    /// as a position in it.
    /// </summary>
    private static readonly string[] Sorts = { "name", "type", "date" };
    /// <summary>
    /// Font sizes in points. Sizes above 18 go up in steps of 2.
    /// </summary>
    private static readonly double[] Sizes = { 11, 12, 13, 14, 15, 16, 17, 18, 20, 22, 24 };
    private static readonly int[] Delays = { 250, 500, 750, 1000, 1500, 2000 };
    private static readonly string[] NameStyles = { "display", "user", "both" };
    // friend coming/going notices; the same choices are used by the radar
    private static readonly string[] FriendNoticeModes = { "both", "chat", "popup", "off" };
    private static readonly string[] NotifyLevels = { "quiet", "normal", "everything" };
    /// <summary>
    /// 0 stands for each kind's own time and -1 for until closed; the other values are seconds.
    /// </summary>
    private static readonly int[] PopupTimes = { 0, 5, 10, 15, 30, 60, 120, -1 };
    /// <summary>
    /// Days between update checks, parallel to _checkDays' items.
    /// </summary>
    private static readonly int[] CheckDays = { 1, 2, 3, 7, 14, 30 };
    private static readonly string[] WhenFound = { "tell", "download", "install" };
}
