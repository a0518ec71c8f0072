/*
 * Connects the RLV rule engine to the LibreMetaverse client and keeps track of what the avatar is
 * wearing. WireRlv gives the Rlv object delegates for speaking, teleporting, sitting, turning and
 * answering group and attachment queries. WireScripts routes script dialogs and permission
 * requests, and answers some of them itself when RLV rules apply. OnObjectUpdate and OnKillObject
 * keep the _attached, _primRoot, _rootLocals and _localToId maps in step, all under the _attached
 * lock, and a killed root is reported gone only after a delayed recheck. ReorderLayerAsync
 * rewrites the link descriptions, then StartRebake asks the grid to rebake, with retries and a
 * timeout.
 */
using System.Diagnostics;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using Helpers = LibreMetaverse.Utils;
using FenraLin.Model;
using FenraLin.Rlv;
namespace FenraLin.Net;
public sealed partial class SlSession : IDisposable
{
    private void WireRlv()
    {
        Rlv.ViewerName = "FenraLin " + AppInfo.Version;
        // Each reply the rule engine asks for is logged first, then said as normal chat on the
        // channel it names.
        Rlv.Say = (channel, text) => {
            RlvLine("MC", $"answered on channel {channel}: {text}", true);
            SayLocal(text, channel, ChatType.Normal);
        };
        Rlv.Report += text => RlvLine("RLV", text);
        // Only the first element of the tuple from TeleportAsync is handed back to the rule
        // engine.
        Rlv.TeleportToRegion = async (name, x, y, z) =>
            (await TeleportAsync(new Slurl(name, x, y, z)).ConfigureAwait(false)).Item1;
        Rlv.TeleportGlobal = async (gx, gy, gz) => {
            // Global coordinates are split into a region handle and a position inside the region.
            // The handle comes from the coordinates floored to a multiple of 256, and the position
            // is the remainder. For example, gx 1000.5 and gy 257 give a handle from (768, 256)
            // and a local position of (232.5, 1, gz).
            ulong handle = Helpers.UIntsToLong((uint)(Math.Floor(gx / 256) * 256),
                                               (uint)(Math.Floor(gy / 256) * 256));
            return await Client.Self.TeleportAsync(handle,
                new Vector3((float)(gx % 256), (float)(gy % 256), (float)gz)).ConfigureAwait(false);
        };
        // The sit runs fire-and-forget, so _sittingOn is filled in later by the AvatarSitResponse
        // handler, not here.
        Rlv.Sit = target => _ = SitOnAsync(target);
        Rlv.Stand = () => { _sittingOn = UUID.Zero; return Client.Self.Stand(); };
        Rlv.SittingOn = () => _sittingOn;
        Client.Self.AvatarSitResponse += (_, e) => _sittingOn = e.ObjectID;
        Rlv.SitOnGround = () => Client.Self.SitOnGround();
        // The rule engine's angle becomes a heading of π/2 minus the angle. An angle of 0 turns to
        // heading π/2, and an angle of π/2 turns to heading 0.
        Rlv.Turn = angle => Client.Self.Movement.UpdateFromHeading(Math.PI / 2 - angle, true);
        // The group name is cached from agent data replies. ActiveGroup answers "none" while no
        // group is active or no name has arrived yet.
        Client.Self.AgentDataReply += (_, e) => _activeGroupName = e.GroupName;
        Rlv.ActiveGroup = () => Client.Self.ActiveGroup == UUID.Zero || _activeGroupName.Length == 0
            ? "none" : _activeGroupName;
        // A copy is taken under the lock, so callers can enumerate it without holding the lock.
        Rlv.Attachments = () => { lock (_attached) return _attached.Values.ToList(); };
        // This takes two lookups: prim to root through _primRoot, then root to attachment. It
        // yields null if either step fails.
        Rlv.AttachmentOf = prim =>
        {
            lock (_attached)
                return _primRoot.TryGetValue(prim, out var root) && _attached.TryGetValue(root, out var att)
                    ? att : null;
        };
        // A region change empties every attachment map, because they are keyed by local IDs from
        // the region just left. It also opens a 20-second quiet window in which OnKillObject
        // reports no detaches.
        Client.Network.SimChanged += (_, __) =>
        {
            lock (_attached) { _attached.Clear(); _primRoot.Clear(); _localToId.Clear(); _rootLocals.Clear(); }
            _quietUntil = DateTime.UtcNow.AddSeconds(20);
        };
        // The quiet window is set to 120 seconds while a teleport is in progress and to 20 seconds
        // once it finishes.
        Client.Self.TeleportProgress += (_, e) => _quietUntil = DateTime.UtcNow.AddSeconds(
            e.Status == LibreMetaverse.TeleportStatus.Finished ? 20 : 120);
    }
    public event Action<ScriptMenu>? ScriptMenuReceived;
    public event Action<ScriptPermissionAsk>? ScriptPermissionAsked;
    public event Action<string>? ScriptPermissionAnswered;
    private void WireScripts()
    {
        Client.Self.ScriptDialog += (_, e) =>
        {
            var avatar = Clean($"{e.FirstName} {e.LastName}".Trim());
            ScriptMenuReceived?.Invoke(new ScriptMenu(e.ObjectName, e.ObjectID, e.OwnerID, avatar,
                e.Message, e.Channel, e.ButtonLabels.ToList()));
        };
        Client.Self.ScriptQuestion += (_, e) =>
        {
            var ask = new ScriptPermissionAsk(e.Simulator, e.TaskID, e.ItemID, e.ObjectName,
                Clean(e.ObjectOwnerName), e.Questions);
            // The denypermission check runs first, so it takes precedence over acceptpermission.
            // It refuses every requested permission without asking the user.
            if (Rlv.Enabled && Rlv.Has("denypermission"))
            {
                AnswerPermissions(ask, ScriptPermission.None);
                ScriptPermissionAnswered?.Invoke(
                    $"{ask.ObjectName}: its permission request was refused by RLV");
                return;
            }
            // acceptpermission only covers taking controls and attaching
            const ScriptPermission allowable =
                ScriptPermission.TakeControls | ScriptPermission.Attach;
            // A request is granted automatically only when every requested bit lies within
            // allowable. TakeControls|Attach is granted, but a request that also includes any
            // other permission falls through to the user.
            if (Rlv.Enabled && Rlv.Has("acceptpermission") && (e.Questions & ~allowable) == 0)
            {
                AnswerPermissions(ask, e.Questions);
                ScriptPermissionAnswered?.Invoke(
                    $"{ask.ObjectName}: {string.Join(", ", ScriptPermissionAsk.Describe(e.Questions))}, granted by RLV");
                return;
            }
            // Any other request goes to the UI, which answers it through AnswerPermissions.
            ScriptPermissionAsked?.Invoke(ask);
        };
    }
    public void AnswerMenu(ScriptMenu menu, int index, string label)
    {
        Client.Self.ReplyToScriptDialog(menu.Channel, index, label, menu.ObjectId);
        // Answered carries the menu object itself; AnswerPermissions passes the permission request
        // the same way.
        Answered?.Invoke(menu);
    }
    public void AnswerPermissions(ScriptPermissionAsk ask, ScriptPermission granted)
    {
        Client.Self.ScriptQuestionReply(ask.Simulator, ask.ItemId, ask.TaskId, granted);
        Answered?.Invoke(ask);
    }
    public event Action<object>? Answered;
    public void SetRlv(bool on) => Rlv.Enabled = on;
    // the UUID is the attachment root
    public event Action<UUID>? AttachmentGone;
    public event Action? AttachmentsChanged;
    public IReadOnlyList<RlvAttachment> Attachments()
    { lock (_attached) return _attached.Values.ToList(); }
    private void OnObjectUpdate(object? sender, PrimEventArgs e)
    {
        // Updates from any simulator other than the current one are ignored.
        if (e.Simulator != Client.Network.CurrentSim) return;
        var prim = e.Prim;
        uint me = Client.Self.LocalID;
        bool changed = false;
        lock (_attached)
        {
            // A prim whose parent is the avatar's own local ID is an attachment root. The me != 0
            // guard skips updates that arrive before the avatar's local ID is known.
            if (prim.ParentID == me && me != 0)
            {
                var item = UUID.Zero;
                // The inventory item comes from the AttachItemID name-value pair and stays
                // UUID.Zero when the pair is absent.
                foreach (var nv in prim.NameValues)
                    if (nv.Name == "AttachItemID" && nv.Value != null)
                        UUID.TryParse(nv.Value.ToString(), out item);
                var att = new RlvAttachment(prim.ID, item, (int)prim.PrimData.AttachmentPoint);
                // changed is set when the root is new, or when its entry differs from the one
                // already stored.
                changed = !_attached.TryGetValue(prim.ID, out var prev) || prev != att;
                // If the object is known under another root, this prim was attached
                // alone: the wearing dropped the root part. One item, one attachment.
                if (item != UUID.Zero)
                {
                    // Any other root recorded for the same item is dropped, together with its
                    // child and local-ID entries, so each item keeps one root.
                    foreach (var stale in _attached.Where(kv => kv.Value.Item == item && kv.Key != prim.ID).Select(kv => kv.Key).ToList())
                    {
                        _attached.Remove(stale);
                        foreach (var child in _primRoot.Where(kv => kv.Value == stale).Select(kv => kv.Key).ToList())
                            _primRoot.Remove(child);
                        foreach (var loc in _rootLocals.Where(kv => kv.Value == stale).Select(kv => kv.Key).ToList())
                            _rootLocals.Remove(loc);
                        changed = true;
                    }
                }
                // The root maps to itself in _primRoot, so AttachmentOf also resolves the root
                // prim. Removing the root from _pendingDetach cancels a detach report that is
                // still waiting.
                _attached[prim.ID] = att;
                _attachFlags[prim.ID] = prim.Flags;
                _pendingDetach.Remove(prim.ID);
                _rootLocals[prim.LocalID] = prim.ID;
                _primRoot[prim.ID] = prim.ID;
                _localToId[prim.LocalID] = prim.ID;
                NoteAttachPrim(prim);
            }
            else if (_rootLocals.TryGetValue(prim.ParentID, out var root))
            {
                // A child prim is recognised by its parent being a known root local ID, and it is
                // mapped to that root.
                _primRoot[prim.ID] = root;
                _localToId[prim.LocalID] = prim.ID;
                NoteAttachPrim(prim);
            }
        }
        // The event is raised outside the lock.
        if (changed) AttachmentsChanged?.Invoke();
        NoteWorldPrim(prim);
        NoteWornPrim(prim, e.IsAttachment);
    }
    private void OnAvatarAnimation(object? sender, AvatarAnimationEventArgs e)
    {
        if (e.AvatarID != Client.Self.AgentID) return;
        lock (_animSource)
        {
            // The source map is rebuilt from scratch for each message, so animations that have
            // stopped drop out of it.
            _animSource.Clear();
            foreach (var a in e.Animations)
                if (a.AnimationSourceObjectID != UUID.Zero)
                    _animSource[a.AnimationID] = a.AnimationSourceObjectID;
        }
    }
    private void StopAnimationsFrom(ICollection<UUID> prims)
    {
        List<UUID> mine;
        // Matching animations are collected under the lock, and the stop requests are sent after
        // the lock is released.
        lock (_animSource)
            mine = _animSource.Where(kv => prims.Contains(kv.Value)).Select(kv => kv.Key).ToList();
        foreach (var anim in mine) Client.Self.AnimationStop(anim, true);
    }
    private void OnKillObject(object? sender, KillObjectEventArgs e)
    {
        if (e.Simulator != Client.Network.CurrentSim) return;
        ForgetWorldPrim(e.ObjectLocalID);
        ForgetWornPrim(e.ObjectLocalID);
        ForgetAttachPrim(e.ObjectLocalID);
        // Simulator messages only, none from the region being left.
        if (DateTime.UtcNow < _quietUntil) return;
        UUID item = UUID.Zero;
        UUID root;
        List<UUID> prims;
        lock (_attached)
        {
            // A child also dies when its object is taken to inventory.
            if (!_rootLocals.Remove(e.ObjectLocalID, out root)) return;
            if (_attached.TryGetValue(root, out var att)) item = att.Item;
            prims = _primRoot.Where(kv => kv.Value == root).Select(kv => kv.Key).ToList();
            foreach (var id in prims) _primRoot.Remove(id);
            foreach (var kv in _localToId.Where(kv => prims.Contains(kv.Value)).ToList())
                _localToId.Remove(kv.Key);
            _attached.Remove(root);
            // The prim list is parked in _pendingDetach. If the root reappears in OnObjectUpdate,
            // that removes it and cancels the report.
            _pendingDetach[root] = prims;
        }
        // Animations started by any of the object's prims are stopped at once, before the detach
        // is confirmed.
        StopAnimationsFrom(prims);
        AttachmentsChanged?.Invoke();
        _ = Task.Run(async () =>
        {
            await Task.Delay(2500).ConfigureAwait(false);
            string? now = null;
            bool lost;
            lock (_attached)
            {
                // whether it is still attached at all, whatever its root is by now
                lost = _rootLocals.Values.All(v => v != root);
                if (lost && _pendingDetach.ContainsKey(root))
                {
                    now = Name(item);
                    _pendingDetach.Remove(root);
                    // AttachmentGone is raised while the _attached lock is still held.
                    AttachmentGone?.Invoke(root);
                }
            }
            AttachmentsChanged?.Invoke();
            if (now != null) RlvLine("RLV", $"{now} is now off");
        });
    }
    // Raised with whether it landed, how long the grid took, and the attempt log.
    public event Action<bool, TimeSpan, string>? Rebaked;
    // The grid holds the worn appearance on its side and tells everyone
    // to use it; the model's folder version is never enough to ask for a rebake.
    private void StartRebake(InventoryModel model, InvFolder cof, int guess)
    {
        var clock = Stopwatch.StartNew();
        var notes = new List<string>();
        // The token cancels the attempts after 40 seconds. The watcher below gives up after 45.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        var work = Task.Run(async () =>
        {
            // The guessed version is used only when a fresh folder version can't be fetched.
            int version = await FreshFolderVersionAsync(cof.Id, cts.Token).ConfigureAwait(false) ?? guess;
            lock (model) cof.Version = version;
            // There are at most three attempts. A retarget to a different version retries at once
            // and still uses up an attempt; any other failure waits 2 seconds first.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var (landed, retarget, note) =
                    await RequestBakeAsync(version, cts.Token).ConfigureAwait(false);
                lock (notes) notes.Add($"v{version}: {note}");
                if (landed) return true;
                if (retarget is int seen && seen != version)
                {
                    version = seen;    // it moved on while we asked
                    continue;
                }
                await Task.Delay(2000, cts.Token).ConfigureAwait(false);
            }
            return false;
        });
        _ = Task.Run(async () =>
        {
            bool ok = false;
            string end = "";
            try
            {
                if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(45))).ConfigureAwait(false) == work)
                    ok = await work.ConfigureAwait(false);
                else end = "no answer from the grid";
            }
            catch (OperationCanceledException) { end = "no answer from the grid"; }
            catch (Exception e) { end = e.Message; }
            finally { cts.Dispose(); }
            string log;
            // Empty entries are skipped, so a successful run logs only the per-version notes.
            lock (notes) log = string.Join("; ", notes.Append(end).Where(n => n.Length > 0));
            Rebaked?.Invoke(ok, clock.Elapsed, log);
        });
    }
    // Rewrites the descriptions of the layer's links into the new order, then has the grid rebake.
    public async Task<(bool Ok, string Summary)> ReorderLayerAsync(InventoryModel model, int type,
        IReadOnlyList<UUID> topFirst, CancellationToken ct)
    {
        // The layer name is found by a reverse lookup on LayerType's values; "that" is used when
        // no name matches.
        var kind = FenraLin.Rlv.RlvCommands.LayerType.FirstOrDefault(kv => kv.Value == type).Key ?? "that";
        if (Rlv.Has("remoutfit") || Rlv.HasRule("remoutfit:" + kind))
        {
            return (false, $"RLV holds the {kind} layer (by {Rlv.Holder("remoutfit")}): its order stays as it is.");
        }
        InvFolder? cof;
        List<(InvItem Link, InvItem Worn)> layer;
        lock (model)
        {
            // The Current Outfit folder is the non-library folder whose PreferredType is
            // "current".
            cof = model.Folders.Values.FirstOrDefault(f => f.PreferredType == "current" && !f.IsLibrary);
            layer = WornLayers.Of(model, type);
        }
        if (cof == null) return (false, "there's no Current Outfit folder");
        // The layer must hold exactly the same worn items, compared as a set, as the list the
        // caller sent.
        if (layer.Count != topFirst.Count || !layer.Select(l => l.Worn.Id).ToHashSet().SetEquals(topFirst))
            return (false, "what's worn on that layer changed meanwhile: look again");
        // the links the grid sorts on, listed back to front
        var ordered = topFirst.Reverse().Select(id => layer.First(l => l.Worn.Id == id)).ToList();
        var changes = WornLayers.Changes(ordered, type);
        // When no link needs a new description, the call succeeds without contacting the grid.
        if (changes.Count == 0) return (true, "already in that order");
        int done = 0;
        foreach (var (link, desc) in changes)
        {
            var body = new LibreMetaverse.StructuredData.OSDMap { ["desc"] = LibreMetaverse.StructuredData.OSD.FromString(desc) };
            // Each update is independent of the others. The local Desc changes only after the grid
            // accepts the update, and refused links are simply counted out.
            if (await Client.AisClient.UpdateItemAsync(link.Id, body, ct).ConfigureAwait(false))
            {
                lock (model) link.Desc = desc;
                done++;
            }
        }
        if (done == 0) return (false, "the grid refused the change");
        int expected;
        lock (model) expected = cof.Version;
        // The fallback version guess is the current version plus the number of accepted updates.
        // For example, version 10 with 3 accepted updates gives 13, and an unknown version (-1)
        // gives 0.
        StartRebake(model, cof, expected == -1 ? 0 : expected + done);
        return (true, done < changes.Count ? $"partly: the grid refused {changes.Count - done} of {changes.Count} changes; rebaking"
                                           : "rebaking");
    }
    public Task UnlinkAsync(List<UUID> links, CancellationToken ct = default) =>
        Client.Inventory.RemoveItemsAsync(links, ct);
    public static UUID CofOf(InventoryModel model)
    {
        lock (model)
            return model.Folders.Values.FirstOrDefault(f => f.PreferredType == "current" && !f.IsLibrary)?.Id ?? UUID.Zero;
    }
    public bool StandUp()
    {
        // RLV unsit keeps us seated
        if (Rlv.Has("unsit")) return false;
        _sittingOn = UUID.Zero;
        return Client.Self.Stand();
    }
    public event Action<int>? BalanceChanged;
    public event Action<MoneyTransaction>? MoneyMoved;
    public int Balance => Client.Self.Balance;
    public bool BalanceKnown { get; private set; }
    public void RequestBalance() => Client.Self.RequestBalance();
}
