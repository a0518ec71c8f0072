// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Text;

namespace LibreMetaverse;

/// <summary>Making, copying, uploading and linking items; taking objects into inventory.</summary>
public partial class InventoryManager
{
    public delegate void InventoryUploadedAssetCallback(bool success, string status, UUID itemID, UUID assetID);
    public delegate void ItemCreatedCallback(bool success, InventoryItem? item);
    public delegate void ItemCopiedCallback(InventoryBase? newItem);
    public delegate void ScriptUpdatedCallback(bool uploadSuccess, string uploadStatus, bool compileSuccess,
        List<string> compileMessages, UUID itemID, UUID assetID);

    WFolder? Root => Client.Network.Me?.Inventory;

    /// <summary>Tell this avatar's session an item changed in a folder, as the grid's update packet does.</summary>
    void Updated(UUID item, UUID folder)
        => Client.Network.Deliver(new Packets.UpdateCreateInventoryItemPacket
        {
            InventoryData = [new Packets.UpdateCreateInventoryItemPacket.InventoryDataBlock { ItemID = item, FolderID = folder }],
        });

    /// <summary>Store a new asset for an item of this avatar's inventory; the item points at it.</summary>
    (bool, string, UUID) Upload(byte[] data, UUID itemID)
    {
        var world = World.Current;
        lock (world.Gate)
        {
            if (Root is not { } root || root.AllItems().FirstOrDefault(i => i.Id == itemID) is not { } item)
                return (false, "The item is not in your inventory.", UUID.Zero);
            var asset = UUID.Random();
            world.Assets[asset] = (item.AssetType, data);
            item.AssetId = asset;
            item.Text = item.AssetType is AssetType.Notecard or AssetType.LSLText ? Encoding.UTF8.GetString(data) : null;
            item.Data = item.Text is null ? Convert.ToBase64String(data) : null;
            if (root.Holding(itemID) is { } f) f.Version++;
            if (Store is { } store && store.TryGetValue(itemID, out var known) && known is InventoryItem ii) ii.AssetUUID = asset;
            return (true, "", asset);
        }
    }

    public void RequestUploadNotecardAsset(byte[] data, UUID notecardID, InventoryUploadedAssetCallback callback)
    {
        var (ok, status, asset) = Upload(data, notecardID);
        World.Raise(Client, () => callback(ok, status, notecardID, asset));
    }

    public void RequestUploadGestureAsset(byte[] data, UUID gestureID, InventoryUploadedAssetCallback callback)
    {
        var (ok, status, asset) = Upload(data, gestureID);
        World.Raise(Client, () => callback(ok, status, gestureID, asset));
    }

    /// <summary>Save a script's text; the stand-in's compiler only checks that the braces pair up.</summary>
    public void RequestUpdateScriptAgentInventory(byte[] data, UUID itemID, bool mono, ScriptUpdatedCallback callback)
    {
        var (ok, status, asset) = Upload(data, itemID);
        var errors = Compile(Encoding.UTF8.GetString(data));
        World.Raise(Client, () => callback(ok, status, ok && errors.Count == 0, errors, itemID, asset));
    }

    /// <summary>The first brace that doesn't pair, as the grid words compile errors: "(line, column) : ERROR : what".</summary>
    static List<string> Compile(string text)
    {
        int depth = 0, line = 0, col = 0;
        foreach (var c in text)
        {
            if (c == '{') depth++;
            else if (c == '}' && --depth < 0) return [$"({line}, {col}) : ERROR : Syntax error"];
            if (c == '\n') { line++; col = 0; } else col++;
        }
        return depth > 0 ? [$"({line}, {col}) : ERROR : Syntax error: missing }}"] : [];
    }

    /// <summary>A new item in a folder of this avatar (its type's folder when the folder is unknown).</summary>
    public void RequestCreateItem(UUID parentFolder, string name, string description, AssetType type, UUID assetTransactionID,
        InventoryType invType, PermissionMask nextOwnerMask, ItemCreatedCallback callback)
    {
        var world = World.Current;
        InventoryItem? made = null;
        lock (world.Gate)
            if (Root is { } root)
            {
                var folder = root.Find(parentFolder) ?? root.DefaultFor(type);
                var item = new WItem
                {
                    Id = UUID.Random(), Name = name, Desc = description, Type = type.ToString(), Creator = Client.Self.AgentID,
                    Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Perms = [0x7fffffff, 0x7fffffff, 0, 0, (uint)nextOwnerMask],
                    Text = type is AssetType.Notecard or AssetType.LSLText ? "" : type == AssetType.Landmark ? LandmarkHere() : null,
                };
                if (item.Text != null) { item.AssetId = UUID.Random(); world.Assets[item.AssetId] = (type, System.Text.Encoding.UTF8.GetBytes(item.Text)); }
                folder.Items.Add(item);
                folder.Version++;
                made = ToItem(item, folder.Id, Client.Self.AgentID);
            }
        if (made != null && Store is { } store) store[made.UUID] = made;
        World.Raise(Client, () => callback(made != null, made));
        if (made != null) Updated(made.UUID, made.ParentUUID);
    }

    /// <summary>A new landmark's asset: where the avatar stands, as the grid writes it.</summary>
    string? LandmarkHere() => Client.Network.Region is { } r
        ? FormattableString.Invariant($"Landmark version 2\nregion_id {r.Id}\nlocal_pos {Client.Self.SimPosition.X} {Client.Self.SimPosition.Y} {Client.Self.SimPosition.Z}\nregion_handle {r.Handle}\n")
        : null;

    /// <summary>Copy an item of this avatar's inventory into a folder, under a new name.</summary>
    public void RequestCopyItem(UUID item, UUID newParent, string newName, ItemCopiedCallback callback)
    {
        var world = World.Current;
        InventoryItem? made = null;
        lock (world.Gate)
            if (Root is { } root && root.AllItems().FirstOrDefault(i => i.Id == item) is { } from)
            {
                var folder = root.Find(newParent) ?? root.Holding(item)!;
                var copy = from.Copy();
                copy.Name = newName.Length > 0 ? newName : from.Name;
                folder.Items.Add(copy);
                folder.Version++;
                made = ToItem(copy, folder.Id, Client.Self.AgentID);
            }
        if (made != null && Store is { } store) store[made.UUID] = made;
        World.Raise(Client, () => callback(made));
        if (made != null) Updated(made.UUID, made.ParentUUID);
    }

    /// <summary>
    /// Copy an item embedded in a notecard into a folder. A notecard names what it embeds by
    /// lines "item_id ID" under its inventory section; the item must be one the world knows.
    /// </summary>
    public void RequestCopyItemFromNotecard(UUID objectID, UUID notecardID, UUID folderID, UUID itemID, ItemCopiedCallback callback)
    {
        var world = World.Current;
        InventoryItem? made = null;
        lock (world.Gate)
            if (Root is { } root && root.AllItems().FirstOrDefault(i => i.Id == notecardID) is { Text: { } text }
                && text.Contains(itemID.ToString(), StringComparison.OrdinalIgnoreCase)
                && world.Residents.Select(r => r.Inventory).OfType<WFolder>().SelectMany(f => f.AllItems())
                    .Concat(world.Regions.SelectMany(r => r.Objects).SelectMany(o => o.Contents)).FirstOrDefault(i => i.Id == itemID) is { } embedded)
            {
                var folder = root.Find(folderID) ?? root.DefaultFor(embedded.AssetType);
                var copy = embedded.ForNextOwner();
                folder.Items.Add(copy);
                folder.Version++;
                made = ToItem(copy, folder.Id, Client.Self.AgentID);
            }
        World.Raise(Client, () => callback(made));
        if (made != null) Updated(made.UUID, made.ParentUUID);
    }

    /// <summary>A link to an item or folder, in a folder of this avatar.</summary>
    public Task CreateLinkAsync(UUID folderID, InventoryBase baseItem, CancellationToken cancellationToken = default)
    {
        var world = World.Current;
        UUID id = UUID.Zero;
        lock (world.Gate)
            if (Root?.Find(folderID) is { } folder)
            {
                var link = new WItem
                {
                    Id = UUID.Random(), Name = baseItem.Name, Type = baseItem is InventoryFolder ? "LinkFolder" : "Link",
                    AssetId = baseItem.UUID, Creator = Client.Self.AgentID, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    Desc = (baseItem as InventoryItem)?.Description ?? "",
                    InvType = ((baseItem as InventoryItem)?.InventoryType ?? InventoryType.Category).ToString(),
                };
                folder.Items.Add(link);
                folder.Version++;
                id = link.Id;
                if (Store is { } store) store[id] = ToItem(link, folderID, Client.Self.AgentID);
            }
        if (id != UUID.Zero) Updated(id, folderID);
        return Task.CompletedTask;
    }

    /// <summary>Take (or copy, delete, return) an object of the region into inventory.</summary>
    public void RequestDeRezToInventory(uint objectLocalID, DeRezDestination destType, UUID destFolder, UUID transactionID)
    {
        var world = World.Current;
        if (Client.Network.Region is not { } region || Root is null) return;
        WObject? o;
        lock (world.Gate) o = region.Objects.FirstOrDefault(x => x.LocalId == objectLocalID);
        if (o is null) return;
        var mine = o.Owner == Client.Self.AgentID || region.ParcelAt(o.Position)?.Owner == Client.Self.AgentID;
        if (!mine)
        {
            Client.Self.Alert($"You can't take {o.Name}: it isn't yours.");
            return;
        }
        World.Log($"derez ({destType}) by {Client.Self.Name} of {o.Name} ({o.Id})");
        var item = new WItem
        {
            Name = o.Name, Desc = o.Desc, Type = "Object", Creator = o.Creator, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        var copyOnly = destType.ToString().Contains("Copy", StringComparison.OrdinalIgnoreCase);
        var delete = destType.ToString().Contains("Trash", StringComparison.OrdinalIgnoreCase)
                     || destType.ToString().Contains("Delete", StringComparison.OrdinalIgnoreCase);
        if (delete) destFolder = Root.AllFolders().FirstOrDefault(f => f.Folder.FolderType == FolderType.Trash).Folder?.Id ?? destFolder;
        // A return goes to the owner's lost and found, one's own objects too.
        if (destType == DeRezDestination.ReturnToOwner)
            destFolder = Root.AllFolders().FirstOrDefault(f => f.Folder.FolderType == FolderType.LostAndFound).Folder?.Id ?? destFolder;
        if (o.Owner != Client.Self.AgentID && !copyOnly)
        {
            // A return goes to the owner's lost and found.
            if (world.OnlineClient(o.Owner) is { } owner) Offers.Store(owner, item, null,
                owner.Network.Me?.Inventory?.AllFolders().FirstOrDefault(f => f.Folder.FolderType == FolderType.LostAndFound).Folder?.Id ?? UUID.Zero);
            else lock (world.Gate) world.Resident(o.Owner)?.Inventory?.Folders.FirstOrDefault(f => f.FolderType == FolderType.LostAndFound)?.Items.Add(item);
        }
        else Offers.Store(Client, item, null, destFolder);
        if (copyOnly) return;
        lock (world.Gate) region.Objects.Remove(o);
        ObjectManager.Killed(region, o.LocalId);
    }
}

public partial class InventoryManager
{
    /// <summary>Rename (and re-type) a folder of this avatar, under a parent.</summary>
    public void UpdateFolderProperties(UUID folderID, UUID parentID, string name, FolderType type)
    {
        lock (World.Current.Gate)
            if (Root?.Find(folderID) is { } f)
            {
                f.Name = name;
                if (type != FolderType.None) f.Type = type.ToString();
                f.Version++;
                if (parentID != UUID.Zero && Root.ParentOf(folderID) is { } from && from.Id != parentID && Root.Find(parentID) is { } to)
                {
                    from.Folders.Remove(f);
                    to.Folders.Add(f);
                }
            }
        if (Store is { } store && store.TryGetValue(folderID, out var known) && known is not null) known.Name = name;
    }

    /// <summary>Move a folder under another; a folder can't go into itself or below it.</summary>
    public void MoveFolder(UUID folderID, UUID newParentID)
    {
        lock (World.Current.Gate)
        {
            if (Root is not { } root || root.Find(folderID) is not { } f || root.ParentOf(folderID) is not { } from
                || f.Find(newParentID) is not null || root.Find(newParentID) is not { } to) return;
            from.Folders.Remove(f);
            to.Folders.Add(f);
            from.Version++;
            to.Version++;
        }
        if (Store is { } store && store.TryGetValue(folderID, out var known) && known is not null) known.ParentUUID = newParentID;
    }

    /// <summary>Move an item into another folder, optionally renaming it.</summary>
    public void MoveItem(UUID itemID, UUID folderID, string? newName = null)
    {
        lock (World.Current.Gate)
        {
            if (Root is not { } root || root.Holding(itemID) is not { } from || root.Find(folderID) is not { } to) return;
            var item = from.Items.First(i => i.Id == itemID);
            from.Items.Remove(item);
            to.Items.Add(item);
            if (newName != null) item.Name = newName;
            from.Version++;
            to.Version++;
        }
        if (Store is { } store && store.TryGetValue(itemID, out var known) && known is not null)
        {
            known.ParentUUID = folderID;
            if (newName != null) known.Name = newName;
        }
    }

    /// <summary>A link to an item or folder, with the made link handed to the callback.</summary>
    public void CreateLink(UUID folderID, UUID itemID, string name, string description, AssetType assetType, InventoryType invType,
        UUID transactionID, ItemCreatedCallback callback)
    {
        InventoryItem? made = null;
        lock (World.Current.Gate)
            if (Root?.Find(folderID) is { } folder)
            {
                var link = new WItem
                {
                    Id = UUID.Random(), Name = name, Desc = description, Type = assetType.ToString(), AssetId = itemID,
                    Creator = Client.Self.AgentID, Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), InvType = invType.ToString(),
                };
                folder.Items.Add(link);
                folder.Version++;
                made = ToItem(link, folderID, Client.Self.AgentID);
            }
        if (made != null && Store is { } store) store[made.UUID] = made;
        World.Raise(Client, () => callback(made != null, made));
    }
}

public partial class InventoryManager
{
    /// <summary>A new folder, with the id the viewer chose, under a parent of this avatar.</summary>
    internal void CreateFolder(UUID id, UUID parent, string name, FolderType type)
    {
        lock (World.Current.Gate)
        {
            if (Root is not { } root || root.Find(id) is not null || root.Find(parent) is not { } under) return;
            under.Folders.Add(new WFolder { Id = id, Name = name, Type = type.ToString() });
            under.Version++;
        }
        if (Store is { } store) store[id] = new InventoryFolder(id) { Name = name, ParentUUID = parent, OwnerID = Client.Self.AgentID, PreferredType = type, Version = 1 };
    }
}
