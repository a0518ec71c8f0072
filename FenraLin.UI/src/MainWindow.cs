/*
 * Serves the main window's outside callers and its command line. It implements the host interface
 * an API server uses to find avatars, log them in and out and apply inventory operations to them.
 * It also starts, reconfigures or stops that server from Preferences and keeps its info file in
 * step. Finally, it builds the slash-command list and the /login, /logout, /set and /help
 * handlers. The shared `_busy` flag keeps a program's login or apply from overlapping with another
 * login, sync or apply. `_avatars` is the list every lookup searches, filtering on `Online` where
 * it matters.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Api;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>
    /// Stays null until the API is first enabled; after that the same server is reused, and it is
    /// restarted only when its port or address changes.
    /// </summary>
    FenraLin.Api.ApiServer? _api;
    bool _wroteApiFile;     //  so a run with the API off leaves no lying address behind

    readonly PaneControl _left = new();
    readonly PaneControl _right = new();
    readonly TextBlock _status = new();
    readonly TextBlock _message = new();
    readonly List<(DateTime when, string text)> _messages = new();
    readonly KeyBar _keys = new();
    readonly Menu _menu = new();
    readonly AppSettings _settings = AppSettings.Load();
    readonly QuickView _quick;
    readonly Thumbnails _thumbs;
    readonly Toasts _toasts = new();
    /// <summary>
    /// The panel that commands act on: `Press` sends its synthetic keys here, and `/set` and
    /// `/logout` read `Cur` for its avatar.
    /// </summary>
    PaneControl _active;
    /// <summary>
    /// Every avatar the window knows, online or not; each lookup here filters on `Online` or on the
    /// host's current session itself.
    /// </summary>
    readonly List<Avatar> _avatars = new();
    readonly Dictionary<PaneControl, Avatar> _paneAvatar = new();
    /// <summary>
    /// Set for the whole of `ApplyAsync` and checked by the program-driven login and apply, which
    /// refuse rather than wait.
    /// </summary>
    bool _busy;
    bool _closing;
    readonly FileStream? _dataLock;
    string? _appliedTheme;
    bool _renamePending;
    readonly TextBox _cmd = new();
    readonly TextBlock _prompt = new();
    readonly List<string> _cmdHistory = new();
    int _cmdAt;
    TextViewWindow? _messagesWindow;
    string? _lastNewKind;
    readonly HashSet<SlSession> _endingOnPurpose = new();
    readonly Dictionary<UUID, AnimationWindow> _animationWindows = new();
    readonly Dictionary<object, Window> _promptWindows = new();
    readonly HashSet<Avatar> _wearingRefresh = new();
    DirKind _lastGridKind;
    string? _lastGridText;
    string? _lastFindWords;
    KeyModifiers _heldMods;
    static readonly Key[] ModifierKeys = { Key.LeftShift, Key.RightShift, Key.LeftCtrl, Key.RightCtrl, Key.LeftAlt, Key.RightAlt };
    readonly StreamPlayer _player = new();
    ParcelMusic? _music;
    MusicWindow? _musicWindow;
    string? _musicAnnounced;
    string? _musicProblemShown;
    int _volumeSaves;
    DispatcherTimer? _nearTimer;

    FenraLin.Hosting.IHostThread IAvatarHosts.Thread { get { return FenraLin.UI.UiThread.Instance; } }

    FenraLin.Hosting.AvatarHost? IAvatarHosts.Find(string avatarKey)
    {
        // A host counts only while its session is still the avatar's current one, so a host left
        // from an earlier login of the same avatar is never returned.
        return _avatars.FirstOrDefault(a => { var h = a.Host; return h != null && a.Session == h.Session && FenraLin.Hosting.EventLog.Key(h.Name) == avatarKey; })?.Host;
    }

    void IAvatarHosts.Show(string text)
    {
        // Queued onto the Avalonia UI thread, so callers on other threads can use it without
        // touching controls directly.
        Dispatcher.UIThread.Post(() => SetStatus(text));
    }

    async Task<string?> IAvatarHosts.LoginAsync(string avatar, string start, bool force)
    {
        // An avatar that is already online counts as success: null means no error.
        if (_avatars.Any(a => a.Online && OtherViewers.SameAvatar(a.Session.AvatarName, avatar)))
        {
            return null;
        }

        if (_busy)
        {
            return "MC is busy (logging in or syncing another avatar); try again in a moment";
        }

        var user = _settings.SavedLogins.FirstOrDefault(u => OtherViewers.SameAvatar(u, avatar));
        // Both a missing saved login and a saved login with no stored password end in the same
        // message below.
        var pass = user is null ? null : CredentialStore.Load(user);
        if (pass is null)
        {
            return $"{avatar} has no saved login in MC: log in once in MC's window with \"Remember password\" ticked";
        }

        // Unless forced, refuse when another viewer on this computer already has this avatar
        // online, because logging in here would log it out there.
        if (!force)
        {
            var running = OtherViewers.Find().FirstOrDefault(o => o.Avatar is not null && OtherViewers.SameAvatar(o.Avatar, user!));
            if (running is not null)
            {
                return $"{running.Avatar} is online in {Capital(running.Viewer)} on this computer; logging in here would log that out (force: true does it anyway)";
            }
        }

        // The switch tests the trimmed, lower-cased text, but the SLURL parse gets the raw
        // `start`. "" or "Last" gives "last", and "Home" gives "home". A parsable location with
        // coordinates 128.7, 64.2, 22.9 gives "uri:Region&128&64&22", because the casts truncate.
        // Anything else gives "" and is rejected.
        var where = start.Trim().ToLowerInvariant() switch
        {
            "" or "last" => "last",
            "home" => "home",
            _ when Slurl.TryParse(start) is { } slurl => $"uri:{slurl.Region}&{(int)slurl.X}&{(int)slurl.Y}&{(int)slurl.Z}",
            _ => "",
        };
        if (where.Length == 0)
        {
            return $"\"{start}\" isn't a place to start: last, home, or a region name";
        }

        SetStatus($"A program is logging {user} in…");
        // The result is null only when the avatar actually came online; otherwise the login's own
        // failure text is returned.
        var (av, failed) = await RunLoginAsync(new LoginRequest(user!, pass, where, true, false));
        return av is { Online: true } ? null : failed;
    }

    async Task<string?> IAvatarHosts.LogoutAsync(string avatarKey)
    {
        // Avatars are matched by the same `EventLog.Key` of their name that the API uses; an
        // unknown or offline avatar counts as already logged out.
        var av = _avatars.FirstOrDefault(a => a.Online && FenraLin.Hosting.EventLog.Key(a.Session.AvatarName) == avatarKey);
        if (av is null)
        {
            return null;
        }

        // A program's logout never asks for confirmation, unlike `/logout`.
        await LogoutAsync(av, confirm: false);
        return null;
    }

    async Task<string?> IAvatarHosts.ApplyAsync(FenraLin.Hosting.AvatarHost host, IReadOnlyList<InvOp> ops, bool queued)
    {
        // The host must be this very object and its avatar must be online.
        var av = _avatars.FirstOrDefault(a => ReferenceEquals(a.Host, host) && a.Online);
        if (av is null)
        {
            return "offline";
        }

        if (_busy)
        {
            return "MC is busy (logging in, syncing or applying other changes); try again in a moment";
        }

        // Unqueued operations arrive fresh from a program. They are refused if any target already
        // has an open change in the queue, so two changes to one item never run together.
        if (!queued)
        {
            var busy = ops.FirstOrDefault(o => av.Queue.HasOpen(o.TargetId));
            if (busy is not null)
            {
                return $"\"{busy.TargetName}\" has a change waiting in MC's queue (Commands → Pending changes); apply or discard that first";
            }
        }

        // Set before `try` so the `finally` always clears it, even when the runner throws.
        _busy = true;
        try
        {
            if (!queued)
            {
                foreach (var op in ops)
                {
                    // Marked as the program's, then queued, so they show up among the pending
                    // changes while they run.
                    op.By = "program";
                }

                av.Queue.AddRange(ops);
            }

            // `Peers` lets the runner look up another online avatar's session and model by agent
            // id, and gives null when that avatar isn't online.
            var runner = new OpRunner(av.Session)
            {
                Peers = id =>
                {
                    var p = _avatars.FirstOrDefault(a => a.AgentId == id && a.Online);
                    return p is null ? null : (p.Session, p.Model);
                },
            };
            // Runs on the thread pool, so the UI thread stays free while the operations reach the
            // grid.
            await Task.Run(() => runner.RunAsync(av.Queue, av.Model, null, ops));
            if (!queued)
            {
                // Operations still marked open afterwards are taken back out of the queue, so a
                // program's request leaves nothing behind in it.
                var done = ops.Where(o => o.IsOpen).ToList();
                if (done.Count > 0)
                {
                    av.Queue.Remove(done);
                }
            }

            // The panels are redrawn and the avatar's local data saved only after the run
            // completes without throwing.
            RefreshAvatar(av);
            await SaveLocalAsync(av);
            return null;
        }
        catch (Exception ex)
        {
            // The same cleanup runs on failure, and the exception's message becomes the returned
            // error text instead of propagating.
            if (!queued)
            {
                var done = ops.Where(o => o.IsOpen).ToList();
                if (done.Count > 0)
                {
                    av.Queue.Remove(done);
                }
            }

            return ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    //  --- The API --------------------------------------------------------

    void ApplyApi()
    {
        // With the API off, a running server is stopped. `WriteApiFile` with no port then clears
        // the info file, but only if this run wrote one.
        if (!Prefs.ApiEnabled)
        {
            if (_api is not null && _api.Running)
            {
                _api.Stop();
                SetStatus("The API is off: programs can't reach MC now.");
            }

            WriteApiFile();
            return;
        }

        if (_api is null)
        {
            // Built once; its Activity events may come from other threads, so each one is posted
            // to the UI thread as a status line.
            _api = new FenraLin.Api.ApiServer(this);
            _api.Activity += act => Dispatcher.UIThread.Post(() => SetStatus($"API ({act.Avatar}): {act.Command}{(act.Ok ? "" : " failed")}: {act.Summary}"));
        }

        // Grants and flood limits are reapplied on every call, so the early return below can skip
        // a restart and they still take effect.
        _api.SetGrants(Prefs.ApiGrants);
        foreach (var g in Prefs.ApiGrants)
        {
            // Each granted avatar's flood clock takes its per-minute limits from that avatar's
            // grant.
            var clock = EventLog.For(g.Avatar).Flood;
            clock.PerMinute = g.FloodPerMinute;
            clock.LocalPerMinute = g.FloodLocalPerMinute;
        }

        // An unparsable address stops the server and clears the info file, and `bad` carries the
        // reason into the status line.
        var addr = ApiServer.ParseAddress(Prefs.ApiAddress, out var bad);
        if (addr is null)
        {
            _api.Stop();
            SetStatus($"The API couldn't start: {bad} (Preferences → API).");
            WriteApiFile();
            return;
        }

        // Same port and address while running: leave the listener alone.
        if (_api.Running && _api.Port == Prefs.ApiPort && _api.Address.Equals(addr))
        {
            return;  //  tokens and events don't need a restart
        }

        // `Start` returns error text on failure and null on success.
        var err = _api.Start(Prefs.ApiPort, addr);
        if (err is not null)
        {
            SetStatus($"The API couldn't start: {err}.");
            WriteApiFile();
            return;
        }

        // The file records the port the server actually has, which is read back from `_api.Port`.
        WriteApiFile(_api.Port);
        // Only grants with a non-empty token hash are counted as avatars a program can reach.
        var named = Prefs.ApiGrants.Count(g => g.TokenHash.Length > 0);
        SetStatus($"The API is listening on {_api.Where} for {named} avatar(s){(_api.LocalOnly ? "." : ", other computers too (tokens travel unencrypted: a network you trust only).")}");
    }

    /// <summary>MC's API server, if one has been built this run.</summary>
    internal ApiServer? Api => _api;

    void WriteApiFile(int? port = null)
    {
        // Nothing to clear when no port is given and this run never wrote the file. For example,
        // Start on a port writes the file and sets the flag; a later disable rewrites it with no
        // port and clears the flag; a second disable does nothing.
        if (port is null && !_wroteApiFile)
        {
            return;
        }

        FenraLin.Api.ApiServer.WriteInfoFile(port, headless: false, address: _api?.Address);
        _wroteApiFile = port is not null;
    }

    CommandList? _windowCommands;

    /// <summary>
    /// Built on first use and cached for the rest of the window's life.
    /// </summary>
    CommandList WindowCommands => _windowCommands ??= BuildWindowCommands();

    CommandList BuildWindowCommands()
    {
        var commands = new CommandList();
        var list = new CommandScope { commands = commands, owner = this };

        list.Add("/swap", "Panels", "swap the two panels' avatars and folders (Ctrl+U)", list.SwapCommand);
        list.Add("/sort", "Panels", "sort the active panel by name, type or date (newest first)", list.SortCommand, "name, type or date");
        list.Add("/thumbnails", "Panels", "the active panel as pictures, or as a list (Ctrl+T)", c =>
        {
            // "on", "yes", "1" and "pictures" mean pictures; "off", "no", "0" and "list" mean
            // list; anything else, including nothing, is null.
            var on = c.Rest.Trim().ToLowerInvariant() switch
            {
                "on" or "yes" or "1" or "pictures" => (bool?)true,
                "off" or "no" or "0" or "list" => (bool?)false,
                _ => null,
            };
            // Null flips the view. Otherwise it toggles only when the view differs: "on" while
            // pictures are already showing does nothing.
            if ((on ?? !_active.ThumbView) != _active.ThumbView) ToggleThumbs(_active);
            return Task.FromResult<string?>(null);
        }, "[on or off]", "/thumbs");
        list.Add("/top", "Panels", "the active panel's top level (Ctrl+\\)", list.HomeCommand);
        // Alt+F1 or Alt+F2, whichever belongs to the active panel, so the key handler opens its
        // avatar picker.
        list.Add("/panel", "Panels", "pick the avatar (or another avatar's cache) for the active panel (Alt+F1, Alt+F2)", _ => Press(_active == _left ? Key.F1 : Key.F2, KeyModifiers.Alt));
        list.Add("/duplicates", "Panels", "find duplicates in the inventory (Ctrl+D)", c =>
        {
            var a = Cur;
            // Needs an online avatar with at least one root folder; otherwise it gives an
            // advisory, not a failure.
            return a is { Online: true, Model.Roots.Count: > 0 } ? RunSilently(ShowDuplicatesAsync) : I("Put an online avatar in this panel first (Ctrl+1).");
        }, "", "/dupes");
        list.Add("/pending", "Panels", "changes waiting to reach the grid", list.PendingCommand);
        list.Add("/history", "Panels", "the undo history (Ctrl+Z)", _ => Press(Key.Z, KeyModifiers.Control));
        list.Add("/resync", "Panels", "read the inventory again from the grid (Ctrl+R)", _ => Press(Key.R, KeyModifiers.Control), "", "/refresh");
        list.Add("/chat", "Windows", "the chat window (Ctrl+O)", _ => Press(Key.O, KeyModifiers.Control));
        list.Add("/messages", "Windows", "notices, offers and alerts (Ctrl+M)", _ => Press(Key.M, KeyModifiers.Control));
        list.Add("/where", "Windows", "where you are: region, parcel, position (Ctrl+I)", _ => Press(Key.I, KeyModifiers.Control));
        list.Add("/land", "Windows", "About Land for the parcel you're on (Ctrl+Shift+L)", _ => Press(Key.L, KeyModifiers.Control | KeyModifiers.Shift));
        list.Add("/music", "Windows", "the parcel music window (Ctrl+Shift+P)", _ => Press(Key.P, KeyModifiers.Control | KeyModifiers.Shift));
        list.Add("/search", "Windows", "search the grid for people, places and groups (Ctrl+F)", _ => Press(Key.F, KeyModifiers.Control), "[words]");
        list.Add("/avatars", "Windows", "the avatars logged in (Ctrl+Shift+A)", _ => Press(Key.A, KeyModifiers.Control | KeyModifiers.Shift));
        list.Add("/prefs", "Windows", "Preferences (Ctrl+,)", _ => Press(Key.OemComma, KeyModifiers.Control), "", "/preferences");
        list.Add("/set", "Windows", "a preference: alone, all of them with their values; with a name, that one; with a value, changes it (/set radar borders on, /set notifications quiet)", c => SetCommandAsync(c.Rest), "[name] [value]");
        list.Add("/keys", "Windows", "the keys and help (F1)", _ => Press(Key.F1, KeyModifiers.None));
        // World and inventory commands go into the same list between the Windows and FenraLin
        // groups; they take the list itself, not the scope.
        AddWorldCommands(commands);
        AddInventoryCommands(commands);

        list.Add("/login", "FenraLin", "log in: a saved login by (part of) its name, or the login window", c => LoginCommandAsync(c.Rest), "[name]");
        list.Add("/logout", "FenraLin", "log out the active panel's avatar, or one by name (asks first, as set in Preferences)", c => LogoutCommandAsync(c.Rest), "[name]");
        list.Add("/about", "FenraLin", "about FenraLin", list.AboutCommand);
        list.Add("/updates", "FenraLin", "check for a new version", list.UpdatesCommand);
        list.Add("/website", "FenraLin", "fenralin.example in your browser", list.WebsiteCommand);
        list.Add("/discord", "FenraLin", "FenraLin's Discord (help, ideas, news) in your browser", list.CommunityCommand);
        list.Add("/report", "FenraLin", "report a problem with FenraLin", list.ReportCommand);
        list.Add("/quit", "FenraLin", "close FenraLin (F10)", list.QuitCommand, "", "/exit");
        return commands;

        // Shows the text on the status line and returns null, so the command list treats it as a
        // success rather than an error.
        Task<string?> I(string? text)
        {
            if (text is not null)
            {
                SetStatus(text);
            }
            return Task.FromResult<string?>(null);                                //  an advisory, not a failure
        }

        // Raises a synthetic KeyDown on the active panel, so a command and its shortcut share one
        // handler.
        Task<string?> Press(Key key, KeyModifiers mods)
        {
            _active.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = mods });
            return Task.FromResult<string?>(null);
        }
    }

    async Task<string?> LoginCommandAsync(string rest)
    {
        rest = rest.Trim();
        // Alone, it opens the login window.
        if (rest.Length == 0)
        {
            await LoginAsync(null);
            return null;
        }

        // An exact same-avatar match wins. Only when there is none does a prefix match run, on the
        // saved name or on it with dots as spaces: "ann" matches both "ann.lee" and "annie.k",
        // which gives the several-match reply.
        var saved = _settings.SavedLogins.Where(u => OtherViewers.SameAvatar(u, rest)).ToList();
        if (saved.Count == 0)
        {
            saved = _settings.SavedLogins.Where(u => u.StartsWith(rest, StringComparison.OrdinalIgnoreCase) || u.Replace('.', ' ').StartsWith(rest, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        if (saved.Count == 1)
        {
            await LoginAsync(saved[0]);
            return null;
        }

        if (saved.Count == 0)
        {
            return $"No saved login for \"{rest}\". /login alone opens the login window.";
        }

        return $"Several saved logins match: {string.Join(", ", saved.OrderBy(u => u))}.";
    }

    async Task<string?> LogoutCommandAsync(string rest)
    {
        rest = rest.Trim();
        var online = _avatars.Where(a => a.Online).ToList();
        if (online.Count == 0)
        {
            return "No one is logged in.";
        }

        Avatar? av;
        if (rest.Length == 0)
        {
            // With no name: the active panel's avatar if it is online, else the only online
            // avatar, else nobody, which leads to the "Who?" reply.
            av = Cur is { Online: true } ? Cur : (online.Count == 1 ? online[0] : null);
        }
        else
        {
            // A name matches by same avatar, by display-name prefix or by account-name prefix; two
            // or more matches are listed instead of guessing.
            var matches = online.Where(a => OtherViewers.SameAvatar(a.Session.AvatarName, rest) || NameOf(a).StartsWith(rest, StringComparison.OrdinalIgnoreCase) || a.Session.AvatarName.StartsWith(rest, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count > 1)
            {
                return $"Several match: {string.Join(", ", matches.Select(NameOf))}.";
            }

            av = matches.FirstOrDefault();
            if (av is null)
            {
                return $"No one called \"{rest}\" is logged in.";
            }
        }

        if (av is null)
        {
            return $"Who? /logout Name: {string.Join(", ", online.Select(NameOf))} are logged in.";
        }

        // This logout asks first, as Preferences decide, unlike the program's logout.
        await LogoutAsync(av, confirm: true);
        return null;
    }

    async Task<string?> SetCommandAsync(string rest)
    {
        rest = rest.Trim();
        var av = Cur;
        // The agent id as text keys the per-avatar preferences; it is null with no avatar or with
        // a zero id.
        var agent = av is null || av.AgentId == UUID.Zero ? null : av.AgentId.ToString();   //  per-avatar ones
        if (rest.Length == 0)
        {
            await ShowSettingsAsync(av, agent);
            return null;
        }

        // `Find` returns the matching setting together with the remaining text as its value; on no
        // match, close names are offered instead.
        var found = PrefSettings.Find(rest);
        if (found is null)
        {
            var like = PrefSettings.Like(rest);
            return like.Count > 0 ? $"No preference called \"{rest}\". Did you mean {string.Join(", ", like.Select(s => s.Name))}?" : $"No preference called \"{rest}\". /set alone lists them.";
        }

        var (setting, value) = found.Value;
        if (setting.PerAvatar && (av is null || agent is null))
        {
            return $"\"{setting.Name}\" is each avatar's own: put an avatar in the active panel first.";
        }

        var who = setting.PerAvatar ? " for " + NameOf(av!) : "";
        // A name with no value only describes the setting and its current value.
        if (value.Length == 0)
        {
            return $"{setting.Name}{who}: {setting.Get(_settings, agent)}. It takes {setting.Takes}: {setting.Help}.";
        }

        var was = setting.Get(_settings, agent);
        // Null from `Parse` means the text isn't valid for this setting; the parsed text is then
        // compared with the current one as strings.
        var val = setting.Parse(value);
        if (val is null)
        {
            return $"\"{setting.Name}\" takes {setting.Takes}, not \"{value}\".";
        }

        if (val == was)
        {
            return $"{setting.Name}{who} is already {val}.";
        }

        // Stored, saved to disk, then applied; `ApplyPrefs` gets true only when the sort
        // preference changed.
        setting.Put(_settings, agent, val);
        _settings.Save();
        ApplyPrefs(setting.Name == "sort");
        // Turning "rlv" on for an online avatar adds a hint to log in again.
        var login = setting.Name == "rlv" && val == "on" && av is { Online: true } ? " Log in again so its HUDs and relays notice." : "";
        return $"{setting.Name}{who}: {val} (was {was}).{login}";
    }

    async Task ShowSettingsAsync(Avatar? av, string? agent)
    {
        var lines = new List<(string, string)>();
        // Settings are grouped by section, with a header row per group and a blank row between
        // groups.
        foreach (var group in FenraLin.Data.PrefSettings.All.GroupBy(s => s.Section))
        {
            if (lines.Count > 0)
            {
                lines.Add(("", ""));
            }

            lines.Add((group.Key, ""));
            foreach (var s in group)
            {
                // A per-avatar setting with no avatar in the panel shows a placeholder instead of
                // a value.
                var value = s.PerAvatar && agent is null ? "(an avatar's own: none in this panel)" : s.Get(_settings, agent);
                var who = s.PerAvatar && av is not null && agent is not null ? " (" + NameOf(av) + ")" : "";
                lines.Add((s.Name, $"{value}{who}   {s.Help}; {s.Takes}"));
            }
        }

        lines.Add(("", ""));
        lines.Add(("", "/set name value changes one (/set radar borders on); /set name tells about it. The API's settings are only in Preferences (/prefs)."));
        await new LinesDialog("Preferences /set changes", lines).ShowAsync(this);
        // Focus returns to the active panel once the modal dialog closes.
        _active.Focus();
    }

    async Task ShowCommandHelpAsync(string rest)
    {
        // Null when no avatar with chat is in the panel; the help then lists only the window's own
        // commands.
        var here = Cur?.Chat?.Commands;        //  what this avatar's chat understands
        if (rest.Trim().Length > 0)
        {
            // Only the first word is looked up, so "/help sort name" explains "sort".
            SetStatus(CommandList.HelpFor(rest.Trim().Split(' ')[0], here, WindowCommands) ?? "No command called " + rest.Trim() + ". /help lists them.");
            return;
        }

        var lines = new List<(string, string)>();
        // `BySubject` merges the chat's commands with the window's, grouped by subject.
        foreach (var (subject, commands) in CommandList.BySubject(here, WindowCommands))
        {
            if (lines.Count > 0)
            {
                lines.Add(("", ""));
            }

            lines.Add((subject, ""));
            foreach (var c in commands)
            {
                // Each row reads "usage: help (also aliases)", with the usage part and the aliases
                // part left out when they are empty.
                lines.Add((c.Name, (c.Usage.Length > 0 ? c.Usage + ": " : "") + c.Help + (c.Aliases.Length > 0 ? " (also " + string.Join(", ", c.Aliases) + ")" : "")));
            }
        }

        lines.Add(("", ""));
        if (here is null)
        {
            lines.Add(("", "Chat, people and places commands are listed here once an avatar is logged in."));
        }

        lines.Add(("", "Type them on the command line (/ in a panel). /help name tells more about one (/help sort); Tab finishes a command's name. The chat window is for chat: /me, /shout, /whisper, /5 and gesture triggers."));
        await new LinesDialog("Commands", lines).ShowAsync(this);
        _active.Focus();
    }
}
