using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using LibreMetaverse.Assets;
using LibreMetaverse.Packets;
using LibreMetaverse.StructuredData;
using FenraLin.Rlv;

namespace FenraLin.Net;

public sealed partial class SlSession
{
  /// <summary>
  /// The grid's copy of a gesture, decoded and cached. When the plain asset request gets nothing
  /// and the inventory item is known, the transfer is asked for through the item instead; a
  /// gesture whose steps didn't come decoded is decoded here, and null is cached when that fails
  /// </summary>
  public async Task<AssetGesture?> GestureAsync(UUID item, UUID asset, CancellationToken ct)
  {
    if (asset == UUID.Zero) return null;
    // A cached null isn't returned, so a gesture that failed before is fetched again on the next
    // call.
    if (_gestureAssets.TryGetValue(asset, out var known) && known is not null) return known;
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    timeout.CancelAfter(TimeSpan.FromSeconds(30));
    Asset? got = null;
    try
    {
      got = await Client.Assets.RequestAssetAsync(asset, AssetType.Gesture, true, timeout.Token)
                        .ConfigureAwait(false);
      // Some gestures only come through the inventory item's transfer, so the item is tried when
      // the plain asset request returns nothing.
      if (got is null && item != UUID.Zero)
        got = await Client.Assets.RequestInventoryAssetAsync(asset, item, UUID.Zero, AgentId, AssetType.Gesture, true, UUID.Random(), timeout.Token)
                                 .ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }   // timed out; not an error of ours
    catch (Exception) { }
    AssetGesture? g = got as AssetGesture
                   ?? (got?.AssetData is { Length: > 0 } v ? new AssetGesture(asset, v) : null);
    // A gesture with no steps is decoded here; if that fails, null is cached and returned in its
    // place.
    if (g is not null && (g.Sequence is null || g.Sequence.Count == 0) && !g.Decode()) g = null;
    _gestureAssets[asset] = g;
    return g;
  }

  /// <summary>
  /// play an inventory gesture, its chat steps going out through say; declines a second run of
  /// one that is still running, and says why when it can't be played
  /// </summary>
  public async Task<string?> RunGestureAsync(UUID item, UUID asset, Func<string, Task> say,
                                             CancellationToken ct = default)
  {
    // The asset id is the key, so two inventory items sharing one gesture asset can't run at the
    // same time either.
    if (!_runningGestures.TryAdd(asset, 0)) return "it's still running";
    try
    {
      var g = await GestureAsync(item, asset, ct).ConfigureAwait(false);
      if (g is null) return "the grid didn't send the gesture";
      await Gestures.RunAsync(g, new GestureTarget(this, say), ct).ConfigureAwait(false);
      return null;
    }
    finally { _runningGestures.TryRemove(asset, out _); }
  }

  /// <summary>play an animation by its uuid; one that doesn't loop is stopped again when it has played</summary>
  public async Task PlayAnimationAsync(UUID id)
  {
    // a turn counter per animation: the delayed stop of an earlier play must not stop a newer one
    int turn = _animationTurn.AddOrUpdate(id, 1, (_, t) => t + 1);
    // Starting an animation that is already signalled does not restart it, so it is stopped and we
    // wait up to 20 × 50 ms = 1 s for the stop to show before starting it again.
    if (Client.Self.SignaledAnimations.ContainsKey(id))   // already on: stop it first, then restart
    {
      Client.Self.AnimationStop(id, true);
      for (int i = 0; i < 20 && Client.Self.SignaledAnimations.ContainsKey(id); i++) await Task.Delay(50).ConfigureAwait(false);
    }
    Client.Self.AnimationStart(id, true);
    var header = await AnimationHeaderAsync(id).ConfigureAwait(false);
    // A looping animation, or one whose header couldn't be read, is left running until stopped.
    if (header is { Loop: false })
      _ = Task.Delay(TimeSpan.FromSeconds(header.Value.Duration + 0.2)).ContinueWith(_ =>
      {
        // Runs after the animation's own length plus 0.2 s, and stops only if no later play or
        // stop has bumped the turn since; otherwise a quick replay would be cut short by the first
        // play's timer.
        if (_animationTurn.TryGetValue(id, out int t) && t == turn) Client.Self.AnimationStop(id, true);
      }, TaskScheduler.Default);
  }

  /// <summary>stop an animation, and with it any pending stop of an earlier play</summary>
  public void StopAnimation(UUID id)
  {
    // Bumping the turn makes any delayed stop from an earlier play see a newer turn and do
    // nothing.
    _animationTurn.AddOrUpdate(id, 1, (_, t) => t + 1);
    Client.Self.AnimationStop(id, true);
  }

  /// <summary>the duration and looping flag from an animation asset's header (cached, null when it couldn't be read)</summary>
  async Task<(double Duration, bool Loop)?> AnimationHeaderAsync(UUID id)
  {
    if (_animationHeaders.TryGetValue(id, out var known)) return known;
    (double Duration, bool Loop)? header = null;
    try
    {
      using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
      var asset = await Client.Assets.RequestAssetAsync(id, AssetType.Animation, true, timeout.Token).ConfigureAwait(false);
      var data = asset?.AssetData;
      if (data is not null && data.Length > 0) header = Gestures.ReadAnimationHeader(data);
    }
    catch (Exception) { }
    _animationHeaders[id] = header;
    return header;
  }

  /// <summary>the animations now playing on our avatar</summary>
  public IReadOnlyCollection<UUID> PlayingAnimations() => Client.Self.SignaledAnimations.Keys.ToList();

  /// <summary>whether an animation is playing on our avatar now</summary>
  public bool IsAnimationPlaying(UUID id) => Client.Self.SignaledAnimations.ContainsKey(id);

  void NoteAttachPrim(Primitive prim) => _attachPrims[prim.LocalID] = prim;

  /// <summary>forget a worn prim and the prims linked to it</summary>
  void ForgetAttachPrim(uint local)
  {
    lock (_attached)
    {
      // Children are dropped only when the root was known; a prim that was never noted leaves the
      // map unchanged.
      if (!_attachPrims.Remove(local)) return;
      foreach (var child in _attachPrims.Where(kv => kv.Value.ParentID == local).Select(kv => kv.Key).ToList())
        _attachPrims.Remove(child);
    }
  }

  /// <summary>a worn HUD and its parts, placed on the screen by its attachment point</summary>
  public HudOf? Hud(UUID root, string name)
  {
    lock (_attached)
    {
      if (!_attached.TryGetValue(root, out var worn)) return null;
      // The HUD is found through its root's local id; 0 means the root prim hasn't arrived in this
      // region.
      var local = _rootLocals.FirstOrDefault(kv => kv.Value == root).Key;
      if (local == 0 || !_attachPrims.TryGetValue(local, out var rootPrim)) return null;
      int point = worn.Point;
      var (across, up) = HudPoints.GetValueOrDefault(point);
      // The attachment point gives a screen anchor; across is scaled by the aspect ratio, so the
      // root's position is added in screen-shaped units.
      var origin = new Vector3(0f, across * Aspect, up) + rootPrim.Position;
      // Children count as touchable when the root is, since a touch on a child reaches the root's
      // touch handler.
      bool rootTouch = rootPrim.Flags.HasFlag(PrimFlags.Touch);
      var parts = new List<HudPart> { PartOf(rootPrim, true, origin, rootPrim.Rotation, Vector3.Zero, rootTouch) };
      foreach (var child in _attachPrims.Values)
        if (child.ParentID == local && _primRoot.TryGetValue(child.ID, out var r) && r == root)
        {
          // Child positions are relative to the root, so they are turned by the root's rotation
          // before being added to its screen position.
          var pos = origin + child.Position * rootPrim.Rotation;
          parts.Add(PartOf(child, false, pos, child.Rotation * rootPrim.Rotation, child.Position, rootTouch));
        }
      return new HudOf(root, worn.Item, name, point, parts);
    }
  }

  /// <summary>one prim of a HUD: where it sits on the screen, how big it is there, and why it can't be seen</summary>
  HudPart PartOf(Primitive p, bool root, Vector3 pos, Quaternion rot, Vector3 offset, bool rootTouch)
  {
    double width = 0, height = 0;
    foreach (var axis in new[] { new Vector3(p.Scale.X, 0f, 0f), new Vector3(0f, p.Scale.Y, 0f), new Vector3(0f, 0f, p.Scale.Z) })
    {
      // The prim's box is turned by its rotation and the extents of its three edges are summed on
      // the screen's Y (width) and Z (height) axes, an upper bound on its on-screen size.
      var turned = axis * rot;
      width += Math.Abs(turned.Y);
      height += Math.Abs(turned.Z);
    }
    // Screen Y and Z run across and up from the centre; x and y are fractions from the top left,
    // so pos.Y = 0, pos.Z = 0 lands at 0.5, 0.5.
    double x = 0.5 - pos.Y / Aspect, y = 0.5 - pos.Z;
    double w = width / (16f / 9f);
    // A part is only called off screen when it lies wholly outside a margin around the screen; one
    // under 0.004 in both width and height counts as too small.
    string? hidden = x + w / 2 < -0.17 || x - w / 2 > 1.17 || y + height / 2 < -0.02 || y - height / 2 > 1.02
                   ? "off the screen (hidden)"
                   : Math.Max(width, height) < 0.004 ? "too small to see (hidden)" : null;
    _facts.TryGetValue(p.ID, out var facts);
    var te = p.Textures;
    var plain = te?.DefaultTexture;
    // Clear only when the default face and every face of its own are all but fully transparent
    // (alpha under 0.01).
    bool clear = plain is not null && plain.RGBA.A < 0.01f && te!.FaceTextures.All(f => f is null || f.RGBA.A < 0.01f);
    return new HudPart(p.ID, p.LocalID, root, facts?.Name ?? "", facts?.Description ?? "", p.Text ?? "",
                       x, y, width, height, p.Flags.HasFlag(PrimFlags.Touch) | rootTouch, hidden, clear, offset);
  }

  /// <summary>
  /// a HUD with its parts' names: the parts are asked for again, and those not yet named (or all,
  /// when renaming) are selected so the region sends their names, waiting up to 4 seconds for them
  /// </summary>
  public async Task<HudOf?> HudPartsAsync(UUID root, string name, bool rename = false, CancellationToken ct = default)
  {
    var hud = Hud(root, name);
    if (hud is null || Client.Network.CurrentSim is not { } sim) return null;
    Client.Objects.RequestObjects(sim, hud.Parts.Select(p => p.LocalId).ToList());
    List<HudPart> unnamed;
    // With rename, every part is selected again so names that changed are sent anew.
    lock (_objGate) unnamed = hud.Parts.Where(p => rename || !_facts.ContainsKey(p.Id)).ToList();
    if (unnamed.Count > 0)
    {
      var waiting = new HashSet<UUID>(unnamed.Select(p => p.Id));
      var all = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
      void Learned(ObjectFacts f)
      {
        lock (waiting)
          if (waiting.Remove(f.Id) && waiting.Count == 0) all.TrySetResult();
      }
      FactsLearned += Learned;
      var ids = unnamed.Select(p => p.LocalId).ToArray();
      try
      {
        // Selection goes out in batches of 100 local ids to keep each packet bounded.
        for (int i = 0; i < ids.Length; i += 100)
          Client.Objects.SelectObjects(sim, ids.Skip(i).Take(100).ToArray(), false);
        // Waits for every name or 4 seconds, whichever comes first; a cancelled token ends the
        // wait early.
        await Task.WhenAny(all.Task, Task.Delay(4000, ct)).ConfigureAwait(false);
      }
      finally
      {
        // Deselects in the finally, so the parts aren't left selected when the wait is cancelled.
        FactsLearned -= Learned;
        for (int i = 0; i < ids.Length; i += 100)
          Client.Objects.DeselectObjects(sim, ids.Skip(i).Take(100).ToArray());
      }
    }
    else await Task.Delay(500, ct).ConfigureAwait(false);
    // Built again, so names learned while waiting are included.
    return Hud(root, name);
  }

  /// <summary>why RLV forbids touching this HUD, or null when it may be touched</summary>
  public string? WhyNoTouchHud(UUID root)
  {
    if (!Rlv.Enabled) return null;
    if (Rlv.Blocks("touchhud", root)) return $"touching HUDs is blocked by {Rlv.Holder("touchhud")} (RLV)";
    // Blocks only this HUD; the message names whoever holds the general touchhud rule.
    if (Rlv.HasRule($"touchhud:{root}")) return $"touching this HUD is blocked by {Rlv.Holder("touchhud")} (RLV)";
    return null;
  }

  /// <summary>
  /// touch a part of a worn HUD: a grab and an ungrab, with the touched face and, when a point
  /// on it is given, that point and its texture coordinates. Returns why it couldn't be touched,
  /// or null
  /// </summary>
  public string? TouchHud(UUID root, HudPart part, int face = -1, Vector2? st = null)
  {
    if (WhyNoTouchHud(root) is { } why) return why;
    Primitive? prim;
    Vector3 uv = NoTexCoord, st3 = NoTexCoord;
    lock (_attached)
    {
      var local = _localToId.FirstOrDefault(kv => kv.Value == part.Id).Key;
      prim = local != 0 ? _attachPrims.GetValueOrDefault(local) : null;
    }
    if (prim is null) return "it isn't worn in this region any more";
    // the point on the face, and where that lands on the face's texture
    if (st is { } s && face >= 0)
    {
      uv = new Vector3(s.X, s.Y, 0f);
      // Face indices above 44 are clamped to 44, the highest face a texture entry holds.
      var surface = SurfaceToTexture(prim.Textures?.GetFace((uint)Math.Min(face, 44)), s);
      st3 = new Vector3(surface.X, surface.Y, 0f);
    }
    // A grab followed at once by an ungrab is what the region takes as a click; NoTexCoord is sent
    // when no point is given.
    Client.Self.Grab(prim.LocalID, Vector3.Zero, st3, uv, face, Vector3.Zero, Vector3.Zero, Vector3.Zero);
    Client.Self.DeGrab(prim.LocalID, st3, uv, face, Vector3.Zero, Vector3.Zero, Vector3.Zero);
    return null;
  }

  /// <summary>a point on a face mapped to texture coordinates: turned about the centre by the face's
  /// rotation, then its repeat and offset applied; the point unchanged when the face has no entry
  /// </summary>
  public static Vector2 SurfaceToTexture(Primitive.TextureEntryFace? te, Vector2 st)
  {
    if (te is null) return st;
    float c = MathF.Cos(te.Rotation), s = MathF.Sin(te.Rotation);
    float x = st.X - 0.5f, y = st.Y - 0.5f;
    // Rotates the point, taken about the face's centre, by the face's texture rotation before
    // repeat and offset scale and shift it.
    float rx = x * c + y * s, ry = -x * s + y * c;
    return new Vector2(rx * te.RepeatU + te.OffsetU + 0.5f, ry * te.RepeatV + te.OffsetV + 0.5f);
  }

  /// <summary>the inverse of SurfaceToTexture: the point on the face that shows a texture point, of its
  /// repeated copies the one nearest the face's centre; null when no copy lands on the face
  /// </summary>
  public static Vector2? TextureToSurface(Primitive.TextureEntryFace? te, Vector2 uv)
  {
    if (te is null) return uv;
    float c = MathF.Cos(te.Rotation), s = MathF.Sin(te.Rotation);
    // A repeat of 0 is taken as 1 to avoid dividing by zero.
    float rx = te.RepeatU == 0 ? 1f : te.RepeatU, ry = te.RepeatV == 0 ? 1f : te.RepeatV;
    Vector2? best = null;
    // Texture coordinates wrap, so shifts of up to 4 whole tiles each way are tried; of those
    // landing inside 0 to 1, the one nearest the centre wins.
    for (int i = -4; i <= 4; i++) for (int j = -4; j <= 4; j++)
    {
      // undo offset, repeat and rotation
      float tx = (uv.X + i - te.OffsetU - 0.5f) / rx, ty = (uv.Y + j - te.OffsetV - 0.5f) / ry;
      float x = tx * c - ty * s + 0.5f, y = tx * s + ty * c + 0.5f;
      if (x < 0 || x > 1 || y < 0 || y > 1) continue;
      var p = new Vector2(x, y);
      if (best is null || Vector2.DistanceSquared(p, new Vector2(0.5f, 0.5f)) < Vector2.DistanceSquared(best.Value, new Vector2(0.5f, 0.5f))) best = p;
    }
    return best;
  }

  /// <summary>the texture a face of a HUD part is showing, and its alpha</summary>
  public (UUID Texture, float Alpha)? HudFace(HudPart part, int face)
  {
    Primitive.TextureEntry? te;
    lock (_attached)
    {
      var local = _localToId.FirstOrDefault(kv => kv.Value == part.Id).Key;
      if (local == 0 || !_attachPrims.TryGetValue(local, out var prim)
          || (te = prim.Textures) is null || face < 0 || face > 44) return null;
      var t = te.GetFace((uint)face);
      return t is null ? null : (t.TextureID, t.RGBA.A);
    }
  }

  /// <summary>the faces of a HUD part that have a texture entry of their own</summary>
  public List<int> HudFacesSet(HudPart part)
  {
    lock (_attached)
    {
      var local = _localToId.FirstOrDefault(kv => kv.Value == part.Id).Key;
      Primitive.TextureEntry? te;
      if (local == 0 || !_attachPrims.TryGetValue(local, out var prim) || (te = prim.Textures) is null)
        return new();
      return Enumerable.Range(0, te.FaceTextures.Length).Where(i => te.FaceTextures[i] is not null).ToList();
    }
  }

  /// <summary>the whole texture entry of a face of a HUD part</summary>
  public Primitive.TextureEntryFace? HudFaceLook(HudPart part, int face)
  {
    lock (_attached)
    {
      var local = _localToId.FirstOrDefault(kv => kv.Value == part.Id).Key;
      if (local == 0 || !_attachPrims.TryGetValue(local, out var prim) || prim.Textures is null || face < 0 || face > 44) return null;
      return prim.Textures.GetFace((uint)face);
    }
  }

  /// <summary>the parcel we are on, or its lists, changed</summary>
  public event Action? LandChanged;

  public LandParcel? LandHere { get { lock (_landGate) return _landHere?.Copy(); } }

  /// <summary>the parcel properties event, the access list replies and the dwell replies; a region
  /// change forgets all of it</summary>
  void WireLand()
  {
    EventTap.Install(Client, new[] { "ParcelProperties" }, OnTappedEvent);
    Client.Network.RegisterCallback(PacketType.ParcelAccessListReply, OnLandListReply);
    Client.Parcels.ParcelDwellReply += (_, e) =>
    {
      lock (_landGate)
      {
        // A dwell reply for a parcel we are no longer on is ignored.
        if (_landHere?.LocalId != e.LocalID) return;
        _landTraffic = e.Dwell;
        _landTrafficFor = e.LocalID;
      }
      LandChanged?.Invoke();
    };
    Client.Network.SimChanged += (_, _) =>
    {
      // Parcels, lists, dwell and covenant belong to one region; on a region change all are
      // forgotten until the new region answers.
      lock (_landGate) { _landHere = null; _landLists.Clear(); _landListsFor = int.MinValue; _landTraffic = null; _covenant = null; }
      LandChanged?.Invoke();
    };
  }

  void OnTappedEvent(Uri uri, string name, OSDMap body)
  {
    if (name != "ParcelProperties") return;
    var sim = Client.Network.CurrentSim;
    if (sim is null) return;
    var ours = sim.Caps?.CapabilityURI("EventQueueGet");
    // Events from neighbouring regions come through the same tap; only the current region's event
    // queue speaks for the parcel we stand on.
    if (ours is null || ours.AbsoluteUri != uri.AbsoluteUri) return;          // another region's event queue
    var p = LandParcel.FromEvent(body);
    if (p is null || p.RequestResult == -1) return;
    // Sequence 0 is let through, so an update the region sends unasked still lands; any other
    // number must match the one we asked with.
    if (p.SequenceId != ParcelSequence && p.SequenceId != 0) return;          // a request that isn't ours
    lock (_landGate)
    {
      // Lists and dwell learned for another parcel must not show as this one's, so they are
      // dropped when the parcel changes.
      if (_landHere?.LocalId != p.LocalId) { _landLists.Clear(); _landListsFor = int.MinValue; _landTraffic = null; }
      _landHere = p;
      _landHereStamp++;
    }
    LandChanged?.Invoke();
  }

  void OnLandListReply(object? sender, PacketReceivedEventArgs e)
  {
    // Replies from neighbouring simulators carry their own parcel numbers, which could collide
    // with ours.
    if (e.Simulator != Client.Network.CurrentSim) return;                      // a neighbour's reply to a parcel of its own
    var r = (ParcelAccessListReplyPacket)e.Packet;
    uint flags = r.Data.Flags & ((uint)(AccessList.Access | AccessList.Ban) | LandList.AllowExperience | LandList.BlockExperience);
    lock (_landGate)
    {
      // Replies for a parcel other than the one whose lists were asked for are ignored, as are
      // replies naming none of the four lists.
      if (r.Data.LocalID != _landListsFor || flags == 0) return;
      foreach (uint bit in new[] { (uint)AccessList.Access, (uint)AccessList.Ban, (uint)LandList.AllowExperience, (uint)LandList.BlockExperience })
        if ((flags & bit) != 0)
        {
          if (!_landLists.TryGetValue(bit, out var map)) _landLists[bit] = map = new();
          foreach (var b in r.List)
            if (b.ID != UUID.Zero) map[b.ID] = new LandEntry(b.ID, b.Time, b.Flags);
          // Only the first matching bit is filled, so a reply whose flags name several lists files
          // its entries under one of them.
          break;                                    // one list per reply (the flags word says which was asked)
        }
      _landListsLast = DateTime.UtcNow;
      _landListsStamp++;
    }
    LandChanged?.Invoke();
  }

  /// <summary>the powers we hold in each of our groups, as last learned</summary>
  internal void RememberGroupPowers(IEnumerable<LibreMetaverse.Group> groups)
  {
    lock (_landGate) { _groupPowers.Clear(); foreach (var g in groups) _groupPowers[g.ID] = g.Powers; }
  }

  bool HasGroupPower(UUID group, GroupPowers power)
  { lock (_landGate) return _groupPowers.TryGetValue(group, out var got) && (got & power) == power; }

  bool InGroup(UUID group)
  { lock (_landGate) return _groupPowers.ContainsKey(group); }   // we are in the ones we learned the powers of

  /// <summary>this region's fixed side of the land rules, from the simulator we know</summary>
  public LandRegion? LandRegionHere()
  {
    var sim = Client.Network.CurrentSim;
    return sim is null ? null : new LandRegion(sim.Name, sim.ProductName, sim.Access, sim.Flags, sim.SimOwner,
                                               sim.IsEstateManager || sim.SimOwner == AgentId);
  }

  /// <summary>a landing point from where we stand: our position, and the direction we are facing</summary>
  public (Vector3 Position, Vector3 LookAt) LandingHere() =>
    (Position, Vector3.UnitX * Client.Self.Movement.BodyRotation);

  /// <summary>what our avatar may do on a parcel</summary>
  public LandRights RightsOn(LandParcel p)
    => LandRights.Of(p, AgentId, HasGroupPower, LandRegionHere()?.BlocksSearch ?? false, InGroup);

  /// <summary>ask the region for the parcel we are standing on</summary>
  private void AskLandHere()
  {
    var sim = Client.Network.CurrentSim;
    if (sim is null) return;
    var pos = Client.Self.SimPosition;
    // Asks for a single point: the avatar's own spot, given as both corners, with our sequence
    // number so the reply passes the check in OnTappedEvent.
    Client.Parcels.RequestParcelProperties(sim, pos.Y, pos.X, pos.Y, pos.X, ParcelSequence, false);
  }
}
