using System.Text.Json;
using System.Text.Json.Serialization;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Ops;

/// <summary>The operation queue of one agent. The list is saved to disk as a whole on every
/// change, finished operations are archived to a journal, and the panes show the queue's
/// result through the projection.</summary>
public sealed class OpQueue
{
    /// <summary>
    /// Indented output keeps the queue file readable by hand; journal lines are serialized without
    /// these options so each record stays on one line.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Set only inside AddRange, so that each Add skips its own Save and the batch is written once
    /// at the end.
    /// </summary>
    private bool _deferSave;

    public List<InvOp> Ops { get; private set; } = [];
    public UUID AgentId { get; }
    public event Action? Changed;
    private readonly object _gate = new();
    /// <summary>
    /// Folders that open CreateFolderOps will make, keyed by their future id. Rebuilt under _gate
    /// on every Save and on Load.
    /// </summary>
    private readonly Dictionary<UUID, InvFolder> _virtual = [];

    private OpQueue(UUID agent) => AgentId = agent;

    private static string Dir
    {
        get { var d = Path.Combine(AppInfo.DataDir, "queue"); Directory.CreateDirectory(d); return d; }
    }
    private string QueuePath => Path.Combine(Dir, $"queue-{AgentId}.json");
    private string JournalPath => Path.Combine(Dir, $"journal-{AgentId}.jsonl");

    public static OpQueue Load(UUID agent)
    {
        var q = new OpQueue(agent);
        try
        {
            // A missing file leaves the queue empty. A null result from the deserializer is turned
            // into an empty list too.
            if (File.Exists(q.QueuePath))
                q.Ops = JsonSerializer.Deserialize<List<InvOp>>(File.ReadAllText(q.QueuePath), Json) ?? [];
        }
        catch (JsonException) { /* a queue written by another build: start empty, the file stays */ }
        // The projection is built right away, so a queue loaded with pending folder creations
        // shows them before the first Save.
        q.RebuildVirtual();
        return q;
    }

    /// <summary>Adds operations with one single Save at the end: a folder move is one
    /// operation per descendant, and a save per operation is a quadratic rewrite.</summary>
    public void AddRange(IEnumerable<InvOp> ops)
    {
        // The finally resets the flag even if an Add throws, so later single Adds still save. The
        // Save below still runs only when the loop finishes.
        _deferSave = true;
        try { foreach (var op in ops) Add(op); }
        finally { _deferSave = false; }
        Save();
    }

    public void Save()
    {
        // Inside AddRange nothing is written and Changed isn't raised. The batch's final Save does
        // both.
        if (_deferSave) return;
        string json;
        // Serializing and rebuilding the projection under one lock means both see the same list.
        lock (_gate)
        {
            json = JsonSerializer.Serialize(Ops, Json); RebuildVirtual();
            // The text goes to a temporary file first and then replaces the queue file, so a crash
            // mid-write leaves the previous queue intact.
            var tmp = QueuePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, QueuePath, true);
        }
        // Raised outside the lock, so handlers can call back into the queue without holding _gate.
        Changed?.Invoke();
    }

    public IEnumerable<InvOp> Open { get { lock (_gate) return Ops.Where(o => o.IsOpen).ToList(); } }
    public int OpenCount { get { lock (_gate) return Ops.Count(o => o.IsOpen); } }

    // ---- Plan building ---------------------------------------------------

    public void Add(InvOp op) { lock (_gate) AddLocked(op); Save(); }

    /// <summary>
    /// The caller must hold _gate. Only open operations are merged; a finished or failed one on the
    /// same target stays and the new operation is appended.
    /// </summary>
    private void AddLocked(InvOp op)
    {
        // An open operation on the same target replaces it: two moves of the same item merge
        // into the last one.
        if (op is UpdateItemOp set)
        {
            var old = Ops.OfType<UpdateItemOp>().FirstOrDefault(o => o.IsOpen && o.Target == set.Target);
            if (old is not null)
            {
                // Merge can cancel out earlier changes, for example renaming back to the old name.
                // An update left with no changes is dropped from the queue.
                old.Merge(set);
                if (old.IsEmpty) Ops.Remove(old);
                return;
            }
            // A new update with no changes is never queued.
            if (set.IsEmpty) return;
        }

        if (op is RenameFolderOp retitle)
        {
            var old = Ops.OfType<RenameFolderOp>().FirstOrDefault(o => o.IsOpen && o.Target == retitle.Target);
            if (old is not null)
            {
                old.NewName = retitle.NewName;
                // Reopens an operation that had failed, so the new name is retried.
                old.Status = OpStatus.Pending;
                // Renaming back to the original name cancels the pending rename entirely.
                if (old.NewName == old.OldName) Ops.Remove(old);
                return;
            }
        }

        if (op is UpdateNotecardOp rewrite)
        {
            var old = Ops.OfType<UpdateNotecardOp>().FirstOrDefault(o => o.IsOpen && o.Target == rewrite.Target);
            if (old is not null)
            {
                // The latest text wins. OldText is kept from the first queued edit, so an undo
                // still restores the text from before the whole chain.
                old.NewText = rewrite.NewText;
                old.Mono = rewrite.Mono;
                old.Status = OpStatus.Pending;
                old.Message = "";          // if the previous attempt had failed
                return;
            }
        }

        if (op is MoveOp move)
        {
            var old = Ops.OfType<MoveOp>().FirstOrDefault(o => o.IsOpen && o.Target == move.Target);
            if (old is not null)
            {
                // OldParent is kept from the first move, so the merged operation still records
                // where the item started.
                old.NewParent = move.NewParent;
                old.NewParentName = move.NewParentName;
                old.ToTrash = move.ToTrash;
                old.Status = OpStatus.Pending;
                old.Message = "";
                if (old.NewParent == old.OldParent) Ops.Remove(old);   // moved back to where it was
                return;
            }
        }

        Ops.Add(op);
    }

    public void Remove(IEnumerable<InvOp> ops)
    {
        // Matches operations by the set's equality, which for reference types means the same
        // instances that are in Ops.
        var set = ops.ToHashSet();
        lock (_gate) Ops.RemoveAll(set.Contains);
        Save();
    }

    /// <summary>Moves the finished operations out of the queue: the journal keeps their history.</summary>
    public void Archive()
    {
        List<InvOp> done;
        lock (_gate)
        {
            // Taken under the lock, but the journal is written outside it. Save then rewrites the
            // queue file without these operations.
            done = Ops.Where(o => !o.IsOpen).ToList();
            if (done.Count == 0) return;
            Ops.RemoveAll(done.Contains);
        }
        // Appends one JSON object per line. A line that can't be read later is skipped by
        // ReadJournal.
        using var journal = File.AppendText(JournalPath);
        foreach (var op in done)
            journal.WriteLine(JsonSerializer.Serialize(op));
        Save();
    }

    /// <summary>The journal entries, newest first, capped. A line from another build
    /// is skipped.</summary>
    public List<InvOp> ReadJournal(int max = 1000)
    {
        var result = new List<InvOp>();
        try
        {
            if (!File.Exists(JournalPath)) return result;
            // Reverse buffers every line of the file in memory, so the cost grows with the whole
            // journal, not with max.
            foreach (var line in File.ReadLines(JournalPath).Reverse())
            {
                // With max at zero or below, the result is always empty.
                if (result.Count >= max) break;
                try { if (JsonSerializer.Deserialize<InvOp>(line) is { } op) result.Add(op); }
                catch (JsonException) { /* another build's line */ }
            }
        }
        catch (IOException) { /* an unreadable journal reads like an empty one */ }
        return result;
    }

    /// <summary>The journal entry ids some later operation has undone. Walks the journal and
    /// then the open queue: the undo's own entry ends the chain too.</summary>
    public HashSet<string> UndoneIds(IEnumerable<InvOp> journal)
        => journal.Concat(Ops).Where(o => o.UndoOf is not null
                                                       && o.Status is not (OpStatus.Failed or OpStatus.Skipped))
                    .Select(o => o.UndoOf!).ToHashSet();

    // ---- Projection ------------------------------------------------------

    private void RebuildVirtual()
    {
        // Only open creations are projected. Once a creation finishes or fails, its folder
        // disappears from the projection.
        _virtual.Clear();
        foreach (var create in Ops.OfType<CreateFolderOp>().Where(o => o.IsOpen))
            _virtual[create.TargetId] = new InvFolder
            {
                Id = create.TargetId, ParentId = create.ParentId, Name = create.Name,
                PreferredType = ((int)AssetType.Unknown).ToString(),
            };
    }

    public InvFolder? VirtualFolder(UUID id) => _virtual.GetValueOrDefault(id);

    /// <summary>The id of the virtual entry an operation will create in its destination:
    /// each queued operation gets its own row.</summary>
    private static UUID GhostId(InvOp op) => new(Guid.ParseExact(op.Id, "N"));

    /// <summary>What a folder holds once the queue has been applied: the pending moves,
    /// creations, copies and links.</summary>
    public (List<InvFolder> Folders, List<InvItem> Items) Project(InventoryModel m, InvFolder folder)
    {
        // Copies of the model's lists, so the projection never changes the model.
        var folders = folder.Folders.ToList();
        var items = folder.Items.ToList();
        lock (_gate) foreach (var op in Ops)
        {
            if (!op.IsOpen) continue;
            switch (op)
            {
                case MoveOp move:
                    // A move into this folder adds the entry. A move anywhere else removes it
                    // here, which also hides it from its old parent.
                    if (move.NewParentId == folder.Id)
                    {
                        if (move.IsFolder)
                        {
                            var f = m.FindFolder(move.TargetId);
                            // Contains guards against a duplicate when the entry is already in
                            // this folder or an earlier op added it.
                            if (f is not null && !folders.Contains(f)) folders.Add(f);
                        }
                        else if (m.Items.TryGetValue(move.TargetId, out var i) && !items.Contains(i))
                            items.Add(i);
                    }
                    else { folders.RemoveAll(f => f.Id == move.TargetId); items.RemoveAll(i => i.Id == move.TargetId); }
                    break;
                case CreateFolderOp create when create.ParentId == folder.Id &&
                                                _virtual.TryGetValue(create.TargetId, out var vf) &&
                                                !folders.Contains(vf):
                    folders.Add(vf);
                    break;
                case CopyOp copy when copy.DestId == folder.Id:
                    // A folder copy whose source is gone is treated as an item copy, and adds
                    // nothing unless the id is also in Items.
                    if (copy.IsFolder && m.FindFolder(copy.TargetId) is { } original)
                        folders.Add(new InvFolder
                        {
                            Id = GhostId(copy), ParentId = folder.Id, Name = original.Name,
                            PreferredType = ((int)AssetType.Unknown).ToString(),
                        });
                    else if (m.Items.TryGetValue(copy.TargetId, out var it))
                        items.Add(new InvItem
                        {
                            Id = GhostId(copy), ParentId = folder.Id, Name = it.Name, Desc = it.Desc,
                            Type = it.Type, InvType = it.InvType, CreatorId = it.CreatorId,
                            // The next owner's permissions, plus copy.
                            OwnerMask = it.NextOwnerMask | 32768u,
                            CreatedAt = it.CreatedAt,
                        });
                    break;
                case CreateItemOp created when created.ParentId == folder.Id:
                    var (type, invType) = CreateItemOp.TypesOf(created.Kind);
                    items.Add(new InvItem
                    {
                        Id = GhostId(created), ParentId = folder.Id, Name = created.Name,
                        Type = type, InvType = invType, CreatorId = m.AgentId,
                        // Modify, copy and transfer.
                        OwnerMask = 57344u,
                        CreatedAt = (int)new DateTimeOffset(created.Created).ToUnixTimeSeconds(),
                    });
                    break;
                case LinkOp link when link.DestId == folder.Id:
                    var target = link.IsFolder ? (InvEntry?)m.FindFolder(link.TargetId)
                                               : m.Items.GetValueOrDefault(link.TargetId);
                    if (target is not null)
                        items.Add(new InvItem
                        {
                            Id = GhostId(link), ParentId = folder.Id, Name = target.Name,
                            Type = link.IsFolder ? "link_f" : "link",
                            InvType = target is InvItem it ? it.InvType : "category",
                            // AssetId carries the link target.
                            AssetId = target.Id,
                            CreatedAt = (int)new DateTimeOffset(link.Created).ToUnixTimeSeconds(),
                        });
                    break;
            }
        }
        return (folders, items);
    }

    /// <summary>The ids of the open operations and of the entries they create: the panes mark
    /// these rows.</summary>
    public HashSet<UUID> PendingIds()
    {
        var ids = new HashSet<UUID>();
        foreach (var op in Ops)
            if (op.IsOpen)
            {
                // The target of every open op is marked as well, and not only the ghost row it
                // makes.
                ids.Add(op.TargetId);
                if (MakesGhost(op)) ids.Add(GhostId(op));
            }
        return ids;
    }

    /// <summary>Operations that show a virtual row before they run: copies, creations and links.</summary>
    private static bool MakesGhost(InvOp op) => op is CopyOp or CreateItemOp or LinkOp;

    /// <summary>
    /// Builds a ghost id from every open ghost-making op on each call: linear in the queue length.
    /// </summary>
    public bool IsGhost(UUID id) => Ops.Any(o => o.IsOpen && MakesGhost(o) && GhostId(o) == id);

    /// <summary>True while an open operation moves this entry to the trash.</summary>
    public bool MovesToTrash(UUID id)
    {
        var key = id.ToString();
        return Ops.OfType<MoveOp>().Any(o => o.IsOpen && o.ToTrash && o.Target == key);
    }

    /// <summary>The text an open operation will give a notecard: null when nothing is queued on it.</summary>
    public string? PendingNotecardText(UUID id)
    {
        var key = id.ToString();
        // Merging in AddLocked leaves at most one open rewrite per target. LastOrDefault still
        // takes the newest if there are more.
        return Ops.OfType<UpdateNotecardOp>().LastOrDefault(o => o.IsOpen && o.Target == key)?.NewText;
    }

    /// <summary>The name an item or folder will have once the queue has run, for the viewer
    /// and the title lines: null when nothing is queued on it.</summary>
    public string? PendingNameFor(UUID id)
    {
        var key = id.ToString();
        // Searched newest first, so the latest queued name wins when several operations rename the
        // same target.
        for (var i = Ops.Count - 1; i >= 0; i--)
            if (Ops[i].IsOpen && Ops[i].Target == key && Ops[i].PendingName is { } name)
                return name;
        return null;
    }

    /// <summary>True while an open operation concerns this target.</summary>
    public bool HasOpen(UUID id)
    {
        var key = id.ToString();
        return Ops.Any(o => o.IsOpen && o.Target == key);
    }
}
