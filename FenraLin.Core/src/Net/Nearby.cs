using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>Another avatar in the region, and how they would hear this one. The height may be
///     unknown, so the reach is a distance estimate, not a guarantee.</summary>
public sealed record NearbyAvatar(UUID Id, double Distance, ChatReach Reach, bool HeightKnown, string? Region = null)
{
    /// <summary>True unless this avatar was reached through a neighbouring region.</summary>
    public bool Here => Region is null;
}

/// <summary>The pure part of "who is near me": the same range rule the server applies to chat.</summary>
public static class Nearby
{
    /// <summary>
    /// Distances are in metres; each limit is inclusive, so exactly 20 m is still Talk.
    /// </summary>
    public const double WhisperRange = 10;   public const double TalkRange = 20;   public const double ShoutRange = 100;

    /// <summary>False where the height is 0 (not supplied) or 1020 m and above.</summary>
    public static bool HeightKnown(Vector3 p) => p.Z is > 0 and < 1020;

    /// <summary>The chat range whose bubble an avatar at this distance would be drawn in.</summary>
    public static ChatReach ReachOf(double distance) => distance <= WhisperRange ? ChatReach.Whisper
        : distance <= TalkRange ? ChatReach.Talk
        : distance <= ShoutRange ? ChatReach.Shout
        : ChatReach.Region;

    /// <summary>Everyone else in the list, nearest first. Height uses the avatars' own Z; where
    ///     either is unknown the vertical difference is taken as zero, or as the distance up to
    ///     1020 m when the other avatar sits at or above that and this one below.</summary>
    public static List<NearbyAvatar> List(UUID self, Vector3 me, IReadOnlyDictionary<UUID, Vector3> positions)
    {
        var list = new List<NearbyAvatar>();
        foreach (var (id, p) in positions)
        {
            // The zero id is skipped as well as this avatar, since it names nobody.
            if (id == self || id == UUID.Zero) continue;
            var known = HeightKnown(p) && HeightKnown(me);
            // Example: the other at Z 2000, this one at Z 30 gives dz 990, a lower bound on the
            // real gap rather than zero.
            var dz = known ? p.Z - me.Z : p.Z >= 1020 && me.Z < 1020 ? 1020 - me.Z : 0;
            var dx = p.X - me.X; var dy = p.Y - me.Y;
            var d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            list.Add(new NearbyAvatar(id, d, ReachOf(d), known));
        }
        // Sorting only by distance leaves the order of equal distances unspecified.
        list.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return list;
    }

    /// <summary>Everyone in this region, plus those in each neighbouring region within shout
    ///     range, their positions shifted by that region's offset into this region's coordinates.
    ///     Where both sources name one avatar, this region's reading wins.</summary>
    public static List<NearbyAvatar> Across(
        UUID self, Vector3 me, IReadOnlyDictionary<UUID, Vector3> here,
        IEnumerable<(string Region, Vector3 Offset, IReadOnlyDictionary<UUID, Vector3> Positions)> neighbors)
    {
        var list = List(self, me, here);
        var seen = list.Select(n => n.Id).ToHashSet();
        foreach (var (region, offset, positions) in neighbors)
        {
            // Avatars already known in this region are removed before offsetting, so this region's
            // position is the one kept. Z is not shifted because neighbouring regions share one
            // height scale.
            var there = positions.Where(kv => !here.ContainsKey(kv.Key))
                .ToDictionary(kv => kv.Key, kv => new Vector3(kv.Value.X + offset.X, kv.Value.Y + offset.Y, kv.Value.Z));
            // Region is set only on the added copies, so Here stays true for everyone from this
            // region. seen also stops one avatar appearing twice across several neighbours.
            foreach (var n in List(self, me, there))
                if (n.Distance <= ShoutRange && seen.Add(n.Id)) list.Add(n with { Region = region });
        }
        // The list is sorted again because the neighbours were appended after the local, already
        // sorted entries.
        list.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return list;
    }
}
