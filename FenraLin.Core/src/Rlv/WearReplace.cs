using System.Globalization;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Rlv;

// Replacing an attachment: wearing a new object at an attachment point that already holds a different
// object replaces the old one. Found by watching what is attached: over a few seconds of polling the
// session's attachments (session.Attachments()), the points the newly worn objects sit at are collected;
// any other attachment at one of those points that the model knows is the object that was replaced.
public static class WearReplace
{
    // the newly worn items: wait until each is seen attached, up to ~15s (30 polls, 500ms apart); then
    // the other attachments at those points, resolved against the model, and the newly worn items that
    // were never seen attached.
    public static async System.Threading.Tasks.Task<(List<(RlvAttachment att, InvItem old)> old, List<InvItem> pointsSeen)> FindAsync(
        SlSession s, InventoryModel m, IReadOnlyCollection<InvItem> wornNow, CancellationToken ct)
    {
        // With nothing newly worn there is nothing to wait for and no point to compare against, so
        // both lists come back empty.
        if (wornNow.Count == 0) return (new List<(RlvAttachment, InvItem)>(), new List<InvItem>());
        var newIds = wornNow.Select(i => i.Id).ToHashSet();
        var pointsSeen = new Dictionary<UUID, int>();    // object uuid -> point
        // The loop ends early once every new item has been seen; otherwise it gives up after 30
        // passes, about 15 seconds.
        for (var t = 0; t < 30 && pointsSeen.Count < newIds.Count; t++)
        {
            foreach (var att in s.Attachments().Where(a => newIds.Contains(a.Item)))
                pointsSeen[att.Item] = att.Point;
            // The delay is skipped on the last successful pass, and cancellation through ct ends
            // the wait by throwing.
            if (pointsSeen.Count < newIds.Count) await System.Threading.Tasks.Task.Delay(500, ct);
        }
        // Only points where a new item was actually seen are matched; items never seen contribute
        // no point, so nothing is reported as replaced for them.
        var oldIds = s.Attachments()
            .Where(a => pointsSeen.ContainsValue(a.Point) && !newIds.Contains(a.Item) && a.Item != UUID.Zero)
            .ToList();
        // Despite the name, this holds the newly worn items that never showed up attached within
        // the wait.
        var pointsSeenInModel = wornNow.Where(i => !pointsSeen.ContainsKey(i.Id)).ToList();
        // Attachments whose item the model does not know are dropped, so a temporary attachment is
        // never returned as the replaced item.
        lock (m) return (oldIds.Select(a => (a, m.Items.GetValueOrDefault(a.Item))).Where(x => x.Item2 != null)
            .Select(x => (x.a, x.Item2!)).ToList(), pointsSeenInModel);
    }

    /// <summary>
    /// Point 0 and any index past the table give "?".
    /// </summary>
    public static string PointName(int p) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
        p > 0 && p < RlvCommands.Points.Length ? RlvCommands.Points[p] : "?");
}
