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
            var gone = cleanup.Remove(av.AgentId, tags.Select(t => UUID.Parse(t.Entry.Id)), quiet: true);
            _active.Marked.Clear();
            SetStatus(gone == 1 ? label + " is off the cleanup list." : $"{gone} things are off the cleanup list.");
            return;
        }
        if (pick != "Move to Trash") return;
        // Only the entries that really reached Trash are taken off the list; anything that failed
        // to move stays tagged.
        var binned = await DeleteAsync(real, ask: false);
        if (binned.Count > 0) cleanup.Remove(av.AgentId, binned.Select(e => e.Id), quiet: true);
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
    private async Task LoginAsync(string quickUser = null)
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
        var sync = new SyncScope { agent = agent, session = session, owner = this };
        var av = _avatars.FirstOrDefault(sync.IsAgent);

        if (av == null)
        {
            // Fall back to whatever is on disk: our own cache, another viewer's, or an empty model.
            InventoryModel loaded = null;
            CacheFile usedCache = null;
            // The first readable cache for this agent wins; unreadable ones are skipped silently,
            // and with none the model starts empty.
            foreach (var candidate in ViewerCache.Find(_settings.ExtraCacheDirs).Where(sync.ownCache ??= sync.IsOwnCache))
            {
                try { loaded = await Task.Run(new CacheLoad { candidate = candidate }.Load); usedCache = candidate; break; }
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

        sync.progress = new Progress<string>(sync.OnProgress);
        var t0 = System.Diagnostics.Stopwatch.StartNew();
        // The model is captured before the background sync; the sync is handed this instance even
        // if the avatar's model is later replaced.
        var model = sync.model = av.Model;
        var report = await Task.Run(sync.Sync);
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
            else await LoadVirtualAsync(_active, folder, force: true);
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

    /// <summary>Hooks a fresh session up to the window: its host, chat hub and RLV engine report through one <see cref="AvatarScope"/>.</summary>
    private void WirePresence(Avatar av, SlSession s)
    {
        var host = new AvatarHost(s, UiThread.Instance, EventLog.For(s.AvatarName));
        var hub = host.Chat;
        var scope = new AvatarScope { av = av, owner = this, session = s, hub = hub };
        host.Model = scope.GetModel;
        host.Queue = scope.GetQueue;
        host.Prefs = scope.GetPrefs;
        av.Host = host;
        av.Chat = hub;
        host.Note += text => Dispatcher.UIThread.Post(() => SetStatus(text));
        host.Changed += () => Dispatcher.UIThread.Post(scope.Refresh);
        host.Delivered += () => Dispatcher.UIThread.Post(scope.Refresh);
        // The host raises these on the UI thread.
        host.OfferWaiting += scope.OnOffer;
        host.OfferAccepted += scope.OnAccepted;
        host.Prompts.Resolved += scope.OnPromptAnswered;
        host.MenuWaiting += scope.OnMenu;
        host.PermissionWaiting += scope.OnPermissions;
        host.RadarChanged += scope.OnRadar;
        host.RadarSummarized += scope.OnRegionNotice;

        hub.Level = Prefs.Notifications;
        hub.WindowCommands = WindowCommands;            // the same commands, by their names without the #
        hub.ShowTyping = scope.ShowsTyping;
        hub.SendTyping = scope.SendsTyping;
        hub.OpenFolder = scope.OpenDir;
        hub.TeleportTo = scope.Teleport;
        hub.ShowProfile = scope.ShowProfile;
        hub.ShowOutfit = scope.ShowOutfit;
        hub.Music = scope.MusicCommand;
        hub.Give = scope.AskAsync;
        hub.OpenLink = scope.OpenLink;
        hub.Pay = scope.Pay;
        hub.PayNearby = scope.PayNearby;
        hub.Status = scope.PostAlert;
        hub.Alert += scope.Notify;
        hub.ShowRequested += scope.OpenChat;
        hub.Sound += scope.PlaySound;

        // The session raises these on its own threads; the handlers that touch the window post
        // themselves to the UI thread.
        s.ChatReceived += scope.OnChatLine;
        s.FriendPresence += scope.OnFriendOnline;
        s.FriendshipEnded += scope.OnName;
        s.FriendsChanged += scope.OnFriends;
        s.LocationChanged += scope.OnParcel;
        s.LandChanged += scope.OnParcel;
        s.BlockedChanged += scope.OnBlocked;
        s.NearbyChanged += scope.MarkNearDirty;
        s.Rebaked += scope.OnPing;
        s.AttachmentsChanged += scope.OnWearing;
        s.AttachmentGone += scope.OnItem;
        s.AnimationsChanged += scope.PostNext;
        s.GesturesChanged += scope.OnGestures;
        s.BalanceChanged += scope.OnBalance;
        s.MoneyMoved += scope.OnMoney;
        s.GroupNoticeReceived += scope.OnGroupNotice;
        s.GridAlert += scope.PostNotice;
        s.WebLinkRequested += scope.OnWebLink;
        s.ScriptPermissionAnswered += scope.PostObjectText;
        s.TeleportStatus += scope.PostSystemText;
        s.TeleportEnded += scope.OnArrived;
        s.Disconnected += scope.OnDisconnected;
        // Invoked on the session's thread; the answer reads the model under its lock.
        s.Rlv.InventoryQuery = scope.RlvAnswer;
        s.Rlv.ForceOther = scope.RlvForce;
        s.Rlv.Changed += scope.OnRlv;
        s.Rlv.Report += scope.PostInfo;

        // RLV is switched on per avatar only when its id is in the preferences list.
        s.SetRlv(Prefs.RlvAvatars.Contains(av.AgentId.ToString()));
        _ = host.SendOutboxAsync();                     // finish anything queued while offline
        scope.UpdateBlocked();                          // what we had from last time, before they tell us
        scope.UpdateFriends();                          // the list that came with the login; changes arrive as events
        s.RequestBalance();                             // "Unknown" until the grid says
        // Loaded here, after wiring, since the grid only honours the request once the agent is
        // in-world.
        s.LoadGestures();
        s.RequestParcel();              // so nearby avatars can be named
        Sound(av, SoundEvent.LoggedIn);
    }

}
