/*
 * Finds duplicate items or folders, sorts inventory into folders by filing rules, edits properties
 * and copies or gives picked entries, all for the active panel's avatar. Each action collects its
 * options in a dialog and turns the result into a list of InvOp values. AddOpsAsync queues that
 * list and runs it at once only when the session is online. The duplicate scan is the only part
 * that runs off the UI thread, and the _busy flag keeps a second scan from starting while one
 * runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using LibreMetaverse;
using FenraLin.Data;
using FenraLin.Model;
using FenraLin.Net;
using FenraLin.Ops;
using FenraLin.Hosting;
using FenraLin.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace FenraLin.UI;

/// <summary>
/// One window, two inventory panels. Each panel owns one avatar; with two avatars
/// signed in you can copy between avatars (F5 gives to the other one), otherwise
/// the other panel just shows a second folder of the same avatar.
/// </summary>
public sealed partial class MainWindow : Window, IAvatarHosts, IMusicDesk {
    async Task ShowDuplicatesAsync() {
        // _busy is set only around the scan below and cleared in finally, so a second request made
        // during a scan is ignored.
        if (CurModel is null || CurQueue is null || _busy) return;
        if (RlvBlocksView("showinv", "Your inventory")) return;
        var model = CurModel;
        // Only the types of real (non-link) items are offered, labelled and sorted by label, so
        // the dialog never lists a type with nothing in it.
        var types = model.Items.Values.Where(i => !i.IsLink).Select(i => i.Type).Distinct()
                       .Select(t => (TypeNames.Label(t), t)).OrderBy(t => t.Item1).ToList();
        // The current folder name is passed only when the panel shows a folder; while it shows
        // results, null is passed.
        var dialog = new DuplicatesDialog(types, _active.InResults ? null : _active.CurrentFolder?.Name,
                                          _settings.DuplicateLeaveOut);
        if (!await dialog.ShowAsync(this)) {
            _active?.Focus(); return;
        }
        _active?.Focus();
        // The leave-out choice is saved before scanning, so it persists even if the scan then
        // fails.
        _settings.DuplicateLeaveOut = dialog.LeaveOut;
        _settings.Save();
        var leaveOut = new LeaveOut(dialog.LeaveOut);
        bool skipTrash = dialog.SkipTrash;
        DupMode mode = dialog.Mode;
        string typeName = dialog.TypeName;
        // The whole library, or just the folder being looked at (its subtree, as the panel
        // lists it). Links outside the scanned set apply either way: they point at items
        // that exist regardless of which folder is shown.
        var inside = dialog.CurrentFolderOnly
            ? _active.CurrentFolder is { } cf
                ? new[] { cf }.Concat(SubFolders(cf)).Select(f => f.Id).ToHashSet()
                : null
            : null;
        // Worn and linked sets are built here on the UI thread and handed to the background scan.
        // linked holds the asset ids that links point at.
        var worn = model.WornItemIds();
        var linked = model.Items.Values.Where(i => i.IsLink).Select(i => i.AssetId).ToHashSet();
        _busy = true;
        SetStatus("Looking for duplicates…");
        Cursor = new Cursor(StandardCursorType.Wait);
        try {
            var sw = Stopwatch.StartNew();
            // Find runs on the thread pool. The include filter keeps an entry only when its parent
            // is in the chosen subtree and, when SkipTrash is set, it is not under Trash. A null
            // inside set, which also arises when no folder is open, means the whole library.
            var groups = await Task.Run(new DuplicateScan
            {
                owner = this, model = model, mode = mode, typeName = typeName, leaveOut = leaveOut, worn = worn, linked = linked,
                include = e => (inside is null || inside.Contains(e.ParentId)) && !(skipTrash && model.SystemAncestor(e, "trash") != null),
            }.Find);
            // Returning inside try still runs finally, so the cursor and _busy are restored on
            // this path too.
            if (groups.Count == 0) {
                SetStatus($"No duplicates found ({sw.Elapsed.TotalSeconds:0.0}s).");
                return;
            }
            // Only groups flagged Clear get their extras marked, and a worn extra is never marked,
            // so marking can't send something worn to Trash.
            var marked = dialog.MarkExtras
                ? groups.Where(g => g.Clear).SelectMany(g => g.Extras).Where(e => !worn.Contains(e.Id)).Select(e => e.Id).ToList()
                : new List<UUID>();
            _active.ShowDuplicates(dialog.ModeLabel, groups, marked);
            // Each group keeps one member, so a group of 3 adds 2 to the extras count.
            int extras = groups.Sum(g => g.Members.Count - 1);
            // Groups left unmarked are counted only when marking was asked for; otherwise none are
            // reported.
            int left = dialog.MarkExtras ? groups.Count(g => !g.Clear) : 0;
            string unit = dialog.Mode == DupMode.Folders ? "folders" : "items";
            SetStatus($"{groups.Count:N0} groups, {extras:N0} extra {unit} ({sw.Elapsed.TotalSeconds:0.0}s). " +
                      (marked.Count > 0 ? $"{marked.Count:N0} marked: F8 moves them to Trash, Ins changes which copy stays. " : "Ins marks copies to F8 or F6. ") +
                      (left > 0 ? $"{left:N0} groups left unmarked: names differ or are too generic, so have a look. " : "") +
                      "Esc returns.");
        } catch (Exception ex) {
            CrashLog.Write(ex, "duplicates");
            SetStatus("Finding duplicates failed: " + ex.Message);
        } finally {
            Cursor = Cursor.Default;
            _busy = false;
        }
    }

    /// <summary>Sort inventory items into folders by the avatar's filing rules.</summary>
    async Task FilingAsync() {
        if (Cur is not { } av || RlvBlocksView("showinv", "Your inventory")) return;
        var model = av.Model;
        var rules = Filing.Load(av.AgentId);
        var panels = new List<PanelFolder>();
        // Both panels are checked. A panel's folder is offered to the dialog only if that panel
        // shows this same avatar, isn't in search results and has a folder open.
        foreach (var (pn, label) in new[] { (_active, _active == _left ? "left" : "right"), (Other, Other == _left ? "left" : "right") })
            if (ReferenceEquals(_paneAvatar.GetValueOrDefault(pn), av) && !pn.InResults
                && pn.CurrentFolder is { } f)
                panels.Add(new PanelFolder(label, f, model.PathOf(f)));
        // the asset types actually present:
        var types = model.Items.Values.Where(i => !i.IsLink).Select(i => i.Type).Distinct()
                       .Select(t => (TypeNames.Label(t), t)).OrderBy(t => t.Item1).ToList();
        // The save callback lets the dialog store rule edits for this avatar itself, whether or
        // not the user goes on to file.
        var dialog = new FilingRulesDialog(rules, () => Filing.Save(av.AgentId, rules), panels, types);
        if (!await dialog.ShowAsync(this)) {
            _active?.Focus(); return;
        }
        await FileAsync(av, rules);
    }

    /// <summary>Preview the plan (dry run) and queue it.</summary>
    async Task FileAsync(Avatar av, List<FilingRule> rules) {
        var model = av.Model;
        var worn = model.WornItemIds();
        // Plan returns the moves, per-destination totals and skipped entries. Movability is judged
        // against the worn set taken just before.
        var (moves, totals, skipped) = Filing.Plan(model, rules,
            e => WhyNotMovable(e, worn));
        var dialog = new FilingPreviewDialog(model, moves, totals, skipped);
        // Nothing is queued if the preview is cancelled or the plan has no moves.
        if (!await dialog.ShowAsync(this) || moves.Count == 0) {
            _active?.Focus(); return;
        }
        _active?.Focus();
        var ops = new List<InvOp>();
        var moveOps = new List<InvOp>();
        // Keyed by destination id and the lower-cased subfolder name, so "Emotes" and "emotes"
        // under one folder share a single new folder.
        var createdSub = new Dictionary<(UUID dest, string sub), UUID>();
        foreach (var mv in moves) {
            var destId = mv.Dest.Id;
            var destPath = model.PathOf(mv.Dest);
            if (mv.Subfolder is { } sub) {
                destPath += "/" + sub;
                var key = (mv.Dest.Id, sub.ToLowerInvariant());
                // "Animations/Emotes" means one Emotes folder, however many items go in it.
                var existing = mv.Dest.Folders.FirstOrDefault(f => string.Equals(f.Name, sub, StringComparison.OrdinalIgnoreCase));
                // An existing subfolder matched case-insensitively is reused; a new one is created
                // only when neither it nor an earlier planned one exists.
                if (existing is not null) destId = existing.Id;
                else if (createdSub.TryGetValue(key, out var made)) destId = made;
                else {
                    // The new folder's id is made here, so the move ops can name it as their
                    // parent before the folder exists.
                    createdSub[key] = destId = UUID.Random();
                    ops.Add(new CreateFolderOp {
                        Target = destId.ToString(), TargetName = sub,
                        Name = sub, Parent = mv.Dest.Id.ToString(), ParentName = model.PathOf(mv.Dest) });
                }
            }
            moveOps.Add(new MoveOp {
                Target = mv.Entry.Id.ToString(), TargetName = DisplayName(mv.Entry),
                IsFolder = mv.Entry.IsFolder,
                OldParent = mv.Entry.ParentId.ToString(),
                NewParent = destId.ToString(), NewParentName = destPath });
        }
        // All folder creations go ahead of all moves, so every new folder is queued before
        // anything is moved into it.
        ops.AddRange(moveOps);
        await AddOpsAsync(ops);
    }

    static IEnumerable<InvFolder> SubFolders(InvFolder f) => InvRules.SubFolders(f);
    static Func<string, bool> Matcher(string text) => NameMatcher.Build(text);

    async Task EditAsync() {
        if (CurModel is null || CurQueue is null) return;
        // Works on the marked entries, or on the current one when nothing is marked.
        var targets = _active.MarkedOrCurrent();
        if (targets.Count == 0) return;
        // A content object gets its own editor rather than the inventory properties:
        var content = ContentPicked();
        if (content is { Count: > 0 } && Cur is { } av) { await ContentPropsAsync(av, content); return; }
        // Virtual entries (the Inbox) aren't inventory:
        if (targets.Any(e => e.IsVirtual)) {
            SetStatus("Properties are for inventory; this is your Inbox."); return;
        }
        var dialog = new PropertiesDialog(CurModel, CurQueue, targets, _active.WornPoint);
        if (!await dialog.ShowAsync(this)) { _active?.Focus(); return; }
        // Ops are built only after the dialog is accepted; an empty list means no field was
        // changed.
        dialog.BuildOps();
        _active?.Focus();
        if (dialog.Ops.Count == 0) { SetStatus("Nothing changed."); return; }
        await AddOpsAsync(dialog.Ops);
    }

    async Task AddOpsAsync(IReadOnlyCollection<InvOp> ops) {
        if (CurQueue is null || ops.Count == 0) return;
        // This is checked before adding. If other ops were already pending, the whole queue is run
        // (null); otherwise only the new ops are run.
        bool eagerRun = CurQueue.Ops.Any(o => o.Status == OpStatus.Pending);
        CurQueue.AddRange(ops);
        // Marks are cleared once their ops are queued, whether or not the queue runs now.
        _active.Marked.Clear();
        if (CurSession?.Online == true) await RunQueueAsync(eagerRun ? null : ops);
        else SetStatus($"Queued {ops.Count} change(s). They'll be applied after your next login (F2), once you've reviewed them.");
    }

    void OpenMenuBar() {
        // activate the window's menu
        var wanted = ReferenceEquals(_active, _right) ? "_Right" : "_Left";
        // Falls back to the first menu item when no item has the panel's header.
        var item = _menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header as string == wanted)
                   ?? _menu.Items.OfType<MenuItem>().FirstOrDefault();
        if (item is not null) { item.Focus(); item.IsSubMenuOpen = true; }
    }

    string? WhyNotTarget(InvFolder f) => WhyNotTarget(CurModel, f);

    static string? WhyNotTarget(InventoryModel model, InvFolder f) => InvRules.WhyNotTarget(model, f);

    string? WhyNotMovable(InvEntry e, HashSet<UUID> worn) => InvRules.WhyNotMovable(CurModel, CurQueue, e, worn);

    static IEnumerable<InvItem> Descendants(InvFolder f) => InvRules.Descendants(f);

    bool IsInside(InvFolder target, InvFolder folder) => InvRules.IsInside(CurModel, target, folder);

    /// <summary>The folder in the other panel, if it's a valid copy/move target for the active avatar.</summary>
    InvFolder? Destination(out string why) {
        // why is set on every path. It stays empty only when a folder is returned.
        why = "";
        if (!SameAvatar) { why = "the other panel shows another avatar (F5 gives to it; moving between avatars isn't possible)"; return null; }
        if (Other.InResults) { why = "the other panel shows search results: open a folder there first"; return null; }
        var f = Other.CurrentFolder;
        if (f is null) { why = "the other panel is at the top level: open a folder there first"; return null; }
        // Even a folder that is open in the other panel can be refused, for a reason given by
        // InvRules.
        var reason = WhyNotTarget(f);
        if (reason is not null) { why = reason; return null; }
        return f;
    }

    /// <summary>
    /// Builds a sentence tail from reason counts, e.g. {"worn": 2} gives " Skipped: 2 worn."; an
    /// empty map gives "".
    /// </summary>
    static string Skipped(Dictionary<string, int> skipped)
        => skipped.Count == 0 ? "" : " Skipped: " + string.Join(", ", skipped.Select(kv => $"{kv.Value} {kv.Key}")) + ".";
    /// <summary>
    /// A missing reason counts from 0, so the first call stores 1.
    /// </summary>
    static void Count(Dictionary<string, int> d, string reason) => d[reason] = d.GetValueOrDefault(reason) + 1;
    /// <summary>The name as the panel currently shows it (queued rename included).</summary>
    string DisplayName(InvEntry e) => CurQueue?.PendingNameFor(e.Id) ?? e.Name;

    async Task CopyAsync() {
        if (CurModel is null || CurQueue is null) return;
        var picked = Picked();
        if (picked.Count == 0) return;
        // Into a content box open in the other panel:
        if (Other.CurrentFolder is { } co && ContentsSpace.BoxOf(co) is { } bx && Cur is { } cav) {
            await ContentCopyInAsync(cav, bx, picked); return;
        }
        // To a friend selected in the other panel:
        if (Other.Current is { } frSel && FriendsSpace.FriendOf(frSel) is { Former: false } fr && Cur is { } fav) {
            await GiveToPersonAsync(fav, fr.Id, fr.Name, picked); return;
        }
        // To a group found by search:
        if (Other.Current is { } grSel && GridSearchSpace.HitOf(grSel) is { Kind: DirKind.Group } gr && Cur is { } gav) {
            await GiveToPersonAsync(gav, gr.Id, gr.Name, picked); return; }
        // Reached when the other panel shows a different signed-in avatar, and only if none of the
        // content, friend or group cases matched.
        if (!SameAvatar && OtherAvatar is not null) {    // give to the other avatar
            await GiveAsync(picked); return;
        }
        // Into a group's Notices: one copy-and-transfer item becomes a new notice's attachment.
        if (Other.CurrentFolder is { } gf) {
            if (GroupsSpace.PartOf(gf) is { Kind: GroupPartKind.Notices } part && Cur is { } av) {
                // Exactly one picked entry, a real item that is neither a link nor virtual, can
                // become a notice attachment. Any other pick only gets the hint.
                if (picked is [InvItem one] && one is { IsLink: false, IsVirtual: false }) {
                    if (!one.CanCopy || !one.CanTransfer) SetStatus("Notice attachments must be copy and transfer.");
                    else await ComposeNoticeAsync(av, part, one);
                } else SetStatus("F5 one item into Notices to attach it to a new notice.");
                return;
            }
        }
        var dest = Destination(out var why);
        if (dest is null) { SetStatus("Can't copy: " + why + "."); return; }
        var ok = new List<InvEntry>();
        var skipped = new Dictionary<string, int>();
        foreach (var e in picked) {
            // Each entry is checked against the destination. Refused ones are only counted by
            // reason and reported, and the rest are copied.
            if (InvRules.WhyNotCopyable(CurModel, CurQueue, e, dest) is { } reason) Count(skipped, reason);
            else ok.Add(e);
        }
        if (ok.Count == 0) { SetStatus("Nothing to copy." + Skipped(skipped)); return; }
        // Confirmation is asked only when the ConfirmCopy preference is on; a refusal queues
        // nothing.
        if (Prefs.ConfirmCopy && !await MessageDialog.Confirm(this, "Copy",
            $"Copy {Describe(ok)} to {CurModel.PathOf(dest)}?{Skipped(skipped)}")) { _active?.Focus(); return; }
        // One CopyOp is queued for each accepted entry, carrying the name as shown, including any
        // pending rename.
        await AddOpsAsync(ok.Select(e => (InvOp)new CopyOp {
            Target = e.Id.ToString(), TargetName = DisplayName(e),
            IsFolder = e.IsFolder, Dest = dest.Id.ToString(), DestName = CurModel!.PathOf(dest) }).ToList());
        _active?.Focus();
    }
}
