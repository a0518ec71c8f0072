using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

using LibreMetaverse;

using FenraLin.Data;
using FenraLin.Model;

namespace FenraLin.UI;

// Cleanup – a separate list of things to look through. It never changes your inventory by
// itself: it only shows what you have decided about each item.
sealed record CleanupTag(CleanupEntry Entry, InvEntry? Real, string Status);

sealed class CleanupSpace
{
    private readonly UUID _agent;
    public InvFolder Folder { get; }
    public CleanupSpace(UUID agent)
    {
        _agent = agent;
        Folder = new InvFolder
        {
            Id = GroupsSpace.Mix(agent, 193, 0),
            ParentId = UUID.Zero,
            Name = "Cleanup",
            PreferredType = "virtual",
            IsVirtual = true
        };
    }

    public static CleanupTag? TagOf(InvEntry e) => e.Tag as CleanupTag;
    public int Count => Folder.Items.Count;

    public static string Label(string decision) => decision switch
    {
        "keep" => "to keep",
        "sort" => "to sort",
        "delete" => "to delete",
        _ => "undecided"
    };

    // Most urgent first: deletes, then sorting, then what you've not decided on yet, then
    // what you mean to keep anyway.
    private static int Order(string decision) => decision switch
    {
        "delete" => 0,
        "sort" => 1,
        "undecided" => 2,
        _ => 3
    };

    // Rebuilds the list from the file. When online, entries whose item can no longer be
    // found or is in the Trash are dropped from the list.
    public void Set(InventoryModel m, bool online)
    {
        var list = CleanupList.For(_agent);
        var missing = new List<UUID>();
        // The folder is rebuilt in full on every call, so rows for entries no longer on the list
        // disappear.
        Folder.Items.Clear();
        var counts = new Dictionary<string, int>();
        lock (m)
        {
            // Sorted by urgency, then by name ignoring case, so the virtual folder needs no
            // sorting of its own.
            foreach (var e in list.Snapshot().OrderBy(e => Order(e.Decision))
                                   .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                var id = UUID.Parse(e.Id);
                InvEntry? real = e.Folder
                    ? m.Folders.GetValueOrDefault(id)
                    : m.Items.GetValueOrDefault(id);
                var status = real == null ? "not found" :
                    m.SystemAncestor(real, "trash") != null ? "in Trash" : "";
                // Offline, a missing or trashed item may just not be loaded yet, so it stays
                // listed with its status; only online is it taken off the list.
                if (online && status.Length > 0) { missing.Add(id); continue; }
                counts[e.Decision] = counts.GetValueOrDefault(e.Decision) + 1;
                // The place is the path of the parent folder; when the parent is not in the model,
                // the entry's own path is used instead.
                var place = real == null ? "" : m.PathOf(m.FindFolder(real.ParentId) ?? real);
                // The row id is derived from the entry id, so the same entry gets the same row id
                // on every rebuild.
                Folder.Items.Add(new InvItem
                {
                    Id = GroupsSpace.Mix(id, 194, 0),
                    ParentId = Folder.Id,
                    Name = (real?.Name ?? e.Name) + (e.Folder ? "/" : "")
                           + (status.Length > 0 ? " (" + status + ")" : ""),
                    Type = Label(e.Decision),
                    Desc = string.Join(" · ", new[]
                    {
                        e.Note,
                        place.Length > 0 ? "in " + place : "",
                        "F4: decide · F8: off the list or to Trash"
                    }.Where(s => s.Length > 0)),
                    CreatedAt = (int)new DateTimeOffset(DateTime.SpecifyKind(e.Added,
                                   DateTimeKind.Utc)).ToUnixTimeSeconds(),
                    IsVirtual = true,
                    Tag = new CleanupTag(e, real, status)
                });
            }
        }
        // Entries dropped while building are removed from the stored list only after the loop, so
        // the list being iterated is a snapshot and the model lock is no longer held.
        if (missing.Count > 0) list.Remove(_agent, missing, true);
        // The summary follows the same urgency order and leaves out decisions with no entries,
        // e.g. "2 to delete, 1 undecided".
        var parts = new[] { "delete", "sort", "undecided", "keep" }
            .Where(counts.ContainsKey)
            .Select(d => d == "undecided" ? $"{counts[d]} undecided" : $"{counts[d]} {Label(d)}");
        // An empty list shows the bare name, with no empty brackets.
        Folder.Name = Folder.Items.Count == 0 ? "Cleanup" : "Cleanup (" + string.Join(", ", parts) + ")";
    }
}

// What to do with an item: its decision, and a note to yourself about it. The list is MC's
// own. Nothing here ever moves an item.
sealed class CleanupDialog : NcDialog
{
    private readonly RadioButton[] _choices;
    private readonly bool _keepNotes;
    public string? NoteText { get; private set; }   // null = keep what's there (a bulk add without a note)
    private readonly TextBox _note = new()
        { PlaceholderText = "a note to yourself (optional): why, or where it should go" };
    public string Decision { get; private set; } = "undecided";

    public CleanupDialog(string title, string what, string decision, string? note) : base(title, 520)
    {
        AddLabel(what);
        _choices = CleanupList.Decisions.Select(d => new RadioButton
        {
            GroupName = "decision", Tag = d,
            IsChecked = d == decision,
            Content = d switch
            {
                "keep" => "Keep: it stays as it is",
                "sort" => "Sort: it belongs somewhere else",
                "delete" => "Delete: it goes to Trash when you're ready",
                _ => "Not decided yet"
            }
        }).ToArray();
        foreach (var c in _choices) Add(c);

        AddLabel("Note:");
        _note.Text = note ?? "";
        // A null note marks a bulk add, where each item may already hold a different note.
        _keepNotes = note == null;
        if (_keepNotes) _note.PlaceholderText = "(each keeps its own note unless you type one)";
        Add(_note);
        AddLabel("The list is MC's own: nothing changes in your inventory until you move or "
               + "delete things from it.", Note);
        AddButtons();
        Opened += (_, _) => _choices.FirstOrDefault(c => c.IsChecked == true)?.Focus();
    }

    protected override void OnOk()
    {
        // If no choice is checked, the decision falls back to "undecided".
        Decision = _choices.FirstOrDefault(c => c.IsChecked == true)?.Tag as string ?? "undecided";
        var note = _note.Text ?? "";
        // With several items and no note given, a blank note means null, so each item keeps its
        // own; otherwise the trimmed text, even empty, replaces the note.
        NoteText = _keepNotes && note.Trim().Length == 0 ? null : note.Trim();
        base.OnOk();
    }
}
