// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LibreMetaverse;

/// <summary>
/// The stand-in grid's world, in memory, shared by every GridClient in the process: read once
/// from the world file (FENRALIN_STANDIN_WORLD, else standin-world.json beside this dll), then
/// changed by what the clients do.
/// </summary>
internal sealed class World
{
    private static readonly Lazy<World> _current = new(Load);
    public static World Current => _current.Value;

    /// <summary>Every world change and every read of more than one entry holds this.</summary>
    public readonly object Gate = new();

    public List<WResident> Residents { get; set; } = new();
    public List<WGroup> Groups { get; set; } = new();
    public List<WRegion> Regions { get; set; } = new();
    /// <summary>The kinds of abuse a report may name, by the grid's number for each.</summary>
    public Dictionary<int, string> AbuseCategories { get; set; } = new();

    /// <summary>The logged-in clients, by avatar id.</summary>
    public readonly Dictionary<UUID, GridClient> Online = new();
    /// <summary>IMs kept for avatars that were offline, handed over at their next login.</summary>
    public readonly Dictionary<UUID, List<InstantMessage>> OfflineIMs = new();
    /// <summary>Assets by id: the items' assets, and those uploaded since.</summary>
    public readonly Dictionary<UUID, (AssetType Type, byte[] Data)> Assets = new();
    private uint _nextLocal = 1000;

    /// <summary>Two ids combined bit by bit, as the grid makes a 1:1 IM session id from the two avatars.</summary>
    public static UUID Xor(UUID a, UUID b)
    {
        var x = a.GetBytes();
        var y = b.GetBytes();
        for (int i = 0; i < 16; i++) x[i] ^= y[i];
        return new UUID(x, 0);
    }

    static World Load()
    {
        var path = Environment.GetEnvironmentVariable("FENRALIN_STANDIN_WORLD");
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(Path.GetDirectoryName(typeof(World).Assembly.Location) ?? AppContext.BaseDirectory, "standin-world.json");
        var world = File.Exists(path)
            ? JsonSerializer.Deserialize<World>(File.ReadAllText(path), new JsonSerializerOptions
                { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, Converters = { new UUIDJson() } }) ?? new World()
            : new World();
        world.Prepare();
        return world;
    }

    /// <summary>Give every object a local id and collect the items' assets.</summary>
    void Prepare()
    {
        foreach (var r in Regions)
            foreach (var o in r.Objects)
            {
                o.LocalId = _nextLocal++;
                foreach (var c in o.Contents) AddAsset(c);
            }
        foreach (var a in Residents) if (a.Inventory is { } root) foreach (var i in root.AllItems()) AddAsset(i);
        foreach (var g in Groups) foreach (var n in g.Notices) if (n.Attachment is { } i) AddAsset(i);
    }

    void AddAsset(WItem i)
    {
        // The asset's id follows from the item's, so each start of the same world gives the same ids (a viewer's cache stays good).
        if (i.AssetId == UUID.Zero && (i.Text != null || i.Data != null)) i.AssetId = new UUID(System.Security.Cryptography.MD5.HashData(i.Id.GetBytes()), 0);
        if (i.Text != null) Assets[i.AssetId] = (i.AssetType, Encoding.UTF8.GetBytes(i.Text));
        else if (i.Data != null) Assets[i.AssetId] = (i.AssetType, Convert.FromBase64String(i.Data));
    }

    public uint NextLocalId() { lock (Gate) return _nextLocal++; }

    public WResident? Resident(UUID id) => Residents.FirstOrDefault(r => r.Id == id);
    public WResident? Resident(string first, string last) => Residents.FirstOrDefault(r =>
        r.First.Equals(first, StringComparison.OrdinalIgnoreCase) && r.Last.Equals(last, StringComparison.OrdinalIgnoreCase));
    public WGroup? Group(UUID id) => Groups.FirstOrDefault(g => g.Id == id);
    public WRegion? Region(string name) => Regions.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    public WRegion? Region(ulong handle) => Regions.FirstOrDefault(r => r.Handle == handle);
    public WRegion? Region(UUID id) => Regions.FirstOrDefault(r => r.Id == id);

    /// <summary>The login hash the grid compares: "$1$" and the hex MD5 of the password; a hash is taken as it is.</summary>
    public static string Hash(string password) => password.StartsWith("$1$")
        ? password
        : "$1$" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();

    /// <summary>The clients logged in to a region, the given one left out.</summary>
    public List<GridClient> InRegion(WRegion region, GridClient? except = null)
    {
        lock (Gate) return Online.Values.Where(c => c != except && c.Network.Region == region).ToList();
    }

    public GridClient? OnlineClient(UUID id)
    {
        lock (Gate) return Online.TryGetValue(id, out var c) ? c : null;
    }

    /// <summary>Appends one line to FENRALIN_STANDIN_LOG, for requests only the grid would see.</summary>
    public static void Log(string line)
    {
        var path = Environment.GetEnvironmentVariable("FENRALIN_STANDIN_LOG");
        if (string.IsNullOrEmpty(path)) return;
        lock (_current) File.AppendAllText(path, $"{DateTime.UtcNow:O} {line}{Environment.NewLine}");
    }

    /// <summary>
    /// Raise an event of a client the way a grid does: after the state change, on a thread-pool
    /// thread, one at a time and in the order they were raised, as a connection delivers them.
    /// </summary>
    public static void Raise(GridClient client, Action raise)
    {
        var line = client.EventLine;
        lock (line.Waiting)
        {
            line.Waiting.Enqueue(raise);
            if (line.Running) return;
            line.Running = true;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            while (true)
            {
                Action next;
                lock (line.Waiting)
                {
                    if (line.Waiting.Count == 0) { line.Running = false; return; }
                    next = line.Waiting.Dequeue();
                }
                try { next(); } catch (Exception) { }
            }
        });
    }
}

internal sealed class WResident
{
    public UUID Id { get; set; }
    public string First { get; set; } = "";
    public string Last { get; set; } = "Resident";
    public string DisplayName { get; set; } = "";
    /// <summary>Empty: this resident never logs in.</summary>
    public string Password { get; set; } = "";
    public int Balance { get; set; }
    public WLocation? Home { get; set; }
    public WLocation? Start { get; set; }
    public string About { get; set; } = "";
    public string FirstLife { get; set; } = "";
    /// <summary>When the account was made, as profiles show it (M/D/YYYY).</summary>
    public string Born { get; set; } = "";
    public UUID Partner { get; set; }
    public UUID Image { get; set; }
    public UUID FirstLifeImage { get; set; }
    public bool InSearch { get; set; } = true;
    public uint WantTo { get; set; }
    public string WantToText { get; set; } = "";
    public uint Skills { get; set; }
    public string SkillsText { get; set; } = "";
    public string Languages { get; set; } = "";
    public List<WPick> Picks { get; set; } = new();
    public List<WFriend> Friends { get; set; } = new();
    public List<WMembership> Groups { get; set; } = new();
    public List<WMute> Mutes { get; set; } = new();
    public WFolder? Inventory { get; set; }
    public string Name => First + " " + Last;
}

internal sealed class WLocation
{
    public string Region { get; set; } = "";
    public float[] Pos { get; set; } = [128, 128, 25];
    public Vector3 Position => new(Pos[0], Pos[1], Pos[2]);
}

internal sealed class WPick
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Region { get; set; } = "";
    public float[] Pos { get; set; } = [128, 128, 25];
    public bool TopPick { get; set; }
    public UUID Snapshot { get; set; }
}

internal sealed class WFriend
{
    public UUID Id { get; set; }
    /// <summary>Rights this resident gives the friend (FriendRights bits).</summary>
    public int Gives { get; set; } = 1;
}

internal sealed class WMembership
{
    public UUID Id { get; set; }
    public UUID Role { get; set; }
    public bool AcceptNotices { get; set; } = true;
    public bool ListInProfile { get; set; } = true;
}

internal sealed class WMute
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "Resident";
}

internal sealed class WFolder
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "None";
    public int Version { get; set; } = 1;
    public List<WFolder> Folders { get; set; } = new();
    public List<WItem> Items { get; set; } = new();
    /// <summary>The folder's type: a folder type's name (Root, Trash …) or an asset type's (Notecard, Texture …), whose numbers are the same.</summary>
    public FolderType FolderType => Enum.TryParse<FolderType>(Type, true, out var t) ? t
        : Enum.TryParse<AssetType>(Type, true, out var a) ? (FolderType)(sbyte)a : FolderType.None;

    public IEnumerable<WItem> AllItems() => Items.Concat(Folders.SelectMany(f => f.AllItems()));
    public IEnumerable<(WFolder Folder, WFolder? Parent)> AllFolders(WFolder? parent = null)
        => new[] { (this, parent) }.Concat(Folders.SelectMany(f => f.AllFolders(this)));

    public WFolder? Find(UUID id) => AllFolders().FirstOrDefault(f => f.Folder.Id == id).Folder;

    /// <summary>The folder holding an item, or null.</summary>
    public WFolder? Holding(UUID item) => AllFolders().FirstOrDefault(f => f.Folder.Items.Any(i => i.Id == item)).Folder;

    /// <summary>The folder holding a folder, or null.</summary>
    public WFolder? ParentOf(UUID folder) => AllFolders().FirstOrDefault(f => f.Folder.Id == folder).Parent;

    /// <summary>Where something of this asset type lands: the folder of that type, else the top folder.</summary>
    public WFolder DefaultFor(AssetType type) => Folders.FirstOrDefault(f => f.FolderType == (FolderType)(sbyte)type) ?? this;

    /// <summary>A copy with new ids throughout.</summary>
    public WFolder Copy() => new()
    {
        Id = UUID.Random(), Name = Name, Type = "None", Folders = Folders.Select(f => f.Copy()).ToList(),
        Items = Items.Select(i => i.Copy()).ToList(),
    };
}

internal sealed class WItem
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    /// <summary>The asset type's name (Notecard, LSLText, Texture, Landmark, Clothing, Object …).</summary>
    public string Type { get; set; } = "Notecard";
    public UUID AssetId { get; set; }
    public UUID Creator { get; set; }
    /// <summary>Unix seconds.</summary>
    public long Created { get; set; }
    public uint Flags { get; set; }
    public uint[] Perms { get; set; } = [0x7fffffff, 0x7fffffff, 0, 0, 0x7fffffff];   // base, owner, group, everyone, next owner
    /// <summary>The asset as text (notecards, scripts, landmarks).</summary>
    public string? Text { get; set; }
    /// <summary>The asset as base64 (textures: JPEG2000).</summary>
    public string? Data { get; set; }
    public bool Running { get; set; }
    /// <summary>An object item's look and answer to a touch while worn (a HUD): its faces' texture asset, and the touch.</summary>
    public UUID Texture { get; set; }
    public WTouch? Touch { get; set; }

    /// <summary>The inventory type's name where the asset type doesn't tell it (links take their target's).</summary>
    public string? InvType { get; set; }

    public AssetType AssetType => Enum.TryParse<AssetType>(Type, true, out var t) ? t : AssetType.Unknown;
    public InventoryType InventoryType => InvType != null && Enum.TryParse<InventoryType>(InvType, true, out var it) ? it : AssetType switch
    {
        AssetType.Notecard => InventoryType.Notecard, AssetType.LSLText => InventoryType.LSL,
        AssetType.Texture => InventoryType.Texture, AssetType.Landmark => InventoryType.Landmark,
        AssetType.Clothing or AssetType.Bodypart => InventoryType.Wearable, AssetType.Object => InventoryType.Object,
        AssetType.Sound => InventoryType.Sound, AssetType.Animation => InventoryType.Animation,
        AssetType.Gesture => InventoryType.Gesture, AssetType.CallingCard => InventoryType.CallingCard,
        _ => InventoryType.Notecard,
    };

    /// <summary>A copy with a new id.</summary>
    public WItem Copy()
    {
        var c = (WItem)MemberwiseClone();
        c.Id = UUID.Random();
        c.Perms = (uint[])Perms.Clone();
        return c;
    }

    /// <summary>The copy a new owner gets: the next-owner permissions become theirs.</summary>
    public WItem ForNextOwner()
    {
        var c = Copy();
        c.Perms = [Perms[0] & Perms[4], Perms[4], 0, Perms[3] & Perms[4], Perms[4]];
        return c;
    }

    /// <summary>Whether the owner may copy it (or gives the original away).</summary>
    public bool CanCopy => (Perms[1] & (uint)PermissionMask.Copy) != 0;
}

internal sealed class WGroup
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Charter { get; set; } = "";
    public bool OpenEnrollment { get; set; }
    public int Fee { get; set; }
    public UUID Founder { get; set; }
    public List<WRole> Roles { get; set; } = new();
    public List<WNotice> Notices { get; set; } = new();
}

internal sealed class WRole
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public ulong Powers { get; set; }
    public bool Owner { get; set; }
    public List<UUID> Members { get; set; } = new();
}

internal sealed class WNotice
{
    public UUID Id { get; set; }
    public UUID From { get; set; }
    public string Subject { get; set; } = "";
    public string Message { get; set; } = "";
    public long Time { get; set; }
    public WItem? Attachment { get; set; }
}

internal sealed class WRegion
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Grid position, in regions.</summary>
    public uint X { get; set; }
    public uint Y { get; set; }
    public string Access { get; set; } = "PG";
    public UUID Owner { get; set; }
    public string Estate { get; set; } = "";
    /// <summary>The covenant: the asset id of a notecard item of the world, or zero for none.</summary>
    public UUID Covenant { get; set; }
    public List<WParcel> Parcels { get; set; } = new();
    public List<WObject> Objects { get; set; } = new();
    public ulong Handle => Utils.UIntsToLong(X * 256, Y * 256);
    public SimAccess SimAccess => Enum.TryParse<SimAccess>(Access, true, out var a) ? a : SimAccess.PG;

    public WParcel? ParcelAt(Vector3 p) => Parcels.FirstOrDefault(x => p.X >= x.Min[0] && p.X < x.Max[0] && p.Y >= x.Min[1] && p.Y < x.Max[1])
                                           ?? Parcels.FirstOrDefault();
}

internal sealed class WParcel
{
    public int LocalId { get; set; }
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public UUID Owner { get; set; }
    public UUID Group { get; set; }
    public bool GroupOwned { get; set; }
    public uint Flags { get; set; }
    public string Music { get; set; } = "";
    public string Media { get; set; } = "";
    public float[] Min { get; set; } = [0, 0];
    public float[] Max { get; set; } = [256, 256];
    public float Dwell { get; set; }
    /// <summary>Minutes before others' objects are sent back; zero for never.</summary>
    public int CleanTime { get; set; }
    public List<UUID> Access { get; set; } = new();
    public List<UUID> Ban { get; set; } = new();
    public int Area => (int)((Max[0] - Min[0]) * (Max[1] - Min[1]));
}

internal sealed class WObject
{
    public UUID Id { get; set; }
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public UUID Owner { get; set; }
    public UUID Creator { get; set; }
    public float[] Pos { get; set; } = [128, 128, 25];
    public uint Flags { get; set; }
    public string SaleType { get; set; } = "Not";
    public int SalePrice { get; set; }
    public int PayPrice { get; set; } = -2;
    public int[] PayButtons { get; set; } = [-2, -2, -2, -2];
    public string ClickAction { get; set; } = "Touch";
    public string Text { get; set; } = "";
    public List<WItem> Contents { get; set; } = new();
    public WTouch? Touch { get; set; }
    public uint LocalId;
    public Vector3 Position => new(Pos[0], Pos[1], Pos[2]);
}

/// <summary>What an object's script does when touched: one of a chat line, a dialog, a permission request or a URL offer.</summary>
internal sealed class WTouch
{
    public string? Say { get; set; }
    public string? Dialog { get; set; }
    public List<string> Buttons { get; set; } = new();
    public int Channel { get; set; } = -1;
    public int Permissions { get; set; }
    public string? Url { get; set; }
    /// <summary>A line said to the object's owner alone (llOwnerSay), the way RLV commands come.</summary>
    public string? OwnerSay { get; set; }
}

/// <summary>UUIDs in the world file are plain strings.</summary>
internal sealed class UUIDJson : System.Text.Json.Serialization.JsonConverter<UUID>
{
    public override UUID Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => UUID.TryParse(reader.GetString(), out var id) ? id : UUID.Zero;

    public override void Write(Utf8JsonWriter writer, UUID value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
}

/// <summary>A client's events waiting to be raised, in order.</summary>
internal sealed class EventLine
{
    public readonly Queue<Action> Waiting = new();
    public bool Running;
}
