using System.Text.RegularExpressions;
using FenraLin.Net;

namespace FenraLin.Model;

public sealed record DupGroup(string Label, List<InvEntry> Members, InvEntry Keeper, bool Clear)
{
    /// <summary>
    /// Compared by Id, so a member that shares the keeper's Id is never listed as an extra.
    /// </summary>
    public IEnumerable<InvEntry> Extras => Members.Where(m => m.Id != Keeper.Id);
}

/// <summary>
/// Names the user doesn't want displayed. Comma- or newline-separated, case-insensitive
/// globs (* = any run, ? = one char); a matching folder is hidden together with
/// everything in it. The list is just text, so it is reversible.
/// </summary>
public sealed class LeaveOut
{
    private readonly List<Func<string, bool>> _names;  // each name is a regex built once

    public LeaveOut(string list)
    {
        Text = list;
        // Only '*' and '?' become wildcards; every other character is escaped and matches
        // literally, so "a.b" matches only "a.b".
        _names = list.Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => new Regex("^" + Regex.Escape(n).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, NameMatcher.Timeout))
            .Select(NameMatcher.Guarded).ToList();
    }

    public string Text { get; }
    public bool IsEmpty => _names.Count == 0;
    /// <summary>
    /// Re-split from Text each call, in the same way as the patterns.
    /// </summary>
    public IReadOnlyList<string> Names => Text.Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public bool Matches(string folderName) => _names.Any(r => r(folderName.Trim()));

    /// <summary>
    /// The folders to hide — any folder whose own name matches, and everything
    /// under it (so "Trash" hides Trash and everything in it).
    /// </summary>
    public HashSet<LibreMetaverse.UUID> FoldersIn(InventoryModel m)
    {
        var hidden = new HashSet<LibreMetaverse.UUID>();
        if (IsEmpty) return hidden;
        var stack = new Stack<(InvFolder folder, bool viaParent)>(m.Roots.Select(r => (r, false)));
        while (stack.Count > 0)
        {
            var (f, viaParent) = stack.Pop();
            // Once a folder matches, every descendant is hidden without testing its own name.
            var keep = viaParent || Matches(f.Name);
            if (keep) hidden.Add(f.Id);
            // Children inherit the hidden flag through the stack, so depth doesn't need recursion.
            foreach (var sub in f.Folders) stack.Push((sub, keep));
        }
        return hidden;
    }
}
