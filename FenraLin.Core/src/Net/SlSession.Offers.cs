/*
 * Handles offers, searches and the login lifetime for one grid session. Incoming instant messages
 * become Offer objects through ToOffer. Answer replies to each offer by its kind: lure replies,
 * friendship calls, instant-message packets built by SendImReply, or, for saved invitations and
 * friendships, capability requests that report through Status. The people, directory and
 * group-join calls each attach a handler, send a request, wait with a time limit, and detach in a
 * finally block, so no handler outlives its call. Login, logout, Dispose and Abandon manage the
 * connection, and WhyDisconnected turns a disconnect into readable text.
 */
using System.Text.Json;
using System.Buffers.Binary;
using System.Net.Http;
using LibreMetaverse;
using LibreMetaverse.Packets;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Net;

/// <summary>A session with a Second Life grid: one login, one region at a time.</summary>
public sealed partial class SlSession : IDisposable
{
    /// <summary>
    /// A null value gives false, an integer gives true when nonzero, and a boolean gives its own
    /// value. Any other type is compared as a string with "Y", so "N" or "" gives false.
    /// </summary>
    private static bool FromGroup(OSD? v) =>
        v == null ? false : v.Type == OSDType.Integer ? v.AsInteger() != 0
            : v.Type == OSDType.Boolean ? v.AsBoolean() : v.AsString() == "Y";

    /// <summary>The bucket a live group notice carries, built from a notice's text bucket:
    /// the attachment flag, its asset type, the group, then the item's name.</summary>
    private static byte[] LiveNoticeBucket(UUID group, byte[] textBucket)
    {
        // Only the attachment flag, asset type and name are kept from the five parsed fields.
        var (_, has, at, _, name) = ReadNoticeBucket(textBucket);
        // The cast through sbyte keeps a negative asset type as its two's-complement byte, so -1
        // is written as 0xFF.
        var b = new List<byte> { (byte)(has ? 1 : 0), (byte)(sbyte)at };   // the flag, the real type
        // The group's 16 bytes follow, then the UTF-8 name and a zero terminator. A name "Hat"
        // gives 2 + 16 + 3 + 1 = 22 bytes.
        b.AddRange(group.GetBytes()); b.AddRange(System.Text.Encoding.UTF8.GetBytes(name)); b.Add(0);
        return b.ToArray();
    }

    // --- people search ---
    //
    // One request at a time, its id matched on the way back, since the reply carries the
    // id it was asked with.
    public async Task<Dictionary<UUID, string>> FindPeopleAsync(string name, CancellationToken ct = default)
    {
        var query = UUID.Random();
        // Continuations run asynchronously, so the awaiting code does not run inside the library's
        // event handler.
        var tcs = new TaskCompletionSource<Dictionary<UUID, string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult lets a second matching reply pass without throwing; only the first one
        // counts.
        void On(object? s, AvatarPickerReplyEventArgs e) { if (e.QueryID == query) tcs.TrySetResult(e.Avatars); }
        // The handler is attached before the request goes out, so a fast reply cannot be missed.
        Client.Avatars.AvatarPickerReply += On;
        try
        {
            Client.Avatars.RequestAvatarNameSearch(name, query);
            // The wait lasts 8 seconds. If time runs out or the token is cancelled, the cancelled
            // delay wins WhenAny and an empty dictionary is returned rather than an exception.
            return await Task.WhenAny(tcs.Task, Task.Delay(8000, ct)).ConfigureAwait(false) == tcs.Task
                ? await tcs.Task.ConfigureAwait(false)
                : new();
        }
        finally { Client.Avatars.AvatarPickerReply -= On; }
    }

    /// <summary>People, places and groups from the grid's directory. Replies are gathered
    /// until they stop coming for a moment, or the search runs out of time.</summary>
    public async Task<List<DirHit>> SearchDirectoryAsync(DirKind kind, string text, CancellationToken ct = default, int start = 0)
    {
        // All three reply events are attached whatever the kind, so replies to other searches can
        // land here too; they are filtered by query id at the end.
        var replies = new List<(UUID Query, List<DirHit> Hits)>();
        // MaxValue means nothing has arrived yet, so the quiet-period test below only starts after
        // a first reply.
        var last = DateTime.MaxValue;
        // Handlers run on network threads while the polling loop reads last, hence the shared
        // lock.
        void Add(UUID q, List<DirHit> hits) { lock (replies) { replies.Add((q, hits)); last = DateTime.UtcNow; } }
        // Every hit takes the requested kind, and people's names are first and last joined by a
        // space.
        void OnPeople(object? s, DirPeopleReplyEventArgs e) =>
            Add(e.QueryID, [.. e.MatchedPeople.Select(p => new DirHit(kind, p.AgentID, p.FirstName + " " + p.LastName, ""))]);
        void OnPlaces(object? s, DirPlacesReplyEventArgs e) =>
            Add(e.QueryID, [.. e.MatchedParcels.Select(p => new DirHit(kind, p.ID, p.Name, "", p.Dwell, ForSale: p.ForSale))]);
        void OnGroups(object? s, DirGroupsReplyEventArgs e) =>
            Add(e.QueryID, [.. e.MatchedGroups.Select(g => new DirHit(kind, g.GroupID, g.GroupName, "", Members: g.Members))]);

        var dir = Client.Directory;
        dir.DirPeopleReply += OnPeople;
        dir.DirPlacesReply += OnPlaces;
        dir.DirGroupsReply += OnGroups;
        try
        {
            // The start call returns the query id that the gathered replies are matched against,
            // and start is the result offset passed to the grid.
            var query = kind switch
            {
                DirKind.People => dir.StartPeopleSearch(text, start),
                DirKind.Places => dir.StartDirPlacesSearch(text, start),
                _ => dir.StartGroupSearch(text, start)
            };
            var started = DateTime.UtcNow;
            while (!ct.IsCancellationRequested)
            {
                // Cancellation during this delay throws out of the method; the finally block still
                // detaches the handlers.
                await Task.Delay(250, ct).ConfigureAwait(false);
                DateTime seen;
                lock (replies) seen = last;
                var now = DateTime.UtcNow;
                // Because && binds before ||, the loop stops when a reply has come and 1.5 seconds
                // have passed since the last one, or when 12 seconds have passed since the start.
                // With replies at 0.4 s and 0.9 s, it exits on the first 250 ms poll after 2.4 s.
                if (seen != DateTime.MaxValue && now - seen > TimeSpan.FromSeconds(1.5) || now - started > TimeSpan.FromSeconds(12))
                    break;
            }
            List<DirHit> hits;
            // The replies are copied under the lock so that late replies cannot change the list
            // while it is read.
            lock (replies) hits = [.. replies.Where(r => r.Query == query).SelectMany(r => r.Hits)];
            // Duplicate ids are collapsed, keeping the first occurrence in arrival order.
            return [.. hits.GroupBy(h => h.Id).Select(g => g.First())];
        }
        finally
        {
            dir.DirPeopleReply -= OnPeople;
            dir.DirPlacesReply -= OnPlaces;
            dir.DirGroupsReply -= OnGroups;
        }
    }

    /// <summary>
    /// Global metres modulo 256 give the position inside the region. GlobalX 256300.5 gives 44.5.
    /// </summary>
    public static Slurl SlurlOf(ParcelInfo p) => new(p.SimName, p.GlobalX % 256f, p.GlobalY % 256f, p.GlobalZ);

    /// <summary>
    /// Subtracting the remainder gives the region's corner, so 256300.5 becomes 256256.
    /// Utils.UIntsToLong then packs the x and y corners into one 64-bit handle.
    /// </summary>
    public static ulong RegionHandleOf(ParcelInfo p) =>
        Utils.UIntsToLong((uint)(p.GlobalX - p.GlobalX % 256f), (uint)(p.GlobalY - p.GlobalY % 256f));

    // --- joining a group ---
    public async Task<bool> JoinGroupAsync(UUID group, CancellationToken ct = default)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void On(object? s, GroupOperationEventArgs e) { if (e.GroupID == group) tcs.TrySetResult(e.Success); }
        Client.Groups.GroupJoinedReply += On;
        try
        {
            Client.Groups.RequestJoinGroup(group);
            // The result is false on timeout, cancellation or a failed join. The &&
            // short-circuits, so the pending task is not awaited after a timeout.
            return await Task.WhenAny(tcs.Task, Task.Delay(15000, ct)).ConfigureAwait(false) == tcs.Task
                && await tcs.Task.ConfigureAwait(false);
        }
        finally { Client.Groups.GroupJoinedReply -= On; }
    }

    /// <summary>
    /// Maps a received instant message to an Offer. It returns null for dialogs not listed and for
    /// buckets too short to read.
    /// </summary>
    private Offer? ToOffer(InstantMessage im)
    {
        // A missing bucket is treated as empty so the length checks below hold.
        var b = im.BinaryBucket ?? [];
        switch (im.Dialog)
        {
            case InstantMessageDialog.RequestTeleport:                      // the map's Invite
                return new() { Kind = OfferKind.Teleport, FromId = im.FromAgentID, FromName = im.FromAgentName,
                               Message = im.Message, SessionId = im.IMSessionID };
            case InstantMessageDialog.InventoryOffered:                     // BucketAssetType: byte, UUID
                // 17 bytes are the asset-type byte plus the 16-byte item UUID.
                if (b.Length >= 17)
                    return new() { Kind = OfferKind.Inventory, FromId = im.FromAgentID, FromName = im.FromAgentName,
                                   Message = im.Message, SessionId = im.IMSessionID,
                                   AssetType = (AssetType)(sbyte)b[0], ItemId = new(b, 1) };
                break;
            case InstantMessageDialog.TaskInventoryOffered:                 // BucketAssetType: byte
                if (b.Length >= 1)
                    return new() { Kind = OfferKind.ObjectInventory, FromId = im.FromAgentID, FromName = im.FromAgentName,
                                   Message = im.Message, SessionId = im.IMSessionID, AssetType = (AssetType)(sbyte)b[0] };
                break;
            case InstantMessageDialog.GroupInvitation:
                // The bucket starts with a 4-byte big-endian fee, so 00 00 00 0A gives 10, then a
                // 16-byte role id at offset 4. The group id comes from the sender field unless the
                // message is not a group IM and _offlineAux is set. An invite counts as saved only
                // when it has no session id and its offline flag is set.
                return new() { Kind = OfferKind.GroupInvite, FromId = im.FromAgentID, FromName = im.FromAgentName,
                               Message = im.Message, SessionId = im.IMSessionID,
                               Fee = b.Length >= 4 ? BinaryPrimitives.ReadInt32BigEndian(b) : 0,
                               RoleId = b.Length >= 20 ? new(b, 4) : UUID.Zero,
                               GroupId = im.GroupIM || _offlineAux == UUID.Zero ? im.FromAgentID : _offlineAux,
                               ViaOfflineService = im.IMSessionID == UUID.Zero && im.Offline == InstantMessageOnline.Offline };
            case InstantMessageDialog.RequestLure:
                // Only this kind passes the sender's name through Clean.
                return new() { Kind = OfferKind.TeleportRequest, FromId = im.FromAgentID, FromName = Clean(im.FromAgentName),
                               Message = im.Message, SessionId = im.IMSessionID };
            case InstantMessageDialog.FriendshipOffered:
                return new() { Kind = OfferKind.Friendship, FromId = im.FromAgentID, FromName = im.FromAgentName,
                               Message = im.Message, SessionId = im.IMSessionID,
                               ViaOfflineService = im.Offline == InstantMessageOnline.Offline };
        }
        return null;
    }

    /// <summary>Reply to an offer over the region it was sent from.</summary>
    private void SendImReply(UUID to, UUID session, InstantMessageDialog dialog, byte[] bucket, Simulator? sim = null)
        => Client.Network.SendPacket(new ImprovedInstantMessagePacket
        {
            AgentData = { AgentID = Client.Self.AgentID, SessionID = Client.Self.SessionID },
            MessageBlock =
            {
                FromGroup = false, ToAgentID = to, Offline = 0, ID = session, Timestamp = 0,
                FromAgentName = Utils.StringToBytes(Client.Self.Name), Message = Utils.EmptyBytes,
                ParentEstateID = 0, RegionID = UUID.Zero, Position = Client.Self.SimPosition,
                Dialog = (byte)dialog, BinaryBucket = bucket
            }
        }, sim ?? Client.Network.CurrentSim);

    /// <summary>Answer a pending offer. Acceptance with no folder id means "the suggested one".</summary>
    public void Answer(Offer o, bool accept, UUID folder = default)
    {
        // The flag is set and Answered raised before any reply is sent, so listeners see the offer
        // answered for every kind.
        o.Answered = true;
        Answered?.Invoke(o);
        switch (o.Kind)
        {
            case OfferKind.Teleport:
                Client.Self.TeleportLureRespond(o.FromId, o.SessionId, accept);
                break;
            case OfferKind.Inventory:
                // Accepting sends the folder's 16 bytes as the bucket; declining sends an empty
                // bucket.
                SendImReply(o.FromId, o.SessionId,
                    accept ? InstantMessageDialog.InventoryAccepted : InstantMessageDialog.InventoryDeclined,
                    accept ? folder.GetBytes() : [], null);
                break;
            case OfferKind.ObjectInventory:
                SendImReply(o.FromId, o.SessionId,
                    accept ? InstantMessageDialog.TaskInventoryAccepted : InstantMessageDialog.TaskInventoryDeclined,
                    accept ? folder.GetBytes() : [], null);
                break;
            case OfferKind.GroupInvite:
                // A saved invitation has no session: the grid's own capability answers it.
                if (o.ViaOfflineService)
                {
                    // The answer runs without being awaited, and its outcome arrives through
                    // Status.
                    _ = AnswerSavedInviteAsync(o.GroupId, accept);
                    break;
                }
                // The reply is addressed to the group when its id is known, otherwise to the
                // sender. Declining carries a single zero byte and accepting carries an empty
                // bucket.
                SendImReply(o.GroupId != UUID.Zero ? o.GroupId : o.FromId, o.SessionId,
                    accept ? InstantMessageDialog.GroupInvitationAccept : InstantMessageDialog.GroupInvitationDecline,
                    accept ? [] : new byte[1], null);
                break;
            case OfferKind.Friendship:
                // A saved friendship uses the capability only when the current region offers it.
                // Otherwise it falls through to the ordinary accept or decline below.
                if (o.ViaOfflineService && HasCap(accept ? "AcceptFriendship" : "DeclineFriendship"))
                {
                    _ = AnswerSavedFriendshipAsync(o.FromId, accept);
                    break;
                }
                if (accept) Client.Friends.AcceptFriendship(o.FromId, o.SessionId);
                else Client.Friends.DeclineFriendship(o.FromId, o.SessionId);
                break;
            case OfferKind.TeleportRequest:
                // Accepting a teleport request sends a teleport offer back to the requester;
                // declining sends nothing at all.
                if (accept) OfferTeleport(o.FromId, "Come to " + RegionName + "!");
                break;
            case OfferKind.NoticeAttachment:
                // A notice's attachment: accepted into the folder named, or declined.
                SendImReply(o.FromId, o.SessionId,
                    accept ? InstantMessageDialog.GroupNoticeInventoryAccepted : InstantMessageDialog.GroupNoticeInventoryDeclined,
                    accept ? folder.GetBytes() : [], null);
                break;
        }
    }

    /// <summary>
    /// Posts the group id as XML LLSD to the accept or decline capability and reports the result
    /// through Status. Exceptions are caught because the caller never awaits this task.
    /// </summary>
    private async Task AnswerSavedInviteAsync(UUID group, bool accept)
    {
        // An ordinary capability POST with the group in the body.
        var cap = Client.Network.CurrentSim?.Caps?.CapabilityURI(accept ? "AcceptGroupInvite" : "DeclineGroupInvite");
        if (cap == null || Client.HttpCapsClient is not { } caps || group == UUID.Zero)
        {
            Status?.Invoke("This region can't answer an invitation saved while you were away; answer it from the group's profile.");
            return;
        }
        try
        {
            var (_, body) = await caps.PostAsync(cap, OSDFormat.Xml,
                                                 new OSDMap { ["group"] = OSD.FromUUID(group) }, CancellationToken.None).ConfigureAwait(false);
            // The answer counts only when the body parses to a map whose "success" entry reads
            // true; an empty body or a missing key counts as refused.
            bool ok = body != null && OSDParser.Deserialize(body) is OSDMap m && m.ContainsKey("success") && m["success"].AsBoolean();
            Status?.Invoke(ok ? accept ? "Joined the group." : "Declined."
                              : "The grid didn't take the answer to that invitation.");
        }
        catch (Exception ex) { Status?.Invoke("Couldn't answer the invitation: " + ex.Message); }
    }
    private bool HasCap(string name) => Client.Network.CurrentSim?.Caps?.CapabilityURI(name) != null;

    /// <summary>
    /// Answer a friendship offer that came while this agent was offline, over the grid's
    /// AcceptFriendship / DeclineFriendship capability: a POST to accept, a DELETE to decline.
    /// </summary>
    private async Task AnswerSavedFriendshipAsync(UUID from, bool accept)
    {
        // Answer has already checked this capability with HasCap, so the silent return below
        // matters only if the region changes in between.
        var cap = Client.Network.CurrentSim?.Caps?.CapabilityURI(accept ? "AcceptFriendship" : "DeclineFriendship");
        if (cap == null || Client.HttpCapsClient is not { } caps) return;
        // The sender goes in the query string. Accepting also sends the agent's escaped name
        // wrapped in literal double quotes.
        var url = $"{cap}?from={from}" + (accept ? "&agent_name=\"" + Uri.EscapeDataString(Client.Self.Name) + "\"" : "");
        try
        {
            using var r = accept
                ? (await caps.PostAsync(new Uri(url), OSDFormat.Xml, new OSDMap(), CancellationToken.None).ConfigureAwait(false)).Item1
                : await ((HttpClient)caps).DeleteAsync(new Uri(url)).ConfigureAwait(false);
            // Only a non-success status is reported; success is silent.
            if (r is { IsSuccessStatusCode: false })
                Status?.Invoke($"The grid didn't take the answer to that friendship offer ({(int)r.StatusCode}).");
        }
        catch (Exception ex) { Status?.Invoke("Couldn't answer the friendship offer: " + ex.Message); }
    }

    /// <summary>Wait for an offer from the given sender matching the name; the task ends
    /// with the accepted id, or is cancelled with the token.</summary>
    public Task<UUID> ExpectOffer(UUID from, string name, bool isFolder, UUID folder, CancellationToken ct)
    {
        // The expectation goes into the shared _expected list under its lock. When the token is
        // cancelled, it is removed and its task is cancelled. A token that is already cancelled
        // runs the callback at once, so the returned task starts out cancelled.
        var e = new ExpectedOffer(from, name, isFolder, folder,
                                  new(TaskCreationOptions.RunContinuationsAsynchronously));
        lock (_expected) _expected.Add(e);
        ct.Register(() => { lock (_expected) _expected.Remove(e); e.Accepted.TrySetCanceled(); });
        return e.Accepted.Task;
    }

    /// <summary>
    /// The item's type string is converted with Utils.StringToAssetType before the item is given.
    /// </summary>
    public void GiveItem(InvItem item, UUID recipient)
        => Client.Inventory.GiveItem(item.Id, item.Name, Utils.StringToAssetType(item.Type), recipient, false);

    public Task GiveFolderAsync(InvFolder folder, UUID recipient, CancellationToken ct)
        => Client.Inventory.GiveFolderAsync(folder.Id, folder.Name, recipient, false, ct);
    public static (string First, string Last) SplitName(string username)
    {
        // Dots count as spaces, so "jane.doe" gives ("jane", "doe"). A single word gets "Resident"
        // as its last name, an empty name gives two empty strings, and any words after the second
        // are dropped.
        var p = username.Trim().Replace('.', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return p.Length switch { 0 => ("", ""), 1 => (p[0], "Resident"), _ => (p[0], p[1]) };
    }

    public async Task<LoginOutcome> LoginAsync(string username, string password, string start,
        string mfaToken, string mfaHash, bool agreeToTos, CancellationToken ct = default)
    {
        var (first, last) = SplitName(username);
        var p = Client.Network.DefaultLoginParams(first, last, password, "FenraLin", AppInfo.FullVersion);
        p.URI = AppInfo.LoginServer;
        p.Start = start;
        p.Token = mfaToken;
        p.MfaHash = mfaHash;
        p.AgreeToTos = agreeToTos;
        // Reading critical messages is tied to the same consent as the terms of service.
        p.ReadCritical = agreeToTos;
        p.Author = "FenraLin";
        // The grid withholds the library folders unless they are asked for by name,
        // including those folders' own skeletons.
        foreach (var o in new[] { "inventory-lib-root", "inventory-lib-owner", "inventory-skel-lib" })
            if (!p.Options.Contains(o)) p.Options.Add(o);
        var r = await Client.Network.LoginWithResponseAsync(p, ct).ConfigureAwait(false);
        // Success is judged by the login status code, not by the response object, which may be
        // null.
        bool ok = Client.Network.LoginStatusCode == LoginStatus.Success;
        // " Resident" is removed, so "jane Resident" is shown as "jane".
        if (ok) AvatarName = (first + " " + last).Replace(" Resident", "");
        var message = r?.Message;
        // The reason falls back to the library's error key, and an empty message falls back to the
        // library's login message. The MFA hash is an empty string when none came back.
        return new LoginOutcome(ok, r?.Reason ?? Client.Network.LoginErrorKey,
                                message is { Length: > 0 } ? message : Client.Network.LoginMessage, r?.MfaHash ?? "");
    }

    public async Task LogoutAsync()
    {
        if (!Online) return;
        // The flag is set before the logout request. Any exception from a connection that is
        // already closed is swallowed.
        _loggingOut = true;
        try { await Client.Network.LogoutAsync().ConfigureAwait(false); } catch { /* already gone */ }
    }

    public void Dispose()
    {
        // The session leaves the shared Live list under DisplayGate before logging out, and logs
        // out only while online.
        lock (DisplayGate) Live.Remove(this);
        if (Online) Client.Network.Logout();
    }

    public static string WhyDisconnected(NetworkManager.DisconnectType reason, string message)
    {
        // A null message is treated as empty. With reason NetworkTimeout, a message
        // "networktimeout" falls through to the mapped text, while "Kicked by estate" is returned
        // as it is.
        var m = (message ?? "").Trim();
        // A message that says more than the reason code's own name is shown as it is.
        if (m.Length > 0 && !m.Equals(reason.ToString(), StringComparison.OrdinalIgnoreCase))
            return m;
        return reason switch
        {
            NetworkManager.DisconnectType.ServerInitiated => "the grid ended the session (most often: the avatar logged in with another viewer)",
            NetworkManager.DisconnectType.NetworkTimeout  => "the connection to the region was lost (it stopped answering)",
            NetworkManager.DisconnectType.SimShutdown     => "the region shut down or restarted",
            _ => reason.ToString()
        };
    }
    /// <summary>
    /// Throw this avatar away without saying goodbye — for when the link is already
    /// gone or shows no sign of life. LogoutAsync would wait for an answer that isn't
    /// coming.
    /// </summary>
    public void Abandon()
    {
        // Shuts the network down at once, recording it as server-initiated, and ignores any
        // exception.
        try { Client.Network.Shutdown(NetworkManager.DisconnectType.ServerInitiated); }
        catch { }
    }

}
