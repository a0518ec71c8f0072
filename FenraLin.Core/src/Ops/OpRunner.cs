using System.Text;
using LibreMetaverse;
using LibreMetaverse.Assets;
using LibreMetaverse.StructuredData;
using FenraLin.Model;
using FenraLin.Ops;

namespace FenraLin.Net;

/// <summary>
/// Sends queued inventory changes to the grid, one at a time and in order: each is checked
/// against the model first, sent when ready, and the model follows what was done, so the
/// next one is checked against the inventory as it now is. Finished ones go to the journal.
/// </summary>
public sealed class OpRunner(SlSession session)
{
    /// <summary>How long an answer from the grid is waited for.</summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>Another of our avatars online here, by id: the session and model a give to it lands in; null when it isn't.</summary>
    public Func<UUID, (SlSession, InventoryModel)?>? Peers { get; set; }

    /// <summary>
    /// Brings each open change's status and message up to date against the model, without
    /// sending anything: a conflict shows as one, and one that's fine again is pending.
    /// </summary>
    public static CheckSummary Preview(OpQueue queue, InventoryModel model)
    {
        int ready = 0, done = 0, conflicts = 0, gone = 0;
        lock (model)
        {
            var made = new List<InvFolder>();
            try
            {
                foreach (var op in queue.Open)
                {
                    var (check, why) = op.Check(model);
                    op.Status = check == OpCheck.Conflict ? OpStatus.Conflict : OpStatus.Pending;
                    op.Message = why;
                    _ = check switch { OpCheck.Ready => ready++, OpCheck.AlreadyDone => done++, OpCheck.Conflict => conflicts++, _ => gone++ };
                    // A folder the queue makes is there, for the changes after it, as it will be by then.
                    if (op is CreateFolderOp c && check == OpCheck.Ready && queue.VirtualFolder(c.TargetId) is { } v)
                    {
                        model.Folders[v.Id] = v;
                        made.Add(v);
                    }
                }
            }
            finally { foreach (var f in made) model.Folders.Remove(f.Id); }
        }
        queue.Save();
        return new CheckSummary(ready, done, conflicts, gone);
    }

    /// <summary>
    /// Runs the open changes (or only these), in queue order, each checked again first: one that is
    /// (still) in conflict or whose target is gone isn't sent; one that fails doesn't stop the rest.
    /// </summary>
    public async Task<RunSummary> RunAsync(OpQueue queue, InventoryModel model, IProgress<string>? progress,
        IReadOnlyCollection<InvOp>? only, CancellationToken ct = default)
    {
        if (!session.Online) throw new InvalidOperationException("Not online: log in to apply changes.");
        var run = queue.Open.Where(o => only is null || only.Contains(o)).ToList();
        int done = 0, already = 0, conflicts = 0, failed = 0, skipped = 0;
        var notes = new List<string>();
        for (int i = 0; i < run.Count; i++)
        {
            var op = run[i];
            progress?.Report($"Applying {i + 1} of {run.Count}: {op.Describe()}");
            var (check, why) = Check(op, model);
            switch (check)
            {
                case OpCheck.AlreadyDone: op.Status = OpStatus.AlreadyDone; op.Message = why; already++; break;
                case OpCheck.Conflict: op.Status = OpStatus.Conflict; op.Message = why; conflicts++; break;
                case OpCheck.Gone: op.Status = OpStatus.Skipped; op.Message = why; skipped++; break;
                default:
                    try
                    {
                        var note = await SendAsync(op, model, ct).ConfigureAwait(false);
                        op.Status = OpStatus.Done;
                        op.Message = note ?? "";
                        if (note is not null) notes.Add(note);
                        done++;
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        op.Status = OpStatus.Failed;
                        op.Message = e.Message.TrimEnd('.');
                        notes.Add($"{op.TargetName}: {op.Message}");
                        failed++;
                    }
                    break;
            }
            queue.Save();
        }
        lock (model) model.Link();
        queue.Archive();
        return new RunSummary(done, already, conflicts, failed, skipped, notes);
    }

    private static (OpCheck, string) Check(InvOp op, InventoryModel model) { lock (model) return op.Check(model); }

    /// <summary>Sends one change and brings the model in step; a note worth showing, or null.</summary>
    private async Task<string?> SendAsync(InvOp op, InventoryModel model, CancellationToken ct)
    {
        var inv = session.Client.Inventory;
        switch (op)
        {
            case UpdateItemOp u:
            {
                OSDMap patch;
                lock (model) patch = u.BuildPatch(model);
                if (patch.Count == 0) return null;
                if (!await session.Client.AisClient.UpdateItemAsync(u.TargetId, patch, ct).ConfigureAwait(false))
                    throw new InvalidOperationException("the grid refused the change");
                lock (model)
                    if (model.Items.TryGetValue(u.TargetId, out var it))
                    {
                        if (u.NewName is { } n) it.Name = n;
                        if (u.NewDesc is { } d) it.Desc = d;
                        if (u.NewNext is { } next) it.NextOwnerMask = (it.NextOwnerMask & ~UpdateItemOp.NextBits) | next;
                        if (u.NewEveryone is { } every) it.EveryoneMask = (it.EveryoneMask & ~UpdateItemOp.EveryoneBits) | every;
                    }
                return null;
            }
            case RenameFolderOp r:
            {
                UUID parent;
                lock (model) parent = model.Folders[r.TargetId].ParentId;
                inv.UpdateFolderProperties(r.TargetId, parent, r.NewName, FolderType.None);
                lock (model) model.Folders[r.TargetId].Name = r.NewName;
                return null;
            }
            case CreateFolderOp c:
                session.SendCreateFolder(c.TargetId, c.ParentId, c.Name);
                lock (model)
                    model.Folders[c.TargetId] = new InvFolder
                    {
                        Id = c.TargetId, ParentId = c.ParentId, Name = c.Name, PreferredType = ((int)AssetType.Unknown).ToString(),
                    };
                return null;
            case MoveOp m:
                if (m.IsFolder) inv.MoveFolder(m.TargetId, m.NewParentId);
                else inv.MoveItem(m.TargetId, m.NewParentId);
                lock (model)
                {
                    if (m.IsFolder) model.Folders[m.TargetId].ParentId = m.NewParentId;
                    else model.Items[m.TargetId].ParentId = m.NewParentId;
                }
                return null;
            case CopyOp c:
                return await CopyAsync(model, c.TargetId, c.IsFolder, c.DestId, ct).ConfigureAwait(false);
            case LinkOp l:
            {
                InvEntry target;
                lock (model) target = l.IsFolder ? model.Folders[l.TargetId] : model.Items[l.TargetId];
                var made = new TaskCompletionSource<InventoryItem?>(TaskCreationOptions.RunContinuationsAsynchronously);
                inv.CreateLink(l.DestId, target.Id, target.Name, "", l.IsFolder ? AssetType.LinkFolder : AssetType.Link,
                    target is InvItem ti ? Enum.Parse<InventoryType>(ti.InvType, true) : InventoryType.Category,
                    UUID.Random(), (ok, item) => made.TrySetResult(ok ? item : null));
                var link = await Answer(made.Task, "the link", ct).ConfigureAwait(false) ?? throw new InvalidOperationException("the grid didn't make the link");
                l.Made = link.UUID.ToString();
                lock (model) model.Items[link.UUID] = SlSession.Convert(link);
                return null;
            }
            case CreateItemOp c:
                return await CreateAsync(c, model, ct).ConfigureAwait(false);
            case UpdateNotecardOp n:
            {
                UUID asset;
                if (n.IsScript)
                {
                    (asset, n.CompileErrors) = await SaveScriptAsync(n.TargetId, n.NewText, n.Mono, ct).ConfigureAwait(false);
                }
                else
                {
                    // Embedded items stay: the markers go back into the form read before the edit.
                    var text = Data.TextCache.Raw(n.OldAssetId) is { } raw && LindenNotecard.Parse(raw) is { Items.Count: > 0 } nc
                        ? nc.Encode(nc.FromDisplay(n.NewText)) : n.NewText;
                    var (ok, why, extra) = await session.UploadNotecardAsync(n.TargetId, text, ct).ConfigureAwait(false);
                    if (!ok) throw new InvalidOperationException(why ?? "the grid refused it");
                    asset = extra is UUID a ? a : UUID.Zero;
                    // Kept in that form too, so the next edit (or an undo) keeps them as well.
                    if (text != n.NewText) Data.TextCache.Put(asset, n.NewText, text);
                }
                n.NewAsset = asset.ToString();
                lock (model) if (asset != UUID.Zero && model.Items.TryGetValue(n.TargetId, out var it)) it.AssetId = asset;
                return n.CompileErrors.Count > 0 ? $"{n.TargetName}: saved, but it didn't compile ({n.CompileErrors.Count} error(s))" : null;
            }
            case GiveOp g:
                return await GiveAsync(g, model, ct).ConfigureAwait(false);
            default:
                throw new InvalidOperationException("MC doesn't know how to send this kind of change");
        }
    }

    /// <summary>Waits for the grid's answer, at most <see cref="Patience"/>.</summary>
    private static async Task<T> Answer<T>(Task<T> answer, string what, CancellationToken ct)
    {
        if (await Task.WhenAny(answer, Task.Delay(Patience, ct)).ConfigureAwait(false) != answer)
        {
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException($"the grid didn't answer for {what} ({Patience.TotalSeconds:0} seconds)");
        }
        return await answer.ConfigureAwait(false);
    }

    /// <summary>Copies an item, or a folder with everything copyable in it, into a folder; a note
    /// naming what couldn't be copied, or null.</summary>
    private async Task<string?> CopyAsync(InventoryModel model, UUID source, bool isFolder, UUID dest, CancellationToken ct)
    {
        if (!isFolder)
        {
            InvItem it;
            lock (model) it = model.Items[source];
            var copied = new TaskCompletionSource<InventoryBase?>(TaskCreationOptions.RunContinuationsAsynchronously);
            session.Client.Inventory.RequestCopyItem(it.Id, dest, it.Name, b => copied.TrySetResult(b));
            if (await Answer(copied.Task, "the copy", ct).ConfigureAwait(false) is InventoryItem copy)
                lock (model) model.Items[copy.UUID] = SlSession.Convert(copy);
            return null;
        }
        InvFolder folder;
        List<InvItem> items;
        List<InvFolder> subs;
        lock (model)
        {
            folder = model.Folders[source];
            items = model.Items.Values.Where(i => i.ParentId == source).ToList();
            subs = model.Folders.Values.Where(f => f.ParentId == source).ToList();
        }
        // The new folder's id is ours, so its contents can follow before the grid has answered.
        var made = UUID.Random();
        session.SendCreateFolder(made, dest, folder.Name);
        lock (model) model.Folders[made] = new InvFolder { Id = made, ParentId = dest, Name = folder.Name, PreferredType = ((int)AssetType.Unknown).ToString() };
        var notCopied = new List<string>();
        foreach (var it in items)
        {
            if (!it.CanCopy) { notCopied.Add(it.Name); continue; }
            await CopyAsync(model, it.Id, false, made, ct).ConfigureAwait(false);
        }
        foreach (var sub in subs)
            if (await CopyAsync(model, sub.Id, true, made, ct).ConfigureAwait(false) is { } note) notCopied.Add(note);
        return notCopied.Count == 0 ? null : $"not copyable, left out of {folder.Name}: {string.Join(", ", notCopied)}";
    }

    /// <summary>A new notecard, script or gesture with its contents.</summary>
    private async Task<string?> CreateAsync(CreateItemOp c, InventoryModel model, CancellationToken ct)
    {
        var (assetType, invType) = c.Kind switch
        {
            "script" => (AssetType.LSLText, InventoryType.LSL),
            "gesture" => (AssetType.Gesture, InventoryType.Gesture),
            _ => (AssetType.Notecard, InventoryType.Notecard),
        };
        var id = await session.CreateItemAsync(c.ParentId, c.Name, assetType, invType, ct).ConfigureAwait(false);
        if (id == UUID.Zero) throw new InvalidOperationException($"the grid didn't make the {c.Kind}");
        c.Made = id.ToString();
        var asset = UUID.Zero;
        if (c.Kind == "script")
            (asset, c.CompileErrors) = await SaveScriptAsync(id, c.Text, c.Mono, ct).ConfigureAwait(false);
        else if (c.Kind == "gesture")
        {
            var gesture = new AssetGesture { Trigger = c.Trigger, ReplaceWith = c.ReplaceWith, Sequence = [] };
            gesture.Encode();
            var saved = new TaskCompletionSource<(bool, string, UUID)>(TaskCreationOptions.RunContinuationsAsynchronously);
            session.Client.Inventory.RequestUploadGestureAsset(gesture.AssetData, id, (ok, status, _, a) => saved.TrySetResult((ok, status, a)));
            var (ok, why, a) = await Answer(saved.Task, "the gesture", ct).ConfigureAwait(false);
            if (!ok) throw new InvalidOperationException($"the gesture was made, but its trigger wasn't saved: {(why is { Length: > 0 } ? why : "the grid refused it")}");
            asset = a;
            if (c.Activate) await session.SetGestureActiveAsync(id, asset, true).ConfigureAwait(false);
        }
        else if (c.Text.Length > 0)
        {
            var (ok, why, extra) = await session.UploadNotecardAsync(id, c.Text, ct).ConfigureAwait(false);
            if (!ok) throw new InvalidOperationException($"the notecard was made, but its text wasn't saved: {why}");
            asset = extra is UUID a ? a : UUID.Zero;
        }
        var (type, inventoryType) = CreateItemOp.TypesOf(c.Kind);
        lock (model)
            model.Items[id] = new InvItem
            {
                Id = id, ParentId = c.ParentId, Name = c.Name, Type = type, InvType = inventoryType, AssetId = asset,
                CreatorId = model.AgentId, OwnerMask = 0x7FFFFFFF, BaseMask = 0x7FFFFFFF, NextOwnerMask = 0x7FFFFFFF,
                CreatedAt = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
        return c.CompileErrors.Count > 0 ? $"{c.Name}: made, but it didn't compile ({c.CompileErrors.Count} error(s))" : null;
    }

    /// <summary>Saves a script's source; the grid compiles it. The new asset and the compiler's errors.</summary>
    private async Task<(UUID Asset, List<string> Errors)> SaveScriptAsync(UUID item, string text, bool mono, CancellationToken ct)
    {
        var saved = new TaskCompletionSource<(bool, string, bool, List<string>, UUID)>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.Client.Inventory.RequestUpdateScriptAgentInventory(Encoding.UTF8.GetBytes(text), item, mono,
            (ok, status, compiled, messages, _, asset) => saved.TrySetResult((ok, status, compiled, messages, asset)));
        var (uploaded, why, ran, errors, assetId) = await Answer(saved.Task, "the script", ct).ConfigureAwait(false);
        if (!uploaded) throw new InvalidOperationException(why is { Length: > 0 } ? why : "the grid refused the script");
        return (assetId, ran ? [] : errors ?? []);
    }

    /// <summary>
    /// Gives an item or folder. To another of our avatars online here, with a folder to put it in,
    /// that avatar accepts it there.
    /// </summary>
    private async Task<string?> GiveAsync(GiveOp g, InventoryModel model, CancellationToken ct)
    {
        InvEntry given;
        lock (model) given = g.IsFolder ? model.Folders[g.TargetId] : model.Items[g.TargetId];
        // The offer carries the name it has now, which an earlier change in the run may have changed.
        var peer = g.DestId != UUID.Zero ? Peers?.Invoke(g.RecipientId) : null;
        var accepted = peer is { } p ? p.Item1.ExpectOffer(session.AgentId, given.Name, g.IsFolder, g.DestId, ct) : null;
        if (given is InvFolder f)
            await session.GiveFolderAsync(f, g.RecipientId, ct).ConfigureAwait(false);
        else if (given is InvItem it)
        {
            session.GiveItem(it, g.RecipientId);
            // No copy, no keeping: what's given is gone from here.
            if (!it.CanCopy) lock (model) model.Items.Remove(it.Id);
        }
        if (accepted is null || peer is not { } them) return null;
        await Answer(accepted, "the other avatar's inventory", ct).ConfigureAwait(false);
        await new OpRunner(them.Item1).RefreshTreeAsync(them.Item2, g.DestId, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Reads a folder and everything under it from the grid again, so the model holds what the
    /// grid has: what's gone goes, what's new comes, what changed is updated.
    /// </summary>
    public async Task RefreshTreeAsync(InventoryModel model, UUID folder, CancellationToken ct = default)
    {
        var store = session.Client.Inventory.Store;
        var queue = new Queue<UUID>([folder]);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            var owner = store is not null && store.TryGetValue(id, out var known) && known is not null ? known.OwnerID : session.AgentId;
            var contents = await session.Client.Inventory.RequestFolderContentsAsync(id, owner, true, true,
                InventorySortOrder.ByDate, ct).ConfigureAwait(false) ?? [];
            lock (model)
            {
                bool library = model.Folders.TryGetValue(id, out var f) && f.IsLibrary;
                var folders = contents.OfType<InventoryFolder>().Select(x => x.UUID).ToHashSet();
                var items = contents.OfType<InventoryItem>().Select(x => x.UUID).ToHashSet();
                foreach (var gone in model.Items.Values.Where(i => i.ParentId == id && !items.Contains(i.Id)).Select(i => i.Id).ToList())
                    model.Items.Remove(gone);
                foreach (var gone in model.Folders.Values.Where(x => x.ParentId == id && !folders.Contains(x.Id)).ToList())
                    Forget(model, gone);
                foreach (var it in contents.OfType<InventoryItem>()) model.Items[it.UUID] = SlSession.Convert(it);
                foreach (var sub in contents.OfType<InventoryFolder>())
                {
                    // The same object stays, so what shows it keeps showing it.
                    if (!model.Folders.TryGetValue(sub.UUID, out var had)) model.Folders[sub.UUID] = had = new InvFolder { Id = sub.UUID, IsLibrary = library };
                    had.ParentId = sub.ParentUUID;
                    had.Name = sub.Name;
                    had.PreferredType = SlSession.FolderTypeName(sub.PreferredType);
                    queue.Enqueue(sub.UUID);
                }
                if (f is not null && store is not null && store.TryGetValue(id, out var now) && now is InventoryFolder nf) f.Version = nf.Version;
            }
        }
        lock (model) model.Link();
    }

    /// <summary>Takes a folder out of the model with everything in it.</summary>
    private static void Forget(InventoryModel model, InvFolder folder)
    {
        foreach (var sub in model.Folders.Values.Where(x => x.ParentId == folder.Id).ToList()) Forget(model, sub);
        foreach (var gone in model.Items.Values.Where(i => i.ParentId == folder.Id).Select(i => i.Id).ToList()) model.Items.Remove(gone);
        model.Folders.Remove(folder.Id);
    }
}
