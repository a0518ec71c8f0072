using System.Text.Json;
using System.Text.RegularExpressions;

namespace FenraLin.Model;

/// <summary>A saved search: every rule an item must meet to be listed.</summary>
public sealed class SavedSearch
{
    public Guid   Id      { get; set; } = Guid.NewGuid();
    public string Name    { get; set; } = "";
    public string Query   { get; set; } = "";    // name match: plain, "word word" (all of them), *, ? or /regex/
    public string Type    { get; set; } = "";    // "Object", "Texture", ...; "" = any
    public string Perms   { get; set; } = "";    // "", "nocopy", "nomod", "notrans", "full"
    public string Creator { get; set; } = "";    // creator name; "" = any
    public string InFolder{ get; set; } = "";    // only folders at or under this path
    public bool Descriptions { get; set; } = false;   // the query also matches descriptions
    public int  AgeDays     { get; set; } = 0;        // positive: created within this many days;
                                                      // negative: at least this many days ago; 0: any
    public bool Links      { get; set; } = false;
    public bool Trash      { get; set; } = false;     // also the Trash folder
    public bool Folders    { get; set; } = false;     // also folders

    public string Describe()                        // the rules, in words: the dialog's preview
    {
        var bits = new List<string>();
        // With no type set, folders are named too when they are asked for.
        bits.Add(Type.Length > 0 ? Type.ToLowerInvariant() + " items" : (Folders ? "items and folders" : "items"));
        if (Query.Length > 0)
            bits.Add("named \"" + Query + "\"" + (Descriptions ? " (or described so)" : ""));
        bits.Add(Perms switch { "nocopy" => "no copy", "nomod" => "no modify",
                                "notrans" => "no transfer", "full" => "full perms", _ => "" });
        if (AgeDays > 0) bits.Add($"made in the last {AgeDays} day(s)");
        if (AgeDays < 0) bits.Add($"made over {-AgeDays} day(s) ago");
        if (Creator.Length > 0) bits.Add("by \"" + Creator + "\"");
        bits.Add(InFolder.Length > 0 ? "in " + InFolder : "anywhere");
        if (Links)  bits.Add("links too");
        if (Trash)  bits.Add("Trash too");
        // The empty permissions wording (no rule) is dropped here.
        return string.Join(", ", bits.Where(p => p.Length > 0));
    }

    /// <summary>What the search finds, as rows, sorted for a folder view's compare: folders by name,
    /// then items most recent first when an age was asked for, else by name.</summary>
    public List<InvEntry> Run(InventoryModel m)
    {
        // Folders not looked at (the Library's roots, and the Trash unless asked for), with all under them.
        var skip = new HashSet<LibreMetaverse.UUID>();
        void Skip(InvFolder f)
        {
            var stack = new Stack<InvFolder>(); stack.Push(f);
            while (stack.Count > 0) { var n = stack.Pop(); skip.Add(n.Id); foreach (var c in n.Folders) stack.Push(c); }
        }
        // The Library's roots are always skipped; only the Trash depends on the Trash setting.
        foreach (var r in m.Roots.Where(r => r.IsLibrary)) Skip(r);
        if (!Trash && m.Trash is { } trash) Skip(trash);

        HashSet<LibreMetaverse.UUID>? inside = null;     // when 'in' is set: that folder and under it
        if (InFolder.Length > 0)
        {
            // A trailing slash is dropped so "Objects/" and "Objects" name the same folder.
            string want = InFolder.TrimEnd('/');
            // Every folder whose full path equals the wanted one counts, case ignored, so two
            // folders with the same path are both searched. Folders already skipped never match.
            var roots2 = m.Folders.Values.Where(f => !skip.Contains(f.Id)
                && string.Equals(m.PathOf(f), want, StringComparison.OrdinalIgnoreCase)).ToList();
            inside = new HashSet<LibreMetaverse.UUID>();
            var stack = new Stack<InvFolder>(roots2);
            while (stack.Count > 0) { var n = stack.Pop(); inside.Add(n.Id); foreach (var c in n.Folders) stack.Push(c); }
        }

        // A parent counts only when it is not skipped and, if a folder was named, lies at or under
        // it. When no folder has that path, inside stays empty and nothing matches.
        bool NotSkipped(LibreMetaverse.UUID parent) => !skip.Contains(parent) && (inside == null || inside.Contains(parent));
        long now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // AgeDays counts whole days of 86400 seconds from now: 7 keeps items made in the last
        // 604800 seconds, -1825 keeps those made over 157680000 seconds ago. An item with no
        // creation time (0 or less) fails any age rule.
        bool Fresh(InvItem i) => AgeDays == 0
            || (i.CreatedAt > 0 && (AgeDays > 0 ? now - i.CreatedAt <= AgeDays * 86400L : now - i.CreatedAt > -AgeDays * 86400L));
        bool Permitted(InvItem i) => Perms switch
        {
            "nocopy"  => !i.CanCopy,
            "nomod"   => !i.CanModify,
            "notrans" => !i.CanTransfer,
            "full"    => i.CanCopy && i.CanModify && i.CanTransfer,
            _         => true,
        };
        // The creator rule needs the creator's name to be known already; an item whose creator
        // name hasn't been looked up is left out.
        bool Creatored(InvItem i) => Creator.Length == 0
            || (m.Names.TryGetValue(i.CreatorId, out var creator) && creator.Contains(Creator, StringComparison.OrdinalIgnoreCase));

        var match = NameMatcher.Build(Query);
        // Items are filtered lazily: the rules run while the rows are sorted, after the matcher is
        // built.
        var items = m.Items.Values.Where(i => NotSkipped(i.ParentId)
            && (Links || !i.IsLink)
            && (Type.Length == 0 || TypeNames.Label(i.Type) == Type)
            && (match(i.Name) || (Descriptions && match(i.Desc)))
            && Permitted(i) && Fresh(i) && Creatored(i));
        var rows = new List<InvEntry>();
        // Folders carry no type, permissions, age or creator, so they are listed only when none of
        // those rules is set; otherwise they would pass rules they cannot meet.
        if (Folders && Type.Length == 0 && Perms.Length == 0 && AgeDays == 0 && Creator.Length == 0)
            rows.AddRange(m.Folders.Values.Where(f => !f.IsSystem && NotSkipped(f.ParentId) && match(f.Name))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase));
        // Folders go first, and items follow them in one list, so a folder view's compare keeps
        // that order.
        rows.AddRange(AgeDays != 0 ? items.OrderByDescending(i => i.CreatedAt)
                                    : items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase));
        return rows;
    }
}

/// <summary>Where saved searches live: a small JSON file in the folder MC keeps its settings in.</summary>
public static class SavedSearches
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    static string File_ => Path.Combine(AppInfo.DataDir, "searches.json");

    public static List<SavedSearch> Load()
    {
        try
        {
            // A missing file gives the examples; a file that won't read or parse gives an empty
            // list, and a file holding JSON null does too.
            if (File.Exists(File_))
                return JsonSerializer.Deserialize<List<SavedSearch>>(File.ReadAllText(File_), Json) ?? new();
        }
        catch (Exception) { return new(); }
        return Examples();
    }

    public static void Save(List<SavedSearch> list)
    {
        try
        {
            // Writing to a side file and moving it over the old one leaves the old list whole if
            // writing fails halfway.
            File.WriteAllText(File_ + ".tmp", JsonSerializer.Serialize(list, Json));
            File.Move(File_ + ".tmp", File_, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // disk full or not writable: the next try in-session still has them
    }

    // Offered when no file of saved searches exists yet.
    static List<SavedSearch> Examples() => new()
    {
        new() { Name = "No-copy objects", Type = "Object", Perms = "nocopy" },
        new() { Name = "New this week", AgeDays = 7 },
        new() { Name = "Landmarks from the last month", Type = "Landmark", AgeDays = 30 },
        new() { Name = "Demos", Query = "demo", Folders = true },
        new() { Name = "Full-perm textures", Type = "Texture", Perms = "full" },
        new() { Name = "Older than five years", AgeDays = -1825 },
    };
}

/// <summary>What a "name" rule in a saved search matches. Plain text (every word of it, in any
/// order: "attack helicopter" finds "Helicopter (Attack)"), or with *, ? and /regex/.</summary>
public static class NameMatcher
{
    public static Func<string, bool> Build(string text)
    {
        text = text.Trim();
        // An empty query matches every name.
        if (text.Length == 0) return _ => true;
        // A query of just "//" or "/" stays plain text; it needs something between the slashes to
        // count as an expression.
        if (text.Length > 2 && text.StartsWith('/') && text.EndsWith('/'))
            return Guarded(new Regex(text[1..^1], RegexOptions.IgnoreCase, Timeout));
        if (text.Contains('*') || text.Contains('?'))
            return Guarded(new Regex("^" + Regex.Escape(text).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase, Timeout));
        // Each word must appear somewhere in the name, in any order, case ignored.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return s => words.All(w => s.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    public static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);

    public static Func<string, bool> Guarded(Regex rx)
    {
        bool gaveUp = false;                         // once one name has taken this long, the search
        return s =>                                  // stops asking: a catastrophically backtracking
        {                                            // expression must not hang every poll after it
            if (gaveUp) return false;
            try { return rx.IsMatch(s); }
            catch (RegexMatchTimeoutException) { gaveUp = true; return false; }
        };
    }
}
