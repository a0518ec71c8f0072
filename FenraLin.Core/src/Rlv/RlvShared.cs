using System;
using System.Collections.Generic;
using System.Linq;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Rlv;

/// <summary>Pure helpers that answer RLV queries from the inventory.</summary>
public static class RlvShared
{
    /// <summary>
    /// The shared root is the "#RLV" folder directly under the user's own inventory root, matched
    /// case-insensitively; null when either is absent.
    /// </summary>
    public static InvFolder Root(InventoryModel m) =>
        m.Roots.FirstOrDefault(r => r.PreferredType == "root_inv" && !r.IsLibrary)?.Folders
          .FirstOrDefault(f => f.Name.Equals("#RLV", StringComparison.OrdinalIgnoreCase));

    /// <summary>What a viewer is allowed to show: folder names starting with a dot stay hidden.</summary>
    private static IEnumerable<InvFolder> Visible(InvFolder f) => f.Folders.Where(c => !c.Name.StartsWith('.'));

    /// <summary>Walks a path: each slash-separated name is matched against the children, case-insensitively.</summary>
    public static InvFolder Find(InventoryModel m, string path)
    {
        var f = Root(m);
        // Empty segments from doubled or trailing slashes are skipped, so an empty path yields the
        // shared root itself.
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Once a segment misses, the walk stops and null is returned.
            if (f == null) break;
            f = Visible(f).FirstOrDefault(c => c.Name.Equals(part.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        return f;
    }

    /// <summary>The path back to the shared Root, without the Root's own name.</summary>
    private static string PathOf(InventoryModel m, InvFolder f)
    {
        var root = Root(m);
        var names = new List<string>();
        // The walk stops at the shared root or at a folder with no known parent, so a folder
        // outside the root gets its full chain of names.
        for (InvFolder? c = f; c != null && c != root; c = m.FindFolder(c.ParentId)) names.Add(c.Name);
        names.Reverse();
        return string.Join('/', names);
    }

    private static bool Wearable(InvItem i) =>
        i.Type is "object" or "clothing" or "bodypart" ||
        (i.IsLink && i.InvType is "object" or "wearable");

    /// <summary>0 nothing wearable . 1 none worn . 2 some . 3 all</summary>
    private static int Code(IEnumerable<InvItem> items, HashSet<UUID> worn)
    {
        var w = items.Where(Wearable).ToList();
        if (w.Count == 0) return 0;
        // A link is counted as worn by its target's id, a plain item by its own id.
        int n = w.Count(i => worn.Contains(i.IsLink ? i.AssetId : i.Id));
        // Example: three wearables with one worn gives 2; with all three worn, 3.
        return n == 0 ? 1 : n == w.Count ? 3 : 2;
    }

    /// <summary>Everything in the folders below a folder that the viewer shows.</summary>
    private static IEnumerable<InvItem> Below(InvFolder f)
    {
        foreach (var c in Visible(f))
        {
            foreach (var i in c.Items) yield return i;
            // Depth-first, each subfolder's items come before its own subfolders.
            foreach (var i in Below(c)) yield return i;
        }
    }

    /// <summary>How much of a folder is worn: its own items, then its subfolders.</summary>
    private static string Pair(InvFolder f, HashSet<UUID> worn) => $"{Code(f.Items, worn)}{Code(Below(f), worn)}";

    /// <summary>What the viewer believes is on the avatar, as inventory items with the RLV label byte riding along.</summary>
    public static List<(InvItem Item, int Label)> WornWearables(InventoryModel m)
    {
        var cur = m.Folders.Values.FirstOrDefault(f => f.PreferredType == "current" && !f.IsLibrary);
        var r = new List<(InvItem, int)>();
        if (cur == null) return r;
        foreach (var link in cur.Items.Where(i => i.IsLink))
        {
            // Links whose target is not loaded are dropped rather than reported.
            if (!m.Items.TryGetValue(link.AssetId, out var it)) continue;
            if (it.Type != "clothing" && it.Type != "bodypart") continue;
            // Only the low byte of the flags is kept, which is compared against clothing layer
            // numbers.
            r.Add((it, (int)it.Flags & 0xFF));
        }
        return r;
    }

    /// <summary>Inventory path of an item with the shared Root stripped off, null when it cannot be located.</summary>
    private static string? RlvPathOfItem(InventoryModel m, UUID item)
    {
        if (!m.Items.TryGetValue(item, out var it) || m.FindFolder(it.ParentId) is not { } f)
            return null;
        var root = Root(m);
        // Items reached through a hidden dot folder still get a path, since this climb does not
        // apply the visibility rule.
        for (InvFolder? c = f; c != null; c = m.FindFolder(c.ParentId))
            if (c == root) return PathOf(m, f);
        return null;
    }

    /// <summary>The viewer's answer to a query that needs no code, null for any other behaviour.</summary>
    public static string? Answer(InventoryModel m, string behaviour, string option, RlvContext ctx)
    {
        switch (behaviour)
        {
            case "getoutfit":
            {
                var worn = WornWearables(m).Select(w => w.Label).ToHashSet();
                if (option.Length > 0)
                {
                    // An unknown layer name yields an empty answer rather than "0".
                    if (!RlvCommands.LayerType.TryGetValue(option.ToLowerInvariant(), out int l)) return "";
                    return worn.Contains(l) ? "1" : "0";
                }
                // One character per layer, in the order of the layer list.
                return string.Concat(RlvCommands.Layers.Select(l => worn.Contains(RlvCommands.LayerType[l]) ? '1' : '0'));
            }

            case "getattach":
            {
                var used = ctx.Attachments.Select(a => a.Point).ToHashSet();
                if (option.Length > 0)
                {
                    int n = RlvCommands.PointNumber(option);
                    if (n < 0) return "";
                    return used.Contains(n) ? "1" : "0";
                }
                // One character per attachment point number, starting at zero.
                return string.Concat(Enumerable.Range(0, RlvCommands.Points.Length).Select(i => used.Contains(i) ? '1' : '0'));
            }

            case "getpath":
            case "getpathnew":
            {
                // getpath lists the object that asked.
                // getpath:<attachpoint|clothing layer> lists whatever is worn there.
                // getpath:<uuid> lists what a script says it is attached to.
                // getpath answers with the first path, getpathnew with all of them.
                var items = new List<UUID>();
                if (option.Length == 0)
                {
                    if (ctx.Caller is { } caller) items.Add(caller.Item);
                }
                else if (UUID.TryParse(option, out var obj))
                {
                    items.AddRange(ctx.Attachments.Where(a => a.Object == obj).Select(a => a.Item));
                }
                else
                {
                    int point = RlvCommands.PointNumber(option);
                    if (point >= 0)
                        items.AddRange(ctx.Attachments.Where(a => a.Point == point).Select(a => a.Item));
                    else if (RlvCommands.LayerType.TryGetValue(option.ToLowerInvariant(), out int layer))
                        items.AddRange(WornWearables(m).Where(w => w.Label == layer).Select(w => w.Item.Id));
                }
                // Items outside the shared root are dropped and duplicate paths collapse to one.
                var paths = items.Select(i => RlvPathOfItem(m, i)).OfType<string>().Distinct().ToList();
                return behaviour == "getpath"
                    ? paths.FirstOrDefault() ?? ""
                    : string.Join(',', paths);
            }

            case "getinv":
            {
                var f = Find(m, option);
                if (f is null) return "";
                return string.Join(",", Visible(f).Select(c => c.Name));
            }

            case "getinvworn":
            {
                var f = Find(m, option);
                if (f is null) return "";
                // What the viewer believes is on the avatar.
                var worn = m.WornItemIds();
                // Example: "|12,Hat|33" means the folder's own items are unworn while everything
                // beneath it is partly worn, and subfolder Hat is fully worn with all its
                // descendants.
                return "|" + Pair(f, worn) + string.Concat(Visible(f).Select(c => "," + c.Name + "|" + Pair(c, worn)));
            }

            case "findfolder":
            case "findfolders":
            {
                // findfolder answers with the first match, findfolders with every one.
                var root = Root(m);
                if (root is null) return "";
                // Every "&&"-separated term must occur in the name; with no terms nothing matches.
                var parts = option.Split("&&", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var found = new List<string>();
                // Children are pushed in reverse so they pop in listed order, giving a preorder
                // walk.
                var stack = new Stack<InvFolder>(Visible(root).Reverse());
                while (stack.Count > 0)
                {
                    var f = stack.Pop();
                    if (parts.Length > 0 && parts.All(p => f.Name.Contains(p, StringComparison.OrdinalIgnoreCase)))
                    {
                        found.Add(PathOf(m, f));
                        // After a match, findfolder stops while findfolders keeps searching,
                        // including inside the matched folder.
                        if (behaviour == "findfolder") break;
                    }
                    foreach (var c in Visible(f).Reverse()) stack.Push(c);
                }
                return string.Join(',', found);
            }
        }
        // Null signals that the behaviour is not answered here, unlike the empty string used for
        // an unknown option.
        return null;
    }
}
