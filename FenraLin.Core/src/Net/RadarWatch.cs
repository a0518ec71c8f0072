using LibreMetaverse;

namespace FenraLin.Net;

/// <summary>
/// Radar as edges: things enter and leave his range, never a fresh list every sweep.
///
/// An avatar enters chat within 20 m and leaves it once it is more than LeaveChatRange
/// away or missing from the sweep. The slack between edges keeps an avatar standing on
/// the 20 m line from arriving and leaving in turns.
/// </summary>
public sealed class RadarWatch
{
    /// <summary>
    /// Starts at -1 so that the first Update, whatever epoch it carries, counts as a new epoch and
    /// resets.
    /// </summary>
    private int _epoch = -1;

    /// <summary>
    /// How far away an avatar must be to count as gone from chat range, in metres.
    /// </summary>
    public const double LeaveChatRange = 21;

    private Dictionary<UUID, NearbyAvatar>? _region;
    private HashSet<UUID> _chat = new();
    private Dictionary<UUID, NearbyAvatar> _seen = new();
    private DateTime _movedUntil;
    private bool _summaryDue;

    /// <summary>
    /// The settled picture: who else is here (Region), and who stands within chat range
    /// (Chat). Set by an update once he has stopped moving and a summary is due; null
    /// after every other update.
    /// </summary>
    public RadarSummary? Summary { get; private set; }

    /// <summary>Drop everything. Teleport and relog leave nothing behind to echo.</summary>
    public void Reset()
    {
        _region = null;
        _chat = new();
        _seen = new();
    }

    /// <summary>He moved himself: keep chat changes quiet for three seconds and summarize after.</summary>
    public void Moved(DateTime? now = null)
    {
        _movedUntil = (now ?? DateTime.UtcNow) + TimeSpan.FromSeconds(3);
        _summaryDue = true;
    }

    /// <summary>
    /// Fold one sweep into what was seen before. A new epoch starts over; a sweep with
    /// no updates changes nothing.
    /// </summary>
    public List<RadarChange> Update(int epoch, int updates,
                                    IReadOnlyList<NearbyAvatar> now, DateTime? time = null)
    {
        var changes = new List<RadarChange>();
        Summary = null;
        if (epoch != _epoch) { _epoch = epoch; Reset(); }
        if (updates == 0) return changes;                     // no answer this time

        // ToDictionary throws on a duplicate Id, so a sweep must list each avatar once.
        var seen = now.ToDictionary(n => n.Id);
        var region = now.Where(n => n.Here).ToDictionary(n => n.Id);
        // Moved sets the end of the quiet window; it starts unset, so a fresh watch is not moving.
        bool moving = (time ?? DateTime.UtcNow) < _movedUntil;

        if (_region is null)
        {
            // First answer: this is the baseline, and nothing is announced.
            _region = region;
            _seen = seen;
            // Uses the 20 m arrival edge, not LeaveChatRange, so the baseline matches what an
            // arrival would have needed.
            _chat = now.Where(n => n.Distance <= 20)
                       .Select(n => n.Id).ToHashSet();
            // The summary waits until he is not moving.
            _summaryDue = true;
            if (!moving) Summarize(now);
            return changes;
        }

        // While moving, chat range is rebuilt without announcing, so the leave and arrive loops
        // below find nothing left to report.
        if (moving)
        {
            // While he moves, chat range is taken as it stands, without announcing it.
            _chat = now.Where(n => n.Distance <= 20)
                       .Select(n => n.Id).ToHashSet();
        }
        else if (_summaryDue)
            Summarize(now);

        // Left chat: out of its range, or gone from the sweep.
        foreach (var id in _chat.ToList())
        {
            // An avatar at 20.5 m stays in chat; only past 21 m, or missing from the sweep, does
            // it leave.
            if (seen.TryGetValue(id, out var s) && s.Distance <= LeaveChatRange) continue;
            _chat.Remove(id);
            // Falls back to the last sweep, then the last region list, for the distance and region
            // of an avatar no longer in the sweep; an avatar found in neither is reported at 0 m.
            var n = s ?? _seen.GetValueOrDefault(id) ?? _region.GetValueOrDefault(id);
            changes.Add(new RadarChange(id, RadarRange.Chat, false, n?.Distance ?? 0, n?.HeightKnown ?? true, n?.Region));
        }

        // Left the region, or went out of sight.
        foreach (var (id, n) in _region)
            if (!region.ContainsKey(id))
                changes.Add(new RadarChange(id, RadarRange.Region, false, n.Distance, n.HeightKnown));

        foreach (var n in region.Values)
            if (!_region.ContainsKey(n.Id))
                changes.Add(new RadarChange(n.Id, RadarRange.Region, true, n.Distance, n.HeightKnown));

        // HashSet.Add returns false for avatars already in chat, so only new ones are announced.
        foreach (var n in now)
            if (n.Distance <= 20 && _chat.Add(n.Id))
                changes.Add(new RadarChange(n.Id, RadarRange.Chat, true, n.Distance, n.HeightKnown, n.Region));

        // Stored only after both diffs, since each diff compares the new sweep against the
        // previous one.
        _region = region;
        _seen = seen;
        return changes;
    }

    /// <summary>
    /// Build the summary: the avatars in the region (Region) and those within chat
    /// range (Chat).
    /// </summary>
    private void Summarize(IReadOnlyList<NearbyAvatar> now)
    {
        // Cleared first, so each Moved call gives at most one summary.
        _summaryDue = false;
        Summary = new RadarSummary(
            now.Where(n => n.Here).Select(n => n.Id).ToList(),
            now.Where(n => n.Distance <= 20).Select(n => n.Id).ToList());
    }
}
