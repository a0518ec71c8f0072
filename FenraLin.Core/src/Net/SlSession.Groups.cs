/*
 * Turns group notices that arrive as IMs into events, chat lines and attachment offers, and wraps
 * LibreMetaverse group request/reply events as awaitable calls. It also resolves avatar names and
 * fetches offline IMs. A notice's bucket is read in one of two layouts. Legacy notices have no
 * group id, so the group is found by matching the subject and sender against each of our groups'
 * notice lists. The lock-guarded `_names` cache holds both group and avatar names.
 * `ReadNoticeAsync` parks a waiter in `_noticeRead` that `DeliverNotice` completes.
 * `FetchOfflineMessagesAsync` sets `_offlineAux` around each replayed message.
 */
using System.Collections.Concurrent;
using LibreMetaverse;
using LibreMetaverse.Packets;
using StructuredData = LibreMetaverse.StructuredData;

namespace FenraLin.Net;

/// <summary>
/// One logged-in Second Life session.
/// </summary>
public sealed partial class SlSession : IDisposable
{
    /// <summary>A group notice, from anyone: appended to local chat and raised through <see cref="GroupNoticeReceived"/>.</summary>
    private void OnNotice(InstantMessage im)
    {
        // The text splits at the first '|': "Meeting|At 5" gives subject "Meeting" and body "At
        // 5". Text with no '|' is all subject and has an empty body.
        var sep = im.Message.IndexOf('|');
        var subject = sep >= 0 ? im.Message[..sep] : im.Message;
        var body = sep >= 0 ? im.Message[(sep + 1)..] : "";
        var bucket = ReadNoticeBucket(im.BinaryBucket);
        // A legacy bucket carries no group id, so the group must be found by searching our groups'
        // notices.
        if (!bucket.Modern)
        {
            // A requested notice is delivered at once with no group lookup, so the group stays
            // `UUID.Zero` and the name "a group".
            if (im.Dialog == InstantMessageDialog.GroupNoticeRequested)
            {
                DeliverNotice(im, UUID.Zero, "a group", bucket.HasItem, bucket.ItemType, bucket.ItemName, subject, body);
                return;
            }
            // The search can take well over 20 seconds, so it runs on the thread pool and the IM
            // handler returns at once. Any failure still delivers the notice with the fallback
            // group and name.
            Task.Run(async () =>
            {
                var group = UUID.Zero;
                var name = "a group";
                try
                {
                    (group, name) = await NoticeGroupAsync(im, subject).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
                DeliverNotice(im, group, name, bucket.HasItem, bucket.ItemType, bucket.ItemName, subject, body);
            });
            return;
        }

        // The cache is read under the same lock every writer of `_names` takes.
        string? cachedName;
        lock (_names)
            cachedName = _names.GetValueOrDefault(bucket.GroupId);
        // Only an uncached, non-zero group on a live notice needs the slower lookup. A zero id or
        // a requested notice is delivered right away.
        if (cachedName == null && bucket.GroupId != UUID.Zero && im.Dialog != InstantMessageDialog.GroupNoticeRequested)
        {
            Task.Run(async () =>
            {
                try
                {
                    // `GroupNameAsync` may poll for up to 20 seconds and then ask for the group
                    // profile, hence the background task. A failure still delivers the notice,
                    // named "a group".
                    var name = await GroupNameAsync(bucket.GroupId).ConfigureAwait(false);
                    DeliverNotice(im, bucket.GroupId, name, bucket.HasItem, bucket.ItemType, bucket.ItemName, subject, body);
                }
                catch (Exception)
                {
                    DeliverNotice(im, bucket.GroupId, "a group", bucket.HasItem, bucket.ItemType, bucket.ItemName, subject, body);
                }
            });
            return;
        }
        // The cached name is used here, or "a group" when the id is zero or the notice is a
        // requested one with no cached name.
        DeliverNotice(im, bucket.GroupId, cachedName ?? "a group",
            bucket.HasItem, bucket.ItemType, bucket.ItemName, subject, body);
    }

    /// <summary>
    /// A group notice's IM bucket, in its two layouts: the modern binary one (count, asset type,
    /// group id, item name) and the legacy '|'-separated text one, which carries no group id.
    /// </summary>
    public static (bool Modern, bool HasItem, AssetType ItemType, UUID GroupId, string ItemName) ReadNoticeBucket(byte[] bucket)
    {
        // A null bucket is treated as empty and takes the legacy path. There it yields no item,
        // type -1 and an empty name.
        var b = bucket ?? [];
        // The modern layout needs at least 19 bytes: a count byte, a type byte, a 16-byte group id
        // and a terminating zero. The count must be 0 or 1. The type byte is read as signed, so
        // 0xFF gives -1, and the name is read from offset 18 with trailing NULs trimmed.
        if (b.Length >= 19 && b[^1] == 0 && b[0] <= 1)
            return (true, b[0] != 0, (AssetType)(sbyte)b[1], new UUID(b, 2), Utils.BytesToString(b[18..]).TrimEnd('\0'));
        // Legacy text is split on '|'. The third part is the item name, and an item exists only
        // when that part is present and non-empty.
        var parts = Utils.BytesToString(b).TrimEnd('\0').Split('|');
        var hasItem = parts.Length >= 3 && parts[2].Length > 0;
        // The first part is parsed as the asset code. With no item, or first-part text that is not
        // a number, the type is -1.
        return (false, hasItem, (AssetType)(hasItem && int.TryParse(parts[0], out var assetCode) ? (sbyte)assetCode : -1),
            UUID.Zero, hasItem ? parts[2] : "");
    }

    /// <summary>
    /// The group a legacy notice (no group id in its bucket) comes from: waits for our group list,
    /// then looks for the group whose notices hold one with this subject from this sender, or
    /// <c>UUID.Zero</c> and "a group" if none matches.
    /// </summary>
    private async Task<(UUID Group, string Name)> NoticeGroupAsync(InstantMessage im, string subject)
    {
        // Polls 40 times at 500 ms, up to 20 seconds, for the group list. After that it goes on
        // with whatever `_myGroups` holds, which may be empty.
        for (var i = 0; i < 40; i++)
        {
            lock (_names)
                if (_groupsKnown)
                    break;
            await Task.Delay(500).ConfigureAwait(false);
        }
        List<UUID> mine;
        // The group list is copied under the lock, so the concurrent queries below iterate a
        // stable list.
        lock (_names)
            mine = [.. _myGroups];
        // `Clean` is applied to both names, and the comparison ignores case, so the sender matches
        // the notice list's author in the same form.
        var from = Clean(im.FromAgentName);
        // At most six notice-list requests are in flight at once. Each one waits up to 30 seconds
        // for its reply.
        using var gate = new SemaphoreSlim(6);
        // `Task.WhenAll` keeps the order of `mine`, so the first matching group in list order
        // wins, not the first reply. A timed-out list is null and counts as no match.
        var owner = (await Task.WhenAll(mine.Select(async g =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                var notices = await GroupNoticesAsync(g).ConfigureAwait(false);
                return notices != null && notices.Any(n => n.Subject == subject
                    && Clean(n.FromName).Equals(from, StringComparison.OrdinalIgnoreCase)) ? g : UUID.Zero;
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false)).FirstOrDefault(g => g != UUID.Zero);
        if (owner == UUID.Zero)
            return (UUID.Zero, "a group");
        // The group's name comes from the cache, or "a group" if none has been cached for it.
        lock (_names)
            return (owner, _names.GetValueOrDefault(owner, "a group"));
    }

    /// <summary>
    /// A cached name is returned as soon as it appears, even before the group list is known. The
    /// loop polls up to 40 times at 500 ms. Once `_groupsKnown` is set without a cached name, it
    /// falls through to a profile request, which waits 20 seconds.
    /// </summary>
    private async Task<string> GroupNameAsync(UUID group)
    {
        // Wait for the cached group names first, and only then ask the grid for the group profile.
        for (var i = 0; i < 40; i++)
        {
            lock (_names)
            {
                if (_names.TryGetValue(group, out var cached))
                    return cached;
                if (_groupsKnown)
                    break;
            }
            await Task.Delay(500).ConfigureAwait(false);
        }
        var profile = await GroupProfileAsync(group).ConfigureAwait(false);
        // Only a non-empty profile name is cached and returned. A timeout or an empty name gives
        // "a group" and caches nothing.
        if (profile is { } g && !string.IsNullOrEmpty(g.Name))
        {
            lock (_names)
                _names[group] = g.Name;
            return g.Name;
        }
        return "a group";
    }

    private void DeliverNotice(InstantMessage im, UUID group, string groupName, bool has, AssetType type, string item,
        string subject, string body)
    {
        // Local time is the fallback when `SentAt` gives null for the message.
        var when = SentAt(im) ?? DateTime.Now;
        var info = new GroupNoticeInfo(group, groupName, im.FromAgentID, Clean(im.FromAgentName),
            subject, body, when, has, type, item, im.IMSessionID);
        // A requested notice completes the pending `ReadNoticeAsync` call instead of being raised.
        // With no read pending, it is raised like a live notice.
        if (im.Dialog == InstantMessageDialog.GroupNoticeRequested && _noticeRead is { } read)
        {
            read.TrySetResult(info);   // answered by ReadNoticeAsync
            return;
        }
        GroupNoticeReceived?.Invoke(info);
        // With subject "Meeting", body "At 5" and item "Agenda", the line reads "[Notice] Meeting:
        // At 5 (attachment: Agenda)". It appears under the speaker name "Group - " plus the group
        // name.
        ChatReceived?.Invoke(new ChatLine(when, "Group - " + groupName, group, im.FromAgentID, Clean(im.FromAgentName),
            "[Notice] " + subject + (body.Length > 0 ? ": " + body : "") + (has ? " (attachment: " + item + ")" : ""),
            false, false, ChatVolume.Normal, false, UUID.Zero));
        // The attachment offer names the group as its sender, not the avatar who posted the
        // notice.
        if (has)
            OfferReceived?.Invoke(new Offer { Kind = OfferKind.NoticeAttachment, FromId = im.FromAgentID, FromName = groupName, Message = item,
                SessionId = im.IMSessionID, AssetType = type });
    }

    /// <summary>Subscribes to an event, sends <paramref name="request"/> and waits up to <paramref name="seconds"/> for an event that <paramref name="pick"/> accepts; null on timeout.</summary>
    private async Task<T?> Ask<TArgs, T>(Action<EventHandler<TArgs>> add, Action<EventHandler<TArgs>> remove,
        Action request, Func<TArgs, T?> pick, int seconds, CancellationToken ct)
        where TArgs : EventArgs
        where T : class
    {
        // Continuations run asynchronously, so the awaiting code does not run inline inside
        // `Handler` on the thread that raised the event.
        var tcs = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before the request is sent, so a fast reply cannot be missed.
        add(Handler);
        try
        {
            request();
            // Whichever finishes first decides the result. A timeout gives null. Cancelling `ct`
            // ends the delay as cancelled, which also gives null rather than throwing.
            return await (await Task.WhenAny(tcs.Task, Task.Delay(seconds * 1000, ct)).ConfigureAwait(false) == tcs.Task
                ? tcs.Task : Task.FromResult<T?>(null)).ConfigureAwait(false);
        }
        finally
        {
            // Detaching in `finally` removes the handler on timeout, cancellation or a throwing
            // request.
            remove(Handler);
        }
        void Handler(object? sender, TArgs e)
        {
            // `pick` returns null for replies meant for other groups or requests. Only the first
            // accepted reply sets the result.
            if (pick(e) is { } wanted)
                tcs.TrySetResult(wanted);
        }
    }

    public Task<Dictionary<UUID, GroupMember>?> GroupMembersAsync(UUID group, CancellationToken ct = default)
    {
        // `request` is set from the value `RequestGroupMembers` returns. Until then it is
        // `UUID.Zero`, and any members reply for this group is accepted. After that, only the
        // reply with the matching request id counts. The timeout is 60 seconds.
        var request = UUID.Zero;
        return Ask<GroupMembersReplyEventArgs, Dictionary<UUID, GroupMember>?>(h => Client.Groups.GroupMembersReply += h, h => Client.Groups.GroupMembersReply -= h,
            () => request = Client.Groups.RequestGroupMembers(group),
            e => e.GroupID == group && (request == UUID.Zero || e.RequestID == request) ? e.Members : null, 60, ct);
    }

    public Task<Dictionary<UUID, GroupRole>?> GroupRolesAsync(UUID group, CancellationToken ct = default)
        => Ask<GroupRolesDataReplyEventArgs, Dictionary<UUID, GroupRole>?>(h => Client.Groups.GroupRoleDataReply += h, h => Client.Groups.GroupRoleDataReply -= h,
            () => Client.Groups.RequestGroupRoles(group), e => e.GroupID == group ? e.Roles : null, 30, ct);

    public Task<List<GroupNoticesListEntry>?> GroupNoticesAsync(UUID group, CancellationToken ct = default)
        => Ask<GroupNoticesListReplyEventArgs, List<GroupNoticesListEntry>?>(h => Client.Groups.GroupNoticesListReply += h, h => Client.Groups.GroupNoticesListReply -= h,
            () => Client.Groups.RequestGroupNoticesList(group), e => e.GroupID == group ? e.Notices : null, 30, ct);

    /// <summary>
    /// `Ask` only allows reference result types, so the profile travels as `object` and is matched
    /// back to `Group`. A timeout gives null.
    /// </summary>
    public async Task<Group?> GroupProfileAsync(UUID group, CancellationToken ct = default)
        => await Ask<GroupProfileEventArgs, object>(h => Client.Groups.GroupProfile += h, h => Client.Groups.GroupProfile -= h,
            () => Client.Groups.RequestGroupProfile(group), e => e.Group.ID == group ? (object)e.Group : null, 20, ct).ConfigureAwait(false) is Group g
            ? g : (Group?)null;

    /// <summary>Fetches one group notice by id; null if no reply arrives within 15 seconds.</summary>
    public async Task<GroupNoticeInfo?> ReadNoticeAsync(UUID noticeId, CancellationToken ct = default)
    {
        // The pending read is stored where `DeliverNotice` finds it when the requested notice IM
        // arrives.
        var tcs = _noticeRead = new TaskCompletionSource<GroupNoticeInfo?>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            Client.Groups.RequestGroupNotice(noticeId);
            // Waits 15 seconds. A timeout or a cancelled `ct` gives null.
            return await (await Task.WhenAny(tcs.Task, Task.Delay(15_000, ct)).ConfigureAwait(false) == tcs.Task
                ? tcs.Task : Task.FromResult<GroupNoticeInfo?>(null)).ConfigureAwait(false);
        }
        finally
        {
            // Clearing the slot means later requested notices are raised as ordinary notices.
            _noticeRead = null;
        }
    }

    /// <summary>Accepts a notice attachment into <paramref name="folder"/>.</summary>
    public void AcceptNoticeAttachment(GroupNoticeInfo n, UUID folder)
        => SendImReply(n.FromId, n.TransactionId, InstantMessageDialog.GroupNoticeInventoryAccepted, folder.GetBytes());

    public async Task<List<GroupTitle>> GroupTitlesAsync(UUID group, CancellationToken ct = default)
    {
        var titles = await Ask<GroupTitlesReplyEventArgs, Dictionary<UUID, GroupTitle>>(h => Client.Groups.GroupTitlesReply += h, h => Client.Groups.GroupTitlesReply -= h,
            () => Client.Groups.RequestGroupTitles(group), e => e.GroupID == group ? e.Titles : null, 20, ct).ConfigureAwait(false);
        // A null result means no titles reply arrived within 20 seconds, and the fallback path is
        // tried.
        if (titles != null)
            return titles.Values.ToList();
        return await GroupTitlesFallbackAsync(group, ct).ConfigureAwait(false);
    }

    public void ActivateTitle(UUID group, UUID role) => Client.Groups.ActivateTitle(group, role);

    /// <summary>Turns a joined group's notice delivery on or off.</summary>
    public void SetGroupNotices(UUID group, bool notices, bool inProfile)
        => Client.Groups.SetGroupAcceptNotices(group, notices, inProfile);

    /// <summary>Makes <paramref name="group"/> our active group.</summary>
    public void ActivateGroup(UUID group) => Client.Groups.ActivateGroup(group);

    /// <summary>
    /// Activates <paramref name="group"/> and waits up to six seconds for our active group to
    /// change to it; true once it has.
    /// </summary>
    public async Task<bool> ActivateGroupAsync(UUID group, CancellationToken ct = default)
    {
        Client.Groups.ActivateGroup(group);
        // Polls every 200 ms, 30 times, so about six seconds. Unlike `Ask`, a cancelled `ct`
        // throws from `Task.Delay` here.
        for (var i = 0; i < 30 && Client.Self.ActiveGroup != group; i++)
            await Task.Delay(200, ct).ConfigureAwait(false);
        return Client.Self.ActiveGroup == group;
    }

    /// <summary>Writes a modified group charter via the group update.</summary>
    public void SetGroupCharter(Group g, string charter)
    {
        // The charter is set on `g` before the whole group record is sent as the update.
        g.Charter = charter;
        Client.Groups.UpdateGroup(g.ID, g);
    }

    public void SaveGroupRole(GroupRole role, bool isNew)
    {
        // `isNew` chooses between creating the role in its group and updating the existing one.
        if (isNew)
            Client.Groups.CreateRole(role.GroupID, role);
        else
            Client.Groups.UpdateRole(role);
    }

    public void DeleteGroupRole(GroupRole role) => Client.Groups.DeleteRole(role.GroupID, role.ID);
    /// <summary>
    /// The invitation offers exactly one role.
    /// </summary>
    public void InviteToGroup(UUID group, UUID who, UUID role) => Client.Groups.Invite(group, new List<UUID> { role }, who);

    /// <summary>Sends a group notice, optionally with an inventory item attached.</summary>
    public void SendGroupNotice(UUID group, string subject, string body, UUID attachmentItem)
        => Client.Groups.SendGroupNotice(group, new GroupNotice
        {
            Subject = subject, Message = body,
            AttachmentID = attachmentItem, OwnerID = AgentId,
        });

    /// <summary>Resolves avatar UUIDs to names via the standard UDP name lookup; unknown or foreign agents may never answer.</summary>
    public async Task<Dictionary<UUID, string>> NamesAsync(IEnumerable<UUID> ids, CancellationToken ct = default)
    {
        // Zero ids and duplicates are dropped. `want.Count` is then the target number of names.
        var want = ids.Where(i => i != UUID.Zero).Distinct().ToList();
        var result = new Dictionary<UUID, string>();
        List<UUID> missing;
        // Cached names and the missing list are taken in the same lock, so each wanted id lands in
        // exactly one of them.
        lock (_names)
        {
            foreach (var id in want)
                if (_names.TryGetValue(id, out var n))
                    result[id] = n;
            missing = want.Where(i => !_names.ContainsKey(i)).ToList();
        }
        // Keep waiting while replies are still arriving: stop after 2 seconds of silence or 15 seconds in all.
        if (missing.Count == 0)
            return result;
        // `last` starts at the first request, so the two-second silence is counted from there
        // until a reply arrives.
        var last = DateTime.UtcNow;
        Client.Avatars.UUIDNameReply += Handler;
        try
        {
            // Names are requested 100 at a time, with 100 ms between requests. For example, 250
            // missing ids become requests of 100, 100 and 50.
            foreach (var batch in missing.Chunk(100))
            {
                Client.Avatars.RequestAvatarNames([.. batch]);
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            var until = DateTime.UtcNow.AddSeconds(15);
            // Waiting stops at the first of three conditions: 15 seconds after the last batch is
            // sent, two seconds since the last reply, or every wanted id named.
            while (DateTime.UtcNow < until && DateTime.UtcNow - last < TimeSpan.FromSeconds(2) && result.Count < want.Count)
                await Task.Delay(200, ct).ConfigureAwait(false);
        }
        finally
        {
            Client.Avatars.UUIDNameReply -= Handler;
        }
        return result;

        void Handler(object? sender, UUIDNameReplyEventArgs e)
        {
            // Any reply resets the silence timer, even one carrying only ids this call did not ask
            // for.
            last = DateTime.UtcNow;
            foreach (var (id, name) in e.Names)
            {
                // Empty names are skipped. Names for ids this call did not want are still cached
                // in `_names`.
                if (name is not { Length: > 0 })
                    continue;
                if (want.Contains(id))
                    result[id] = name;
                lock (_names)
                    _names[id] = name;
            }
        }
    }

    public async Task<List<Group>> MyGroupsAsync(CancellationToken ct = default)
    {
        // The first `CurrentGroups` event completes the call. A 10-second timeout or a cancelled
        // `ct` gives an empty list.
        var tcs = new TaskCompletionSource<List<Group>>(TaskCreationOptions.RunContinuationsAsynchronously);
        Client.Groups.CurrentGroups += Handler;
        try
        {
            Client.Groups.RequestCurrentGroups();
            return await Task.WhenAny(tcs.Task, Task.Delay(10_000, ct)).ConfigureAwait(false) == tcs.Task
                ? await tcs.Task.ConfigureAwait(false)
                : new List<Group>();
        }
        finally
        {
            Client.Groups.CurrentGroups -= Handler;
        }

        void Handler(object? sender, CurrentGroupsEventArgs e) => tcs.TrySetResult(e.Groups.Values.ToList());
    }

    /// <summary>
    /// Fetches offline IMs through the ReadOfflineMsgs cap, raising each through the IM handler;
    /// without the cap, or when the cap fetch fails, asks the simulator to resend them instead.
    /// </summary>
    public async Task FetchOfflineMessagesAsync(CancellationToken ct = default)
    {
        var sim = Client.Network.CurrentSim;
        var cap = sim?.Caps?.CapabilityURI("ReadOfflineMsgs");
        // With no ReadOfflineMsgs cap, retrieval is left to the library's own request.
        if (cap == null)
        {
            await Client.Self.RetrieveInstantMessagesAsync(ct).ConfigureAwait(false);
            return;
        }
        // `aux` stays parallel to `messages`: `aux[i]` is the asset id of `messages[i]`.
        var aux = new List<UUID>();
        List<InstantMessage> messages;
        try
        {
            // The HTTP status is not checked. A body that cannot be parsed throws, and the code
            // falls back to the resend packet. Cancellation is not caught and propagates.
            var (status, body) = await Client.HttpCapsClient.GetAsync(cap, ct).ConfigureAwait(false);
            messages = ReadOfflineMessages(body, aux);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Client.Network.SendPacket(new RetrieveInstantMessagesPacket
                { AgentData = { AgentID = Client.Self.AgentID, SessionID = Client.Self.SessionID } });
            return;
        }
        for (var i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            // `_offlineAux` holds the current message's asset id while `OnInstantMessage` handles
            // that message. The `finally` resets it even if the handler throws.
            _offlineAux = aux[i];
            try
            {
                // `sim` is non-null here, because the cap was found through it.
                OnInstantMessage(this, new InstantMessageEventArgs(m, sim!));
            }
            finally
            {
                _offlineAux = UUID.Zero;
            }
        }
    }

    /// <summary>
    /// Parses ReadOfflineMsgs' LLSD reply: a list of message maps, either directly, nested as the
    /// first entry of an outer list, or under a "messages" key. Each message's asset id is added to
    /// <paramref name="aux"/>.
    /// </summary>
    public static List<InstantMessage> ReadOfflineMessages(byte[] data, List<UUID>? aux = null)
    {
        // Null data parses as empty bytes. `[[m1, m2]]` uses the inner list, `[m1, m2]` is used as
        // it is, and `{"messages": [...]}` uses that array. Any other shape throws
        // `FormatException`.
        var root = StructuredData.OSDParser.Deserialize(data ?? Utils.EmptyBytes) switch
        {
            StructuredData.OSDArray { Count: > 0 } a when a[0] is StructuredData.OSDArray first => first,
            StructuredData.OSDArray a => a,
            StructuredData.OSDMap m when m.TryGetValue("messages", out var v) && v is StructuredData.OSDArray arr => arr,
            _ => throw new FormatException("offline messages: not a list"),
        };
        var list = new List<InstantMessage>();
        foreach (var item in root)
        {
            // Entries that are not maps are skipped and add nothing to `aux`, so the two lists
            // stay aligned.
            if (item is not StructuredData.OSDMap m)
                continue;
            // Optional keys have defaults: offline and parent estate default to 1, and position is
            // built from `local_x`, `local_y` and `local_z`. The bucket defaults to a single zero
            // byte.
            var msg = new InstantMessage
            {
                FromAgentID = m["from_agent_id"].AsUUID(),
                FromAgentName = m["from_agent_name"].AsString(),
                ToAgentID = m["to_agent_id"].AsUUID(),
                RegionID = m["region_id"].AsUUID(),
                Dialog = (InstantMessageDialog)(byte)m["dialog"].AsInteger(),
                IMSessionID = m["transaction-id"].AsUUID(),
                Timestamp = DateTimeOffset.FromUnixTimeSeconds(m["timestamp"].AsUInteger()).UtcDateTime,
                Message = m["message"].AsString(),
                Offline = (InstantMessageOnline)(m.ContainsKey("offline") ? m["offline"].AsInteger() : 1),
                ParentEstateID = m.ContainsKey("parent_estate_id") ? (uint)m["parent_estate_id"].AsUInteger() : 1,
                Position = m.ContainsKey("position") ? m["position"].AsVector3()
                    : new Vector3((float)m["local_x"].AsReal(), (float)m["local_y"].AsReal(), (float)m["local_z"].AsReal()),
                BinaryBucket = m.ContainsKey("binary_bucket") ? m["binary_bucket"].AsBinary() : new byte[] { 0 },
                GroupIM = FromGroup(m.ContainsKey("from_group") ? m["from_group"] : null),
            };
            var asset = m.ContainsKey("asset_id") ? m["asset_id"].AsUUID() : UUID.Zero;
            // A group notice with a non-zero asset id gets its bucket rebuilt by
            // `LiveNoticeBucket` from that asset id and the received bucket.
            if (msg.Dialog == InstantMessageDialog.GroupNotice && asset != UUID.Zero)
                msg.BinaryBucket = LiveNoticeBucket(asset, msg.BinaryBucket);
            // Inventory offers without a session id are answered through their asset id.
            if (msg.Dialog is InstantMessageDialog.InventoryOffered or InstantMessageDialog.TaskInventoryOffered
                && msg.IMSessionID == UUID.Zero)
                msg.IMSessionID = asset;
            list.Add(msg);
            // The asset id is added even when it is zero, so each kept message has exactly one
            // `aux` entry.
            aux?.Add(asset);
        }
        return list;
    }
}
