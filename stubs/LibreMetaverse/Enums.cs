// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
// The numbers are the grid protocol's own, as they go over the wire.
namespace LibreMetaverse;

[Flags]
public enum AccessList : uint { Access = 1, Ban = 2 }

/// <summary>
/// Only part of the library's asset types are named here; the library also names others, such as
/// LSLBytecode at 11. Casting such a number still gives an AssetType, but its ToString is then the
/// bare number.
/// </summary>
public enum AssetType : sbyte
{
    Unknown = -1, Texture = 0, Sound = 1, CallingCard = 2, Landmark = 3, Clothing = 5, Object = 6, Notecard = 7,
    Folder = 8, LSLText = 10, Bodypart = 13, Animation = 20, Gesture = 21, Link = 24, LinkFolder = 25, Mesh = 49,
    Settings = 56, Material = 57,
}

public enum InventoryType : sbyte
{
    Unknown = -1, Texture = 0, Sound = 1, CallingCard = 2, Landmark = 3, Object = 6, Notecard = 7, Category = 8, RootCategory = 9,
    LSL = 10, Attachment = 17, Wearable = 18, Animation = 19, Gesture = 20, Mesh = 22, Settings = 25, Material = 26,
}

/// <summary>Where an object taken from the world goes.</summary>
public enum DeRezDestination : byte { AgentInventoryCopy = 1, AgentInventoryTake = 4, TrashFolder = 6, ReturnToOwner = 9 }

public enum FolderType : sbyte
{
    None = -1, Texture = 0, Sound = 1, CallingCard = 2, Landmark = 3, Clothing = 5, Object = 6, Notecard = 7, Root = 8, LSLText = 10,
    BodyPart = 13, Trash = 14, Snapshot = 15, LostAndFound = 16, Animation = 20, Gesture = 21, Favorites = 23,
    CurrentOutfit = 46, Outfit = 47, MyOutfits = 48, Inbox = 50, Outbox = 51, MarketplaceListings = 53, MarketplaceStock = 54,
}

[Flags]
public enum InventorySortOrder { ByName = 0, ByDate = 1 }

public enum AttachmentPoint : byte { Default = 0, RightHand = 6 }

public enum ChatAudibleLevel : sbyte { Not = -1, Barely = 0, Fully = 1 }

public enum ChatSourceType : byte { System = 0, Agent = 1, Object = 2 }

public enum ChatType : byte { Whisper = 0, Normal = 1, Shout = 2, StartTyping = 4, StopTyping = 5, Debug = 6, OwnerSay = 8 }

public enum ClickAction : byte { Touch = 0, Sit = 1, Buy = 2, Pay = 3, PlayMedia = 5, OpenMedia = 6 }

[Flags]
public enum FriendRights { None = 0, CanSeeOnline = 1, CanSeeOnMap = 2, CanModifyObjects = 4 }

/// <summary>What a group role lets its members do; every bit has its name, so a group's powers can be listed by name.</summary>
[Flags]
public enum GroupPowers : ulong
{
    None = 0,
    Invite = 1UL << 1, Eject = 1UL << 2, ChangeOptions = 1UL << 3,
    CreateRole = 1UL << 4, DeleteRole = 1UL << 5, RoleProperties = 1UL << 6, AssignMemberLimited = 1UL << 7,
    AssignMember = 1UL << 8, RemoveMember = 1UL << 9, ChangeActions = 1UL << 10,
    ChangeIdentity = 1UL << 11,
    LandDeed = 1UL << 12, LandRelease = 1UL << 13, LandSetSale = 1UL << 14, LandDivideJoin = 1UL << 15,
    JoinChat = 1UL << 16,
    FindPlaces = 1UL << 17, LandChangeIdentity = 1UL << 18, SetLandingPoint = 1UL << 19,
    ChangeMedia = 1UL << 20, LandEdit = 1UL << 21, LandOptions = 1UL << 22,
    AllowEditLand = 1UL << 23, AllowFly = 1UL << 24, AllowRez = 1UL << 25, AllowLandmark = 1UL << 26,
    AllowVoiceChat = 1UL << 27, AllowSetHome = 1UL << 28,
    LandManageAllowed = 1UL << 29, LandManageBanned = 1UL << 30, LandManagePasses = 1UL << 31, LandEjectAndFreeze = 1UL << 32,
    ReturnGroupSet = 1UL << 33, ReturnNonGroup = 1UL << 34, LandGardening = 1UL << 35,
    DeedObject = 1UL << 36, ModerateChat = 1UL << 37, ObjectManipulate = 1UL << 38, ObjectSetForSale = 1UL << 39,
    Accountable = 1UL << 40,
    SendNotices = 1UL << 42, ReceiveNotices = 1UL << 43, StartProposal = 1UL << 44, VoteOnProposal = 1UL << 45,
    /// <summary>
    /// The library also names bits that this stub leaves out, such as MemberVisible at bit 47. A
    /// value holding such a bit still converts, but as a flags enum its ToString then shows the
    /// whole number instead of the names.
    /// </summary>
    ReturnGroupOwned = 1UL << 48,
}

public enum InstantMessageDialog : byte
{
    MessageFromAgent = 0, GroupInvitation = 3, InventoryOffered = 4, InventoryAccepted = 5, InventoryDeclined = 6,
    TaskInventoryOffered = 9, TaskInventoryAccepted = 10, TaskInventoryDeclined = 11, SessionSend = 17,
    MessageFromObject = 19, BusyAutoResponse = 20, RequestTeleport = 22, RequestLure = 26, GotoUrl = 28,
    GroupNotice = 32, GroupNoticeInventoryAccepted = 33, GroupNoticeInventoryDeclined = 34, GroupInvitationAccept = 35,
    GroupInvitationDecline = 36, GroupNoticeRequested = 37, FriendshipOffered = 38, StartTyping = 41, StopTyping = 42,
}

public enum InstantMessageOnline : byte { Online = 0, Offline = 1 }

public enum LandingType : byte { None = 0, LandingPoint = 1, Direct = 2 }

public enum LoginStatus { Failed = -1, None = 0, ConnectingToLogin = 1, ReadingResponse = 2, ConnectingToSim = 3, Redirecting = 4, Success = 5 }

public enum MoneyTransactionType
{
    None = 0,
    GroupCreate = 1002, GroupJoin = 1004, UploadCharge = 1101, ClassifiedCharge = 1103,
    ParcelDirFee = 2003, ClassifiedRenew = 2005,
    ObjectSale = 5000, Gift = 5001, LandSale = 5002, InventorySale = 5004, RefundPurchase = 5005, LandPassSale = 5006,
    PayObject = 5008, ObjectPays = 5009,
    GroupLiability = 6003, GroupDividend = 6004, GroupMembershipDues = 6005,
    LindenAdjustment = 9000, LindenGrant = 9001, LindenPenalty = 9002,
    StipendBasic = 10000, StipendDeveloper = 10001, StipendAlways = 10002, StipendDaily = 10003, StipendRating = 10004,
    StipendDelta = 10005,
}

public enum MuteType { ByName = 0, Resident = 1, Object = 2, Group = 3 }

[Flags]
public enum ObjectReturnType : uint { None = 0, Owner = 2, Group = 4, Other = 8, List = 16 }

public enum PCode : byte { None = 0, Prim = 9, Avatar = 47, Grass = 95, NewTree = 111, Tree = 255 }

public enum ParcelCategory : sbyte
{
    None = 0, Linden = 1, Adult = 2, Arts = 3, Business = 4, Educational = 5, Gaming = 6, Hangout = 7, Newcomer = 8,
    Park = 9, Residential = 10, Shopping = 11, Stage = 12, Other = 13, Rental = 14,
}

[Flags]
public enum ParcelFlags : uint
{
    None = 0,
    AllowFly = 1 << 0, AllowOtherScripts = 1 << 1, ForSale = 1 << 2, AllowLandmark = 1 << 3, AllowTerraform = 1 << 4,
    AllowDamage = 1 << 5, CreateObjects = 1 << 6, UseAccessGroup = 1 << 8, UseAccessList = 1 << 9,
    UseBanList = 1 << 10, UsePassList = 1 << 11, ShowDirectory = 1 << 12, AllowDeedToGroup = 1 << 13, SoundLocal = 1 << 15,
    SellParcelObjects = 1 << 16, AllowPublish = 1 << 17, MaturePublish = 1 << 18, RestrictPushObject = 1 << 21,
    DenyAnonymous = 1 << 22, AllowGroupScripts = 1 << 25, CreateGroupObjects = 1 << 26, AllowAPrimitiveEntry = 1 << 27,
    AllowGroupObjectEntry = 1 << 28, AllowVoiceChat = 1 << 29, UseEstateVoiceChan = 1 << 30, DenyAgeUnverified = 1u << 31,
}

public enum ParcelStatus : sbyte { None = -1, Leased = 0, LeasePending = 1, Abandoned = 2 }

[Flags]
public enum PermissionMask : uint { None = 0, Transfer = 1 << 13, Modify = 1 << 14, Copy = 1 << 15, Move = 1 << 19, All = 0x7FFFFFFF }

[Flags]
public enum PrimFlags : uint
{
    None = 0, ObjectModify = 0x4, ObjectCopy = 0x8, ObjectYouOwner = 0x20, Scripted = 0x40, Touch = 0x80, Money = 0x200,
    AllowInventoryDrop = 0x10000, ObjectTransfer = 0x20000, ObjectOwnerModify = 0x10000000,
}

[Flags]
public enum RegionFlags : ulong
{
    None = 0, AllowDamage = 1 << 0, BlockLandResell = 1 << 7, AllowParcelChanges = 1 << 26, BlockParcelSearch = 1 << 29,
}

public enum SaleType : byte { Not = 0, Original = 1, Copy = 2, Contents = 3 }

[Flags]
public enum ScriptPermission
{
    None = 0, Debit = 1 << 1, TakeControls = 1 << 2, RemapControls = 1 << 3, TriggerAnimation = 1 << 4, Attach = 1 << 5,
    ReleaseOwnership = 1 << 6, ChangeLinks = 1 << 7, ChangeJoints = 1 << 8, ChangePermissions = 1 << 9,
    TrackCamera = 1 << 10, ControlCamera = 1 << 11, Teleport = 1 << 12,
}

public enum SimAccess : byte { Unknown = 0, PG = 13, Mature = 21, Adult = 42 }

public enum TeleportStatus { None = 0, Start = 1, Progress = 2, Failed = 3, Finished = 4, Cancelled = 5 }
