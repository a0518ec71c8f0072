using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Rlv;

// Layer order of clothing within a type: the Current Outfit links carry "@" order tags in their
// descriptions, built from the type number times 100 plus the place (place 0 being the bottom, next to the body).
public static class WornLayers
{
    public static string OrderString(int type, int place) => "@" + (type * 100 + place).ToString();

    // every clothing item in the Current Outfit of this layer type, paired with its link: links whose
    // description is an order tag of this type's length come first, in tag order; the rest follow by name
    public static List<(InvItem Link, InvItem Item)> Of(InventoryModel m, int type)
    {
        var outfit = m.Folders.Values.FirstOrDefault(
            f => f.PreferredType == "current" && !f.IsLibrary);
        var ks = new List<(InvItem, InvItem)>();
        if (outfit == null) return ks;
        // HashSet.Add returns false for a second link to the same piece, so it is skipped.
        var loose = new HashSet<UUID>();    // don't count the same piece twice if there are two links to it
        foreach (var l in outfit.Items.Where(i => i.IsLink))
            if (m.Items.TryGetValue(l.AssetId, out var obj) && obj.Type == "clothing"
                && (int)(obj.Flags & 255u) == type && loose.Add(obj.Id))
                ks.Add((l, obj));
        // The length of a valid tag for this type; a description of another length is treated as
        // untagged.
        var size = OrderString(type, 0).Length;
        ks.Sort((a, b) =>
        {
            bool IsTag(string d) => d.Length == size && d[0] == '@';
            var ah = IsTag(a.Item1.Desc);
            var bh = IsTag(b.Item1.Desc);
            // Tags of equal length compare ordinally in numeric order, so "@500" comes before
            // "@501".
            if (ah && bh) return string.CompareOrdinal(a.Item1.Desc, b.Item1.Desc);
            if (ah != bh) return ah ? -1 : 1;    // a tagged link leads
            return string.CompareOrdinal(a.Item2.Name, b.Item2.Name);
        });
        return ks;
    }

    // the links whose description differs from the order tag their position should give them
    public static List<(InvItem Item, string Tag)> Changes(IReadOnlyList<(InvItem Link, InvItem Item)> bodyFirst, int type)
    {
        var changes = new List<(InvItem, string)>();
        for (var i = 0; i < bodyFirst.Count; i++)
        {
            // Position i wants the tag for place i, so an already ordered list produces no
            // changes.
            var want = OrderString(type, i);
            if (bodyFirst[i].Link.Desc != want) changes.Add((bodyFirst[i].Link, want));
        }
        return changes;
    }
}
