using System.Globalization;
using LibreMetaverse;
using FenraLin.Model;
using FenraLin.Net;

namespace FenraLin.Rlv;

// One line of what you're currently wearing: the item (if it is in the inventory), where it is worn,
// its kind, whether a restriction locks it, a note, the object key for temporary attachments, and for
// layered clothing its layer counted from the top and the number of layers of its type.
public sealed record WornTag(InvItem? Item, string Where, string Kind, bool Locked, string Note,
    UUID Key = default, int Layer = 0, int Layers = 0);

// What is worn: body parts and clothing (locked by @remoutfit or @remoutfit:<layer>), attached objects
// and HUDs (locked by a source's detach rule, @detach:<point>, @remattach or @remattach:<point>),
// temporary attachments not in the inventory, and Current Outfit objects that aren't attached.
public static class Worn
{
    static string Title(string s) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s);

    public static List<WornTag> Lines(InventoryModel m, SlSession session)
    {
        var rows = new List<(int, string, WornTag)>();    // group (0 body parts, 1 clothing, 2 objects, 3 hud,
                                                          //        4 not in inventory, 5 not attached), then sort key
        var rlv = session != null && session.Online ? session.Rlv : null;
        var attached = session != null && session.Online ? session.Attachments() : null;
        lock (m)
        {   // each clothing piece's layer, counted from the top, and the number of layers of its type
            // Maps item id to (layer from the top, layers of its type); with three shirts the
            // first in order gets (3, 3) and the last gets (1, 3).
            var layerCount = new Dictionary<UUID, (int n, int of)>();
            // Each clothing type is counted once, even when several pieces of that type are worn.
            foreach (var type in RlvShared.WornWearables(m).Where(w => w.Item1.Type == "clothing").Select(w => w.Item2).Distinct())
            {
                var ks = WornLayers.Of(m, type);
                // WornLayers.Of lists the bottom layer first, so index i becomes layer Count - i
                // from the top.
                for (var i = 0; i < ks.Count; i++) layerCount[ks[i].Item2.Id] = (ks.Count - i, ks.Count);
            }
            foreach (var (item, type) in RlvShared.WornWearables(m))
            {
                var where = RlvCommands.LayerType.FirstOrDefault(kv => kv.Value == type).Key ?? "?";
                var bodypart = item.Type == "bodypart";    // body parts are never shown as locked
                // A blanket @remoutfit or @remoutfit for this layer name locks the piece; without
                // an active session, rlv is null and nothing shows as locked.
                var u = rlv != null && !bodypart && (rlv.Has("remoutfit") || rlv.HasRule("remoutfit:" + where));
                // Items missing from layerCount get (0, 0), so they show no layer note.
                var (layern, layerof) = layerCount.GetValueOrDefault(item.Id);
                var onOver = layerof > 1 ? $"layer {layern} of {layerof} from the top" : "";
                // The type is zero-padded to two digits and the layer to three, so the string sort
                // keeps types together and orders layers numerically; 7 and layer 2 give "07002".
                rows.Add((bodypart ? 0 : 1, bodypart ? $"{type:D2}{item.Name}" : $"{type:D2}{layern:D3}{item.Name}",
                    new WornTag(item, Title(where), bodypart ? "Body part" : "Clothing", u, onOver, Layer: layerof > 1 ? layern : 0, Layers: layerof > 1 ? layerof : 0)));
            }
            var current = m.Folders.Values.FirstOrDefault(f => f.PreferredType == "current" && !f.IsLibrary);
            // Only Current Outfit links that resolve to an object in the model count, keyed by the
            // linked item's id.
            var inOutfit = current?.Items.Where(i => i.IsLink && m.Items.TryGetValue(i.AssetId, out var real) && real.Type == "object")
                .Select(i => i.AssetId).ToHashSet() ?? new HashSet<UUID>();
            var remaining = inOutfit;
            if (attached != null)
            {
                foreach (var att in attached)
                {
                    // An out-of-range point gives an empty name, so the rules checked become
                    // "detach:" and "remattach:".
                    var point = att.Point > 0 && att.Point < RlvCommands.Points.Length ? RlvCommands.Points[att.Point] : "";
                    var hud = RlvWear.IsHudPoint(att.Point);
                    // Besides the point rules, a source can lock the very object it sits in with a
                    // plain detach rule.
                    var u = rlv != null && (rlv.Sources.Any(s => s.Id == att.Object && s.Rules.Contains("detach"))
                        || rlv.HasRule("detach:" + point) || rlv.Has("remattach") || rlv.HasRule("remattach:" + point));
                    // A zero item id or one missing from the model means the attachment can't be
                    // tied to an inventory item, so it is listed by object key.
                    if (att.Item == UUID.Zero || !m.Items.TryGetValue(att.Item, out var real))
                        rows.Add((4, point, new WornTag(null, Title(point), "Temp", u, $"not in your inventory (object {att.Object.ToString()[..8]})", att.Object)));
                    else
                    {
                        var notin = remaining.Contains(real.Id) ? "" : "attached, but not in Current Outfit";
                        rows.Add((hud ? 3 : 2, point + real.Name, new WornTag(real, (hud ? "HUD " : "") + Title(point), hud ? "HUD" : "Object", u, notin)));
                    }
                }
                // These are Current Outfit objects with no matching attachment.
                foreach (var id in remaining.Where(id => attached.All(a => a.Item != id)))    // worn per the current outfit,
                    if (m.Items.TryGetValue(id, out var r))                                    // but not attached
                        rows.Add((5, r.Name, new WornTag(r, "Not attached", "Object", false, "in Current Outfit, but not attached")));
            }
            else foreach (var id in remaining)
                if (m.Items.TryGetValue(id, out var r))
                    rows.Add((2, r.Name, new WornTag(r, "Attached", "Object", false, "as last synced (log in for where it's attached)")));
        }
        // Group number comes first, then the sort key without regard to case.
        return rows.OrderBy(l => l.Item1).ThenBy(l => l.Item2, StringComparer.OrdinalIgnoreCase).Select(l => l.Item3).ToList();
    }
}
