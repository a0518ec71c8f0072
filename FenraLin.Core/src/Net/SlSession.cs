/*
 * Manages two things for one session. The first is the optional radar view of neighboring regions:
 * a static setting that every live session obeys, the region offers kept from EnableSimulator, the
 * border test that decides which connected regions count as neighbors, and the occupant snapshots
 * shown for them. The second is reading what is inside a rezzed or worn object, and deciding
 * whether RLV or permissions let an item be copied out of it or put into it. ObjectContentsAsync
 * asks the region's RequestTaskInventory capability first and falls back to a task inventory
 * request with a 30-second limit. Shared border state sits under _borderGate, and attachment and
 * object lookups sit under their own locks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using LibreMetaverse.Messages.Linden;
using LibreMetaverse.StructuredData;
using FenraLin.Model;
using FenraLin.Rlv;

namespace FenraLin.Net;

public sealed partial class SlSession : IDisposable
{
    /// <summary>
    /// One flag for all sessions in the process; volatile so that callbacks on network threads read
    /// the latest value without taking a lock.
    /// </summary>
    private static volatile bool _radarBorders;
    /// <summary>
    /// Reason returned when the object no longer has a local id in this session's tables.
    /// </summary>
    private const string Gone = "it isn't in this region any more";
    private const int ParcelSequence = -5150;
    private int _nearEpoch;
    private int _nearUpdates;
    public const string SystemFrom = "Second Life";
    private bool _groupsKnown;
    private UUID _sittingOn;
    private DateTime _quietUntil;

    private TaskCompletionSource<MoneyTransaction>? _payment;
    private UUID _paymentTo;
    private UUID _paymentToObject;
    private int _paymentToObjectAmount;
    private TaskCompletionSource<GroupNoticeInfo>? _noticeRead;
    [ThreadStatic] private static UUID _offlineAux;
    private bool _loggingOut;
    private int _disconnectSaid;

    /// <summary>
    /// Also guards Live, which the RadarBorders setter copies while holding it.
    /// </summary>
    private static readonly object DisplayGate = new();
    private static readonly Dictionary<UUID, AgentDisplayName> Display = new();
    private static readonly HashSet<UUID> DisplayAsked = [];
    private static readonly List<UUID> DisplayQueue = [];
    private static readonly List<SlSession> Live = [];
    private static bool _displayFetching;

    private bool _deliveriesWired;
    private bool _animationsHooked;
    private Dictionary<UUID, UUID>? _loginGestures;

    private static readonly Dictionary<int, (float U, float V)> HudPoints
        = new Dictionary<int, (float, float)>
        {
            [1] = (0.5f, -0.5f), [2] = (0.931641f, -0.5f), [3] = (0.681640f, -0.5f),
            [7] = (0.431640f, -0.5f), [8] = (0.181641f, -0.5f), [9] = (0.449219f, -0.5f),
            [4] = (0.5f, -0.25f), [5] = (0.5f, 0), [6] = (0.5f, 1),
        };

    /// <summary>
    /// 1024 / 576 = 1.777…, a 16:9 width-to-height ratio.
    /// </summary>
    private const float Aspect = 1024f / 576f;

    private static readonly Vector3 NoTexCoord = new Vector3(0, 0, 1);

    private LandParcel? _landHere;
    private long _landHereStamp;
    private long _landListsStamp;
    private DateTime _landListsLast;
    private float? _landTraffic;
    private LandCovenant? _covenant;
    private DateTime _covenantAt;

    private int _following;
    private System.Threading.Timer? _followTimer;
    private bool _objectsWired;
    private DateTime _seatAsked;

    private static readonly TimeSpan WornFactsKept = TimeSpan.FromHours(2);

    private CancellationTokenSource? _walk;

    private static readonly TimeSpan NoProgress = TimeSpan.FromSeconds(15);

    #region Meeting other regions

    public static bool RadarBorders
    {
        get => _radarBorders;
        set
        {
            // Setting the same value again returns here, so sessions do not run a needless connect
            // or disconnect pass.
            if (_radarBorders == value) return;
            _radarBorders = value;
            List<SlSession> live;
            // The list is copied under the lock, so that ApplyBorders, which connects and
            // disconnects regions, runs with no lock held.
            lock (DisplayGate) live = [.. Live];
            foreach (var s in live) s.ApplyBorders();
        }
    }

    // The offers EnableSimulator announces are kept whether or not the setting is on, so
    // that switching it on finds a ready list.
    private void WireBorders()
    {
        // Used once while wiring and again each time a login succeeds, so the library setting
        // follows the static flag.
        void ApplySetting() => Client.Settings.Agent.MultipleSims = _radarBorders;
        ApplySetting();
        Client.Network.RegisterEventCallback("EnableSimulator", (_, message, _) =>
        {
            if (message is not EnableSimulatorMessage m)
            {
                return;
            }
            lock (_borderGate)
            {
                foreach (var s in m.Simulators)
                {
                    // Offers are keyed by region handle, so a repeated announcement replaces the
                    // earlier address and size.
                    _offered[s.RegionHandle] = (s.IP, (ushort)s.Port, s.RegionSizeX, s.RegionSizeY);
                }
            }
        });
        Client.Network.LoginProgress += (_, e) =>
        {
            if (e.Status == LoginStatus.Success) ApplySetting();
        };
        Client.Network.SimChanged += (_, _) =>
        {
            lock (_borderGate)
            {
                // Offers and neighbors both belong to the region just left, so both are dropped
                // when the current region changes.
                _offered.Clear();
                _neighbors.Clear();
            }
            if (_radarBorders)
            {
                // Fire-and-forget: 30 seconds after the move, connected regions that do not border
                // the new one are disconnected.
                _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => LetFarRegionsGo());
            }
        };
        Client.Network.SimDisconnected += (_, e) =>
        {
            bool removed;
            lock (_borderGate) removed = _neighbors.Remove(e.Simulator.Handle);
            // Listeners hear of a disconnect only when it removed a region that was shown as a
            // neighbor.
            if (removed) NearbyChanged?.Invoke();
        };
    }

    private void NoteNeighbor(Simulator sim, IReadOnlyDictionary<UUID, Vector3> positions)
    {
        // Occupants are stored only while the setting is on and only for a region whose rectangle
        // touches the current one.
        if (!_radarBorders || Client.Network.CurrentSim is not { } here
            || !Borders(here.Handle, Size(here.SizeX), Size(here.SizeY), sim.Handle, Size(sim.SizeX), Size(sim.SizeY)))
        {
            return;
        }
        // ToDictionary stores a new dictionary, so later changes to the caller's positions do not
        // reach the stored snapshot.
        lock (_borderGate) _neighbors[sim.Handle] = (sim, positions.ToDictionary(kv => kv.Key, kv => kv.Value));
        NearbyChanged?.Invoke();
    }

    /// <summary>
    /// A size of zero is read as 256 meters.
    /// </summary>
    private static uint Size(uint size) => size == 0 ? 256 : size;

    /// <summary>
    /// Regions border when their rectangles touch or overlap, corners included. With a at (256000,
    /// 256000) and b at (256256, 256256), both 256 wide, the x test gives 256256 &lt;= 256256 and
    /// the y test does too, so they border. With b at x 256512 the x test fails. Equal handles or a
    /// zero handle never border.
    /// </summary>
    internal static bool Borders(ulong a, uint aSizeX, uint aSizeY, ulong b, uint bSizeX, uint bSizeY)
    {
        if (a == b || a == 0 || b == 0)
        {
            return false;
        }
        var (ax, ay) = Corner(a);
        var (bx, by) = Corner(b);
        // The comparisons are inclusive, so rectangles that only share an edge or a corner still
        // count.
        var xTouch = bx <= ax + aSizeX && ax <= bx + bSizeX;
        var yTouch = by <= ay + aSizeY && ay <= by + bSizeY;
        return xTouch && yTouch;
    }

    private void LetFarRegionsGo()
    {
        if (!_radarBorders || Client.Network.CurrentSim is not { } here)
        {
            return;
        }
        Simulator[] sims;
        // If the simulator list cannot be copied, this pass is skipped.
        try { sims = Client.Network.Simulators.ToArray(); } catch (Exception) { return; }
        foreach (var s in sims)
        {
            if (s != here && !Borders(here.Handle, Size(here.SizeX), Size(here.SizeY), s.Handle, Size(s.SizeX), Size(s.SizeY)))
            {
                try { Client.Network.DisconnectSim(s, true); } catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Returns each stored neighbor that still borders the current region, with its name, its
    /// offset in meters from the current region's corner, and its occupant snapshot. The list is
    /// empty while the setting is off or no region is current.
    /// </summary>
    private List<(string Name, Vector3 Offset, IReadOnlyDictionary<UUID, Vector3> Occupants)> Neighbors()
    {
        var result = new List<(string, Vector3, IReadOnlyDictionary<UUID, Vector3>)>();
        if (!_radarBorders || Client.Network.CurrentSim is not { } here)
        {
            return result;
        }
        var (hx, hy) = Corner(here.Handle);
        lock (_borderGate)
        {
            foreach (var (handle, (s, occupants)) in _neighbors)
            {
                if (!Borders(here.Handle, Size(here.SizeX), Size(here.SizeY), handle, Size(s.SizeX), Size(s.SizeY)))
                {
                    continue; // left before the list was pruned
                }
                var (x, y) = Corner(handle);
                // Example: here at (256000, 256000) and a neighbor at (256256, 256000) give an
                // offset of (256, 0, 0).
                result.Add((s.Name.Length > 0 ? s.Name : "a neighboring region",
                            new Vector3((float)(x - hx), (float)(y - hy), 0), occupants));
            }
        }
        return result;
    }

    /// <summary>
    /// Names are sorted without regard to case.
    /// </summary>
    public List<string> NeighborRegions()
        => Neighbors().Select(n => n.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    // the grid keeps handles as x << 32 | y in meters
    private static (double X, double Y) Corner(ulong handle) => ((double)(handle >> 32), (double)(handle & 0xFFFFFFFF));

    /// <summary>
    /// Brings one session in line with the static flag. When the flag is on, it connects to each
    /// kept offer that has no simulator yet. When it is off, it clears the neighbors and
    /// disconnects every region except the current one. Either way, NearbyChanged is raised.
    /// </summary>
    private void ApplyBorders()
    {
        var on = _radarBorders;
        Client.Settings.Agent.MultipleSims = on;
        var here = Client.Network.CurrentSim;
        if (on)
        {
            List<KeyValuePair<ulong, (System.Net.IPAddress, ushort, uint, uint)>> offered;
            lock (_borderGate) offered = _offered.ToList();
            foreach (var (handle, (ip, port, sizeX, sizeY)) in offered)
            {
                if (Client.Network.FindSimulator(handle) is null)
                {
                    // Each connect runs on its own task, and its failures are swallowed, so one
                    // unreachable region does not stop the others.
                    _ = Task.Run(() =>
                    {
                        try { Client.Network.Connect(ip, port, handle, false, null, sizeX, sizeY); }
                        catch (Exception) { }
                    });
                }
            }
        }
        else
        {
            lock (_borderGate) _neighbors.Clear();
            Simulator[] sims;
            // If the snapshot throws, nothing is disconnected.
            try { sims = Client.Network.Simulators.ToArray(); } catch (Exception) { sims = []; }
            foreach (var s in sims)
            {
                if (s != here)
                {
                    try { Client.Network.DisconnectSim(s, true); } catch (Exception) { }
                }
            }
        }
        NearbyChanged?.Invoke();
    }
    #endregion

    #region Object contents

    public ContentsOf? AttachmentObject(UUID item, string name)
    {
        UUID root;
        // When no entry matches, FirstOrDefault yields a default pair whose key is UUID.Zero,
        // which is read here as "not worn".
        lock (_attached) root = _attached.FirstOrDefault(kv => kv.Value.Item == item).Key;
        return root != UUID.Zero ? AttachmentRoot(root, name) : null;
    }

    public ContentsOf? AttachmentRoot(UUID root, string name)
    {
        lock (_attached)
        {
            if (!_attached.ContainsKey(root))
            {
                return null;
            }
            // A key of 0 means no local id maps to this root, so the object cannot be addressed in
            // the region.
            var local = _rootLocals.FirstOrDefault(kv => kv.Value == root).Key;
            if (local == 0)
            {
                return null;
            }
            // Flags left at their default when none were recorded.
            _attachFlags.TryGetValue(root, out var flags);
            return new ContentsOf(root, local, name, flags, true);
        }
    }

    /// <summary>
    /// Returns null when the object is in neither table. Attachments are looked up in _rootLocals
    /// under _attached, and rezzed objects in _roots under _objGate.
    /// </summary>
    private uint? LocalOf(ContentsOf o)
    {
        if (o.Attached)
        {
            lock (_attached)
                return _rootLocals.Where(kv => kv.Value == o.Id).Select(kv => (uint?)kv.Key).FirstOrDefault();
        }
        lock (_objGate)
            return _roots.Values.Where(r => r.Id == o.Id).Select(r => (uint?)r.LocalId).FirstOrDefault();
    }

    /// <summary>
    /// Null means RLV allows editing this object. Checks run from the broadest rule to the
    /// narrowest: the edit rule for this object, an editobj rule naming its id, then editattach for
    /// worn objects or editworld for rezzed ones. The reason names the holder of the rule.
    /// </summary>
    public string? WhyNoContents(ContentsOf o)
    {
        if (!this.Rlv.Enabled)
        {
            return null;
        }
        if (this.Rlv.Blocks("edit", o.Id))
        {
            return "editing objects is blocked by " + this.Rlv.Holder("edit") + " (RLV)";
        }
        if (this.Rlv.HasRule("editobj:" + o.Id))
        {
            return "editing this object is blocked by " + this.Rlv.Holder("editobj") + " (RLV)";
        }
        if (o.Attached && this.Rlv.Has("editattach"))
        {
            return "editing attachments is blocked by " + this.Rlv.Holder("editattach") + " (RLV)";
        }
        if (!o.Attached && this.Rlv.Has("editworld"))
        {
            return "editing rezzed objects is blocked by " + this.Rlv.Holder("editworld") + " (RLV)";
        }
        return null;
    }

    /// <summary>
    /// Success returns the item list with an empty string, and failure returns null with a reason.
    /// Only cancellation by the caller's token escapes as an exception.
    /// </summary>
    public async Task<(List<ContentItem>?, string?)> ObjectContentsAsync(ContentsOf o, CancellationToken ct = default)
    {
        if (!Online || Client.Network.CurrentSim is not { } sim)
        {
            return (null, "log in first");
        }
        var why = WhyNoContents(o);
        if (why is not null)
        {
            return (null, why);
        }
        if (LocalOf(o) is null)
        {
            return (null, Gone);
        }
        var cap = sim.Caps?.CapabilityURI("RequestTaskInventory");
        if (cap is not null && Client.HttpCapsClient is { } http)
        {
            try
            {
                var (_, body) = await http.GetAsync(new Uri($"{cap}?task_id={o.Id}"), ct, null).ConfigureAwait(false);
                // Only maps that carry an item_id become items.
                if (body is not null && OSDParser.Deserialize(body) is OSDMap map && map["contents"] is OSDArray contents)
                {
                    return (contents.OfType<OSDMap>()
                                .Where(r => r.ContainsKey("item_id"))
                                .Select(r => FromLlsd(r, o.Id))
                                .ToList(), "");
                }
                // A reply without a contents array ends the call here, with no fallback request.
                return (null, "the region didn't say what's inside");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                           or InvalidOperationException or FormatException)
            {
                // Rethrown only when the caller cancelled. Any other listed failure falls through
                // to the task inventory request below.
                if (ct.IsCancellationRequested)
                {
                    throw;
                }
            }
        }
        // Linked, so both the caller's token and the 30-second limit cancel the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // Checked again, because the object may have left while the capability call ran.
            if (LocalOf(o) is not { } local)
            {
                return (null, Gone);
            }
            var found = await Client.Inventory.GetTaskInventoryAsync(o.Id, local, sim, timeout.Token).ConfigureAwait(false);
            if (found is null)
            {
                return (null, "the region didn't say what's inside");
            }
            return (found.OfType<InventoryItem>().Select(i =>
            {
                var item = Convert(i);
                // Items take the object as their parent, as FromLlsd does.
                item.ParentId = o.Id;
                // This path gives no running state and no runtime, so running is null and the Mono
                // flag is false.
                return new ContentItem(item, i.OwnerID, null, false);
            }).ToList(), "");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, "the region didn't say what's inside (30 seconds)");
        }
    }

    /// <summary>
    /// Builds a ContentItem from one LLSD entry. Missing fields read as the defaults of the OSD
    /// accessors.
    /// </summary>
    private static ContentItem FromLlsd(OSDMap r, UUID objectId)
    {
        // A missing permissions or sale_info map is replaced with an empty one, so the lookups
        // below return defaults instead of failing.
        var perms = r["permissions"] as OSDMap ?? new OSDMap();
        var sale = r["sale_info"] as OSDMap ?? new OSDMap();
        var asset = r["asset_id"].AsUUID();
        if (asset == UUID.Zero && r.ContainsKey("shadow_id"))
        {
            // When asset_id is zero but shadow_id is present, the asset id is the shadow id XORed
            // with ShadowMagic.
            asset = r["shadow_id"].AsUUID() ^ ShadowMagic;
        }
        // The runtime is read from script.runtime, then from metadata.script.runtime, and is
        // otherwise empty. An item counts as Mono when the text contains "mono" in any case.
        var runtime = (r["script"] as OSDMap)?["runtime"].AsString()
                      ?? ((r["metadata"] as OSDMap)?["script"] as OSDMap)?["runtime"].AsString()
                      ?? "";
        var item = new InvItem
        {
            Id = r["item_id"].AsUUID(),
            ParentId = objectId,
            Name = r["name"].AsString(),
            Desc = r["desc"].AsString(),
        };
        // The region may send the type as a name or as a number. A number is narrowed to sbyte
        // before being cast to AssetType.
        item.Type = r["type"].Type == OSDType.String
            ? r["type"].AsString()
            : AssetTypeName((AssetType)(sbyte)r["type"].AsInteger());
        item.InvType = r["inv_type"].Type == OSDType.String
            ? r["inv_type"].AsString()
            : InvTypeName(r["inv_type"].AsInteger());
        item.AssetId = asset;
        item.CreatorId = perms["creator_id"].AsUUID();
        item.LastOwnerId = perms["last_owner_id"].AsUUID();
        item.GroupId = perms["group_id"].AsUUID();
        item.GroupOwned = perms["is_owner_group"].AsBoolean();
        item.BaseMask = perms["base_mask"].AsUInteger();
        item.OwnerMask = perms["owner_mask"].AsUInteger();
        item.GroupMask = perms["group_mask"].AsUInteger();
        item.EveryoneMask = perms["everyone_mask"].AsUInteger();
        item.NextOwnerMask = perms["next_owner_mask"].AsUInteger();
        item.SaleType = sale["sale_type"].Type == OSDType.String
            ? sale["sale_type"].AsString()
            : SaleTypeName(sale["sale_type"].AsInteger());
        item.SalePrice = sale["sale_price"].AsInteger();
        item.CreatedAt = r["created_at"].AsInteger();
        // Flags may arrive as raw bytes, read as a big-endian 32-bit value, or as an integer.
        item.Flags = r["flags"].Type == OSDType.Binary
            ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(r["flags"].AsBinary())
            : r["flags"].AsUInteger();
        // Null when the entry has no running key, which is distinct from false.
        bool? running = r.ContainsKey("running") ? r["running"].AsBoolean() : null;
        return new ContentItem(item, perms["owner_id"].AsUUID(), running,
                               runtime.Contains("mono", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any number not listed maps to an empty string.
    /// </summary>
    private static string InvTypeName(int t) => t switch
    {
        0 => "texture",
        1 => "sound",
        2 => "callcard",
        3 => "landmark",
        6 => "object",
        7 => "notecard",
        8 => "category",
        9 => "root",
        10 => "script",
        15 => "snapshot",
        17 => "attach",
        18 => "wearable",
        19 => "animation",
        20 => "gesture",
        22 => "mesh",
        25 => "settings",
        26 => "material",
        _ => "",
    };

    /// <summary>
    /// Any other value, 0 included, maps to "not".
    /// </summary>
    private static string SaleTypeName(int t) => t switch
    {
        1 => "orig",
        2 => "copy",
        3 => "cntn",
        _ => "not",
    };

    /// <summary>
    /// Null means the item may leave the object. Moves is set true when the item would be moved
    /// rather than copied.
    /// </summary>
    public string? WhyNoCopyOut(ContentsOf o, ContentItem c, out bool moves)
    {
        moves = false;
        var why = WhyNoContents(o);
        if (why is not null)
        {
            return why;
        }
        var mask = YourMask(o, c);
        // 0x8000 is the copy bit and 0x2000 the transfer bit of the permission mask.
        var copy = (mask & 0x8000) != 0;
        // Transfer is taken as granted when you already own the item or the object, whatever the
        // mask says.
        var transfer = c.OwnerId == AgentId || o.YouOwn || (mask & 0x2000) != 0;
        if (copy && transfer)
        {
            return null;
        }
        // Example: a no-copy item in your own object passes with moves set true, while the same
        // item in someone else's object is refused.
        if (o.YouOwn)
        {
            moves = true;
            return null;
        }
        if (!copy)
        {
            return "it isn't copyable, and the object isn't yours";
        }
        return "it can't be given to you (no transfer)";
    }

    /// <summary>
    /// Null means the inventory item may go into the object. RLV is checked first, then the item
    /// kind, whether it is worn, the object's drop rule, and finally permissions.
    /// </summary>
    public string? WhyNoCopyIn(ContentsOf o, InvItem it, bool worn)
    {
        var why = WhyNoContents(o);
        if (why is not null)
        {
            return why;
        }
        if (it.IsLink)
        {
            return "links can't go into objects";
        }
        if (it.Type == "callcard")
        {
            return "calling cards can't go into objects";
        }
        if (worn)
        {
            return "it's worn; take it off first";
        }
        if (!o.TakesDrops)
        {
            return "you may not change what's inside it";
        }
        // An attachment accepts an item only when its base mask holds all three bits of 0xE000:
        // copy, modify and transfer.
        if (o.Attached && (it.BaseMask & 0xE000) != 0xE000)
        {
            return "an attachment only takes full-permission things";
        }
        // A no-transfer item can go only into an object you own.
        if (!o.YouOwn && !it.CanTransfer)
        {
            return "it isn't transferable, and the object isn't yours";
        }
        return null;
    }
    #endregion
}
