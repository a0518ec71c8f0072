// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse.Packets;

/// <summary>
/// In this stub the values are just these names, numbered from zero in the order listed.
/// LibreMetaverse's PacketType covers every message of the protocol with its own numbering, so a
/// cast to a number gives a different result.
/// </summary>
public enum PacketType
{
    BulkUpdateInventory,
    CreateInventoryFolder,
    GenericMessage,
    ImprovedInstantMessage,
    LargeGenericMessage,
    ObjectUpdateCached,
    ParcelAccessListReply,
    ParcelAccessListUpdate,
    ParcelSetOtherCleanTime,
    RetrieveInstantMessages,
    UpdateCreateInventoryItem,
    UserReport,
}

/// <summary>A message of the grid's UDP protocol, as plain data in its blocks.</summary>
public abstract class Packet
{
    /// <summary>
    /// Only the type is kept in this stub. LibreMetaverse packets also carry a header and can be
    /// built from bytes and written back to bytes.
    /// </summary>
    public abstract PacketType Type { get; }
}

/// <summary>
/// This stub has fewer blocks and fields than LibreMetaverse. Its version also carries an AgentData
/// block, each folder's type and name, and each item's owner, permissions, name and other details.
/// </summary>
public sealed class BulkUpdateInventoryPacket : Packet
{
    public sealed class FolderDataBlock { public UUID FolderID; public UUID ParentID; }
    public sealed class ItemDataBlock { public UUID ItemID; public UUID FolderID; }

    public override PacketType Type => PacketType.BulkUpdateInventory;
    public FolderDataBlock[] FolderData = [];
    public ItemDataBlock[] ItemData = [];
}

public sealed class CreateInventoryFolderPacket : Packet
{
    public sealed class AgentDataBlock { public UUID AgentID; public UUID SessionID; }
    public sealed class FolderDataBlock { public UUID FolderID; public UUID ParentID; public sbyte Type; public byte[] Name = Utils.EmptyBytes; }

    public override PacketType Type => PacketType.CreateInventoryFolder;
    public AgentDataBlock AgentData = new();
    public FolderDataBlock FolderData = new();
}

public sealed class GenericMessagePacket : Packet
{
    public sealed class MethodDataBlock { public byte[] Method = Utils.EmptyBytes; }
    public sealed class ParamListBlock { public byte[] Parameter = Utils.EmptyBytes; }

    public override PacketType Type => PacketType.GenericMessage;
    public MethodDataBlock MethodData = new();
    public ParamListBlock[] ParamList = [];
}

public sealed class LargeGenericMessagePacket : Packet
{
    public sealed class MethodDataBlock { public byte[] Method = Utils.EmptyBytes; }
    public sealed class ParamListBlock { public byte[] Parameter = Utils.EmptyBytes; }

    public override PacketType Type => PacketType.LargeGenericMessage;
    public MethodDataBlock MethodData = new();
    public ParamListBlock[] ParamList = [];
}

public sealed class ImprovedInstantMessagePacket : Packet
{
    public sealed class AgentDataBlock { public UUID AgentID; public UUID SessionID; }

    public sealed class MessageBlockBlock
    {
        public bool FromGroup;
        public UUID ToAgentID;
        public uint ParentEstateID;
        public UUID RegionID;
        public Vector3 Position;
        public byte Offline;
        public byte Dialog;
        public UUID ID;
        public uint Timestamp;
        public byte[] FromAgentName = Utils.EmptyBytes;
        public byte[] Message = Utils.EmptyBytes;
        public byte[] BinaryBucket = Utils.EmptyBytes;
    }


    public override PacketType Type => PacketType.ImprovedInstantMessage;
    public AgentDataBlock AgentData = new();
    public MessageBlockBlock MessageBlock = new();
}

public sealed class ObjectUpdateCachedPacket : Packet
{
    public sealed class ObjectDataBlock { public uint ID; public uint CRC; public uint UpdateFlags; }

    public override PacketType Type => PacketType.ObjectUpdateCached;
    public ObjectDataBlock[] ObjectData = [];
}

public sealed class ParcelAccessListReplyPacket : Packet
{
    public sealed class DataBlock { public uint Flags; public int LocalID; }
    public sealed class ListBlock { public UUID ID; public int Time; public uint Flags; }

    public override PacketType Type => PacketType.ParcelAccessListReply;
    public DataBlock Data = new();
    public ListBlock[] List = [];
}

public sealed class ParcelAccessListUpdatePacket : Packet
{
    public sealed class AgentDataBlock { public UUID AgentID; public UUID SessionID; }
    public sealed class DataBlock { public uint Flags; public int LocalID; public UUID TransactionID; public int SequenceID; public int Sections; }
    public sealed class ListBlock { public UUID ID; public int Time; public uint Flags; }

    public override PacketType Type => PacketType.ParcelAccessListUpdate;
    public AgentDataBlock AgentData = new();
    public DataBlock Data = new();
    public ListBlock[] List = [];
}

public sealed class ParcelSetOtherCleanTimePacket : Packet
{
    public sealed class AgentDataBlock { public UUID AgentID; public UUID SessionID; }
    public sealed class ParcelDataBlock { public int LocalID; public int OtherCleanTime; }

    public override PacketType Type => PacketType.ParcelSetOtherCleanTime;
    public AgentDataBlock AgentData = new();
    public ParcelDataBlock ParcelData = new();
}

public sealed class RetrieveInstantMessagesPacket : Packet
{
    public sealed class AgentDataBlock { public UUID AgentID; public UUID SessionID; }


    public override PacketType Type => PacketType.RetrieveInstantMessages;
    public AgentDataBlock AgentData = new();
}

public sealed class UpdateCreateInventoryItemPacket : Packet
{
    public sealed class InventoryDataBlock { public UUID ItemID; public UUID FolderID; }

    public override PacketType Type => PacketType.UpdateCreateInventoryItem;
    public InventoryDataBlock[] InventoryData = [];
}

public sealed class UserReportPacket : Packet
{
    public sealed class AgentDataBlock { public UUID AgentID; public UUID SessionID; }

    public sealed class ReportDataBlock
    {
        public byte ReportType;
        public byte Category;
        public Vector3 Position;
        public byte CheckFlags;
        public UUID ScreenshotID;
        public UUID ObjectID;
        public UUID AbuserID;
        public UUID AbuseRegionID;
        public byte[] AbuseRegionName = Utils.EmptyBytes;
        public byte[] Summary = Utils.EmptyBytes;
        public byte[] Details = Utils.EmptyBytes;
        public byte[] VersionString = Utils.EmptyBytes;
    }


    public override PacketType Type => PacketType.UserReport;
    public AgentDataBlock AgentData = new();
    public ReportDataBlock ReportData = new();
}
