/*
 * Handles the inventory slash commands and the function-key bar of the main window. Each command
 * checks that an inventory is ready, resolves names through InvPick.Named starting from the folder
 * the active panel shows, and validates the request. It then queues an op through AddOpsAsync and
 * moves the panel, returning null or a message for the user. For the key bar, key events feed
 * ModifierChanged, which keeps _heldMods and repaints only when the held set changes. UpdateKeyBar
 * then fills ten boxes from KeyLabels, which picks the Alt, Control or plain/Shift label set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using LibreMetaverse;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    #region inventory commands

    // Each command answers null when it went through, otherwise what to tell the user.
    private string? Goto(string rest)
    {
        // The steps below dereference av.Model with !, relying on a null answer here meaning the
        // avatar's model is available.
        var why = InventoryNotReady("/goto", out var av);
        if (why != null) return why;
        var target = rest.Trim();
        if (target.Length == 0) return "Where? /goto <a folder or something's name>, /goto .. (up), /goto / (the top).";
        if (target == "/") { _active.Navigate(null); return null; }
        if (target == "..")
        {
            // Here is null at the top, so ".." has nowhere to go.
            if (Here is not { } cur) return "Already at the top.";
            // The second argument selects the folder just left inside its parent.
            _active.Navigate(av.Model!.FindFolder(cur.ParentId), cur.Id);
            return null;
        }
        // Virtual entries are never matched, and the search starts from the folder shown.
        var (e, _, msg) = InvPick.Named(av.Model!, target, x => !x.IsVirtual, here: Here);
        if (e == null) return msg;
        // A folder is opened; any other entry opens its parent with that entry selected.
        if (e is InvFolder f) _active.Navigate(f);
        else _active.Navigate(av.Model!.FindFolder(e.ParentId), e.Id);
        return null;
    }

    private async Task<string?> MkdirCommandAsync(string rest)
    {
        var why = InventoryNotReady("/mkdir", out var av);
        if (why != null) return why;
        var name = rest.Trim();
        if (name.Length == 0) return "What's it called? /mkdir <name> makes it in the folder the panel shows.";
        // A 63-character name passes; 64 is refused.
        if (name.Length > 63) return "Names can be at most 63 characters in Second Life.";
        if (Here is not { } parent) return "Open a folder first: /mkdir makes the new one inside it.";
        if (WhyNotTarget(parent) is { } why2) return $"Can't make a folder here: {why2}.";
        // The folder gets a fresh random id, which the navigation afterwards uses to select it.
        var op = new CreateFolderOp
        {
            Target = UUID.Random().ToString(), TargetName = name,
            Name = name, Parent = parent.Id.ToString(), ParentName = av.Model!.PathOf(parent),
        };
        await AddOpsAsync([op]);
        // select the new folder by the id written on the op
        _active.Navigate(av.Model!.FindFolder(parent.Id) ?? parent, op.TargetId);
        return null;
    }

    private async Task<string?> ToFolderCommandAsync(string rest, string cmd)
    {
        var why = InventoryNotReady(cmd, out var av);
        if (why != null) return why;
        // For "Shopping list to Notecards", split holds ("Shopping list", "Notecards"); null means
        // no such split was found.
        var split = SplitTo(rest);
        if (split == null) return $"{cmd} <name> to <folder>: {cmd} Shopping list to Notecards.";
        var (name, destName) = split.Value;
        var model = av.Model!;
        var (e, _, msg1) = InvPick.Named(model, name, x => !x.IsVirtual, Here);
        if (e == null) return msg1;
        // Only folders can match the destination, so a non-folder hit ends with msg2.
        var (dest, _, msg2) = InvPick.Named(model, destName, IsFolder, Here);
        if (dest is not InvFolder f) return msg2;
        if (WhyNotTarget(f) is { } why3) return $"Can't put things in {model.PathOf(f)}: {why3}.";
        switch (cmd)
        {
            case "/move":
                // The worn item ids are passed so worn things are refused.
                if (WhyNotMovable(e, model.WornItemIds()) is { } why4)
                    return $"\"{e.Name}\" can't be moved: {why4}.";
                // This stops a folder from being moved into itself or into one of its own
                // subfolders, which would make a cycle.
                if (e is InvFolder mf && IsInside(f, mf)) return "A folder can't go inside itself.";
                if (e.ParentId == f.Id) return $"\"{e.Name}\" is already in {model.PathOf(f)}.";
                await AddOpsAsync([new MoveOp
                {
                    Target = e.Id.ToString(), TargetName = DisplayName(e), IsFolder = e.IsFolder,
                    OldParent = e.ParentId.ToString(), NewParent = f.Id.ToString(), NewParentName = model.PathOf(f),
                    ToTrash = model.Trash?.Id == f.Id,
                }]);
                return null;
            case "/copy":
                if (InvRules.WhyNotCopyable(model, av.Queue!, e, f) is { } why5)
                    return $"\"{e.Name}\" can't be copied: {why5}.";
                // Confirmation is asked only when the preference is on; focus returns to the panel
                // whatever the answer.
                if (Prefs.ConfirmCopy)
                {
                    var ok = await MessageDialog.Confirm(this, "Copy",
                        $"Copy \"{DisplayName(e)}\" to {model.PathOf(f)}?");
                    _active.Focus();
                    if (!ok) return "Nothing copied.";
                }
                await AddOpsAsync([new CopyOp
                {
                    Target = e.Id.ToString(), TargetName = DisplayName(e), IsFolder = e.IsFolder,
                    Dest = f.Id.ToString(), DestName = model.PathOf(f),
                }]);
                return null;
            // Any command other than /move and /copy lands here.
            default: // /link
                // LinkTarget can hand back an entry other than e, and the op is built from that
                // entry t.
                var (live, off) = InvRules.LinkTarget(model, av.Queue!, e, f);
                if (live is not { } t) return $"\"{e.Name}\" can't be linked there: {off}.";
                await AddOpsAsync([new LinkOp
                {
                    Target = t.Id.ToString(), TargetName = DisplayName(t), IsFolder = t.IsFolder,
                    Dest = f.Id.ToString(), DestName = model.PathOf(f),
                }]);
                return null;
        }
    }

    private async Task<string?> DeleteCommandAsync(string rest)
    {
        var why = InventoryNotReady("/delete", out var av);
        if (why != null) return why;
        // The blank check trims, but the untrimmed text goes to InvPick.Named.
        if (rest.Trim().Length == 0) return "What? /delete <its name> moves it to Trash.";
        var (e, _, msg) = InvPick.Named(av.Model!, rest, x => !x.IsVirtual, here: Here);
        if (e == null) return msg;
        await DeleteAsync([e], ask: true);
        return null;
    }

    private async Task<string?> UndoCommandAsync()
    {
        var why = InventoryNotReady("/undo", out var av);
        if (why != null) return why;
        var recent = av.Queue!.ReadJournal();
        var undone = av.Queue.UndoneIds(recent);
        // The first done entry that is not itself an undo and has not been undone is taken as the
        // newest change.
        var last = recent.FirstOrDefault(o => o.Status == OpStatus.Done && o.UndoOf == null && !undone.Contains(o.Id));
        if (last == null) return "Nothing to undo (/history lists the changes).";
        InvOp? op;
        string? why2;
        // Locking the model keeps other code that locks on it from changing it while the inverse
        // is worked out.
        lock (av.Model!)
            (op, why2) = Undo.Inverse(last, av.Model);
        // If the newest change has no inverse, no older change is tried.
        if (op == null) return $"The newest change can't be undone ({last.Describe()}): {why2}. /history lists the others.";
        var ok = await MessageDialog.Confirm(this, "Undo", "Undo this change?\n\n" + last.Describe());
        _active.Focus();
        if (!ok) return "Nothing undone.";
        await AddOpsAsync([op]);
        return null;
    }

    private Task<string?> WearingCommand()
    {
        var av = Cur;
        if (av == null) return Task.FromResult<string?>("/wearing needs an avatar in this panel (Alt+F1, Alt+F2).");
        if (av.Wearing.Folder.Items.Count == 0)
            return Task.FromResult<string?>("Nothing is listed as worn yet (log in, or wait for the outfit to load).");
        _active.Navigate(av.Wearing.Folder);
        return Task.FromResult<string?>(null);
    }

    #endregion

    // ----- which modifier keys are down, for the key bar -----

    // Left and right Shift, Ctrl and Alt; any other key adds no modifier.
    private static KeyModifiers ModifierOf(Key k) => k switch
    {
        Key.LeftShift or Key.RightShift => KeyModifiers.Shift,
        Key.LeftCtrl or Key.RightCtrl => KeyModifiers.Control,
        Key.LeftAlt or Key.RightAlt => KeyModifiers.Alt,
        _ => KeyModifiers.None,
    };

    // Holding a modifier redraws the bar, the way MC labels its keys for the
    // modifier you're holding - but without a repaint when nothing changes,
    // which is most keystrokes.
    private void ModifierChanged(KeyEventArgs e, bool down)
    {
        // The event's modifiers may not yet count the key being pressed, or may still count the
        // one released, so that key's own flag is added or removed. Pressing LeftCtrl with none
        // held gives Control; releasing it gives None.
        var m = ModifierOf(e.Key);
        var now = down ? e.KeyModifiers | m : e.KeyModifiers & ~m;
        // Most keystrokes leave the set unchanged and cause no repaint.
        if (now == _heldMods) return;
        _heldMods = now;
        UpdateKeyBar();
    }

    // Boxes 1-10 of the key bar; an empty label disables its box.
    private void UpdateKeyBar()
    {
        // Before a panel is active there is nothing to label.
        if (_active == null) return;
        var labels = KeyLabels();
        for (int box = 1; box <= 10; box++)
            _keys.Set(box, labels[box], labels[box].Length > 0);
    }

    // Index 1-10 is the function key; index 0 is unused.
    private string[] KeyLabels()
    {
        // Eleven slots, all empty, so any box not set below stays disabled.
        var k = Enumerable.Repeat("", 11).ToArray();
        // Alt wins over Control and Shift, so Alt+Ctrl shows the Alt set.
        if (_heldMods.HasFlag(KeyModifiers.Alt))
        {
            k[1] = "Left";
            k[2] = "Right";
            k[6] = "Link";
            k[7] = "Find";
            return k;
        }
        if (_heldMods.HasFlag(KeyModifiers.Control))
        {
            var cur = _active.Current;
            // Details and Props need a real current entry; a virtual one blanks them.
            bool real = cur != null && !cur.IsVirtual;
            k[3] = real ? "Details" : "";
            k[4] = real ? "Props" : "";
            k[6] = _active.MarkedOrCurrent().Any(e => !e.IsVirtual) ? "BulkRen" : "";
            return k;
        }
        k[1] = "Help";
        k[2] = "Menu";
        k[9] = "PullDn";
        k[10] = "Quit";
        var entries = _active.MarkedOrCurrent();
        bool many = entries.Count > 1;
        var current = _active.Current;
        var folder = _active.CurrentFolder;
        // The view counts as virtual if any chosen entry is virtual, or if, outside search
        // results, the shown folder is.
        bool isVirtual = entries.Any(e => e.IsVirtual)
            || (!_active.InResults && folder is { IsVirtual: true });
        if (!isVirtual)
        {
            InventoryLabels(k, entries, many, folder);
            // Shift only replaces box 4 in the inventory set; it changes nothing for virtual
            // entries.
            if (_heldMods.HasFlag(KeyModifiers.Shift))
                k[4] = folder != null && !folder.IsVirtual && !folder.IsLibrary ? "New" : "";
            return k;
        }
        VirtualLabels(k, entries, many, current, folder);
        return k;
    }

    private void InventoryLabels(string[] k, IReadOnlyList<InvEntry> entries, bool many, InvFolder? folder)
    {
        var model = CurModel;
        bool library = model != null && entries.Any(e => model.InLibrary(e));
        bool canMkdir = folder != null && !folder.IsVirtual && !folder.IsLibrary && !_active.InResults;
        k[7] = canMkdir ? "Mkdir" : "";
        // With nothing chosen, only boxes 1, 2, 7, 9 and 10 can carry labels.
        if (entries.Count == 0) return;

        // a link is judged by the item it points at
        InvEntry first = entries[0];
        // Only the first entry is resolved, and only when the linked item is in the model's Items.
        if (entries[0] is InvItem { IsLink: true } link && CurModel?.Items.TryGetValue(link.AssetId, out var target) == true)
            first = target;

        if (!many) k[3] = "View";
        // Entries from the library leave box 4 blank.
        if (library) k[4] = "";
        else k[4] = !many && first is InvItem { Type: "notecard" or "lsltext" } ? "Edit" : "Props";

        string give;
        // Box 5 depends on what the other panel shows, checked in order. A contents box gives
        // PutIn, and only when every entry is a non-link item. A current friend who is not former,
        // or a person from grid search, gives Give, as does a different avatar in the other panel.
        // A group's notices give Notice for a single item. Anything else gives Copy.
        var otherFolder = Other.CurrentFolder;
        if (otherFolder != null && ContentsSpace.BoxOf(otherFolder) != null)
            give = entries.All(e => e is InvItem { IsLink: false }) ? "PutIn" : "";
        else if (Other.Current is { } h
                 && (FriendsSpace.FriendOf(h) is { Former: false } || GridSearchSpace.HitOf(h) is { Kind: DirKind.Person }))
            give = "Give";
        else if (!SameAvatar && OtherAvatar != null)
            give = "Give";
        else if (Other.CurrentFolder is { } notices && GroupsSpace.PartOf(notices) is { Kind: GroupPartKind.Notices })
            give = many || entries[0] is not InvItem ? "" : "Notice";
        else
            give = "Copy";
        k[5] = give;

        // With no model the worn set is empty.
        var worn = CurModel?.WornItemIds() ?? new HashSet<UUID>();
        bool movable = !library && CurModel != null && entries.Any(e => WhyNotMovable(e, worn) == null);
        bool renamable = !many && !library && CurModel != null && CurQueue != null
            && InvRules.WhyNotRenamable(CurModel, CurQueue, entries[0]) == null;
        // One movable or renamable entry shows RenMov; several show Move only if at least one can
        // be moved.
        k[6] = many ? (movable ? "Move" : "") : (movable || renamable ? "RenMov" : "");
        // Delete is hidden when every entry already sits under Trash; with no model, movable is
        // false, so the box stays empty anyway.
        bool inTrash = CurModel != null && entries.All(e => CurModel!.SystemAncestor(e, new[] { "trash" }) != null);
        k[8] = movable && !inTrash ? "Delete" : "";
    }
}
