// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>The five permission masks of an item or object.</summary>
public struct Permissions
{
    public PermissionMask BaseMask;
    public PermissionMask EveryoneMask;
    public PermissionMask GroupMask;
    public PermissionMask NextOwnerMask;
    public PermissionMask OwnerMask;

    public Permissions(uint baseMask, uint everyoneMask, uint groupMask, uint nextOwnerMask, uint ownerMask)
    {
        BaseMask = (PermissionMask)baseMask;
        EveryoneMask = (PermissionMask)everyoneMask;
        GroupMask = (PermissionMask)groupMask;
        NextOwnerMask = (PermissionMask)nextOwnerMask;
        OwnerMask = (PermissionMask)ownerMask;
    }
}

/// <summary>A named value an object carries, such as the inventory item an attachment was worn from ("AttachItemID").</summary>
public struct NameValue
{
    public string Name;
    public object? Value;
}

/// <summary>The web page one face of an object shows.</summary>
public class MediaEntry
{
    public string CurrentURL = "";
    public string HomeURL = "";
}
