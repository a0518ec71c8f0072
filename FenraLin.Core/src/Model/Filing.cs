using System.Text.Json;
using System.Text.RegularExpressions;
using FenraLin.Ops;

namespace FenraLin.Model;

/// <summary>Filing rules - and the saved files themselves.</summary>
public static class Filing
{
    /// <summary>
    /// Indented output keeps the saved rules file readable and editable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string PathFor(LibreMetaverse.UUID agent)
    {
        // Creates the rules directory on every call, so both Load and Save can assume it exists;
        // one file per agent id keeps each avatar's rules apart.
        string dir = Path.Combine(AppInfo.DataDir, "rules");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"rules-{agent}.json");
    }

    public static List<FilingRule> Load(LibreMetaverse.UUID agent)
    {
        try
        {
            // A missing, unreadable or malformed file yields an empty list rather than an error; a
            // JSON "null" body also comes back empty.
            string path = PathFor(agent);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<FilingRule>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException) { /* no rules */ }
        return [];
    }

    public static void Save(LibreMetaverse.UUID agent, List<FilingRule> rules)
    {
        string path = PathFor(agent);
        // Writing to a side file and then moving it over the real one means a crash mid-write
        // leaves the old rules intact instead of a half-written file.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(rules, Json));
        File.Move(temp, path, overwrite: true);
    }

    // ---------------------------------------------------------------- the plan
    //
    // A plan is a list of moves as DATA: nothing has happened yet.

    /// <summary>
    /// The rule's pattern as a matcher: glob (* ?), /regex/, or - bare - a
    /// case-insensitive "contains". A bad regex throws an ArgumentException here.
    /// </summary>
    public static Func<string, bool> Matcher(string pattern)
    {
        pattern = pattern.Trim();
        // An empty or all-whitespace pattern matches every name, so a rule can filter on type,
        // description or creator alone.
        if (pattern.Length == 0) return _ => true;
        // Needs more than two characters, so "/" and "//" fall through to the plain "contains"
        // test instead of becoming an empty regex.
        if (pattern.Length > 2 && pattern.StartsWith('/') && pattern.EndsWith('/'))
        {
            string regex = pattern[1..^1];
            return NameMatcher.Guarded(
                new Regex(regex, RegexOptions.IgnoreCase, NameMatcher.Timeout));
        }
        if (pattern.Contains('*') || pattern.Contains('?'))
        {
            // Only * and ? are wildcards; everything else is escaped, so "a.b*" matches "a.b"
            // literally. Anchored at both ends, so the whole name must match.
            string regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return NameMatcher.Guarded(
                new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Singleline, NameMatcher.Timeout));
        }
        // Trimmed pattern, compared without regard to case or culture.
        return s => s.Contains(pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks inventory once, in folder order, and says which items each of the
    /// rules (in order, first match wins) takes and where from.
    /// </summary>
    public static (List<FilingMove> Moves, Dictionary<string, int> Skipped, List<string> Broken)
        Plan(InventoryModel m, IEnumerable<FilingRule> rules,
             Func<InvEntry, string?> whyNotMovable)
    {
        var moves = new List<FilingMove>();
        var skipped = new Dictionary<string, int>();
        var broken = new List<string>();
        // Shared across all rules, so an entry claimed by an earlier rule is never planned twice.
        var taken = new HashSet<LibreMetaverse.UUID>();
        void Skip(string why) => skipped[why] = skipped.GetValueOrDefault(why) + 1;

        foreach (FilingRule rule in rules.Where(r => r.Enabled))
        {
            InvFolder? source = m.FindFolder(rule.SourceId);
            // A rule whose folders have vanished is reported and skipped; the other rules still
            // run.
            if (source is null) { broken.Add($"\"{rule.Name}\": its source folder ({rule.SourcePath}) no longer exists"); continue; }
            InvFolder? dest = m.FindFolder(rule.DestId);
            if (dest is null) { broken.Add($"\"{rule.Name}\": its destination ({rule.DestPath}) no longer exists"); continue; }

            Func<string, bool> name;
            try { name = Matcher(rule.NamePattern); }
            catch (ArgumentException ex) { broken.Add($"\"{rule.Name}\": bad pattern ({ex.Message})"); continue; }

            bool Matches(InvEntry e)
            {
                if (!name(e.Name)) return false;
                if (e is InvItem it)
                {
                    if (rule.Type.Length > 0 && it.Type != rule.Type) return false;
                    if (rule.DescContains.Length > 0 &&
                        !it.Desc.Contains(rule.DescContains, StringComparison.OrdinalIgnoreCase)) return false;
                    return rule.Creator.Length == 0 ||
                        m.CreatorName(it).Contains(rule.Creator, StringComparison.OrdinalIgnoreCase);
                }
                // A type or description rule says nothing about a folder.
                if (rule.Type.Length > 0 || rule.DescContains.Length > 0) return false;
                return rule.Creator.Length == 0 || MainCreator(m, (InvFolder)e).Contains(rule.Creator,
                    StringComparison.OrdinalIgnoreCase);
            }

            void Consider(InvEntry e)
            {
                // The same entry can be reached again by a later rule's walk.
                if (taken.Contains(e.Id)) return;          // first match wins
                if (e is InvItem link && link.IsLink) { Skip("links"); return; }
                // Moving the destination, or a folder that holds it, into the destination would
                // create a loop.
                if (e.Id == dest.Id || e is InvFolder f && Inside(m, dest, f))
                { Skip("would go into itself"); return; }

                // A subfolder under the destination, filed directly. The name is
                // re-read per item - a creator rule names a different one each.
                string? sub = Expand(m, rule.Subfolder, e);
                // Only an existing subfolder with that name, compared without case, counts; when
                // none exists the target is null and the entry is not treated as already filed.
                InvFolder? target = sub is null ? dest
                    : dest.Folders.FirstOrDefault(x => string.Equals(x.Name, sub, StringComparison.OrdinalIgnoreCase));
                // With no subfolder, anything anywhere under the destination counts as filed; with
                // a subfolder, only a direct child of it does.
                if (target is not null &&
                    (e.ParentId == target.Id || sub is null && Inside(m, e, target)))
                { Skip("already filed"); return; }

                string? why = whyNotMovable(e);
                if (why is not null) { Skip(why); return; }
                // Marked taken only after every check passes, so a skipped entry stays open to
                // later rules.
                taken.Add(e.Id);
                moves.Add(new FilingMove(e, rule, dest, sub));
            }

            void Walk(InvFolder folder)
            {
                // Copies the list, so the live folder tree can change without breaking the
                // enumeration.
                foreach (InvFolder sub in folder.Folders.ToList())
                {
                    // Never walks into the destination, so entries already there are not planned
                    // again.
                    if (taken.Contains(sub.Id) || sub.Id == dest.Id) continue;
                    bool claimed = false;
                    if (rule.Applies != FileWhat.Items && !sub.IsSystem && Matches(sub))
                    {
                        Consider(sub);
                        // A claimed folder moves with its contents, so its subtree is not walked
                        // for separate items.
                        claimed = taken.Contains(sub.Id);
                    }
                    if (!claimed && rule.IncludeSubfolders)
                        Walk(sub);
                }
                // Items come after subfolders, so in each folder, subfolders are considered before
                // loose items.
                if (rule.Applies != FileWhat.Folders)
                foreach (InvItem it in folder.Items.ToList())
                    if (Matches(it)) Consider(it);
            }
            Walk(source);
        }
        return (moves, skipped, broken);
    }

    private static bool Inside(InventoryModel m, InvEntry e, InvFolder folder) =>
        m.Ancestors(e).Any(a => a.Id == folder.Id);

    /// <summary>The creator most of a folder's objects were made by.</summary>
    private static string MainCreator(InventoryModel m, InvFolder f)
    {
        var counts = new Dictionary<string, int>();
        // Uses an explicit stack rather than recursion; links are left out so only real objects
        // are counted.
        var stack = new Stack<InvFolder>(new[] { f });
        while (stack.Count > 0)
        {
            InvFolder current = stack.Pop();
            foreach (InvItem it in current.Items.Where(i => !i.IsLink))
            {
                string creator = m.CreatorName(it);
                counts[creator] = counts.GetValueOrDefault(creator) + 1;
            }
            foreach (InvFolder child in current.Folders) stack.Push(child);
        }
        // An empty folder has no main creator, so any creator rule fails on it; ties go to
        // whichever entry MaxBy meets first.
        return counts.Count == 0 ? "" : counts.MaxBy(kv => kv.Value).Key;
    }

    /// <summary>
    /// Replaces the subfolder template's tokens: [creator], [type], [year],
    /// [month]. For a folder, [type] becomes "Folders"; an unknown creator
    /// becomes "Unknown creator", and an item without a date "Undated". The
    /// result is held to the same rules as a hand-typed new folder name
    /// (<c>RenameRule.Valid</c>); if that leaves it empty, this returns null and
    /// the item is filed directly instead.
    /// </summary>
    private static string? Expand(InventoryModel m, string template, InvEntry e)
    {
        // A blank template means no subfolder: the entry is filed straight into the destination.
        if (template.Trim().Length == 0) return null;
        var it = e as InvItem;
        string creator = it != null ? m.CreatorName(it) : MainCreator(m, (InvFolder)e);
        // A CreatedAt of zero counts as no date, so the date tokens become "Undated" rather than
        // the 1970 epoch.
        DateTime? created = it is { CreatedAt: > 0 } ? it.Created : null;
        string named = Regex.Replace(template, @"\[(creator|type|year|month)\]", x =>
        {
            string lower = x.Groups[1].Value.ToLowerInvariant();
            return lower switch
            {
                "creator" => creator.Length > 0 && creator != InventoryModel.NoCreator ? creator : "Unknown creator",
                "type" => it == null ? "Folders" : TypeNames.Label(it.Type),
                "year" => created?.ToString("yyyy") ?? "Undated",
                _ => created?.ToString("yyyy-MM") ?? "Undated",
            };
        }, RegexOptions.IgnoreCase);
        // Runs of spaces collapse to one.
        string candidate = string.Join(' ', named.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // When the cleaned name is empty, null sends the entry to the destination itself.
        return RenameRule.Valid(candidate, out _) is { Length: > 0 } ok ? ok : null;
    }
}
