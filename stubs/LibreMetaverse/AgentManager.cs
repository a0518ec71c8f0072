// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Collections.Concurrent;

namespace LibreMetaverse;

/// <summary>The logged-in avatar itself: chat, IMs, money, movement, teleports, animations.</summary>
public partial class AgentManager
{
    /// <summary>The avatar's movement state, sent to the region as agent updates.</summary>
    public class AgentMovement
    {
        private readonly AgentManager Self;
        public AgentMovement(AgentManager self) => Self = self;

        public Quaternion BodyRotation = Quaternion.Identity;
        public Quaternion HeadRotation = Quaternion.Identity;
        public bool AtPos { get; set; }
        public bool AtNeg { get; set; }

        /// <summary>Walking forward moves the avatar a step (half a metre) the way it faces.</summary>
        public void SendUpdate(bool reliable = false)
        {
            // Unlike LibreMetaverse, which sends an agent update to the simulator and lets the
            // region move the avatar, this stub moves the avatar itself by half a metre along the
            // body's yaw, and only while AtPos is set; AtNeg, HeadRotation and the reliable
            // argument are ignored. Example: at (100, 100) facing east (yaw 0) the avatar ends at
            // (100.5, 100), and each axis is clamped to 0 through 255.9.
            if (!AtPos || Self.Client.Network.Region is null) return;
            BodyRotation.GetEulerAngles(out _, out _, out var yaw);
            var p = Self.SimPosition;
            Self.SimPosition = new Vector3(Math.Clamp(p.X + 0.5f * MathF.Cos(yaw), 0, 255.9f), Math.Clamp(p.Y + 0.5f * MathF.Sin(yaw), 0, 255.9f), p.Z);
            Self.Client.Grid.TellPositions(Self.Client.Network.Region);
        }

        /// <summary>Turn the body toward a point in the region; false when the avatar has no position yet.</summary>
        public bool TurnToward(Vector3 target, bool sendUpdate = true)
        {
            if (Self.Client.Network.Region is null) return false;
            var p = Self.SimPosition;
            // The sendUpdate flag reaches UpdateFromHeading only as its reliable argument, which
            // is ignored there, so turning only sets BodyRotation; in LibreMetaverse
            // UpdateFromHeading sends an agent update to the simulator.
            UpdateFromHeading(Math.Atan2(target.Y - p.Y, target.X - p.X), sendUpdate);
            return true;
        }

        /// <summary>Turn the body to a heading in radians, counter-clockwise from east.</summary>
        public void UpdateFromHeading(double heading, bool reliable)
            => BodyRotation = new Quaternion(0, 0, (float)Math.Sin(heading / 2), (float)Math.Cos(heading / 2));
    }

    private readonly GridClient Client;
    public AgentManager(GridClient client)
    {
        Client = client;
        Movement = new AgentMovement(this);
    }

    public AgentMovement Movement;
    public ConcurrentDictionary<UUID, int> SignaledAnimations = new();
    public ConcurrentDictionary<UUID, List<ChatSessionMember>> GroupChatSessions = new();
    public ConcurrentDictionary<string, MuteEntry> MuteList = new();

    public UUID AgentID { get; internal set; }
    public UUID SessionID { get; internal set; }
    public uint LocalID { get; internal set; }
    public string FirstName { get; internal set; } = "";
    public string LastName { get; internal set; } = "";
    public string Name => FirstName.Length == 0 && LastName.Length == 0 ? "" : FirstName + " " + LastName;
    public UUID ActiveGroup { get; internal set; }
    public int Balance { get; internal set; }
    public Vector3 SimPosition { get; internal set; }
    public uint SittingOn { get; internal set; }
    public string TeleportMessage { get; internal set; } = "";
    public ConcurrentDictionary<UUID, UUID> ActiveGestures { get; } = new();

    public event EventHandler<ChatEventArgs>? ChatFromSimulator;
    public event EventHandler<InstantMessageEventArgs>? IM;
    public event EventHandler<ScriptDialogEventArgs>? ScriptDialog;
    public event EventHandler<ScriptQuestionEventArgs>? ScriptQuestion;
    public event EventHandler<LoadUrlEventArgs>? LoadURL;
    public event EventHandler<BalanceEventArgs>? MoneyBalance;
    public event EventHandler<MoneyBalanceReplyEventArgs>? MoneyBalanceReply;
    public event EventHandler<TeleportEventArgs>? TeleportProgress;
    public event EventHandler<AgentDataReplyEventArgs>? AgentDataReply;
    public event EventHandler<AnimationsChangedEventArgs>? AnimationsChanged;
    public event EventHandler<AvatarSitResponseEventArgs>? AvatarSitResponse;
    public event EventHandler<AlertMessageEventArgs>? AlertMessage;
    public event EventHandler<GroupChatJoinedEventArgs>? GroupChatJoined;
    public event EventHandler<ChatSessionMemberAddedEventArgs>? ChatSessionMemberAdded;
    public event EventHandler<ChatSessionMemberLeftEventArgs>? ChatSessionMemberLeft;
    public event EventHandler<RegionCrossedEventArgs>? RegionCrossed;
    public event EventHandler<EventArgs>? MuteListUpdated;

    /// <summary>
    /// Local chat: heard by every avatar in the region within the volume's range (whisper 10 m,
    /// normal 20 m, shout 100 m), the speaker included. Other channels reach only scripts, which the
    /// stand-in logs.
    /// </summary>
    public void Chat(string message, int channel = 0, ChatType type = ChatType.Normal, bool requestId = false)
    {
        if (Client.Network.Region is not { } region) return;
        // LibreMetaverse sends chat on every channel to the simulator. This stub only logs chat on
        // any channel but 0, and delivers channel 0 itself to the avatars within range.
        if (channel != 0)
        {
            World.Log($"chat on channel {channel} from {Name}: {message}");
            return;
        }
        float range = type switch { ChatType.Whisper => 10, ChatType.Shout => 100, _ => 20 };
        var from = SimPosition;
        foreach (var c in World.Current.InRegion(region))
        {
            if (Vector3.Distance(c.Self.SimPosition, from) > range || c.Network.CurrentSim is not { } sim) continue;
            var e = new ChatEventArgs(sim, message, ChatAudibleLevel.Fully, type, ChatSourceType.Agent, Name, AgentID, AgentID, from);
            var self = c.Self;
            World.Raise(c, () => self.ChatFromSimulator?.Invoke(self, e));
        }
    }

    /// <summary>Chat from an object of the region, to the avatars in range (or only its owner for OwnerSay).</summary>
    internal static void ObjectChat(WRegion region, WObject o, string message, ChatType type)
    {
        foreach (var c in World.Current.InRegion(region))
        {
            if (type == ChatType.OwnerSay ? c.Self.AgentID != o.Owner : Vector3.Distance(c.Self.SimPosition, o.Position) > 20) continue;
            if (c.Network.CurrentSim is not { } sim) continue;
            var e = new ChatEventArgs(sim, message, ChatAudibleLevel.Fully, type, ChatSourceType.Object, o.Name, o.Id, o.Owner, o.Position);
            var self = c.Self;
            World.Raise(c, () => self.ChatFromSimulator?.Invoke(self, e));
        }
    }

    public void InstantMessage(UUID target, string message)
        => InstantMessage(Name, target, message, World.Xor(AgentID, target), InstantMessageDialog.MessageFromAgent,
                          InstantMessageOnline.Offline, SimPosition, UUID.Zero, []);

    /// <summary>
    /// The offline argument is ignored here: every message is built as Online, and Deliver marks it
    /// Offline only when it is kept for an absent avatar. In LibreMetaverse the message carries the
    /// flag it is given.
    /// </summary>
    public void InstantMessage(string fromName, UUID target, string message, UUID imSessionID,
        InstantMessageDialog dialog, InstantMessageOnline offline, Vector3 position, UUID regionID, byte[] binaryBucket)
        => Send(new InstantMessage
        {
            FromAgentID = AgentID, FromAgentName = fromName, ToAgentID = target, RegionID = Client.Network.Region?.Id ?? regionID,
            Position = position, Dialog = dialog, IMSessionID = imSessionID, Timestamp = DateTime.UtcNow, Message = message,
            Offline = InstantMessageOnline.Online, BinaryBucket = binaryBucket ?? [], ParentEstateID = 1,
        });

    /// <summary>
    /// An IM or offer on its way: a session message goes to the session's members, an answer to an
    /// offer is acted on, and the rest goes to the avatar it is for, kept for later when offline.
    /// </summary>
    internal void Send(InstantMessage im)
    {
        if (Client.Network.Me is null) return;
        if (im.Dialog == InstantMessageDialog.SessionSend && Sessions.Send(Client, im)) return;
        if (Offers.Answer(Client, im)) return;
        Deliver(im);
    }

    /// <summary>Hand an IM to the avatar it is for: at once when online, else kept for its next login.</summary>
    internal static void Deliver(InstantMessage im)
    {
        var world = World.Current;
        var to = world.OnlineClient(im.ToAgentID);
        if (to != null)
        {
            to.Self.Receive(im);
            return;
        }
        // Typing and session traffic are not kept for an avatar that is away.
        if (im.Dialog is InstantMessageDialog.StartTyping or InstantMessageDialog.StopTyping or InstantMessageDialog.SessionSend) return;
        lock (world.Gate)
        {
            if (world.Resident(im.ToAgentID) is null) return;
            im.Offline = InstantMessageOnline.Offline;
            if (!world.OfflineIMs.TryGetValue(im.ToAgentID, out var list)) world.OfflineIMs[im.ToAgentID] = list = new();
            list.Add(im);
        }
    }

    /// <summary>Raise an IM on this avatar, on a thread-pool thread.</summary>
    internal void Receive(InstantMessage im)
    {
        var sim = Client.Network.CurrentSim;
        World.Raise(Client, () => IM?.Invoke(this, new InstantMessageEventArgs(im, sim)));
    }

    public void InstantMessageGroup(UUID groupID, string message)
        => Send(new InstantMessage
        {
            FromAgentID = AgentID, FromAgentName = Name, ToAgentID = groupID, IMSessionID = groupID, RegionID = Client.Network.Region?.Id ?? UUID.Zero,
            Position = SimPosition, Dialog = InstantMessageDialog.SessionSend, GroupIM = true, Timestamp = DateTime.UtcNow,
            Message = message, Offline = InstantMessageOnline.Online, BinaryBucket = [],
        });

    public void RequestJoinGroupChat(UUID groupID) => Sessions.JoinGroup(Client, groupID);

    public void RequestLeaveGroupChat(UUID sessionID) => Sessions.Leave(Client, sessionID);

    public Task StartIMConferenceAsync(List<UUID> participants, UUID tmpSessionID, CancellationToken cancellationToken = default)
    {
        Sessions.StartConference(Client, participants, tmpSessionID);
        return Task.CompletedTask;
    }

    /// <summary>A message from the grid to this avatar.</summary>
    internal void Alert(string message, string id = "") => World.Raise(Client, () => AlertMessage?.Invoke(this, new AlertMessageEventArgs(message, id, null)));
    internal void RaiseAgentData(AgentDataReplyEventArgs e) => World.Raise(Client, () => AgentDataReply?.Invoke(this, e));
    internal void RaiseGroupChatJoined(GroupChatJoinedEventArgs e) => World.Raise(Client, () => GroupChatJoined?.Invoke(this, e));
    internal void RaiseMemberAdded(UUID session, UUID agent) => World.Raise(Client, () => ChatSessionMemberAdded?.Invoke(this, new ChatSessionMemberAddedEventArgs(session, agent)));
    internal void RaiseMemberLeft(UUID session, UUID agent) => World.Raise(Client, () => ChatSessionMemberLeft?.Invoke(this, new ChatSessionMemberLeftEventArgs(session, agent)));

    /// <summary>The IMs kept while this avatar was offline, each raised as an IM event and then dropped from the world.</summary>
    public Task RetrieveInstantMessagesAsync(CancellationToken cancellationToken = default)
    {
        var world = World.Current;
        List<InstantMessage>? kept;
        lock (world.Gate)
        {
            if (world.OfflineIMs.Remove(AgentID, out kept) == false) kept = null;
        }
        if (kept != null) foreach (var im in kept) Receive(im);
        return Task.CompletedTask;
    }

    /// <summary>
    /// LibreMetaverse asks the simulator for the balance, and MoneyBalance follows its reply. Here
    /// SayBalance reads the balance from the world at once and raises the event on a thread-pool
    /// thread.
    /// </summary>
    public void RequestBalance() => SayBalance();

    /// <summary>Read the balance from the world and raise MoneyBalance.</summary>
    internal void SayBalance()
    {
        if (Client.Network.Me is not { } me) return;
        lock (World.Current.Gate) Balance = me.Balance;
        var balance = Balance;
        World.Raise(Client, () => MoneyBalance?.Invoke(this, new BalanceEventArgs(balance)));
    }

    /// <summary>A payment done: both sides' balances from the world, with the transaction.</summary>
    internal void SayTransaction(UUID transaction, bool success, string description, TransactionInfo info)
    {
        if (Client.Network.Me is not { } me) return;
        lock (World.Current.Gate) Balance = me.Balance;
        var balance = Balance;
        World.Raise(Client, () =>
        {
            MoneyBalance?.Invoke(this, new BalanceEventArgs(balance));
            MoneyBalanceReply?.Invoke(this, new MoneyBalanceReplyEventArgs(transaction, success, balance, 0, 0, description, info));
        });
    }

    public void RequestMuteList()
    {
        if (Client.Network.Me is not { } me) return;
        lock (World.Current.Gate)
        {
            MuteList.Clear();
            foreach (var m in me.Mutes)
                MuteList[m.Id + "|" + m.Name] = new MuteEntry
                {
                    ID = m.Id, Name = m.Name, Type = Enum.TryParse<MuteType>(m.Type, true, out var t) ? t : MuteType.Resident,
                };
        }
        World.Raise(Client, () => MuteListUpdated?.Invoke(this, EventArgs.Empty));
    }

    /// <summary>
    /// LibreMetaverse sends the chosen button to the simulator as a script dialog reply. This stub
    /// only logs it, so no object hears the answer.
    /// </summary>
    public void ReplyToScriptDialog(int channel, int buttonIndex, string buttonlabel, UUID objectID)
        => World.Log($"dialog reply from {Name} to {objectID} on channel {channel}: {buttonlabel} ({buttonIndex})");

    /// <summary>
    /// The granted permissions are only logged here, whereas LibreMetaverse sends a script answer
    /// to the simulator.
    /// </summary>
    public void ScriptQuestionReply(Simulator simulator, UUID itemID, UUID taskID, ScriptPermission permissions)
        => World.Log($"script permissions from {Name} to {taskID} item {itemID}: {permissions}");

    public void SendTeleportLure(UUID targetID, string message = "Join me!")
        => InstantMessage(Name, targetID, message, UUID.Random(), InstantMessageDialog.RequestTeleport, InstantMessageOnline.Offline,
                          SimPosition, UUID.Zero, Utils.StringToBytes(LureBucket()));

    public void SendTeleportLureRequest(UUID targetID, string message = "Let me join you!")
        => InstantMessage(Name, targetID, message, UUID.Random(), InstantMessageDialog.RequestLure, InstantMessageOnline.Offline,
                          SimPosition, UUID.Zero, []);

    /// <summary>Where a lure takes its receiver: this region and position.</summary>
    string LureBucket() => Client.Network.Region is { } r
        ? $"{r.X * 256}|{r.Y * 256}|{(int)SimPosition.X}|{(int)SimPosition.Y}|{(int)SimPosition.Z}|{r.Name}" : "";

    /// <summary>Accepting a lure teleports to where the sender stands now.</summary>
    public void TeleportLureRespond(UUID requesterID, UUID sessionID, bool accept)
    {
        if (!accept) return;
        var from = World.Current.OnlineClient(requesterID);
        if (from?.Network.Region is { } region) _ = Teleport(region, from.Self.SimPosition);
    }

    public Task<bool> TeleportAsync(string simName, Vector3 position, CancellationToken cancellationToken = default)
        => Teleport(World.Current.Region(simName), position, simName);

    public Task<bool> TeleportAsync(ulong regionHandle, Vector3 position, CancellationToken cancellationToken = default)
        => Teleport(World.Current.Region(regionHandle), position, regionHandle.ToString());

    /// <summary>A landmark asset names its region and position: "region_id …" and "local_pos x y z".</summary>
    public Task<bool> TeleportAsync(UUID landmark, CancellationToken cancellationToken = default)
    {
        var world = World.Current;
        WRegion? region = null;
        var pos = new Vector3(128, 128, 25);
        lock (world.Gate)
            if (world.Assets.TryGetValue(landmark, out var a))
                foreach (var line in System.Text.Encoding.UTF8.GetString(a.Data).Split('\n'))
                {
                    var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 2 && w[0] == "region_id" && UUID.TryParse(w[1], out var id)) region = world.Region(id);
                    if (w.Length == 4 && w[0] == "local_pos")
                        pos = new Vector3(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture),
                            float.Parse(w[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(w[3], System.Globalization.CultureInfo.InvariantCulture));
                }
        return Teleport(region, pos, "that landmark's region", "nolandmark_tport");
    }

    public Task<bool> GoHomeAsync(CancellationToken cancellationToken = default)
    {
        var home = Client.Network.Me?.Home;
        return Teleport(home is null ? null : World.Current.Region(home.Region), home?.Position ?? new Vector3(128, 128, 25), "home");
    }

    /// <summary>Move to a region: Start, then Finished with SimChanged, or Failed for an unknown region.</summary>
    internal Task<bool> Teleport(WRegion? region, Vector3 position, string asked = "", string failure = "no_host")
    {
        if (Client.Network.Me is null) return Task.FromResult(false);
        // The teleport ends once its last event has been raised, as the library's does.
        var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        World.Raise(Client, () => TeleportProgress?.Invoke(this, new TeleportEventArgs("", TeleportStatus.Start)));
        if (region is null)
        {
            var why = TeleportMessage = failure;
            World.Log($"teleport of {Name} to {asked} failed: no such region");
            World.Raise(Client, () =>
            {
                try { TeleportProgress?.Invoke(this, new TeleportEventArgs(why, TeleportStatus.Failed)); }
                finally { ended.SetResult(false); }
            });
            return ended.Task;
        }
        World.Raise(Client, () => TeleportProgress?.Invoke(this, new TeleportEventArgs("Arriving", TeleportStatus.Progress)));
        Client.Network.Enter(region, position);
        var done = TeleportMessage = "Teleport finished";
        World.Raise(Client, () =>
        {
            try { TeleportProgress?.Invoke(this, new TeleportEventArgs(done, TeleportStatus.Finished)); }
            finally { ended.SetResult(true); }
        });
        return ended.Task;
    }

    UUID _sitTarget;

    /// <summary>Ask to sit on an object of the region; the answer names the object, and Sit then sits.</summary>
    public void RequestSit(UUID targetID, Vector3 offset)
    {
        if (Client.Network.Region is not { } region) return;
        WObject? o;
        lock (World.Current.Gate) o = region.Objects.FirstOrDefault(x => x.Id == targetID);
        if (o is null) return;
        _sitTarget = targetID;
        var e = new AvatarSitResponseEventArgs(targetID, false, Vector3.Zero, Vector3.Zero, false, offset, Quaternion.Identity);
        World.Raise(Client, () => AvatarSitResponse?.Invoke(this, e));
    }

    public void Sit()
    {
        if (Client.Network.Region is not { } region) return;
        lock (World.Current.Gate)
            if (region.Objects.FirstOrDefault(x => x.Id == _sitTarget) is { } o)
            {
                SittingOn = o.LocalId;
                SimPosition = o.Position;
            }
    }

    /// <summary>
    /// This stub only clears SittingOn, while LibreMetaverse sends the sit-on-ground control to the
    /// region in an agent update. Here the position stays where it was.
    /// </summary>
    public void SitOnGround() => SittingOn = 0;

    public bool Stand()
    {
        SittingOn = 0;
        _sitTarget = UUID.Zero;
        return true;
    }

    /// <summary>Touch an object: the grid logs it and the object answers with what the world gives it, if anything.</summary>
    public void Touch(uint objectLocalID) => Touched(objectLocalID);

    public void Grab(uint objectLocalID, Vector3 grabOffset, Vector3 uvCoord, Vector3 stCoord, int faceIndex,
        Vector3 position, Vector3 normal, Vector3 binormal) => Touched(objectLocalID);

    /// <summary>
    /// This stub leaves the body empty, while LibreMetaverse sends an object de-grab to the
    /// simulator. Here a grab ends with nothing further sent or raised.
    /// </summary>
    public void DeGrab(uint objectLocalID, Vector3 uvCoord, Vector3 stCoord, int faceIndex,
        Vector3 position, Vector3 normal, Vector3 binormal) { }

    void Touched(uint local)
    {
        if (Client.Network.Region is not { } region || Client.Network.CurrentSim is not { } sim) return;
        WObject? o;
        string ownerName;
        lock (World.Current.Gate)
        {
            o = region.Objects.FirstOrDefault(x => x.LocalId == local);
        }
        // A worn object (a HUD) answers as the item it was worn from.
        o ??= World.Current.InRegion(region).Select(c => c.Appearance.WornObject(local)).FirstOrDefault(w => w != null);
        lock (World.Current.Gate) ownerName = o is null ? "" : World.Current.Resident(o.Owner)?.Name ?? "";
        if (o is null) return;
        World.Log($"touch by {Name} of {o.Name} ({o.Id})");
        if (o.Touch is not { } t) return;
        var names = ownerName.Split(' ', 2);
        if (t.Say != null) ObjectChat(region, o, t.Say.Replace("{name}", Name), ChatType.Normal);
        if (t.OwnerSay != null) ObjectChat(region, o, t.OwnerSay, ChatType.OwnerSay);
        if (t.Dialog != null && t.Url is null)
        {
            var e = new ScriptDialogEventArgs(t.Dialog, o.Name, UUID.Zero, o.Id, names[0], names.Length > 1 ? names[1] : "",
                t.Channel, t.Buttons.Count > 0 ? t.Buttons.ToList() : ["OK"], o.Owner);
            World.Raise(Client, () => ScriptDialog?.Invoke(this, e));
        }
        if (t.Permissions != 0)
        {
            var script = o.Contents.FirstOrDefault(c => c.AssetType == AssetType.LSLText)?.Id ?? UUID.Zero;
            var e = new ScriptQuestionEventArgs(sim, o.Id, script, o.Name, ownerName, (ScriptPermission)t.Permissions);
            World.Raise(Client, () => ScriptQuestion?.Invoke(this, e));
        }
        if (t.Url != null)
        {
            var e = new LoadUrlEventArgs(o.Name, o.Id, o.Owner, false, t.Dialog ?? o.Desc, t.Url);
            World.Raise(Client, () => LoadURL?.Invoke(this, e));
        }
    }

    int _animationSequence;

    public void AnimationStart(UUID animation, bool reliable)
    {
        SignaledAnimations[animation] = Interlocked.Increment(ref _animationSequence);
        AnimationsSaid();
    }

    public void AnimationStop(UUID animation, bool reliable)
    {
        if (SignaledAnimations.TryRemove(animation, out _)) AnimationsSaid();
    }

    /// <summary>The region tells every avatar there of this avatar's animations; this avatar hears AnimationsChanged.</summary>
    void AnimationsSaid()
    {
        var now = SignaledAnimations.ToDictionary(kv => kv.Key, kv => kv.Value);
        var list = now.Select(kv => new Animation { AnimationID = kv.Key, AnimationSequence = kv.Value }).ToList();
        World.Raise(Client, () => AnimationsChanged?.Invoke(this, new AnimationsChangedEventArgs(now)));
        if (Client.Network.Region is { } region)
            foreach (var c in World.Current.InRegion(region))
            {
                var avatars = c.Avatars;
                avatars.RaiseAnimation(new AvatarAnimationEventArgs(AgentID, list));
            }
    }

    public void ActivateGesture(UUID itemID, UUID assetID) => ActiveGestures[itemID] = assetID;

    public void DeactivateGesture(UUID itemID) => ActiveGestures.TryRemove(itemID, out _);
}

/// <summary>An instant message, or an offer sent the way IMs go.</summary>
public struct InstantMessage
{
    public UUID FromAgentID;
    public string FromAgentName;
    public UUID ToAgentID;
    public uint ParentEstateID;
    public UUID RegionID;
    public Vector3 Position;
    public InstantMessageDialog Dialog;
    public bool GroupIM;
    public UUID IMSessionID;
    public DateTime Timestamp;
    public string Message;
    public InstantMessageOnline Offline;
    public byte[] BinaryBucket;

    public InstantMessage()
    {
        FromAgentName = ""; Message = ""; BinaryBucket = [];
    }

    public override string ToString() => $"{FromAgentName}: {Message}";
}

/// <summary>One member of a group chat or conference session.</summary>
public struct ChatSessionMember
{
    public UUID AvatarKey;
    public bool CanVoiceChat;
    public bool IsModerator;
    public bool MuteText;
    public bool MuteVoice;
}

/// <summary>An animation an avatar plays, and the object that started it.</summary>
public struct Animation
{
    public UUID AnimationID;
    public int AnimationSequence;
    public UUID AnimationSourceObjectID;
}

/// <summary>An entry of the avatar's mute (block) list.</summary>
public class MuteEntry
{
    public MuteType Type;
    public UUID ID;
    public string Name = "";
}

public class ChatEventArgs(Simulator simulator, string message, ChatAudibleLevel audible, ChatType type,
    ChatSourceType sourceType, string fromName, UUID sourceId, UUID ownerId, Vector3 position) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public string Message { get; } = message;
    public ChatAudibleLevel AudibleLevel { get; } = audible;
    public ChatType Type { get; } = type;
    public ChatSourceType SourceType { get; } = sourceType;
    public string FromName { get; } = fromName;
    public UUID SourceID { get; } = sourceId;
    public UUID OwnerID { get; } = ownerId;
    public Vector3 Position { get; } = position;
}

public class InstantMessageEventArgs(InstantMessage im, Simulator? simulator) : EventArgs
{
    public InstantMessage IM { get; } = im;
    public Simulator? Simulator { get; } = simulator;
}

public class ScriptDialogEventArgs(string message, string objectName, UUID imageID, UUID objectID, string firstName,
    string lastName, int chatChannel, List<string> buttons, UUID ownerID) : EventArgs
{
    public string Message { get; } = message;
    public string ObjectName { get; } = objectName;
    public UUID ImageID { get; } = imageID;
    public UUID ObjectID { get; } = objectID;
    public string FirstName { get; } = firstName;
    public string LastName { get; } = lastName;
    public int Channel { get; } = chatChannel;
    public List<string> ButtonLabels { get; } = buttons;
    public UUID OwnerID { get; } = ownerID;
}

public class ScriptQuestionEventArgs(Simulator simulator, UUID taskID, UUID itemID, string objectName,
    string objectOwner, ScriptPermission questions) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public UUID TaskID { get; } = taskID;
    public UUID ItemID { get; } = itemID;
    public string ObjectName { get; } = objectName;
    public string ObjectOwnerName { get; } = objectOwner;
    public ScriptPermission Questions { get; } = questions;
}

public class LoadUrlEventArgs(string objectName, UUID objectID, UUID ownerID, bool ownerIsGroup, string message, string url) : EventArgs
{
    public string ObjectName { get; } = objectName;
    public UUID ObjectID { get; } = objectID;
    public UUID OwnerID { get; } = ownerID;
    public bool OwnerIsGroup { get; } = ownerIsGroup;
    public string Message { get; } = message;
    public string URL { get; } = url;
}

public class BalanceEventArgs(int balance) : EventArgs
{
    public int Balance { get; } = balance;
}

public class MoneyBalanceReplyEventArgs(UUID transactionID, bool transactionSuccess, int balance, int metersCredit,
    int metersCommitted, string description, TransactionInfo transactionInfo) : EventArgs
{
    public UUID TransactionID { get; } = transactionID;
    public bool Success { get; } = transactionSuccess;
    public int Balance { get; } = balance;
    public int MetersCredit { get; } = metersCredit;
    public int MetersCommitted { get; } = metersCommitted;
    public string Description { get; } = description;
    public TransactionInfo TransactionInfo { get; } = transactionInfo;
}

/// <summary>Who paid whom, how much and why, in a money balance reply.</summary>
public class TransactionInfo
{
    public int TransactionType;
    public UUID SourceID;
    public bool IsSourceGroup;
    public UUID DestID;
    public bool IsDestGroup;
    public int Amount;
    public string ItemDescription = "";
}

public class TeleportEventArgs(string message, TeleportStatus status) : EventArgs
{
    public string Message { get; } = message;
    public TeleportStatus Status { get; } = status;
}

public class AgentDataReplyEventArgs(string firstName, string lastName, UUID activeGroupID, string groupTitle,
    GroupPowers groupPowers, string groupName) : EventArgs
{
    public string FirstName { get; } = firstName;
    public string LastName { get; } = lastName;
    public UUID ActiveGroupID { get; } = activeGroupID;
    public string GroupTitle { get; } = groupTitle;
    public GroupPowers GroupPowers { get; } = groupPowers;
    public string GroupName { get; } = groupName;
}

public class AnimationsChangedEventArgs(Dictionary<UUID, int> animations) : EventArgs
{
    public Dictionary<UUID, int> Animations { get; } = animations;
}

public class AvatarSitResponseEventArgs(UUID objectID, bool autoPilot, Vector3 cameraAtOffset, Vector3 cameraEyeOffset,
    bool forceMouselook, Vector3 sitPosition, Quaternion sitRotation) : EventArgs
{
    public UUID ObjectID { get; } = objectID;
    public bool Autopilot { get; } = autoPilot;
    public Vector3 CameraAtOffset { get; } = cameraAtOffset;
    public Vector3 CameraEyeOffset { get; } = cameraEyeOffset;
    public bool ForceMouselook { get; } = forceMouselook;
    public Vector3 SitPosition { get; } = sitPosition;
    public Quaternion SitRotation { get; } = sitRotation;
}

public class AlertMessageEventArgs(string message, string? notificationId, StructuredData.OSDMap? extraParams) : EventArgs
{
    public string Message { get; } = message;
    public string? NotificationId { get; } = notificationId;
    public StructuredData.OSDMap? ExtraParams { get; } = extraParams;
}

public class GroupChatJoinedEventArgs(UUID groupChatSessionID, string sessionName, UUID tmpSessionID, bool success) : EventArgs
{
    public UUID SessionID { get; } = groupChatSessionID;
    public string SessionName { get; } = sessionName;
    public UUID TmpSessionID { get; } = tmpSessionID;
    public bool Success { get; } = success;
}

public class ChatSessionMemberAddedEventArgs(UUID sessionID, UUID agentID) : EventArgs
{
    public UUID SessionID { get; } = sessionID;
    public UUID AgentID { get; } = agentID;
}

public class ChatSessionMemberLeftEventArgs(UUID sessionID, UUID agentID) : EventArgs
{
    public UUID SessionID { get; } = sessionID;
    public UUID AgentID { get; } = agentID;
}

public class RegionCrossedEventArgs(Simulator oldSim, Simulator newSim) : EventArgs
{
    public Simulator OldSimulator { get; } = oldSim;
    public Simulator NewSimulator { get; } = newSim;
}

public partial class AgentManager
{
    /// <summary>Pay a resident: L$ move in the world; both sides hear their balance and the transaction. Past the balance it fails.</summary>
    public void GiveAvatarMoney(UUID target, int amount, string description = "")
        => Pay(target, amount, description, MoneyTransactionType.Gift, "");

    /// <summary>Pay an object: the L$ go to its owner, logged as a payment to the object.</summary>
    public void GiveObjectMoney(UUID objectID, int amount, string objectName = "")
    {
        WObject? o = null;
        if (Client.Network.Region is { } region)
            lock (World.Current.Gate) o = region.Objects.FirstOrDefault(x => x.Id == objectID);
        if (o is null) { SayTransaction(UUID.Random(), false, "That object is not here.", new TransactionInfo()); return; }
        World.Log($"payment by {Name} of L${amount} to {o.Name} ({o.Id})");
        Pay(o.Owner, amount, objectName, MoneyTransactionType.PayObject, objectName.Length > 0 ? objectName : o.Name);
    }

    internal bool Pay(UUID to, int amount, string description, MoneyTransactionType type, string item)
    {
        var world = World.Current;
        if (Client.Network.Me is not { } me) return false;
        WResident? them;
        lock (world.Gate)
        {
            them = world.Resident(to);
            if (them is null || amount <= 0 || amount > me.Balance)
            {
                var why = them is null ? "That resident could not be found." : amount <= 0 ? "The amount must be above zero." : "You don't have enough L$ for that.";
                SayTransaction(UUID.Random(), false, why, new TransactionInfo());
                return false;
            }
            me.Balance -= amount;
            them.Balance += amount;
        }
        var id = UUID.Random();
        var info = new TransactionInfo
        {
            TransactionType = (int)type, SourceID = me.Id, DestID = them.Id, Amount = amount, ItemDescription = item,
        };
        SayTransaction(id, true, $"You paid {them.Name} L${amount}.", info);
        world.OnlineClient(them.Id)?.Self.SayTransaction(id, true, $"{me.Name} paid you L${amount}.", info);
        return true;
    }
}
