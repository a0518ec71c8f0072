using System.Text.Json.Nodes;
using FenraLin.Hosting;

namespace FenraLin.Api;

/// <summary>Who may command an avatar through the local API — its name, its token's last four characters, what it may do and its limits.
/// The token itself is kept only as a SHA-256 hash (Hash).</summary>
public sealed class ApiGrant
{
    public string Avatar { get; set; } = "";
    public string TokenHash { get; set; } = "";   // SHA-256 of the token, as hex; the token can't be resolved back from it
    public string TokenEnd { get; set; } = "";    // the last four characters of the full token, for telling grants apart on the page
    public DateTime Created { get; set; }
    public List<string> Allow { get; set; } = ApiPermission.Defaults();
    public bool LoginWhenNeeded { get; set; }
    public int PayEach { get; set; }
    public int PayDay { get; set; }
    public int FloodPerMinute { get; set; } = 6;
    public int FloodLocalPerMinute { get; set; } = 10;

    /// <summary>Whether the grant allows a permission; changing the inventory implies seeing it.</summary>
    public bool Allows(string permission) => Allow.Contains(permission) || permission == ApiPermission.InventoryRead && Allow.Contains(ApiPermission.Inventory);

    /// <summary>Mint a new token: a fresh one, its hash kept and its last four characters too,
    /// this returns the token (once).</summary>
    public string NewToken()
    {
        // 30 random bytes make 40 Base64 characters with no padding. Swapping '+' and '/' keeps
        // the token URL-safe, and the whole token is 43 characters.
        var t = "mc_" + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(30)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        TokenHash = Hash(t);
        // These four characters always come from the random part, never from "mc_".
        TokenEnd = t[^4..];
        Created = DateTime.Now;
        return t;
    }

    /// <summary>Let go of the token: the grant's still there, but nothing resolves until a new token is minted.</summary>
    public void Revoke()
    {
        // An empty hash never matches, because Matches needs 64 characters on both sides.
        TokenHash = "";
        TokenEnd = "";
    }

    /// <summary>
    /// This gives 64 uppercase hex characters. The comparison is byte-wise, so a lowercase hash
    /// never matches.
    /// </summary>
    public static string Hash(string token) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// FixedTimeEquals doesn't stop at the first differing byte, so the comparison time doesn't
    /// depend on how much of the hash agrees.
    /// </summary>
    public bool Matches(string tokenHash) => TokenHash.Length == 64 && tokenHash.Length == 64
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(TokenHash), System.Text.Encoding.ASCII.GetBytes(tokenHash));

    /// <summary>
    /// Allow is copied into a new list, so editing the copy's permissions leaves this grant
    /// unchanged.
    /// </summary>
    public ApiGrant Copy() => new() { Avatar = Avatar, TokenHash = TokenHash, TokenEnd = TokenEnd, Created = Created, Allow = [.. Allow], LoginWhenNeeded = LoginWhenNeeded,
        PayEach = PayEach, PayDay = PayDay, FloodPerMinute = FloodPerMinute, FloodLocalPerMinute = FloodLocalPerMinute };

    /// <summary>The avatar's key, as <see cref="EventLog.Key"/> gives it.</summary>
    public string Key => EventLog.Key(Avatar);
}

/// <summary>The capability words of a grant — what a caller may ask its avatar to do.</summary>
public static class ApiPermission
{
    /// <summary>
    /// Allows compares these strings exactly, so a stored word matches only this spelling.
    /// </summary>
    public const string Login = "login", Read = "read", Chat = "chat", Prompts = "prompts", Move = "move", InventoryRead = "inventory_read",
        Inventory = "inventory", Social = "social", Money = "money", Update = "update", RlvRelease = "rlv_release", Land = "land";

    /// <summary>Every word, its line and what it covers, in this order.</summary>
    public static readonly (string Permission, string Label, string About)[] All =
    [
        (Login, "Log in and out", "log in with the saved login, log out"),
        (Read, "Read", "status, chat and its history, friends, groups (members, roles, notices), people and objects nearby, profiles, places, the block list, prompts"),
        (Chat, "Chat", "local chat, IMs (into the Outbox while logged out), group chats and conferences"),
        (Prompts, "Answer prompts", "inventory and friendship offers, teleport offers, script menus and permission requests, notice attachments"),
        (Move, "Move", "teleport, go home, set home, stand up, face, gestures and animations, touching and sitting on objects"),
        (InventoryRead, "See inventory", "folders and items, finding things, notecard and script text, the change history"),
        (Inventory, "Inventory changes", "new folders, landmarks, rename, move, copy, Trash, notecard text, undo, taking, copying, deleting and returning objects, wearing and taking off (and seeing the inventory)"),
        (Social, "Social", "teleport offers and requests, friendships, blocking, its own profile, contact sets and nicknames, joining and leaving groups, group tags, settings, notices and invitations, managing groups, giving items"),
        (Money, "L$", "paying people and objects, and buying objects, within the limits below"),
        (Land, "Land", "changing the parcel the avatar is on where it may (About Land: name, options, media and music, who may enter, the access and ban lists, experiences, auto-return), and returning objects on it; playing or stopping parcel music in MC's window"),
        (Update, "Update MC", "installing a new version of MC from mc-home.example and restarting it (everyone is logged out and back in)"),
        (RlvRelease, "Let go of RLV", "releasing the RLV restrictions an attachment or relay holds on the avatar, as F8 in the RLV folder"),
    ];

    /// <summary>
    /// A new list is built on each call, so grants never share one.
    /// </summary>
    public static List<string> Defaults() => [Login, Read, Chat, Prompts, Move];
}
