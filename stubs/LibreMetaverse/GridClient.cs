// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>One avatar's connection to the grid: the managers the project talks to.</summary>
public class GridClient
{
    public Settings Settings { get; }
    public NetworkManager Network { get; }
    public AgentManager Self { get; }
    public AvatarManager Avatars { get; }
    public InventoryManager Inventory { get; }
    public InventoryAISClient AisClient { get; }
    public GroupManager Groups { get; }
    public FriendsManager Friends { get; }
    public ObjectManager Objects { get; }
    public ParcelManager Parcels { get; }
    public DirectoryManager Directory { get; }
    public GridManager Grid { get; }
    public AssetManager Assets { get; }
    public AppearanceManager Appearance { get; }
    public EstateTools Estate { get; }
    public SoundManager Sound { get; }
    /// <summary>The HTTP client capabilities go through; its handler answers the stand-in's own caps in process.</summary>
    public HttpCapsClient HttpCapsClient { get; set; }
    /// <summary>This client's events, raised one at a time in order.</summary>
    internal readonly EventLine EventLine = new();

    public GridClient()
    {
        Settings = new Settings();
        HttpCapsClient = new HttpCapsClient(new CapsHandler(this));
        Network = new NetworkManager(this);
        Self = new AgentManager(this);
        Avatars = new AvatarManager(this);
        Inventory = new InventoryManager(this);
        AisClient = new InventoryAISClient(this);
        Groups = new GroupManager(this);
        Friends = new FriendsManager(this);
        Objects = new ObjectManager(this);
        Parcels = new ParcelManager(this);
        Directory = new DirectoryManager(this);
        Grid = new GridManager(this);
        Assets = new AssetManager(this);
        Appearance = new AppearanceManager(this);
        Estate = new EstateTools(this);
        Sound = new SoundManager(this);
    }

    public override string ToString() => Self.Name;
}

/// <summary>The library's settings; the stand-in keeps what the project sets.</summary>
public class Settings
{
    /// <summary>How much the library logs, for the whole process.</summary>
    public static Microsoft.Extensions.Logging.LogLevel LogLevel = Microsoft.Extensions.Logging.LogLevel.Warning;
    public static string ResourceDir = "openmetaverse_data";
    public AgentSettings Agent { get; } = new();
    public ConnectionSettings Connection { get; } = new();
    public WorldSettings World { get; } = new();
    public AssetCacheSettings AssetCache { get; } = new();
}

public class AgentSettings
{
    public bool MultipleSims = false;
    public bool SendAppearance = true;
}

public class ConnectionSettings
{
    public string LoginServer = "https://login.agni.lindenlab.com/cgi-bin/login.cgi";
    public bool MfaEnabled = false;
}

public class WorldSettings
{
    public bool AlwaysDecodeObjects = true;
    public bool AlwaysRequestObjects = false;
    public bool TrackAvatars = true;
    public bool TrackObjects = true;
    public bool UseInterpolationTimer = true;
}

public class AssetCacheSettings
{
    public bool Enabled = true;
}
