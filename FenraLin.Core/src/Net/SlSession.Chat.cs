using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Rlv;

namespace FenraLin.Net;

/// <summary>One logged-in Second Life session.</summary>
public sealed partial class SlSession : IDisposable
{
    /// <summary>Who is near us as this session's last report saw them, with the table's epoch and update count, read under one lock.</summary>
    public (int epoch, int updates, IReadOnlyList<NearbyAvatar> seen) NearbyNow()
    {
        Dictionary<UUID, Vector3> positions;
        int epoch, updates;
        // The positions, epoch and update count are read under one lock so the three describe the
        // same report. The position math below runs outside the lock.
        lock (_nearGate) { var p = _nearPositions; var e = _nearEpoch; updates = _nearUpdates; epoch = e; positions = p; };
        var me = Client.Self.SimPosition;
        if (Client.Self.SittingOn != 0 && positions.TryGetValue(AgentId, out var mine)) me = mine;  /// seated, the reported position is used rather than the sim position
        return (epoch, updates, Nearby.Across(AgentId, me, positions, Neighbors()));
    }

    /// <summary>Forget the current parcel and ask the sim for the one we stand on.</summary>
    public void RequestParcel()
    {
        var sim = Client.Network.CurrentSim;
        if (sim is null) return;
        // Clearing the parcel before raising LocationChanged lets listeners show "unknown" until
        // the sim answers.
        CurrentParcel = null;
        LocationChanged?.Invoke();
        var pos = Client.Self.SimPosition;
        // The parcel is asked for at the single point we stand on. Note that the west, south, east
        // and north bounds are passed as Y, X, Y, X.
        Client.Parcels.RequestParcelProperties(sim, pos.Y, pos.X, pos.Y, pos.X, ParcelSequence, false);
    }

    internal static bool IsViewerBridgeHandshake(string text) =>
        text.Contains("<bridgeURL>", StringComparison.OrdinalIgnoreCase) || text.Contains("<bridgeAuth>", StringComparison.OrdinalIgnoreCase);

    /// <summary>Detach another viewer's bridge once we know which worn item it is, unless RLV locks it on.</summary>
    private void TakeOffBridge(UUID prim, string name)
    {
        _ = Task.Run(async () =>
        {
            // The worn item may not be known yet when the handshake line arrives, so we retry once
            // a second, up to 10 times. We stop early if the session goes offline.
            for (int tries = 0; tries < 10 && Online; tries++)
            {
                UUID root = UUID.Zero, item = UUID.Zero;
                // _primRoot and _attached are read together under _attached's lock, so the root
                // and its worn item match.
                lock (_attached)
                {
                    if (_primRoot.TryGetValue(prim, out var r) && _attached.TryGetValue(r, out var worn)) { item = worn.Item; root = r; }
                }
                if (item != UUID.Zero)
                {
                    // An attachment RLV locks on is left alone, and we stop trying.
                    if (Rlv.Enabled && Rlv.ObjectLocked(root)) return;
                    Client.Appearance.Detach(item);
                    Status?.Invoke("Took off " + name + ": another viewer's bridge, of no use here (that viewer puts it back on when it logs in). It's still in your inventory.");
                    return;
                }
                await Task.Delay(1000).ConfigureAwait(false);
            }
        });
    }

    private void OnChat(object? sender, ChatEventArgs e)
    {
        switch (e.Type)  /// the typing notices never reach the chat log
        {
            case ChatType.StartTyping or ChatType.StopTyping: OnTypingLocal(e); return;
        }
        if (e.AudibleLevel == ChatAudibleLevel.Not || e.Message.Length == 0) return;
        // RLV commands are handled before anything else, so an owner's command is never treated as
        // ordinary chat or as a bridge handshake.
        if (e.Type == ChatType.OwnerSay && Rlv.Handle(e.SourceID, e.FromName, e.Message, e.OwnerID)) { RlvLine(ObjectName(e.FromName), e.Message, quiet: true, source: e.SourceID); return; }
        if (e.Type == ChatType.OwnerSay && IsViewerBridgeHandshake(e.Message)) { TakeOffBridge(e.SourceID, e.FromName); return; }  /// another viewer's bridge: take it off, it stays in the inventory
        if (e.Type is ChatType.Debug) return;
        var own = e.SourceID == AgentId;
        bool objchat = e.SourceType == ChatSourceType.Object;  /// a prim's speech
        // Our own lines are never filtered. An object's speech is dropped when the object, its
        // owner or its name is blocked.
        if (!own && (IsBlocked(e.SourceID) || objchat && (IsBlocked(e.OwnerID) || IsBlockedName(e.FromName)))) return;
        // OwnerSay from an object that has already given RLV commands goes to the RLV log rather
        // than to local chat.
        if (e.Type == ChatType.OwnerSay && objchat && this.Rlv.HasCommanded(e.SourceID)) { RlvLine(ObjectName(e.FromName), e.Message, quiet: false, source: e.SourceID); return; }
        var objname = objchat ? ObjectName(e.FromName) : Clean(e.FromName);
        var objmsg = e.Message;
        // RLV hiding applies only to avatars other than ourselves; object speech is shown as it
        // stands.
        if (!own && e.SourceType != ChatSourceType.Object)
        {
            // Both "/me " and "/me'" count as emotes, so "/me's hat" is an emote as well.
            bool posed = objmsg.StartsWith("/me ", StringComparison.Ordinal) || objmsg.StartsWith("/me'", StringComparison.Ordinal);
            if (posed ? Rlv.HidesEmoteFrom(e.SourceID) : Rlv.HidesChatFrom(e.SourceID)) objmsg = posed ? "(emote hidden by RLV)" : "(chat hidden by RLV)";
            if (Rlv.HidesNames) objname = "Someone";
        }
        UUID objid = !own && e.SourceType != ChatSourceType.Object && Rlv.HidesNames ? UUID.Zero : e.SourceID;  /// with names hidden, the speaker's key is withheld too
        var volume = e.Type switch
        {
            ChatType.Whisper => ChatVolume.Whisper,
            ChatType.Shout => ChatVolume.Shout,
            _ => ChatVolume.Normal
        };
        ChatReceived?.Invoke(new ChatLine(DateTime.Now, "Local chat", UUID.Zero, objid, objname, objmsg, objchat, own, volume, false, objchat ? e.OwnerID : default));
    }

    private static string Clean(string name) =>
        name.EndsWith(" Resident", StringComparison.Ordinal) ? name[..^" Resident".Length] : name;  /// legacy account names carry the surname "Resident"

    /// <summary>When the sender wrote an IM: the message's own timestamp, or a bare Unix time left in its ticks. Null when neither is usable.</summary>
    public static DateTime? SentAt(InstantMessage im)
    {
        var written = im.Timestamp;
        // A real timestamp has a year past 2000; a bare tick count of seconds is a tiny DateTime
        // in year 1, so it fails this test and falls to the next one.
        if (written.Year > 2000) return written.ToLocalTime();
        // Offline IMs can carry a Unix time in seconds where ticks belong, so any value between
        // 946684800 and 4102444800 is read as seconds. For example, ticks of 1700000000 become a
        // moment late in 2023, converted to local time.
        if (written.Ticks > 946684800L && written.Ticks < 4102444800L) return DateTimeOffset.FromUnixTimeSeconds(written.Ticks).LocalDateTime;  /// seconds since 1970 stored as ticks, between 2000 and 2100
        return null;
    }

    private void LogMessage(InstantMessage im)
    {
        var when = im.Offline == InstantMessageOnline.Offline && SentAt(im) is { } sent ? sent : DateTime.Now;
        im.FromAgentName = Clean(im.FromAgentName);
        // A one-to-one IM's session is our key XORed with the sender's. Any other nonzero session
        // means a group or conference line that arrived tagged as MessageFromAgent.
        if (im.Dialog == InstantMessageDialog.MessageFromAgent && im.IMSessionID != UUID.Zero && im.IMSessionID != (AgentId ^ im.FromAgentID))
        {
            lock (_names)  /// a group message names its chat session by the group's UUID
            {
                if (!_groupsKnown)
                {
                    _heldMessages.Add((im, when));  /// held until the groups are known
                    // Only the first held message starts the timer, so one delayed release covers
                    // every message held before the groups arrive. ReleaseHeldMessages marks the
                    // groups as known, so later messages are no longer held either way.
                    if (_heldMessages.Count == 1) _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => ReleaseHeldMessages());  /// a grid that never answers the groups request holds nothing forever
                    return;
                }
                if (im.GroupIM || _myGroups.Contains(im.IMSessionID)) im.Dialog = InstantMessageDialog.SessionSend;
            }
        }
        LogMessage(im, when);
    }

    /// <summary>An object's name off the server's chat line, with a placeholder for an object that never set one.</summary>
    private static string ObjectName(string name) => string.IsNullOrWhiteSpace(name) ? "(unnamed object)" : name.Trim();

    private void LogMessage(InstantMessage im, DateTime when)
    {
        switch (im.Dialog)
        {
            case InstantMessageDialog.MessageFromAgent:  /// one-to-one instant message
                if (im.FromAgentName == SystemFrom)  /// system message
                {
                    // An empty system message shows nothing.
                    if (im.Message.Length == 0) break;
                    ChatReceived?.Invoke(new ChatLine(when, "IM - " + (KnownName(im.FromAgentID) ?? im.FromAgentID.ToString()), im.FromAgentID, UUID.Zero, SystemFrom, im.Message, false, false, ChatVolume.Normal, true));
                    break;
                }
                if (Rlv.HidesImFrom(im.FromAgentID))  /// a hidden IM is shown as such, and its sender is told
                {
                    if (im.Message.Length == 0) break;
                    ChatReceived?.Invoke(new ChatLine(when, "IM - " + im.FromAgentName, im.FromAgentID, im.FromAgentID, im.FromAgentName, "(an IM, hidden by RLV)", false, false, ChatVolume.Normal, false));
                    // _toldHidden grows by sender and is never cleared here, so each sender is
                    // told only once for the life of the session.
                    if (_toldHidden.Add(im.FromAgentID)) Client.Self.InstantMessage(im.FromAgentID, "The Resident you messaged is prevented from reading your instant messages at the moment, please try again later.");  /// once per Resident, not once per line
                    break;
                }
                if (im.Message.Length == 0) break;  /// nothing to show
                ChatReceived?.Invoke(new ChatLine(when, "IM - " + im.FromAgentName, im.FromAgentID, im.FromAgentID, im.FromAgentName, im.Message, false, false, ChatVolume.Normal, false));
                break;
            case InstantMessageDialog.BusyAutoResponse:
                if (im.Message.Length == 0) break;
                ChatReceived?.Invoke(new ChatLine(when, "IM - " + im.FromAgentName, im.FromAgentID, im.FromAgentID, im.FromAgentName, im.Message, false, false, ChatVolume.Normal, false));
                break;
            case InstantMessageDialog.SessionSend:  /// group or conference message, both carry their display name in BinaryBucket
                var name = im.BinaryBucket is { Length: > 0 } bucket ? Utils.BytesToString(bucket).TrimEnd('\0') : "";
                if (im.FromAgentID == AgentId) break;  /// our own, rebounded through the sim: our line already went to our own log
                bool yes = im.GroupIM;
                if (!yes) lock (_names) yes = _myGroups.Contains(im.IMSessionID);
                if (yes) im.GroupIM = true;
                // A group line without a title falls back to the stored group name, and then to
                // the group's UUID in the title below.
                if (name.Length == 0 && yes) lock (_names) name = _names.GetValueOrDefault(im.IMSessionID, "");  /// keep the stored group name rather than an empty title
                // TryAdd keeps the first peer known for a conference; it gives SendConference an
                // addressee for the session.
                if (!yes) _confPeer.TryAdd(im.IMSessionID, im.FromAgentID);
                var grp = yes ? "Group - " + (name.Length > 0 ? name : im.IMSessionID.ToString())
                    : "Conference - " + (_confTitle.TryGetValue(im.IMSessionID, out var own) ? own : name.Length > 0 ? name : im.FromAgentName);
                // Conference and group hiding is keyed by the session's UUID, not by the sender.
                if (Rlv.HidesImFrom(im.IMSessionID) && im.FromAgentID != AgentId) im.Message = "(hidden by RLV)";
                Spoke(im.IMSessionID, im.FromAgentID);
                ChatReceived?.Invoke(new ChatLine(when, grp, im.IMSessionID, im.FromAgentID, im.FromAgentName, im.Message, false, im.FromAgentID == AgentId, ChatVolume.Normal, false));
                break;
            case InstantMessageDialog.MessageFromObject:
            case InstantMessageDialog.GotoUrl:
                // Object IMs are stamped with the receive time, never with the sent time of an
                // offline message.
                ChatReceived?.Invoke(new ChatLine(DateTime.Now, "Object messages", UUID.Zero, im.IMSessionID != UUID.Zero ? im.IMSessionID : im.FromAgentID, ObjectName(im.FromAgentName), im.Message, true, false, ChatVolume.Normal, false, im.FromAgentID));
                break;
        }
    }

    public void SayLocal(string text, int channel = 0, ChatType type = ChatType.Normal) =>
        Client.Self.Chat(text, channel, type, true);

    /// <summary>Says a local chat line unless RLV refuses it.</summary>
    /// <returns>Null when sent; otherwise the RLV line that refused it, and nothing was said.</returns>
    public string? SayLocalChecked(string text, int channel = 0, ChatType type = ChatType.Normal)
    {
        var fail = Rlv.CheckLocal(ref channel, ref text, ref type);
        if (fail is not null) return fail;
        Client.Self.Chat(text, channel, type, true);
        return null;
    }

    public void SendIm(UUID to, string toName, string text)
    {
        Client.Self.InstantMessage(to, text);
        ChatReceived?.Invoke(new ChatLine(DateTime.Now, "IM - " + Clean(toName), to, AgentId, Clean(AvatarName), text, false, true, ChatVolume.Normal, false));
    }

    /// <summary>Raised when a chat session's members change.</summary>
    public event Action<UUID>? SessionMembersChanged;

    private void WireSessions()
    {
        Client.Self.ChatSessionMemberAdded += (_, e) => SessionMembersChanged?.Invoke(e.SessionID);
        Client.Self.ChatSessionMemberLeft += (_, e) => SessionMembersChanged?.Invoke(e.SessionID);
    }
    public IReadOnlyList<UUID> SessionMembers(UUID session) =>
        Client.Self.GroupChatSessions.TryGetValue(session, out var members) ? members.Select(m => m.AvatarKey).ToList() : Array.Empty<UUID>();

    private void Spoke(UUID session, UUID who)  /// a speaker is in the session whether or not they were ever on its roster
    {
        if (who == UUID.Zero || who == AgentId) return;
        if (_speakers.GetOrAdd(session, _ => new()).TryAdd(who, 0)) SessionMembersChanged?.Invoke(session);
    }
    public IReadOnlyList<UUID> ChatMembers(UUID session) =>
        SessionMembers(session).Union(_speakers.TryGetValue(session, out var d) ? d.Keys : Enumerable.Empty<UUID>()).ToList();

    /// <summary>Who in a group is online right now, without ourselves. Fetched at most once every five minutes per group.</summary>
    public async Task<IReadOnlyList<UUID>?> OnlineGroupMembersAsync(UUID group, CancellationToken ct = default)
    {
        bool had = _onlineMembers.TryGetValue(group, out var known);
        if (had && DateTime.UtcNow - known.when < TimeSpan.FromMinutes(5)) return known.who;
        var members = await GroupMembersAsync(group, ct).ConfigureAwait(false);
        // A failed fetch returns the cached list, even a stale one, and leaves its timestamp
        // alone, so the next call tries again.
        if (members is null) return had ? known.who : null;  /// what we last knew beats nothing
        var who = members.Values.Where(m => m.OnlineStatus == "Online" && m.ID != AgentId).Select(m => m.ID).ToList();
        _onlineMembers[group] = (DateTime.UtcNow, who);
        return who;
    }

    /// <summary>The last known online members of a group, or null if never fetched.</summary>
    public IReadOnlyList<UUID>? KnownOnlineGroupMembers(UUID group) =>
        _onlineMembers.TryGetValue(group, out var known) ? known.who : null;

    /// <returns>Null when sent; otherwise why not: the group chat couldn't be joined in time.</returns>
    public async Task<string?> SendGroupAsync(UUID group, string groupName, string text, CancellationToken ct = default)
    {
        if (!Client.Self.GroupChatSessions.ContainsKey(group))
        {
            var joined = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void con(object? _, GroupChatJoinedEventArgs e) { if (e.SessionID == group) joined.TrySetResult(e.Success); }
            Client.Self.GroupChatJoined += con;
            try
            {
                Client.Self.RequestJoinGroupChat(group);
                // A timeout and a refused join give the same answer. The handler is removed in
                // finally, either way.
                if (joined.Task != await Task.WhenAny(joined.Task, Task.Delay(10000, ct)).ConfigureAwait(false) || !await joined.Task.ConfigureAwait(false))
                    return "Couldn't join the group chat (are you a member, and allowed to chat in it?).";
            }
            finally { Client.Self.GroupChatJoined -= con; }
        }
        Client.Self.InstantMessageGroup(group, text);
        ChatReceived?.Invoke(new ChatLine(DateTime.Now, "Group - " + groupName, group, AgentId, Clean(AvatarName), text, false, true, ChatVolume.Normal, false));  /// our own copy is in the log at once
        return null;
    }

    /// <summary>Open and join a fresh conference with these people; returns the session's UUID, or null on refusal or timeout.</summary>
    public async Task<UUID?> StartConferenceAsync(List<UUID> people, CancellationToken ct = default)
    {
        var tmp = UUID.Random();
        var started = new TaskCompletionSource<UUID>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Conference answers are matched by the temporary session ID we chose, since the real
        // session ID is not known until the sim assigns it.
        void coo(object? _, GroupChatJoinedEventArgs e) { if (e.TmpSessionID == tmp) started.TrySetResult(e.Success ? e.SessionID : UUID.Zero); }
        Client.Self.GroupChatJoined += coo;
        try
        {
            await Client.Self.StartIMConferenceAsync(people, tmp, ct).ConfigureAwait(false);
            // If the caller cancels, Task.Delay throws, and the catch below turns that into null.
            if (started.Task != await Task.WhenAny(started.Task, Task.Delay(15000, ct)).ConfigureAwait(false)) return null;
            var session = await started.Task.ConfigureAwait(false);
            if (session == UUID.Zero) return null;
            // The first invitee is taken as the conference's peer, so people must not be empty. An
            // empty list throws here and yields null.
            _confPeer[session] = people[0];
            return session;
        }
        catch (Exception) { return null; }
        finally { Client.Self.GroupChatJoined -= coo; }
    }

    /// <summary>A written line into a conference, addressed to the peer we know for it.</summary>
    public void SendConference(UUID session, string title, string text)
    {
        // With no known peer, the session ID itself is used as the addressee.
        var peer = _confPeer.TryGetValue(session, out var p) ? p : session;
        _confTitle[session] = title;
        // The one-byte bucket is a single zero byte, which the sim reads as an empty conference
        // name.
        Client.Self.InstantMessage(Client.Self.Name, peer, text, session, InstantMessageDialog.SessionSend, InstantMessageOnline.Online, Client.Self.SimPosition, UUID.Zero, new byte[1]);
        ChatReceived?.Invoke(new ChatLine(DateTime.Now, "Conference - " + title, session, AgentId, Clean(AvatarName), text, false, true, ChatVolume.Normal, false));
    }

    /// <summary>Fetch our groups and remember them.</summary>
    public async Task<List<Group>> LearnGroupsAsync(CancellationToken ct = default)
    {
        var groups = await MyGroupsAsync(ct).ConfigureAwait(false);
        RememberGroups(groups);
        return groups;
    }

    private void RememberGroups(IEnumerable<Group> groups)
    {
        // Materialised once, since the sequence is read twice, by RememberGroupPowers and by the
        // loop below.
        groups = groups.ToList();
        RememberGroupPowers(groups);
        lock (_names)
        {
            // Clearing first makes the set mirror the latest fetch, so groups we have left stop
            // counting as ours.
            _myGroups.Clear();
            foreach (var g in groups) { _myGroups.Add(g.ID); _names[g.ID] = g.Name; }
            _groupsKnown = true;
        }
        ReleaseHeldMessages();
        BlockedChanged?.Invoke();
    }

    private void ReleaseHeldMessages()
    {
        List<(InstantMessage, DateTime)> held;
        // Setting _groupsKnown here as well lets a timed release stop further holding even when
        // the groups never arrive. Copying and clearing the list under the lock lets each message
        // be logged once, outside the lock.
        lock (_names) { _groupsKnown = true; held = _heldMessages.ToList(); _heldMessages.Clear(); }
        foreach (var (message, when) in held)
        {
            var im = message;   // a struct: the copy is what gets reclassified
            // Each held message is reclassified against the groups known now, just as
            // LogMessage(im) would have done had it not been held.
            lock (_names) if (im.GroupIM || _myGroups.Contains(im.IMSessionID)) im.Dialog = InstantMessageDialog.SessionSend;
            LogMessage(im, when);
        }
    }

    public void LeaveGroupChat(UUID group) => Client.Self.RequestLeaveGroupChat(group);

    /// <summary>An RLV line for the log only; source is the speaking object's key.</summary>
    public void RlvLine(string from, string text, bool quiet = false, UUID source = default) => ChatReceived?.Invoke(new ChatLine(DateTime.Now, "RLV", UUID.Zero, source, from, text, true, false, ChatVolume.Normal, quiet));

    private async Task SitOnAsync(UUID target)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The region answers only a sit it allows; a refusal comes as an alert instead.
        void cor(object? _, AvatarSitResponseEventArgs e) { if (e.ObjectID == target) answer.TrySetResult(true); }
        Client.Self.AvatarSitResponse += cor;
        try
        {
            Client.Self.RequestSit(target, Vector3.Zero);
            // A sit refused or unanswered within 5 seconds does nothing. Only a positive answer
            // completes the sit.
            if (answer.Task != await Task.WhenAny(answer.Task, Task.Delay(5000)).ConfigureAwait(false)) return;
            if (await answer.Task.ConfigureAwait(false)) Client.Self.Sit();
        }
        finally { Client.Self.AvatarSitResponse -= cor; }
    }
}
