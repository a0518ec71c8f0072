using LibreMetaverse;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;
using FenraLin.Model;

namespace FenraLin.UI;

/// <summary>
/// The Mind: the two panes, the bottom line (hotkey labels plus a status line under it), the keys,
/// and the talk between them. The Body is each Pane.
///
/// Several avatars can be logged in at once. Each keeps its own session, model,
/// operations queue and chat hub; <see cref="_active"/> decides which one the keys act on, and each
/// pane remembers who it was showing, so switching the front face moves the other pane to another
/// avatar rather than to the same folder twice.
/// </summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>The second pane — the copy/move/view target on the far side.</summary>
    private PaneControl Other => _active == _left ? _right : _left;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifier keys arriving on their own — the release that ends a LookAt or Sit hold.
        // The LookAt/Sit agent data offers no metadata, so the release is detected
        // this way rather than offered by the viewer.
        if (ModifierKeys.Contains(e.Key))
        {
            // Returning here keeps a lone Shift, Ctrl or Alt from closing the zoom or reaching the
            // command switch below, so a held chord is never mistaken for a command.
            ModifierChanged(e, true);
            return;
        }
        _quick.Hide();  // any key closes the zoom
        // The rubber wheel, on the same two pairs of keys Second Life's mouselook
        // zoom uses; outside mouselook, and without Talledor's own chord.
        if (Nc.ZoomStep(e) is { } zoom)
        {
            e.Handled = true;
            // The zoom key also produces a text event; without this flag the pane would treat that
            // character as a type-ahead jump.
            PaneControl.SuppressNextText = true;
            ZoomBy(zoom);
            return;
        }

        // A panel in the middle of something — the LSL editor, a notecard window being typed in, the
        // chat history's search box, and so on — keeps every key: the letters type,
        // the navigation keys move within it.
        // Nothing else, though: the pane commands don't fire from inside somebody else's editor.
        if (e.Source is TextBox)
            return;

        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var handled = true;
        switch (e.Key)
        {
            // Ctrl+Tab and Alt+Tab fall through to the default, so only a bare or Shift+Tab swaps
            // the active pane.
            case Key.Tab when !ctrl && !alt: ActivatePane(_active == _left ? _right : _left); break;
            case Key.X when alt: Close(); break;                               // Alt+X: leave Talledor
            case Key.U when ctrl: SwapPanes(); break;
            case Key.R when ctrl: _ = RefreshAsync(); break;
            // Ctrl+Shift cases sit above the plain Ctrl case for the same letter, because a switch
            // takes the first matching guard; reversing them would make the Shift chord
            // unreachable.
            case Key.A when ctrl && shift: _ = AvatarsAsync(); break;          // Ctrl+Shift+A
            case Key.S when ctrl && shift: _ = AddToSetAsync(); break;         // Ctrl+Shift+S
            case Key.N when ctrl && shift: _ = NicknameAsync(); break;         // Ctrl+Shift+N
            case Key.F when ctrl && shift: if (!_busy) _ = FilingAsync(); break;  // Ctrl+Shift+F
            case Key.F when ctrl: _ = GridSearchAsync(); break;
            case Key.T when ctrl: ToggleThumbs(_active); break;
            case Key.K when ctrl: CleanupAddAsync(); break;
            case Key.I when ctrl: ShowRegionAsync(); break;
            case Key.G when ctrl: GoToAsync(); break;
            case Key.O when ctrl: ShowChat(); break;
            case Key.H when ctrl: GoHomeAsync(); break;
            case Key.Z when ctrl: if (!_busy) UndoAsync(); break;
            case Key.M when ctrl: ShowMessagesAsync(); break;
            case Key.W when ctrl: if (!_busy) WearAsync(); break;
            case Key.D when ctrl: ShowDuplicatesAsync(); break;
            case Key.B when ctrl: BlockAsync(); break;
            case Key.L when ctrl && shift: AboutLand(); break;
            case Key.L when ctrl: LandmarkHereAsync(); break;
            case Key.P when ctrl && shift: ShowMusicWindow(); break;
            case Key.P when ctrl: ToggleMusic(); break;
            // TWIN's selection commands — numeric keypad plus and minus, and the asterisk grey key
            case Key.Add: PaneControl.SuppressNextText = true; _ = MarkPattern(mark: true); break;
            case Key.Subtract: PaneControl.SuppressNextText = true; _ = MarkPattern(mark: false); break;
            case Key.Multiply: PaneControl.SuppressNextText = true; _active.InvertMarks(); break;
            case Key.Escape when _active.InResults: _active.GoUp(); break;   // where a FIND result was cd'd to
            case Key.F3 when ctrl: if (_active.Current is { } info) ShowInfo(info); break;
            case Key.F4 when ctrl: EditAsync(); break;
            case Key.F6 when ctrl: if (!_busy) BulkRenameAsync(); break;
            // Function keys.
            case >= Key.F1 and <= Key.F10: FunctionKey((int)e.Key - (int)Key.F1 + 1, alt, shift); break;
            case Key.OemComma when ctrl: PreferencesAsync(); break;
            // Ctrl+]: the folder the other pane is in, brought into the active one. Same avatar: the
            // pane just goes there; different avatars: the active pane takes the other avatar's folder.
            case Key.OemCloseBrackets when ctrl:
                // Without a folder on the other side, for example while it shows results, Ctrl+]
                // does nothing.
                if (Other.CurrentFolder is not { } jf) break;
                // A null other avatar counts as the same one, so the pane navigates within its own
                // tree rather than being handed to nobody.
                if (SameAvatar || OtherAvatar == null) _active.Navigate(jf);
                else { PutPane(_active, OtherAvatar, jf.Id); Prune(); UpdateTitle(); UpdateStatus(); }
                break;
            default: handled = false; break;
        }
        // Only keys matched above are marked handled; everything else reaches the focused pane,
        // which does its own navigation and type-ahead.
        e.Handled = handled;
    }

    private void ToggleThumbs(PaneControl p)
    {
        _quick.Hide();
        // Thumbnails and the zoom overlay are not shown together, so the zoom is closed before the
        // view flips.
        p.ThumbView = !p.ThumbView;
        // NC 2.80 remembered this per-pane (ThumbLeft/ThumbRight); same here, and across restarts.
        if (p == _left) _settings.LeftThumbnails = p.ThumbView;
        else _settings.RightThumbnails = p.ThumbView;
        _settings.Save();
        SetStatus(p.ThumbView ? "Thumbnail view: arrows move, Enter opens, F3 views; pictures load as they come. Ctrl+T switches back." : "List view.");
    }

    /// <summary>The bottom function keys. TWIN's map (Keyboard+Menus.md): F2 Users, F3 View, F4 Edit,
    /// F5 Copy, F6 Ren&amp;Mov, F7 Make Dir, F8 Delete, F9 Menu bar, F10 Exit, Alt+F7 Find,
    /// Alt+F6 Make Link, Shift+F4 New Item. Talledor's own: F4 on a picture is "Edit in viewer",
    /// F1 is the cheat sheet, Alt+F1 and Alt+F2 the cache in the left or right pane.
    /// Manual: Configuration.html.</summary>
    private void FunctionKey(int key, bool alt, bool shift = false)
    {
        // While busy every function key except F10 is refused, so the program can still be closed
        // during a long operation.
        if (_busy && key != 10) { SetStatus("Busy, please wait…"); return; }   // TWIN: F10 stays (Help+Debug.md)
        if (alt)
        {
            switch (key)
            {
                case 1: ActivatePane(_left); OpenCache(); break;
                case 2: ActivatePane(_right); OpenCache(); break;
                case 6: LinkAsync(); break;                                 // the key TWIN gave Make Link
                case 7: ShowFind(); break;
                // Alt with any other function key is swallowed here and never falls through to the
                // plain meaning of that key.
                default: return;
            }
            return;
        }
        if (shift && key == 4) { NewItemAsync(); return; }                  // Shift+F4: the sorts of thing

        // A virtual row may claim the key first; when it does, the ordinary command must not also
        // run.
        if (VirtualKey(key))
            return;

        switch (key)
        {
            case 1: ShowHelp(); break;
            case 2: UserMenuAsync(); break;
            case 3: if (_active.Current is { } v) ViewAsync(v); break;
            case 4: EditKeyAsync(); break;                                  // the file, or the picture
            case 5: CopyAsync(); break;
            case 6: RenMovAsync(); break;
            case 7: MkdirAsync(); break;
            case 8: DeleteAsync(); break;
            case 9: OpenMenuBar(); break;
            case 10: Close(); break;
            default: return;
        }
    }

    private void ActivatePane(PaneControl p)
    {
        _active = p;
        _left.IsActive = p == _left;
        _right.IsActive = p == _right;
        // Focus is only moved when needed, so a pane that already holds it keeps its caret and
        // selection.
        if (!p.IsFocused) p.Focus();
        UpdateStatus();
    }

    private void SwapPanes()   // ^U
    {
        // Both panes must already be bound to an avatar; otherwise the swap is skipped entirely.
        if (_paneAvatar.GetValueOrDefault(_left) is not { } a || _paneAvatar.GetValueOrDefault(_right) is not { } b) return;
        // The other avatar's panes may be showing folders of their own — but never Search Results, a
        // flattened copy of whichever avatar the pane was testing: that goes, and takes the grid for
        // good (an avatar's result is a view of their own tree, no other's).
        var leftCwd = _left.InResults ? null : _left.CurrentFolder?.Id;
        var rightCwd = _right.InResults ? null : _right.CurrentFolder?.Id;
        // Each pane takes the other one's avatar together with that pane's folder, so a folder id
        // is never opened in the wrong avatar's tree. A null folder, as for search results, leaves
        // the new pane to choose its own place.
        PutPane(_left, b, rightCwd);
        PutPane(_right, a, leftCwd);
        UpdateTitle();
        UpdateStatus();
    }

    /// <summary>Grey plus, grey minus: ask for a * ? pattern and (un)tick what matches it — Total
    /// Commander's selection command (TWIN.md's menu runbook).</summary>
    private async Task MarkPattern(bool mark)
    {
        var pattern = await InputDialog.Ask(this, mark ? "Select" : "Unselect",
            "Names matching (* ? wildcards or /regex/):", "*");
        // Focus goes back before the empty check, so a cancelled prompt still returns the keys to
        // the pane.
        _active.Focus();                       // the prompt had keyboard focus while it was up
        if (string.IsNullOrWhiteSpace(pattern))
            return;
        // A malformed wildcard or regex raises ArgumentException; it is reported on the bottom
        // line instead of ending the handler.
        try { _active.MarkByPattern(pattern, mark); }
        catch (ArgumentException ex) { SetStatus("Bad pattern: " + ex.Message); }
    }


    /// <summary>Updates the bottom line — what happened, in plain English. Every
    /// message is also kept, with when it was said: the little window above the key bar is only that
    /// picture, and Ctrl+M Messages is the rest of the story.</summary>
    private void SetStatus(string text)
    {
        // An empty message is shown as a single space so the line keeps its height; it is never
        // added to the backlog.
        _message.Text = text.Length == 0 ? " " : text.ReplaceLineEndings(" ");
        if (text.Length == 0)
            return;

        // The same thought restated within a second and a half collapses into one entry — the bottom
        // line still shows it twice, so the record stays readable instead of filling with duplicates.
        static string Head(string s) => s.Length <= 12 ? s : s[..12];

        var now = DateTime.Now;
        // An entry is replaced, not added, when the text is identical at any distance in time, or
        // when within 1.5 seconds the previous entry was a progress line ending in an ellipsis or
        // shares its first 12 characters. "Copying 3 of 10…" then "Copying 4 of 10…" therefore
        // leave one entry.
        if (_messages.Count > 0 && _messages[^1] is { } last
            && (last.text == text || (now - last.when < TimeSpan.FromSeconds(1.5)
                                      && (last.text.EndsWith('…') || last.text.EndsWith("...") || Head(last.text) == Head(text)))))
            _messages[^1] = (now, text);
        else
        {
            _messages.Add((now, text));
            // The backlog is capped at 500 entries by dropping the oldest, one at a time.
            if (_messages.Count > 500)
                _messages.RemoveAt(0);
        }

        // An open Messages window is refreshed with each new entry; when none is open this does
        // nothing.
        _messagesWindow?.SetText(MessagesText(), $"the last {_messages.Count} messages");
    }

    private string MessagesText() => _messages.Count == 0
        ? "No messages yet."
        : string.Join("\n", _messages.Select(m => $"{m.when:HH:mm:ss}  {m.text}"));

    /// <summary>Ctrl+M Messages — the bottom line's backlog, in its own window until it is closed;
    /// the same one again comes to the front.</summary>
    private Task ShowMessagesAsync()
    {
        // Only one Messages window exists at a time; asking again brings the existing one forward.
        if (_messagesWindow is { } open)
        {
            open.Activate();
            return Task.CompletedTask;
        }

        var w = new TextViewWindow("Messages", "this session, newest at the bottom", MessagesText(),
                                   $"the last {_messages.Count} messages", false)
        { StartAtEnd = true };
        // Clearing the field on close lets the next Ctrl+M build a fresh window.
        w.Closed += (_, _) => { _messagesWindow = null; _active.Focus(); };
        _messagesWindow = w;

        var scale = RenderScaling;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // Bounds and Width are in device-independent units while Position is in pixels, so the
        // centring offset is multiplied by the render scaling. Max(0, …) keeps a window larger
        // than the main one from starting above or left of it.
        w.Position = new((int)Position.X + (int)(Math.Max(0, Bounds.Width - w.Width) / 2 * scale),
                         (int)Position.Y + (int)(Math.Max(0, Bounds.Height - w.Height) / 2 * scale));
        w.Show();
        return Task.CompletedTask;
    }

    private void UpdateStatus()
    {
        UpdateKeyBar();
        _prompt.Text = Cur is { } name ? NameOf(name) + ">" : "MC>";
        if (_music is { } desk)   // the speakers follow the active pane's avatar
            desk.Active = Cur is { Online: true } a ? a.AgentId : UUID.Zero;
        if (Cur is not { } a0)
        {
            _status.Text = "FenraLin " + AppInfo.Version +
                           (AppInfo.BetaGrid ? " · BETA GRID (Aditi): logins go to Second Life's beta grid" : "");
            return;
        }
        var place = a0.Session?.CurrentParcel?.Name is { Length: > 0 } pn ? " · " + pn : "";
        var balance = a0.Session is { BalanceKnown: true } gb ? " · " + MoneyText.Format(gb.Balance) : "";
        // RLV @showloc=n / @showworldmap=n: the grid's answer is there, Talledor doesn't show it.
        var hidden = a0.Session?.Rlv.HidesLocation == true;
        var core = a0.Online
            ? $"Online as {a0.Session!.AvatarName}{balance} @ {(hidden ? "(location hidden by RLV)" : a0.Session!.RegionName + place)}{MusicStatus(a0, hidden)}"
            : a0.Source;
        if (a0.Inbox.Count > 0 && a0.Online) core += $" · Inbox {a0.Inbox.Count}";
        if (a0.Session?.Rlv is { Enabled: true } rlv) core += rlv.RuleCount > 0 ? $" · RLV ({rlv.RuleCount})" : " · RLV";
        if (a0.Chat is { } c && c.TotalUnread > 0) core += $" · {c.TotalUnread} unread (Ctrl+O)";
        if (a0.Chat is { } cg && cg.GroupUnread > 0) core += $" · groups {cg.GroupUnread}";
        var pending = a0.Queue.OpenCount;
        var pend = pending > 0 ? $" · {pending} pending" : "";
        // Reference comparison is used so the active avatar is left out of "also online" even if
        // another entry would compare equal.
        var others = _avatars.Where(a => !ReferenceEquals(a, a0) && a.Online).Select(NameOf).ToList();
        var also = others.Count > 0 ? " · also online: " + string.Join(", ", others) : "";
        var t = $"{(AppInfo.BetaGrid ? "BETA GRID · " : "")}{core}  │  {a0.Model.ItemCount:N0} items · {a0.Model.FolderCount:N0} folders{pend}{also}";
        _status.Text = t;            // +/− title separators dropped
    }

    // --- Info panel (F3) for what's selected ---

    /// <summary>The Information dialog for a row; a row standing for contents or a HUD gets its own
    /// details on the pane's avatar.</summary>
    private async Task ShowInfo(InvEntry e)
    {
        if (ContentsSpace.TagOf(e) is { } content && Cur is { } owner)
        {
            await ContentDetailsAsync(owner, content);
            return;
        }
        if (HudSpace.TagOf(e) is { } hud && Cur is { } wearer)
        {
            await HudDetailsAsync(wearer, hud);
            return;
        }
        if (CurModel == null)
            return;
        await new InfoDialog(CurModel, e).ShowAsync(this);
        _active.Focus();
    }

    /// <summary>F3: a picture, an animation, a gesture, a notecard or a script opens in its viewer;
    /// everything else gets the Information dialog.</summary>
    private async Task ViewAsync(InvEntry e)
    {
        if (CurModel == null)
            return;
        if (e.IsVirtual)
        {
            await OpenVirtualAsync(e);
            return;
        }
        // A link is resolved to the item it points at, so the viewer and the checks below see the
        // real type and asset. A dangling link is shown as itself.
        if (e is InvItem li && li.IsLink && CurModel.Items.TryGetValue(li.AssetId, out var full))
            e = full;
        if (e is InvItem { IsPicture: true } item)
        {
            // A picture the queue is still bringing in falls through to the Information dialog.
            if (CurQueue?.IsGhost(e.Id) != true)
            {
                if (RlvBlocksView("viewtexture", "Viewing textures")) return;
                await ViewTextureAsync(item);
                return;
            }
        }
        if (e is InvItem { Type: "animatn" } anim && Cur is { } cur)
        {
            if (CurQueue?.IsGhost(e.Id) != true)
            {
                OpenAnimation(cur, anim);          // watch it tried out — on the pane's avatar
                return;
            }
        }
        if (e is InvItem { Type: "gesture" } ges && Cur is { } g2)
        {
            if (CurQueue?.IsGhost(e.Id) != true)
            {
                await ShowGestureAsync(g2, ges.Id, ges.AssetId, ges.Name);   // animation previews on the pane's avatar
                return;
            }
        }
        // RLV restrictions are checked before any cached text is touched, so a blocked notecard or
        // script is not shown even from the cache.
        if (e is InvItem { Type: "notecard" } && RlvBlocksView("viewnote", "Reading notecards"))
            return;
        if (e is InvItem { Type: "lsltext" } && RlvBlocksView("viewscript", "Reading scripts"))
            return;
        // A notecard or an LSL script: F3 opens the text itself in the viewer; one the queue is still
        // bringing in gets the Information dialog.
        if (e is InvItem { Type: "notecard" or "lsltext" } card && !(CurQueue?.IsGhost(e.Id) ?? false))
        {
            // Pending edits win over the cache, so the viewer shows what the user typed, not an
            // older stored copy.
            var text = CurQueue?.PendingNotecardText(card.Id)          // an edit, already saved to Talledor's cache
                    ?? TextCache.Get(card.AssetId);                    // Talledor's copy sitting unopened
            var source = CurQueue?.PendingNotecardText(card.Id) != null ? "your edit, not yet saved to the grid" : "kept from an earlier read";
            // A cached plain text of a notecard with embedded items but no raw grid form is
            // dropped while online. The re-read then stores the raw form, and the embedded-items
            // list below can be offered.
            if (text != null && CurQueue?.PendingNotecardText(card.Id) == null
                && TextCache.HasEmbeddedItems(card.AssetId) && TextCache.Raw(card.AssetId) == null
                && CurSession?.Online == true)
                text = null;                    // the grid's own form of it, with the list of what's inside
            if (text == null)
            {
                if (CurSession is not { Online: true })
                {
                    await MessageDialog.Show(this, card.Name, "Log in (F2) to read this. Anything you've opened once stays readable offline.");
                    _active.Focus();
                    return;
                }
                SetStatus($"Reading \"{card.Name}\" from the grid…");
                // Both the body and the grid's raw form come back; the raw form is stored with the
                // text so the embedded items can be parsed later, even offline.
                var (body, problem, _, linden) = await CurSession.ReadTextAsync(card);
                if (body == null)
                {
                    SetStatus($"Couldn't read \"{card.Name}\": {problem}.");
                    await MessageDialog.Show(this, "Couldn't read it", problem!);
                    _active.Focus();
                    return;
                }
                text = body;                                       // read this session — and kept for next time
                TextCache.Put(card.AssetId, text, linden);
                source = "read from the grid";
                SetStatus($"Read \"{card.Name}\".");
            }
            // A null reason allows saving to a file; anything else is the explanation shown in its
            // place.
            var saveWhy = card.Type == "lsltext"
                ? (card.CanModify ? null : "Only scripts you may modify can be saved as a file.")
                : (card.CreatorId == CurModel.AgentId ? null
                   : "Only notecards you created can be saved as a file (Second Life's rules for viewers).");
            var viewer = new TextViewWindow(card.Name, CurModel.PathOf(card), text, source, card.Type == "lsltext",
                                            () => ShowInfo(card), saveWhy);
            // The take-items button only appears when the raw grid form is cached and parses with
            // at least one embedded item.
            if (card.Type == "notecard" && TextCache.Raw(card.AssetId) is { } cached
                && LindenNotecard.Parse(cached) is { Items.Count: > 0 } embedded && Cur is { } miner)
                viewer.ShowItems(embedded.Items.Count, () => TakeEmbeddedAsync(viewer, miner, card, embedded));
            await viewer.ShowDialog(this);
            _active.Focus();
            return;
        }
        await ShowInfo(e);
    }
}
