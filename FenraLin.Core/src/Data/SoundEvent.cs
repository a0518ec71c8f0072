using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenraLin.Data;

/// <summary>
/// FenraLin's sound cues (Preferences → Sync → Sounds), tiered per
/// event rather than forced into a master on/off: a missed message or an
/// abandoned teleport costs the user real time, a render blip or a
/// friend's sign-in costs nothing and is customarily silent in a viewer, so
/// each cue is individually switchable in Preferences → Account.
/// </summary>
public enum SoundEvent
{
    /// <summary>A new conversation — someone opened a line to us.</summary>
    ImNew,
    /// <summary>An instant message on an established line.</summary>
    ImMessage,
    /// <summary>A conference (ad-hoc multi-party) invitation or reply — audible but never modal.</summary>
    Conference,
    /// <summary>Our own name said in local chat.</summary>
    Mention,
    /// <summary>A group line (not our own speech).</summary>
    GroupChat,
    /// <summary>Local chat (not our own speech, not a mention one already voiced).</summary>
    LocalChat,
    /// <summary>An object addressed us (llOwnerSay and kin).</summary>
    ObjectMessage,
    /// <summary>A friend signed in.</summary>
    FriendOnline,
    /// <summary>A friend signed out.</summary>
    FriendOffline,
    /// <summary>Someone ended our friendship.</summary>
    FriendshipEnded,
    /// <summary>An avatar entered radar range.</summary>
    RadarArrive,
    /// <summary>An avatar left radar range.</summary>
    RadarLeave,
    /// <summary>Someone offered us a teleport (also raises the negotiation dialog).</summary>
    TeleportOffer,
    /// <summary>Someone asked us for a teleport (also raises the negotiation dialog).</summary>
    TeleportRequest,
    /// <summary>An inventory offer (item or folder, agent or object) also raises the decide dialog.</summary>
    InventoryOffer,
    /// <summary>A friendship request also raises the decide dialog.</summary>
    FriendshipOffer,
    /// <summary>A group invitation also raises the decide dialog.</summary>
    GroupInvite,
    /// <summary>A group notice arrived; off by default (rare on flaky grids but not news).</summary>
    GroupNotice,
    /// <summary>An object offered us a dialog (llDialog) — also raises the script-menu dialog.</summary>
    ScriptMenu,
    /// <summary>An object asked us for permissions (PERMISSION_ATTACH, PERMISSION_TAKE_CONTROLS) — also raises the grant dialog.</summary>
    ScriptPermission,
    /// <summary>Something offered a web page to open — audible only (never an auto-open, N18).</summary>
    WebLink,
    /// <summary>Money arrived (the transaction history already records it, N35).</summary>
    MoneyIn,
    /// <summary>Money left our account, whether sent or paid in-world.</summary>
    MoneyOut,
    /// <summary>A grid message arrived (the notices window already records it).</summary>
    GridAlert,
    /// <summary>The session ended — Second Life's disconnect cue.</summary>
    Disconnected,
    /// <summary>The session came up and the roster opened (sl1 observation, never confirmation, C14).</summary>
    LoggedIn,
    /// <summary>A teleport ended.</summary>
    TeleportArrived,
    /// <summary>A teleport was cancelled or failed.</summary>
    TeleportFailed,
    /// <summary>The agent crossed into another region (named in Preferences → Keys).</summary>
    RegionArrive,
    /// <summary>The agent left a region for another (named in Preferences → Keys).</summary>
    RegionLeave,
}
