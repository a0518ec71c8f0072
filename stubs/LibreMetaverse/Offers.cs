// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using LibreMetaverse.Packets;

namespace LibreMetaverse;

/// <summary>
/// Offers that go as IMs and wait for an answer: inventory, group invitations. The grid keeps
/// each by its session id until the receiver answers.
/// </summary>
internal static class Offers
{
    /// <summary>An offer waiting: the copy the receiver would get, and for a no-copy item the original that leaves the giver.</summary>
    sealed record Pending(UUID From, UUID To, WItem? Item, WFolder? Folder, UUID Group, UUID Role, UUID Original = default);

    static readonly Dictionary<UUID, Pending> Waiting = new();

    /// <summary>Offer an item or a folder: the copy the receiver would get, under the id it will have, waits for the answer.</summary>
    public static void Give(GridClient from, UUID to, WItem? item, WFolder? folder)
    {
        var session = UUID.Random();
        var copy = item?.ForNextOwner();
        var folderCopy = folder?.Copy();
        lock (World.Current.Gate)
            Waiting[session] = new(from.Self.AgentID, to, copy, folderCopy, UUID.Zero, UUID.Zero, item is { CanCopy: false } ? item.Id : UUID.Zero);
        var type = item?.AssetType ?? AssetType.Folder;
        var bucket = new byte[17];
        bucket[0] = (byte)(sbyte)type;
        (copy?.Id ?? folderCopy!.Id).ToBytes(bucket, 1);
        from.Self.InstantMessage(from.Self.Name, to, item?.Name ?? folder!.Name, session, InstantMessageDialog.InventoryOffered,
            InstantMessageOnline.Offline, from.Self.SimPosition, UUID.Zero, bucket);
    }

    /// <summary>Invite someone to a group, into a role: the invitation comes from the group.</summary>
    public static void Invite(GridClient from, UUID to, WGroup group, UUID role)
    {
        var session = UUID.Random();
        lock (World.Current.Gate) Waiting[session] = new(from.Self.AgentID, to, null, null, group.Id, role);
        var bucket = new byte[20];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bucket, group.Fee);
        role.ToBytes(bucket, 4);
        AgentManager.Deliver(new InstantMessage
        {
            FromAgentID = group.Id, FromAgentName = group.Name, ToAgentID = to, IMSessionID = session, GroupIM = true,
            Dialog = InstantMessageDialog.GroupInvitation, Timestamp = DateTime.UtcNow, Offline = InstantMessageOnline.Online,
            Message = $"{from.Self.Name} has invited you to join {group.Name}." + (group.Fee > 0 ? $" Joining costs L${group.Fee}." : ""),
            BinaryBucket = bucket,
        });
    }

    /// <summary>True when the IM was an answer the grid acted on and goes no further.</summary>
    public static bool Answer(GridClient client, InstantMessage im)
    {
        var world = World.Current;
        switch (im.Dialog)
        {
            case InstantMessageDialog.InventoryAccepted or InstantMessageDialog.InventoryDeclined:
            {
                if (Take(im.IMSessionID, client) is not { } p) return false;
                if (im.Dialog == InstantMessageDialog.InventoryAccepted)
                {
                    Store(client, p.Item, p.Folder, Folder(im.BinaryBucket));
                    // A no-copy item leaves the giver.
                    if (p.Original != UUID.Zero) Remove(p.From, p.Original);
                }
                // A declined no-copy item stays the giver's: its viewer, which let it go, is told where it is.
                else if (p.Original != UUID.Zero) Returned(p.From, p.Original);
                return false;   // the giver hears the answer too
            }
            case InstantMessageDialog.GroupInvitationAccept or InstantMessageDialog.GroupInvitationDecline:
            {
                if (Take(im.IMSessionID, client) is not { } p) return true;
                if (im.Dialog == InstantMessageDialog.GroupInvitationAccept) client.Groups.Join(p.Group, p.Role);
                return true;
            }
            case InstantMessageDialog.GroupNoticeInventoryAccepted:
            {
                WItem? item;
                lock (world.Gate) item = world.Groups.SelectMany(g => g.Notices).FirstOrDefault(n => n.Id == im.IMSessionID)?.Attachment;
                if (item != null) Store(client, item.ForNextOwner(), null, Folder(im.BinaryBucket));
                return true;
            }
            case InstantMessageDialog.GroupNoticeInventoryDeclined or InstantMessageDialog.TaskInventoryAccepted
                or InstantMessageDialog.TaskInventoryDeclined:
                return true;
        }
        return false;
    }

    /// <summary>Take an item out of a resident's inventory.</summary>
    static void Remove(UUID owner, UUID item)
    {
        var world = World.Current;
        lock (world.Gate)
            if (world.Resident(owner)?.Inventory?.Holding(item) is { } f)
            {
                f.Items.RemoveAll(i => i.Id == item);
                f.Version++;
            }
    }

    /// <summary>Tell the giver's viewer, when it's online, which folder holds an item it gave and got back.</summary>
    static void Returned(UUID owner, UUID item)
    {
        var world = World.Current;
        WFolder? holder;
        lock (world.Gate) holder = world.Resident(owner)?.Inventory?.Holding(item);
        if (holder != null) world.OnlineClient(owner)?.Network.Deliver(new BulkUpdateInventoryPacket
        {
            FolderData = [], ItemData = [new BulkUpdateInventoryPacket.ItemDataBlock { ItemID = item, FolderID = holder.Id }],
        });
    }

    static Pending? Take(UUID session, GridClient client)
    {
        lock (World.Current.Gate)
            return Waiting.Remove(session, out var p) && p.To == client.Self.AgentID ? p : null;
    }

    static UUID Folder(byte[] bucket) => bucket is { Length: >= 16 } ? new UUID(bucket, 0) : UUID.Zero;

    /// <summary>Put a copy into the receiver's inventory (the folder asked for, else its type's folder) and tell it.</summary>
    public static void Store(GridClient client, WItem? item, WFolder? folder, UUID into)
    {
        var world = World.Current;
        if (client.Network.Me?.Inventory is not { } root) return;
        UUID parent;
        lock (world.Gate)
        {
            var target = into != UUID.Zero && root.Find(into) is { } f ? f : root.DefaultFor(item?.AssetType ?? AssetType.Folder);
            if (item != null)
            {
                if (item.Id == UUID.Zero) item.Id = UUID.Random();
                target.Items.Add(item);
            }
            if (folder != null) target.Folders.Add(folder);
            target.Version++;
            parent = target.Id;
        }
        client.Network.Deliver(new BulkUpdateInventoryPacket
        {
            FolderData = folder is null ? [] : [new BulkUpdateInventoryPacket.FolderDataBlock { FolderID = folder.Id, ParentID = parent }],
            ItemData = item is null ? [] : [new BulkUpdateInventoryPacket.ItemDataBlock { ItemID = item.Id, FolderID = parent }],
        });
    }
}
