/*
 * Builds plain-text inventory reports from the in-memory tree held by an InventoryModel. Make
 * hands each ReportKind to one builder, and any kind it doesn't name goes to the duplicates
 * report. Most builders first build a Scope, which splits folders and items into Library, Trash
 * and the rest. Each builder then starts its text with Head and formats figures with N, Pct, Bar
 * and Cut. Reports that need totals for whole subtrees call Deep, which counts items under every
 * folder in one pass. Every builder returns a Report holding the text and, for the reports that
 * can be opened, the entries and label the panel uses.
 */
using System.Text;
using LibreMetaverse;

namespace FenraLin.Model;

/// <summary>
/// Plain-text reports about what's in the inventory. Some are figures about the whole of it; some are
/// lists to act on, which Enter on the report opens in the panel. All of them are made from the tree
/// in memory, and none of them empties anything.
/// </summary>
public static class Reports
{
    /// <summary>The reports, in the order they're listed in.</summary>
    public static readonly (ReportKind Kind, string Name, string About)[] Catalog =
    {
        (ReportKind.Summary,          "Summary",                       "totals, Trash, permissions, oldest and newest, the main types"),
        (ReportKind.Types,            "By type",                       "how many of each type, and how many of those are no-copy"),
        (ReportKind.Creators,         "By creator",                    "whose things you have most of (names from the last sync)"),
        (ReportKind.BiggestFolders,   "Biggest folders",               "the folders holding the most items, all the way down"),
        (ReportKind.Permissions,      "Permissions",                   "copy / modify / transfer combinations; Enter lists the no-copy items"),
        (ReportKind.Age,              "Age",                           "items per year; Enter lists the oldest"),
        (ReportKind.EmptyFolders,     "Empty folders",                 "folders with nothing in them, however deep; Enter lists them for F8"),
        (ReportKind.BrokenLinks,      "Broken links",                  "links whose item or folder is gone; Enter lists them"),
        (ReportKind.TrashAndLost,     "Trash and Lost and Found",      "what's waiting in Trash, Lost and Found and Received Items"),
        (ReportKind.Duplicates,       "Duplicates",                    "true copies (same asset) and identical folders; Enter opens them as with Ctrl+D"),
    };

    /// <summary>
    /// What's actually in the inventory: everything except the Library and the Trash (which is counted
    /// separately).
    /// </summary>
    private sealed class Scope
    {
        public readonly InventoryModel M;
        /// <summary>
        /// Ids of every folder under any Library root, the roots themselves included.
        /// </summary>
        public readonly HashSet<UUID> Library = new HashSet<UUID>();
        /// <summary>
        /// Ids of the Trash folder and all folders below it, so Count includes Trash itself.
        /// </summary>
        public readonly HashSet<UUID> Trash = new HashSet<UUID>();
        /// <summary>
        /// Non-Library items outside Trash; an item whose parent is in neither set lands here.
        /// </summary>
        public readonly List<InvItem> Items = new List<InvItem>();
        public readonly List<InvItem> Trashed = new List<InvItem>();
        public readonly List<InvFolder> Folders = new List<InvFolder>();

        public Scope(InventoryModel m)
        {
            this.M = m;
            // Every Library root is walked, because IsLibrary is checked only on the roots.
            foreach (InvFolder r in m.Roots.Where(r => r.IsLibrary)) Mark(r, Library);
            // When the model has no Trash folder, the Trash set stays empty and nothing counts as
            // trashed.
            if (m.Trash is { } tr) Mark(tr, Trash);
            foreach (InvItem i in m.Items.Values)
            {
                // Checking only the direct parent is enough, because Mark has put every descendant
                // folder into the sets.
                if (Library.Contains(i.ParentId)) continue;
                (Trash.Contains(i.ParentId) ? Trashed : Items).Add(i);
            }
            // A folder is judged by its own id, so the Trash folder itself is left out here too.
            Folders.AddRange(m.Folders.Values.Where(f => !Library.Contains(f.Id) && !Trash.Contains(f.Id)));
        }

        private static void Mark(InvFolder f, HashSet<UUID> set)
        {
            // An explicit stack keeps very deep trees from running out of call stack; visit order
            // doesn't matter, since this only fills a set.
            Stack<InvFolder> stack = new Stack<InvFolder>();
            stack.Push(f);
            while (stack.Count > 0)
            {
                InvFolder x = stack.Pop();
                set.Add(x.Id);
                foreach (InvFolder c in x.Folders) stack.Push(c);
            }
        }
    }

    /// <summary>
    /// leaveOut is passed on only to the duplicates report; every other builder ignores it.
    /// </summary>
    public static Report Make(InventoryModel m, ReportKind kind, string avatarName,
                              LeaveOut? leaveOut = null)
        => kind switch
        {
            ReportKind.Summary        => Summary(m, avatarName),
            ReportKind.Types          => Types(m, avatarName),
            ReportKind.Creators       => Creators(m, avatarName),
            ReportKind.BiggestFolders => Biggest(m, avatarName),
            ReportKind.Permissions    => Permissions(m, avatarName),
            ReportKind.Age            => Age(m, avatarName),
            ReportKind.EmptyFolders   => Empty(m, avatarName),
            ReportKind.BrokenLinks    => Broken(m, avatarName),
            ReportKind.TrashAndLost   => TrashAndLost(m, avatarName),
            _                         => Dups(m, avatarName, leaveOut),
        };

    // --------------------------------------------------------------------------- shared bits

    private static StringBuilder Head(string title, string avatar, InventoryModel m)
    {
        StringBuilder b = new StringBuilder();
        b.AppendLine($"{title.ToUpperInvariant()}: {avatar}");
        // DateTime.Now gives local time, shown to the minute.
        b.AppendLine($"Made {DateTime.Now:yyyy-MM-dd HH:mm} from FenraLin's local copy of the inventory.");
        b.AppendLine("The Library isn't counted. Trash is counted separately.");
        b.AppendLine();
        return b;
    }

    /// <summary>
    /// Group separators follow the current culture, so 12345 becomes "12,345" under en-US.
    /// </summary>
    private static string N(int n) => n.ToString("N0");

    /// <summary>
    /// A zero total gives an empty string instead of dividing by zero; otherwise the result is five
    /// wide with one decimal, so 7 of 40 gives " 17.5%".
    /// </summary>
    private static string Pct(int n, int of) => of == 0 ? "" : $"{100.0 * n / of,5:0.0}%";

    /// <summary>Line length relative to the longest, for eye-balling a distribution.</summary>
    private static string Bar(int n, int max, int width = 30)
        => max == 0 ? "" : new string('█', Math.Max(n > 0 ? 1 : 0, (int)Math.Round((double)n / max * width)));

    /// <summary>
    /// Keeps every cell exactly w wide: short text is padded, long text keeps w-1 characters plus
    /// an ellipsis, so Cut("Notecards and more", 10) gives "Notecards…".
    /// </summary>
    private static string Cut(string s, int w) => s.Length <= w ? s.PadRight(w) : s.Substring(0, w - 1) + "…";

    /// <summary>
    /// Links get their own label whatever they point at, so they group apart from real items.
    /// </summary>
    private static string Label(InvItem i) => i.IsLink ? "Link" : TypeNames.Label(i.Type);

    /// <summary>Full path to an item or folder, for the long reports below.</summary>
    private static string Full(InventoryModel m, InvEntry e)
        => e is InvItem ? $"{m.PathOf(e).TrimEnd('/')}/{e.Name}" : m.PathOf(e);

    /// <summary>Number of items under each folder, all the way down.</summary>
    private static Dictionary<UUID, int> Deep(InventoryModel m)
    {
        // Covers every folder in the model, Library and Trash included; the dictionary doubles as
        // a memo, so each folder is counted once however many folders share it.
        Dictionary<UUID, int> count = new Dictionary<UUID, int>();
        foreach (InvFolder f in m.Folders.Values) DeepCount(m, f, count);
        return count;
    }

    /// <summary>
    /// Iterative rather than recursive, so deep folder trees don't run out of stack.
    /// </summary>
    private static int DeepCount(InventoryModel m, InvFolder f, Dictionary<UUID, int> count)
    {
        // A folder already counted from an earlier starting point is returned straight away.
        if (count.TryGetValue(f.Id, out int have)) return have;
        // Post-order walk: a folder is pushed again with seen set before its subfolders, so it
        // pops for summing only after all of them have their totals.
        Stack<(InvFolder f, bool seen)> stack = new Stack<(InvFolder, bool)>();
        stack.Push((f, false));
        while (stack.Count > 0)
        {
            (InvFolder x, bool seen) = stack.Pop();
            // Skips a folder that was pushed twice and already got its total on an earlier pop.
            if (count.ContainsKey(x.Id)) continue;
            if (!seen)
            {
                stack.Push((x, true));
                foreach (InvFolder s in x.Folders) if (!count.ContainsKey(s.Id)) stack.Push((s, false));
            }
            else
            {
                // Direct items plus each subfolder's total; a folder with 3 items and subfolders
                // of 5 and 0 gets 8. Links count as items here.
                count[x.Id] = x.Items.Count + x.Folders.Sum(s => count.GetValueOrDefault(s.Id));
            }
        }
        return count[f.Id];
    }

    // --------------------------------------------------------------------------- the reports proper

    private static Report Summary(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        StringBuilder b = Head("Summary", avatar, m);

        int items = scope.Items.Count;
        // Links are counted inside the item total and reported alongside it.
        int links = scope.Items.Count(i => i.IsLink);
        // Permission, date and type figures leave links out, since a link's permissions and date
        // aren't the item's own.
        List<InvItem> real = scope.Items.Where(i => !i.IsLink).ToList();
        b.AppendLine($"  Items          {N(items),10}   ({N(links)} of them links)");
        b.AppendLine($"  Folders        {N(scope.Folders.Count),10}");
        // Subtracting one leaves the Trash folder itself out of the count of folders in Trash.
        b.AppendLine($"  In Trash       {N(scope.Trashed.Count),10}   items in {N(scope.Trash.Count - 1)} folders");
        // Lost and Found is the first non-Library folder with that preferred type; its total comes
        // from the full Deep map, built here only for that one figure.
        InvFolder? lost = m.Folders.Values.FirstOrDefault(f => f.PreferredType == "lstndfnd" && !f.IsLibrary);
        if (lost != null) b.AppendLine($"  Lost and Found {N(Deep(m).GetValueOrDefault(lost.Id)),10}");
        HashSet<UUID> worn = m.WornItemIds();
        b.AppendLine($"  Worn           {N(worn.Count),10}");
        b.AppendLine();
        // Each percentage is taken over non-link items only.
        b.AppendLine($"  No copy        {N(real.Count(i => !i.CanCopy)),10}  {Pct(real.Count(i => !i.CanCopy), real.Count)}");
        b.AppendLine($"  No modify      {N(real.Count(i => !i.CanModify)),10}  {Pct(real.Count(i => !i.CanModify), real.Count)}");
        b.AppendLine($"  No transfer    {N(real.Count(i => !i.CanTransfer)),10}  {Pct(real.Count(i => !i.CanTransfer), real.Count)}");

        // A CreatedAt of zero is treated as an unknown date and left out; ascending order puts the
        // oldest first and the newest last.
        List<InvItem> dated = real.Where(i => i.CreatedAt > 0).OrderBy(i => i.CreatedAt).ToList();
        if (dated.Count > 0)
        {
            b.AppendLine();
            b.AppendLine($"  Oldest         {dated[0].Created:yyyy-MM-dd}   {dated[0].Name}");
            b.AppendLine($"  Newest         {dated[^1].Created:yyyy-MM-dd}   {dated[^1].Name}");
        }

        b.AppendLine();
        b.AppendLine("  Main types");
        // The eight most common labels. Links are already filtered out of real, so "Link" can't
        // appear.
        List<(string Type, int Count)> mix = real.GroupBy(Label).Select(g => (Type: g.Key, Count: g.Count()))
                                                 .OrderByDescending(t => t.Count).Take(8).ToList();
        // The list is sorted descending, so its first count is the largest and every bar is scaled
        // against it.
        int max = mix.Count > 0 ? mix[0].Count : 0;
        foreach ((string type, int n) in mix)
            b.AppendLine($"    {Cut(type, 14)} {N(n),9} {Pct(n, real.Count)}  {Bar(n, max)}");

        b.AppendLine();
        b.AppendLine("Other reports in this folder go into each of these in detail.");
        // No entries and an empty label: there is nothing for Enter to open.
        return new Report("Summary", b.ToString(), [], "");
    }

    private static Report Types(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        StringBuilder b = Head("By type", avatar, m);
        // Unlike the summary, links are included here: they show as their own "Link" row and add
        // to the total, while the no-copy column counts only non-links.
        List<InvItem> real = scope.Items;

        b.AppendLine($"  {"Type",-14} {"Items",9} {"Share",6}  {"No copy",8}");
        b.AppendLine($"  {new string('─', 14)} {new string('─', 9)} {new string('─', 6)}  {new string('─', 8)}");
        foreach (var g in real.GroupBy(Label).OrderByDescending(g => g.Count()))
        {
            b.AppendLine($"  {Cut(g.Key, 14)} {N(g.Count()),9} {Pct(g.Count(), real.Count),6}" +
                         $"  {N(g.Count(i => !i.IsLink && !i.CanCopy)),8}");
        }
        b.AppendLine($"  {new string('─', 14)} {new string('─', 9)}");
        b.AppendLine($"  {"All",-14} {N(real.Count),9}");
        return new Report("By type", b.ToString(), [], "");
    }

    private static Report Creators(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        StringBuilder b = Head("By creator", avatar, m);
        // Links and items whose CreatorId is UUID.Zero are left out, both from the rows and from
        // the total that shares are taken over.
        List<InvItem> real = scope.Items.Where(i => !i.IsLink && i.CreatorId != UUID.Zero).ToList();
        List<IGrouping<UUID, InvItem>> made = real.GroupBy(i => i.CreatorId).OrderByDescending(g => g.Count()).ToList();

        // The first figure counts every creator, even though only the top 100 get a row.
        b.AppendLine($"{N(made.Count)} creators. The 100 you have most from:");
        b.AppendLine();
        b.AppendLine($"  {"Creator",-32} {"Items",8} {"Share",6}  Mostly");
        b.AppendLine($"  {new string('─', 32)} {new string('─', 8)} {new string('─', 6)}  {new string('─', 20)}");
        foreach (var g in made.Take(100))
        {
            // When the name isn't in m.Names, the first eight characters of the id's string form
            // stand in for it.
            string who = m.Names.TryGetValue(g.Key, out string? n) ? n : $"{g.Key.ToString()[..8]} (name not known yet)";
            // The creator's most common label; on a tie the label seen first wins, because
            // OrderByDescending keeps input order.
            string mostly = g.GroupBy(Label).OrderByDescending(t => t.Count()).First().Key;
            b.AppendLine($"  {Cut(who, 32)} {N(g.Count()),8} {Pct(g.Count(), real.Count),6}  {mostly}");
        }
        return new Report("By creator", b.ToString(), [], "");
    }

    private static Report Biggest(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        Dictionary<UUID, int> deep = Deep(m);
        StringBuilder b = Head("Biggest folders", avatar, m);

        // The inventory root is skipped, since its total covers everything below it and would
        // always head the list; only the top 60 by total are kept.
        List<InvFolder> folders = scope.Folders
            .Where(f => f.PreferredType != "root_inv")
            .OrderByDescending(f => deep.GetValueOrDefault(f.Id))
            .Take(60).ToList();
        b.AppendLine($"  {"Items",8} {"Here",7}  Folder");
        b.AppendLine($"  {new string('─', 8)} {new string('─', 7)}  {new string('─', 40)}");
        foreach (InvFolder f in folders)
            b.AppendLine($"  {N(deep.GetValueOrDefault(f.Id)),8} {N(f.Items.Count),7}  {m.PathOf(f)}");

        b.AppendLine();
        b.AppendLine("\"Items\" counts everything inside, all the way down; \"Here\" only what's directly in the folder.");
        // The same 60 folders go to the panel, in the same order.
        return new Report("Biggest folders", b.ToString(), folders, "biggest folders");
    }

    private static Report Permissions(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        List<InvItem> real = scope.Items.Where(i => !i.IsLink).ToList();
        StringBuilder b = Head("Permissions", avatar, m);

        b.AppendLine("Your permissions on each item (C copy, M modify, T transfer; - where you don't have it):");
        b.AppendLine();
        // Each distinct Perms value gets one row, most common first, with its share of non-link
        // items.
        foreach (var g in real.GroupBy(i => i.Perms).OrderByDescending(g => g.Count()))
            b.AppendLine($"  {g.Key,-5} {N(g.Count()),9} {Pct(g.Count(), real.Count),6}");

        // Sorted by full path, ignoring case; OrderBy works out each key once per item.
        List<InvItem> noCopy = real.Where(i => !i.CanCopy).OrderBy(i => Full(m, i), StringComparer.OrdinalIgnoreCase).ToList();
        b.AppendLine();
        b.AppendLine($"No-copy items: {N(noCopy.Count)}. These are the ones to be careful with: giving or rezzing moves the only one.");
        // The text stops at 200 rows, but the Report carries every no-copy item for the panel.
        foreach (InvItem i in noCopy.Take(200))
            b.AppendLine($"  {Cut(Label(i), 10)} {Full(m, i)}");
        if (noCopy.Count > 200)
            b.AppendLine($"  … and {N(noCopy.Count - 200)} more (Enter on the report lists them all).");
        return new Report("Permissions", b.ToString(), noCopy, "no-copy items");
    }

    private static Report Age(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        List<InvItem> dated = scope.Items.Where(i => !i.IsLink && i.CreatedAt > 0).OrderBy(i => i.CreatedAt).ToList();
        StringBuilder b = Head("Age", avatar, m);

        b.AppendLine("When items were made (or first given to you, for some types):");
        b.AppendLine();
        // Years with no dated items get no row at all instead of a zero row.
        List<(int Year, int Count)> years = dated.GroupBy(i => i.Created.Year).OrderBy(g => g.Key)
                                                 .Select(g => (g.Key, g.Count())).ToList();
        // Bars here are 40 wide, scaled to the busiest year.
        int max = years.Count > 0 ? years.Max(y => y.Count) : 0;
        foreach ((int year, int n) in years)
            b.AppendLine($"  {year}  {N(n),9}  {Bar(n, max, 40)}");

        b.AppendLine();
        b.AppendLine("The 40 oldest:");
        foreach (InvItem i in dated.Take(40))
            b.AppendLine($"  {i.Created:yyyy-MM-dd}  {Cut(Label(i), 10)} {Full(m, i)}");
        // The panel gets at most the 1000 oldest items, while the text lists only 40.
        return new Report("Age", b.ToString(), dated.Take(1000).ToList(), "oldest items");
    }

    private static Report Empty(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        Dictionary<UUID, int> deep = Deep(m);
        // A total of zero means no items anywhere below, though empty subfolders may still exist;
        // system folders are never offered.
        List<InvFolder> all = scope.Folders.Where(f => !f.IsSystem && deep.GetValueOrDefault(f.Id) == 0).ToList();
        HashSet<UUID> ids = all.Select(f => f.Id).ToHashSet();
        // Only the topmost empty folders are kept, those whose parent isn't empty too, so moving
        // one takes its empty subfolders along. Empty A holding empty B puts both in all but only
        // A here, giving "1 folders … 2 folders in all".
        List<InvFolder> empty = all.Where(f => !ids.Contains(f.ParentId)).OrderBy(m.PathOf, StringComparer.OrdinalIgnoreCase).ToList();

        StringBuilder b = Head("Empty folders", avatar, m);
        b.AppendLine($"{N(empty.Count)} folders with nothing in them (counting their subfolders: {N(all.Count)} folders in all).");
        b.AppendLine("Enter on this report lists them in the panel: mark and F8 to move them to Trash.");
        b.AppendLine();
        // The text stops at 500 paths; the Report still carries every top empty folder.
        foreach (InvFolder f in empty.Take(500))
            b.AppendLine("  " + m.PathOf(f));
        if (empty.Count > 500)
            b.AppendLine($"  … and {N(empty.Count - 500)} more.");
        return new Report("Empty folders", b.ToString(), empty, "empty folders");
    }

    private static Report Broken(InventoryModel m, string avatar)
    {
        Scope scope = new Scope(m);
        // A link counts as broken when its AssetId matches neither an item nor a folder anywhere
        // in the model, Library included. Links in Trash aren't checked, because only scope.Items
        // is searched.
        List<InvItem> broken = scope.Items
            .Where(i => i.IsLink && !m.Items.ContainsKey(i.AssetId) && !m.Folders.ContainsKey(i.AssetId))
            .OrderBy(i => Full(m, i), StringComparer.OrdinalIgnoreCase).ToList();

        StringBuilder b = Head("Broken links", avatar, m);
        b.AppendLine($"{N(broken.Count)} links point at something that's no longer in your inventory (deleted, given away or");
        b.AppendLine("never loaded). Outfits made in another viewer are the usual place for them. Enter lists them.");
        b.AppendLine();
        // Only the first 500 are written out, with no line saying how many were left off.
        foreach (InvItem i in broken.Take(500))
            b.AppendLine("  " + Full(m, i));
        return new Report("Broken links", b.ToString(), broken, "broken links");
    }

    private static Report TrashAndLost(InventoryModel m, string avatar)
    {
        // No Scope is built, because these are exactly the folders the other reports set aside.
        Dictionary<UUID, int> deep = Deep(m);
        StringBuilder b = Head("Trash and Lost and Found", avatar, m);
        List<InvEntry> lost = new List<InvEntry>();

        // Each folder is found by preferred type outside the Library; any type the model lacks is
        // skipped without a line.
        foreach ((string type, string name) in new[] { ("trash", "Trash"), ("lstndfnd", "Lost And Found"), ("inbox", "Received Items") })
        {
            InvFolder? f = m.Folders.Values.FirstOrDefault(x => x.PreferredType == type && !x.IsLibrary);
            if (f == null) continue;
            b.AppendLine($"{name}: {N(deep.GetValueOrDefault(f.Id))} items, {N(f.Folders.Count)} folders at the top");
            // Items sort by creation time with undated ones first, and folders get int.MaxValue so
            // they come after every item; equal keys keep their input order.
            List<InvEntry> top = f.Folders.Cast<InvEntry>().Concat(f.Items)
                                 .OrderBy(e => e is InvItem i ? i.CreatedAt : int.MaxValue).ToList();
            // Folders and undated items get ten spaces in place of a date, so names stay aligned.
            foreach (InvEntry e in top.Take(15))
                b.AppendLine($"  {(e is InvItem i2 && i2.CreatedAt > 0 ? i2.Created.ToString("yyyy-MM-dd") : "          ")}"
                             + $"  {e.Name}{(e is InvFolder fo ? "/  (" + N(deep.GetValueOrDefault(fo.Id)) + " items)" : "")}");
            if (top.Count > 15) b.AppendLine($"  … and {N(top.Count - 15)} more");
            b.AppendLine();
            // Only Lost and Found's top-level entries go to the panel, not those of Trash or
            // Received Items.
            if (type == "lstndfnd") lost.AddRange(top);
        }
        b.AppendLine("FenraLin never empties Trash; do that in another viewer when you're sure.");
        b.AppendLine("Enter on this report lists Lost and Found.");
        return new Report("Trash and Lost and Found", b.ToString(), lost, "Lost and Found");
    }

    private static Report Dups(InventoryModel m, string avatar, LeaveOut? leaveOut)
    {
        Scope scope = new Scope(m);
        // A folder is judged by its own id and an item by its parent's id. Anything for which
        // SystemAncestor with "current" returns a folder is also left out.
        bool InScope(InvEntry e) => !scope.Library.Contains(e is InvFolder f ? f.Id : e.ParentId) &&
                                    !scope.Trash.Contains(e is InvFolder g ? g.Id : e.ParentId) &&
                                    m.SystemAncestor(e, "current") == null;
        // Both searches use the same filter and the same leaveOut, so their counts agree with each
        // other.
        List<DupGroup> xact  = Duplicates.Find(m, DupMode.Asset,   InScope, null, _ => false, leaveOut);
        List<DupGroup> folders = Duplicates.Find(m, DupMode.Folders, InScope, null, _ => false, leaveOut);

        StringBuilder b = Head("Duplicates", avatar, m);
        if (leaveOut != null && !leaveOut.IsEmpty)
            b.AppendLine($"Leaving out folders named {string.Join(", ", leaveOut.Names)} (and what's in them), as in Find duplicates.").AppendLine();
        // Each group keeps one member, so a group of 3 adds 2 to the extras.
        b.AppendLine($"True copies (same asset):  {N(xact.Count)} groups, {N(xact.Sum(g => g.Members.Count - 1))} extra items");
        b.AppendLine($"Identical folders:         {N(folders.Count)} groups, {N(folders.Sum(g => g.Members.Count - 1))} extra folders");
        b.AppendLine();
        b.AppendLine("The biggest identical folders:");
        // The first 25 folder groups in the order Duplicates.Find returns them, each shown by its
        // keeper's path.
        foreach (DupGroup g in folders.Take(25))
            b.AppendLine($"  {g.Members.Count}×  {m.PathOf(g.Keeper)}");
        b.AppendLine();
        b.AppendLine("Enter on this report shows the identical folders in the panel (as Ctrl+D does, nothing marked).");
        b.AppendLine("Ctrl+D has more ways to look, and marks the extra copies for you.");
        // The panel gets every member of every identical-folder group, keepers included, along
        // with the groups themselves. The true-copy groups appear only as counts.
        return new Report("Duplicates", b.ToString(),
                          folders.SelectMany(g => g.Members).ToList(), "identical folders", folders);
    }
}
