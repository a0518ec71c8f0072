/*
 * Handles putting on, taking off and re-ordering what an avatar wears, and showing web-page offers
 * from in-world objects. WearAsync turns the marked inventory entries, or a list handed in by
 * TakeOffWornAsync, into a WearAction through a dialog, and WearPickedAsync carries it out. Both
 * WearPickedAsync and ReorderLayerAsync hold the avatar's wear gate from AvatarHost.WearGate, so
 * only one wear change runs per agent at a time. The model is read under a lock on av.Model while
 * planning, and a Wear without a chosen point ends by offering, through ReplaceOnPointsAsync, to
 * take off attachments it now shares points with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Rlv;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    private async Task ReorderLayerAsync(Avatar av, WornTag tag)
    {
        var s = av.Session;
        if (s == null || !s.Online)
        {
            SetStatus("Log in to re-order what's worn.");
            return;
        }
        // The layer type is the low 8 bits of the item's flags; for example flags 0x105 give type
        // 5.
        var type = (int)tag!.Item.Flags & 0xFF;
        List<InvItem> topFirst;
        // Reverses the order WornLayers.Of gives and keeps the item of each pair, under the model
        // lock; the dialog's Order holds indices into this list.
        lock (av.Model) topFirst = Enumerable.Reverse(WornLayers.Of(av.Model, type)).Select(l => l.Item2).ToList();
        if (topFirst.Count < 2)
        {
            SetStatus(tag.Item.Name + " is the only thing worn on the " + tag.Where.ToLowerInvariant() +
                " layer: nothing to re-order.");
            return;
        }
        var d = new LayerOrderDialog(tag.Where, topFirst.Select(i => i.Name).ToList(),
            topFirst.FindIndex(i => i.Id == tag.Item.Id));
        if (!await d.ShowAsync(this)) { _active.Focus(); return; }
        _active.Focus();
        // Waiting on the same per-agent gate as WearPickedAsync keeps a re-order from running in
        // the middle of a wear.
        var gate = AvatarHost.WearGate(av.AgentId);
        await gate.WaitAsync();
        try
        {
            // The chosen row order is mapped back to item ids before being sent.
            var (ok, done) = await s.ReorderLayerAsync(av.Model, type, d.Order.Select(i => topFirst[i].Id).ToList(), default);
            SetStatus(ok
                ? tag.Where + " layer: " + string.Join(" over ", d.Order.Select(i => topFirst[i].Name)) + "; " + done + "."
                : "Not re-ordered: " + done);
        }
        finally
        {
            gate.Release();
        }
        // Runs after the gate is released, whether or not the re-order went through.
        RefreshAvatar(av);
    }

    private async Task TakeOffWornAsync(List<WornTag> worn)
    {
        // Tags without an item are dropped; the message shows only when none of the tags has one.
        var items = worn.Select(w => w.Item).OfType<InvItem>().ToList();
        if (items.Count == 0)
        {
            SetStatus("Only what attached it can take a temporary attachment off.");
            return;
        }
        // With 7 items this lists the first five names and adds " and 2 more".
        var what = string.Join(", ", items.Take(5).Select(i => i.Name)) + (items.Count > 5 ? $" and {items.Count - 5} more" : "");
        // Locked tags only add a warning; what actually stays on is left to the plan.
        var held = worn.Any(w => w.Locked) ? "\n\nSome are held on by RLV: those stay on." : "";
        if (!await MessageDialog.Confirm(this, "Take off", "Take off " + what + "?" + held)) { _active.Focus(); return; }
        _active.Focus();
        await WearAsync(items);
    }

    /// <summary>
    /// A null takeOff means act on the marked entries and ask what to do; a list skips the gesture
    /// path and the dialog, and choice stays "Take off".
    /// </summary>
    private async Task WearAsync(IReadOnlyList<InvItem>? takeOff = null)
    {
        if (Cur is not { Session: { Online: true } s } av)
        {
            SetStatus("Log in to wear things.");
            return;
        }
        if (takeOff == null)
        {
            // Gestures are switched on or off rather than worn.
            var marked = _active.MarkedOrCurrent()
                .Select(e => e is InvItem { IsLink: true } link && av.Model.Items.TryGetValue(link.AssetId, out var target) ? target : e)
                .ToList();
            // Links were resolved to their target items above, so a link to a gesture counts as a
            // gesture here.
            if (marked.Count > 0 && marked.All(e => e is InvItem { Type: "gesture" }))
            {
                var gestures = marked.Cast<InvItem>().ToList();
                // If any picked gesture is inactive, all are switched on; only when every one is
                // already active are they all switched off.
                var activate = gestures.Any(g => !s.IsGestureActive(g.Id));
                await SetGesturesAsync(av, gestures.Select(g => (g.Id, g.AssetId, g.Name)).ToList(), activate);
                return;
            }
        }
        // Entries in the wearing view are swapped for the item their tag refers to.
        IEnumerable<InvEntry> source = takeOff ?? _active.MarkedOrCurrent()
            .Select(e => WearingSpace.TagOf(e) is { Item: { } item } ? item : e);
        // Virtual folders are skipped, as is any item type not in this list.
        var picked = source.Where(e => e is InvFolder { IsVirtual: false }
            || e is InvItem { Type: "clothing" or "bodypart" or "object" or "link" }).ToList();
        if (picked.Count == 0)
        {
            SetStatus("Nothing to wear here: pick clothing, body parts, objects, or folders of them.");
            return;
        }
        // A folder is checked itself, an item through its parent folder.
        if (picked.Any(e => (e as InvFolder ?? av.Model.FindFolder(e.ParentId))?.IsLibrary == true))
        {
            SetStatus("That's in the Library: copy it to your inventory first (F5), then wear the copy.");
            return;
        }
        var hasFolder = picked.Any(e => e is InvFolder);
        // Checked only when no folder is picked; a link counts when its target is an object.
        var hasObject = !hasFolder && picked.Any(e => e is InvItem i &&
            (i.Type == "object" || i.IsLink && av.Model.Items.TryGetValue(i.AssetId, out var t) && t.Type == "object"));
        var what = picked.Count == 1 ? picked[0].Name : $"{picked.Count} picked";
        var choice = "Take off";
        var point = 0;
        if (takeOff == null)
        {
            var text = what + "\n\nAdd: puts them on alongside what you're wearing, knocking nothing off. Wear: also replaces what's on the same clothing layer or attachment point"
                + (Prefs.ConfirmWearReplace ? " (asks first)" : "") + ". "
                + (hasObject ? "Attach to: an attachment point you choose, instead of the object's own. " : "")
                + "Take off: takes them off."
                + (hasFolder ? " Replace outfit: takes off your other clothing and attachments first (body parts stay; HUDs too, unless the outfit brings another of the same)." : "");
            // The preference only decides whether Wear or Add comes first among the buttons.
            var first = Prefs.WearReplacesByDefault ? new[] { "Wear", "Add" } : new[] { "Add", "Wear" };
            choice = await MessageDialog.Show(this, "Wear", text, first.Concat(
                hasFolder ? new[] { "Take off", "Replace outfit", "Cancel" }
                : hasObject ? new[] { "Attach to…", "Take off", "Cancel" }
                : new[] { "Take off", "Cancel" }).ToArray());
            _active.Focus();
            if (choice == "Attach to…")
            {
                var on = new Dictionary<int, List<string>>();
                // Attachments are read on the thread pool and their item names grouped by point;
                // attachments whose item is not in the model are left out.
                foreach (var a in await Task.Run(() => s.Attachments()))
                {
                    if (!av.Model.Items.TryGetValue(a.Item, out var item)) continue;
                    if (!on.TryGetValue(a.Point, out var names)) on[a.Point] = names = new List<string>();
                    names.Add(item.Name);
                }
                var d = new AttachPointDialog(what, on);
                var ok = await d.ShowAsync(this);
                _active.Focus();
                // Point 0 is treated as no choice, the same as cancelling.
                if (!ok || d.Point == 0) return;
                point = d.Point;
                // Replace maps to Wear, but because point is now set, WearPickedAsync skips the
                // later replace-on-points step.
                choice = d.Replace ? "Wear" : "Add";
            }
        }
        // Cancel, or any text not listed, gives null and nothing is done.
        WearAction? act = choice switch
        {
            "Wear" => WearAction.Wear,
            "Add" => WearAction.Add,
            "Take off" => WearAction.TakeOff,
            "Replace outfit" => WearAction.ReplaceOutfit,
            _ => null,
        };
        if (act == null) return;
        await WearPickedAsync(av, s, picked, act.Value, point, choice, what);
    }

    private async Task WearPickedAsync(Avatar av, SlSession s, IReadOnlyList<InvEntry> picked,
        WearAction act, int point, string choice, string what)
    {
        var gate = AvatarHost.WearGate(av.AgentId);
        // Started before waiting on the gate, so it measures time spent queued behind another wear
        // as well.
        var waited = Stopwatch.StartNew();
        await gate.WaitAsync();
        try
        {
            if (av.Session != s || !s.Online) return;  // logged out while waiting for our turn
            SetStatus($"{choice}: {what}…");
            var before = new List<string>();
            // Steps before the grid call are reported only when one takes over 5 seconds.
            if (waited.Elapsed.TotalSeconds > 5) before.Add($"waiting for the previous wear {waited.Elapsed.TotalSeconds:0}s");
            var clock0 = Stopwatch.StartNew();
            var attached0 = await Task.Run(s.Attachments);
            var ctx = new RlvContext(attached0, null);
            if (clock0.Elapsed.TotalSeconds > 5) before.Add($"reading attachments {clock0.Elapsed.TotalSeconds:0}s");
            clock0.Restart();
            // Planning runs off the UI thread while holding the model lock.
            var plan = await Task.Run(() =>
            {
                lock (av.Model)
                    return RlvWear.PlanPicked(av.Model, s.Rlv, ctx, picked, act, point);
            });
            if (clock0.Elapsed.TotalSeconds > 5) before.Add($"planning {clock0.Elapsed.TotalSeconds:0}s");
            // An empty plan is never sent to the grid.
            var done = plan.IsEmpty ? "nothing to change" : await s.ApplyWearAsync(plan, av.Model);
            if (before.Count > 0) done += " (slow before the grid: " + string.Join(", ", before) + ")";
            if (!plan.IsEmpty)
            {
                var clock = Stopwatch.StartNew();
                // Waits 1.5 seconds before reading Current Outfit back from the grid.
                await Task.Delay(1500);
                await new OpRunner(s).RefreshTreeAsync(av.Model, SlSession.CofOf(av.Model), default);
                if (clock.Elapsed.TotalSeconds > 6) done += $" (reading Current Outfit back took {clock.Elapsed.TotalSeconds:0}s)";
            }
            var refused = plan.Refused.Count == 0 ? ""
                : " Held back: " + string.Join("; ", plan.Refused.Take(3)) + (plan.Refused.Count > 3 ? "…" : "") + ".";
            // Adds the overall time when the whole action, waiting included, took over 15 seconds.
            if (waited.Elapsed.TotalSeconds > 15) refused += $" Took {waited.Elapsed.TotalSeconds:0}s in all.";
            SetStatus((point > 0 ? "Attach to " + WearReplace.PointName(point) : choice) + ": " + what + ": " + done + "." + refused);
            RefreshAvatar(av);
            // Only objects just put on by a Wear with no chosen point go on to the replace check,
            // which runs while this method still holds the gate.
            if (act == WearAction.Wear && point == 0)
                await ReplaceOnPointsAsync(av, s, plan.Changes.Where(c => c.On && c.Item.Type == "object").Select(c => c.Item).ToList(),
                    choice + ": " + what + ": " + done + "." + refused);
        }
        catch (Exception ex)
        {
            // Any failure in reading, planning or applying ends here, and the finally still
            // releases the gate.
            SetStatus(choice + " didn't go through: " + ex.Message);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ReplaceOnPointsAsync(Avatar av, SlSession s, List<InvItem> wornNow, string before)
    {
        // Each displaced entry pairs an attachment, whose Point is shown, with its inventory item.
        var (displaced, _) = await WearReplace.FindAsync(s, av.Model, wornNow, default);
        if (displaced.Count == 0) return;
        var what = string.Join("\n", displaced.Select(d => $"  {d.Item2.Name} ({WearReplace.PointName(d.Item1.Point)})"));
        // With the confirmation preference off, displaced attachments are taken off without
        // asking.
        if (Prefs.ConfirmWearReplace)
        {
            var answer = await MessageDialog.Show(this, "Wear", string.Join(", ", wornNow.Select(i => i.Name))
                + " went on where these are also attached:\n\n" + what
                + "\n\nWear takes them off (as other viewers do). Keep both: leave them on, as Add would have.",
                "Take them off", "Keep both");
            _active.Focus();
            // Closing the dialog counts as Keep both.
            if (answer != "Take them off")
            {
                SetStatus(before + " Kept what was already on that point.");
                return;
            }
        }
        // Attachments are read again so the take-off plan sees what is on after the wear.
        var after = new RlvContext(s.Attachments(), null);
        WearPlan off;
        lock (av.Model)
            off = RlvWear.PlanPicked(av.Model, s.Rlv, after, displaced.Select(d => d.Item2).ToList(), WearAction.TakeOff, 0);
        var done = off.IsEmpty ? "nothing taken off" : await s.ApplyWearAsync(off, av.Model);
        // Lists up to three refused entries, unlike the main status which also marks more with an
        // ellipsis.
        var refused = off.Refused.Count == 0 ? "" : " Held back: " + string.Join("; ", off.Refused.Take(3)) + ".";
        SetStatus($"{before} Replaced: {done}.{refused}");
        RefreshAvatar(av);
    }

    private async Task OnWebLinkAsync(Avatar av, SlSession s, WebLinkRequest r)
    {
        // Ignores the request if the avatar has since moved to another session.
        if (av.Session != s) return;
        // Falls back to the owner's id when no name is found.
        var name = await s.NameAsync(r.OwnerId, r.OwnerIsGroup) ?? r.OwnerId.ToString();
        var what = $"{r.ObjectName} (owned by {name}) wants to open a web page";
        SetStatus(s.AvatarName + ": " + what + ": " + r.Url);
        Sound(av, SoundEvent.WebLink);
        // The target avatar is named only when more than one avatar is online.
        var lbl = _avatars.Count(a => a.Online) > 1 ? " (to " + NameOf(av) + ")" : "";
        _toasts.Show("Web page" + lbl, what + "." + (r.Message.Length > 0 ? " " + r.Message : ""), "Open…", () =>
        {
            // The page is offered (asked about, then opened) only if the avatar is still online
            // when Open is clicked. The last argument keeps the toast for 60s.
            if (av.Online) new WebLinkAsk { what = what, r = r, owner = this, av = av }.Ask();
        }, 60);
    }
}
