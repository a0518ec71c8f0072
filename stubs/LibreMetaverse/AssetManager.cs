// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using LibreMetaverse.Assets;

namespace LibreMetaverse;

/// <summary>Asset downloads, from the world's assets.</summary>
public partial class AssetManager
{
    private readonly GridClient Client;
    public AssetManager(GridClient client) => Client = client;

    /// <summary>An asset by its id; null when the world has none of that id and type.</summary>
    public Task<Asset?> RequestAssetAsync(UUID assetID, AssetType type, bool priority, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (World.Current.Gate)
            return Task.FromResult<Asset?>(World.Current.Assets.TryGetValue(assetID, out var a) && (a.Type == type || type == AssetType.Unknown)
                ? new Asset(assetID, a.Data) : null);
    }

    /// <summary>
    /// An item's asset: the item must be in the owner's inventory (or, with a task id, inside that
    /// object of the avatar's region) and point at the asset; null otherwise.
    /// </summary>
    public Task<Asset?> RequestInventoryAssetAsync(UUID assetID, UUID itemID, UUID taskID, UUID ownerID, AssetType type,
        bool priority, UUID transferID, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var world = World.Current;
        lock (world.Gate)
        {
            var items = taskID != UUID.Zero
                ? Client.Network.Region?.Objects.FirstOrDefault(o => o.Id == taskID)?.Contents ?? []
                : world.Resident(ownerID)?.Inventory?.AllItems() ?? [];
            var found = items.Any(i => i.Id == itemID && i.AssetId == assetID) && world.Assets.TryGetValue(assetID, out var a) ? a.Data : null;
            return Task.FromResult<Asset?>(found is null ? null : new Asset(assetID, found));
        }
    }
}
