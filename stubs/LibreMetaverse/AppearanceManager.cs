// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>What the avatar wears: attachments.</summary>
public partial class AppearanceManager
{
    private readonly GridClient Client;
    public AppearanceManager(GridClient client) => Client = client;

    public void Attach(UUID itemID, UUID ownerID, string name, string description, Permissions perms, uint itemFlags,
        AttachmentPoint attachPoint, bool replace = true) { }

    public void Detach(UUID itemID) { }
}
