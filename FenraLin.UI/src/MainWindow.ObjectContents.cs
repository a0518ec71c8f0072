using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Rlv;

namespace FenraLin.UI;

/// <summary>
/// The main window: two panes, one inventory each, and a command line under them: a shell.
/// </summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>The active pane's avatar.</summary>
    private Avatar Cur => _paneAvatar.GetValueOrDefault(_active);
    /// <summary>The other pane's avatar.</summary>
    private Avatar OtherAvatar => _paneAvatar.GetValueOrDefault(Other);
    /// <summary>
    /// Both panes can show one avatar; reference identity, not equality, decides it, and an empty
    /// active pane is never "the same".
    /// </summary>
    private bool SameAvatar => Cur != null && ReferenceEquals(Cur, OtherAvatar);
    /// <summary>The inventory behind the active pane.</summary>
    private InventoryModel CurModel => Cur?.Model;
    /// <summary>
    /// Null when the active pane has no avatar; callers must check before queueing.
    /// </summary>
    private OpQueue CurQueue => Cur?.Queue;
    /// <summary>The session of the active pane's avatar.</summary>
    private SlSession CurSession => Cur?.Session;

    /// <summary>Completes the command line's verb or its one argument, bash-style, and says what it knows below.</summary>
    private bool CompleteCommandLine()
    {
        var r = CommandList.Complete(_cmd.Text ?? "", Cur?.Chat?.Commands, WindowCommands);
        // A null result means the line isn't a command, so the caller keeps the key for its own
        // use.
        if (r is not var (text, f)) return false;   // not a command at all
        _cmd.Text = text;
        _cmd.CaretIndex = text.Length;
        // Only several candidates are worth listing; with one, the completed text already says it
        // all.
        if (f.Count > 1) SetStatus(string.Join("  ", f));
        return true;
    }
    /// <summary>Opens a nearby object's or an attachment's contents in a pane.</summary>
    private bool OpenInside(PaneControl pane, InvEntry e)
    {
        var av = _paneAvatar.GetValueOrDefault(pane);
        if (av == null) return false;
        // HUDs are tried first, so a worn HUD never falls through to the generic attachment path
        // below.
        if (OpenHud(pane, av, e) || OpenHudContents(pane, av, e)) return true;
        ContentsOf target = null;
        var near = NearbySpace.TagOf(e);
        if (near != null)
            target = new ContentsOf(near.Object.Id, near.Object.LocalId, near.Object.Name, near.Object.Flags, false);
        else if (WearingSpace.TagOf(e) is WornTag wt && (wt.Kind is "Object" or "HUD" or "Temp")
               && (wt.Item != null || wt.Key != UUID.Zero))
        {
            // A temporary attachment has no inventory item, so it is found by its key and named
            // generically.
            var who = wt.Item?.Name ?? "the temporary attachment";
            var ug = av.Session;
            if (ug == null || !ug.Online) { SetStatus("Log in to look inside it."); return true; }
            // With an item, the attachment is looked up by the item's id; without one, by the worn
            // object's key.
            target = wt.Item != null ? ug.AttachmentObject(wt.Item.Id, who) : ug.AttachmentRoot(wt.Key, who);
            if (target == null) { SetStatus(who + " isn't attached in this region just now."); return true; }
        }
        // Neither a nearby object nor a worn object: the caller handles the entry some other way.
        if (target == null) return false;
        var sess = av.Session;
        if (sess == null || !sess.Online) { SetStatus("Log in to look inside it."); return true; }
        // The session is asked before anything opens, so a refused object never gets an empty
        // pane.
        if (sess.WhyNoContents(target) is { } why) { SetStatus($"Can't look inside {target.Name}: {why}."); return true; }
        var box = av.Contents.Open(target, e.ParentId, e.Id);
        pane.Navigate(box.Folder);
        _ = LoadContentsAsync(pane, box);   // the pane shows what the land says is inside
        return true;
    }
    /// <summary>Asks the land what's inside and files the answer.</summary>
    private async Task LoadContentsAsync(PaneControl pane, OpenBox box, bool quiet = false)
    {
        var av = _paneAvatar.GetValueOrDefault(pane); var s = av?.Session;
        if (av == null || s is not { Online: true }) return;
        if (!quiet) SetStatus("Asking what's inside " + box.Object.Name + "…");
        var (items, why) = await s.ObjectContentsAsync(box.Object);
        // Fill runs even when items is null, so the box records why it failed rather than staying
        // in its waiting state.
        av.Contents.Fill(box, items, why, s);
        RefreshAvatar(av);
        if (items == null) SetStatus($"Couldn't look inside {box.Object.Name}: {why}.");
        else if (!quiet) SetStatus(items.Count == 0 ? box.Object.Name + " is empty." : $"{box.Object.Name}: {items.Count} {(items.Count == 1 ? "thing" : "things")} inside.");
    }
    /// <summary>Looks inside the box again shortly, in whichever pane shows it by then.</summary>
    private void ReloadContentsSoon(OpenBox box)
        => Task.Delay(1500).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        { foreach (var p in new[] { _left, _right }) if (ReferenceEquals(ContentsSpace.BoxOf(p.CurrentFolder), box)) { _ = LoadContentsAsync(p, box, quiet: true); return; } }), TaskScheduler.Default);
    /// <summary>The content lines the active pane has picked (the marked ones, or the line under the cursor when nothing is marked).</summary>
    private List<ContentTag> ContentPicked()
        => _active.MarkedOrCurrent().Select(ContentsSpace.TagOf).OfType<ContentTag>().ToList();
    private async Task ContentCopyInAsync(Avatar av, OpenBox box, List<InvEntry> entries)
    {
        if (!NearOnline(av, out var s)) return;
        var other = _paneAvatar.GetValueOrDefault(Other);
        // Items go in only from the same avatar's inventory; the other pane must show the avatar
        // whose box is open.
        if (!ReferenceEquals(other, av)) { SetStatus("The object's contents are open for another avatar."); return; }
        var worn = av.Model.WornItemIds();
        var ok = new List<InvItem>(); var skip = "";
        foreach (var e in entries)
        {
            // Folders are skipped, not refused outright; the last reason seen is what gets
            // reported.
            if (e is not InvItem it) { skip = "folders can't go in, only the things in them"; continue; }
            if (s.WhyNoCopyIn(box.Object, it, worn.Contains(it.Id)) is { } w) skip = w;
            else ok.Add(it);
        }
        if (ok.Count == 0) { SetStatus($"Nothing there can go into {box.Object.Name}: {skip}."); return; }
        var names = ok.Count == 1 ? ok[0].Name : $"{ok.Count} things";
        var nscr = ok.Count(i => i.Type == "lsltext");
        // "a copy of" is left out only when every item is no-copy; a mixed set still says copy.
        var msg = $"Put {(ok.Count(i => !i.CanCopy) == ok.Count ? "" : "a copy of ")}{names} into {box.Object.Name}?"
            + (nscr > 0 ? $"\n\n{(nscr == 1 && ok.Count == 1 ? "The script starts" : nscr == 1 ? "1 script starts" : $"{nscr} scripts start")} running in it." : "")
            + (ok.Count(i => !i.CanCopy) is var nc and > 0 ? $"\n\n{(nc == 1 && ok.Count == 1 ? "It's" : $"{nc} of them are")} no copy: moved out of your inventory into the object, not copied." : "")
            + (box.Object.YouOwn ? "" : "\n\nThe object isn't yours: what goes in belongs to its owner.")
            + (entries.Count > ok.Count ? $"\n\n{entries.Count - ok.Count} of those marked can't go in and stay ({skip})." : "");

        if (!await MessageDialog.Confirm(this, "Put into the object", msg)) { _active.Focus(); return; }
        _active.Focus();
        // Marks are cleared before sending, so a second run can't resend the same items.
        _active.Marked.Clear();
        string failed = null;         // one rejection stops the run
        foreach (var it in ok)
            failed ??= s.CopyIntoObject(box.Object, it, worn.Contains(it.Id));
        SetStatus(failed == null ? $"Putting {names} into {box.Object.Name}." : "Not put in: " + failed + ".");
        // The put is fire-and-forget, so the box is looked at again later instead of being updated
        // here.
        ReloadContentsSoon(box);
    }
    /// <summary>One content line: a notecard's text or a script's source, read from inside the object, or a picture; anything else shows its details. Notecards keep their text between reads; scripts are read again every time.</summary>
    private async Task ContentOpenAsync(Avatar av, ContentTag t)
    {
        var it = t.Content.Item;
        // Only notecards, scripts and pictures open as content; everything else goes to details.
        if (!(it.Type is "notecard" or "lsltext") && !it.IsPicture)
        { await ContentDetailsAsync(av, t); return; }
        if (!NearOnline(av, out var s)) return;
        if (it.IsPicture && RlvBlocksView("viewtexture", "Viewing textures")) return;
        if (it.Type == "notecard" && RlvBlocksView("viewnote", "Reading notecards")) return;
        if (it.Type == "lsltext" && RlvBlocksView("viewscript", "Reading scripts")) return;
        if (s.WhyNoRead(t.Box.Object, t.Content) is { } why)
        {
            SetStatus($"Can't open {it.Name}: {why}.");
            return;
        }
        if (it.IsPicture)
        {
            await ViewTextureAsync(it);
            return;
        }
        // Notecards are cached by asset id, which changes when the text changes; a zero asset id
        // has no cache entry to trust.
        var text = it.Type == "notecard" && it.AssetId != UUID.Zero ? TextCache.Get(it.AssetId) : null;   // a notecard keeps its text between reads; scripts read again every time
        var source = "kept from an earlier read";
        if (text == null)
        {
            SetStatus($"Reading \"{it.Name}\" inside {t.Box.Object.Name}…");
            var r = await s.ReadObjectTextAsync(t.Box.Object, t.Content);
            if (r.Text == null) { SetStatus($"Couldn't read \"{it.Name}\": {r.Why}."); return; }
            text = r.Text;
            if (it.Type == "notecard" && it.AssetId != UUID.Zero) TextCache.Put(it.AssetId, text, null);
            source = "read from inside the object";
            SetStatus("Read \"" + it.Name + "\".");
        }
        // Saving as a file: scripts you may modify, notecards you created.
        var yourMask = s.YourMask(t.Box.Object, t.Content);
        // 0x4000 is the modify bit in the permission mask returned by YourMask; a null canSave
        // means saving is allowed.
        var canSave = it.Type == "lsltext"
            ? ((yourMask & 0x4000u) != 0 ? null : "Only scripts you may modify can be saved as a file.")
            : it.CreatorId == av.AgentId ? null : "Only notecards you created can be saved as a file (Second Life's rules for viewers).";
        var win = new TextViewWindow(it.Name, "inside " + t.Box.Object.Name, text, source, it.Type == "lsltext",
            () => ContentDetailsAsync(av, t), canSave);
        await win.ShowDialog(this);
        _active.Focus();
    }
    /// <summary>Details of one content line: what it is, what it is inside, who made it and what the next owner may do.</summary>
    private async Task ContentDetailsAsync(Avatar av, ContentTag t)
    {
        var it = t.Content.Item;
        var lines = new List<(string, string)> { ("Name", it.Name), ("Inside", t.Box.Object.Name), ("Type", TypeNames.Label(it.Type)) };
        if (it.Desc.Length > 0) lines.Add(("Description", it.Desc));
        // The creator is named only while online; offline the key is all there is.
        if (it.CreatorId != UUID.Zero)
            lines.Add(("Creator", av.Session is { Online: true } s ? await s.NameAsync(it.CreatorId) ?? it.CreatorId.ToString() : it.CreatorId.ToString()));
        if (t.Content.Running is { } running) lines.Add(("Script", (running ? "running" : "not running") + (t.Content.Mono ? ", Mono" : ", LSL2")));
        lines.Add(("You may", PermsText(it.OwnerMask)));
        lines.Add(("Next owner", PermsText(it.NextOwnerMask)));
        await new LinesDialog(it.Name, lines).ShowAsync(this);
        _active.Focus();
    }
    /// <summary>"Properties" on content lines: changes them in a dialog and says what changed.</summary>
    private async Task ContentPropsAsync(Avatar av, List<ContentTag> tags)
    {
        if (!NearOnline(av, out var s)) return;
        var box = tags[0].Box;
        var dlg = new ContentPropsDialog(s, box.Object, tags.Select(t => t.Content).ToList());
        if (!await dlg.ShowAsync(this)) { _active.Focus(); return; }
        _active.Focus();
        var (ok, bad, named) = dlg.Save();
        // named counts as one change, so renaming just the object reads "it". E.g. ok 0 and named
        // true gives "Changing it", while ok 2 and named false gives "Changing 2 things".
        SetStatus(bad != null && ok == 0 && !named ? "Not changed: " + bad + "."
            : ok == 0 && !named ? "Nothing changed."
            : $"Changing {(ok + (named ? 1 : 0) == 1 ? "it" : $"{ok} things")} inside {box.Object.Name}." + (bad != null ? " Some weren't: " + bad + "." : ""));
        // Nothing was sent when nothing changed, so there's no point looking again.
        if (ok > 0 || named) ReloadContentsSoon(box);
    }
    /// <summary>"Del" on content lines: deletes them from the object after asking; the lines go when the land's answer is looked at again.</summary>
    private async Task ContentDeleteAsync(Avatar av, List<ContentTag> tags)
    {
        if (!NearOnline(av, out var s)) return;
        var box = tags[0].Box;
        // Deleting needs the right to change the object itself; the individual items' permissions
        // aren't asked here.
        var reason = s.WhyNoChange(box.Object);
        if (reason != null) { SetStatus($"Can't delete from {box.Object.Name}: {reason}."); return; }
        var names = tags.Count == 1 ? tags[0].Content.Item.Name : $"{tags.Count} things";
        if (!await MessageDialog.Confirm(this, "Delete from the object",
               $"Delete {names} from {box.Object.Name}?\n\nAn object's contents have no Trash: {(tags.Count == 1 ? "it's" : "they're")} gone for good."))
        { _active.Focus(); return; }
        _active.Focus();
        _active.Marked.Clear();                // the marks go with them
        // Each line is deleted in its own box's object, though the status and reload use the first
        // line's box.
        foreach (var t in tags) s.DeleteFromObject(t.Box.Object, t.Content);
        SetStatus($"Deleting {names} from {box.Object.Name}.");
        // The lines stay until the reload, since deletes are sent without waiting for an answer.
        ReloadContentsSoon(box);
    }
}
