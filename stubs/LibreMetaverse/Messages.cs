// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Net;

namespace LibreMetaverse.Interfaces
{
    /// <summary>A message that comes over the event queue.</summary>
    public interface IMessage { }
}

namespace LibreMetaverse.Messages.Linden
{
    /// <summary>Folders and items the grid has put into the inventory.</summary>
    public class BulkUpdateInventoryMessage : Interfaces.IMessage
    {
        public class FolderDataInfo { public UUID FolderID; public UUID ParentID; }
        public class ItemDataInfo { public UUID ItemID; public UUID FolderID; }

        public FolderDataInfo[] FolderData = [];
        public ItemDataInfo[] ItemData = [];
    }

    /// <summary>Neighbouring regions the viewer may connect to.</summary>
    public class EnableSimulatorMessage : Interfaces.IMessage
    {
        public class SimulatorInfoBlock
        {
            public ulong RegionHandle;
            public IPAddress IP = IPAddress.Loopback;
            public int Port;
            public uint RegionSizeX;
            public uint RegionSizeY;
        }

        public SimulatorInfoBlock[] Simulators = [];
    }
}
