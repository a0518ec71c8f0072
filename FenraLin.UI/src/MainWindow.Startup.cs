using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;
using FenraLin.Media;
using FenraLin.Api;

namespace FenraLin.UI;

/// <summary>The one window: two panes, the F-key bar, a status line.</summary>
public sealed partial class MainWindow : Window, Hosting.IAvatarHosts, IMusicDesk
{
    /// <summary>Points every chrome element (the <c>Nc.*</c> brushes) at the selected theme and repaints;
    /// does nothing while the theme is unchanged.</summary>
    private void ApplyTheme()
    {
        if (_appliedTheme == Prefs.Theme) return;
        // The first call only records the theme and paints with the brushes already in place; only
        // later changes call Apply and reopen the chat windows.
        bool first = _appliedTheme == null;
        if (!first)
            ColorTheme.Find(Prefs.Theme).Apply();
        _appliedTheme = Prefs.Theme;
        Background = Nc.Screen;
        _menu.Background = Nc.CursorBack;
        _menu.Foreground = Nc.CursorText;
        foreach (var item in _menu.Items.OfType<MenuItem>())
            item.Foreground = Nc.CursorText;
        _status.Foreground = Nc.StatusText;
        _message.Foreground = Nc.StatusText;
        StyleCommandLine();
        foreach (var pane in new Control[] { _left, _right, _keys })
            pane.InvalidateVisual();
        // Chat windows are reopened rather than repainted, so they come back in the new theme on
        // the conversation they were showing.
        if (!first)
            ReopenChatWindows();
    }

    /// <summary>Re-measures the display font onto the panes, the menu, the F-key bar and the command
    /// line; called at start-up and again when the Look page applies a new size.</summary>
    private void ApplyFont()
    {
        double size = Prefs.ShownFontSize();
        // Compared trimmed, so stray spaces in the preference don't count as a different font.
        bool fontChanged = Prefs.Font.Trim() != Nc.FontName;
        // Nothing happens unless the size or the font really differs, which makes repeated calls
        // cheap.
        if (size == Nc.FontSize && !fontChanged) return;
        Nc.FontSize = size;
        Nc.UseFont(Prefs.Font);
        foreach (var t in new TemplatedControl[] { _menu, _cmd })
        {
            t.FontFamily = Nc.MonoFamily;
            t.FontSize = Nc.FontSize;
        }
        foreach (var t in new TextBlock[] { _status, _message, _prompt })
        {
            t.FontFamily = Nc.MonoFamily;
            t.FontSize = Nc.FontSize;
        }
        foreach (var c in new CellCanvas[] { _left, _right, _keys })
            c.Remeasure();
        // A new font reopens the chat windows; a size change alone only resizes them in place.
        if (fontChanged)
            ReopenChatWindows();
        else
            foreach (var a in _avatars)
                if (a.Chat?.Window is ChatWindow chat)
                    chat.ApplyFontSize();
    }

    // --- text size (View → Larger/Smaller text) ---

    /// <summary>Bumps <see cref="Preferences.FontZoom"/> by <paramref name="step"/> pt (0 resets it to
    /// Preferences’ size), remeasures everything, saves, and says what you get. The shown size stays
    /// between 9 and 32 pt.</summary>
    private void ZoomBy(int step)
    {
        double before = Prefs.ShownFontSize();
        // The zoom is stored as an offset from the Preferences size, so the clamp applies to the
        // shown size. With a 12 pt preference at 31 pt shown, +2 clamps to 32 and stores 20; a
        // further +2 leaves it at 32.
        Prefs.FontZoom = step == 0
            ? 0
            : Math.Clamp(before + step, 9, 32) - Prefs.FontSize;
        double shown = Prefs.ShownFontSize();
        // Saves and remeasures only when the size moved, so pressing at the limit costs nothing
        // and gets the "as far as it goes" note.
        if (shown != before)
        {
            _settings.Save();
            ApplyFont();
        }
        SetStatus(Prefs.FontZoom == 0
            ? $"Text at {shown:0} pt, the size in Preferences."
            : $"Text at {shown:0} pt (Ctrl+0: {Prefs.FontSize:0} pt, the size in Preferences)."
              + (shown == before && step != 0 ? " That's as far as it goes." : ""));
    }

    /// <summary>Close and reopen every open chat window, each on the conversation it was showing.</summary>
    private void ReopenChatWindows()
    {
        // Activate runs only if at least one chat window was reopened, so this window gets the
        // focus back from it.
        bool raise = false;
        foreach (var a in _avatars)
            if (a.Chat != null && a.Chat.Window is ChatWindow chat)
            {
                // Read before Close, because the conversation shown is lost once the window is
                // gone.
                var showing = chat.Showing;
                chat.Close();
                a.Chat.Show(showing);
                raise = true;
            }
        if (raise) Activate();
    }

    // --- preview & wear fetch through whichever avatar has a session ---

    private async Task<byte[]?> FetchPreviewAsync(LibreMetaverse.UUID asset, CancellationToken ct)
        => CurSession?.Rlv.Has("viewtexture") == true
            ? null : await FetchTextureAsync(asset, ct); // no previews while RLV forbids viewing textures

    private async Task<byte[]?> FetchTextureAsync(LibreMetaverse.UUID asset, CancellationToken ct)
    {
        var cached = TextureCache.Get(asset);
        // Prefers the current session when it is online, otherwise any avatar that is online. A
        // cached texture, or having no live session, returns without a download.
        var live = CurSession is { Online: true } s ? s : _avatars.FirstOrDefault(a => a.Online)?.Session;
        if (cached != null || live == null) return cached;
        var (data, _) = await live.DownloadTextureAsync(asset, ct);
        // Only successful downloads are cached, so a failed one is tried again next time.
        if (data != null) TextureCache.Put(asset, data);
        return data;
    }

    // --- preferences (the cog in the menu bar) ---

    private async Task PreferencesAsync()
    {
        // Copied before the dialog saves, so the comparison afterwards can find avatars that got
        // RLV only now.
        var rlvBefore = Prefs.RlvAvatars.ToHashSet(); // to tell which logins the save actually changed
        var sortBefore = Prefs.DefaultSort;
        var dlg = new PreferencesDialog(_settings, () => _api?.Recent() ?? new());
        if (!await dlg.ShowAsync(this)) { _active.Focus(); return; }
        dlg.Apply();
        ApplyPrefs(resort: Prefs.DefaultSort != sortBefore);
        _active.Focus();
        if (dlg.Problem is { } problem) { SetStatus(problem); return; }
        // ApplyApi has just said why the API couldn't start; "saved" must not hide that.
        if (Prefs.ApiEnabled && _api is not { Running: true }) return;
        // Only online avatars are named, because the others will pick up the setting when they log
        // in.
        var newlyOnline = _avatars.Where(a =>
            a.Online && Prefs.RlvAvatars.Contains(a.AgentId.ToString()) && !rlvBefore.Contains(a.AgentId.ToString())).Select(NameOf).ToList();
        SetStatus(newlyOnline.Count > 0
            ? $"Preferences saved. RLV is on for {string.Join(" and ", newlyOnline)}: log in again so HUDs and relays notice."
            : "Preferences saved.");
    }

    // --- open caches ---

    /// <summary>Whether an update left avatars to log back in (the resume file lists them); an unreadable
    /// file counts as none.</summary>
    private static bool UpdateLogsBackIn()
    {
        try
        {
            // An empty Avatars array counts as nothing to log back in.
            return File.Exists(Updates.ResumeFile) &&
                JsonNode.Parse(File.ReadAllText(Updates.ResumeFile))?["Avatars"] is JsonArray a && a.Count > 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    private async Task StartupAsync()
    {
        Updates.SayUp();
        Updates.CleanUp();
        // The first clean-up runs at once; these two delayed passes catch update files that only
        // appear later in the session.
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => Updates.CleanUp());   // updates can land late
        _ = Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ => Updates.CleanUp());
        HookSelfUpdate();
        // Waits 15 seconds before asking for updates, then rechecks the setting, so a change made
        // in the meantime is honoured. Any dialog goes through the UI thread because this
        // continuation runs on the thread pool.
        _ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ =>
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => CheckUpdatesAsync(manual: false)));
        var caches = ViewerCache.Find(_settings.ExtraCacheDirs);
        // The avatar of the last opened cache, used when no left avatar is saved and as the second
        // choice in the pane pick below.
        var willBothBeOnline = ViewerCache.FromPath(_settings.LastCachePath)?.AgentId;
        var leftAgent = ParseAgent(_settings.LeftAvatar) ?? willBothBeOnline;
        var rightAgent = ParseAgent(_settings.RightAvatar);
        // Left pane preference: saved left avatar → the last opened cache's avatar → newest avatar.
        var pick = CacheFor(leftAgent) ?? CacheFor(willBothBeOnline) ?? caches.FirstOrDefault(c => !c.IsLibrary);
        if (pick == null)
        {
            SetStatus("No inventory cache found yet. F2 to log in, or Alt+F1 to browse for a viewer cache.");
            return;
        }
        // Passing null puts the first avatar on both panes; if it can't be loaded the right avatar
        // is never tried.
        if (!await LoadFirstAsync(CachesOf(pick.AgentId), null)) return;
        // A second avatar only opens when it differs from the first and has a cache; the left pane
        // is made active again afterwards.
        if (rightAgent is { } right && right != pick.AgentId && CachesOf(right).Any())
        {
            await LoadFirstAsync(CachesOf(right), _right);
            ActivatePane(_left);
        }

        CacheFile? CacheFor(LibreMetaverse.UUID? agent) => agent is { } id ? CachesOf(id).FirstOrDefault() : null;

        IEnumerable<CacheFile> CachesOf(LibreMetaverse.UUID agent) =>
            caches.Where(c => c.AgentId == agent && !c.IsLibrary);
    }

    /// <summary>Loads the first of <paramref name="candidates"/> that reads into <paramref name="into"/>
    /// (both panes when null), and tells which ones couldn't be read.</summary>
    private async Task<bool> LoadFirstAsync(IEnumerable<CacheFile> candidates, PaneControl? into)
    {
        var failed = new List<string>();
        foreach (var cache in candidates)
        {
            var error = await LoadCacheAsync(cache, into, quiet: true);
            if (error == null)
            {
                if (failed.Count > 0) SetStatus($"Loaded the {cache.Viewer} cache instead; couldn't read: {string.Join("; ", failed)}.");
                return true;
            }
            failed.Add(cache.Viewer + " (" + error + ")");
        }
        if (failed.Count > 0)
            await MessageDialog.Show(this, "Couldn't read the cache", "None of this avatar's caches could be read:\n\n" + string.Join("\n", failed));
        return false;
    }

    private async Task<string?> LoadCacheAsync(CacheFile cache, PaneControl? into, bool quiet = false)
    {
        var existing = _avatars.FirstOrDefault(a => a.AgentId == cache.AgentId);
        // An avatar that is online, or already loaded from this same file, is shown as it is,
        // which keeps a live model from being replaced by an offline cache.
        if (existing != null && (existing.Online || existing.Cache?.Path == cache.Path))
        {
            ShowAvatar(into, existing);
            SetStatus($"Showing {NameOf(existing)}{(existing.Online ? " (online)" : "")}.");
            return null;
        }
        // The cursor and the busy flag are reset in finally, so a failed load can't leave the
        // window stuck busy.
        _busy = true;
        SetStatus($"Loading {Path.GetFileName(cache.Path)} …");
        Cursor = new Cursor(StandardCursorType.Wait);
        try
        {
            var sw = Stopwatch.StartNew();
            var model = await Task.Run(() =>
            {
                var m = ViewerCache.Load(cache, true);
                // Compact the large object heap the load left behind, off the UI thread
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                return m;
            });
            _settings.LastCachePath = cache.Path;
            _settings.Save();
            var av = AddOrReplace(model);
            av.Cache = cache;
            var when = cache.Viewer == "FenraLin" ? "last synced" : "last logout";
            av.Source = $"Offline · {cache.Viewer} cache from {cache.Saved:ddd MMM d HH:mm} ({when})";
            ShowAvatar(into, av);
            RefreshAvatar(av);
            var queued = av.Queue.OpenCount > 0 ? $" {av.Queue.OpenCount} change(s) waiting for your next login." : "";
            SetStatus($"Loaded {model.ItemCount:N0} items in {model.FolderCount:N0} folders in {sw.Elapsed.TotalSeconds:0.0}s.{queued}");
        }
        catch (Exception ex)
        {
            // When quiet, the error goes back to the caller without a dialog, so LoadFirstAsync
            // can try the next cache and report every failure at once.
            if (quiet) return ex.Message;
            await MessageDialog.Show(this, "Couldn't read the cache", cache.Path + "\n\n" + ex.Message);
            return ex.Message;
        }
        finally
        {
            Cursor = Cursor.Default;
            _busy = false;
        }
        return null;
    }

    /// <summary>Registers <paramref name="model"/> under its avatar: an avatar already loaded takes the new
    /// model, otherwise a new one is added.</summary>
    private Avatar AddOrReplace(InventoryModel model)
    {
        var existing = _avatars.FirstOrDefault(a => a.AgentId == model.AgentId);
        if (existing != null)
        {
            // Replace is skipped when the model is the same object, so a reload of the same model
            // does nothing.
            if (!ReferenceEquals(existing.Model, model)) existing.Replace(model);
            return existing;
        }
        var av = new Avatar(model);
        // The handler can fire off the UI thread, so the refresh is posted to it.
        var self = av;
        av.Queue.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => RefreshAvatar(self));
        _avatars.Add(av);
        return av;
    }

    /// <summary>Shows <paramref name="av"/> on pane <paramref name="into"/>, or on both panes when it is null,
    /// and forgets the cache picture of any avatar no longer on a pane.</summary>
    private void ShowAvatar(PaneControl? into, Avatar av)
    {
        var targets = into == null ? new[] { _left, _right } : new[] { into };
        foreach (var p in targets)
        {
            var wasOn = _paneAvatar.GetValueOrDefault(p);
            // A pane is reset only when its avatar or model changed, so a pane already showing
            // this model keeps its place.
            if (!ReferenceEquals(wasOn, av) || !ReferenceEquals(p.Model, av.Model))
            {
                _paneAvatar[p] = av;
                p.Queue = av.Queue;
                p.SetModel(av.Model);
                // When one avatar fills both panes, the right one is sent back to its root.
                if (into == null && ReferenceEquals(p, _right)) p.Navigate(null);
            }
        }
        Prune();
        UpdateTitle();
        UpdateStatus();
    }

    /// <summary>Shows <paramref name="av"/> on pane <paramref name="p"/> at <paramref name="folder"/>; the root when it is null.</summary>
    private void PutPane(PaneControl p, Avatar av, LibreMetaverse.UUID? folder = null)
    {
        _paneAvatar[p] = av;
        p.Queue = av.Queue;
        p.SetModel(av.Model, folder);
        if (folder == null) p.Navigate(null);
    }

    /// <summary>Debounces name arrivals, then renames each avatar's people folders and refreshes the avatars
    /// whose folders changed.</summary>
    private void OnNamesChanged()
    {
        // Calls that arrive within 400 ms share one rename pass; the flag is cleared before the
        // pass so names arriving during it schedule another.
        if (_renamePending) return;
        _renamePending = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            await Task.Delay(400);
            _renamePending = false;
            foreach (var a in _avatars)
            {
                var renamed = false;
                foreach (var f in new[] { a.Friends.Folder, a.Groups.Folder, a.Blocked.Folder, a.GridSearch.Folder, a.Inbox.Folder })
                    renamed |= People.Rename(f);
                if (renamed) RefreshAvatar(a);
            }
        });
    }

    /// <summary>Updates the views derived from <paramref name="av"/> and the panes that show it, then the
    /// title and the status line.</summary>
    private void RefreshAvatar(Avatar av)
    {
        av.Wearing.Set(av.Model, av.Session);
        av.Cleanup.Set(av.Model, av.Online);
        if (av.NearFollow != null || !av.Online) av.Nearby.Set(av.Session);
        foreach (var p in new[] { _left, _right })
        {
            if (!ReferenceEquals(_paneAvatar.GetValueOrDefault(p), av)) continue;
            // Inventory is hidden only while the avatar is online and its RLV rules say so.
            p.HideInventory = av.Session is { Online: true } s && s.Rlv?.HidesInventory == true;
            if (ReferenceEquals(p.Model, av.Model))
                p.Refresh(av.Model);
            else
            {
                // A pane showing search results goes back to the root, because those results don't
                // belong to the new model.
                var folder = p.InResults ? null : p.CurrentFolder?.Id;
                p.Queue = av.Queue;
                p.SetModel(av.Model, folder); // keeps you where you were if it's still there
            }
        }
        UpdateTitle();
        UpdateStatus();
    }

    /// <summary>Forgets cache pictures of offline avatars no pane shows anymore.</summary>
    private void Prune() => _avatars.RemoveAll(a => !a.Online && !_paneAvatar.ContainsValue(a));

    private void UpdateTitle()
    {
        var l = _paneAvatar.GetValueOrDefault(_left);
        var r = _paneAvatar.GetValueOrDefault(_right);
        // Both panes showing the same avatar count as one, so the pane owner labels stay blank.
        bool both = l != null && r != null && !ReferenceEquals(l, r);
        _left.Owner = both ? NameOf(l!) : "";
        _right.Owner = both ? NameOf(r!) : "";
        var who = both ? NameOf(l!) + "  ◄►  " + NameOf(r!) : l != null ? NameOf(l) : r != null ? NameOf(r) : "";
        var build = AppInfo.BetaGrid ? $"FenraLin {AppInfo.Version} (beta grid)" : $"FenraLin {AppInfo.Version}";
        Title = who.Length > 0 ? build + " · " + who : build;
        // Remember which avatars are up so the next start opens the same ones.
        string left = l?.AgentId.ToString() ?? "";
        string right = r?.AgentId.ToString() ?? "";
        // Saves only when the pair changed, because this runs on every refresh.
        if (left != _settings.LeftAvatar || right != _settings.RightAvatar)
        {
            _settings.LeftAvatar = left;
            _settings.RightAvatar = right;
            _settings.Save();
        }
    }

    // --- names ---

    private string NameOf(Avatar a) => a.Online && a.Session.AvatarName.Length > 0 ? a.Session.AvatarName : AvatarName(a.Model);

    private string AvatarName(InventoryModel m) =>
        _settings.AvatarNames.GetValueOrDefault(m.AgentId.ToString(), m.AgentId.ToString());

    private async Task NameUnknownAvatarsAsync(SlSession session)
    {
        // The scan of the cache folders runs off the UI thread; avatars loaded only from extra
        // paths are added to the list too.
        var ids = await Task.Run(() => ViewerCache.Find(_settings.ExtraCacheDirs)
            .Where(c => !c.IsLibrary).Select(c => c.AgentId)
            .Concat(_avatars.Select(a => a.AgentId)).Distinct().ToList()); // every cache on this machine, off the UI thread
        bool any = false;
        // Only unnamed avatars are looked up. A failed or empty lookup is skipped and tried again
        // at the next login.
        foreach (var id in ids.Where(i => !_settings.AvatarNames.ContainsKey(i.ToString())))
        {
            try
            {
                var name = await session.NameAsync(id);
                if (name is { Length: > 0 })
                {
                    _settings.AvatarNames[id.ToString()] = name;
                    any = true;
                }
            }
            catch (Exception) { /* no name to be had; the avatar still appears, just unnamed */ }
        }
        if (!any) return;
        _settings.Save();
        foreach (var a in _avatars) RefreshAvatar(a);
    }

    // --- RLV ---

    /// <summary>The tooltip for an entry that holds RLV rules: up to 25 of them, each with what it does.</summary>
    private static string? RlvTip(InvEntry e)
    {
        var source = RlvSpace.SourceOf(e);
        if (source == null || source.Rules.Count == 0) return null;
        // The command is looked up by the part before the first colon. More than 25 rules end in a
        // count line.
        var lines = source.Rules.Take(25).Select(rule =>
            RlvCommands.Find(rule.Split(':')[0]) is { } command ? "  " + rule + ": " + command.About : "  " + rule).ToList();
        if (source.Rules.Count > 25) lines.Add($"  … and {source.Rules.Count - 25} more");
        return (source.Name.Length > 0 ? source.Name : "It") + " holds:\n" + string.Join("\n", lines);
    }

    // --- command line ---

    private Control BuildCommandLine()
    {
        _cmd.FontFamily = _prompt.FontFamily = Nc.MonoFamily;
        _cmd.FontSize = _prompt.FontSize = Nc.FontSize;
        _cmd.PlaceholderText = "/ starts a command: /help lists them, Tab finishes a name";
        StyleCommandLine();
        _cmd.KeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    string typed = (_cmd.Text ?? "").Trim();
                    _cmd.Text = "";
                    _active.Focus();
                    if (typed.Length > 0) await RunCommandLineAsync(typed);
                    break;
                // Tab stays on the line only when something was completed; otherwise it acts like
                // Esc.
                case Key.Tab when CompleteCommandLine():
                    e.Handled = true;
                    break;
                case Key.Tab: // nothing to finish: leave the line as Esc does
                case Key.Escape:
                    e.Handled = true;
                    _cmd.Text = "";
                    _active.Focus();
                    break;
                case Key.Up when _cmdHistory.Count > 0:
                    e.Handled = true;
                    // The history index runs from 0 to Count, and Count means the empty new line.
                    // Up stops at the oldest entry and Down past the newest clears the line.
                    _cmdAt = Math.Max(0, _cmdAt - 1);
                    _cmd.Text = _cmdHistory[_cmdAt];
                    _cmd.CaretIndex = _cmd.Text.Length;
                    break;
                case Key.Down when _cmdHistory.Count > 0:
                    e.Handled = true;
                    _cmdAt = Math.Min(_cmdHistory.Count, _cmdAt + 1);
                    _cmd.Text = _cmdAt < _cmdHistory.Count ? _cmdHistory[_cmdAt] : "";
                    _cmd.CaretIndex = _cmd.Text.Length;
                    break;
            }
        };
        var bar = new DockPanel();
        DockPanel.SetDock(_prompt, Dock.Left);
        bar.Children.Add(_prompt);
        bar.Children.Add(_cmd);
        return bar;
    }

    /// <summary>Colours the command line from the theme, also where the Fluent theme would swap in its own
    /// brushes on focus and hover.</summary>
    private void StyleCommandLine()
    {
        _prompt.Foreground = Nc.StatusText;
        _cmd.Background = Nc.Screen;
        _cmd.Foreground = Nc.Folder;
        // Without these overrides the Fluent theme would show its own colours on focus and hover,
        // whatever the theme.
        _cmd.Resources["TextControlBackgroundFocused"] = Nc.Screen;
        _cmd.Resources["TextControlBackgroundPointerOver"] = Nc.Screen;
        _cmd.Resources["TextControlForegroundFocused"] = Nc.Folder;
        _cmd.Resources["TextControlForegroundPointerOver"] = Nc.Folder;
        _cmd.Resources["TextControlBorderBrushFocused"] = Nc.Screen;
    }

    /// <summary>Moves the focus to the command line with <paramref name="typed"/> already in it.</summary>
    private void StartCommandLine(string typed)
    {
        _cmd.Text = typed;
        _cmd.Focus();
        _cmd.CaretIndex = typed.Length;
        // Starts browsing from the empty new line, so the first Up gives the latest command.
        _cmdAt = _cmdHistory.Count;
    }

    /// <summary>Runs a /command: help, then the window's own commands, then the active avatar's chat commands.</summary>
    private async Task RunCommandLineAsync(string text)
    {
        // Remove and then Add moves a repeated command to the end, so the history keeps no
        // duplicates.
        _cmdHistory.Remove(text);
        _cmdHistory.Add(text);
        _cmdAt = _cmdHistory.Count;
        // Text without a slash still goes into the history, so it can be recalled and corrected.
        if (!text.StartsWith('/'))
        {
            SetStatus("The command line takes /commands (/help lists them). To talk in local chat, Ctrl+O opens the chat window.");
            return;
        }
        int space = text.IndexOf(' ');
        // Only the verb is lower-cased; the arguments keep their case.
        string verb = (space < 0 ? text : text[..space]).ToLowerInvariant();
        string args = space >= 0 ? text[(space + 1)..].Trim() : "";
        if (verb is "/help" or "/?")
        {
            await ShowCommandHelpAsync(args);
            return;
        }
        // The window's own commands run even while logged out; chat commands need the active
        // pane's avatar online.
        if (WindowCommands.Find(verb)?.Run is { } run)
        {
            string? said = await run(new Hosting.CommandCall(Cur?.Chat?.Local, verb, args, text));
            if (said is { Length: > 0 }) SetStatus(said);
            return;
        }
        var av = Cur;
        if (av?.Chat is not { } chat || av.Session?.Online != true)
        {
            SetStatus("Log in first (F2): commands run as the active panel's avatar.");
            return;
        }
        string? reply = await chat.RunCommandAsync(chat.Local, text);
        // An empty reply echoes the command, so the status line always shows what ran.
        SetStatus(NameOf(av) + ": " + (reply is { Length: > 0 } ? reply : text));
    }
}
