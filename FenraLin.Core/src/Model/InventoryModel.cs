using LibreMetaverse;

namespace FenraLin.Model;

public static class Perm
{
    /// <summary>
    /// Permission bits checked in the owner mask; Format always prints them in the order Copy,
    /// Modify, Transfer, e.g. "C-T".
    /// </summary>
    public const uint Transfer = 1 << 13;
    public const uint Modify = 1 << 14;
    public const uint Copy = 1 << 15;

    public static string Format(uint mask) =>
        $"{((mask & Copy) != 0 ? 'C' : '-')}" +
        $"{((mask & Modify) != 0 ? 'M' : '-')}" +
        $"{((mask & Transfer) != 0 ? 'T' : '-')}";
}

public static class TypeNames
{
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["animatn"] = "Anim", ["bodypart"] = "Bodypart", ["clothing"] = "Clothing",
        ["gesture"] = "Gesture", ["landmark"] = "Landmark", ["notecard"] = "Notecard",
        ["lsltext"] = "Script", ["material"] = "Material", ["object"] = "Object",
        ["texture"] = "Texture", ["snapshot"] = "Snapshot", ["sound"] = "Sound",
        ["settings"] = "Settings", ["callcard"] = "Card", ["link"] = "Link", ["link_f"] = "FolderLnk",
        ["mesh"] = "Mesh",
    };
    /// <summary>
    /// An unknown type code is shown as it is, not hidden.
    /// </summary>
    public static string Label(string type) => Labels.TryGetValue(type, out var l) ? l : type;
}

/// <summary>The inventory tree for one agent, as a client sees it.</summary>
public sealed class InventoryModel
{
    public UUID AgentId;
    /// <summary>When the cache was last written, so it can say how fresh it is.</summary>
    public DateTime AsOf;

    /// <summary>Looks up a folder by id that the tree itself does not hold.</summary>
    public Func<UUID, InvFolder?>? VirtualFolders;
    /// <summary>Further roots searched by <see cref="FindFolder"/> when neither
    /// the tree nor <see cref="VirtualFolders"/> knows an id.</summary>
    public Func<IReadOnlyList<InvFolder>>? VirtualRoots;

    public readonly Dictionary<UUID, InvFolder> Folders = new();
    public readonly Dictionary<UUID, InvItem> Items = new();
    public readonly List<InvFolder> Roots = new();
    /// <summary>
    /// Creator id to display name; ids not in here are shown as the first 8 characters of the id.
    /// </summary>
    public Dictionary<UUID, string> Names = new();

    public int FolderCount => Folders.Count;
    public int ItemCount => Items.Count;

    /// <summary>
    /// The folder whose preferred type is "trash", outside the Library; one
    /// directly under the root inventory folder is preferred.
    /// </summary>
    public InvFolder? Trash =>
        Folders.Values
            .Where(f => f.PreferredType == "trash" && !f.IsLibrary)
            .OrderBy(f => Folders.TryGetValue(f.ParentId, out var parent) && parent.PreferredType == "root_inv" ? 0 : 1)
            .FirstOrDefault();

    /// <summary>A folder known by id anywhere in the model, or null. Checks
    /// the real inventory first and only falls back to the virtual lookups
    /// on a miss.</summary>
    public InvFolder? FindFolder(UUID id) =>
        Folders.TryGetValue(id, out InvFolder? f) ? f : VirtualFolders?.Invoke(id) ?? FindVirtual(id);

    /// <summary>The folder with this id anywhere under the virtual roots.</summary>
    private InvFolder? FindVirtual(UUID id)
    {
        IReadOnlyList<InvFolder>? roots = VirtualRoots?.Invoke();
        if (roots is null) return null;
        var stack = new Stack<InvFolder>(roots);
        while (stack.Count > 0)
        {
            InvFolder f = stack.Pop();
            if (f.Id == id) return f;
            foreach (InvFolder child in f.Folders) stack.Push(child);
        }
        return null;
    }

    /// <summary>True if e is under a Library folder.</summary>
    public bool InLibrary(InvEntry e)
    {
        // Looks at the direct parent only, so it relies on IsLibrary being set on each Library
        // folder, not just the top one.
        InvFolder? f = e as InvFolder ?? FindFolder(e.ParentId);
        return f?.IsLibrary ?? false;
    }

    /// <summary>
    /// The asset ids the links in the Current Outfit folder point at, i.e.
    /// what is worn.
    /// </summary>
    public HashSet<UUID> WornItemIds()
    {
        // The first non-Library folder of type "current"; with none, nothing counts as worn.
        InvFolder? current = Folders.Values.FirstOrDefault(f => f.PreferredType == "current" && !f.IsLibrary);
        if (current is null) return new HashSet<UUID>();
        // Worn items are found by the asset id of each link, not by the item id of the link.
        return current.Items.Where(i => i.IsLink)
            .Select(i => i.AssetId).ToHashSet();
    }

    /// <summary>The nearest folder holding e (or e itself, if it is a folder) whose preferred type is one of types.</summary>
    public InvFolder? SystemAncestor(InvEntry e, params string[] types)
    {
        InvFolder? f = e as InvFolder ?? FindFolder(e.ParentId);
        while (f is not null)
        {
            if (types.Contains(f.PreferredType)) return f;
            f = FindFolder(f.ParentId);
        }
        return null;
    }

    /// <summary>Builds parent/child links and marks virtual roots.</summary>
    public void Link()
    {
        // Clears the old children first, so calling Link again rebuilds the tree instead of adding
        // duplicates.
        foreach (InvFolder f in Folders.Values) { f.Folders.Clear(); f.Items.Clear(); }
        Roots.Clear();

        // A folder whose parent chain comes back to itself is made a root, so
        // it never ends up among its own descendants.
        foreach (InvFolder f in Folders.Values.ToList())
            if (LoopsBack(f)) f.ParentId = UUID.Zero;

        foreach (InvFolder f in Folders.Values)
        {
            // A parent that is missing, or Zero after breaking a loop, makes the folder a root.
            if (Folders.TryGetValue(f.ParentId, out InvFolder? parent)) parent.Folders.Add(f);
            else Roots.Add(f);   // unknown or missing parent -> virtual root
        }
        foreach (InvItem i in Items.Values)
            if (Folders.TryGetValue(i.ParentId, out InvFolder? parent)) parent.Items.Add(i);

        // Library roots sort after the user's own roots.
        Roots.Sort((a, b) => a.IsLibrary != b.IsLibrary
            ? (a.IsLibrary ? 1 : -1)
            : CompareFolders(a, b));
    }

    /// <summary>True if following parents from f returns to f itself.</summary>
    private bool LoopsBack(InvFolder f)
    {
        int steps = 0;
        UUID id = f.ParentId;
        while (Folders.TryGetValue(id, out InvFolder? p))
        {
            // Gives up on very long chains, which then count as not looping.
            if (steps++ >= 4096) return false;
            if (p.Id == f.Id) return true;
            id = p.ParentId;
        }
        return false;
    }

    /// <summary>Folders first (system ones above user ones), then by name.</summary>
    public static int CompareFolders(InvFolder a, InvFolder b)
    {
        // System folders sort before user folders; the rest sort by name without regard to case.
        int ka = a.IsSystem ? 0 : 1, kb = b.IsSystem ? 0 : 1;
        return ka != kb ? ka - kb : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The newest creation date (0 if none known) among a folder's items,
    /// counting subfolders - answered from the model, not asked of the server.
    /// Pass a memo dictionary when this is called once per folder across a
    /// whole tree, so no subtree is computed twice.
    /// </summary>
    public static int NewestDate(InvFolder f, Dictionary<UUID, int>? memo = null)
    {
        // A subtree already stored in the memo returns at once; without a memo, each call walks
        // the whole subtree again.
        if (memo is not null && memo.TryGetValue(f.Id, out int seen)) return seen;
        int newest = 0;
        foreach (InvItem i in f.Items)
            if (!i.IsLink && i.CreatedAt > newest) newest = i.CreatedAt;
        foreach (InvFolder sub in f.Folders) newest = Math.Max(newest, NewestDate(sub, memo));
        if (memo is not null) memo[f.Id] = newest;
        return newest;
    }

    /// <summary>The /-separated path of an entry, root first.</summary>
    public string PathOf(InvEntry e)
    {
        var parts = new List<string>();
        // A folder's path includes its own name; an item's path ends at the folder it sits in.
        UUID id = e.IsFolder ? e.Id : e.ParentId;
        int steps = 0;
        while (FindFolder(id) is { } f)
        {
            // Stops at 512 levels, so a cycle gives a truncated path rather than an endless loop.
            if (steps++ >= 512) break;   // a cycle must not hang the UI
            parts.Add(f.Name);
            id = f.ParentId;
        }
        parts.Reverse();
        return "/" + string.Join("/", parts);
    }

    /// <summary>
    /// The folders above e, nearest first, stopping at a virtual root. Yields
    /// rather than returning a list so an answer about one item - "is it worn
    /// or used", "is it in the Trash" - only walks as far as it needs to.
    /// Still cycle-bounded: this runs on entries straight from a cache file.
    /// </summary>
    public IEnumerable<InvFolder> Ancestors(InvEntry e)
    {
        UUID id = e.ParentId;
        // Ends at the first id FindFolder cannot resolve, or after 512 steps.
        for (int guard = 0; FindFolder(id) is { } f && guard++ < 512; id = f.ParentId)
            yield return f;
    }

    public string CreatorName(InvItem i)
    {
        // Zero means the creator is not known.
        if (i.CreatorId == UUID.Zero) return NoCreator;
        return Names.TryGetValue(i.CreatorId, out string? n) ? n : i.CreatorId.ToString()[..8];
    }
    public const string NoCreator = "(no creator)";

    /// <summary>How many items (not folders) live under f, all depths counted.</summary>
    public int CountItems(InvFolder f)
    {
        int n = 0;
        var stack = new Stack<InvFolder>();
        stack.Push(f);
        while (stack.Count > 0)
        {
            InvFolder cur = stack.Pop();
            n += cur.Items.Count;
            foreach (InvFolder sub in cur.Folders) stack.Push(sub);
        }
        return n;
    }
}

public abstract class InvEntry
{
    public UUID Id;
    public UUID ParentId;
    public string Name = "";
    public abstract bool IsFolder { get; }

    public bool IsVirtual;      // true for Library folders and other non-listable ones
    public object? Tag;         // per-browser metadata (wait and done times, filter notecards)
}

public sealed class InvFolder : InvEntry
{
    /// <summary>The folder's version was not recorded.</summary>
    public const int VersionUnknown = -1;

    public override bool IsFolder => true;
    public string PreferredType = "";
    public int Version = VersionUnknown;
    public bool IsLibrary;
    public readonly List<InvFolder> Folders = new();
    public readonly List<InvItem> Items = new();

    /// <summary>
    /// Empty and "-1" are user folders; outfit and ensemble folders also count as user folders, so
    /// they can be filed and sort with the user's own.
    /// </summary>
    public bool IsSystem => PreferredType is not ("" or "-1" or "outfit" or "ensemble");
}

public sealed class InvItem : InvEntry
{
    public override bool IsFolder => false;
    public UUID AssetId;
    public UUID CreatorId;
    public UUID LastOwnerId;
    public UUID GroupId;
    public bool GroupOwned;
    public uint BaseMask, OwnerMask, GroupMask, EveryoneMask, NextOwnerMask;
    public int SalePrice;
    public int CreatedAt;
    public string Desc = "";
    public string Type = "";        // asset type, e.g. "notecard"
    public string InvType = "";     // inventory type, e.g. "notecard", "texture"
    public string SaleType = "not";
    public uint Flags;

    /// <summary>
    /// Both item and folder links count, so Plan and MainCreator skip either kind.
    /// </summary>
    public bool IsLink => Type is "link" or "link_f";
    public bool IsPicture => Type == "texture" || InvType is "texture" or "snapshot";
    public bool CanCopy => (OwnerMask & Perm.Copy) != 0;
    public bool CanModify => (OwnerMask & Perm.Modify) != 0;
    public bool CanTransfer => (OwnerMask & Perm.Transfer) != 0;
    public string Perms => Perm.Format(OwnerMask);
    /// <summary>
    /// Unix seconds shown in local time; a zero value gives the epoch, so callers check CreatedAt
    /// first.
    /// </summary>
    public DateTime Created => DateTimeOffset.FromUnixTimeSeconds(CreatedAt).LocalDateTime;
}
