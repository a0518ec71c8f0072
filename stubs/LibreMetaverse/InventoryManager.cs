// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using LibreMetaverse.StructuredData;

namespace LibreMetaverse;

/// <summary>The avatar's inventory and the contents of objects.</summary>
public partial class InventoryManager
{
    private readonly GridClient Client;
    public InventoryManager(GridClient client) => Client = client;

    /// <summary>The folders and items fetched so far; null before login.</summary>
    public Inventory? Store { get; internal set; }

    /// <summary>
    /// A folder's contents from the world's inventory of the owner: its folders and items, as
    /// asked; the store learns them, and the folder's version.
    /// </summary>
    public Task<List<InventoryBase>> RequestFolderContentsAsync(UUID folder, UUID owner, bool fetchFolders, bool fetchItems,
        InventorySortOrder order, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var world = World.Current;
        var list = new List<InventoryBase>();
        lock (world.Gate)
        {
            if (world.Resident(owner)?.Inventory is not { } root) return Task.FromResult(list);
            var found = root.AllFolders().FirstOrDefault(f => f.Folder.Id == folder);
            if (found.Folder is not { } f) return Task.FromResult(list);
            Remember(f, found.Parent, owner);
            if (fetchFolders) list.AddRange(f.Folders.Select(x => (InventoryBase)ToFolder(x, f.Id, owner)));
            if (fetchItems)
            {
                var items = f.Items.Select(i => ToItem(i, f.Id, owner));
                list.AddRange(order.HasFlag(InventorySortOrder.ByDate) ? items.OrderByDescending(i => i.CreationDate) : items.OrderBy(i => i.Name));
            }
        }
        if (Store is { } store) foreach (var node in list) store[node.UUID] = node;
        return Task.FromResult(list);
    }

    /// <summary>Tell the store of a world folder (and its version).</summary>
    internal void Remember(WFolder? folder, WFolder? parent, UUID? owner = null)
    {
        if (folder is null || Store is not { } store) return;
        store[folder.Id] = ToFolder(folder, parent?.Id ?? UUID.Zero, owner ?? store.Owner);
    }

    internal static InventoryFolder ToFolder(WFolder f, UUID parent, UUID owner) => new(f.Id)
    {
        Name = f.Name, ParentUUID = parent, OwnerID = owner, PreferredType = f.FolderType, Version = f.Version,
        DescendentCount = f.Folders.Count + f.Items.Count,
    };

    internal static InventoryItem ToItem(WItem i, UUID parent, UUID owner) => new(i.InventoryType, i.Id)
    {
        Name = i.Name, Description = i.Desc, ParentUUID = parent, OwnerID = owner, AssetUUID = i.AssetId,
        AssetType = i.AssetType, CreatorID = i.Creator, LastOwnerID = i.Creator, Flags = i.Flags,
        Permissions = new Permissions(i.Perms[0], i.Perms[3], i.Perms[2], i.Perms[4], i.Perms[1]),
        CreationDate = DateTimeOffset.FromUnixTimeSeconds(i.Created).UtcDateTime,
        SaleType = SaleType.Not,
    };

    /// <summary>Delete items (or links) from the world's inventory of this avatar.</summary>
    public Task RemoveItemsAsync(IEnumerable<UUID> items, CancellationToken cancellationToken = default)
    {
        var world = World.Current;
        if (Client.Network.Me?.Inventory is not { } root) return Task.CompletedTask;
        var ids = items.ToHashSet();
        lock (world.Gate)
            foreach (var (f, _) in root.AllFolders())
                if (f.Items.RemoveAll(i => ids.Contains(i.Id)) > 0) f.Version++;
        if (Store is { } store) lock (store.Nodes) foreach (var id in ids) store.Nodes.Remove(id);
        return Task.CompletedTask;
    }

    /// <summary>Offer an item to someone; it reaches them as an inventory offer.</summary>
    public void GiveItem(UUID itemID, string itemName, AssetType assetType, UUID recipient, bool doEffect)
    {
        WItem? item;
        lock (World.Current.Gate) item = Client.Network.Me?.Inventory?.AllItems().FirstOrDefault(i => i.Id == itemID);
        if (item != null) Offers.Give(Client, recipient, item, null);
    }

    /// <summary>Offer a folder with what it holds.</summary>
    public Task GiveFolderAsync(UUID folderID, string folderName, UUID recipient, bool doEffect,
        CancellationToken cancellationToken = default)
    {
        WFolder? folder;
        lock (World.Current.Gate) folder = Client.Network.Me?.Inventory?.Find(folderID);
        if (folder != null) Offers.Give(Client, recipient, null, folder);
        return Task.CompletedTask;
    }

    /// <summary>The object of the avatar's region with this local id, or null.</summary>
    WObject? ObjectAt(uint local)
    {
        if (Client.Network.Region is not { } region) return null;
        lock (World.Current.Gate) return region.Objects.FirstOrDefault(o => o.LocalId == local);
    }

    /// <summary>An object's contents, from the world.</summary>
    public Task<List<InventoryBase>> GetTaskInventoryAsync(UUID objectID, uint objectLocalID, Simulator? simulator = null,
        CancellationToken cancellationToken = default)
    {
        var list = new List<InventoryBase>();
        if (ObjectAt(objectLocalID) is { } o && o.Id == objectID)
            lock (World.Current.Gate)
                list.AddRange(o.Contents.Select(i => ToItem(i, o.Id, o.Owner)));
        return Task.FromResult(list);
    }

    /// <summary>Copy an item out of an object into a folder of this avatar (its type's folder when none is named).</summary>
    public void MoveTaskInventory(uint objectLocalID, UUID taskItemID, UUID inventoryFolderID, Simulator simulator)
    {
        if (ObjectAt(objectLocalID) is not { } o) return;
        WItem? item;
        lock (World.Current.Gate) item = o.Contents.FirstOrDefault(i => i.Id == taskItemID) is { } inside
            ? o.Owner == Client.Self.AgentID ? inside.Copy() : inside.ForNextOwner() : null;
        if (item != null) Offers.Store(Client, item, null, inventoryFolderID);
    }

    public void RemoveTaskInventory(uint objectLocalID, UUID taskItemID, Simulator simulator)
    {
        if (ObjectAt(objectLocalID) is not { } o) return;
        lock (World.Current.Gate) o.Contents.RemoveAll(i => i.Id == taskItemID);
    }

    /// <summary>Drop an item of this avatar's inventory into an object (or update it there).</summary>
    public UUID UpdateTaskInventory(uint objectLocalID, InventoryItem item, Simulator? simulator = null, bool reuseTransaction = false)
    {
        var transaction = UUID.Random();
        if (ObjectAt(objectLocalID) is not { } o) return transaction;
        // Only the owner drops into an object, unless it takes drops from anyone.
        if (o.Owner != Client.Self.AgentID && ((PrimFlags)o.Flags & PrimFlags.AllowInventoryDrop) == 0)
        {
            Client.Self.Alert($"Can't put {item.Name} into {o.Name}: it isn't yours.");
            return transaction;
        }
        lock (World.Current.Gate)
        {
            var mine = Client.Network.Me?.Inventory?.AllItems().FirstOrDefault(i => i.Id == item.UUID);
            var copy = mine?.Copy() ?? new WItem
            {
                Id = UUID.Random(), Name = item.Name, Desc = item.Description, Type = item.AssetType.ToString(), AssetId = item.AssetUUID,
                Creator = item.CreatorID, Created = new DateTimeOffset(DateTime.SpecifyKind(item.CreationDate, DateTimeKind.Utc)).ToUnixTimeSeconds(),
            };
            o.Contents.RemoveAll(i => i.Name == copy.Name);
            o.Contents.Add(copy);
        }
        World.Log($"item {item.Name} dropped into {o.Name} ({o.Id}) by {Client.Self.Name}");
        return transaction;
    }

    public UUID CopyScriptToTask(uint objectLocalID, InventoryItem item, bool enableScript, Simulator? simulator = null)
    {
        var transaction = UpdateTaskInventory(objectLocalID, item, simulator);
        if (enableScript && ObjectAt(objectLocalID) is { } o)
            lock (World.Current.Gate) foreach (var i in o.Contents.Where(i => i.Name == item.Name)) i.Running = true;
        return transaction;
    }

    public void RequestSetScriptRunning(UUID objectID, UUID scriptID, bool running)
    {
        if (Client.Network.Region is not { } region) return;
        lock (World.Current.Gate)
            if (region.Objects.FirstOrDefault(o => o.Id == objectID)?.Contents.FirstOrDefault(i => i.Id == scriptID) is { } script)
                script.Running = running;
        World.Log($"script {scriptID} in {objectID} set {(running ? "running" : "not running")} by {Client.Self.Name}");
    }
}

/// <summary>The inventory the library has seen, by id.</summary>
public class Inventory
{
    internal readonly Dictionary<UUID, InventoryBase> Nodes = new();
    public UUID Owner { get; }
    private readonly UUID _root;
    public Inventory(UUID owner, UUID root)
    {
        Owner = owner;
        _root = root;
    }

    /// <summary>The top folder of the avatar's inventory.</summary>
    public InventoryFolder RootFolder => TryGetValue(_root, out var f) && f is InventoryFolder folder ? folder : new InventoryFolder(_root) { OwnerID = Owner };

    /// <summary>The shared library's top folder; the stand-in grid has no library.</summary>
    public InventoryFolder? LibraryFolder => null;

    /// <summary>The folders and items the store knows inside a folder.</summary>
    public List<InventoryBase> GetContents(UUID folder)
    {
        lock (Nodes) return Nodes.Values.Where(n => n.ParentUUID == folder && n.UUID != folder).ToList();
    }

    public bool TryGetValue(UUID uuid, out InventoryBase? item)
    {
        lock (Nodes) return Nodes.TryGetValue(uuid, out item);
    }

    public bool Contains(UUID uuid)
    {
        lock (Nodes) return Nodes.ContainsKey(uuid);
    }

    public InventoryBase this[UUID uuid]
    {
        get { lock (Nodes) return Nodes[uuid]; }
        set { lock (Nodes) Nodes[uuid] = value; }
    }
}

/// <summary>A folder or an item of an inventory.</summary>
public abstract class InventoryBase
{
    public UUID UUID { get; set; }
    public UUID ParentUUID { get; set; }
    public string Name { get; set; } = "";
    public UUID OwnerID { get; set; }

    protected InventoryBase(UUID itemID) => UUID = itemID;

    public override string ToString() => Name;
}

public class InventoryFolder : InventoryBase
{
    public FolderType PreferredType { get; set; } = FolderType.None;
    public int Version { get; set; } = -1;
    public int DescendentCount { get; set; } = -1;

    public InventoryFolder(UUID itemID) : base(itemID) { }
}

public class InventoryItem : InventoryBase
{
    public UUID AssetUUID { get; set; }
    public Permissions Permissions { get; set; }
    public AssetType AssetType { get; set; }
    public InventoryType InventoryType { get; set; }
    public UUID CreatorID { get; set; }
    public string Description { get; set; } = "";
    public UUID GroupID { get; set; }
    public bool GroupOwned { get; set; }
    public int SalePrice { get; set; }
    public SaleType SaleType { get; set; }
    public uint Flags { get; set; }
    public DateTime CreationDate { get; set; }
    public UUID LastOwnerID { get; set; }

    public InventoryItem(UUID itemID) : base(itemID) { }

    public InventoryItem(InventoryType type, UUID itemID) : base(itemID) => InventoryType = type;
}

/// <summary>The grid's inventory service (AIS) over HTTP.</summary>
public class InventoryAISClient
{
    private readonly GridClient Client;
    public InventoryAISClient(GridClient client) => Client = client;

    /// <summary>Change an item of the avatar's inventory: its name, description and permissions masks, as the patch holds them.</summary>
    public Task<bool> UpdateItemAsync(UUID itemId, OSD query, CancellationToken cancellationToken = default)
    {
        if (query is not OSDMap patch) return Task.FromResult(false);
        lock (World.Current.Gate)
        {
            if (Client.Network.Me?.Inventory is not { } root || root.AllItems().FirstOrDefault(i => i.Id == itemId) is not { } item)
                return Task.FromResult(false);
            if (patch.ContainsKey("name")) item.Name = patch["name"].AsString();
            if (patch.ContainsKey("desc")) item.Desc = patch["desc"].AsString();
            if (patch.TryGetValue("permissions", out var p) && p is OSDMap perms)
            {
                // Only what the owner may give away changes: the group, everyone and next owner masks, within the base.
                item.Perms[2] = perms["group_mask"].AsUInteger() & item.Perms[0];
                item.Perms[3] = perms["everyone_mask"].AsUInteger() & item.Perms[0];
                item.Perms[4] = perms["next_owner_mask"].AsUInteger() & item.Perms[0];
            }
            if (root.Holding(itemId) is { } f) f.Version++;
        }
        if (Client.Inventory.Store is { } store && store.TryGetValue(itemId, out var known) && known is InventoryItem ii)
        {
            if (patch.ContainsKey("name")) ii.Name = patch["name"].AsString();
            if (patch.ContainsKey("desc")) ii.Description = patch["desc"].AsString();
        }
        return Task.FromResult(true);
    }
}
