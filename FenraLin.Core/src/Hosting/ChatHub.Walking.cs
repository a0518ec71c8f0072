/*
 * Moves and turns the avatar from typed words. WalkAsync checks state, then resolves a target
 * through WalkTargetAsync: a spot as x y, then someone in the region, then an object by name,
 * polled while objects arrive. It reports how the walk ended from the WalkResult. FaceAsync
 * fetches unknown nearby names only when the words aren't a direction; Face then turns by a
 * direction, degrees or toward a person.
 */
namespace FenraLin.Hosting;

using FenraLin.Net;
using LibreMetaverse;
using System.Globalization;

using System.Threading.Tasks;

public sealed partial class ChatHub
{
    public async Task<(string Reply, WalkResult? Walked)> WalkAsync(string rest, CancellationToken ct = default)
    {
        rest = rest.Trim();
        // "stop" is handled before the online and sitting checks, so it always answers.
        if (rest.Equals("stop", StringComparison.OrdinalIgnoreCase))
            return (Session.StopWalking() ? "Stopped walking." : "Not walking.", null);
        if (rest.Length == 0)
            return ("Where to? /walk 128 64 (a spot in this region), /walk Name (someone or something nearby), /walk stop.", null);
        if (!Session.Online) return ("Not online: log in first.", null);
        if (Session.Sitting) return ("Sitting: stand up first (/stand).", null);

        // Where to: a spot as x y, or someone or something nearby by name.
        var (target, label, radius, denied) = await WalkTargetAsync(rest, ct);
        if (denied != null) return (denied, null);

        // Only horizontal distance is shown: from (100, 100) to (103, 104) it reads 5 m.
        var far = Math.Sqrt(Math.Pow(target.X - Session.Position.X, 2) + Math.Pow(target.Y - Session.Position.Y, 2));
        Status?.Invoke($"Walking to {label} ({far:0} m)… /walk stop stops.");
        // The radius chosen by WalkTargetAsync is passed on: 1 for a spot, 2 for a person, 1.5 for
        // an object.
        var r = await Session.WalkToAsync(target, radius, ct);
        if (r.Arrived) return ($"Walked to {label} ({r.Walked:0} m).", r);
        // Under half a metre walked, with an obstacle as the reason, reads as not moving at all.
        // Other stops report the distance left.
        if (r.Walked < 0.5 && r.Why == "something's in the way")
            return ("Didn't get anywhere toward " + label + ": something's in the way.", r);
        return ($"Stopped {r.Left:0} m short of {label}: {r.Why}.", r);
    }

    /// <summary><c>x y</c>: a spot in the region; anything else is a name.</summary>
    public static (float X, float Y)? WalkSpot(string rest)
    {
        // The text is split on spaces and commas. It needs two or three numbers, all valid
        // invariant-culture floats; otherwise it returns null. A third number is parsed but
        // dropped: "128, 64, 22" gives (128, 64).
        var p = rest.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (p.Length is < 2 or > 3) return null;
        var n = new float[p.Length];
        for (var i = 0; i < p.Length; i++)
            if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return null;
        return (n[0], n[1]);
    }

    private async Task<(Vector3 Target, string Label, double Radius, string? Denied)> WalkTargetAsync(string rest, CancellationToken ct)
    {
        // A spot keeps the avatar's current height.
        if (WalkSpot(rest) is var (sx, sy))
            return (new Vector3(sx, sy, Session.Position.Z), $"{sx:0}, {sy:0}", 1, null);
        if (IsMe(rest)) return (default, "", 0, "That's you.");
        // When RLV hides nearby people or names, avatars are skipped and only objects are
        // searched.
        if (!Session.Rlv.HidesNearby && !Session.Rlv.HidesNames)
        {
            var unknown = Session.NearbyAvatars().Where(n => Session.KnownName(n.Id) is null).Select(n => n.Id).ToList();
            if (unknown.Count > 0) await Session.NamesAsync(unknown);
            if (InRegion(rest) is var (atId, atName))
                if (Session.PositionOf(atId) is { } at) return (at, atName, 2, null);
        }
        // Something nearby by that name: objects are followed while this looks.
        using var following = Session.FollowObjects();
        // Up to eight looks, half a second apart, about four seconds in all. A cancelled token
        // ends the wait by throwing from Task.Delay.
        for (var loop = 0; loop < 8; loop++)
        {
            var (thing, denied, why) = NearPick.Named(Session.NearbyObjects(96), rest);
            if (thing != null) return (thing.Position, thing.Name, 1.5, null);
            // A denied pick ends the search at once with its reason.
            if (denied) return (default, "", 0, why);
            await Task.Delay(500, ct); // objects stream in: look again
        }
        return (default, "", 0, "No one and nothing nearby is called \"" + rest + "\". /walk 128 64 walks to a spot in this region.");
    }

    // --- facing ---------------------------------------------------------

    /// <summary>/face: before a name is looked for, the nearby people's names are asked for.</summary>
    public async Task<string?> FaceAsync(string rest)
    {
        // Names are fetched only when the words aren't a direction and RLV allows seeing nearby
        // people and names. Face then parses the words again.
        if (rest.Length > 0 && Facing.Parse(rest, Session.FacingDegrees) == null
            && !Session.Rlv.HidesNearby && !Session.Rlv.HidesNames)
        {
            var unknown = Session.NearbyAvatars().Where(n => Session.KnownName(n.Id) is null).Select(n => n.Id).ToList();
            if (unknown.Count > 0) await Session.NamesAsync(unknown);
        }
        return Face(rest);
    }

    /// <summary>Turns the avatar: a direction, degrees, or toward someone in the region; alone, which way it faces.</summary>
    public string Face(string rest)
    {
        // Sitting is refused before anything is parsed, including the bare heading report.
        if (Session.Sitting) return "Sitting: the seat decides which way you face. Stand up first.";
        var now = Session.FacingDegrees;
        if (rest.Length == 0) return "Facing " + Facing.Describe(now) + ".";
        // The current heading is passed in, so Parse can resolve relative words from it.
        var heading = Facing.Parse(rest, now);
        var towards = "";
        if (heading == null)
        {
            if (Session.Rlv.HidesNearby || Session.Rlv.HidesNames) return "Facing someone by name isn't allowed now (RLV).";
            // No match and a match with no known position both give the same reply.
            if (InRegion(rest) is not var (id, name) || Session.PositionOf(id) is not { } at)
                return "No one called \"" + rest.Trim() + "\" in this region. Try a direction: n, ne, e… or degrees (90 = east).";
            heading = Facing.Towards(Session.Position, at);
            towards = " towards " + name;
        }
        Session.Face(heading.Value);
        return "Facing " + Facing.Describe(heading.Value) + towards + ".";
    }
}
