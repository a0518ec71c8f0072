/*
 * Answers, for each inventory action (move, copy, link, rename, give), whether an entry may take
 * part: each check returns a short refusal reason, or null when allowed. Checks run in order and
 * the first failing one wins, so reordering changes which reason the user sees. They read the
 * model's folder lookups, system-ancestor search and paths, and, when a queue is given, skip
 * entries it reports as ghosts. Tree walks and a path-or-UUID lookup round out the helpers used by
 * these checks.
 */
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Ops;

public static class InvRules
{
    /// <summary>
    /// Null means f may receive entries; virtual and Library folders are refused before walking
    /// ancestors for system folders.
    /// </summary>
    public static string? WhyNotTarget(InventoryModel model, InvFolder f)
    {
        if (f.IsVirtual) return "that isn't an inventory folder";
        if (f.IsLibrary) return "the Library is read-only";
        if (model.SystemAncestor(f, "current") != null)
            return "Current Outfit is managed by your viewer";
        if (model.SystemAncestor(f, "merchant", "stock", "outbox") != null)
            return "Marketplace folders are protected";
        return null;
    }

    /// <summary>
    /// worn holds worn item ids; a null queue skips the ghost check. A folder is refused if any
    /// item anywhere below it is worn.
    /// </summary>
    public static string? WhyNotMovable(InventoryModel model, OpQueue? queue, InvEntry e, HashSet<UUID> worn)
    {
        if (e.IsVirtual) return "not inventory";
        if (queue?.IsGhost(e.Id) == true) return "pending copy";
        if (e is InvFolder { IsSystem: true }) return "system folder";
        // Items are judged by their parent folder's IsLibrary flag, folders by their own.
        if (e is InvFolder { IsLibrary: true } || model.FindFolder(e.ParentId)?.IsLibrary == true)
            return "Library";
        if (model.SystemAncestor(e, "current") != null) return "in Current Outfit";
        if (model.SystemAncestor(e, "merchant", "stock", "outbox") != null)
            return "Marketplace";
        if (e is InvItem && worn.Contains(e.Id)) return "worn";
        if (e is InvFolder fx && Descendants(fx).Any(i => worn.Contains(i.Id)))
            return "contains worn items";
        return null;
    }

    public static string? WhyNotCopyable(InventoryModel model, OpQueue? queue,
        InvEntry e, InvFolder dest)
    {
        if (e.IsVirtual) return "not inventory";
        if (queue?.IsGhost(e.Id) == true) return "pending copy";
        if (e is InvItem { IsLink: true }) return "link";
        if (e is InvItem { CanCopy: false }) return "no-copy";
        // A no-transfer item ends the checks here: refused only when it sits directly in a Library
        // folder, otherwise allowed.
        if (e is InvItem { CanTransfer: false } ni)
            return model.FindFolder(ni.ParentId)?.IsLibrary == true
                       ? "no-transfer Library item (F5 its folder)"
                       : null;
        // A Library folder is refused only when its ParentId is UUID.Zero; any other folder is
        // refused when IsSystem.
        if (e is InvFolder src && (src.IsLibrary ? src.ParentId == UUID.Zero
                                                 : src.IsSystem))
            return "system folder or the whole Library";
        // Refused when dest is the source folder itself or lies somewhere beneath it.
        if (e is InvFolder src2 && IsInside(model, dest, src2)) return "into itself";
        // Links inside the folder are ignored by the no-copy test.
        if (e is InvFolder f && Descendants(f).Any(i => !i.IsLink && !i.CanCopy))
            return "folder with no-copy items";
        return null;
    }

    /// Resolve e to the thing a link points at + a refusal for what a link can't
    /// represent: Library, system folders, already linked in dest.
    public static (InvEntry? target, string? why) LinkTarget(InventoryModel model,
        OpQueue? queue, InvEntry e, InvFolder dest)
    {
        if (e.IsVirtual) return (null, "not inventory");
        if (queue?.IsGhost(e.Id) == true) return (null, "still being made");
        InvEntry target = e;
        // A link is followed through its AssetId, looked up first as a folder and then as an item.
        if (e is InvItem { IsLink: true } link)
        {
            target = model.FindFolder(link.AssetId) ?? (InvEntry?)model.Items
                                                              .GetValueOrDefault(link.AssetId);
            if (target == null) return (null, "link to something not in your inventory");
        }
        if (target is InvFolder { IsLibrary: true } || model.FindFolder(target.ParentId)?.IsLibrary == true)
            return (null, "Library (copy it first)");
        if (target is InvFolder { IsSystem: true })
            return (null, "system folder");
        // Only links directly in dest count; a link to the same target in a subfolder of dest is
        // not detected.
        if (dest.Items.Any(i => i.IsLink && i.AssetId == target.Id))
            return (null, "already linked there");
        return (target, null);
    }

    /// <summary>
    /// Arms are tried top to bottom, so a link or Library item reports that before a no-modify flag
    /// is looked at.
    /// </summary>
    public static string? WhyNotRenamable(InventoryModel model, OpQueue? queue, InvEntry e) =>
        e switch
        {
            _ when e.IsVirtual                  => "not inventory",
            _ when queue?.IsGhost(e.Id) == true => "pending copy",
            InvItem { IsLink: true }            => "link",
            InvItem i when model.FindFolder(i.ParentId)?.IsLibrary == true   => "Library",
            InvItem { CanModify: false }        => "no-modify",
            InvFolder { IsLibrary: true }       => "Library",
            InvFolder { IsSystem: true }        => "system folder",
            _ => null,
        };

    public static string? WhyNotGivable(InventoryModel model, OpQueue? queue, InvEntry e,
        HashSet<UUID> worn)
    {
        if (e.IsVirtual) return "not inventory";
        if (queue?.IsGhost(e.Id) == true) return "pending copy";
        if (e is InvItem it)
        {
            if (model.FindFolder(it.ParentId)?.IsLibrary == true) return "Library";
            if (it.IsLink) return "link";
            if (!it.CanTransfer) return "no-transfer";
            if (!it.CanCopy && worn.Contains(it.Id)) return "worn";
            return null;
        }
        // Any entry that isn't an item is handled as a folder from here on.
        var fx = (InvFolder)e;
        var all = Descendants(fx).ToList();
        if (fx.IsSystem || fx.IsLibrary) return "system/Library folder";
        if (all.Any(i => i.IsLink)) return "folder with links";
        if (all.Any(i => !i.CanTransfer)) return "folder with no-transfer items";
        // Items and subfolders below fx are counted, fx itself not: 60 items and 7 subfolders give
        // 67, which is refused.
        if (all.Count + SubFolders(fx).Count() > 66)
            return "folder over SL's 66-item give limit";
        // non-copyable items can't stay behind to be worn
        if (all.Any(i => !i.CanCopy && worn.Contains(i.Id))) return "folder with worn items";
        return null;
    }

    /// Count of non-copyable items inside a selection — what a Give must take
    /// away.
    public static int NoCopyCount(InvEntry e) => e switch
    {
        InvItem  i => i.CanCopy ? 0 : 1,
        InvFolder f => Descendants(f).Count(i => !i.CanCopy),
        _ => 0,
    };

    /// <summary>
    /// Iterative depth-first walk with an explicit stack, yielding every item in f and all nested
    /// folders. It is lazy, so each enumeration walks the tree again; children are pushed in order
    /// and therefore visited in reverse.
    /// </summary>
    public static IEnumerable<InvItem> Descendants(InvFolder f)
    {
        var s = new Stack<InvFolder>(new[] { f });
        while (s.Count > 0)
        {
            var cur = s.Pop();
            foreach (var i in cur.Items) yield return i;
            foreach (var c in cur.Folders) s.Push(c);
        }
    }

    // Excludes the start folder.
    public static IEnumerable<InvFolder> SubFolders(InvFolder f)
    {
        // Same walk as Descendants but seeded with f's children and yielding folders instead of
        // items.
        var s = new Stack<InvFolder>(f.Folders);
        while (s.Count > 0)
        {
            var cur = s.Pop();
            yield return cur;
            foreach (var c in cur.Folders) s.Push(c);
        }
    }

    /// <summary>
    /// True when target is folder or any of target's ancestors is folder.
    /// </summary>
    public static bool IsInside(InventoryModel model, InvFolder target, InvFolder folder) =>
        target.Id == folder.Id || model.Ancestors(target).Any(a => a.Id == folder.Id);

    /// <summary>
    /// A folder's PathOf already ends with its own name; an item's is its parent's path, so the
    /// name is appended.
    /// </summary>
    public static string FullPath(InventoryModel model, InvEntry e) =>
        e.IsFolder ? model.PathOf(e) : model.PathOf(e) + "/" + e.Name;

    /// Accepts a path like "/Folder/Name" or a UUID.
    public static List<InvEntry> Find(InventoryModel model, string pathOrId,
        bool foldersOnly = false)
    {
        string s = pathOrId.Trim();
        // UUID.Zero is not treated as an id and falls through to path matching. Folders are
        // checked before items, and items only when foldersOnly is false.
        if (UUID.TryParse(s, out var id) && id != UUID.Zero)
        {
            return model.Folders.TryGetValue(id, out var f) ? [f]
                 : !foldersOnly && model.Items.TryGetValue(id, out var i) ? [i] : [];
        }
        // Surrounding slashes are normalized, so "A/B/" and "/A/B" both become "/A/B".
        var want = "/" + s.Trim('/');
        var hits = Match(model, want, foldersOnly);
        // no hit and no root named in the path: retry once under the inventory root
        if (hits.Count == 0)
        {
            // E.g. "/A/B" under a non-Library root_inv root named R, with no root named A, is
            // retried as "/R/A/B".
            var root = model.Roots.FirstOrDefault(r =>
                r.PreferredType == "root_inv" && !r.IsLibrary);
            if (root != null && !model.Roots.Any(r =>
                    want.StartsWith("/" + r.Name + "/", StringComparison.OrdinalIgnoreCase)
                    || want.Equals("/" + r.Name, StringComparison.OrdinalIgnoreCase)))
                hits = Match(model, "/" + root.Name + want, foldersOnly);
        }
        return hits;
    }

    private static List<InvEntry> Match(InventoryModel model, string want,
        bool foldersOnly)
    {
        var hits = new List<InvEntry>();
        // The cheap EndsWith test filters before building each full path; comparison ignores case
        // and every matching entry is kept, so duplicate names yield several hits.
        foreach (var f in model.Folders.Values)
            if (want.EndsWith("/" + f.Name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(model.PathOf(f), want, StringComparison.OrdinalIgnoreCase))
                hits.Add(f);
        if (!foldersOnly)
            foreach (var i in model.Items.Values)
                if (want.EndsWith("/" + i.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(FullPath(model, i), want, StringComparison.OrdinalIgnoreCase))
                    hits.Add(i);
        return hits;
    }
}
