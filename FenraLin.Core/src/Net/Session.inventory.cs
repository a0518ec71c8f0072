/*
 * Resolves avatar and group names for display, converts library inventory records into the app's
 * model types, reports folders the grid pushes inventory into, and tracks active gestures. Display
 * names are static state shared by every session under DisplayGate: RealName queues ids it has no
 * entry for, and one background drain sends them in batches through the first online session whose
 * grid offers display names, then raises NamesChanged. Per-session names come from the _names
 * cache or a single request with a five-second wait. WireDeliveries registers the delivery
 * handlers once, and each packet form funnels into Delivered. LoadGestures seeds the active set
 * from login data and the client, then loads gesture assets in the background.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using LibreMetaverse.Assets;
using LibreMetaverse.Messages.Linden;
using LibreMetaverse.Packets;
using LibreMetaverse.StructuredData;
using FenraLin.Data;
using FenraLin.Model;

namespace FenraLin.Net;

// ─── SlSession name resolution, inventory conversion, deliveries + gestures ──
public sealed partial class SlSession : IDisposable
{
    /// <summary>The name with the current style applied. <paramref name="legacy"/> is the
    /// packed "First Last" form, used until the display name service has answered.</summary>
    public static string RealName(UUID id, string legacy)
    {
        // A zero id or an empty legacy name comes back unchanged, and no lookup is queued for it.
        if (id == UUID.Zero || legacy.Length == 0) return legacy;
        AgentDisplayName dn;
        // Display is written by the background drain, so it is read under the same lock.
        lock (DisplayGate) Display.TryGetValue(id, out dn!);
        // With an entry, an empty display name falls back to the legacy text. Under UseLegacyNames
        // the user part is the cleaned LegacyFullName when it is longer than one character, else
        // the packed name. Otherwise it is the service username, else a name derived from the
        // legacy form.
        if (dn != null)
        {
            var style = Style;
            string shown = !string.IsNullOrEmpty(dn.DisplayName) ? dn.DisplayName! : legacy;   // EXCEPTION(UX-SL - server data may be null)
            // "Username" is the account name: the dn service's username is authoritative,
            // the packed name the fallback.
            string user = UseLegacyNames ? dn.LegacyFullName is { Length: > 1 } ? NameFormat.Clean(dn.LegacyFullName!) : legacy   // EXCEPTION(UX-SL - server data may be null)
                                         : !string.IsNullOrEmpty(dn.UserName) ? dn.UserName! /* EXCEPTION(UX-SL - server data may be null) */ : NameFormat.UserFromLegacy(legacy);
            return NameFormat.Show(style, shown, user);
        }
        else if (Style != NameStyle.User) AskDisplayName(id);   // only a styled name needs the grid's answer
        // Without an entry, both parts come from the legacy name, so the text can change once the
        // grid answers and NamesChanged fires.
        return NameFormat.Show(Style, legacy, UseLegacyNames ? NameFormat.Clean(legacy) : NameFormat.UserFromLegacy(legacy));
    }

    /// <summary>The id's name with the local nickname applied: the nickname, else <see cref="RealName"/>.</summary>
    public string Shown(UUID id, string legacy) =>
        ContactBook.For(AgentId).Nickname(id) ?? RealName(id, legacy);

    /// <summary>
    /// Null when NameAsync gets no answer, for a zero id or after a timeout; otherwise the nickname
    /// or real name built from the resolved name.
    /// </summary>
    public async Task<string?> ShownNameAsync(UUID id, CancellationToken ct = default) =>
        await NameAsync(id, ct: ct).ConfigureAwait(false) is { } n ? Shown(id, n) : null;

    /// <summary>
    /// Each id is queued at most once while any session is live, and _displayFetching keeps only
    /// one drain running at a time.
    /// </summary>
    static void AskDisplayName(UUID id)
    {
        lock (DisplayGate)
        {
            if (Live.Count == 0 || !DisplayAsked.Add(id)) return;
            DisplayQueue.Add(id);
            if (_displayFetching) return;      // a drain running now takes the id too
            _displayFetching = true;
        }
        // Started outside the lock and not awaited; the drain clears _displayFetching itself.
        _ = FetchDisplayNamesAsync();
    }

    /// <summary>One batch per 90 ids, on a live session.
    /// Failed requests leave their ids asked - they show the legacy name and are not re-asked.</summary>
    static async Task FetchDisplayNamesAsync()
    {
        // The outer catch clears the flag so that a later AskDisplayName can start a fresh drain
        // if the loop throws.
        try
        {
            await Task.Delay(300).ConfigureAwait(false);   // let a connect's burst of named avatars queue first
            while (true)
            {
                List<UUID> ids; SlSession sender;
                lock (DisplayGate)
                {
                    if (DisplayQueue.Count == 0) { _displayFetching = false; return; }
                    // Take then RemoveRange removes exactly the ids taken from the front, so 200
                    // queued ids go out as batches of 90, 90 and 20.
                    ids = DisplayQueue.Take(90).ToList(); DisplayQueue.RemoveRange(0, ids.Count);
                    // Any online agent whose grid offers display names will do.
                    sender = Live.FirstOrDefault(l => l.Online && l.Client.Avatars.DisplayNamesAvailable())!;
                }
                // With no capable session, the batch's ids are un-marked so that a later RealName
                // can queue them again, and the loop moves on to the rest of the queue.
                if (sender == null) { lock (DisplayGate) foreach (var id in ids) DisplayAsked.Remove(id); continue; }
                try
                {
                    // The request is not tied to any session's cancellation.
                    var (ok, names, _) = await sender.Client.Avatars.GetDisplayNamesAsync(ids, CancellationToken.None).ConfigureAwait(false);
                    if (ok && names != null && names.Length > 0)
                    {
                        // A later answer for the same id replaces the earlier one.
                        lock (DisplayGate) foreach (var dn in names) Display[dn.ID] = dn;
                        NamesChanged?.Invoke();
                    }
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { lock (DisplayGate) _displayFetching = false; }
    }

    /// <summary>
    /// Cache-only lookup that never asks the grid.
    /// </summary>
    public string? KnownName(UUID id)
    {
        lock (_names) return _names.TryGetValue(id, out var name) ? name : null;
    }

    // The name of an avatar (or a group), from the session's cache or asked of the grid;
    // null when no answer came within five seconds.
    public async Task<string?> NameAsync(UUID id, bool group = false,
        CancellationToken ct = default)
    {
        if (id == UUID.Zero) return null;
        lock (_names) if (_names.TryGetValue(id, out var hit)) return hit;
        // Continuations run asynchronously, so the awaiting code does not resume on the thread
        // that raises the reply event.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Replies for other ids are ignored, and TrySetResult makes a second matching reply
        // harmless.
        void onAv(object? s, UUIDNameReplyEventArgs e) { foreach (var (k, v) in e.Names) if (k == id) tcs.TrySetResult(v); }
        void onGr(object? s, GroupNamesEventArgs e) { foreach (var (k, v) in e.GroupNames) if (k == id) tcs.TrySetResult(v); }
        // The handler is subscribed before the request, so a fast reply is not missed.
        if (group) Client.Groups.GroupNamesReply += onGr; else Client.Avatars.UUIDNameReply += onAv;
        try
        {
            if (group) Client.Groups.RequestGroupName(id);
            else Client.Avatars.RequestAvatarName(id);
            // If ct is cancelled, the delay task finishes first, and the method returns null
            // rather than throwing.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(5000, ct)).ConfigureAwait(false);
            if (done != tcs.Task) return null;   // still unresolved
            var name = await tcs.Task.ConfigureAwait(false);
            // Only answered names are cached; a timeout leaves the id to be asked again on the
            // next call.
            lock (_names) _names[id] = name;
            return name;
        }
        finally
        {
            if (group) Client.Groups.GroupNamesReply -= onGr; else Client.Avatars.UUIDNameReply -= onAv;
        }
    }

    // Batch-resolve the creators of everything loaded.
    async Task<int> ResolveNamesAsync(InventoryModel model, CancellationToken ct)
    {
        // Creator ids that pass the Unresolved check, each taken once.
        var unknown = model.Items.Values.Select(i => i.CreatorId).Where(Unresolved).Distinct().ToList();
        if (unknown.Count == 0) return 0;
        int got = 0; var last = DateTime.UtcNow;
        // got counts every name in every reply seen while subscribed, including replies to other
        // requests, so it can exceed the number of ids asked.
        void onNames(object? s, UUIDNameReplyEventArgs e) { got += e.Names.Count; last = DateTime.UtcNow; }
        Client.Avatars.UUIDNameReply += onNames;
        try
        {
            // Up to 100 ids per request with 150 ms between requests, so 250 ids make three
            // requests.
            foreach (var chunk in unknown.Chunk(100))
            {
                Client.Avatars.RequestAvatarNames(chunk.ToList());
                await Task.Delay(150, ct).ConfigureAwait(false);   // gentle pacing
            }
            var until = DateTime.UtcNow.AddSeconds(20);   // hard ceiling
            // Waiting stops at the 20-second ceiling, after 2 seconds without a reply, or once got
            // reaches the number of ids asked; cancelling ct throws from the delay.
            while (DateTime.UtcNow < until && DateTime.UtcNow - last < TimeSpan.FromSeconds(2) && got < unknown.Count)
                await Task.Delay(200, ct).ConfigureAwait(false);
        }
        finally { Client.Avatars.UUIDNameReply -= onNames; }
        return got;
    }

    /// <summary>
    /// Walks up the parent chain from f. The walk stops at a parent missing from m.Folders, which
    /// sets c to null, and the 512-step guard ends it on a cycle.
    /// </summary>
    static bool IsUnder(InventoryModel m, InvFolder f, UUID root)
    {
        int guard = 0;
        for (InvFolder? c = f; c is not null && guard++ < 512; m.Folders.TryGetValue(c.ParentId, out c))
            if (c.Id == root) return true;
        return false;
    }

    /// <summary>
    /// CreationDate is treated as UTC whatever its Kind, and its Unix seconds are cast to int; a
    /// sale type not listed maps to "not".
    /// </summary>
    public static InvItem Convert(LibreMetaverse.InventoryItem it) => new()
    {
        Id = it.UUID, ParentId = it.ParentUUID, Name = it.Name, Desc = it.Description, // EXCEPTION(XA-only bulk write - model text field)
        Type = AssetTypeName(it.AssetType), InvType = it.InventoryType.ToString().ToLowerInvariant(),
        AssetId = it.AssetUUID, CreatorId = it.CreatorID, LastOwnerId = it.LastOwnerID,
        GroupId = it.GroupID, GroupOwned = it.GroupOwned,
        BaseMask = (uint)it.Permissions.BaseMask, OwnerMask = (uint)it.Permissions.OwnerMask,
        GroupMask = (uint)it.Permissions.GroupMask, EveryoneMask = (uint)it.Permissions.EveryoneMask,
        NextOwnerMask = (uint)it.Permissions.NextOwnerMask,
        SaleType = it.SaleType switch { SaleType.Original => "orig", SaleType.Copy => "copy", SaleType.Contents => "cntn", _ => "not" },
        SalePrice = it.SalePrice, CreatedAt = (int)new DateTimeOffset(DateTime.SpecifyKind(it.CreationDate, DateTimeKind.Utc)).ToUnixTimeSeconds(),
        Flags = it.Flags,
    };

    /// <summary>
    /// A few types get fixed short names, and every other type uses its lower-cased enum name.
    /// </summary>
    public static string AssetTypeName(LibreMetaverse.AssetType t) => t switch
    {
        LibreMetaverse.AssetType.CallingCard => "callcard", LibreMetaverse.AssetType.LSLText => "lsltext",
        LibreMetaverse.AssetType.Animation => "animatn", LibreMetaverse.AssetType.Link => "link",
        LibreMetaverse.AssetType.LinkFolder => "link_f", _ => t.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// None maps to "-1"; unlisted types use their lower-cased enum name.
    /// </summary>
    internal static string FolderTypeName(FolderType t) => t switch
    {
        FolderType.None => "-1", FolderType.Root => "root_inv", FolderType.CallingCard => "callcard",
        FolderType.Trash => "trash", FolderType.CurrentOutfit => "current", FolderType.LSLText => "lsltext",
        FolderType.LostAndFound => "lstndfnd", FolderType.MyOutfits => "my_otfts", FolderType.Favorites => "favorite",
        FolderType.Inbox => "inbox", FolderType.Outbox => "outbox", FolderType.MarketplaceListings => "merchant",
        FolderType.MarketplaceStock => "stock", FolderType.Animation => "animatn", FolderType.Outfit => "outfit",
        _ => t.ToString().ToLowerInvariant(),
    };

    // ─── deliveries ─────────────────────────────────────────────────────────

    // The folders the grid has pushed new or updated contents into.
    public event Action<IReadOnlyCollection<UUID>>? InventoryDelivered;

    /// <summary>
    /// The flag stops a second call from registering every handler twice.
    /// </summary>
    void WireDeliveries()
    {
        if (_deliveriesWired) return;
        _deliveriesWired = true;
        Client.Network.RegisterCallback(PacketType.BulkUpdateInventory, (_, e) =>
        {
            var p = (BulkUpdateInventoryPacket)e.Packet;
            // For a folder, its parent is reported as the changed folder; for an item, the folder
            // holding it. Entries with a zero id are skipped.
            Delivered(p.FolderData.Where(f => f.FolderID != UUID.Zero).Select(f => f.ParentID)
                .Concat(p.ItemData.Where(i => i.ItemID != UUID.Zero).Select(i => i.FolderID)));
        });
        Client.Network.RegisterEventCallback("BulkUpdateInventory", (_, message, _) =>
        {
            if (message is not BulkUpdateInventoryMessage m) return;
            Delivered(m.FolderData.Where(f => f.FolderID != UUID.Zero).Select(f => f.ParentID)
                .Concat(m.ItemData.Where(i => i.ItemID != UUID.Zero).Select(i => i.FolderID)));
        });
        Client.Network.RegisterCallback(PacketType.GenericMessage, (_, e) =>
        {
            var p = (GenericMessagePacket)e.Packet;
            // GenericMessage and LargeGenericMessage share one parser, which ignores every method
            // except BulkUpdateInventory.
            GenericBulkUpdate(p.MethodData.Method, p.ParamList.Select(x => x.Parameter));
        });
        Client.Network.RegisterCallback(PacketType.UpdateCreateInventoryItem, (_, e) =>
        {
            var p = (UpdateCreateInventoryItemPacket)e.Packet;
            Delivered(p.InventoryData.Where(i => i.ItemID != UUID.Zero).Select(i => i.FolderID));
        });
        Client.Network.RegisterCallback(PacketType.LargeGenericMessage, (_, e) =>
        {
            var p = (LargeGenericMessagePacket)e.Packet;
            GenericBulkUpdate(p.MethodData.Method, p.ParamList.Select(x => x.Parameter));
        });
    }

    // A BulkUpdateInventory sent as a generic message: each parameter is an LLSD notation map.
    void GenericBulkUpdate(byte[] method, IEnumerable<byte[]> parameters)
    {
        if (LibreMetaverse.Utils.BytesToString(method) != "BulkUpdateInventory") return;
        var folders = new List<UUID>();
        foreach (var param in parameters)
        {
            try
            {
                if (OSDParser.DeserializeLLSDNotation(LibreMetaverse.Utils.BytesToString(param)) is not OSDMap map) continue;
                if (map["item_data"] is OSDArray items)
                    folders.AddRange(items.OfType<OSDMap>().Where(i => i["item_id"].AsUUID() != UUID.Zero).Select(i => i["parent_id"].AsUUID()));
                if (map["folder_data"] is OSDArray cats)
                    folders.AddRange(cats.OfType<OSDMap>().Where(f => f["category_id"].AsUUID() != UUID.Zero).Select(f => f["parent_id"].AsUUID()));
            }
            catch (Exception) { }   // a malformed parameter is skipped
        }
        Delivered(folders);
    }

    void Delivered(IEnumerable<UUID> folders)
    {
        // Duplicates and zero ids are removed, and the event is not raised for an empty set.
        var set = folders.Where(f => f != UUID.Zero).ToHashSet();
        if (set.Count > 0) InventoryDelivered?.Invoke(set);
    }

    // ─── gestures ───────────────────────────────────────────────────────────

    public event Action? GesturesChanged;
    public event Action? AnimationsChanged;

    // Active gestures: the list captured at login (else the login response's), then any
    // the session itself tracks; their assets are loaded in the background.
    public void LoadGestures()
    {
        // Hooks the client's animation event only once, however many times gestures are reloaded.
        if (!_animationsHooked)
        {
            _animationsHooked = true;
            Client.Self.AnimationsChanged += (_, _) => AnimationsChanged?.Invoke();
        }
        _activeGestures.Clear();
        // A non-empty captured login list wins over the login response's list.
        var login = _loginGestures is { Count: > 0 } captured ? captured : Client.Network.LoginResponseData?.Gestures;
        // -1 records that no login list was available.
        GesturesFromLogin = login?.Count ?? -1;
        if (login != null)
            foreach (var (item, asset) in login) _activeGestures[item] = asset;
        // TryAdd keeps the login list's asset when both sources name the same item.
        foreach (var (item, asset) in Client.Self.ActiveGestures) _activeGestures.TryAdd(item, asset);
        GesturesChanged?.Invoke();
        _ = Task.Run(async () =>
        {
            // Iterates a snapshot, so changes to the active set during loading do not disturb the
            // loop; each gesture is loaded in turn.
            foreach (var (item, asset) in _activeGestures.ToArray())
                await GestureAsync(item, asset, CancellationToken.None).ConfigureAwait(false);
            GesturesChanged?.Invoke();
        });
    }

    public IReadOnlyDictionary<UUID, UUID> ActiveGestures => _activeGestures;
    public bool IsGestureActive(UUID item) => _activeGestures.ContainsKey(item);
    public AssetGesture? KnownGesture(UUID asset) =>
        _gestureAssets.TryGetValue(asset, out var g) ? g : null;

    public async Task SetGestureActiveAsync(UUID item, UUID asset, bool on)
    {
        if (on)
        {
            Client.Self.ActivateGesture(item, asset);
            // The active set is updated and announced before the asset loads, then announced again
            // afterwards.
            _activeGestures[item] = asset;
            GesturesChanged?.Invoke();
            await GestureAsync(item, asset, CancellationToken.None).ConfigureAwait(false);
        }
        else
        {
            Client.Self.DeactivateGesture(item);
            // Deactivating raises GesturesChanged once, after the removal.
            _activeGestures.TryRemove(item, out _);
        }
        GesturesChanged?.Invoke();
    }
}
