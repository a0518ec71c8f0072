using LibreMetaverse;
using LibreMetaverse.Packets;

namespace FenraLin.Net;

// ─── objects in the world: what is rezzed near us, what others wear, and what we do with them ──
public sealed partial class SlSession : IDisposable
{
    /// <summary>The facts of an object arrived, from a selection (full) or a family request.</summary>
    private event Action<ObjectFacts>? FactsLearned;

    void WireObjects()
    {
        // Wired once per session, like the deliveries, so a reconnect doesn't count each reply twice.
        if (_objectsWired) return;
        _objectsWired = true;
        Client.Objects.AvatarUpdate += (_, e) =>
        {
            if (e.Simulator != Client.Network.CurrentSim) return;
            lock (_wornGate) _avatarLocals[e.Avatar.LocalID] = e.Avatar.ID;
        };
        Client.Objects.ObjectProperties += (_, e) => LearnFacts(e.Properties, true);
        Client.Objects.ObjectPropertiesFamily += (_, e) => LearnFacts(e.Properties, false);
        // Objects the region says we have cached are remembered, so following can ask for them.
        Client.Network.RegisterCallback(PacketType.ObjectUpdateCached, (_, e) =>
        {
            if (e.Simulator != Client.Network.CurrentSim) return;
            var p = (ObjectUpdateCachedPacket)e.Packet;
            lock (_objGate) foreach (var b in p.ObjectData) _cachedHere[b.ID] = b.CRC;
        });
        Client.Network.SimChanged += (_, _) =>
        {
            // Local ids belong to one region, so everything keyed on them goes with it.
            lock (_objGate) { _roots.Clear(); _childRoot.Clear(); _childPose.Clear(); _cachedHere.Clear(); }
            lock (_wornGate) { _avatarLocals.Clear(); _wornRoots.Clear(); _touchPrims.Clear(); }
        };
    }

    void LearnFacts(Primitive.ObjectProperties p, bool full)
    {
        var facts = new ObjectFacts
        {
            Id = p.ObjectID, Name = p.Name ?? "", Description = p.Description ?? "",
            OwnerId = p.OwnerID, GroupId = p.GroupID, LastOwnerId = p.LastOwnerID, CreatorId = p.CreatorID,
            Created = full ? p.CreationDate : default, SaleType = p.SaleType, SalePrice = p.SalePrice,
            BaseMask = (uint)p.Permissions.BaseMask, OwnerMask = (uint)p.Permissions.OwnerMask,
            GroupMask = (uint)p.Permissions.GroupMask, EveryoneMask = (uint)p.Permissions.EveryoneMask,
            NextOwnerMask = (uint)p.Permissions.NextOwnerMask, FolderId = p.FolderID,
            TouchName = full ? p.TouchName ?? "" : "", SitName = full ? p.SitName ?? "" : "", Full = full,
        };
        lock (_objGate)
        {
            if (full) _created[facts.Id] = facts.Created;
            // A family reply carries no creation stamp or slots; a full record already held keeps
            // them, and only the stamp is carried over otherwise.
            else if (_facts.TryGetValue(facts.Id, out var had) && had.Full) facts = had;
            else if (_created.TryGetValue(facts.Id, out var created)) facts = facts.WithCreated(created);
            _facts[facts.Id] = facts;
        }
        FactsLearned?.Invoke(facts);
    }

    void NoteWorldPrim(Primitive prim)
    {
        if (prim.PrimData.PCode == PCode.Avatar || prim.IsAttachment) return;
        lock (_objGate)
        {
            _cachedHere.Remove(prim.LocalID);
            if (prim.ParentID == 0)
            {
                _roots[prim.LocalID] = new WorldRoot(prim.ID, prim.LocalID, prim.Position, prim.Rotation, prim.Flags,
                    prim.ClickAction, prim.OwnerID, prim.Text ?? "", prim.PrimData.PCode, !string.IsNullOrEmpty(prim.MediaURL));
            }
            else
            {
                // A child's place is kept relative to its root, as the region sends it.
                _childRoot[prim.LocalID] = prim.ParentID;
                _childPose[prim.LocalID] = (prim.Position, prim.Rotation);
            }
        }
    }

    void ForgetWorldPrim(uint local)
    {
        lock (_objGate)
        {
            _cachedHere.Remove(local);
            _childRoot.Remove(local);
            _childPose.Remove(local);
            // A root that goes takes its children with it.
            if (!_roots.Remove(local)) return;
            foreach (var child in _childRoot.Where(kv => kv.Value == local).Select(kv => kv.Key).ToList())
            {
                _childRoot.Remove(child);
                _childPose.Remove(child);
            }
        }
    }

    /// <summary>Another avatar's worn prims (and avatars themselves, by local id), for <see cref="WornBy"/>.</summary>
    void NoteWornPrim(Primitive prim, bool isAttachment)
    {
        lock (_wornGate)
        {
            if (prim.PrimData.PCode == PCode.Avatar) { _avatarLocals[prim.LocalID] = prim.ID; return; }
            if (!isAttachment) return;
            // A prim whose parent is a worn root is a piece of it; a touchable piece stands for the
            // root when the root itself doesn't answer touches.
            if (_wornRoots.ContainsKey(prim.ParentID))
            {
                if (prim.Flags.HasFlag(PrimFlags.Touch)) _touchPrims[prim.LocalID] = prim.ParentID;
                return;
            }
            _wornRoots[prim.LocalID] = (prim.ID, prim.ParentID, (int)prim.PrimData.AttachmentPoint, prim.Flags.HasFlag(PrimFlags.Touch));
        }
    }

    void ForgetWornPrim(uint local)
    {
        lock (_wornGate)
        {
            _avatarLocals.Remove(local);
            _touchPrims.Remove(local);
            if (!_wornRoots.Remove(local)) return;
            foreach (var piece in _touchPrims.Where(kv => kv.Value == local).Select(kv => kv.Key).ToList())
                _touchPrims.Remove(piece);
        }
    }

    /// <summary>Keep asking the region for the objects it would otherwise leave to a cache we
    /// don't keep, until the returned handle is disposed. Holders are counted, so the last one
    /// to let go stops it.</summary>
    public IDisposable FollowObjects()
    {
        if (Interlocked.Increment(ref _following) == 1)
        {
            Client.Settings.World.AlwaysRequestObjects = true;
            _followTimer = new System.Threading.Timer(_ => AskCached(), null, 0, 2000);
        }
        return new Following(this);
    }

    void Unfollow()
    {
        if (Interlocked.Decrement(ref _following) != 0) return;
        Client.Settings.World.AlwaysRequestObjects = false;
        Interlocked.Exchange(ref _followTimer, null)?.Dispose();
    }

    void AskCached()
    {
        if (Client.Network.CurrentSim is not { } sim) return;
        List<uint> ask;
        lock (_objGate) ask = _cachedHere.Keys.Take(255).ToList();
        if (ask.Count > 0) Client.Objects.RequestObjects(sim, ask);
    }

    /// <summary>One hold on <see cref="FollowObjects"/>; disposing it twice lets go once.</summary>
    private sealed class Following(SlSession session) : IDisposable
    {
        int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) session.Unfollow(); }
    }

    /// <summary>Where our avatar is in the region. Seated, the grid's own report of where we are is
    /// used, as <see cref="NearbyNow"/> does; before one comes, the place on the seat is added to
    /// the seat's own place when we know it.</summary>
    public Vector3 MyPosition()
    {
        var here = Client.Self.SimPosition;
        var seat = Client.Self.SittingOn;
        if (seat == 0) return here;
        if (PositionOf(AgentId) is { } reported) return reported;
        lock (_objGate)
        {
            if (_roots.TryGetValue(seat, out var r)) return r.Position + here * r.Rotation;
            if (_childRoot.TryGetValue(seat, out var rootLocal) && _roots.TryGetValue(rootLocal, out var root)
                && _childPose.TryGetValue(seat, out var pose))
                return root.Position + (pose.Pos + here * pose.Rot) * root.Rotation;
        }
        return here;
    }

    /// <summary>The rezzed objects within <paramref name="radius"/> metres, nearest first. Those
    /// the region hasn't named yet are asked about, at most every half minute each.</summary>
    public List<NearObject> NearbyObjects(double radius = 96)
    {
        var me = MyPosition();
        var sim = Client.Network.CurrentSim;
        var seat = Client.Self.SittingOn;
        List<NearObject> near;
        var ask = new List<UUID>();
        lock (_objGate)
        {
            uint seatRoot = _childRoot.TryGetValue(seat, out var sr) ? sr : seat;
            // Our seat unknown: ask for it now and then, so SatOn can be told.
            if (seat != 0 && !_roots.ContainsKey(seatRoot) && sim is not null && DateTime.UtcNow - _seatAsked > TimeSpan.FromSeconds(10))
            {
                _seatAsked = DateTime.UtcNow;
                Client.Objects.RequestObjects(sim, [seat]);
            }
            near = _roots.Values
                .Select(r => (r, d: (double)Vector3.Distance(r.Position, me)))
                .Where(x => x.d <= radius)
                .OrderBy(x => x.d)
                .Select(x => Near(x.r, x.d, seatRoot))
                .ToList();
            foreach (var o in near.Where(o => o.Facts is null))
                if (!_factsAsked.TryGetValue(o.Id, out var at) || DateTime.UtcNow - at > TimeSpan.FromSeconds(30))
                {
                    _factsAsked[o.Id] = DateTime.UtcNow;
                    ask.Add(o.Id);
                }
        }
        if (sim is not null) foreach (var id in ask) Client.Objects.RequestObjectPropertiesFamily(sim, id);
        return near;
    }

    NearObject Near(WorldRoot r, double distance, uint seatRoot) =>
        new(r.Id, r.LocalId, r.Position, distance, r.Flags, r.Click, r.OwnerId, r.Text, r.Kind,
            _facts.GetValueOrDefault(r.Id), seatRoot == r.LocalId || _sittingOn == r.Id, r.HasMedia);

    /// <summary>A rezzed object of this region by its key, wherever it is; null when the region
    /// hasn't shown it to us.</summary>
    public NearObject? NearObjectById(UUID id)
    {
        var me = MyPosition();
        var seat = Client.Self.SittingOn;
        lock (_objGate)
        {
            var r = _roots.Values.FirstOrDefault(x => x.Id == id);
            if (r is null) return null;
            uint seatRoot = _childRoot.TryGetValue(seat, out var sr) ? sr : seat;
            return Near(r, Vector3.Distance(r.Position, me), seatRoot);
        }
    }

    /// <summary>An object's facts, as the region tells them on selection: the ones held when they
    /// are full and fresh, else asked for and awaited up to five seconds. Null with no answer.</summary>
    public async Task<ObjectFacts?> ObjectDetailsAsync(UUID id, CancellationToken ct = default)
    {
        uint local;
        lock (_objGate)
        {
            if (_facts.TryGetValue(id, out var had) && had.Full && DateTime.UtcNow - had.Fetched <= WornFactsKept) return had;
            local = _roots.Values.FirstOrDefault(r => r.Id == id)?.LocalId ?? 0;
        }
        if (local == 0) lock (_wornGate) local = _wornRoots.FirstOrDefault(kv => kv.Value.Root == id).Key;
        if (local == 0 || Client.Network.CurrentSim is not { } sim) return null;
        var got = new TaskCompletionSource<ObjectFacts>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Learned(ObjectFacts f) { if (f.Id == id && f.Full) got.TrySetResult(f); }
        FactsLearned += Learned;
        try
        {
            Client.Objects.SelectObjects(sim, [local], false);
            // A cancel ends the wait like a timeout; the selection is let go either way.
            await Task.WhenAny(got.Task, Task.Delay(5000, ct)).ConfigureAwait(false);
        }
        finally
        {
            FactsLearned -= Learned;
            Client.Objects.DeselectObjects(sim, [local]);
        }
        lock (_objGate) return _facts.GetValueOrDefault(id);
    }

    /// <summary>The web pages an object's faces show, from the region's media capability.</summary>
    public async Task<(List<FaceMedia>? Links, string? Problem)> ObjectMediaAsync(NearObject o, CancellationToken ct = default)
    {
        if (Client.Network.CurrentSim is not { } sim) return (null, "log in first");
        if (!o.HasMedia) return ([], null);
        var got = new TaskCompletionSource<(bool, MediaEntry[]?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Client.Objects.RequestObjectMedia(o.Id, sim, (ok, _, faces) => got.TrySetResult((ok, faces)));
        if (await Task.WhenAny(got.Task, Task.Delay(10000, ct)).ConfigureAwait(false) != got.Task)
            return (null, "the region didn't say (10 seconds)");
        var (success, entries) = await got.Task.ConfigureAwait(false);
        if (!success || entries is null) return (null, "the region didn't share its media");
        // Faces without an entry show no page and give no row.
        return (entries.Select((m, face) => (m, face)).Where(x => x.m is not null)
                       .Select(x => new FaceMedia(o.Id, x.face, x.m.CurrentURL ?? "", x.m.HomeURL ?? "")).ToList(), null);
    }

    /// <summary>The tightest of the distance limits two RLV behaviours set, or null when neither
    /// sets one.</summary>
    float? RlvRange(string a, string b)
    {
        float? least = null;
        foreach (var option in Rlv.OptionsOf(a).Concat(Rlv.OptionsOf(b)))
            if (FenraLin.Rlv.RlvEngine.TryParseNumber(option, out var d) && (least is null || d < least)) least = (float)d;
        return least;
    }

    /// <summary>Why RLV (or the object) refuses a touch, or null when it may be touched.</summary>
    public string? WhyNoTouch(NearObject o)
    {
        if (!o.Touchable) return "it doesn't answer touches";
        if (!Rlv.Enabled) return null;
        if (Rlv.Blocks("touchall", o.Id)) return $"touching is blocked by {Rlv.Holder("touchall")} (RLV)";
        if (Rlv.HasRule($"touchthis:{o.Id}")) return $"touching this is blocked by {Rlv.Holder("touchthis")} (RLV)";
        if (Rlv.Has("touchworld")) return $"touching rezzed objects is blocked by {Rlv.Holder("touchworld")} (RLV)";
        if (Rlv.Has("interact")) return $"interacting with the world is blocked by {Rlv.Holder("interact")} (RLV)";
        if (RlvRange("fartouch", "touchfar") is { } d && o.Distance > d)
            return $"it's {o.Distance:0.#} m away, and RLV allows touching within {d:0.#} m";
        return null;
    }

    /// <summary>Touch a rezzed object, or say why not; null once the touch has gone out.</summary>
    public string? TouchObject(NearObject o)
    {
        if (WhyNoTouch(o) is { } why) return why;
        Client.Self.Touch(o.LocalId);
        return null;
    }

    /// <summary>Why RLV refuses sitting on this object, or null.</summary>
    public string? WhyNoSit(NearObject o)
    {
        if (!Rlv.Enabled) return null;
        if (Rlv.Has("sit")) return $"sitting is blocked by {Rlv.Holder("sit")} (RLV)";
        if (Sitting && Rlv.Has("unsit")) return $"standing up is blocked by {Rlv.Holder("unsit")} (RLV)";
        if (Rlv.Has("interact")) return $"interacting with the world is blocked by {Rlv.Holder("interact")} (RLV)";
        // sittp keeps sitting to what is within reach: 1.5 m unless a number says otherwise.
        if (Rlv.Has("sittp") && (RlvRange("sittp", "sittp") ?? 1.5f) is var reach && o.Distance > reach)
            return $"it's {o.Distance:0.#} m away, and RLV allows sitting within {reach:0.#} m";
        return null;
    }

    /// <summary>Sit on a rezzed object; null once seated, otherwise why not.</summary>
    public async Task<string?> SitOnObjectAsync(NearObject o, CancellationToken ct = default)
    {
        if (WhyNoSit(o) is { } why) return why;
        if (!Online) return "log in first";
        await SitOnAsync(o.Id).ConfigureAwait(false);
        return _sittingOn == o.Id || Sitting ? null : "the region didn't let you sit there";
    }

    /// <summary>Why RLV refuses taking, deleting or returning this object, or null.</summary>
    public string? WhyNoDerez(NearObject o)
    {
        if (!Rlv.Enabled) return null;
        if (Rlv.Has("rez")) return $"rezzing and taking objects is blocked by {Rlv.Holder("rez")} (RLV)";
        if (Rlv.Has("interact")) return $"interacting with the world is blocked by {Rlv.Holder("interact")} (RLV)";
        if (Rlv.Has("edit") || Rlv.HasRule("editobj:" + o.Id)) return $"editing objects is blocked by {Rlv.Holder("edit")} (RLV)";
        return null;
    }

    /// <summary>Take, copy, delete or return rezzed objects; null once asked, otherwise why not
    /// (the first object that can't).</summary>
    public string? DerezObjects(IReadOnlyList<NearObject> objects, Derez how, UUID folder)
    {
        if (!Online || Client.Network.CurrentSim is null) return "log in first";
        foreach (var o in objects)
            if (WhyNoDerez(o) is { } why) return $"{o.Name}: {why}";
        // One transaction for the lot, so the grid files them as one delivery.
        var transaction = UUID.Random();
        foreach (var o in objects)
            Client.Inventory.RequestDeRezToInventory(o.LocalId, (DeRezDestination)(byte)how, folder, transaction);
        return null;
    }

    /// <summary>Why buying or paying is refused right now, or null.</summary>
    public string? WhyNoBuy()
    {
        if (!Online) return "log in first";
        if (!Rlv.Enabled) return null;
        if (Rlv.Has("buy")) return $"buying is blocked by {Rlv.Holder("buy")} (RLV)";
        if (Rlv.Has("pay")) return $"paying is blocked by {Rlv.Holder("pay")} (RLV)";
        return null;
    }

    /// <summary>Send the purchase of an object for its asking price; the goods go to the root
    /// folder for a contents sale, the objects folder otherwise. Null once sent.</summary>
    public string? BuyObject(NearObject o, UUID objectsFolder, UUID rootFolder)
    {
        if (Client.Network.CurrentSim is not { } sim) return "not in a region";
        if (o.Facts is not { } f) return "the region hasn't said what it sells for yet";
        if (!f.ForSale) return "it isn't for sale";
        if (BalanceKnown && f.SalePrice > Balance) return $"it costs {MoneyText.Format(f.SalePrice)}, more than your balance";
        Client.Objects.BuyObject(sim, o.LocalId, f.SaleType, f.SalePrice, Client.Self.ActiveGroup,
            f.SaleType == SaleType.Contents ? rootFolder : objectsFolder);
        return null;
    }
}
