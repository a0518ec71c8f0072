/*
 * Sets up a LibreMetaverse GridClient, turns off its own object and avatar tracking, and
 * subscribes to its network, chat, friends, money, teleport, parcel and grid events, turning them
 * into the session's own events and state. The constructor also calls a series of wiring steps for
 * sessions, RLV, objects, outfits, deliveries, scripts, borders and land. The teleport methods
 * share _lastTeleportMessage: each clears it before starting, the TeleportProgress handler fills
 * it on failure, and Reason or TeleportReason turns it into readable text. State in this class is
 * split across dictionaries, each guarded by a lock object or held in a concurrent collection.
 */
using System.Collections.Concurrent;
using System.Net;
using LibreMetaverse;
using FenraLin.Rlv;

namespace FenraLin.Net;

public sealed partial class SlSession : IDisposable
{
    public GridClient Client { get; } = new();
    public RlvEngine Rlv { get; } = new();
    public string AvatarName { get; private set; } = "";

    readonly object _objGate = new();
    readonly Dictionary<uint, WorldRoot> _roots = new();
    readonly Dictionary<uint, uint> _childRoot = new();
    readonly Dictionary<uint, (Vector3 Pos, Quaternion Rot)> _childPose = new();
    readonly Dictionary<uint, uint> _cachedHere = new();
    readonly Dictionary<UUID, ObjectFacts> _facts = new();
    readonly Dictionary<UUID, DateTime> _factsAsked = new();
    readonly Dictionary<UUID, DateTime> _created = new();
    readonly object _wornGate = new();
    readonly Dictionary<uint, UUID> _avatarLocals = new();
    readonly Dictionary<uint, (UUID Root, uint Local, int Point, bool RootTouches)> _wornRoots = new();
    readonly Dictionary<uint, uint> _touchPrims = new();
    readonly object _borderGate = new();
    readonly Dictionary<ulong, (IPAddress, ushort, uint, uint)> _offered = new();
    readonly Dictionary<ulong, (Simulator, Dictionary<UUID, Vector3>)> _neighbors = new();
    string _lastTeleportMessage = "";
    readonly ConcurrentDictionary<UUID, ConcurrentDictionary<UUID, byte>> _speakers = new();
    readonly ConcurrentDictionary<UUID, (DateTime when, List<UUID> who)> _onlineMembers = new();
    readonly ConcurrentDictionary<UUID, UUID> _confPeer = new();
    // The title our own lines in a conference go under, so the others' lines go under it too.
    readonly ConcurrentDictionary<UUID, string> _confTitle = new();
    readonly HashSet<UUID> _myGroups = new();
    readonly List<(InstantMessage, DateTime)> _heldMessages = new();
    readonly HashSet<UUID> _toldHidden = new();
    private string _activeGroupName = "";

    readonly Dictionary<UUID, string> _names = new();
    readonly ConcurrentDictionary<UUID, UUID> _activeGestures = new();
    readonly ConcurrentDictionary<UUID, LibreMetaverse.Assets.AssetGesture> _gestureAssets = new();
    public int GesturesFromLogin { get; private set; } = -1;
    readonly Dictionary<UUID, RlvAttachment> _attached = new();
    readonly Dictionary<UUID, UUID> _primRoot = new();
    readonly Dictionary<uint, UUID> _localToId = new();
    readonly Dictionary<UUID, PrimFlags> _attachFlags = new();
    readonly Dictionary<uint, UUID> _rootLocals = new();
    readonly Dictionary<UUID, UUID> _animSource = new();
    readonly Dictionary<UUID, List<UUID>> _pendingDetach = new();
    readonly ConcurrentDictionary<UUID, byte> _runningGestures = new();
    readonly ConcurrentDictionary<UUID, (double Priority, bool Loop)?> _animationHeaders = new();
    readonly ConcurrentDictionary<UUID, int> _animationTurn = new();
    readonly Dictionary<uint, LibreMetaverse.Primitive> _attachPrims = new();
    readonly object _landGate = new();
    /// <summary>
    /// Stays at DateTime.MaxValue until the first LoginProgress handler records a successful login,
    /// so before then it is later than any real time.
    /// </summary>
    DateTime _loggedInAt = DateTime.MaxValue;
    readonly Dictionary<uint, Dictionary<UUID, LandEntry>> _landLists = new();
    readonly object _blockOverlay = new();
    readonly Dictionary<UUID, LibreMetaverse.MuteEntry> _blockedNow = new();
    readonly HashSet<UUID> _unblockedNow = new();
    int _landListsFor = int.MinValue, _landTrafficFor = int.MinValue;
    readonly Dictionary<UUID, GroupPowers> _groupPowers = new();
    readonly List<ExpectedOffer> _expected = new();
    readonly Dictionary<Uri, int> _seedRounds = new();

    public SlSession()
    {
        // This sets the library's logging level for the whole process, not just for this client.
        Settings.LogLevel = Microsoft.Extensions.Logging.LogLevel.Warning;
        var s = Client.Settings;
        // We keep every CoarseLocationUpdate ourselves; LibreMetaverse's avatar store is never looked at.
        s.World.AlwaysDecodeObjects = false;
        // With requesting, tracking and interpolation off, object data reaches this class only
        // through the handlers subscribed below.
        s.World.AlwaysRequestObjects = false;
        s.World.TrackObjects = false;
        s.World.TrackAvatars = false;
        s.World.UseInterpolationTimer = false;

        s.Agent.SendAppearance = false;
        s.Agent.MultipleSims = false;
        s.AssetCache.Enabled = false;
        // With MFA enabled, a login can ask for a second factor.
        s.Connection.MfaEnabled = true;
        s.Connection.LoginServer = AppInfo.LoginServer;
        // Each helper gets a callback: the gesture list found at login goes into _loginGestures,
        // and OnSeedGaveUp is called when SeedGuard gives up.
        LoginGestureTap.Install(Client, found => _loginGestures = found);
        SeedGuard.Install(Client, OnSeedGaveUp);
        Client.Network.LoginProgress += (_, e) =>
        {
            // Trim removes the trailing space when the grid sends no message with the status.
            Status?.Invoke($"Login: {e.Status} {e.Message}".Trim());
            if (e.Status == LoginStatus.Success)
            {
                _loggedInAt = DateTime.UtcNow;
                // The parcel request runs 3 seconds after login on a discarded continuation, so
                // the event handler never waits for it.
                _ = Task.Delay(3000).ContinueWith(_ => RequestParcel());
            }
            if (e.Status == LoginStatus.Success) Client.Self.RequestMuteList();
        };
        Client.Network.Disconnected += (_, e)
            => { if (Interlocked.Exchange(ref _disconnectSaid, 1) == 0) Disconnected?.Invoke(_loggingOut ? "" : WhyDisconnected(e.Reason, e.Message)); };
        Client.Self.IM += OnInstantMessage;
        Client.Self.MuteListUpdated += (_, _) =>
        {
            // The local record of recent block and unblock changes is dropped before
            // BlockedChanged is raised, so listeners read the newly received list.
            lock (_blockOverlay) { _blockedNow.Clear(); _unblockedNow.Clear(); }
            BlockedChanged?.Invoke();
            // Mutes by name that GroupOfMuteName maps to a group with no known name are sent as
            // one distinct batch of name requests.
            var groups = Client.Self.MuteList.Values
                               .Where(m => m.Type == MuteType.ByName)
                               .Select(m => GroupOfMuteName(m.Name!))
                               .OfType<UUID>().Distinct().Where(g => GroupName(g) is null).ToList();
            if (groups.Count > 0) Client.Groups.RequestGroupNames(groups);
        };
        Client.Groups.GroupNamesReply += (_, e) =>
        {
            bool any = false;
            // Names already known and empty names are skipped, and BlockedChanged is raised only
            // when at least one new name was stored.
            lock (_names) foreach (var (g, n) in e.GroupNames) if (n.Length > 0 && !_names.ContainsKey(g)) { _names[g] = n; any = true; }
            if (any) BlockedChanged?.Invoke();
        };
        Client.Self.ChatFromSimulator += OnChat;
        WireSessions();
        WireRlv();
        Client.Objects.ObjectUpdate += OnObjectUpdate;
        Client.Objects.KillObject += OnKillObject;
        WireObjects();
        WireOutfits();
        WireDeliveries();
        Client.Avatars.AvatarAnimation += OnAvatarAnimation;
        WireScripts();
        // BalanceKnown is set before the event, so listeners already see it as true.
        Client.Self.MoneyBalance += (_, e) => { BalanceKnown = true; BalanceChanged?.Invoke(e.Balance); };
        Client.Self.MoneyBalanceReply += new System.EventHandler<MoneyBalanceReplyEventArgs>(OnMoney);
        // AlertText may return null or empty; then nothing is raised, because a null Length makes
        // the comparison false.
        Client.Self.AlertMessage += (_, e) => { var t = AlertText(e.Message ?? "", e.NotificationId ?? "", e.ExtraParams); if (t?.Length > 0) GridAlert?.Invoke(t); };
        WireBorders();
        WireLand();
        Client.Self.LoadURL += (_, e) => WebLinkRequested?.Invoke(new WebLinkRequest(e.ObjectName, e.ObjectID, e.OwnerID, e.OwnerIsGroup, e.Message, e.URL));
        Client.Groups.CurrentGroups += (_, e) => RememberGroups(e.Groups.Values);

        // Every change to the friends list raises FriendsChanged; going online or offline also
        // goes to Presence with the new state.
        Client.Friends.FriendOnline += (_, e) => { FriendsChanged?.Invoke(); Presence(e.Friend, true); };
        Client.Friends.FriendOffline += (_, e) => { FriendsChanged?.Invoke(); Presence(e.Friend, false); };
        Client.Friends.FriendNames += (_, _) => FriendsChanged?.Invoke();
        Client.Friends.FriendRightsUpdate += (_, _) => FriendsChanged?.Invoke();
        Client.Friends.FriendshipResponse += (_, _) => FriendsChanged?.Invoke();
        Client.Friends.friendsListReady += (_, _) => FriendsChanged?.Invoke();
        Client.Friends.FriendshipTerminated += (_, e) => FriendshipEnded?.Invoke(e.AgentID, e.AgentName);

        Client.Self.TeleportProgress += (s, e) =>
        {
            // Only a failure stores the raw grid message; TeleportAsync reads it after its await
            // to pick the reason.
            if (e.Status == LibreMetaverse.TeleportStatus.Failed) _lastTeleportMessage = e.Message;
            TeleportStatus?.Invoke(e.Status switch
            {
                LibreMetaverse.TeleportStatus.Start => "Teleporting…",
                LibreMetaverse.TeleportStatus.Progress => "Teleporting: " + e.Message,
                LibreMetaverse.TeleportStatus.Failed => "Teleport failed: " + TeleportReason(e.Message) + ".",
                LibreMetaverse.TeleportStatus.Cancelled => "Teleport canceled.",
                LibreMetaverse.TeleportStatus.Finished => Rlv.HidesLocation ? "Arrived." : "Arrived in " + RegionName + ".",
                _ => e.Message
            });
            // Finished reports true and Failed reports false; Cancelled raises no TeleportEnded
            // but still clears TeleportingTo below.
            if (e.Status == LibreMetaverse.TeleportStatus.Finished) TeleportEnded?.Invoke(true);
            else if (e.Status == LibreMetaverse.TeleportStatus.Failed) TeleportEnded?.Invoke(false);
            if (e.Status is LibreMetaverse.TeleportStatus.Finished or LibreMetaverse.TeleportStatus.Failed or LibreMetaverse.TeleportStatus.Cancelled) TeleportingTo = null;
            if (e.Status == LibreMetaverse.TeleportStatus.Finished) _ = Task.Delay(2000).ContinueWith(_ => RequestParcel());
        };
        // A region crossing requests the parcel at once, while a sim change waits 2 seconds first.
        Client.Self.RegionCrossed += (_, _) => RequestParcel();
        Client.Network.SimChanged += (_, _) =>
        {
            // The old parcel no longer applies in the new region, so it is cleared before
            // LocationChanged is raised.
            CurrentParcel = null;
            LocationChanged?.Invoke();
            _ = Task.Delay(2000).ContinueWith(_ => RequestParcel());
        };

        Client.Avatars.DisplayNameUpdate += (_, e) =>
        {
            lock (DisplayGate) Display[e.DisplayName.ID] = e.DisplayName;
            NamesChanged?.Invoke();
        };
        Client.Network.LoginProgress += (_, e) =>
        {
            // The Contains check keeps a repeated success event from adding this session to Live
            // twice; a disconnect takes it out again.
            if (e.Status == LoginStatus.Success) lock (DisplayGate) { if (!Live.Contains(this)) Live.Add(this); }
        };
        Client.Network.Disconnected += (_, _) => { lock (DisplayGate) Live.Remove(this); };

        Client.Grid.CoarseLocationUpdate += (_, e) =>
        {
            // Positions from any simulator other than the current one go to NoteNeighbor, and the
            // nearby list is left alone.
            if (e.Simulator != Client.Network.CurrentSim) { NoteNeighbor(e.Simulator, e.Positions); return; }
            // A fresh copy replaces the dictionary, so the library's argument is never held, and
            // the update count is bumped under the same lock.
            lock (_nearGate) { _nearPositions = e.Positions.ToDictionary(kv => kv.Key, kv => kv.Value); _nearUpdates++; }
            NearbyChanged?.Invoke();
        };
        Client.Network.SimChanged += (_, _) =>
        {
            // A region change empties the positions, moves to a new epoch and restarts the update
            // count at zero.
            lock (_nearGate) { _nearPositions = new(); _nearEpoch++; _nearUpdates = 0; }
            NearbyChanged?.Invoke();
        };

        Client.Parcels.ParcelProperties += (_, e) =>
        {
            // A reply is used only if its sequence matches ParcelSequence or is 0.
            if (e.SequenceID != ParcelSequence && e.SequenceID != 0) return;   // something else's question answered late
            CurrentParcel = e.Parcel;
            LocationChanged?.Invoke();
        };
    }

    public async Task<(bool ok, string reason)> TeleportAsync(Slurl to, ulong regionHandle = 0,
                                                              CancellationToken ct = default)
    {
        // The message is cleared first so a failure left over from an earlier teleport can't
        // choose this one's reason.
        _lastTeleportMessage = "";
        TeleportingTo = to.ToString();
        var pos = new Vector3(to.X, to.Y, to.Z);
        // The starting region and position are recorded so ArrivedAnywayAsync can tell a real move
        // from staying put.
        ulong fromRegion = Client.Network.CurrentSim?.Handle ?? 0;
        Vector3 fromPos = Client.Self.SimPosition;
        bool ok;
        // A known region handle is used when given; otherwise the teleport goes by region name.
        if (regionHandle != 0)
        {
            ok = await Client.Self.TeleportAsync(regionHandle, pos, ct).ConfigureAwait(false);
        }
        else
        {
            ok = await Client.Self.TeleportAsync(to.Region, pos, ct).ConfigureAwait(false);
        }

        if (ok)
        {
            await SettledAsync(ct).ConfigureAwait(false);
            return (true, "");
        }

        // A failure with no message from the grid may still turn out to be an arrival: look a while longer.
        if (_lastTeleportMessage.Length == 0 &&
            await ArrivedAnywayAsync(to.Region, regionHandle, fromRegion, fromPos, ct).ConfigureAwait(false))
            return (true, "");

        // Example: a grid message "no_host." becomes bare "no_host", so the reason names to.Region
        // instead of the generic no_host text.
        var reason = Reason();
        string bare = _lastTeleportMessage.Trim().TrimEnd('.');
        if (bare == "no_host" ||
            reason.StartsWith("Unable to resolve simulator", StringComparison.OrdinalIgnoreCase))
            reason = $"{to.Region} isn't on the grid now (gone, renamed or down; search listings can be out of date)";
        return (false, reason);
    }

    public async Task<(bool ok, string reason)> TeleportToLandmarkAsync(UUID landmarkAsset,
                                                                        string? name = null, CancellationToken ct = default)
    {
        // An empty asset returns at once, before TeleportingTo is set or the message is cleared.
        if (landmarkAsset == UUID.Zero) return (false, "the grid doesn't share where this landmark points");
        _lastTeleportMessage = "";
        TeleportingTo = name ?? "a landmark";
        bool ok = await Client.Self.TeleportAsync(landmarkAsset, ct).ConfigureAwait(false);
        if (ok) await SettledAsync(ct).ConfigureAwait(false);
        return (ok, ok ? "" : Reason());
    }

    public async Task<(bool ok, string reason)> GoHomeAsync(CancellationToken ct = default)
    {
        _lastTeleportMessage = "";
        TeleportingTo = "home";
        bool ok = await Client.Self.GoHomeAsync(ct).ConfigureAwait(false);
        if (ok) await SettledAsync(ct).ConfigureAwait(false);
        return (ok, ok ? "" : Reason());
    }

    /// <summary>
    /// Sends a teleport offer with the given message to the agent id.
    /// </summary>
    public void OfferTeleport(UUID to, string message) => Client.Self.SendTeleportLure(to, message);

    // The protocol pair to OfferTeleport: ask someone to bring us with them (TeleportLureRequest).
    public void RequestTeleport(UUID from, string message) => Client.Self.SendTeleportLureRequest(from, message);

    /// <summary>
    /// Waits at most 25 × 200 ms, about 5 seconds, and returns early once movement is complete or
    /// CurrentSim is null, since the pattern doesn't match null; cancelling ct throws out of
    /// Task.Delay.
    /// </summary>
    async Task SettledAsync(CancellationToken ct)
    {
        // Wait for the destination simulator to finish handing the agent over before returning.
        for (int i = 0; i < 25 && Client.Network.CurrentSim is { AgentMovementComplete: false }; i++)
            await Task.Delay(200, ct).ConfigureAwait(false);
    }

    // A teleport reported as failed is checked a while longer, in case the agent arrived anyway.
    async Task<bool> ArrivedAnywayAsync(string region, ulong handle, ulong fromRegion, Vector3 fromPos, CancellationToken ct)
    {
        // Checks up to 8 times, 500 ms apart, so about 4 seconds in all.
        for (int i = 0; i < 8; i++)
        {
            var now = Client.Network.CurrentSim;
            // With a handle, the handle must match; without one, the region name is compared
            // ignoring case.
            bool here = now != null && (handle != 0 ? now.Handle == handle : string.Equals(now.Name, region, StringComparison.OrdinalIgnoreCase));
            // Still in the same region at the same spot can't be an arrival.
            if (here && (now!.Handle != fromRegion || Vector3.Distance(Client.Self.SimPosition, fromPos) > 1f))
            {
                // On arrival this sends the same status and TeleportEnded(true) that a Finished
                // progress event would, and clears TeleportingTo.
                TeleportStatus?.Invoke(Rlv.HidesLocation ? "Arrived." : $"Arrived in {RegionName}.");
                TeleportEnded?.Invoke(true);
                TeleportingTo = null;
                return true;
            }
            await Task.Delay(500, ct).ConfigureAwait(false);
        }
        // Call the library's own timeout a timeout, which TeleportReason names properly.
        if (Client.Self.TeleportMessage == "Teleport timed out.") _lastTeleportMessage = "timeout_tport";
        return false;
    }

    /// <summary>
    /// When the grid gave no message, a generic reason is used, so the result never has an empty
    /// reason on failure.
    /// </summary>
    string Reason() => _lastTeleportMessage.Length > 0 ? TeleportReason(_lastTeleportMessage) : "the region didn't let us in";

    public static string TeleportReason(string grid)
    {
        // Example: " NoAccess_Tport. " trims to "NoAccess_Tport", which lowercases to
        // "noaccess_tport" and matches; unmatched text comes back trimmed, in its original case.
        string bare = grid.Trim().TrimEnd('.').Trim();
        return bare.ToLowerInvariant() switch
        {
            "noaccess_tport" => "you're not allowed in there (it may be private, for a group or a list of people, or closed to scripted agents)",
            "blocked_tport" => "teleporting is blocked for a moment; try again shortly",
            "nolandmark_tport" => "the grid couldn't find where that landmark points",
            "timeout_tport" or "expired_tport" => "the grid took too long to finish the teleport; try again in a moment",
            "invalid_tport" => "the grid had trouble with the teleport; logging out and back in may be needed first",
            "missing_attach_tport" => "your attachments haven't finished arriving yet; try again in a moment",
            "too_many_uploads_tport" => "the region is too busy right now; try again in a moment, or somewhere less busy",
            "no_inventory_host" => "the grid's inventory service isn't answering right now",
            "no_host" => "that region isn't on the grid now (gone, renamed or down)",
            "could not teleport closer to destination" => "you're already there (the grid can't take you any closer)",
            _ => bare
        };
    }
    /// <summary>
    /// Raised after each coarse location update for the current region and after each region
    /// change.
    /// </summary>
    public event Action? NearbyChanged;
    readonly object _nearGate = new();
    Dictionary<UUID, Vector3> _nearPositions = new();
    /// <summary>
    /// Only the seen part of NearbyNow's result is returned.
    /// </summary>
    public IReadOnlyList<NearbyAvatar> NearbyAvatars() => NearbyNow().seen;
}
