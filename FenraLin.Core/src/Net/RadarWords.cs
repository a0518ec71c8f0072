using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>What the radar has to say, worded away from the client that announces it.</summary>
public static class RadarWords
{
    /// <summary>
    /// One line per avatar change, for those who asked to be told. A change in region and
    /// chat at once is one avatar on foot and is said once, by the nearer range.
    /// </summary>
    public static List<(UUID Id, string Text, bool Arrived, double Distance)> Lines(
        IEnumerable<RadarChange> changes, Func<RadarRange, bool, bool> on)
    {
        var lines = new List<(UUID, string, bool, double)>();
        // Grouping by id and direction merges a region arrival and a chat arrival of the same
        // avatar into one line; an arrival and a leaving of that avatar stay separate.
        foreach (var g in changes.Where(c => on(c.Range, c.Arrived))
                                 .GroupBy(c => (c.Id, c.Arrived)))
        {
            var chat = g.FirstOrDefault(c => c.Range == RadarRange.Chat);
            var region = g.FirstOrDefault(c => c.Range == RadarRange.Region);
            var (id, arrived) = g.Key;
            // Every group holds at least one change, so when it has no chat change it has a region
            // change.
            var at = chat ?? region!;
            // Rounds to whole metres; a "+" marks an unknown height, so the real distance may be
            // more, e.g. 12.6 with unknown height reads "13+ m".
            string dist = $"{Math.Round(at.Distance):0}{(at.HeightKnown ? "" : "+")} m";
            // Only a chat change carries a region name.
            string where = chat?.Region is string r ? ", in " + r : "";
            string text = arrived
                ? (chat != null && region != null ? "arrived in the region, in chat range (" + dist + where + ")."
                   : chat != null ? "came into chat range (" + dist + where + ")."
                   : "arrived in the region (" + dist + " away).")
                : (chat != null && region != null ? "left chat range and the region."
                   : chat != null ? "left chat range."
                   : "left the region.");
            lines.Add((id, text, arrived, at.Distance));
        }
        return lines;
    }

    /// <summary>The chat summary, from the radar's counts: the region first, then chat range.</summary>
    public static string Summary(int region, int chat) => region == 0
        ? "nobody else here."
        : $"{region} {(region == 1 ? "person" : "people")} here, {(chat == 0 ? "none" : chat.ToString())} in chat range.";

    /// <summary>
    /// Matches the start of the arrival texts built in Lines; if those wordings change, this has to
    /// change with them.
    /// </summary>
    public static bool IsArrival(string text) =>
        text.StartsWith("came into chat range", StringComparison.Ordinal)
        || text.StartsWith("arrived in the region", StringComparison.Ordinal);
}
