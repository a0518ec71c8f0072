/*
 * Inventory actions for the main window: bulk rename, new folder, link, give, delete to Trash and
 * cleanup-list tagging, all working on what is marked in the active pane or under its cursor. Most
 * of them check that the current avatar has a model and an op queue, sort the picked entries
 * through rule checks while tallying skip reasons, confirm in a dialog and then queue the
 * resulting ops through AddOpsAsync. Cleanup tagging is the exception: it writes the per-avatar
 * CleanupList directly instead of queuing ops. Results and refusals go to the status bar, and
 * focus is handed back to the active pane after each dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Hosting;
using FenraLin.Media;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;

namespace FenraLin.UI;

/// <summary>The main window: two inventory panes, a status bar, an ops queue.</summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk
{
    /// <summary>
    /// Entries with no cleanup tag pass through unchanged. A cleanup-list entry becomes its real
    /// inventory entry only when its tag has an empty Status; otherwise it maps to null, and OfType
    /// drops it, as it also drops a null Real.
    /// </summary>
    private List<InvEntry> Picked() =>
        _active.MarkedOrCurrent()
            .Select(e =>
            {
                CleanupTag? tag = CleanupSpace.TagOf(e);
                return tag is null ? e : tag.Status.Length == 0 ? tag.Real : null;
            })
            .OfType<InvEntry>()
            .ToList();

    /// <summary>F2: rename the picked things in bulk: prefix, suffix, replace, numbers.</summary>
    private async Task BulkRenameAsync()
    {
        InventoryModel? model = CurModel;
        OpQueue? queue = CurQueue;
        if (model is null || queue is null) return;
        var picked = _active.MarkedOrCurrent();
        if (picked.Count == 0) return;
        // One RenameScope carries the model, queue and owner window, and its MakeCandidate turns
        // each picked entry into a dialog candidate.
        var dialog = new BulkRenameDialog(picked.Select(new RenameScope { model = model, queue = queue, owner = this }.MakeCandidate)
            .ToList());
        bool shown = await dialog.ShowAsync(this);
        // Focus goes back to the pane whether or not the dialog was confirmed; nothing is queued
        // if it was cancelled or produced no renames.
        _active.Focus();
        if (!shown || dialog.Renames.Count == 0) return;
        // Folders get a RenameFolderOp and everything else an UpdateItemOp; both record the old
        // name alongside the new one, and TargetName holds the entry's path for display.
        await AddOpsAsync(dialog.Renames.Select(r => r.Entry is InvFolder folder
            ? (InvOp)new RenameFolderOp
            {
                Target = folder.Id.ToString(), TargetName = model.PathOf(folder),
                OldName = folder.Name, NewName = r.NewName,
            }
            : new UpdateItemOp
            {
                Target = r.Entry.Id.ToString(), TargetName = model.PathOf(r.Entry),
                OldName = r.Entry.Name, NewName = r.NewName,
            }).ToList());
    }

    /// <summary>F7 in the folder panel: a new folder in the panel's current folder, straight away.</summary>
    private async Task MkdirAsync()
    {
        if (CurModel is null || CurQueue is null) return;
        // Search results have no single parent folder, so the pane must be showing a real folder.
        if (_active.InResults || _active.CurrentFolder is not { } parent)
        {
            SetStatus("Open a folder first, then F7 makes a folder inside it.");
            return;
        }
        // Somewhere you couldn't put anything: say so instead of letting the server refuse by name.
        if (WhyNotTarget(parent) is { } denied)
        {
            SetStatus($"Can't make a folder here: {denied}.");
            return;
        }
        string? name = (await InputDialog.Ask(this, "Make folder",
            $"New folder in {CurModel.PathOf(parent)}:", "", false))?.Trim();
        _active.Focus();
        if (string.IsNullOrEmpty(name)) return;
        // For example, a 70-character name keeps only its first 63 characters.
        if (name.Length > 63) name = name[..63];       // inventory names really are capped at 63
        var op = new CreateFolderOp
        {
            Target = UUID.Random().ToString(), TargetName = name,
            Name = name, Parent = parent.Id.ToString(), ParentName = CurModel.PathOf(parent),
        };
        await AddOpsAsync([op]);
        // The parent is looked up again in the model after queuing, falling back to the old object
        // if it isn't found, and the cursor is put on the new folder's id.
        _active.Navigate(CurModel.FindFolder(parent.Id) ?? parent, op.TargetId);
    }

    private async Task LinkAsync()
    {
        if (CurModel is null || CurQueue is null) return;
        var picked = _active.MarkedOrCurrent();
        if (picked.Count == 0) return;
        // Destination hands back a reason through whyNot when there is no usable target folder,
        // and that reason goes straight into the status text.
        InvFolder? dest = Destination(out string whyNot);
        if (dest is null)
        {
            SetStatus($"Can't link: {whyNot}.");
            return;
        }
        var ops = new List<InvOp>();
        var skipped = new Dictionary<string, int>();
        foreach (InvEntry e in picked)
        {
            (InvEntry? target, string why) = InvRules.LinkTarget(CurModel, CurQueue, e, dest);
            if (target is null)
            {
                // Count tallies skip reasons by their text, and Skipped turns the tally into a
                // suffix for the status message.
                Count(skipped, why);
                continue;
            }
            // Two marks of the same thing, or a folder and a tick of it, make ONE link.
            if (!ops.OfType<LinkOp>().Any(o => o.TargetId == target.Id))
                ops.Add(new LinkOp
                {
                    Target = target.Id.ToString(), TargetName = DisplayName(target),
                    IsFolder = target.IsFolder, Dest = dest.Id.ToString(), DestName = CurModel.PathOf(dest),
                });
        }
        if (ops.Count == 0)
        {
            SetStatus("Nothing to link." + Skipped(skipped));
            return;
        }
        _active.Focus();
        await AddOpsAsync(ops);
        // The skip summary is appended to whatever status text AddOpsAsync left in the message
        // bar, instead of replacing it.
        if (skipped.Count > 0) SetStatus(_message.Text + Skipped(skipped));
    }

    /// <summary>F8: what one avatar can be given out of these things, with what's left and why not.</summary>
    private (List<InvEntry> ok, Dictionary<string, int> skipped, int noCopy) Givable(Avatar from,
        IReadOnlyList<InvEntry> entries)
    {
        // The worn set is built once for the whole list and shared by every WhyNotGivable check.
        InventoryModel model = from.Model;
        HashSet<UUID> worn = model.WornItemIds();
        var ok = new List<InvEntry>();
        var skipped = new Dictionary<string, int>();
        int noCopy = 0;
        foreach (InvEntry e in entries)
        {
            if (InvRules.WhyNotGivable(model, from.Queue, e, worn) is not { } why)
            {
                ok.Add(e);
                // noCopy sums NoCopyCount over accepted entries only; skipped ones add nothing to
                // the warning.
                noCopy += InvRules.NoCopyCount(e);
            }
            else
                Count(skipped, why);
        }
        return (ok, skipped, noCopy);
    }

    private async Task GiveAsync(IReadOnlyList<InvEntry> entries)
    {
        // This path gives between the two avatars loaded here: the current one gives, and the
        // destination folder comes from the other panel.
        Avatar from = Cur, to = OtherAvatar;
        string fromName = NameOf(from), toName = NameOf(to);
        // Offers ride Second Life messages: both have to be here.
        var offline = new[] { from, to }.Where(a => !a.Online).Select(NameOf).ToList();
        if (offline.Count > 0)
        {
            SetStatus($"Giving needs both avatars logged in here: {string.Join(" and ", offline)} " +
                      $"{(offline.Count == 1 ? "isn't" : "aren't")}. F2 logs in.");
            return;
        }
        // The other panel, if it shows a folder the other avatar can take things into.
        if (Other.InResults || Other.CurrentFolder is not { } dest)
        {
            SetStatus($"Open a folder in {toName}'s panel first: that's where the things go.");
            return;
        }
        if (WhyNotTarget(to.Model, dest) is { } destWhy)
        {
            SetStatus($"Can't give into {dest.Name}: {destWhy}.");
            return;
        }
        // The RLV check runs on the giver's session against the recipient's agent id, and any
        // restriction text it returns stops the give.
        if (from.Session.Rlv.CheckGive(to.AgentId) is { } restricted)
        {
            SetStatus($"{fromName}: {restricted} (RLV).");
            return;
        }
        // No-copy pieces move out of the giver's inventory.
        (List<InvEntry> ok, Dictionary<string, int> skipped, int noCopy) = Givable(from, entries);
        if (ok.Count == 0)
        {
            SetStatus("Nothing to give." + Skipped(skipped));
            return;
        }
        string risk = noCopy == 0
            ? $"Everything is copyable: {fromName} keeps the originals."
            : $"{noCopy} no-copy item(s) will move to {toName} and leave {fromName}'s inventory.";
        if (!await MessageDialog.Confirm(this, "Give",
                $"Give {Describe(ok)} from {fromName} to {toName}, into {to.Model.PathOf(dest)}?\n\n{risk}{Skipped(skipped)}"))
        {
            _active.Focus();
            return;
        }
        // Unlike GiveToPersonAsync, these ops carry a destination folder in the recipient's
        // inventory.
        await AddOpsAsync(ok.Select(e => (InvOp)new GiveOp
        {
            Target = e.Id.ToString(), TargetName = DisplayName(e), IsFolder = e.IsFolder,
            Recipient = to.AgentId.ToString(), RecipientName = toName,
            Dest = dest.Id.ToString(), DestName = to.Model.PathOf(dest),
        }).ToList());
        _active.Focus();
    }

    /// <summary>The shared give path: a normal inventory offer to anybody.</summary>
    private async Task GiveToPersonAsync(Avatar from, UUID to, string toName, IReadOnlyList<InvEntry> entries)
    {
        string fromName = NameOf(from);
        // The pattern also rejects a null Session, not just one that is offline.
        if (from.Session is not { Online: true } session)
        {
            SetStatus($"Giving needs {fromName} logged in (F2).");
            return;
        }
        if (session.Rlv.CheckGive(to) is { } restricted)
        {
            SetStatus($"{fromName}: {restricted} (RLV).");
            return;
        }
        (List<InvEntry> ok, Dictionary<string, int> skipped, int noCopy) = Givable(from, entries);
        if (ok.Count == 0)
        {
            SetStatus("Nothing to give." + Skipped(skipped));
            return;
        }
        string risk = noCopy == 0
            ? $"Everything is copyable: {fromName} keeps the originals."
            : $"{noCopy} no-copy item(s) will leave {fromName}'s inventory (back if {toName} declines).";
        if (!await MessageDialog.Confirm(this, "Give",
                $"Offer {Describe(ok)} to {toName}?\n\nThey get a normal inventory offer and decide. {
                    risk}{Skipped(skipped)}"))
        {
            _active.Focus();
            return;
        }
        // These GiveOps carry only the recipient and no destination folder.
        await AddOpsAsync(ok.Select(e => (InvOp)new GiveOp
        {
            Target = e.Id.ToString(), TargetName = DisplayName(e), IsFolder = e.IsFolder,
            Recipient = to.ToString(), RecipientName = toName,
        }).ToList());
        _active.Focus();
    }

    /// <summary>The shared delete path: the picked (or given) things to Trash, with an optional dialog skip.</summary>
    private async Task<List<InvEntry>> DeleteAsync(IReadOnlyList<InvEntry>? given = null, bool ask = true)
    {
        // Every early exit and a cancelled dialog return this empty list, so callers can tell that
        // nothing was queued.
        var none = new List<InvEntry>();
        InventoryModel? model = CurModel;
        OpQueue? queue = CurQueue;
        if (model is null || queue is null) return none;
        // Entries passed in by a caller take precedence over the pane's marks or cursor.
        var picked = given ?? _active.MarkedOrCurrent();
        if (picked.Count == 0) return none;
        InvFolder? trash = model.Trash;
        if (trash is null)
        {
            SetStatus("Couldn't find your Trash folder.");
            return none;
        }
        HashSet<UUID> worn = model.WornItemIds();
        var ok = new List<InvEntry>();
        var skipped = new Dictionary<string, int>();
        foreach (InvEntry e in picked)
        {
            // Anything already under Trash is skipped before the movability check, so it is
            // reported as "already in Trash" rather than with another reason.
            if (model.SystemAncestor(e, "trash") != null)
            {
                Count(skipped, "already in Trash");
                continue;
            }

            if (WhyNotMovable(e, worn) is { } why)
                Count(skipped, why);
            else
                ok.Add(e);
        }
        if (ok.Count == 0)
        {
            SetStatus("Nothing to delete." + Skipped(skipped));
            return none;
        }
        // The dialog is skipped when the caller passes ask = false or when the ConfirmDelete
        // preference is off.
        if (ask && Prefs.ConfirmDelete &&
            !await MessageDialog.Confirm(this, "Delete",
                $"Move {Describe(ok)} to Trash?{Skipped(skipped)}\n\n" +
                "Nothing is purged: you can take things back out of Trash until you empty it."))
        {
            _active.Focus();
            return none;
        }
        await AddOpsAsync(ok.Select(e => (InvOp)new MoveOp
        {
            Target = e.Id.ToString(), TargetName = DisplayName(e), IsFolder = e.IsFolder,
            OldParent = e.ParentId.ToString(),
            NewParent = trash.Id.ToString(), NewParentName = "Trash", ToTrash = true,
        }).ToList());
        _active.Focus();
        // Only the entries actually queued are returned, not the full picked list.
        return ok;
    }

    /// <summary>Ctrl+K: the current marks (or the cursor) onto the cleanup list, with what's to be done with them.</summary>
    private async Task CleanupAddAsync(IReadOnlyList<InvEntry>? given = null)
    {
        // Things that are already cleanup-list entries get re-tagged instead of listed again.
        Avatar? av = Cur;
        if (av == null) return;
        IReadOnlyList<InvEntry> picked = given ?? _active.MarkedOrCurrent();
        // If any picked entry is already on the cleanup list, only the tagged ones are edited;
        // untagged picks in the same selection are ignored this time.
        List<CleanupTag> tags = picked.Select(CleanupSpace.TagOf).OfType<CleanupTag>().ToList();
        if (tags.Count > 0) { await CleanupEditAsync(av, tags); return; }
        // Virtual entries, Library entries and system folders can't be listed.
        var things = picked.Where(e => !e.IsVirtual && !av.Model.InLibrary(e) &&
                                       e is not InvFolder { IsSystem: true })
            .ToList();
        if (things.Count == 0)
        {
            SetStatus("Ctrl+K puts things from your inventory on the cleanup list " +
                      "(not the Library or system folders): mark some with Ins, or put the cursor on one.");
            return;
        }
        CleanupList list = CleanupList.For(av.AgentId);
        // Only the first thing's existing entry is looked up, and its decision prefills the dialog
        // for the whole group.
        CleanupEntry? existing = list.Snapshot().FirstOrDefault(x => x.Id == things[0].Id.ToString());
        string what = Describe(things);
        var asker = new CleanupDialog("Cleanup list",
            $"Put {what} on the cleanup list. What's to be done with {(things.Count == 1 ? "it" : "them")}?",
            existing?.Decision ?? "undecided", things.Count == 1 ? existing?.Note ?? "" : null);
        if (!await asker.ShowAsync(this))
        {
            _active.Focus();
            return;
        }

        _active.Focus();
        // Add returns how many were newly added; with 5 things and 3 added, the status ends "(2
        // already on it)".
        int added = list.Add(av.AgentId,
            things.Select(e => (id: e.Id, isFolder: e.IsFolder, name: DisplayName(e))),
            asker.Decision, asker.NoteText);
        // Marks are cleared only after a confirmed add, so a cancelled dialog keeps the selection.
        _active.Marked.Clear();
        SetStatus($"Cleanup list: {what} {CleanupSpace.Label(asker.Decision)}" +
                  (added < things.Count ? $" ({things.Count - added} already on it)" : "") +
                  ". The Cleanup folder at the top of the panel lists them.");
    }

    /// <summary>Ctrl+K on cleanup-list entries: re-tag them: same dialog, same hints, one write for all of them.</summary>
    private async Task CleanupEditAsync(Avatar av, List<CleanupTag> tags)
    {
        // The caller only arrives here with at least one tag, so tags[0] exists.
        CleanupEntry first = tags[0].Entry;
        // The shared note is prefilled only when every tagged entry has the same note; otherwise
        // null is passed.
        bool sameNote = tags.All(t => t.Entry.Note == first.Note);
        string prompt = tags.Count == 1
            ? $"\"{tags[0].Real?.Name ?? first.Name}\": what's to be done with it?"
            : $"{tags.Count} things on the cleanup list: what's to be done with them?";
        var asker = new CleanupDialog("Cleanup list", prompt, first.Decision, sameNote ? first.Note : null);
        if (!await asker.ShowAsync(this))
        {
            _active.Focus();
            return;
        }

        _active.Focus();
        // One write for all of them.
        CleanupList.For(av.AgentId).Set(av.AgentId, tags.Select(t => UUID.Parse(t.Entry.Id)),
            asker.Decision, asker.NoteText);
        // As with adding, marks are cleared only after the edit is confirmed.
        _active.Marked.Clear();
        SetStatus($"Cleanup list: {(tags.Count == 1 ? (tags[0].Real?.Name ?? first.Name) : $"{tags.Count} things")} " +
                  $"{CleanupSpace.Label(asker.Decision)}.");
    }
}
