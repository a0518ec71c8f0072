using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using UUID = LibreMetaverse.UUID;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    private readonly AppSettings _settings;
    private readonly Thumbnails _thumbs;
    private PaneControl _active;

    // ----- avatars ---------------------------------------------------------

    private readonly List<Avatar> _avatars;
    private readonly Dictionary<PaneControl, Avatar> _paneAvatar;
    private bool _busy;                       // disk or sim work in flight
    private readonly HashSet<SlSession> _endingOnPurpose;   // our own logouts
    private CommandList WindowCommands { get; }
    /// <summary>Whatever IM tab is on top, so the window's chat commands work over chat.</summary>
    private Avatar Cur => _active?.Tag switch { ChatWindow w => w.Avatar, Avatar a => a, _ => null };
    private bool SameAvatar => _paneAvatar[_active] == _paneAvatar[Other];
    private InventoryModel CurModel => Cur?.Model;
    private OpQueue CurQueue => Cur?.Queue;
    private SlSession CurSession => Cur?.Session;
    private Preferences Prefs => _settings.Preferences;

    private async Task CleanupOffAsync(Avatar av, List<CleanupTag> tags)
    {
        // Things still in inventory get the delete question *too*: trash, or keep. Things that
        // already left (binned, or queued to bin) have nothing to clean off - for those it's just taking
        // the tag off.
        var real = tags.Where(t => t.Real != null && t.Status.Length == 0).Select(t => t.Real).ToList();
        // Falls back to the list entry's own name when the real entry is gone.
        var label = tags.Count == 1 ? "\"" + (tags[0].Real?.Name ?? tags[0].Entry.Name) + "\"" : $"{tags.Count} things";
        var message = label + " on the cleanup list.\n\n"
                    + "Take off the list: the list forgets " + (tags.Count == 1 ? "it" : "them") + "; nothing in your inventory changes.";
        if (real.Count > 0)
            message += "\n\nMove to Trash: " + (real.Count == tags.Count
                           ? (tags.Count == 1 ? "it goes" : "they go")
                           : $"the {real.Count} still in your inventory go")
                       + " to Trash, as F8 does anywhere else, and off the list. Nothing is purged: Trash keeps them until you empty it.";

        var pick = await MessageDialog.Show(this, "Cleanup list", message,
            real.Count > 0 ? new[] { "Take off the list", "Move to Trash", "Cancel" }
                           : new[] { "Take off the list", "Cancel" });
        // Focus goes back to the pane whichever button was picked, so keys keep working after the
        // dialog.
        _active.Focus();
        var cleanup = CleanupList.For(av.AgentId);
        if (pick == "Take off the list")
        {
            // Removes every selected tag, including those still in inventory; "gone" is how many
            // the list actually dropped, which may be fewer than asked.
            var gone = cleanup.Remove(av.AgentId, tags.Select(t => UUID.Parse(t.Entry.Id)), notify: false);
            _active.Marked.Clear();
            SetStatus(gone == 1 ? label + " is off the cleanup list." : $"{gone} things are off the cleanup list.");
            return;
        }
        if (pick != "Move to Trash") return;
        // Only the entries that really reached Trash are taken off the list; anything that failed
        // to move stays tagged.
        var binned = await DeleteAsync(real, permanently: false);
        if (binned.Count > 0) cleanup.Remove(av.AgentId, binned.Select(e => e.Id), notify: false);
    }

    private string Describe(List<InvEntry> list)
    {
        // A single entry is quoted by name; more are counted as items and folders, e.g. 3 items
        // and 1 folder gives "3 item(s) and 1 folder(s)".
        if (list.Count == 1) return "\"" + DisplayName(list[0]) + "\"";
        int folders = list.Count(e => e.IsFolder);
        int items = list.Count - folders;
        return string.Join(" and ", new[] { items > 0 ? $"{items} item(s)" : null, folders > 0 ? $"{folders} folder(s)" : null }
            .Where(s => s != null));
    }

    // ----- queue -----------------------------------------------------------

    private async Task RunQueueAsync(IReadOnlyCollection<InvOp> only)
    {
        var av = Cur;
        if (av == null || !av.Online) return;
        _busy = true;
        try
        {
            var progress = new Progress<string>(SetStatus);
            var runner = new OpRunner(av.Session)
            {
                // Another of our avatars, while it's online, for changes that reach it.
                Peers = target =>
                {
                    // Only online avatars qualify; an offline target gets null and the runner has
                    // no session or model to reach it through.
                    var peer = _avatars.FirstOrDefault(a => a.AgentId == target && a.Online);
                    return peer == null ? null : (peer.Session, peer.Model);
                }
            };
            // What's about to run, to tell the short result apart from a full one.
            var running = (only != null ? only.ToList() : av.Queue.Ops.Where(o => o.Status == OpStatus.Pending).ToList());
            // The runner works off the UI thread; only the captured progress reporter touches the
            // bar, and it posts back to the window's context.
            var summary = await Task.Run(() => runner.RunAsync(av.Queue, av.Model, progress, only));
            // Every online avatar is refreshed and saved, not just this one, since a change may
            // have reached a peer's inventory.
            foreach (var a in _avatars.Where(a => a.Online).ToList()) { RefreshAvatar(a); await SaveLocalAsync(a); }
            // A single change that went through cleanly is named on the bar; anything else gets the summary.
            var quiet = summary.Done == 1 && summary.Conflicts == 0 && summary.Failed == 0 && summary.Notes?.Count == 0;
            // "running" is taken before the run, so a single pending change can still be named
            // even after the runner has rewritten its status.
            if (quiet && running is [var single]) SetStatus("Done: " + single.Describe() + (string.IsNullOrEmpty(single.Message) ? "" : " · " + single.Message));
            else SetStatus("Changes: " + summary);

            if (summary.Conflicts > 0)
            {
                // Cleared before the review dialog so applying from it can start a new run; the
                // finally clears it again either way.
                _busy = false;
                await ShowPendingAsync();
            }
        }
        catch (Exception ex) { SetStatus("Couldn't apply changes: " + ex.Message); }
        finally { _busy = false; }
    }

    private async Task UndoAsync()
    {
        var av = Cur;
        if (av == null || RlvBlocksView("showinv", "Your inventory")) return;
        // Only the last 1000 journal entries are offered; older changes can't be picked for undo
        // here.
        var recent = av.Queue.ReadJournal(1000);
        var done = av.Queue.UndoneIds(recent);
        var dialog = new UndoDialog(recent, done);
        if (!await dialog.ShowAsync(this)) { _active.Focus(); return; }
        _active.Focus();

        // Build the inverses; what can't be inverted is listed.
        var redo = new List<InvOp>();
        var skipped = new List<string>();
        foreach (var op in dialog.Selected)
        {
            // Each inverse is built against the model as it is now, so a later change can make an
            // op impossible to undo.
            var (undo, why) = Ops.Undo.Inverse(op, av.Model);
            if (undo != null) redo.Add(undo);
            else skipped.Add("• " + op.Describe() + ": " + why);
        }
        if (skipped.Count > 0)
            await MessageDialog.Show(this, "Some can't be undone",
                (redo.Count > 0 ? $"{redo.Count} change(s) will be undone. These can't be:\n\n"
                                : "These can't be undone:\n\n")
                + string.Join("\n", skipped.Take(20)) + (skipped.Count > 20 ? $"\n…and {skipped.Count - 20} more" : ""));
        _active.Focus();
        if (redo.Count > 0) await AddOpsAsync(redo);
    }

    private async Task ShowPendingAsync(string intro = null)
    {
        if (CurQueue == null || CurModel == null) return;
        var online = CurSession?.Online == true;
        // The preview checks pending changes against the live inventory only while online; offline
        // the dialog shows them unchecked.
        if (online) OpRunner.Preview(CurQueue, CurModel);
        var dialog = new PendingDialog(CurQueue, online, intro);
        await dialog.ShowAsync(this);
        _active.Focus();
        var selected = dialog.Selected;

        switch (dialog.Action)
        {
            case PendingAction.ApplyReady:   await RunQueueAsync(null); break;
            case PendingAction.Overwrite when selected.Count > 0:
                // Forced ops are set back to pending and saved before the run, so the override
                // survives if the run is interrupted.
                foreach (var op in selected) { op.Force = true; op.Status = OpStatus.Pending; }
                CurQueue.Save();
                await RunQueueAsync(selected);
                break;
            // Discard needs a confirmation and sends nothing to the grid; the changes just leave
            // the queue.
            case PendingAction.Discard when selected.Count > 0:
                if (await MessageDialog.Confirm(this, "Discard changes", $"Drop {selected.Count} queued change(s)? Nothing is sent."))
                {
                    CurQueue.Remove(selected);
                    SetStatus($"Discarded {selected.Count} change(s).");
                }
                break;
        }
    }

    // ----- login -----------------------------------------------------------

    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>Logs in, quick or otherwise, asking first if someone else is already logged in somewhere.</summary>
    private async Task LoginAsync(string quickUser)
    {
        LoginRequest req = default;
        var fromStore = false;
        // Checked before looking for other viewers, so a quick login of an avatar already online
        // here never prompts.
        if (quickUser != null && _avatars.Any(a => a.Online && OtherViewers.SameAvatar(a.Session.AvatarName, quickUser)))
        {
            SetStatus(quickUser + " is already logged in here.");
            return;
        }

        var others = Prefs.WarnOtherViewerSameAvatar ? OtherViewers.Find() : new List<OtherViewers.Running>();

        if (quickUser != null)
        {
            var saved = CredentialStore.Load(quickUser);
            if (saved != null)
            {
                var same = others.FirstOrDefault(o => o.Avatar != null && OtherViewers.SameAvatar(o.Avatar, quickUser));
                // Only a stored-password login asks here; the typed login instead shows running
                // viewers as a note in the dialog.
                if (same != null && !await MessageDialog.Confirm(this, "Already logged in elsewhere",
                        Capital(same.Viewer) + " is logged in as " + same.Avatar + ". Logging in here will log it out. Continue?"))
                    return;
                req = new LoginRequest(quickUser, saved, _settings.Start, Remember: true, TypedNewPassword: false);
                fromStore = true;
            }
        }

        if (!fromStore)
        {
            var pills = others.Count == 0
                ? null
                : "Running: " + string.Join(", ", others.Select(o => o.Avatar != null ? o.Viewer + " as " + o.Avatar : o.Viewer))
                  + ". Logging in an avatar that's online elsewhere logs that session out.";

            // A quick user with no stored password prefills the dialog; otherwise an offline
            // current avatar preselects its own saved login.
            if (quickUser != null) _settings.Username = quickUser;
            else if (Cur is { Online: false } offline
                && _settings.SavedLogins.FirstOrDefault(u => OtherViewers.SameAvatar(NameOf(offline), u)) is { } saved0)
                _settings.Username = saved0;    // the avatar you're standing on's own password

            var dialog = new LoginDialog(_settings, pills);
            if (!await dialog.ShowAsync(this) || dialog.Username.Length == 0)
            {
                _active.Focus();
                return;
            }
            if (dialog.Password.Length == 0)
            {
                SetStatus("No password entered.");
                _active.Focus();
                return;
            }

            req = new LoginRequest(dialog.Username, dialog.Password, dialog.Start, dialog.Remember, dialog.TypedNewPassword);
            // Checked again, since the name typed in the dialog may differ from the one the dialog
            // opened with.
            if (_avatars.Any(a => a.Online && OtherViewers.SameAvatar(a.Session.AvatarName, req.Username)))
            {
                SetStatus(req.Username + " is already logged in here.");
                return;
            }
        }

        var (av, reason) = await RunLoginAsync(req, interactive: true);
        // Offline changes are run or reviewed only when the new session ended up current and
        // actually has something queued.
        if (av == null || !av.Online || av != Cur || av.Queue.OpenCount == 0) return;
        if (!Prefs.ReviewOfflineChanges) await RunQueueAsync(null);
        else await ShowPendingAsync($"You have {av.Queue.OpenCount} change(s) from while you were offline. "
            + "They've been checked against your inventory as it is now:");
    }

    private void RememberPassword(LoginRequest r)
    {
        var list = _settings.SavedLogins;
        // The name is dropped first, case-insensitively, so it is listed at most once and only
        // re-added when remembered and stored.
        list.RemoveAll(u => string.Equals(u, r.Username, StringComparison.OrdinalIgnoreCase));
        // Logging in without Remember forgets any stored password, not only this one.
        if (!r.Remember) CredentialStore.Forget(r.Username);
        else if (r.TypedNewPassword && !CredentialStore.Save(r.Username, r.Password)) SetStatus("Logged in, but the system refused to store the password.");
        else list.Add(r.Username);
        _settings.Save();
    }

    /// <summary>After login: reuse this avatar if the pane knew it, else load its saved cache, else create one.</summary>
    private async Task<Avatar> SyncAfterLoginAsync(SlSession session)
    {
        var agent = session.AgentId;
        var av = _avatars.FirstOrDefault(a => a.AgentId == agent);

        if (av == null)
        {
            // Fall back to whatever is on disk: our own cache, another viewer's, or an empty model.
            InventoryModel loaded = null;
            CacheFile usedCache = null;
            // The first readable cache for this agent wins; unreadable ones are skipped silently,
            // and with none the model starts empty.
            foreach (var candidate in ViewerCache.Find(_settings.ExtraCacheDirs).Where(c => c.AvatarId == agent))
            {
                try { loaded = await Task.Run(() => ModelStore.Read(candidate.Folder, candidate.Core)); usedCache = candidate; break; }
                catch (Exception) { }
            }
            loaded ??= new InventoryModel { AgentId = agent };
            av = AddOrReplace(loaded);
            av.Cache = usedCache;
        }

        av.Session = session;
        // Published after the session is attached, so this avatar counts as online here.
        TellOnlineHere();
        av.Groups.Offline(false);                                      // until the first refresh lands
        WirePresence(av, session);
        _thumbs.RetryFailed();          // textures that failed while they were offline may load now
        // With no panes yet there is no current pane to reuse, so null is passed.
        ShowAvatar(_paneAvatar.Count == 0 ? null : _active, av);       // bring it up the panel it's meant for

        var progress = new Progress<string>(SetStatus);
        var t0 = System.Diagnostics.Stopwatch.StartNew();
        // The model is captured before the background sync; the sync is handed this instance even
        // if the avatar's model is later replaced.
        var model = av.Model;
        var report = await Task.Run(() => session.SyncAsync(model, progress));
        av.Source = "Online as " + session.AvatarName;
        RefreshAvatar(av);
        await SaveLocalAsync(av);
        SetStatus($"Synced {session.AvatarName} in {t0.Elapsed.TotalSeconds:0.0}s: {report}");

        // Contacts are synced in the background.
        new ContactSync(session, model, SetStatus).StartAsync();
        // Group and offline-message fetches are best effort; a failure leaves login completed.
        try
        {
            av.Groups.SetGroups(await session.LearnGroupsAsync(), true);     // show them, even while there are none
            RefreshAvatar(av);
        }
        catch (Exception) { }
        // Whatever the sim stored while we were offline.
        try { await session.FetchOfflineMessagesAsync(); }
        catch (Exception) { }
        await NameUnknownAvatarsAsync(session);
        return av;
    }

    // ----- refresh ---------------------------------------------------------

    private async Task RefreshAsync()
    {
        var folder = _active.CurrentFolder;
        // Virtual folders are never synced; only Groups is refetched, and only while its owner is
        // online.
        if (folder is { IsVirtual: true })                 // the summary folders have nothing on the grid to fetch;
        {
            // except Groups, which is asked afresh.
            if (Cur is { Session.Online: true } owner && folder == owner.Groups.Folder)
            {
                owner.Groups.SetGroups(await owner.Session.LearnGroupsAsync(), true);
                RefreshAvatar(owner);
            }
            else await LoadVirtualAsync(_active, folder, refreshCaches: true);
            return;
        }
        var av = Cur;
        // Refreshes are dropped, not queued, while a queue run or another refresh holds _busy.
        if (av == null || !av.Online || _busy) return;     // background syncs don't queue behind R
        _busy = true;
        try
        {
            var progress = new Progress<string>(SetStatus);
            var model = av.Model;                           // the instance is replaced on a full reload
            var t0 = System.Diagnostics.Stopwatch.StartNew();
            var report = await Task.Run(() => av.Session.SyncAsync(model, progress));
            RefreshAvatar(av);
            await SaveLocalAsync(av);
            SetStatus($"Re-synced in {t0.Elapsed.TotalSeconds:0.0}s: {report}");
        }
        finally { _busy = false; }
    }

    private async Task LogoutAsync(Avatar av = null, bool confirm = true)
    {
        av ??= Cur;
        var session = av?.Session;
        if (session == null) return;
        var name = session.AvatarName;

        if (confirm && Prefs.ConfirmLogout &&
            !await MessageDialog.Confirm(this, "FenraLin", $"Log {name} out of Second Life?"))
            return;

        SetStatus($"Logging {name} out…");
        // Marked before logging out so the resulting disconnect is known to be intentional.
        _endingOnPurpose.Add(session);
        // Saved before logout so the cache matches what the grid held at the end of the session.
        await SaveLocalAsync(av);                      // exactly what the grid holds at the end
        await session.LogoutAsync();
        (av.Chat?.Window as Window)?.Close();
        // The session is disposed before EndSession, which then clears it from the avatar only if
        // it is still the avatar's current one.
        session.Dispose();
        EndSession(av, session, "Offline (logged out)");
        SetStatus($"{name} logged out.");
    }

    /// <summary>Publishes which of our avatars are logged in here.</summary>
    private void TellOnlineHere()
    {
        OnlineHere.Set(_avatars.Where(a => a.Online).Select(a => a.Session.AvatarName));
    }

    private void EndSession(Avatar av, SlSession session, string source)
    {
        // Removed here so the set never keeps a finished session.
        _endingOnPurpose.Remove(session);
        if (av.Session == session) av.Session = null;
        // Must run while av.Host is still set; later steps clear the host and the chat hub.
        MusicGone(av);                          // restores ours, and any listener's, before the session is forgotten
        av.Groups.Offline(true);            // you can't be in any of them any more
        av.Friends.Offline();
        av.Inbox.Clear();                   // and nothing waits to be delivered anywhere
        av.Host?.Prompts.Clear();           // nobody is left to have asked ours
        av.Host = null;
        av.Chat = null;
        av.Source = source;
        TellOnlineHere();
        // Prune and the refreshes come after TellOnlineHere so all panes see the avatar as
        // offline.
        Prune();
        UpdateTitle();
        UpdateStatus();
        foreach (var a in _avatars) RefreshAvatar(a);
    }

        private void WirePresence(Avatar av, SlSession s)
        {
            var host = new AvatarHost(s, UiThread.Instance, EventLog.For(s.AvatarName))
            {
                Model = () => av.Model,
                Queue = () => av.Queue,
                Prefs = () => Prefs,
            };
            av.Host = host;
            host.Note += SetStatus;
            host.Changed += () => Dispatcher.UIThread.Post(UpdateTitle);
            host.Delivered += () => Dispatcher.UIThread.Post(() => { UpdateStatus(); RefreshAvatar(av); });
            // Offers are tried as soon as one waits; offers accepted while busy are retried when
            // accepted.
            host.OfferWaiting += TryDeliverOffers;               // items land in inventory while we're on, not at next login
            host.OfferAccepted += (offer, _) => Dispatcher.UIThread.Post(() => TryDeliverOffers());   // it found us while we were still busy
            host.Prompts.Resolved += (_, text) => { av.Music.Handle(text); PublishMusic(); };   // /playlist answers
            var hub = host.Chat;
            hub.ShowTyping = () => Prefs.Typing.HasFlag(TypingKind.ShowIncoming);
            hub.SendTyping = () => Prefs.Typing.HasFlag(TypingKind.SendOutgoing);
            hub.OpenFolder = name => Dispatcher.UIThread.InvokeAsync(() => OpenName(name));
            hub.TeleportTo = spot => Dispatcher.UIThread.InvokeAsync(() => ResolveSpot(spot, offerLabel: "Teleport"));
            hub.ShowProfile = (id, name) => Dispatcher.UIThread.InvokeAsync(() => OpenAvatarProfile(id, name));
            hub.ShowOutfit = (id, name) => Dispatcher.UIThread.InvokeAsync(() => ShowWornOutfit(id, name));
            hub.Music = how => MusicForCommand(how);
            hub.WindowCommands = WindowCommands;            // the same commands, by their names without the #
            hub.Give = (to, sel, note) => Dispatcher.UIThread.InvokeAsync(() => giveToName(to, sel, note));
            hub.OpenLink = uri => Dispatcher.UIThread.InvokeAsync(() => { OpenLink(uri); UpdateStatus(); }).GetTask();
            hub.Pay = (to, label, amount, note) => Dispatcher.UIThread.InvokeAsync(() => payToAsync(to, label, amount, note));
            hub.PayNearby = (name, amount) => Dispatcher.UIThread.InvokeAsync(() => payNearbyAsync(name, amount));
            hub.Status = SetStatus;                     // alerts that don't need a window open, for the bar
            hub.Level = Prefs.Notifications;
            hub.Alert += (text, from, conversation) => alertUser(text, speak: false, from, conversation);
            hub.Changed += UpdateStatus;                                    // unread items and presence
            hub.ShowRequested += c => Open(c, focus: false);                // a fresh group chat a listener messaged
            hub.Sound += ev => Dispatcher.UIThread.Post(() => Sound(av, ev));
            av.Chat = hub;
            s.FriendPresence += (id, name, now) => Dispatcher.UIThread.Post(() =>
            {
                av.Friends.SetStatus(id, now);
                // Someone logging off fails any /playlist prompt that waits on them.
                if (!now) { av.Host.Prompts.Fail(id, name + " logged off."); PublishMusic(); }   // /playlist names someone off
                Repaint(av.Chat);               // the tab's dot, and the presence note if it's how you're chatting
                UpdateStatus();
            });
            s.ChatReceived += chat =>
            {
                Dispatcher.UIThread.Post(() => { av.Roster.Heard(chat.SourceId, chat.FromName, chat.Text); Sound(av, SoundEvent.LocalChat); });
                // InvokeAsync rather than Post: the chat handling can wait behind an open dialog.
                Dispatcher.UIThread.InvokeAsync(() => av.Host.OnNearbyChat(chat));   // sits behind a dialog until it's closed
            };
            s.LocationChanged += () => Dispatcher.UIThread.Post(UpdateStatus);

            // Unused by the handlers below.
            var friendsChecked = false;
            s.FriendsChanged += () => Dispatcher.UIThread.Post(() =>
            {
                if (av.Friends.Put(s.Friends)) Sound(av, SoundEvent.FriendCame);
                av.Changed();
                // The goto list is rebuilt whenever friends change, and once up front below from
                // what the session already has.
                av.Goto.Set(av.AgentId, nearbyName: null, s.FriendsWithTrust.ToList());
            });
            s.FriendshipEnded += (id, name) => Dispatcher.UIThread.Post(() =>
            {
                hub.Pages.Remove(id);
                av.Friends.Forget(id);          // a second cancellation for someone already past is a no-op
                av.Host.Prompts.Fail(id, name + " ended the friendship.");   // /playlist's files are theirs
                PublishMusic();
            });
            av.Goto.Set(av.AgentId, nearbyName: null, s.FriendsWithTrust.ToList());

            // RLV is switched on per avatar only when its id is in the preferences list.
            s.SetRlv(Prefs.RlvAvatars.Contains(av.AgentId.ToString()));
            host.SendOutboxAsync();
            // Invoke blocks the session's thread until the UI answers the query.
            s.Rlv.InventoryQuery = (type, query, ctx) => Dispatcher.UIThread.Invoke(() => AnswerRlvQuery(type, query, ctx));
            s.Rlv.ForceOther = (type, mode, from, a) => Dispatcher.UIThread.Invoke(() => RlvForce(av, type, mode, from, a));
            s.BlockedChanged += () => Dispatcher.UIThread.Post(() => { av.Blocked.Set(s.Blocked, s.GroupName); Repaint(av.Chat); });
            s.ObjectsChanged += () => Dispatcher.UIThread.Post(() => { av.Objects.Refresh(s.Objects); MusicFromObject(av, s); });
            s.Rebaked += (local, length, note) => Dispatcher.UIThread.Post(() =>
            {
                Activity($"{(local ? "Showing" : NameOf(av))} has {note}" + (length.TotalSeconds > 0.05 ? $" (took {(length.TotalSeconds < 59.95 ? $"{length.TotalSeconds:0.0}s" : length.ToString(@"mm\:ss"))})" : ""),
                         local ? null : av);
            });
            av.Blocked.Set(s.Blocked, s.GroupName);              // what we had from last time, before they tell us
            av.Groups.MarkMuted(g => Prefs.GroupMutes.TryGetValue(g, out var m) && (m.MuteText || m.MuteIMs));
            s.AttachmentsChanged += () => Dispatcher.UIThread.Post(() => { av.Outfit.SetAttached(s.Attachments); RefreshOpen(av, av.Outfit.Folder); });
            // The hub is read before posting, so the handler acts on the chat that was current
            // when RLV changed.
            s.Rlv.Changed += () => { var c = av.Chat; Dispatcher.UIThread.InvokeAsync(() => RlvSaid(av, c)); };
            s.Rlv.Report += status => Dispatcher.UIThread.Post(() => SetStatus(status));
            s.BalanceChanged += amount => Dispatcher.UIThread.Post(() => { av.Balance.Set(amount); Balance(av, amount); });
            s.MoneyMoved += t => Dispatcher.UIThread.Post(() => { av.Balance.ApplyDelta(t.Amount); Balance(av, av.Balance.Amount, t); });
            s.RequestBalance();                          // "Unknown" until the grid says, and again then
            s.GroupNoticeReceived += n => Dispatcher.UIThread.Post(() => { av.Notices.Receive(time: null, n.FromName, n.Subject, n.Message, n.Group, n.ItemName, n.Asset, n.Type); Repaint(av.Chat); });
            s.GridAlert += msg => Dispatcher.UIThread.Post(() => { AddAlert(av, msg); Repaint(av.Chat); });
            s.WebLinkRequested += w => Dispatcher.UIThread.InvokeAsync(() => OpenWebRequest(av, w));
            host.MenuWaiting += menu => Dispatcher.UIThread.InvokeAsync(() => OpenMenu(av, menu));
            host.PermissionWaiting += ask => Dispatcher.UIThread.InvokeAsync(() => OpenPermission(av, ask));
            s.ScriptPermissionAnswered += id => Dispatcher.UIThread.Post(() => av.Host.ScriptPermissionAnswered(id));
            s.AttachmentGone += item => Dispatcher.UIThread.Post(() => RecallAttachment(av, item));
            s.TeleportStatus += message => Dispatcher.UIThread.Post(() =>
            {
                // Movement is zeroed on every teleport step and again at the end.
                s.AgentUpdate(0);                                           // stand still while SL is moving us
                SetStatus(av.Goto.Status = message.StripColon() + "…");            // the steps, as SL sends them
            });
            s.TeleportEnded += arrived => Dispatcher.UIThread.Post(() =>
            {
                s.AgentUpdate(0);
                // The parcel is re-requested because arriving may not report a parcel change.
                s.RequestParcel();                                             // a move may have crossed a land's border, unseen
                SetStatus(arrived ? "Arrived at " + av.Goto.Status + "." : av.Goto.Status + " didn't take.");
                UpdateStatus();
                LayoutStrip();
            });
            host.RadarChanged += delta => Dispatcher.UIThread.Post(() =>
            {
                foreach (var change in delta)
                    Sound(av, change.Left != null ? SoundEvent.AvatarLeft :
                              change.AccountId != av.AgentId ? SoundEvent.AvatarNearby : SoundEvent.NearbyYou);
                _littleMap?.UpdateOverlay();
            });
            host.RadarSummarized += (entered, left) => Dispatcher.UIThread.Post(() =>
            {
                if (entered.Length > 0) SetStatus(entered);
                else if (left.Length > 0) SetStatus(left);
            });

            // The museum is refreshed only when the gestures folder was open and refreshed.
            s.GesturesChanged += () => Dispatcher.UIThread.Post(() => { if (RefreshOpen(av, av.Gestures.Folder)) RefreshOpen(av, av.Gestures.Museum); });
            s.AnimationsChanged += () => Dispatcher.UIThread.Post(() => { if (av.Overrides.Enabled) av.Overrides.Start(av.Gestures.Gestures); });
            // Loaded here, after wiring, since the grid only honours the request once the agent is
            // in-world.
            s.LoadGestures();                           // once the agent is in-world, so the grid honours the request
            // A negative count from login means the grid listed none.
            SetStatus($"{NameOf(av)}: {s.ActiveGestures.Count} active gesture(s) at login (the grid listed {(s.GesturesFromLogin < 0 ? "none" : s.GesturesFromLogin.ToString())}).");
            s.Disconnected += message => Dispatcher.UIThread.Post(() =>
            {
                UpdateTitle();
                av.Chat.Status = "Offline.";
                av.Host.Prompts.Fail(s.AgentId, message);       // /playlist's files aren't in this inventory
                PublishMusic();
                foreach (var other in av.Chat.OpenPages()) other.Say(MessageKind.System, ".. " + message);
            });
            s.RequestParcel();              // so nearby avatars can be named
            Sound(av, SoundEvent.LogIn);
        }

}
