/*
 * Finds people around the avatar and acts on them. IsMe recognizes your own key or name. InRegion
 * picks the first avatar in this region whose key, name or shown name matches. /outfit and /radar
 * are built on these. Before matching, names the session doesn't know yet are fetched, so a match
 * can use the username as well as the display name.
 */
namespace FenraLin.Hosting;
using FenraLin.Data;
using FenraLin.Net;
using LibreMetaverse;

public sealed partial class ChatHub
{
    /// <summary>How WalkAsync shows what it's doing; nothing by default.</summary>
    public Action<string>? Status { get; set; }

    // --- people nearby --------------------------------------------------

    public bool IsMe(string want)
    {
        want = want.Trim();
        if (want.Length == 0) return false;
        // A key is compared exactly. Otherwise a prefix is matched against the full name, and
        // against its dotted form without " Resident": for "Ann Lee", "ann" and "ann.l" both
        // count.
        if (UUID.TryParse(want, out var id)) return id == Session.AgentId; // an avatar key
        return Session.AvatarName.StartsWith(want, StringComparison.OrdinalIgnoreCase)
            || Session.AvatarName.Replace(" Resident", "").Replace(' ', '.').StartsWith(want, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Someone in this region by key, name or shown name: /outfit, /face and /walk all find someone the same way.</summary>
    public (UUID Id, string Name)? InRegion(string want)
    {
        want = want.Trim();
        if (want.Length == 0) return null;
        // Their avatar key picks out the same person as their name.
        var byId = UUID.TryParse(want, out var wantId);
        // Only avatars with Here set are searched, and the first match in NearbyAvatars' order
        // wins.
        var hit = Session.NearbyAvatars().Where(n => n.Here)
                                         .Select(n => (n.Id, Shown: Session.Shown(n.Id, Session.KnownName(n.Id) ?? ""),
                                                              Name: Session.KnownName(n.Id) ?? ""))
                                         .FirstOrDefault(n => byId ? n.Id == wantId : Named(n.Name) || Named(n.Shown));
        // A default tuple has a zero Id, meaning no one matched. A hit returns the shown name, not
        // the username.
        return hit.Id == UUID.Zero ? null : (hit.Id, hit.Shown);

        // Named matches a prefix of the whole name, or of any word split on spaces, dots and
        // parentheses. So "lee" finds "Ann Lee", and "ann" finds "Bob (ann.lee)".
        bool Named(string name) => name.Length > 0
            && (name.StartsWith(want, StringComparison.OrdinalIgnoreCase)
                || name.Split(' ', '.', '(', ')').Any(w => w.StartsWith(want, StringComparison.OrdinalIgnoreCase)));
    }

    public async Task<string?> OutfitAsync(string rest)
    {
        if (rest.Trim().Length == 0) return "Whose? /outfit Name, for someone in this region.";
        // RLV is checked before any names are requested, so a blocked look asks the grid for
        // nothing.
        if (Session.Rlv.HidesNearby || Session.Rlv.HidesNames) return "Seeing who's nearby is blocked by RLV.";
        // A pickup only carries the display name; the name this grid finds them by is asked for, so /outfit Name matches display or username.
        var unknown = Session.NearbyAvatars().Where(n => Session.KnownName(n.Id) is null).Select(n => n.Id).ToList();
        if (unknown.Count > 0) await Session.NamesAsync(unknown);
        // When no one in the region matches, your own name gets its own reply instead of "no one".
        if (InRegion(rest) is not var (id, shown)) return IsMe(rest)
            ? "That's you: the Wearing folder lists what you have on."
            : "No one called \"" + rest.Trim() + "\" in this region.";
        if (ShowOutfit != null)
        {
            await ShowOutfit(id, shown);
            return null;
        }
        // Without a ShowOutfit hook, the outfit is fetched and described as text.
        var outfit = await Session.OutfitAsync(id);
        return await Session.DescribeOutfitAsync(outfit, shown);
    }

    public static string? Radar(string rest)
    {
        var words = rest.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words is ["borders", "on" or "off"])
        {
            var on = words[1] == "on";
            // When SharedPrefs.Change returns false, SlSession.RadarBorders is set directly
            // instead.
            if (!SharedPrefs.Change(p => p.RadarBorders = on)) SlSession.RadarBorders = on;
            return on ? "The radar reaches across region borders now: people in neighboring regions within 100 m are listed too, with their region (MC connects to the neighboring regions for it). /radar borders off undoes it."
                      : "The radar lists only this region's people now.";
        }
        // Nothing typed, or "borders" alone, reports the current setting. Anything else gets the
        // usage line.
        return words is [] or ["borders"] ? "The radar across region borders is " + (SlSession.RadarBorders ? "on" : "off") + ": /radar borders on, or off."
            : "/radar borders on, or /radar borders off: people in neighboring regions within 100 m, or only this region's.";
    }
}
