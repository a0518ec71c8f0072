/*
 * Builds the main window with two file panes side by side, then keeps its views in step with
 * preference and data changes. The constructor subscribes to change events (places, outbox,
 * contacts, cleanup list) and moves each onto the UI thread, where it refreshes every avatar entry
 * whose AgentId matches. It wires pane callbacks that look up the pane's current avatar in
 * _paneAvatar, builds the menu, lays out the dock, and defers login until the window opens.
 * BuildMenu fills the menu bar. ApplyPrefs pushes the stored preferences into the panes, the
 * caches, name display, chat, RLV, quick view and music, so SetUpMusic must run before its first
 * call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>
    /// Every event handler attached here captures this window, so the subscriptions on static
    /// events such as PlaceHistory.Changed keep it reachable for as long as those events hold them.
    /// </summary>
    public MainWindow()
    {
        // The handler posts to the UI thread before touching _avatars or any view, so the event
        // may be raised from any thread. Every avatar entry with the given agent id is rebuilt,
        // and nothing happens when none match.
        PlaceHistory.Changed += agent => Dispatcher.UIThread.Post(() =>
        {
            foreach (var av in _avatars.Where(a => a.AgentId == agent))
            { av.Places.Rebuild(); RefreshAvatar(av); }
        });
        Outbox.Changed += agent => Dispatcher.UIThread.Post(() =>
        {
            foreach (var av in _avatars.Where(a => a.AgentId == agent))
            { av.Outbox.Rebuild(); RefreshAvatar(av); }
        });
        // These are delegates, so PopupSeconds, the theme list and the font list are read at each
        // call; a later preference change is seen without rewiring.
        _toasts.Seconds = () => Prefs.PopupSeconds;
        PrefSettings.Themes = () => ColorTheme.All().Select(t => t.Name).ToList();
        PrefSettings.Fonts = () => Nc.MonospacedFonts();

        Title = "FenraLin";
        Icon = Nc.Icon;
        Width = 1500;
        Height = 900;
        MinWidth = 900;
        MinHeight = 500;
        Background = Nc.Screen;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowPlaces.Remember(this, "main");
        // The quick view and the thumbnails share one fetch routine for preview images.
        _quick = new QuickView(FetchPreviewAsync);
        _thumbs = new Thumbnails(FetchPreviewAsync);
        // Both panes are redrawn when thumbnails arrive, because either one may be showing them.
        _thumbs.Ready += () => { _left.InvalidateVisual(); _right.InvalidateVisual(); };

        // Two equal star-sized columns; _left takes column 0 by default, and _right is placed in
        // column 1.
        var panes = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        Grid.SetColumn(_right, 1);
        panes.Children.Add(_left);
        panes.Children.Add(_right);
        foreach (var p in new[] { _left, _right })
        {
            // The sender is cast back to PaneControl, so these handlers expect only panes to raise
            // the event.
            p.PaneActivated += (s, _) => ActivatePane((PaneControl)s!);
            p.CommandStarted += StartCommandLine;
            p.MoreAbout = RlvTip;
            p.CursorMoved += (s, _) =>
            {
                UpdateStatus();
                // The quick view follows the cursor only in the active pane and only outside the
                // thumbnails view; moving in the inactive pane just updates the status line.
                if (s is PaneControl pane && pane == _active && !pane.ThumbView) _quick.Rest(pane, pane.Current);
            };
            p.HoverChanged += (s, _) => { if (s is PaneControl pane && !pane.ThumbView) _quick.Rest(pane, pane.Hovered); };   // ignored while the pane is the thumbnails view
            p.ThumbSource = _thumbs;
            // These lookups resolve the owning avatar at call time from the pane's current
            // avatar, so they follow the pane when it is switched to another avatar. With no
            // matching session the result is null, an empty list or false.
            p.WornPoint = a => _paneAvatar.GetValueOrDefault(p)?.Session?.Attachments().FirstOrDefault(w => w.Item == a)?.Point;
            p.WornObjects = () => _paneAvatar.GetValueOrDefault(p)?.Session?.Attachments().Select(w => w.Item) ?? [];
            p.AnimationPlaying = id => _paneAvatar.GetValueOrDefault(p)?.Session?.IsAnimationPlaying(id) ?? false;
            p.ViewRequested += e => OpenAsync(e);
            // A nearby object, an attachment or a HUD opens its contents in the pane; anything
            // else is left to the pane.
            p.OpenInside = e => OpenInside(p, e);
            // A saved search or a group's part is filled as the pane enters it (contents and HUDs
            // load as they are opened).
            p.Navigated += f => { if (f is { IsVirtual: true } && ContentsSpace.BoxOf(f) == null && HudSpace.OpenOf(f) == null) _ = LoadVirtualAsync(p, f); };
        }

        _status.FontFamily = Nc.MonoFamily;
        _status.FontSize = Nc.FontSize;
        _status.Foreground = Nc.StatusText;
        _status.Margin = new Thickness(4, 1);
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        _message.FontFamily = Nc.MonoFamily;
        _message.FontSize = Nc.FontSize;
        _message.Foreground = Nc.StatusText;
        _message.Margin = new Thickness(4, 1);
        _message.TextTrimming = TextTrimming.CharacterEllipsis;
        _message.Text = " ";

        // Labels for function keys F1 through F10 on the key bar; a click is handled as if the key
        // had been pressed.
        _keys.Set(1, "Help"); _keys.Set(2, "Menu"); _keys.Set(3, "View"); _keys.Set(4, "Edit");
        _keys.Set(5, "Copy"); _keys.Set(6, "RenMov"); _keys.Set(7, "Mkdir"); _keys.Set(8, "Delete");
        _keys.Set(9, "PullDn"); _keys.Set(10, "Quit");
        _keys.KeyClicked += PressFunctionKey;
        BuildMenu();

        // links in texts, chat and the Web panel: an outside one only opens after asking, unless the site is trusted or the preference is off
        Links.AskOutside = () => Prefs.AskBeforeLinks;
        // Hosts are compared case-insensitively, so "Example.org" and "example.org" count as one
        // site.
        Links.IsTrusted = host => Prefs.TrustedSites.Contains(host, StringComparer.OrdinalIgnoreCase);
        Links.Trust = host =>
        {
            // Returning early keeps the list free of duplicates and avoids a settings save when
            // nothing changed.
            if (Prefs.TrustedSites.Contains(host, StringComparer.OrdinalIgnoreCase)) return;
            Prefs.TrustedSites.Add(host);
            _settings.Save();
        };
        Links.NameOf = (kind, id) =>
        {
            // Name lookups go through the first online avatar's session. With no avatar online,
            // the lookup completes at once with null. Any kind other than "group" is looked up as
            // a person.
            var s = _avatars.FirstOrDefault(a => a.Online)?.Session;
            return s == null ? Task.FromResult<string?>(null)
                : s.NameAsync(id, kind == "group", default);
        };

        // DockPanel places children in the order they are added, and the last child fills what is
        // left. The bottom-docked rows therefore stack upward from the window edge: key bar, then
        // command line, then status line, then message line. The pane area comes last and takes
        // the rest.
        var dock = new DockPanel();
        DockPanel.SetDock(_menu, Dock.Top);
        DockPanel.SetDock(_keys, Dock.Bottom);
        DockPanel.SetDock(_status, Dock.Bottom);
        DockPanel.SetDock(_message, Dock.Bottom);
        var cmdRow = BuildCommandLine();
        DockPanel.SetDock(cmdRow, Dock.Bottom);
        dock.Children.Add(_menu);
        dock.Children.Add(_keys);
        dock.Children.Add(cmdRow);
        dock.Children.Add(_status);
        dock.Children.Add(_message);
        // One cell holds the panes with the quick-view and toast overlays drawn over them, in that
        // order.
        dock.Children.Add(new Panel { Children = { panes, _quick.Overlay, _toasts.Overlay } });
        Content = dock;

        // The left pane starts active, matching the IsActive flag, and is focused once the window
        // opens.
        _active = _left;
        _left.IsActive = true;
        _left.ThumbView = _settings.LeftThumbnails;     // each panel starts in the mode it was left in
        _right.ThumbView = _settings.RightThumbnails;
        // SetUpMusic has to come before ApplyPrefs, because the music settings it prepares are
        // re-applied by ApplyPrefs.
        SetUpMusic();   // before the first ApplyPrefs: its re-apply looks at all this
        ApplyPrefs();   // theme, sorting, toggles — everything the preferences decide, taken from the file

        // keys are caught on the way down, so they act even while a child control has focus
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // A modifier key-up clears its held state. Keys other than modifiers are ignored here on
        // key-up.
        AddHandler(KeyUpEvent, (_, e) => { if (ModifierKeys.Contains(e.Key)) ModifierChanged(e, false); }, RoutingStrategies.Tunnel);
        // Ctrl+wheel zooms the text
        AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            // Only the sign of the wheel delta is used, so a delta of 3 or 0.5 zooms by one step,
            // either way. Without Ctrl held, the event passes on so that scrolling still works.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0) return;
            e.Handled = true;
            ZoomBy(Math.Sign(e.Delta.Y));
        }, RoutingStrategies.Tunnel);
        // Other code can zoom the text through Nc.Zoom, taking the same path as Ctrl+wheel.
        Nc.Zoom = ZoomBy;

        var headlessRunning = false;
        _dataLock = DataLock.ForWindow(out headlessRunning);
        // Auto-login starts only after the window opens and is not awaited, so the window shows
        // while logging in runs: startup reopens the last caches, and after an update its resume
        // file logs those avatars back in (HookSelfUpdate).
        // The active pane takes the keys from the start, so typing / or moving the cursor works before any login.
        Opened += (_, _) => { _active.Focus(); if (UpdateLogsBackIn()) SetStatus("Logging back in after the update…"); _ = StartupAsync(); };
        // Closing is routed to OnClosing, which is also reached by the Quit menu entry through
        // Close().
        Closing += OnClosing;
        // This fires when ApplyPrefs changes the name style or the legacy-name setting.
        SlSession.NamesChanged += OnNamesChanged;
        StartNearbyTimer();
        ContactBook.BookChanged += (agent, _) => Dispatcher.UIThread.Post(() =>
        {
            foreach (var av in _avatars.Where(d => d.AgentId == agent))
            { av.Friends.Refill(); RefreshAvatar(av); }
        });
        CleanupList.ListChanged += agent => Dispatcher.UIThread.Post(() =>
        {
            foreach (var av in _avatars.Where(a => a.AgentId == agent)) RefreshAvatar(av);
        });
        // The colour comes from the contact book of the given agent. The result is null when
        // People.Of finds no person for the entry, and the pane then uses its default colour.
        PaneControl.PersonColor = (agent, e) =>
        {
            var who = People.Of(e);
            return who is { } w ? SetColours.Brush(ContactBook.For(agent).ColorOf(w.Item1)) : null;
        };
        Deactivated += (_, _) => { _quick.Hide(); if (_heldMods != KeyModifiers.None) { _heldMods = KeyModifiers.None; UpdateKeyBar(); } };   // no key-ups come while the window is away, so nothing may stay held
    }

    // ---------------- menus ----------------

    /// <summary>The menu bar: the two panels' menus around the commands, each with the key that does the same.</summary>
    void BuildMenu()
    {
        // Builds a top-level menu item and adds the given items in order; separators are added the
        // same way as entries.
        MenuItem Top(string header, params object[] items)
        {
            var mi = new MenuItem { Header = header, Foreground = Nc.CursorText };
            foreach (var it in items) mi.Items.Add(it);
            return mi;
        }

        // a panel's menu: sort orders, the picker for the avatar it shows and the thumbnails view
        MenuItem PanelMenu(string header, PaneControl pane, string avatarKey) => Top(header,
            MenuEntry("Sort by _name", null, () => pane.Sort = SortMode.Name),
            MenuEntry("Sort by _type", null, () => pane.Sort = SortMode.Type),
            MenuEntry("Sort by _date (newest first)", null, () => pane.Sort = SortMode.Date),
            new Separator(),
            MenuEntry("_Avatar for this panel…", avatarKey, () => { ActivatePane(pane); OpenCache(); }),
            MenuEntry("T_op level", "Ctrl+OemPipe", () => pane.Navigate(null)),
            MenuEntry("T_humbnails on / off", "Ctrl+T", () => ToggleThumbs(pane)));

        // The menu bar uses the cursor colours and the monospaced font, the same settings used for
        // the status and message lines.
        _menu.Background = Nc.CursorBack;
        _menu.Foreground = Nc.CursorText;
        _menu.FontFamily = Nc.MonoFamily;
        _menu.FontSize = Nc.FontSize;
        // The Left panel menu is added first and the Right panel menu last, so the two bracket the
        // command menus in the bar.
        _menu.Items.Add(PanelMenu("_Left", _left, "Alt+F1"));

        _menu.Items.Add(Top("_Files",
            MenuEntry("_View", "F3", () => { if (_active.Current is { } e) ViewAsync(e); }),
            MenuEntry("De_tails", "Ctrl+F3", () => { if (_active.Current is { } e) ShowInfo(e); }),
            MenuEntry("_Edit (notecard text, else properties)", "F4", () => EditKeyAsync()),
            MenuEntry("_Properties: name, description, permissions…", "Ctrl+F4", () => EditAsync()),
            MenuEntry("_Copy to other panel", "F5", () => CopyAsync()),
            MenuEntry("_Rename or move", "F6", () => RenMovAsync()),
            MenuEntry("_Bulk rename…", "Ctrl+F6", () => BulkRenameAsync()),
            MenuEntry("_Make folder", "F7", () => MkdirAsync()),
            MenuEntry("Ne_w notecard, script or gesture…", "Shift+F4", () => NewItemAsync()),
            MenuEntry("_Link in other panel", "Alt+F6", () => LinkAsync()),
            MenuEntry("_Delete to Trash", "F8", () => DeleteAsync(null, true)),
            new Separator(),
            MenuEntry("_Select group…", "Add", () => MarkPattern(true)),
            MenuEntry("_Unselect group…", "Subtract", () => MarkPattern(false)),
            MenuEntry("_Invert selection", "Multiply", () => _active.InvertMarks())));

        _menu.Items.Add(Top("_Commands",
            MenuEntry("_Find…", "Alt+F7", () => ShowFind()),
            MenuEntry("Find _duplicates…", "Ctrl+D", () => ShowDuplicatesAsync()),
            MenuEntry("Filing _rules…", "Ctrl+Shift+F", () => FilingAsync()),
            MenuEntry("Add to clean_up list…", "Ctrl+K", () => CleanupAddAsync()),
            MenuEntry("Swap pa_nels", "Ctrl+U", SwapPanes),
            MenuEntry("_Pending changes…", null, () => ShowPendingAsync()),
            MenuEntry("_Undo history…", "Ctrl+Z", () => UndoAsync()),
            MenuEntry("_Wear / take off…", "Ctrl+W", () => WearAsync()),
            MenuEntry("_Messages…", "Ctrl+M", () => ShowMessagesAsync()),
            MenuEntry("Give _to…", null, () => GiveToNamedAsync()),
            MenuEntry("Grid _search (people, places, groups)…", "Ctrl+F", () => GridSearchAsync()),
            MenuEntry("Add to contact s_et…", "Ctrl+Shift+S", () => AddToSetAsync()),
            MenuEntry("_Nickname…", "Ctrl+Shift+N", () => NicknameAsync()),
            MenuEntry("Import contact sets from Firestorm…", null, () => ImportSetsAsync()),
            MenuEntry("_Block…", "Ctrl+B", () => BlockAsync()),
            MenuEntry("Import a block list…", null, () => ImportBlockListAsync()),
            MenuEntry("Export the block list…", null, () => ExportBlockListAsync()),
            new Separator(),
            MenuEntry("_Go to (SLURL or region)…", "Ctrl+G", () => GoToAsync()),
            MenuEntry("Teleport _home", "Ctrl+H", () => GoHomeAsync()),
            MenuEntry("Set home h_ere", null, () => SetHomeAsync()),
            MenuEntry("_Landmark here…", "Ctrl+L", () => LandmarkHereAsync()),
            MenuEntry("Where am _I", "Ctrl+I", () => ShowRegionAsync()),
            MenuEntry("About l_and…", "Ctrl+Shift+L", AboutLand),
            MenuEntry("Parcel music: play or st_op", "Ctrl+P", ToggleMusic),
            MenuEntry("Parcel music windo_w…", "Ctrl+Shift+P", ShowMusicWindow),
            MenuEntry("_Chat window", "Ctrl+O", ShowChat),
            MenuEntry("St_and up", null, StandUp),
            MenuEntry("Re-s_ync with server", "Ctrl+R", () => RefreshAsync())));

        _menu.Items.Add(Top("_Session",
            MenuEntry("Log _in…", null, () => LoginAsync()),
            MenuEntry("Log _out", null, () => LogoutAsync()),
            MenuEntry("_Avatars logged in…", "Ctrl+Shift+A", () => AvatarsAsync()),
            MenuEntry("_My profile…", null, () => MyProfileAsync()),
            MenuEntry("Open avatar _cache…", null, () => OpenCache()),
            new Separator(),
            MenuEntry("_Preferences…", "Ctrl+OemComma", () => PreferencesAsync()),
            new Separator(),
            MenuEntry("_Quit", "F10", () => Close())));

        _menu.Items.Add(Top("_Help",
            MenuEntry("_Keys and help…", "F1", () => ShowHelp()),
            new Separator(),
            MenuEntry("_Website", null, () => OpenWebsiteAsync()),
            MenuEntry("_Discord (help, ideas, news)", null, () => OpenUrlAsync("https://discord.example/invite")),
            MenuEntry("_Report a problem…", null, () => ReportProblemAsync()),
            MenuEntry("Check for _updates…", null, () => CheckUpdatesAsync(manual: true)),
            new Separator(),
            MenuEntry("_About FenraLin…", null, () => ShowAboutAsync())));

        _menu.Items.Add(PanelMenu("_Right", _right, "Alt+F2"));
    }

    /// <summary>
    /// Read through _settings on every use, so a replaced Preferences object is picked up at once.
    /// </summary>
    Preferences Prefs => _settings.Prefs;

    /// <summary>Puts the preferences to work: theme, sorting, panel toggles, caches, names, notifications, RLV, font, previews and music.</summary>
    void ApplyPrefs(bool resort = true)
    {
        ApplyTheme();
        // Any unrecognised value falls back to sorting by name; for example, "size" gives
        // SortMode.Name.
        var sort = Prefs.DefaultSort switch
        {
            "type" => SortMode.Type,
            "date" => SortMode.Date,
            _ => SortMode.Name,
        };
        foreach (var p in new[] { _left, _right })
        {
            if (resort) p.Sort = sort;
            p.ShowLibrary = Prefs.ShowLibrary;
            p.SystemFoldersFirst = Prefs.SystemFoldersFirst;
            p.LynxMotion = Prefs.LynxMotion;
        }
        TextCache.Enabled = Prefs.KeepTexts;
        TextureCache.Enabled = Prefs.KeepTextures;
        ChatLog.Enabled = Prefs.KeepChatLogs;
        SlSession.RadarBorders = Prefs.RadarBorders;
        var style = NameFormat.Parse(Prefs.NameStyle);
        // Names change only when the style or the legacy flag actually differs. NamesChanged is
        // then raised once, so applying unchanged preferences does not redraw names.
        if (style != SlSession.Style || Prefs.LegacyNames != SlSession.UseLegacyNames)
        {
            SlSession.Style = style;
            SlSession.UseLegacyNames = Prefs.LegacyNames;
            SlSession.RaiseNamesChanged();
        }
        foreach (var av in _avatars)
            if (av.Chat is { } chat) chat.Level = Prefs.Notifications;
        foreach (var av in _avatars.Where(a => a.Online))
        {
            // RLV is on for an online avatar when its agent id, as a string, is in RlvAvatars.
            // Offline avatars are left unchanged until a later call.
            av.Session.SetRlv(Prefs.RlvAvatars.Contains(av.AgentId.ToString()));
            RefreshAvatar(av);
        }
        ApplyFont();
        _quick.Enabled = Prefs.QuickViewTextures;
        // The delay is kept between 100 and 5000 ms; a stored 50 becomes 100 and 8000 becomes
        // 5000.
        _quick.Delay = TimeSpan.FromMilliseconds(Math.Clamp(Prefs.QuickViewDelayMs, 100, 5000));
        // The volume preference runs from 0 to 100 and is scaled to 0–1; 40 gives 0.4, and 150 is
        // clamped to 1.0.
        _player.Volume = Math.Clamp(Prefs.MusicVolume, 0, 100) / 100f;
        // The null-conditional calls skip the music re-apply and the window refresh when those
        // objects do not exist.
        _music?.Reapply();
        _musicWindow?.Refresh();
        ApplyApi();
    }
}
