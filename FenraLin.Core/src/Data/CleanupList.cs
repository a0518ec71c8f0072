using LibreMetaverse;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FenraLin.Data;

// What an avatar wants cleared up from their inventory, one file per avatar: items and
// folders, each with a decision (undecided / keep / sort / delete) and an optional note.

/// <summary>An avatar's list of inventory items and folders to clear up.</summary>
public sealed partial class CleanupList
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The decision words an entry can carry.</summary>
    public static readonly string[] Decisions = ["undecided", "keep", "sort", "delete"];

    /// <summary>Where the lists live — one file per avatar.</summary>
    public static string Dir => Path.Combine(AppInfo.DataDir, "cleanup");

    private static string PathFor(UUID agent) => Path.Combine(Dir, agent.ToString() + ".json");

    /// <summary>The decision word a user typed or a tool sent, as one of the list's own:
    /// later and ? are undecided, to keep is keep, move and to sort are sort, trash and
    /// to delete mean delete. null for anything else.</summary>
    public static string Decision(string s)
        => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "undecided" or "later" or "?" or "" => "undecided",
            "keep" or "to keep" => "keep",
            "sort" or "move" or "to sort" => "sort",
            "delete" or "trash" or "to delete" => "delete",
            _ => null,
        };

    public List<CleanupEntry> Entries { get; set; } = [];

    /// <summary>One of them changed — to refresh any window still showing it.</summary>
    public static event Action<UUID>? ListChanged;

    /// <summary>
    /// One list per avatar for the run; every caller shares it, so edits go through lock(this) on
    /// that instance.
    /// </summary>
    private static readonly ConcurrentDictionary<UUID, CleanupList> Loaded = new();

    /// <summary>
    /// The avatar's list, read from its file the first time it's asked for. A missing, unreadable
    /// or malformed file gives an empty list instead of an error.
    /// </summary>
    public static CleanupList For(UUID agent)
        => Loaded.GetOrAdd(agent, a =>
        {
            try
            {
                if (File.Exists(PathFor(a)))
                {
                    var list = JsonSerializer.Deserialize<CleanupList>(File.ReadAllText(PathFor(a)));
                    if (list is not null)
                    {
                        // Entries whose id isn't a key are dropped, so every later lookup by
                        // id.ToString() compares against a real key.
                        list.Entries.RemoveAll(e => !UUID.TryParse(e.Id, out _));
                        foreach (var e in list.Entries)
                            e.Decision = Decision(e.Decision) ?? "undecided";   // unknown words from an old save
                        return list;
                    }
                }
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
            return new CleanupList();
        });

    /// <summary>Copies of the entries, taken under the lock — never the live list,
    /// which may be rewritten while the copies are read.</summary>
    public List<CleanupEntry> Snapshot() { lock (this) return Entries.Select(e => new CleanupEntry { Id = e.Id, Folder = e.Folder, Name = e.Name, Decision = e.Decision, Note = e.Note, Added = e.Added }).ToList(); }

    /// <summary>Is this one in there already?</summary>
    public bool Contains(UUID id) { lock (this) return Entries.Any(e => e.Id == id.ToString()); }

    /// <summary>
    /// Puts things on the list, or refreshes their names if they are already there. A null decision
    /// or note leaves the current one alone. Returns how many were new.
    /// </summary>
    public int Add(UUID agent, IEnumerable<(UUID id, bool folder, string name)> things, string? decision, string? note)
    {
        int added = 0;
        lock (this)
            foreach (var (id, folder, name) in things)
            {
                var entry = Entries.FirstOrDefault(x => x.Id == id.ToString());
                if (entry is null)
                {
                    // A new entry begins with the default decision and records when it was added
                    // in UTC.
                    Entries.Add(entry = new CleanupEntry { Id = id.ToString(), Folder = folder, Name = name, Added = DateTime.UtcNow });
                    added++;
                }
                // The name is refreshed even on an existing entry, so the list follows renames in
                // the inventory.
                entry.Name = name;                      // the item's name today
                if (decision is not null) entry.Decision = decision;
                if (note is not null) entry.Note = note.Trim();
            }
        // Saves even when nothing was new, because a name, decision or note may have changed.
        Save(agent, false);
        return added;
    }

    /// <summary>Per entry: decision only when given, note only when given (however
    /// short). Returns how many were on the list.</summary>
    public int Set(UUID agent, IEnumerable<UUID> ids, string? decision, string? note)
    {
        int set = 0;
        lock (this)
            foreach (var id in ids)
            {
                var entry = Entries.FirstOrDefault(x => x.Id == id.ToString());
                if (entry is null) continue;
                if (decision is not null) entry.Decision = decision;
                if (note is not null) entry.Note = note.Trim();
                set++;
            }
        // Nothing on the list matched, so there is no write and no change notice.
        if (set > 0) Save(agent, false);
        return set;
    }

    /// <summary>
    /// Takes the ids off the list and returns how many went. quiet is passed on to Save.
    /// </summary>
    public int Remove(UUID agent, IEnumerable<UUID> ids, bool quiet = false)
    {
        // A set gives one lookup per entry inside the lock, and repeated ids collapse to one.
        var gone = ids.Select(i => i.ToString()).ToHashSet();
        int removed;
        lock (this) removed = Entries.RemoveAll(e => gone.Contains(e.Id));
        if (removed > 0) Save(agent, quiet);
        return removed;
    }

    /// <summary>
    /// Writes the list to the avatar's file and, unless quiet, tells any window showing it.
    /// </summary>
    private void Save(UUID agent, bool quiet)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            string path = PathFor(agent);
            string tmp = path + ".tmp";
            // A temporary file moved over the old one, so a crash partway never leaves half a list.
            lock (this) File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        if (!quiet) ListChanged?.Invoke(agent);
    }
}
