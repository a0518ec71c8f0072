using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, Hosting.IAvatarHosts, Media.IMusicDesk
{
    /// A window of its own for one animation: its name, description, and a Save
    /// button, Stop as well as Play, so it can be left playing and fixed up after
    /// the fact. Saved changes go to the queue, like a change made in the panel.
    void OpenAnimation(Avatar av, InvItem it)
    {
        if (_animationWindows.TryGetValue(it.Id, out var open)) { open.Activate(); return; }   // already shown
        // A Save still waiting in the queue for this item wins over the item's own name and
        // description, so the window opens showing what will be sent rather than what the grid has
        // now.
        var pending = av.Queue.Open.OfType<UpdateItemOp>().FirstOrDefault(o => o.TargetId == it.Id);
        var window = new AnimationWindow(it, pending?.NewName ?? it.Name, pending?.NewDesc ?? it.Desc, ToWhom(av),
            () => av.Session?.Online == true, () => av.Session?.IsAnimationPlaying(it.AssetId) == true,
            (on) =>
            {
                var session = av.Session;
                // The session is read once into a local so it can't drop to null between the
                // online check and the call.
                if (session is not { Online: true }) return;
                if (on) session.PlayAnimationAsync(it.AssetId); else session.StopAnimation(it.AssetId);
                SetStatus($"{NameOf(av)}: {(on ? "playing" : "stopped")} {it.Name}.");
            },
            async (name, desc) =>
            {
                var op = new UpdateItemOp { Target = it.Id.ToString(), TargetName = it.Name };
                // An empty name never renames; the name only counts as changed when it differs
                // from the newest known value, queued or current.
                if (name.Length > 0 && name != (pending?.NewName ?? it.Name)) { op.OldName = it.Name; op.NewName = name; }
                // An empty description is allowed, so clearing the description is a real change.
                if (desc != (pending?.NewDesc ?? it.Desc)) { op.OldDesc = it.Desc; op.NewDesc = desc; }
                if (op.IsEmpty) { SetStatus("Nothing changed."); return; }
                // Later Saves compare against this op's values, so saving the same text twice
                // reports "Nothing changed" instead of queuing a duplicate.
                pending = op;   // a second Save doesn't arm two ops for one item
                // Only the avatar shown in the panel goes through AddOpsAsync; any other avatar's
                // queue just holds the op until that avatar is shown and its changes run.
                if (ReferenceEquals(Cur, av)) await AddOpsAsync([op]);
                else { av.Queue.AddRange([op]); SetStatus("Queued for " + NameOf(av) + ": sent when its changes next run (show it in a panel)."); }
            });
        // At most one window per item id. The entry is dropped on close, so the next Open builds a
        // fresh window with fresh pending values.
        _animationWindows[it.Id] = window;
        window.Closed += (_, _) => _animationWindows.Remove(it.Id);
        window.Open(this);
    }

    /// Runs a gesture, then, a moment later, says which animations the avatar
    /// is playing (by name where inventory knows it, else the id's first digits).
    private async Task RunGestureAsync(Avatar av, UUID item, UUID asset, string name)
    {
        Hosting.ChatHub chat = av.Chat;
        if (chat is null || av.Session is not { Online: true })
        { SetStatus("Log in to run gestures."); return; }
        if (asset == UUID.Zero) { SetStatus($"The grid doesn't say which gesture {name} is, so it can't be run from here."); return; }
        SetStatus($"{NameOf(av)}: running {name}…");
        var error = await chat.RunGestureAsync(item, asset);
        SetStatus(error is null ? $"{NameOf(av)}: ran {name}." : $"{name}: {error}.");
        // The session is checked again after the await, and that instance is kept for the read
        // below, since the avatar may have logged out while the gesture ran.
        if (error is not null || av.Session is not { Online: true } s2) return;
        await Task.Delay(1500);   // the animations start a little after the steps
        var playing = s2.PlayingAnimations()
            .Where(id => !Gestures.IsMotion(id))
            .Select(id => Gestures.BuiltInName(id) ?? AnimationName(av, id) ?? id.ToString()[..8]).ToList();
        SetStatus($"{NameOf(av)}: ran {name}; playing now: {(playing.Count == 0 ? "nothing but the usual motions" : string.Join(", ", playing))}.");
    }

    /// The display name of the inventory item carrying this asset, if the panel has one.
    static string AnimationName(Avatar av, UUID asset)
    {
        // The model is also changed elsewhere, so it is read under its lock. Links are skipped
        // because they share no asset with the real animation item.
        lock (av.Model) return av.Model.Items.Values.FirstOrDefault(i => i.AssetId == asset && !i.IsLink && i.Type == "animatn")?.Name;
    }

    /// Shows what a gesture says and does, and whether it's switched on here,
    /// without running it (which would say what it says to local chat too).
    private async Task ShowGestureAsync(Avatar av, UUID item, UUID asset, string name)
    {
        var lines = new List<(string Label, string Value)>();
        bool active = av.Session?.IsGestureActive(item) == true;
        lines.Add(("State", av.Session is not { Online: true } ? "(log in to see if it's active)" : active ? "active: its trigger works in local chat" : "not active (Ctrl+W switches it on)"));
        // Without a session or a known asset the steps can't be fetched, and the dialog says why
        // instead of listing them.
        var g = av.Session is { Online: true } && asset != UUID.Zero ? await av.Session.GestureAsync(item, asset, default) : null;
        if (g is null) lines.Add(("Steps", av.Session?.Online == true ? "the grid didn't send them" : "log in to read them"));
        else
        {
            int n = 0;
            foreach (var line in Gestures.Describe(g, new GestureNames { av = av }.AssetName))
            {
                // Describe marks the trigger line with this prefix. That line gets its own label
                // and is left out of the step numbering.
                if (line.StartsWith("Trigger: ")) lines.Add(("Trigger", line["Trigger: ".Length..]));
                else lines.Add(($"{++n}.", line));
            }
        }
        lines.Add(("", "Enter runs it; Ctrl+W switches it on or off."));
        await new LinesDialog(name, lines).ShowAsync(this);
        _active.Focus();
    }

    private async Task SetGesturesAsync(Avatar av, List<(UUID Item, UUID Asset, string Name)> gestures, bool on)
    {
        var s = av.Session;
        if (s is not { Online: true }) { SetStatus("Log in to switch gestures on or off."); return; }
        // Gestures are switched one at a time, in list order.
        foreach (var (item, asset, _) in gestures) await s.SetGestureActiveAsync(item, asset, on);
        string which = gestures.Count == 1 ? gestures[0].Name : $"{gestures.Count} gestures";
        // Triggers are only worth telling when switching on. Gestures with a blank or unknown
        // trigger are left out of the hint.
        var triggers = on ? gestures.Select(g => s.KnownGesture(g.Asset)?.Trigger?.Trim()).Where(t => !string.IsNullOrEmpty(t)).ToList() : [];
        SetStatus($"{which}: {(on ? "on" : "off")}.{(triggers.Count > 0 ? $" Say {string.Join(", ", triggers)} in local chat to run {(triggers.Count == 1 ? "it" : "them")}." : "")}");
        _active.Focus();
    }

    /// Plays the sound this event is set to, from this panel's avatar's own settings.
    private void Sound(Avatar av, Data.SoundEvent e) => SoundPlayer.Notify(Prefs, av.AgentId.ToString(), e);

    /// What changed around an account's avatar: one sound for the first kind of
    /// change found (nearby arrivals, nearby departures, then the region's), and a
    /// pop-up for each line the settings ask to be told about.
    private async Task RadarAsync(Avatar av, SlSession s, IReadOnlyList<RadarChange> changes)
    {
        // The sound follows a fixed priority: nearby arrival, nearby departure, region arrival,
        // region departure. Only the first match plays, so a batch of changes gives one sound.
        var radar = new RadarScope { changes = changes, owner = this, av = av };
        Data.SoundEvent? sound = radar.HasChange(RadarRange.Chat, true) ? Data.SoundEvent.RadarArrive
            : radar.HasChange(RadarRange.Chat, false) ? Data.SoundEvent.RadarLeave
            : radar.HasChange(RadarRange.Region, true) ? Data.SoundEvent.RadarArrive
            : radar.HasChange(RadarRange.Region, false) ? Data.SoundEvent.RadarLeave : null;
        if (sound is { } e) Sound(av, e);
        // The sound above has already played; "quiet" only holds back the pop-ups.
        if (Prefs.Notifications == "quiet") return;
        foreach (var (id, text, arrived, _) in RadarWords.Lines(changes, radar.popupWanted ??= radar.WantsPopup))
        {
            string legacy = s.KnownName(id);
            // A failed name lookup isn't fatal; the line then falls back to the id's first eight
            // characters.
            try { legacy ??= await s.NameAsync(id); } catch (Exception) { }
            // Each await can outlast the session. Once a different session (or none) is in place,
            // the rest of the batch is dropped.
            if (!ReferenceEquals(av.Session, s)) return;   // the avatar logged out while we were asking
            string who = legacy is not null ? s.Shown(id, legacy) : id.ToString()[..8];
            if (arrived)
            {
                // The IM button needs something to open a chat with. It uses the shown name when
                // no name came back.
                _toasts.Show($"{who} {text}{ToWhom(av)}", "", "IM", new RadarIm { id = id, legacy = legacy, who = who, radar = radar }.OpenIm, 8);
            }
            else _toasts.Show($"{who} {text}{ToWhom(av)}", "", null, null, 8);
        }
    }

    /// Remembers a window against whatever it was opened for, and forgets it
    /// again when it closes, unless another window has taken its place by then.
    private void ShowPromptWindow(object source, Avalonia.Controls.Window w)
    {
        _promptWindows[source] = w;
        // A newer window may have replaced this one for the same source. Closing the old one must
        // not remove the new one's entry.
        w.Closed += (_, _) => { if (_promptWindows.TryGetValue(source, out var cur) && ReferenceEquals(cur, w)) _promptWindows.Remove(source); };
        w.Show(this);
    }

    /// Reads a folder back from the grid once it has had a moment to settle after
    /// an accepted offer landed in it, so the panel shows what is there now.
    private async Task ReadBackAcceptedAsync(Avatar av, SlSession s, UUID folder)
    {
        // The grid needs a moment to settle after an accepted offer, or the refresh could miss the
        // new contents.
        await Task.Delay(1500);
        if (!ReferenceEquals(av.Session, s)) return;
        await new OpRunner(s).RefreshTreeAsync(av.Model, folder, CancellationToken.None);
        // Links are resolved again after the refresh, under the model lock, because the refresh
        // can add new targets.
        lock (av.Model) av.Model.Link();
        RefreshAvatar(av);
        await SaveLocalAsync(av);
    }

    void OnOffer(Avatar av, SlSession s, Offer o)
    {
        // An offer that reaches a session no longer current is dropped, not added to the new
        // session's inbox.
        if (!ReferenceEquals(av.Session, s)) return;   // logged out since it arrived
        av.Inbox.Add(o);
        RefreshAvatar(av);
        Data.SoundEvent? e = o.Kind switch { OfferKind.Friendship => Data.SoundEvent.InventoryOffer, OfferKind.Teleport => Data.SoundEvent.TeleportOffer,
            OfferKind.Inventory or OfferKind.ObjectInventory => Data.SoundEvent.InventoryOffer, OfferKind.GroupInvite => Data.SoundEvent.GroupInvite,
            OfferKind.NoticeAttachment => Data.SoundEvent.GroupNotice, _ => null };
        if (e is { } sound) Sound(av, sound);
        // The avatar's name is prefixed only when more than one account is online, where it would
        // otherwise be unclear whose offer this is.
        var who = _avatars.Count(a => a.Online) > 1 ? NameOf(av) + ": " : "";
        if (Prefs.Notifications != "quiet")
        {
            // Only notices carry their message text into the pop-up; other offers show just the
            // title.
            _toasts.Show(who + o.Title, o.Kind == OfferKind.NoticeAttachment ? o.Message : "", "Answer…", () => AnswerOfferAsync(av, o), 25);
            WindowFlash.Flash(this);
        }
        SetStatus(who + o.Title + ". It's in the Inbox (top of the panel); nothing happens until you answer.");
    }

    private void ShowChat()
    {
        var chat = Cur?.Chat;
        if (chat is null) { SetStatus("Ctrl+O opens the chat of this panel's avatar once it's online (F2 logs in)."); return; }
        chat.Show();
    }

    /// Enter on a row: runs it where there's something to run (a landmark teleports,
    /// a gesture runs; a link does what its target does). Everything else views, as F3 is for.
    private async Task OpenAsync(InvEntry e)
    {
        if (e.IsVirtual) { await OpenVirtualAsync(e, enter: true); return; }
        var item = e as InvItem;
        // A link's AssetId holds its target's item id. When the target is in the model, it stands
        // in for the link, so a linked landmark or gesture acts like the real one.
        if (item is { IsLink: true } && CurModel?.Items.TryGetValue(item.AssetId, out var target) == true) item = target;
        if (item is { Type: "landmark" } lm && Cur is { } av) { await TeleportToLandmarkAsync(av, lm); return; }
        if (item is { Type: "gesture" } g && Cur is { } av2) { await RunGestureAsync(av2, g.Id, g.AssetId, g.Name); return; }
        await ViewAsync(e);
    }

    private async Task<bool> ConfirmTeleportAsync(Avatar av, string where)
    {
        var whom = _avatars.Count(a => a.Online) > 1 ? NameOf(av) + " " : "";
        var ok = await MessageDialog.Confirm(this, "Teleport", $"Teleport {whom}to {where}?");
        _active.Focus();
        return ok;
    }

    /// Carries out an RLV force command this window handles: @setgroup (by group id,
    /// by name, blank for the first joined group, or none) and the wearing commands.
    /// Returns false for anything else, or for a group name this avatar isn't in.
    bool RlvForce(Avatar av, SlSession s, string behaviour, string option, string objectName, Rlv.RlvAttachment caller)
    {
        var rlv = new RlvForceScope { option = option, owner = this, objectName = objectName, av = av };
        if (behaviour == "setgroup")
        {
            string trimmed = option;
            var tag = new RlvGroupScope { rlv = rlv };
            UUID id = UUID.Zero;
            string name = trimmed;
            // "none" and a parsed id skip the name lookup. "none" leaves the id at UUID.Zero.
            if (!trimmed.Equals("none", StringComparison.OrdinalIgnoreCase) && !UUID.TryParse(trimmed, out id))
            {
                // A name (or nothing) off @setgroup: match an enrolled group by it.
                var part = av.Groups.Folder.Folders.Select(GroupsSpace.PartOf).OfType<GroupPart>()
                    .FirstOrDefault(g => trimmed.Length == 0 || rlv.IsNamedGroup(g));
                if (part is null) return false;   // not one of this agent's groups, nothing to do
                id = part.GroupId; name = part.GroupName;
            }
            else if (id != UUID.Zero)
            {
                tag.id = id;
                var part = av.Groups.Folder.Folders.Select(GroupsSpace.PartOf).OfType<GroupPart>()
                    .FirstOrDefault(tag.IsGroup);
                if (part is not null) name = part.GroupName;
            }
            s.ActivateGroup(id);
            // Status updates are posted to the UI thread here and below, since this path can run
            // off it.
            (tag.id, tag.name) = (id, name);
            Dispatcher.UIThread.Post(tag.SayGroupChanged);
            return true;
        }
        if (Rlv.RlvWear.IsWearingCommand(behaviour))
        {
            if (!Prefs.RlvWearing.Contains(av.AgentId.ToString()))
            {
                Dispatcher.UIThread.Post(rlv.SayWearingOff);
                // Returning true marks the command as handled even though it was refused; only the
                // status line reports it.
                return true;   // refused
            }
            // Not awaited: the result is reported on the status line when it finishes, and the
            // caller gets its answer right away.
            _ = RlvWearAsync(av, s, behaviour, option, objectName, caller);
            return true;
        }
        return false;
    }

    /// Wears or detaches by an RLV order and reports the outcome on the status line.
    /// All one avatar's wears go through its gate, so two orders can't mix.
    private async Task RlvWearAsync(Avatar av, SlSession s, string behaviour, string option, string objectName, Rlv.RlvAttachment caller)
    {
        var gate = Hosting.AvatarHost.WearGate(av.AgentId);
        // The gate is per agent id, so orders for one avatar run one at a time, in arrival order.
        await gate.WaitAsync();
        try
        {
            // The session is checked only after the wait for the gate, since queued orders can
            // outlive a logout.
            if (!ReferenceEquals(av.Session, s) || !s.Online) return;   // logged out while queued for its turn
            var ctx = new Rlv.RlvContext(s.Rlv.Attachments?.Invoke() ?? [], caller);
            Rlv.WearPlan plan;
            // The plan is built under the model lock, so the inventory it reads can't change
            // halfway.
            lock (av.Model) plan = Rlv.RlvWear.Plan(av.Model, s.Rlv, ctx, behaviour, option);
            string done = plan.IsEmpty ? "nothing to change" : await s.ApplyWearAsync(plan, av.Model);
            if (!plan.IsEmpty)
            {
                await Task.Delay(1500);   // give the grid a moment to settle
                // Only the current outfit folder is read back, since that is all a wear or detach
                // changes.
                await new OpRunner(s).RefreshTreeAsync(av.Model, SlSession.CofOf(av.Model), CancellationToken.None);   // so the panel shows what's on
            }
            // At most three refusals are listed; an ellipsis shows that there were more.
            string refused = plan.Refused.Count > 0 ? $" Held back: {string.Join("; ", plan.Refused.Take(3))}{(plan.Refused.Count > 3 ? "…" : "")}." : "";
            Dispatcher.UIThread.Post(() => { SetStatus($"RLV: {objectName} @{behaviour}{(option.Length > 0 ? ":" + option : "")} on {NameOf(av)}: {done}.{refused}"); RefreshAvatar(av); });
        }
        catch (Exception ex) { Dispatcher.UIThread.Post(() => SetStatus($"RLV wearing failed: {ex.Message}")); }
        finally { gate.Release(); }
    }

    /// True (and says so on the status line) when an RLV restriction blocks this kind of teleport.
    bool RlvBlocksTeleport(SlSession s, string behaviour, string what)
    {
        if (!s.Rlv.Blocks(behaviour)) return false;
        SetStatus($"{s.AvatarName}: {what} is blocked by {s.Rlv.Holder(behaviour)} (RLV).");
        return true;
    }

    async Task TeleportAsync(Avatar av, Slurl to, string label, ulong regionHandle = 0)
    {
        var s = av.Session;
        if (s is not { Online: true }) { SetStatus("Log in first (F2): teleports need you online."); return; }
        if (RlvBlocksTeleport(s, "tploc", "Teleporting to a location")) return;
        // tplocal is checked only when the target region matches the current one by name, ignoring
        // case. tploc applies to every location teleport.
        if (string.Equals(to.Region, s.RegionName, StringComparison.OrdinalIgnoreCase) && RlvBlocksTeleport(s, "tplocal", "Teleporting within the region")) return;
        if (!await ConfirmTeleportAsync(av, $"{label} ({to.Region} {to.X:0}, {to.Y:0}, {to.Z:0})")) return;
        SetStatus($"Teleporting to {to.Region}…");
        var (ok, reason) = await s.TeleportAsync(to, regionHandle);
        SetStatus(ok ? $"{s.AvatarName} is in {s.RegionName}." : $"Teleport failed: {reason}.");
    }

    async Task TeleportToLandmarkAsync(Avatar av, InvItem lm)
    {
        var s = av.Session;
        if (s is not { Online: true }) { SetStatus("Log in first (F2) to use landmarks. F3 shows the landmark's details."); return; }
        if (RlvBlocksTeleport(s, "tplm", "Teleporting to landmarks")) return;
        if (!await ConfirmTeleportAsync(av, $"\"{lm.Name}\"")) return;
        SetStatus($"Teleporting to \"{lm.Name}\"…");
        var (ok, reason) = await s.TeleportToLandmarkAsync(lm.AssetId, lm.Name);
        SetStatus(ok ? $"{s.AvatarName} is in {s.RegionName}." : $"Teleport failed: {reason}.");
    }

    async Task GoToAsync()
    {
        var av = Cur;
        if (av?.Online != true) { SetStatus("Ctrl+G needs this panel's avatar online (F2 logs in)."); return; }
        var initial = "";
        try
        {
            // The dialog is pre-filled only with short clipboard text that mentions secondlife and
            // parses as a SLURL.
            if (Clipboard is { } clip && await clip.TryGetTextAsync() is { Length: < 300 } t &&
                t.Contains("secondlife", StringComparison.OrdinalIgnoreCase) && Slurl.TryParse(t) is not null)
                initial = t.Trim();
        }
        catch (Exception) { }   // no clipboard available (not fatal)
        var answer = await InputDialog.Ask(this, "Go to", "SLURL, map link, or region name (optionally with x y z):", initial);
        _active.Focus();
        if (string.IsNullOrWhiteSpace(answer)) return;
        var to = Slurl.TryParse(answer);
        if (to is null) { SetStatus("That isn't a SLURL or region name I can read."); return; }
        // The session is fetched again after the dialog, since the avatar may have logged out
        // while it was open.
        var s = av.Session; if (s is not { Online: true }) return;   // logged out while we waited
        if (RlvBlocksTeleport(s, "tploc", "Teleporting to a location")) return;
        if (string.Equals(to.Region, s.RegionName, StringComparison.OrdinalIgnoreCase) && RlvBlocksTeleport(s, "tplocal", "Teleporting within the region")) return;
        SetStatus($"Teleporting to {to.Region}…");
        var (ok, reason) = await s.TeleportAsync(to);
        SetStatus(ok ? $"{s.AvatarName} is in {s.RegionName}." : $"Teleport failed: {reason}.");
    }

    async Task GoHomeAsync()
    {
        var av = Cur;
        if (av?.Session is not { Online: true } s) { SetStatus("Ctrl+H needs this panel's avatar online (F2 logs in)."); return; }
        // Going home is held back by the same tploc restriction as location teleports.
        if (RlvBlocksTeleport(s, "tploc", "Teleporting home")) return;
        if (!await ConfirmTeleportAsync(av, "home")) return;
        SetStatus("Teleporting home…");
        var (ok, reason) = await s.GoHomeAsync();
        SetStatus(ok ? $"{s.AvatarName} is home, in {s.RegionName}." : $"Couldn't go home: {reason}.");
    }
}
