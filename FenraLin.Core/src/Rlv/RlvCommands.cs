/*
 * Holds the viewer's fixed tables for RLV commands, clothing layers and attachment points, and two
 * lookups over them. Find resolves a behaviour name against the All dictionary, and falls back
 * from some prefixed names to a general entry. PointNumber turns a point's name into its index in
 * Points, and that index is the point's number. Layers and LayerType cover the same seventeen
 * layer names in different orders, so a layer's position in Layers is not its type number. All of
 * it is static and is built when the class is first used.
 */
namespace FenraLin.Rlv;

/// <summary>
/// Every RLv command this viewer recognises.
/// </summary>
public static class RlvCommands
{
    /// <summary>
    /// Short names for the RlvKind values used in the All table. An entry's kind can combine them
    /// with |, as R | E for sendchannel or R | F for sit, and the description tells the uses apart.
    /// Because they are const, their values are fixed at compile time, so the static initialiser of
    /// All can use them whatever the field order.
    /// </summary>
    private const RlvKind R = RlvKind.Restriction, E = RlvKind.Exception, F = RlvKind.Force, Q = RlvKind.Query;
    /// <summary>
    /// Short names for the RlvSupport values that each All entry carries: Yes for Enforced, Note
    /// for Noted, Wear for Wearing. Unlike the kinds, these are never combined, and every row takes
    /// exactly one of them.
    /// </summary>
    private const RlvSupport Yes = RlvSupport.Enforced, Note = RlvSupport.Noted, Wear = RlvSupport.Wearing;

    /// <summary>
    /// Returns the table entry for a behaviour name, or null when neither the name nor a listed
    /// prefix of it is known. Matching is ordinal and case-sensitive, so "fly" finds an entry and
    /// "Fly" finds none. A null name is not handled here, and the dictionary lookup throws
    /// ArgumentNullException.
    /// </summary>
    public static RlvCommand? Find(string behaviour)
    {
        // An exact match is tried first, so a name listed on its own keeps its own entry. For
        // example, setcam_fov stays a force and is not folded into the general setcam restriction.
        if (All.TryGetValue(behaviour, out var c)) return c;
        // Falls back for families whose suffix is free-form. A name that starts with one of these
        // heads and an underscore maps to the head's entry, so setcam_foo resolves to setcam. The
        // head must itself be a key of All for this to return anything. A name that starts with a
        // head but has no underscore, such as setenvx, is not matched. Heads are tried in array
        // order, and the first hit returns.
        foreach (var head in new[] { "setenv", "getenv", "setdebug", "getdebug", "setcam", "getcam",
            "setoverlay", "setsphere" })
            if (behaviour.StartsWith(head + "_", StringComparison.Ordinal) && All.TryGetValue(head, out c))
                return c;
        // Reached by unknown names and by prefixed names whose head has no entry. Callers must
        // treat null as an unrecognised command.
        return null;
    }

    /// <summary>The attachment point a string names, -1 for one we don't know.</summary>
    public static int PointNumber(string name)
    {
        // Normalises the name before comparing: surrounding spaces are removed and letters are
        // lowered, so " Left Hand " becomes "left hand". Inner spacing is kept, so "left  hand"
        // with two spaces still fails. A null name throws here.
        var want = name.Trim().ToLowerInvariant();
        // A linear scan, where the index found is the RLV point number: " Left Hand " returns 5
        // and "top" returns 33. "none" matches index 0, so 0 is a real answer and differs from -1.
        // If a name appeared twice, the earlier index would win.
        for (var i = 0; i < Points.Length; i++) if (Points[i] == want) return i;
        // An empty or all-space name also gets -1, since it trims to "" and no entry is empty.
        return -1;
    }

    /// <summary>
    /// Keyed by each command's Name with an ordinal comparer, so lookups are case-sensitive.
    /// ToDictionary throws on a repeated name, and because this runs in the static initialiser,
    /// that would make the whole class fail to initialise; each name must appear only once.
    /// Suffixed forms such as sendchannel_sec or recvim_sec are separate keys. They are not reached
    /// through Find's prefix fallback, because their heads are not in that list. The list's order
    /// carries no meaning once it becomes a dictionary.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, RlvCommand> All = new List<RlvCommand>
    {
        new("version", Q, Yes, "viewer and API version"),
        new("versionnew", Q, Yes, "viewer and API version"),
        new("versionnum", Q, Yes, "API version as a number"),
        new("versionnumbl", Q, Yes, "API version and blacklist"),
        new("getblacklist", Q, Yes, "blacklisted commands (none)"),
        new("getcommand", Q, Yes, "the commands this viewer knows"),
        new("getstatus", Q, Yes, "this object's restrictions"),
        new("getstatusall", Q, Yes, "all restrictions"),
        new("notify", R, Yes, "be told about restriction changes"),
        new("clear", F, Yes, "drop this object's restrictions"),
        new("permissive", R, Yes, "exceptions only count from the same object"),
        new("detachme", F, Wear, "detach the object that says it"),

        new("fly", R, Note, "flying"),
        new("jump", R, Note, "jumping"),
        new("temprun", R, Note, "running"),
        new("alwaysrun", R, Note, "always running"),
        new("setrot", F, Yes, "turn to face a direction"),
        new("adjustheight", F, Note, "hover height"),
        new("allowidle", R, Note, "going idle"),

        new("sendchat", R, Yes, "local chat"),
        new("chatshout", R, Yes, "shouting"),
        new("chatnormal", R, Yes, "normal chat (whisper instead)"),
        new("chatwhisper", R, Yes, "whispering"),
        new("redirchat", R, Yes, "say local chat on another channel"),
        new("rediremote", R, Yes, "say emotes on another channel"),
        new("emote", E, Yes, "long emotes (exception to sendchat)"),
        new("sendchannel", R | E, Yes, "chatting on channels"),
        new("sendchannel_sec", R, Yes, "chatting on channels (secure)"),
        new("sendchannel_except", R, Yes, "chatting on one channel"),
        new("sendgesture", R, Note, "gestures"),

        new("recvchat", R | E, Yes, "hearing local chat"),
        new("recvchat_sec", R, Yes, "hearing local chat (secure)"),
        new("recvchatfrom", R, Yes, "hearing one avatar's chat"),
        new("recvemote", R | E, Yes, "seeing emotes"),
        new("recvemote_sec", R, Yes, "seeing emotes (secure)"),
        new("recvemotefrom", R, Yes, "seeing one avatar's emotes"),

        new("sendim", R | E, Yes, "sending IMs"),
        new("sendim_sec", R, Yes, "sending IMs (secure)"),
        new("sendimto", R, Yes, "IMing one avatar"),
        new("startim", R | E, Yes, "starting IM conversations"),
        new("startimto", R, Yes, "starting an IM with one avatar"),
        new("recvim", R | E, Yes, "receiving IMs"),
        new("recvim_sec", R, Yes, "receiving IMs (secure)"),
        new("recvimfrom", R, Yes, "IMs from one avatar"),

        new("tplm", R, Yes, "teleporting to landmarks"),
        new("tploc", R, Yes, "teleporting to locations"),
        new("tplocal", R, Yes, "teleporting within the region"),
        new("tplure", R | E, Yes, "accepting teleport offers"),
        new("tplure_sec", R, Yes, "accepting teleport offers (secure)"),
        new("tprequest", R | E, Yes, "asking for teleports"),
        new("tprequest_sec", R, Yes, "asking for teleports (secure)"),
        new("accepttp", E, Yes, "teleport offers accepted without asking"),
        new("accepttprequest", E, Yes, "teleport requests answered without asking"),
        new("acceptpermission", R, Yes, "attach and take-controls permission requests granted without asking"),
        new("denypermission", R, Yes, "script permission requests refused without asking"),

        new("sittp", R, Note, "sitting on far objects"),
        new("standtp", R, Note, "standing up away from where you sat"),
        new("tpto", F, Yes, "teleport somewhere"),

        new("sit", R | F, Yes, "sitting (force: sit on an object)"),
        new("unsit", R | F, Yes, "standing up (force: stand)"),
        new("sitground", F, Yes, "sit on the ground"),
        new("getsitid", Q, Yes, "what you're sitting on"),

        new("showinv", R, Yes, "seeing your inventory"),
        new("viewnote", R, Yes, "reading notecards"),
        new("viewscript", R, Yes, "reading scripts"),
        new("viewtexture", R, Yes, "viewing textures"),

        new("edit", R | E, Note, "editing objects"),
        new("editobj", R, Note, "editing one object"),
        new("editattach", R, Note, "editing attachments"),
        new("editworld", R, Note, "editing rezzed objects"),
        new("rez", R, Note, "rezzing"),

        new("share", R | E, Yes, "giving inventory"),
        new("share_sec", R, Yes, "giving inventory (secure)"),
        new("interact", R, Note, "interacting with the world"),
        new("buy", R, Note, "buying"),
        new("pay", R | E, Yes, "paying L$"),

        new("fartouch", R, Note, "touching far objects"),
        new("touchfar", R, Note, "touching far objects"),
        new("touchall", R, Note, "touching anything"),
        new("touchworld", R | E, Note, "touching rezzed objects"),
        new("touchthis", R, Note, "touching one object"),
        new("touchme", E, Note, "touching this object"),
        new("touchattach", R, Note, "touching attachments"),
        new("touchattachself", R, Note, "touching your attachments"),
        new("touchattachother", R | E, Note, "touching others' attachments"),
        new("touchhud", R | E, Note, "touching HUDs"),

        new("shownames", R | E, Yes, "seeing names"),
        new("shownames_sec", R, Yes, "seeing names (secure)"),
        new("shownametags", R | E, Yes, "name tags"),
        new("shownearby", R, Yes, "the list of people nearby"),
        new("showloc", R, Yes, "knowing where you are"),
        new("showworldmap", R, Note, "the world map"),
        new("showminimap", R, Note, "the mini-map"),
        new("showhovertext", R, Note, "one object's hover text"),
        new("showhovertextall", R, Note, "hover text"),
        new("showhovertexthud", R, Note, "HUD hover text"),
        new("showhovertextworld", R, Note, "world hover text"),
        new("showself", R, Note, "seeing your own avatar"),
        new("showselfhead", R, Note, "seeing your own head"),

        new("camdistmax", R, Note, "camera distance"),
        new("camdistmin", R, Note, "camera distance"),
        new("camzoommax", R, Note, "camera zoom"),
        new("camzoommin", R, Note, "camera zoom"),
        new("camunlock", R, Note, "unlocking the camera"),
        new("camtextures", R, Note, "world textures"),
        new("camavdist", R, Note, "camera distance from the avatar"),
        new("camdrawmin", R, Note, "vision spheres"),
        new("camdrawmax", R, Note, "vision spheres"),
        new("camdrawalphamin", R, Note, "vision spheres"),
        new("camdrawalphamax", R, Note, "vision spheres"),
        new("camdrawcolor", R, Note, "vision spheres"),
        new("setcam", R, Note, "taking the camera"),
        new("setcam_avdistmin", R, Note, "camera"),
        new("setcam_avdistmax", R, Note, "camera"),
        new("setcam_origindistmin", R, Note, "camera"),
        new("setcam_origindistmax", R, Note, "camera"),
        new("setcam_eyeoffset", R, Note, "camera"),
        new("setcam_eyeoffsetscale", R, Note, "camera"),
        new("setcam_focusoffset", R, Note, "camera"),
        new("setcam_fovmin", R, Note, "camera"),
        new("setcam_fovmax", R, Note, "camera"),
        new("setcam_fov", F, Note, "camera"),
        new("setcam_mode", F, Note, "camera"),
        new("setcam_textures", R, Note, "camera"),
        new("setcam_unlock", R, Note, "camera"),
        new("getcam_avdistmin", Q, Yes, "camera (answered with defaults)"),
        new("getcam_avdistmax", Q, Yes, "camera"),
        new("getcam_fovmin", Q, Yes, "camera"),
        new("getcam_fovmax", Q, Yes, "camera"),
        new("getcam_zoommin", Q, Yes, "camera"),
        new("getcam_fov", Q, Yes, "camera"),
        new("getcam_textures", Q, Yes, "camera"),

        new("setsphere", R, Note, "vision spheres"),
        new("setoverlay", R, Note, "screen overlay"),
        new("setenv", R, Note, "environment settings"),
        new("setdebug", R, Note, "debug settings"),
        new("getenv", Q, Yes, "environment (answered with defaults)"),
        new("getdebug", Q, Yes, "debug settings (answered with defaults)"),
        new("setgroup", R | F, Yes, "changing the active group (force: change it)"),
        new("getgroup", Q, Yes, "the active group"),

        new("detach", R | F, Wear, "detaching (lock), or detach now"),
        new("addattach", R, Wear, "attaching to a point"),
        new("remattach", R | F, Wear, "detaching from a point"),
        new("addoutfit", R, Wear, "wearing clothes"),
        new("remoutfit", R | F, Wear, "taking off clothes"),
        new("defaultwear", R, Wear, "wearing without a point"),
        new("unsharedwear", R, Wear, "wearing from outside #RLV"),
        new("unsharedunwear", R, Wear, "taking off what isn't in #RLV"),
        new("sharedwear", R, Wear, "wearing from #RLV"),
        new("sharedunwear", R, Wear, "taking off what's in #RLV"),
        new("attachthis", R | F, Wear, "this object's folder: attach"),
        new("attachallthis", R | F, Wear, "this object's folder and below: attach"),
        new("detachthis", R | F, Wear, "this object's folder: detach"),
        new("detachallthis", R | F, Wear, "this object's folder and below: detach"),
        new("attachthis_except", E, Wear, "exception"),
        new("attachallthis_except", E, Wear, "exception"),
        new("detachthis_except", E, Wear, "exception"),
        new("detachallthis_except", E, Wear, "exception"),
        new("attach", F, Wear, "wear a #RLV folder"),
        new("attachover", F, Wear, "add a #RLV folder"),
        new("attachoverorreplace", F, Wear, "wear a #RLV folder"),
        new("attachall", F, Wear, "wear a #RLV folder and below"),
        new("attachallover", F, Wear, "add a #RLV folder and below"),
        new("attachalloverorreplace", F, Wear, "wear a #RLV folder and below"),
        new("attachthisover", F, Wear, "add this object's folder"),
        new("attachallthisover", F, Wear, "add this object's folders"),
        new("detachall", F, Wear, "take off a #RLV folder and below"),

        new("getinv", Q, Yes, "#RLV folders"),
        new("getinvworn", Q, Yes, "#RLV folders and what's worn"),
        new("findfolder", Q, Yes, "find a #RLV folder"),
        new("findfolders", Q, Yes, "find #RLV folders"),
        new("getpath", Q, Yes, "#RLV folder of something worn"),
        new("getpathnew", Q, Yes, "#RLV folders of what's worn"),
        new("getattach", Q, Yes, "attachment points in use"),
        new("getoutfit", Q, Yes, "clothing layers worn"),
    }.ToDictionary(c => c.Name, StringComparer.Ordinal);

    /// <summary>#RLV's clothing folders, in the order RLV numbers them.</summary>
    public static readonly string[] Layers =
    {
        "gloves", "jacket", "pants", "shirt", "shoes", "skirt", "socks", "underpants",
        "undershirt", "skin", "eyes", "hair", "shape", "alpha", "tattoo", "physics", "universal",
    };

    /// <summary>
    /// The RLV number for each clothing layer, matching Appearance's
    /// WearableType — Gloves=9, Jacket=8, Pants=5, Shirt=4, Shoes=6, Skirt=12,
    /// Socks=7, Underpants=11, Undershirt=10, Skin=1, Eyes=3, Hair=2, Shape=0,
    /// Alpha=13, Tattoo=14, Physics=15, Universal=16. The ordering of Layers
    /// above is not these numbers, so a table has to name them both.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> LayerType = new Dictionary<string, int>
    {
        ["shape"] = 0, ["skin"] = 1, ["hair"] = 2, ["eyes"] = 3, ["shirt"] = 4, ["pants"] = 5,
        ["shoes"] = 6, ["socks"] = 7, ["jacket"] = 8, ["gloves"] = 9, ["undershirt"] = 10,
        ["underpants"] = 11, ["skirt"] = 12, ["alpha"] = 13, ["tattoo"] = 14, ["physics"] = 15,
        ["universal"] = 16,
    };

    /// <summary>
    /// RLV's attachment point numbers — ordinary attachment points, then the
    /// HUD points at 31 to 38, then the points from 39 on.
    /// Index 0 is "none".
    /// </summary>
    public static readonly string[] Points =
    {
        "none", "chest", "skull", "left shoulder", "right shoulder", "left hand", "right hand",
        "left foot", "right foot", "spine", "pelvis", "mouth", "chin", "left ear", "right ear",
        "left eyeball", "right eyeball", "nose", "r upper arm", "r forearm", "l upper arm",
        "l forearm", "right hip", "r upper leg", "r lower leg", "left hip", "l upper leg",
        "l lower leg", "stomach", "left pec", "right pec", "center 2", "top right", "top",
        "top left", "center", "bottom left", "bottom", "bottom right",
        "neck", "avatar center", "left ring finger", "right ring finger", "tail base", "tail tip",
        "left wing", "right wing", "jaw", "alt left ear", "alt right ear", "alt left eye",
        "alt right eye", "tongue", "groin", "left hind foot", "right hind foot",
    };
}
