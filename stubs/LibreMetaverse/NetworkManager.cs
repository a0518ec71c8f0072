// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Net;
using LibreMetaverse.Packets;

namespace LibreMetaverse;

/// <summary>Login, logout, the regions the avatar is in, and packets to and from them.</summary>
public class NetworkManager
{
    /// <summary>Why the connection ended.</summary>
    public enum DisconnectType { ClientInitiated, ServerInitiated, NetworkTimeout, SimShutdown }

    private readonly GridClient Client;
    public NetworkManager(GridClient client) => Client = client;

    public event EventHandler<LoginProgressEventArgs>? LoginProgress;
    public event EventHandler<DisconnectedEventArgs>? Disconnected;
    public event EventHandler<SimChangedEventArgs>? SimChanged;
    public event EventHandler<SimDisconnectedEventArgs>? SimDisconnected;

    public bool Connected { get; internal set; }
    public Simulator? CurrentSim { get; internal set; }
    public List<Simulator> Simulators = new();
    public LoginResponseData? LoginResponseData;
    public LoginStatus LoginStatusCode { get; internal set; } = LoginStatus.None;
    public string LoginMessage { get; internal set; } = "";
    public string LoginErrorKey { get; internal set; } = "";

    internal readonly Dictionary<PacketType, List<EventHandler<PacketReceivedEventArgs>>> PacketCallbacks = new();
    internal readonly Dictionary<string, List<Caps.EventQueueCallback>> EventCallbacks = new();

    /// <summary>The world's region the avatar is in, and the world's entry of the avatar; null when offline.</summary>
    internal WRegion? Region;
    internal WResident? Me;

    public LoginParams DefaultLoginParams(string firstName, string lastName, string password, string channel, string version)
        => new(Client, firstName, lastName, password, channel, version);

    /// <summary>
    /// Log in against the stand-in world: the name and password hash must match a resident that can
    /// log in. The login URI is taken as given; nothing is contacted.
    /// </summary>
    public Task<LoginResponseData?> LoginWithResponseAsync(LoginParams loginParams, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var world = World.Current;
        World.Raise(Client, () => LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.ConnectingToLogin, "Logging in...", "")));
        WResident? me;
        GridClient? before;
        WRegion? region;
        Vector3 position;
        lock (world.Gate)
        {
            me = world.Resident(loginParams.FirstName, loginParams.LastName);
            if (me is null || me.Password.Length == 0 || World.Hash(me.Password) != World.Hash(loginParams.Password))
                return Task.FromResult<LoginResponseData?>(Fail("key",
                    "Sorry! We couldn't log you in. Please check that you entered the right name and password."));
            (region, position) = StartOf(world, me, loginParams.Start);
            if (region is null)
                return Task.FromResult<LoginResponseData?>(Fail("presence", "No region is up to log in to."));
            world.Online.TryGetValue(me.Id, out before);
            world.Online[me.Id] = Client;
        }
        // A second login of the same avatar ends the first session, as a grid does.
        if (before != null && before != Client) before.Network.End(DisconnectType.ServerInitiated, "You have been logged out because you logged in again from somewhere else.");

        var self = Client.Self;
        self.AgentID = me.Id;
        self.SessionID = UUID.Random();
        self.FirstName = me.First;
        self.LastName = me.Last;
        self.LocalID = world.NextLocalId();
        self.Balance = me.Balance;
        self.ActiveGroup = UUID.Zero;
        Me = me;
        Client.Inventory.Store = new Inventory(me.Id, me.Inventory?.Id ?? UUID.Zero);
        Client.Inventory.Remember(me.Inventory, null);
        Connected = true;
        LoginStatusCode = LoginStatus.Success;
        LoginMessage = "Welcome to " + region.Name + ".";
        LoginErrorKey = "";
        LoginResponseData = new LoginResponseData
        {
            Success = true, Reason = "", Message = LoginMessage, AgentID = me.Id, SessionID = self.SessionID,
            FirstName = me.First, LastName = me.Last, InventoryRoot = me.Inventory?.Id ?? UUID.Zero,
        };
        World.Raise(Client, () => LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.ConnectingToSim, "Connecting to region...", "")));
        Enter(region, position);
        var welcome = LoginMessage;
        var answer = LoginResponseData;
        // The login ends once Success has been raised, as the library's does.
        var ended = new TaskCompletionSource<LoginResponseData?>(TaskCreationOptions.RunContinuationsAsynchronously);
        World.Raise(Client, () =>
        {
            try { LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.Success, welcome, "")); }
            finally { ended.SetResult(answer); }
        });
        // What a grid sends by itself after a login: the balance, the friends, the groups.
        self.SayBalance();
        Client.Friends.Arrived();
        Client.Groups.RequestCurrentGroups();
        return ended.Task;
    }

    LoginResponseData Fail(string key, string message)
    {
        LoginStatusCode = LoginStatus.Failed;
        LoginErrorKey = key;
        LoginMessage = message;
        World.Raise(Client, () => LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.Failed, message, key)));
        return LoginResponseData = new LoginResponseData { Success = false, Reason = key, Message = message };
    }

    /// <summary>Where a login starts: "home", "last", or "uri:Region&amp;x&amp;y&amp;z".</summary>
    static (WRegion?, Vector3) StartOf(World world, WResident me, string start)
    {
        if (start.StartsWith("uri:", StringComparison.OrdinalIgnoreCase))
        {
            var p = start[4..].Split('&');
            if (world.Region(Uri.UnescapeDataString(p[0])) is { } r)
                return (r, new Vector3(Coord(p, 1), Coord(p, 2), Coord(p, 3)));
        }
        var at = start.Equals("home", StringComparison.OrdinalIgnoreCase) ? me.Home ?? me.Start : me.Start ?? me.Home;
        if (at != null && world.Region(at.Region) is { } region) return (region, at.Position);
        return (world.Regions.FirstOrDefault(), new Vector3(128, 128, 25));
    }

    static float Coord(string[] p, int i) => p.Length > i && float.TryParse(p[i], System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 128;

    /// <summary>Put the avatar in a region: a new current simulator (SimChanged), then the avatars there told, then its objects.</summary>
    internal void Enter(WRegion region, Vector3 position)
    {
        var old = Region;
        var previous = CurrentSim;
        var sim = new Simulator(Client)
        {
            ID = region.Id, Name = region.Name, Handle = region.Handle, Access = region.SimAccess,
            SimOwner = region.Owner, ProductName = "Stand-in Region", AgentMovementComplete = true, Connected = true,
            IsEstateManager = region.Owner == Client.Self.AgentID,
        };
        sim.Caps = new Caps(sim);
        // The region's event queue, answered in process by the client's caps handler.
        sim.Caps.Served["EventQueueGet"] = new Uri($"https://{region.Id}.regions.standin.invalid/cap/{UUID.Random()}");
        // Parcel changes have no other way than this capability, so the stand-in serves it.
        sim.Caps.Served["ParcelPropertiesUpdate"] = new Uri($"https://{region.Id}.regions.standin.invalid/cap/{UUID.Random()}");
        // An abuse report names one of the grid's categories, which only this capability lists.
        sim.Caps.Served["AbuseCategories"] = new Uri($"https://{region.Id}.regions.standin.invalid/cap/{UUID.Random()}");
        // What is worn shows to others only once the region bakes the current outfit, asked through this.
        sim.Caps.Served["UpdateAvatarAppearance"] = new Uri($"https://{region.Id}.regions.standin.invalid/cap/{UUID.Random()}");
        lock (_events) _events.Clear();
        Region = region;
        Client.Self.SimPosition = position;
        Client.Self.SittingOn = 0;
        lock (Simulators) { Simulators.Clear(); Simulators.Add(sim); }
        CurrentSim = sim;
        World.Raise(Client, () => SimChanged?.Invoke(this, new SimChangedEventArgs(previous)));
        if (old != null && old != region) Client.Grid.TellPositions(old);
        Client.Grid.TellPositions(region);
        Client.Objects.SendRegionObjects();
        Client.Objects.MeetAvatars(region);
        Client.Appearance.ShowWorn();
    }

    public void Logout() => End(DisconnectType.ClientInitiated, "Logged out");

    public Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        End(DisconnectType.ClientInitiated, "Logged out");
        return Task.CompletedTask;
    }

    public void Shutdown(DisconnectType type, string message = "") => End(type, message.Length > 0 ? message : type.ToString());

    /// <summary>End the session: off the world's online list, friends and the region told, then Disconnected.</summary>
    internal void End(DisconnectType type, string message)
    {
        var world = World.Current;
        var region = Region;
        var me = Me;
        if (me is null) return;
        lock (world.Gate)
        {
            if (world.Online.TryGetValue(me.Id, out var c) && c == Client) world.Online.Remove(me.Id);
        }
        Me = null;
        Region = null;
        Connected = false;
        var sim = CurrentSim;
        CurrentSim = null;
        lock (Simulators) Simulators.Clear();
        Client.Friends.Left(me);
        if (region != null) Client.Grid.TellPositions(region);
        World.Raise(Client, () =>
        {
            if (sim != null) SimDisconnected?.Invoke(this, new SimDisconnectedEventArgs(sim, type));
            Disconnected?.Invoke(this, new DisconnectedEventArgs(type, message));
        });
    }

    readonly List<StructuredData.OSDMap> _events = new();
    int _eventId;

    /// <summary>
    /// Put an event on the region's event queue and poll it through <see cref="GridClient.HttpCapsClient"/>,
    /// as the library's event queue does, so handlers the project put under that client see it.
    /// </summary>
    internal void QueueEvent(string name, StructuredData.OSDMap body)
    {
        if (CurrentSim?.Caps?.CapabilityURI("EventQueueGet") is not { } eq) return;
        lock (_events) _events.Add(new StructuredData.OSDMap { ["message"] = StructuredData.OSD.FromString(name), ["body"] = body });
        var http = Client.HttpCapsClient;
        // The poll is HTTP, not an event: it runs beside the client's events, never in their line.
        _ = Task.Run(() => http.PostAsync(eq, StructuredData.OSDFormat.Xml,
            new StructuredData.OSDMap { ["done"] = StructuredData.OSD.FromBoolean(false) }, CancellationToken.None));
    }

    /// <summary>The events waiting on the queue at this address, as one poll's LLSD answer; null for another address.</summary>
    internal byte[]? TakeEvents(Uri uri)
    {
        if (CurrentSim?.Caps?.CapabilityURI("EventQueueGet") is not { } eq || eq != uri) return null;
        var list = new StructuredData.OSDArray();
        lock (_events)
        {
            foreach (var e in _events) list.Add(e);
            _events.Clear();
        }
        return StructuredData.OSDParser.SerializeLLSDXmlBytes(new StructuredData.OSDMap
        {
            ["events"] = list, ["id"] = StructuredData.OSD.FromInteger(Interlocked.Increment(ref _eventId)),
        });
    }

    /// <summary>The stand-in serves one region at a time; a neighbour connection is not made.</summary>
    public Simulator? Connect(IPAddress ip, ushort port, ulong handle, bool setDefault, Uri? seedcaps, uint sizeX = 256, uint sizeY = 256)
        => null;

    public void DisconnectSim(Simulator sim, bool sendCloseCircuit)
    {
        if (sim == CurrentSim) return;
        lock (Simulators) Simulators.Remove(sim);
    }

    public Simulator? FindSimulator(ulong handle)
    {
        lock (Simulators) return Simulators.FirstOrDefault(s => s.Handle == handle);
    }

    public void RegisterCallback(PacketType type, EventHandler<PacketReceivedEventArgs> callback)
    {
        lock (PacketCallbacks)
        {
            if (!PacketCallbacks.TryGetValue(type, out var list)) PacketCallbacks[type] = list = new();
            list.Add(callback);
        }
    }

    public void RegisterEventCallback(string capsEvent, Caps.EventQueueCallback callback)
    {
        lock (EventCallbacks)
        {
            if (!EventCallbacks.TryGetValue(capsEvent, out var list)) EventCallbacks[capsEvent] = list = new();
            list.Add(callback);
        }
    }

    /// <summary>Hand a packet to the callbacks registered for its type, on a thread-pool thread.</summary>
    internal void Deliver(Packet packet)
    {
        List<EventHandler<PacketReceivedEventArgs>>? list;
        lock (PacketCallbacks) list = PacketCallbacks.TryGetValue(packet.Type, out var l) ? l.ToList() : null;
        if (list is null || CurrentSim is not { } sim) return;
        World.Raise(Client, () => { foreach (var cb in list) cb(this, new PacketReceivedEventArgs(packet, sim)); });
    }

    public void SendPacket(Packet packet) => SendPacket(packet, CurrentSim);

    /// <summary>The packets the project sends itself: IMs and offer answers, offline IM retrieval, abuse reports.</summary>
    public void SendPacket(Packet packet, Simulator? simulator)
    {
        if (Me is null) return;
        switch (packet)
        {
            case ImprovedInstantMessagePacket im:
                var b = im.MessageBlock;
                Client.Self.Send(new InstantMessage
                {
                    FromAgentID = Client.Self.AgentID, FromAgentName = Utils.BytesToString(b.FromAgentName),
                    ToAgentID = b.ToAgentID, ParentEstateID = b.ParentEstateID, RegionID = Region?.Id ?? UUID.Zero,
                    Position = b.Position, Dialog = (InstantMessageDialog)b.Dialog, GroupIM = b.FromGroup,
                    IMSessionID = b.ID, Timestamp = DateTime.UtcNow, Message = Utils.BytesToString(b.Message),
                    Offline = InstantMessageOnline.Online, BinaryBucket = b.BinaryBucket ?? [],
                });
                break;
            case RetrieveInstantMessagesPacket:
                _ = Client.Self.RetrieveInstantMessagesAsync();
                break;
            case CreateInventoryFolderPacket folder:
                Client.Inventory.CreateFolder(folder.FolderData.FolderID, folder.FolderData.ParentID,
                    Utils.BytesToString(folder.FolderData.Name), (FolderType)folder.FolderData.Type);
                break;
            case ParcelAccessListUpdatePacket list:
                Client.Parcels.UpdateAccessList(list);
                break;
            case ParcelSetOtherCleanTimePacket clean:
                Client.Parcels.SetCleanTime(clean.ParcelData.LocalID, clean.ParcelData.OtherCleanTime);
                break;
            case UserReportPacket report:
                World.Log($"abuse report from {Client.Self.Name} about {report.ReportData.AbuserID}: {Utils.BytesToString(report.ReportData.Summary)}");
                break;
        }
    }
}

/// <summary>What the project sends to log in.</summary>
public class LoginParams
{
    public GridClient Client;
    public string URI = "";
    public int Timeout = 60 * 1000;
    public string MethodName = "login_to_simulator";
    public string FirstName = "";
    public string LastName = "";
    public string Password = "";
    public string Start = "last";
    public string Channel = "";
    public string Version = "";
    public string Platform = "";
    public string MAC = "";
    public string ViewerDigest = "";
    public string ID0 = "";
    public List<string> Options = new() { "inventory-root", "inventory-skeleton", "buddy-list", "login-flags", "global-textures" };
    public bool AgreeToTos;
    public bool ReadCritical;
    public string Author = "";
    public string Token = "";
    public string MfaHash = "";

    public LoginParams(GridClient client, string firstName, string lastName, string password, string channel, string version)
    {
        Client = client;
        URI = client.Settings.Connection.LoginServer;
        FirstName = firstName; LastName = lastName; Password = password; Channel = channel; Version = version;
    }
}

/// <summary>The grid's answer to a login.</summary>
public class LoginResponseData
{
    public bool Success { get; set; }
    public string Reason { get; set; } = "";
    public string Message { get; set; } = "";
    public string MfaHash { get; set; } = "";
    public UUID AgentID { get; set; }
    public UUID SessionID { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public UUID InventoryRoot { get; set; }
    public Dictionary<UUID, UUID> Gestures { get; set; } = new();
}

/// <summary>A region the avatar is connected to.</summary>
public class Simulator
{
    public GridClient Client;
    public UUID ID;
    public string Name = "";
    public ulong Handle;
    public SimAccess Access;
    public RegionFlags Flags;
    public bool AgentMovementComplete;
    public bool IsEstateManager;
    public string ProductName = "";
    public UUID SimOwner;
    public uint SizeX = 256;
    public uint SizeY = 256;
    public Caps? Caps;
    public bool Connected;

    public Simulator(GridClient client) => Client = client;

    public override string ToString() => Name;
}

/// <summary>A region's capabilities: the URLs of the services it offers.</summary>
public class Caps
{
    public delegate void EventQueueCallback(string capsKey, Interfaces.IMessage message, Simulator simulator);

    internal readonly Simulator Simulator;
    internal readonly Dictionary<string, Uri> Served = new();
    public Caps(Simulator simulator) => Simulator = simulator;

    /// <summary>The URL of a capability, or null where the region does not offer it.</summary>
    public Uri? CapabilityURI(string capability) => Served.TryGetValue(capability, out var u) ? u : null;
}

public class LoginProgressEventArgs(LoginStatus login, string message, string failReason) : EventArgs
{
    public LoginStatus Status { get; } = login;
    public string Message { get; } = message;
    public string FailReason { get; } = failReason;
}

public class DisconnectedEventArgs(NetworkManager.DisconnectType reason, string message) : EventArgs
{
    public NetworkManager.DisconnectType Reason { get; } = reason;
    public string Message { get; } = message;
}

public class SimChangedEventArgs(Simulator? previousSimulator) : EventArgs
{
    public Simulator? PreviousSimulator { get; } = previousSimulator;
}

public class SimDisconnectedEventArgs(Simulator simulator, NetworkManager.DisconnectType reason) : EventArgs
{
    public Simulator Simulator { get; } = simulator;
    public NetworkManager.DisconnectType Reason { get; } = reason;
}

public class PacketReceivedEventArgs(Packet packet, Simulator simulator) : EventArgs
{
    public Packet Packet { get; } = packet;
    public Simulator Simulator { get; } = simulator;
}
