/*
 * Shows every conversation of one chat hub in a single window: a side list of tabs, the lines of
 * the tab on show, an input line and, for Nearby, conferences and groups, a people pane. The hub
 * and its session drive it through events and through Select, LineAdded, Note, CloseTab and Ended,
 * which may arrive off the UI thread and are re-posted to it before any control is touched. Bursts
 * of change are batched: list rebuilds, name re-renders and the Nearby list each run once per
 * burst, or not at all when nothing visible changed. The _updating flag marks changes the code
 * makes to controls itself, so their handlers do not send them back to the hub as user choices.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Net;


namespace FenraLin.UI;

/// <summary>
/// The chat window: one window, a tab for each conversation.
/// </summary>
public sealed class ChatWindow : Window, Hosting.IChatView
{
    /// <summary>
    /// The hub this window shows; every conversation, setting and session call goes through it.
    /// </summary>
    readonly ChatHub _hub;
    /// <summary>
    /// The side list of tabs; each row's Tag is its Conversation, which the selection handler reads
    /// back.
    /// </summary>
    readonly ListBox _list = new() { Width = 230, FontFamily = Nc.MonoFamily, FontSize = 13 };
    /// <summary>
    /// People beside the chat: the radar on Nearby, members in conferences and groups; hidden for
    /// other kinds.
    /// </summary>
    readonly ListBox _members = new() { Width = 250, FontFamily = Nc.MonoFamily, FontSize = 13 };
    /// <summary>
    /// Names looked up for people in the member and Nearby lists, by id, kept for the window's life
    /// so a known name shows at once; the IM and profile menu items also read it.
    /// </summary>
    readonly Dictionary<UUID, string> _memberNames = [];
    /// <summary>
    /// The rows of the tab on show: log lines from before the session, a divider, the session's
    /// lines, and notes.
    /// </summary>
    readonly StackPanel _lines = new() { Margin = new Thickness(6, 4) };
    readonly ScrollViewer _scroll = new();
    readonly TextBox _input = new() { FontFamily = Nc.MonoFamily, FontSize = Nc.FontSize, AcceptsReturn = false };
    /// <summary>
    /// The typing line above the input, hidden when nobody is typing in the tab on show.
    /// </summary>
    readonly TextBlock _typing = new() { FontFamily = Nc.MonoFamily, Margin = new Thickness(8, 0, 8, 1), FontStyle = FontStyle.Italic };
    /// <summary>
    /// Made visible by ShowMembers only on a conference with a blocked member in it.
    /// </summary>
    readonly TextBlock _blockedBanner = new()
    {
        Text = "Someone you've blocked is in this conference: you won't see what they say, but they see what you write. Close tab leaves it.",
        TextWrapping = TextWrapping.Wrap,
        Padding = new Thickness(8, 3),
        IsVisible = false,
    };
    readonly TextBlock _title = new()
    {
        FontWeight = FontWeight.Bold,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = Nc.CursorText,
    };
    readonly CheckBox _notify = new() { Content = "Notify me: this chat", Foreground = Nc.CursorText };
    readonly CheckBox _windowNotify = new() { Content = "Notify me: all chats", Foreground = Nc.CursorText };
    readonly CheckBox _groupsOff = new() { Content = "Group chats off", Foreground = Nc.CursorText };
    /// <summary>
    /// The order of these four entries is the index mapping used by the SelectionChanged handler
    /// and ShowGroupMode: 0 quiet, 1 loud, 2 session, 3 always.
    /// </summary>
    readonly ComboBox _groupMode = new() { ItemsSource = new[] { "Quiet (count only)", "Speak up (like IMs)", "Mute this session", "Mute always" } };
    readonly Button _lure = new() { Content = "Offer teleport" };
    readonly Button _close = new() { Content = "Close tab" };
    readonly Button _profile = new() { Content = "Profile" };
    readonly Button _requestTp = new() { Content = "Request teleport" };
    readonly Button _pay = new() { Content = "Pay…" };
    readonly Button _give = new() { Content = "Give…" };
    readonly Button _more = new() { Content = "More… (F2)" };

    /// <summary>Lines sent this session, for Up/Down recall.</summary>
    readonly List<string> _sent = [];
    /// <summary>
    /// Position in _sent for Up/Down recall; a value equal to _sent.Count means past the newest
    /// entry, where the input is empty.
    /// </summary>
    int _sentAt;
    /// <summary>
    /// Set once the session ends; keeps the input disabled on every later Select and stops typing
    /// notices.
    /// </summary>
    bool _ended;
    /// <summary>
    /// True while the code itself writes to controls, so the change handlers ignore what they see.
    /// </summary>
    bool _updating;
    /// <summary>
    /// True between posting a rebuild and running it, so RefreshList queues at most one.
    /// </summary>
    bool _refreshQueued;
    /// <summary>
    /// The signature of what the Nearby list last drew; ShowNearby skips the rebuild when it is
    /// unchanged, and ShowMembers clears it to force one.
    /// </summary>
    string? _nearbyShown;
    /// <summary>The People list for screenshots: when set, the list shows it instead of the radar, names and all.</summary>
    internal static List<(NearbyAvatar A, string Name)>? NearbyForShots;
    /// <summary>
    /// True while an OnNames re-render waits out its delay, so further name events are dropped.
    /// </summary>
    bool _namesPending;
    /// <summary>Set while a name change re-renders the tab on show: it is not a visit, so nothing is marked read.</summary>
    bool _rerendering;

    /// <summary>The session's start, cut to the whole second the log stamps use.</summary>
    DateTime _since => _hub.Started.AddTicks(-(_hub.Started.Ticks % TimeSpan.TicksPerSecond));

    /// <summary>The conversation on show.</summary>
    public Conversation Showing { get; private set; } = null!;

    /// <summary>Name colours, one set per background: a dark-theme colour on a light screen is hard to read.</summary>
    static IBrush[] NameColours => Nc.LightBackground ? OnLight : OnDark;

    /// <summary>
    /// Ten colours each, indexed by StableHash of the sender's name modulo the count: a hash of 123
    /// picks index 3.
    /// </summary>
    static readonly IBrush[] OnDark =
    [
        B(85, 255, 85), B(255, 170, 85), B(170, 170, 255), B(255, 85, 255), B(85, 255, 255),
        B(255, 255, 170), B(255, 128, 128), B(128, 255, 192), B(200, 160, 255), B(160, 220, 255),
    ];
    static readonly IBrush[] OnLight =
    [
        B(0, 128, 0), B(176, 80, 0), B(60, 60, 200), B(160, 0, 160), B(0, 120, 140),
        B(130, 110, 0), B(190, 30, 30), B(0, 130, 90), B(110, 60, 190), B(30, 100, 170),
    ];

    /// <summary>Green: a line from an object.</summary>
    static IBrush ObjectColour => Nc.LightBackground ? B(30, 120, 30) : B(120, 200, 120);

    /// <summary>The timestamp colour.</summary>
    static IBrush TimeColour => Nc.LightBackground ? B(120, 120, 140) : B(110, 110, 150);
    static IBrush LinkColour => Nc.LightBackground ? B(0, 80, 200) : B(120, 180, 255);
    static IBrush B(byte r, byte g, byte b) => new ImmutableSolidColorBrush(Color.FromRgb(r, g, b));

    /// <summary>FNV-1a over a name: the same name gets the same colour every session.</summary>
    static uint StableHash(string s)
    {
        // The 32-bit FNV offset basis; each UTF-16 char is XORed in and the result multiplied by
        // the FNV prime, with uint overflow wrapping in the default unchecked context.
        var hash = 2166136261u;
        foreach (var ch in s)
        {
            hash = (hash ^ ch) * 16777619u;
        }

        return hash;
    }

    /// <summary>Open for this hub's conversations.</summary>
    public ChatWindow(ChatHub hub)
    {
        // The title is replaced by ShowBalance below, which adds the balance once it is known.
        _hub = hub;
        Title = "Chat: " + hub.AvatarName;
        Icon = Nc.Icon;
        Width = 1000;
        Height = 680;
        MinWidth = 600;
        MinHeight = 300;
        Background = Nc.Back;
        WindowPlaces.Remember(this, "chat " + hub.AvatarName);

        // The top strip: a header row with the title and the window-wide switches, then a wrapping
        // row of per-tab controls.
        var column = new StackPanel { Background = Nc.CursorBack };
        var header = new DockPanel();
        var toggles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 2) };
        toggles.Children.Add(_windowNotify);
        toggles.Children.Add(_groupsOff);
        // Docked right and added before the title, so the title takes the remaining width and is
        // cut with an ellipsis when short of room.
        DockPanel.SetDock(toggles, Dock.Right);
        header.Children.Add(toggles);
        _title.Margin = new Thickness(8, 0);
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(_title);
        column.Children.Add(header);

        var buttons = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 4, 2) };
        // Select shows or hides these per kind: the mode box for groups, the person buttons for
        // IMs, Close for all but Nearby.
        foreach (var control in new Control[] { _groupMode, _profile, _lure, _requestTp, _pay, _give, _notify, _close, _more })
        {
            control.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(control);
        }
        column.Children.Add(buttons);
        _scroll.Content = _lines;
        TextElement.SetFontFamily(_lines, Nc.MonoFamily);
        // One size below the input line.
        TextElement.SetFontSize(_lines, Nc.FontSize - 1);

        // Hovering an unselected row does not light it up: only the selection shows.
        var hover = new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Not(y => y.Class(":selected")).Template().OfType<ContentPresenter>());
        hover.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Nc.Back));
        hover.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, Nc.Folder));
        _list.Styles.Add(hover);
        // Our colours, not the theme's.
        _list.Background = Nc.Back;
        _list.Foreground = Nc.Text;
        _list.BorderBrush = Nc.Border;
        // The seam between the list and the chat pane: without it the two just touch.
        _list.BorderThickness = new Thickness(0, 0, 1, 0);
        // The input keeps one background and text colour whether focused or hovered, because the
        // theme's resources for those states are overridden on the control.
        _input.Background = Nc.Screen;
        _input.Foreground = Nc.Folder;
        _input.Resources["TextControlBackgroundFocused"] = Nc.Screen;
        _input.Resources["TextControlBackgroundPointerOver"] = Nc.Screen;
        _input.Resources["TextControlForegroundFocused"] = Nc.Folder;
        // Help that shows while the line is empty.
        _input.PlaceholderText = "Type and press Enter: chat, /me, /shout, /whisper, /5 and gesture triggers. F2: more for this tab.";
        // DockPanel places children in the order added and fills the rest with the last: the top
        // strip, the banner under it, the tab list down the left, members down the right, the
        // input at the bottom with the typing line above it, and the chat lines in what is left.
        var body = new DockPanel();
        DockPanel.SetDock(column, Dock.Top);
        DockPanel.SetDock(_blockedBanner, Dock.Top);
        _blockedBanner.Background = Nc.CursorBack;
        _blockedBanner.Foreground = Nc.Marked;
        DockPanel.SetDock(_list, Dock.Left);
        DockPanel.SetDock(_input, Dock.Bottom);
        DockPanel.SetDock(_typing, Dock.Bottom);
        _typing.Foreground = Nc.Dim;
        DockPanel.SetDock(_members, Dock.Right);
        _members.Background = Nc.Back;
        _members.Foreground = Nc.Text;
        _members.BorderBrush = Nc.Border;
        _members.BorderThickness = new Thickness(1, 0, 0, 0);
        _members.IsVisible = false;
        body.Children.Add(column);
        body.Children.Add(_blockedBanner);
        body.Children.Add(_list);
        body.Children.Add(_members);
        body.Children.Add(_input);
        body.Children.Add(_typing);
        body.Children.Add(_scroll);
        Content = body;

        _list.SelectionChanged += (_, _) =>
        {
            // Ignored while RebuildList refills or reselects, and for rows that are not
            // conversations.
            if (_updating || _list.SelectedItem is not ListBoxItem item || item.Tag is not Conversation c)
            {
                return;
            }

            // Switch the chat pane after the list has finished with the key or click
            // that moved the selection.
            Dispatcher.UIThread.Post(() =>
            {
                // By the time the post runs the tab may already be on show, for instance after
                // Cycle or ShowFor; selecting again would re-render and scroll for nothing.
                if (!ReferenceEquals(Showing, c))
                {
                    Select(c);
                }
            });
        };
        _notify.IsCheckedChanged += (_, _) =>
        {
            // Showing is null until the first Select.
            if (!_updating && Showing != null)
            {
                _hub.SetNotify(Showing, _notify.IsChecked == true);
            }
        };
        // From the settings. The handler below is installed after, so putting
        // the saved value back does not count as a change.
        _windowNotify.IsChecked = hub.Settings.WindowNotify;
        _windowNotify.IsCheckedChanged += (_, _) => _hub.SetWindowNotify(_windowNotify.IsChecked == true);
        ToolTip.SetTip(_notify, "Pop-ups, a flashing taskbar and sounds for this conversation. Off: it still counts unread lines.");
        ToolTip.SetTip(_windowNotify, "Pop-ups, a flashing taskbar and sounds for every conversation in this window. Off: none at all, whatever each chat's own switch says.");
        // Set before its handler is added, like the switch above; RebuildList also writes it back
        // from the settings under _updating.
        _groupsOff.IsChecked = hub.Settings.GroupsOff;
        ToolTip.SetTip(_groupsOff, "Only IMs and conferences come through; group chats are still logged. Groups you muted stay muted when you switch this back.");
        _groupsOff.IsCheckedChanged += (_, _) =>
        {
            if (!_updating)
            {
                _hub.SetGroupsOff(_groupsOff.IsChecked == true);
            }
        };
        _groupMode.SelectionChanged += (_, _) =>
        {
            // Only a group tab has a mode; _updating keeps ShowGroupMode's own writes from coming
            // back here.
            if (!_updating && Showing is { Kind: ConversationKind.Group } c)
            {
                // The index maps to the stored mode names in the order of the box's items; an
                // unset index (-1) falls to quiet.
                _hub.SetGroupMode(c, _groupMode.SelectedIndex switch { 1 => "loud", 2 => "session", 3 => "always", _ => "quiet" });
                // The side list shows "(muted)" from the hub's silencing, so it is redrawn after a
                // mode change.
                RefreshList();
            }
        };
        // Each button runs a slash command on the tab on show and prints the hub's reply as a
        // note.
        _lure.Click += async (_, _) => { if (Showing != null) { Note(await _hub.RunCommandAsync(Showing, "/lure")); } };
        _pay.Click += async (_, _) => { if (Showing != null) { Note(await _hub.RunCommandAsync(Showing, "/pay")); } };
        _give.Click += async (_, _) => { if (Showing != null) { Note(await _hub.RunCommandAsync(Showing, "/give")); } };
        _requestTp.Click += async (_, _) => { if (Showing != null) { Note(await _hub.RunCommandAsync(Showing, "/request")); } };
        _profile.Click += async (_, _) => { if (Showing != null) { Note(await _hub.RunCommandAsync(Showing, "/profile")); } };
        _close.Click += (_, _) => { if (Showing != null) { CloseTab(Showing); } };
        _more.Click += (_, _) => { if (Showing != null) { TabMenu(Showing).Open(_more); } };
        _hub.Changed += RefreshList;
        _hub.Session.BalanceChanged += OnBalance;
        ShowBalance();
        _hub.Session.SessionMembersChanged += OnMembers;
        // The radar, RLV, block and friend events all lead to OnNearby, which redraws only when
        // Nearby is on show.
        _hub.Session.NearbyChanged += OnNearby;
        SlSession.NamesChanged += OnNames;
        _hub.Session.Rlv.Changed += OnNearby;
        _hub.Session.BlockedChanged += OnNearby;
        _hub.Session.FriendsChanged += OnNearby;
        var memberMenu = new ContextMenu();
        var memberIm = new MenuItem { Header = "_IM" };
        var memberProfile = new MenuItem { Header = "_Profile" };
        var memberOutfit = new MenuItem { Header = "What they're _wearing" };
        var memberBorders = new MenuItem { Header = "Across region _borders (people within 100 m)", ToggleType = MenuItemToggleType.CheckBox };
        memberMenu.Items.Add(memberIm);
        memberMenu.Items.Add(memberProfile);
        memberMenu.Items.Add(memberOutfit);
        memberMenu.Items.Add(memberBorders);
        _members.ContextMenu = memberMenu;
        // The menu needs either a selected person with a known name or the Nearby tab, where the
        // borders switch lives; with neither it does not open.
        memberMenu.Opening += (_, e) =>
        {
            var nearby = Showing is { Kind: ConversationKind.Local };
            var who = MemberUnderPointer();
            if (who == null && !nearby)
            {
                e.Cancel = true;
                return;
            }

            memberIm.IsVisible = memberProfile.IsVisible = who != null;
            // Outfit is offered only when the person is in the radar with Here set.
            memberOutfit.IsVisible = who != null && _hub.Session.NearbyAvatars().Any(n => n.Id == who.Value.Id && n.Here);
            memberBorders.IsVisible = nearby;
            // Read each time it opens, since the command below changes the setting.
            memberBorders.IsChecked = SlSession.RadarBorders;
        };
        memberBorders.Click += async (_, _) =>
        {
            if (Showing != null)
            {
                // Toggles by running the radar command with the opposite of the current setting.
                Note(await _hub.RunCommandAsync(Showing, SlSession.RadarBorders ? "/radar borders off" : "/radar borders on"));
            }
        };
        memberIm.Click += (_, _) =>
        {
            if (MemberUnderPointer() is { } member)
            {
                _hub.OpenIm(member.Id, member.Name);
            }
        };
        memberProfile.Click += async (_, _) =>
        {
            // ShowProfile is optional on the hub; without it the item does nothing.
            if (MemberUnderPointer() is { } member && _hub.ShowProfile != null)
            {
                await _hub.ShowProfile(member.Id, member.Name);
            }
        };
        memberOutfit.Click += async (_, _) => { if (MemberUnderPointer() is { } member && Showing != null) { Note(await _hub.RunCommandAsync(Showing, "/outfit " + member.Id)); } };
        // Double-click opens an IM only for rows tagged with an id whose name is cached; rows with
        // hidden names carry no tag.
        _members.DoubleTapped += (_, _) =>
        {
            if (_members.SelectedItem is ListBoxItem it
                && it.Tag is UUID id && _memberNames.TryGetValue(id, out var name))
            {
                _hub.OpenIm(id, name);
            }
        };

        _input.KeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    if (Showing != null)
                    {
                        e.Handled = true;
                        var text = _input.Text ?? "";
                        // Blank or whitespace-only lines are not sent and stay in the input; Enter
                        // is still marked handled.
                        if (text.Trim().Length == 0)
                        {
                            break;
                        }

                        // Writing to someone you have blocked: say so before the line goes out,
                        // and offer to unblock.
                        var toBlocked = Showing;
                        // Only plain text in an IM asks; slash commands go through. The tab is
                        // taken before the dialog because Showing can change while it is open.
                        if (toBlocked is { Kind: ConversationKind.Im } && _hub.Session.IsBlocked(toBlocked.Id) && !text.StartsWith('/'))
                        {
                            var ask = await MessageDialog.Show(this, "Blocked",
                                "You have blocked " + toBlocked.Title + ". If you send them an IM, you will not see any replies.",
                                "Send anyway", "Unblock and send", "Cancel");
                            _input.Focus();
                            // The dialog returns the chosen button's text; Cancel or any other
                            // answer leaves the line in the input, unsent.
                            if (ask == "Unblock and send")
                            {
                                _hub.Session.Unblock(toBlocked.Id, toBlocked.Title);
                            }
                            else if (ask != "Send anyway")
                            {
                                break;
                            }
                        }

                        // Recorded before sending; setting _sentAt past the end makes the next Up
                        // recall this line.
                        _sent.Add(text);
                        _sentAt = _sent.Count;
                        _input.Text = "";
                        // Kept across the await so the mode box is refreshed only if the same tab
                        // is still on show.
                        var to = Showing;
                        var notice = await _hub.SendAsync(to, text);
                        Note(notice);
                        // A command may have changed the group's mode.
                        if (ReferenceEquals(to, Showing))
                        {
                            ShowGroupMode(to);
                        }
                    }

                    break;
                case Key.Up:
                    if (_sent.Count > 0)
                    {
                        e.Handled = true;
                        _sentAt = Math.Max(0, _sentAt - 1);
                        _input.Text = _sent[_sentAt];
                        _input.CaretIndex = _input.Text.Length;
                    }

                    break;
                case Key.Down:
                    if (_sent.Count > 0)
                    {
                        e.Handled = true;
                        // Down steps forward; one past the newest clears the input, matching where
                        // _sentAt sits after a send.
                        _sentAt = Math.Min(_sent.Count, _sentAt + 1);
                        _input.Text = _sentAt < _sent.Count ? _sent[_sentAt] : "";
                        _input.CaretIndex = _input.Text.Length;
                    }

                    break;
            }
        };
        // Tunnel routing lets the window see these keys before the focused control does, so they
        // work while typing in the input.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            if (Nc.ZoomStep(e) is int dir)
            {
                e.Handled = true;
                Nc.Zoom?.Invoke(dir);
                return;
            }

            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    // Escape hands focus back to the owner and the main window; this one stays
                    // open.
                    Owner?.Activate();
                    App.ShowMainWindow();
                    break;
                case Key.Tab when ctrl:
                    e.Handled = true;
                    Cycle(shift ? -1 : 1);
                    break;
                case Key.W when ctrl:
                    e.Handled = true;
                    if (Showing != null)
                    {
                        CloseTab(Showing);
                    }

                    break;
                // F2 opens this tab's menu at the More button.
                case Key.F2 when e.KeyModifiers == KeyModifiers.None:
                    e.Handled = true;
                    if (Showing != null)
                    {
                        TabMenu(Showing).Open(_more);
                    }

                    break;
            }
        }, RoutingStrategies.Tunnel);
        AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            // Only Ctrl+wheel zooms; the plain wheel is left to scroll the lines. The sign of the
            // delta gives the step, +1 or -1.
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.Delta.Y == 0)
            {
                return;
            }

            e.Handled = true;
            Nc.Zoom?.Invoke(Math.Sign(e.Delta.Y));
        }, RoutingStrategies.Tunnel);
        Activated += (_, _) =>
        {
            if (Showing != null)
            {
                // Coming back to the window counts as reading the tab on show.
                _hub.MarkRead(Showing);
            }
        };
        _hub.TypingChanged += OnTyping;
        _input.TextChanged += (_, _) =>
        {
            // Typing notices go to the hub only while _updating is clear and the session has not
            // ended.
            if (!_updating && !_ended && Showing != null)
            {
                _hub.Typed(Showing, _input.Text ?? "");
            }
        };
        Closed += (_, _) =>
        {
            if (Showing != null)
            {
                // Leaves no typing notice standing for the tab on show.
                _hub.StopTyping(Showing);
            }

            _hub.TypingChanged -= OnTyping;
            _hub.Changed -= RefreshList;
            _hub.Session.BalanceChanged -= OnBalance;
            _hub.Session.SessionMembersChanged -= OnMembers;
            _hub.Session.NearbyChanged -= OnNearby;
            // NamesChanged is a static event: left subscribed, its delegate would keep this closed
            // window reachable and still be called.
            SlSession.NamesChanged -= OnNames;
            _hub.Session.Rlv.Changed -= OnNearby;
            _hub.Session.BlockedChanged -= OnNearby;
            _hub.Session.FriendsChanged -= OnNearby;
        };
        // The first build of the side list; Showing stays null until a Select, as ShowFor does
        // right after.
        RefreshList();
    }

    /// <summary>Nearby first, then IMs, conferences and groups, then the rest, each alphabetical.</summary>
    IEnumerable<Conversation> Ordered => _hub.Conversations
        .Where(c => c.Open || ReferenceEquals(c, Showing))
        .OrderBy(c => c.Kind switch
        {
            ConversationKind.Local => 0,
            ConversationKind.Im => 1,
            ConversationKind.Conference => 2,
            ConversationKind.Group => 3,
            _ => 4,
        })
        .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase);

    /// <summary>The side list, once, with anything the callbacks asked for along the way.</summary>
    /// <remarks>Putting the selection back re-fires the selection event, which asks to rebuild again: and a background load of more people's names in a busy group does the same, over and over, until it is only the clearing and the refilling happening.</remarks>
    void RefreshList()
    {
        // Calls in one dispatcher turn (hub changes, selection switches, name loads) collapse into
        // one rebuild, posted at Background priority, below input and rendering.
        if (_refreshQueued)
        {
            return;
        }

        _refreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before rebuilding, so a change raised during the rebuild queues a fresh one.
            _refreshQueued = false;
            RebuildList();
        }, DispatcherPriority.Background);
    }

    void RebuildList()
    {
        // Under _updating, clearing and reselecting rows do not call Select, and the groups switch
        // write is not sent back to the hub.
        _updating = true;
        try
        {
            _groupsOff.IsChecked = _hub.Settings.GroupsOff;
            _list.Items.Clear();
            foreach (var c in Ordered)
            {
                var kind = c.Kind switch
                {
                    ConversationKind.Im => "IM  ",
                    ConversationKind.Group => "Grp ",
                    ConversationKind.Conference => "Conf ",
                    ConversationKind.Objects => "Obj ",
                    _ => "",
                };

                // A group with 5 unread reads "Grp Name  (5)" when it rings and "Grp Name
                // (muted)" when silenced, never both.
                var muted = _hub.IsSilenced(c) ? "  (muted)" : "";

                // The unread count, unless the tab is muted: then it says so instead.
                var rings = c.Unread > 0 && !_hub.IsSilenced(c);
                var count = rings ? $"  ({c.Unread})" : "";
                var row = new DockPanel();
                var unread = new TextBlock { Text = count + muted };
                DockPanel.SetDock(unread, Dock.Right);
                row.Children.Add(unread);
                var titleText = TitleOf(c);
                row.Children.Add(new TextBlock { Text = kind + titleText, TextTrimming = TextTrimming.CharacterEllipsis });

                // The list is narrow, so a title that gets cut off is in full in the tip.
                ToolTip.SetTip(row, titleText);
                var item = new ListBoxItem
                {
                    Content = row,
                    Tag = c,
                    Foreground = _hub.IsSilenced(c) ? Nc.Dim : c.Unread > 0 ? Nc.Header : Nc.Text,
                    FontWeight = c.Unread > 0 && c.Kind is (ConversationKind.Im or ConversationKind.Conference) ? FontWeight.Bold : FontWeight.Normal,
                };
                // The menu is built on each request, so Block or Unblock matches the state at that
                // moment.
                item.ContextRequested += (_, e) =>
                {
                    e.Handled = true;
                    TabMenu(c).Open(item);
                };
                _list.Items.Add(item);
                if (ReferenceEquals(c, Showing))
                {
                    // Reselects the tab on show after the refill; the _updating guard keeps this
                    // from calling Select.
                    _list.SelectedItem = item;
                }
            }
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>The context menu for a tab: for an IM, the person's own commands first.</summary>
    ContextMenu TabMenu(Conversation c)
    {
        var menu = new ContextMenu();
        // Adds a menu item that awaits its action when clicked.
        void Command(string header, Func<Task> act)
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) => await act();
            menu.Items.Add(item);
        }

        // Runs a slash command against the tab this menu was built for, whichever is on show, and
        // notes the reply.
        async Task Run(string command)
        {
            Note(await _hub.RunCommandAsync(c, command));
        }

        if (c.Kind == ConversationKind.Im)
        {
            // Block or Unblock, whichever applies.
            var blocked = _hub.Session.IsBlocked(c.Id);
            Command("_Profile", () => Run("/profile"));
            Command("_Offer teleport", () => Run("/lure"));
            Command("_Request teleport", () => Run("/request"));
            Command("P_ay…", () => Run("/pay"));
            Command("_Give what's marked…", () => Run("/give"));
            Command(blocked ? "_Unblock " + c.Title : "_Block " + c.Title, () => Run(blocked ? "/unblock" : "/block"));
        }

        if (c.Kind == ConversationKind.Group)
        {
            Command("_Leave this group chat (until someone speaks)", () => Run("/leave"));
        }

        // A separator only follows the IM or group commands when there were some.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        // Clearing is a tab thing: the log keeps everything.
        Command("C_lear this tab (the log keeps it)", () =>
        {
            // Only the in-memory lines go; re-rendering shows the pre-session part again from the
            // log tail.
            c.Lines.Clear();
            if (ReferenceEquals(Showing, c))
            {
                Select(c);
            }

            return Task.CompletedTask;
        });
        // Nearby cannot be closed; CloseTab ignores it too.
        if (c.Kind != ConversationKind.Local)
        {
            Command("_Close tab (Ctrl+W)", () => { CloseTab(c); return Task.CompletedTask; });
        }

        Command("Chat _logs folder", () => Run("/log"));
        return menu;
    }

    /// <summary>Sets the group mode box to the group's stored mode without firing its handler.</summary>
    void ShowGroupMode(Conversation c)
    {
        if (c.Kind != ConversationKind.Group)
        {
            return;
        }

        // Saves and restores the flag rather than clearing it, because Select calls this while
        // already holding _updating; clearing it here would let Select's later writes reach their
        // handlers.
        var was = _updating;
        _updating = true;
        try
        {
            // The inverse of the box's mapping: an unknown or unset mode shows as quiet, index 0.
            _groupMode.SelectedIndex = _hub.GroupMode(c.Id) switch { "always" => 3, "session" => 2, "loud" => 1, _ => 0 };
        }
        finally
        {
            _updating = was;
        }
    }

    /// <summary>Show (opening the window if need be) with this conversation selected.</summary>
    public static void ShowFor(ChatHub hub, Conversation c)
    {
        // One window per hub: reuse it if open, otherwise create, record and show it.
        if (hub.Window is not ChatWindow w)
        {
            w = new ChatWindow(hub);
            hub.Window = w;
            w.Closed += (_, _) =>
            {
                // Cleared only if the hub still points at this window, so a newer one is not
                // forgotten.
                if (ReferenceEquals(hub.Window, w))
                {
                    hub.Window = null;
                }
            };
            w.Show();
        }
        else
        {
            if (w.WindowState == WindowState.Minimized)
            {
                w.WindowState = WindowState.Normal;
            }

            w.Activate();
        }

        // Both paths end by putting this conversation on show.
        w.Select(c);
    }

    void OnTyping(string key)
    {
        // Typing events carry the conversation's key; only the tab on show redraws its typing
        // line.
        if (Showing?.Key == key)
        {
            ShowTyping();
        }
    }

    void ShowTyping()
    {
        // A null description hides the line; any text shows it.
        var who = Showing == null ? null : TypingTracker.Describe(_hub.TypingIn(Showing));
        _typing.Text = who ?? "";
        _typing.IsVisible = who != null;
    }

    // Select, Note, LineAdded, CloseTab and Ended are also called from session callbacks that are not on the UI thread.

    /// <summary>Run this again on the UI thread wherever we are. True if we were.</summary>
    static bool OnUiThread(Action again)
    {
        // Off the UI thread the same call is posted and the caller told to return; the posted call
        // finds itself on the UI thread and runs the body.
        if (Dispatcher.UIThread.CheckAccess())
        {
            return true;
        }

        Dispatcher.UIThread.Post(again);
        return false;
    }

    /// <summary>Show this conversation.</summary>
    public void Select(Conversation c)
    {
        if (!OnUiThread(() => Select(c)))
        {
            return;
        }

        // Switching away ends the typing notice for the tab being left.
        if (Showing != null && !ReferenceEquals(Showing, c))
        {
            _hub.StopTyping(Showing);
        }

        Showing = c;
        ShowTyping();
        // Marked open so Ordered keeps listing it after another tab takes the screen.
        c.Open = true;
        if (!_rerendering)
        {
            _hub.MarkRead(c);
        }
        _updating = true;
        try
        {
            _title.Text = c.Kind switch
            {
                ConversationKind.Im => "IM with " + TitleOf(c),
                ConversationKind.Group => "Group chat: " + c.Title,
                ConversationKind.Conference => "Conference: " + c.Title,
                _ => c.Title,
            };
            _notify.IsChecked = c.Notify;
            _groupMode.IsVisible = c.Kind == ConversationKind.Group;
            ShowGroupMode(c);
            _lure.IsVisible = c.Kind == ConversationKind.Im;
            _profile.IsVisible = c.Kind == ConversationKind.Im;
            _requestTp.IsVisible = c.Kind == ConversationKind.Im;
            _pay.IsVisible = c.Kind == ConversationKind.Im;
            _give.IsVisible = c.Kind == ConversationKind.Im;
            _close.IsVisible = c.Kind != ConversationKind.Local;
            // No input once the session has ended, nor on object or RLV tabs.
            _input.IsEnabled = !_ended && c.Kind is not (ConversationKind.Objects or ConversationKind.Rlv);
        }
        finally
        {
            _updating = false;
        }

        _lines.Children.Clear();
        // Lines from before this session that the tab still holds: shown from the tab, not again from the log.
        var logged = c.Lines.Where(l => l.Time < _since)
            .Select(l => $"[{l.Time:yyyy-MM-dd HH:mm:ss}] {Data.ChatLog.Format(l)}")
            .ToHashSet();

        // Of the last 60 log lines, only those stamped before the session start and not among the
        // tab's own older lines are drawn, dimmed; the session's lines come from c.Lines below.
        // The set above is built in the log's "[yyyy-MM-dd HH:mm:ss] text" shape so an identical
        // log line is recognised.
        foreach (var line in Data.ChatLog.Tail(_hub.AvatarName, c.LogName, 60))
        {
            // Unstamped lines give null and are skipped; the comparison is against _since, cut to
            // the second like the stamp.
            if (Stamp(line) is { } at && at < _since && !logged.Contains(line))
            {
                var earlier = new SelectableTextBlock { Foreground = Nc.Dim, TextWrapping = TextWrapping.Wrap };
                Links.Fill(earlier.Inlines, line, _hub.OpenLink, LinkColour, FontStyle.Normal);
                _lines.Children.Add(earlier);
            }
        }

        // The divider only appears when earlier lines were drawn.
        if (_lines.Children.Count > 0)
        {
            _lines.Children.Add(new TextBlock { Text = "──── this session ────", Foreground = TimeColour, Margin = new Thickness(0, 4) });
        }

        foreach (var line in c.Lines)
        {
            _lines.Children.Add(Render(line));
        }

        // Selection, unread count and bold change with the switch, so the side list is redrawn,
        // queued.
        RefreshList();
        ShowMembers();
        if (!_rerendering)
        {
            // A name re-render keeps the scroll place; OnNames scrolls itself when it was at the
            // bottom.
            ScrollToEnd();
        }

        _input.Focus();
    }

    /// <summary>
    /// Balance events may come off the UI thread; the value is read again from the session.
    /// </summary>
    void OnBalance(int _) => Dispatcher.UIThread.Post(ShowBalance);

    /// <summary>The window title with the last reported balance on it, bare when nothing has been said yet.</summary>
    void ShowBalance() => Title = _hub.Session.BalanceKnown
        ? "Chat: " + _hub.AvatarName + " · " + MoneyText.Format(_hub.Session.Balance)
        : "Chat: " + _hub.AvatarName;

    // The People list on the Nearby tab follows the radar, the RLV restrictions, blocks and friends.
    void OnNearby() => Dispatcher.UIThread.Post(() =>
    {
        // Only redrawn when Nearby is on show; ShowMembers draws it fresh on switching there.
        if (Showing is { Kind: ConversationKind.Local })
        {
            ShowNearby();
        }
    });

    /// <summary>Beside the name: where it reaches, as a bar.</summary>
    static string ReachMark(ChatReach r) => r switch
    {
        ChatReach.Whisper => "█",
        ChatReach.Talk => "▆",
        ChatReach.Shout => "▄",
        _ => "▂",
    };

    /// <summary>
    /// The words for each reach in the row tips, with the same ranges as the legend.
    /// </summary>
    static string ReachWords(ChatReach r) => r switch
    {
        ChatReach.Whisper => "hears you whisper (10 m)",
        ChatReach.Talk => "hears you talk (20 m)",
        ChatReach.Shout => "hears you shout (100 m)",
        _ => "out of earshot (over 100 m)",
    };

    /// <summary>The People list on the Nearby tab: the radar, with distances.</summary>
    void ShowNearby()
    {
        // When NearbyForShots is set, its list is shown instead of the radar and the window counts
        // as online.
        var s = _hub.Session;
        var online = s.Online || NearbyForShots != null;

        // Staged names go into the name cache like looked-up ones.
        if (NearbyForShots != null)
        {
            foreach (var (a, n) in NearbyForShots)
            {
                _memberNames[a.Id] = n;
            }
        }

        var all = NearbyForShots?.Select(n => n.A).ToList() ?? (online ? s.NearbyAvatars() : (IReadOnlyList<NearbyAvatar>)[]);
        var hidden = s.Rlv.HidesNearby;
        // A name is null when RLV hides names for that person or when it is not cached yet; the
        // row then reads "Someone" or "…".
        var people = all.Select(a => (A: a, Name: s.Rlv.Blocks("shownames", a.Id) ? null
            : _memberNames.TryGetValue(a.Id, out var n) ? s.Shown(a.Id, n) : null)).ToList();
        // A signature of everything the list shows: offline, hidden, or each person's id, reach,
        // rounded distance, height flag, region, name, block and friend state. Distances are
        // rounded, so someone moving from 10.2 m to 10.4 m stays at 10 and the list is left alone.
        var shown = !online ? "offline" : hidden ? "hidden"
            : "here:" + string.Join("|", people.Select(r => $"{r.A.Id}{r.A.Reach}{Math.Round(r.A.Distance)}{r.A.HeightKnown}{r.A.Region}{r.Name}{s.IsBlocked(r.A.Id)}{s.IsFriend(r.A.Id)}"));

        if (shown == _nearbyShown)
        {
            return;
        }

        _nearbyShown = shown;
        // The selected person's id, to reselect them in the rebuilt list.
        var picked = _members.SelectedItem is ListBoxItem was ? was.Tag : null;
        _members.Items.Clear();
        if (!online)
        {
            _members.Items.Add(new TextBlock { Text = "(not online)", Foreground = Nc.Dim });
            return;
        }

        if (hidden)
        {
            _members.Items.Add(new TextBlock { Text = "Hidden by RLV\n(@shownearby)", Foreground = Nc.Dim });
            return;
        }

        // Here counts those in this region; the rest are across a border. Three in all with one
        // beyond reads "2 others here" and "1 across the border".
        var here = all.Count(a => a.Here);
        var beyond = all.Count - here;
        _members.Items.Add(new TextBlock
        {
            Text = (here == 1 ? "1 other here" : here == 0 ? "Nobody else here" : $"{here} others here")
                   + (beyond > 0 ? $"\n{beyond} across the border" : ""),
            Foreground = Nc.Header,
        });
        if (all.Count > 0)
        {
            // The legend for the bars, only when there is anyone to mark.
            _members.Items.Add(new TextBlock { Text = "█ 10 ▆ 20 ▄ 100 m", Foreground = Nc.Dim, Margin = new Thickness(0, 0, 0, 4) });
        }

        foreach (var (a, name) in people)
        {
            var bar = new TextBlock
            {
                Text = ReachMark(a.Reach) + " ",
                Foreground = a.Reach == ChatReach.Region ? Nc.Dim : Nc.Text,
            };
            DockPanel.SetDock(bar, Dock.Left);
            // A "+" follows the distance when height is not known, e.g. "42+ m".
            var dist = new TextBlock { Text = $" {Math.Round(a.Distance):0}{(a.HeightKnown ? "" : "+")} m", Foreground = Nc.Dim };
            DockPanel.SetDock(dist, Dock.Right);
            var hidName = s.Rlv.Blocks("shownames", a.Id);
            // The region name goes in brackets unless RLV hides location; without it, someone
            // elsewhere still reads "(next region)".
            var region = a.Region is { } r && !s.Rlv.HidesLocation ? " (" + r + ")" : a.Here ? "" : " (next region)";
            var label = new TextBlock
            {
                Text = (hidName ? "Someone" : name ?? "…") + region,
                TextTrimming = TextTrimming.CharacterEllipsis,
                // Blocked: dim and struck through. Friends: highlighted.
                Foreground = s.IsBlocked(a.Id) ? Nc.Dim : s.IsFriend(a.Id) ? Nc.Header : Nc.Text,
                TextDecorations = s.IsBlocked(a.Id) ? TextDecorations.Strikethrough : null,
            };
            var dock = new DockPanel();
            dock.Children.Add(bar);
            dock.Children.Add(dist);
            dock.Children.Add(label);
            // Rows with hidden names carry no id, so double-click and the menu cannot open or name
            // them.
            var item = new ListBoxItem
            {
                Content = dock,
                Tag = hidName ? null : a.Id,
                Padding = new Thickness(4, 0),
            };
            ToolTip.SetTip(item, ReachMark(a.Reach) + " " + ReachWords(a.Reach)
                + (a.Here ? "" : s.Rlv.HidesLocation ? "\nIn a neighboring region" : "\nIn " + a.Region + ", a neighboring region")
                + (hidName ? "\nNames hidden by RLV (@shownames)" : "\nDouble-click: IM"));
            _members.Items.Add(item);
            // Puts the earlier selection back on the same person.
            if (picked is UUID keep && keep == a.Id)
            {
                _members.SelectedItem = item;
            }

            // No name yet: look it up off the UI thread, then show the list again.
            if (!hidName && name == null)
            {
                // Looked up off the UI thread, falling back to the first 8 characters of the id;
                // stored on the UI thread, then the list is redrawn if Nearby is still on show.
                // The name is part of the signature, so the redraw goes through.
                _ = Task.Run(async () =>
                {
                    var n = await s.NameAsync(a.Id);
                    var who = n ?? a.Id.ToString()[..8];
                    Dispatcher.UIThread.Post(() =>
                    {
                        _memberNames[a.Id] = who;
                        if (Showing is { Kind: ConversationKind.Local })
                        {
                            ShowNearby();
                        }
                    });
                });
            }
        }
    }

    /// <summary>
    /// Member changes for any session come here; only the conference or group on show redraws.
    /// </summary>
    void OnMembers(UUID session) => Dispatcher.UIThread.Post(() =>
    {
        if (Showing?.Id == session)
        {
            ShowMembers();
        }
    });

    void ShowMembers()
    {
        // Nearby draws the radar instead; the signature is cleared so it draws fresh after another
        // tab used the pane.
        if (Showing is { Kind: ConversationKind.Local })
        {
            _blockedBanner.IsVisible = false;
            _members.IsVisible = true;
            _nearbyShown = null;
            ShowNearby();
            return;
        }

        // Members show only for conferences and groups; other kinds hide the pane and the banner.
        _members.IsVisible = Showing is { Kind: ConversationKind.Conference or ConversationKind.Group };
        if (!_members.IsVisible || Showing == null)
        {
            _blockedBanner.IsVisible = false;
            return;
        }

        var ids = _hub.Session.ChatMembers(Showing.Id);
        // Blocked-in-conference banner (conferences only).
        _blockedBanner.IsVisible = Showing.Kind == ConversationKind.Conference && ids.Any(_hub.Session.IsBlocked);
        _members.Items.Clear();
        _members.Items.Add(new TextBlock
        {
            Text = ids.Count == 0 ? "(nobody yet)" : $"{ids.Count} here",
            Foreground = Nc.Header,
        });

        foreach (var id in ids)
        {
            AddMember(id);
        }

        // The rest of the group that is online, below those in the chat.
        if (Showing.Kind != ConversationKind.Group)
        {
            return;
        }

        // Null means the group's online members have not been fetched yet; that case is below.
        var group = _hub.Session.KnownOnlineGroupMembers(Showing.Id);
        if (group != null)
        {
            // Those already listed above are not listed twice.
            var rest = group.Where(id => !ids.Contains(id)).ToList();
            // Everyone online is already in the chat: nothing more to add.
            if (rest.Count == 0)
            {
                return;
            }

            _members.Items.Add(new TextBlock { Text = $"{rest.Count} more online in the group", Foreground = Nc.Header, Margin = new Thickness(0, 6, 0, 0) });

            // The first 300; the rest as a count.
            foreach (var id in rest.Take(300))
            {
                AddMember(id, dim: true);
            }

            // With 450 others online, 300 rows are added and this reads "… and 150 more".
            if (rest.Count > 300)
            {
                _members.Items.Add(new TextBlock { Text = $"… and {rest.Count - 300} more", Foreground = Nc.Dim });
            }

            return;
        }

        // Not known yet: ask, and rebuild when the answer is in.
        _members.Items.Add(new TextBlock { Text = "(asking who's online…)", Foreground = Nc.Dim, Margin = new Thickness(0, 6, 0, 0) });
        // The group asked about, kept because Showing may change before the answer.
        var asked = Showing.Id;
        _ = Task.Run(async () =>
        {
            // When the answer comes, ShowMembers runs again only if it is in; running it with none
            // would post the same question again.
            await _hub.Session.OnlineGroupMembersAsync(asked);
            Dispatcher.UIThread.Post(() =>
            {
                // Only if the group is still on show and an answer came.
                if (Showing?.Id != asked || _hub.Session.KnownOnlineGroupMembers(asked) == null)
                {
                    return;
                }

                ShowMembers();
            });
        });
    }

    /// <summary>
    /// Adds a label for one person; the label is captured so a late name lands on it. If the list
    /// was cleared meanwhile the label is no longer shown, but the name is cached for the next
    /// build.
    /// </summary>
    void AddMember(UUID id, bool dim = false)
    {
        // A name already known is used at once; otherwise it is looked up once and kept.
        var label = new TextBlock { Text = _memberNames.TryGetValue(id, out var earlier) ? _hub.Session.Shown(id, earlier) : "…" };
        if (dim)
        {
            label.Foreground = Nc.Dim;
        }

        _members.Items.Add(label);
        if (!_memberNames.ContainsKey(id))
        {
            _ = Task.Run(async () =>
            {
                var n = await _hub.Session.NameAsync(id);
                // No name: the first 8 characters of the id's string form.
                var name = n ?? id.ToString()[..8];
                Dispatcher.UIThread.Post(() =>
                {
                    _memberNames[id] = name;
                    label.Text = _hub.Session.Shown(id, name);
                });
            });
        }
    }

    /// <summary>The timestamp a rendered log line begins with, or null if it does not.</summary>
    static DateTime? Stamp(string logLine)
    {
        // Matches a bracketed "yyyy-MM-dd HH:mm:ss" at the very start; parsed exactly with the
        // invariant culture, so an impossible time also gives null.
        var m = Regex.Match(logLine, @"^\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\]");
        return m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at) ? at : null;
    }

    /// <summary>A line arrived.</summary>
    public void LineAdded(Conversation c, ChatLine line)
    {
        if (!OnUiThread(() => LineAdded(c, line)))
        {
            return;
        }

        // Lines for tabs not on show are not drawn here.
        if (!ReferenceEquals(c, Showing))
        {
            return;
        }

        // Only auto-scroll if they were already at the bottom.
        var atBottom = _scroll.Offset.Y >= _scroll.Extent.Height - _scroll.Viewport.Height - 30;
        // Measured before adding: within 30 px of the end counts as at the bottom. With extent
        // 1000 and viewport 400, any offset from 570 on qualifies.
        _lines.Children.Add(Render(line));
        // At most 2000 rows: each line beyond drops the oldest row, which may be a log line, the
        // divider or a note.
        if (_lines.Children.Count > 2000)
        {
            _lines.Children.RemoveAt(0);
        }

        // Your own lines always scroll into view.
        if (atBottom || line.IsOwn)
        {
            ScrollToEnd();
        }
    }

    /// <summary>A tab's title: for an IM, the person's name as shown.</summary>
    string TitleOf(Conversation c) => c.Kind == ConversationKind.Im
        ? _hub.Session.Shown(c.Id, c.Title) : c.Title;

    /// <summary>A directory name has just become known: coalesced, because one resolve can bring a screenful at once.</summary>
    void OnNames()
    {
        // Name events in a burst are dropped while one re-render waits.
        if (_namesPending)
        {
            return;
        }

        _namesPending = true;
        Dispatcher.UIThread.Post(async () =>
        {
            // The 400 ms wait gathers names that arrive together into one re-render.
            await Task.Delay(400);
            _namesPending = false;
            // Re-render the open conversation's rows, and repaint the side list last.
            if (Showing is { } c)
            {
                var atBottom = _scroll.Offset.Y >= _scroll.Extent.Height - _scroll.Viewport.Height - 30;
                // Select re-renders every row with the new names; _rerendering keeps it from
                // marking read or jumping to the end.
                _rerendering = true;
                try
                {
                    Select(c);
                }
                finally
                {
                    _rerendering = false;
                }

                if (atBottom)
                {
                    ScrollToEnd();
                }
            }
        });
    }

    /// <summary>Stick to the bottom while new lines arrive.</summary>
    void ScrollToEnd() => Dispatcher.UIThread.Post(() => _scroll.ScrollToEnd(), DispatcherPriority.Background);

    /// <summary>One line: the time, then the sender and what was said. /me lines read as actions, links are live.</summary>
    Control Render(ChatLine line)
    {
        var tb = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Nc.Folder };
        // Times show hours and minutes only; the date is left out.
        tb.Inlines.Add(new Run($"[{line.Time:HH:mm}] ") { Foreground = TimeColour });
        if (line.IsNotice)
        {
            // A notice is one sentence: the name, then what happened. Logins and arrivals stand out.
            var radar = line.Text.StartsWith("is online", StringComparison.Ordinal) || RadarWords.IsArrival(line.Text);
            // Zero-id and object notices show the raw name with a colon; a person's notice reads
            // as a sentence with their shown name.
            var whole = line.FromId == UUID.Zero || line.IsObject
                ? line.FromName + ": " + line.Text
                : _hub.Session.Shown(line.FromId, line.FromName) + " " + line.Text;
            tb.Inlines.Add(new Run(whole) { Foreground = radar ? Nc.Header : Nc.Dim, FontStyle = FontStyle.Italic });
            return tb;
        }

        var who = line.FromName.Length == 0 ? "(unknown)"
            : line.IsObject ? line.FromName
            : _hub.Session.Shown(line.FromId, line.FromName);
        // Colour order: your own lines, then objects, then a colour set for the sender in the
        // contact book, and failing that one from the hash of the name, so the same name keeps its
        // colour.
        var colour = line.IsOwn ? Nc.Marked
            : line.IsObject ? ObjectColour
            : SetColours.Brush(ContactBook.For(_hub.Session.AgentId).ColorOf(line.FromId)) ?? NameColours[StableHash(line.FromName) % (uint)NameColours.Length];
        // "/me waves" drops the "/me" and keeps the space, so it reads "Name waves"; "/me's hat"
        // keeps the apostrophe and reads "Name's hat".
        var action = line.Text.StartsWith("/me ", StringComparison.Ordinal) || line.Text.StartsWith("/me'", StringComparison.Ordinal);
        // Other lines get ChatLog.Said's word for the volume, then a colon and the text.
        var said = action ? line.Text[3..] : ChatLog.Said(line.Volume) + ": " + line.Text;
        tb.Inlines.Add(new Run(who) { Foreground = colour, FontWeight = FontWeight.Bold });
        // Italic for actions and whispers; links become live.
        Links.Fill(tb.Inlines, said, _hub.OpenLink, LinkColour,
            action || line.Volume == ChatVolume.Whisper ? FontStyle.Italic : FontStyle.Normal);
        // Someone else's line gets a right-click menu: copy, and block.
        if (!line.IsOwn && line.FromId != UUID.Zero)
        {
            tb.ContextMenu = LineMenu(tb, line, who);
        }

        return tb;
    }

    /// <summary>The right-click menu for a chat line: copy, and a block for the object, its owner or the resident.</summary>
    ContextMenu LineMenu(SelectableTextBlock tb, ChatLine line, string who)
    {
        var menu = new ContextMenu();
        var copy = new MenuItem { Header = "_Copy" };
        // Copies from this block's own selection.
        copy.Click += (_, _) => tb.Copy();
        menu.Items.Add(copy);

        if (line.IsObject)
        {
            var thing = new MenuItem { Header = "_Block this object (" + who + ")" };
            thing.Click += async (_, _) => await BlockAsync(line.FromId, line.FromName, isObject: true,
                "Block the object \"" + line.FromName + "\"? Nothing it says or sends will show (other objects of the same owner still do).");
            menu.Items.Add(thing);

            // The owner block is offered only when the owner is known and is not you.
            if (line.OwnerId != UUID.Zero && line.OwnerId != _hub.Session.AgentId)
            {
                var owner = new MenuItem { Header = "Block its _owner (all their objects)…" };
                owner.Click += async (_, _) =>
                {
                    // The owner's name is looked up on click, falling back to the id text.
                    var name = await _hub.Session.NameAsync(line.OwnerId) ?? line.OwnerId.ToString();
                    await BlockAsync(line.OwnerId, name, isObject: false,
                        $"Block {_hub.Session.Shown(line.OwnerId, name)}, the owner of \"{line.FromName}\"? Nothing from them or any of their objects will show, and their offers are declined.");
                };
                menu.Items.Add(owner);
            }
        }
        else if (!line.IsNotice)
        {
            // Plain lines from a resident; notices from people get only Copy.
            var him = new MenuItem { Header = "_Block " + who };
            him.Click += async (_, _) => await BlockAsync(line.FromId, line.FromName, isObject: false,
                "Block " + who + "? Nothing from them (or their objects) will show, and their offers are declined.");
            menu.Items.Add(him);
        }

        return menu;
    }

    /// <summary>Confirm, block, and tell the log. From the chat's right-click menu.</summary>
    async Task BlockAsync(UUID id, string name, bool isObject, string question)
    {
        // Already blocked: said, and nothing asked.
        if (_hub.Session.IsBlocked(id))
        {
            Note(name + " is already blocked.");
            return;
        }

        if (!await MessageDialog.Confirm(this, "Block", question + "\n\nThe block list (Blocked, in the main window) takes it off again."))
        {
            return;
        }

        // isObject tells the session whether the id is an object or a person.
        _hub.Session.Block(id, name, isObject);
        Note(isObject ? "The object " + name + " is blocked." : _hub.Session.Shown(id, name) + " is blocked.");
    }

    /// <summary>A line that is not from anyone: help, errors, failures to send. Selectable like everything else here.</summary>
    public void Note(string text)
    {
        if (!OnUiThread(() => Note(text)))
        {
            return;
        }

        // Empty or null notes add no rows.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Each line of a multi-line note becomes its own row, and counts toward LineAdded's
        // 2000-row limit.
        foreach (var part in text.Split('\n'))
        {
            _lines.Children.Add(new SelectableTextBlock
            {
                Text = part,
                Foreground = Nc.Dim,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = Nc.MonoFamily,
            });
        }

        ScrollToEnd();
    }

    /// <summary>Ctrl+Tab and Ctrl+Shift+Tab.</summary>
    void Cycle(int by)
    {
        // Walks the same order as the side list.
        var all = Ordered.ToList();
        if (all.Count == 0)
        {
            return;
        }

        var now = Showing == null ? 0 : all.IndexOf(Showing);
        // Wraps both ways: C#'s % keeps the sign, hence adding the count. With 4 tabs and the
        // first on show, -1 gives (-1 % 4 + 4) % 4 = 3, the last. A Showing not in the list
        // (IndexOf -1) moves forward to the first.
        Select(all[((now + by) % all.Count + all.Count) % all.Count]);
    }

    /// <summary>Close a tab. The log is untouched.</summary>
    public void CloseTab(Conversation c)
    {
        if (!OnUiThread(() => CloseTab(c)))
        {
            return;
        }

        // Nearby is never closed.
        if (c.Kind == ConversationKind.Local)
        {
            return;
        }

        // The position is taken before the hub closes it, so the tab that slides into its place is
        // chosen next.
        var all = Ordered.ToList();
        var at = all.IndexOf(c);
        _hub.Close(c);
        var remaining = all.Where(x => !ReferenceEquals(x, c)).ToList();
        // Closing the third of A, B, C (index 2) leaves two, clamped to index 1: B. Closing B
        // selects C. If nothing is left, the hub's first conversation is shown.
        Select(remaining.Count == 0 ? _hub.Conversations[0]
            : remaining[Math.Clamp(at, 0, remaining.Count - 1)]);
    }

    /// <summary>The session went away: input off, the reason said, logs untouched.</summary>
    public void Ended(string why)
    {
        if (!OnUiThread(() => Ended(why)))
        {
            return;
        }

        // Also read by Select and the input handler, so the input stays off.
        _ended = true;
        _input.IsEnabled = false;
        // Trimming avoids a doubled stop: "Timed out." becomes "Disconnected: Timed out. The logs
        // are kept."
        Note("Disconnected: " + why.TrimEnd('.', ' ') + ". The logs are kept.");
    }

    /// <summary>The font size again, after a zoom.</summary>
    public void ApplyFontSize()
    {
        // Keeps the lines one size below the input, as the constructor set them.
        _input.FontSize = Nc.FontSize;
        TextElement.SetFontSize(_lines, Nc.FontSize - 1);
    }
    /// <summary>
    /// The view interface's IsActive is the window's own.
    /// </summary>
    bool IChatView.IsActive => IsActive;

    (UUID Id, string Name)? MemberUnderPointer()
    {
        // Reads the selected row, not the row under the pointer: only a row tagged with an id
        // whose name is cached counts, so hidden-name rows and plain labels give null.
        if (_members.SelectedItem is ListBoxItem it && it.Tag is UUID id && _memberNames.TryGetValue(id, out var name))
        {
            return (id, name);
        }

        return null;
    }
}
