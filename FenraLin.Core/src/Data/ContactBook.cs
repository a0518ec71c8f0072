using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LibreMetaverse;
using LibreMetaverse.StructuredData;

namespace FenraLin.Data;

// Named sets of avatar keys, kept per avatar in a file of their own, together with
// nicknames and the last known display names of residents.

/// <summary>One contact set: a name, an optional colour (#RRGGBB), an optional notices
/// override, and the members — avatar keys.</summary>
public sealed class ContactSet
{
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";     // "" = none; else "#RRGGBB"
    public string Notices { get; set; } = "default";   // default | on | off — a refinement of the client's own preference
    public List<string> Members { get; set; } = new();
}

/// <summary>The avatar's contact sets and nicknames.</summary>
public sealed class ContactBook
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };
    private static readonly ConcurrentDictionary<UUID, ContactBook> Loaded = new();
    // Set on an empty book handed out because its file exists but couldn't be read.
    private bool unread;

    /// <summary>When the book last changed — stamped by <see cref="Save"/>; a loaded one
    /// keeps the stamp its file carried.</summary>
    public DateTime Changed { get; set; }

    public string Avatar { get; set; } = "";
    /// <summary>The avatar's own display name; "" until one is known.</summary>
    public string AvatarName { get; set; } = "";
    public List<ContactSet> Sets { get; set; } = new();
    /// <summary>Nicknames by avatar key.</summary>
    public Dictionary<string, string> Nicknames { get; set; } = new();
    /// <summary>The last known display name, per resident key.</summary>
    public Dictionary<string, string> Names { get; set; } = new();

    /// <summary>Where they're kept — one file per avatar.</summary>
    public static string Dir => Path.Combine(AppInfo.DataDir, "contact sets");
    private static string PathFor(UUID agent) => Path.Combine(Dir, agent.ToString() + ".json");

    /// <summary>Something in a book changed. The avatar whose book it is rides along.</summary>
    public static event Action<UUID, ContactBook>? BookChanged;

    /// <summary>The avatar's book, loaded once per program run — files are rare and the
    /// sets are read on every line.</summary>
    public static ContactBook For(UUID agent)
    {
        if (Loaded.TryGetValue(agent, out var known)) return known;
        try
        {
            if (File.Exists(PathFor(agent)))
            {
                var book = JsonSerializer.Deserialize<ContactBook>(File.ReadAllText(PathFor(agent)));
                if (book is not null) return Loaded.GetOrAdd(agent, book.Tidy());
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable file gives an empty book that is neither cached nor written over it.
            return new ContactBook { Avatar = agent.ToString(), unread = true };
        }
        // A missing file gives an empty book that already carries the avatar's key.
        return Loaded.GetOrAdd(agent, new ContactBook { Avatar = agent.ToString() });
    }

    /// <summary>A nickname from any of the loaded books, or null when none has one.</summary>
    public static string? NicknameAnywhere(UUID id)
    {
        // Iterates over a concurrent dictionary, which tolerates books being added while it runs.
        foreach (var b in Loaded.Values)   // never loads — only what's loaded is known
        {
            string? n = b.Nickname(id);
            if (n is not null) return n;
        }
        return null;
    }

    /// <summary>Their nickname, when this book has one.</summary>
    public string? Nickname(UUID id)
        => Nicknames.TryGetValue(id.ToString(), out var n) && n.Trim().Length > 0 ? n.Trim() : null;

    /// <summary>Every set that contains this resident.</summary>
    public IEnumerable<ContactSet> SetsOf(UUID id)
        => Sets.Where(s => s.Members.Contains(id.ToString()));

    /// <summary>A set by name, matched case-blind.</summary>
    public ContactSet? Find(string name) =>
        Sets.FirstOrDefault(s => s.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The colour to draw their name in — the first set with one.</summary>
    public string ColorOf(UUID id) => SetsOf(id).Select(s => s.Color).FirstOrDefault(c => c.Length > 0);

    /// <summary>A resident's notices override from the sets they're in: on = shown if any
    /// set says on, else off = muted if any set says off, else null.</summary>
    public bool? NoticesFor(UUID id)
    {
        var lines = SetsOf(id).Select(s => s.Notices).ToList();
        // on wins over off: a resident in one set set to on and another set to off still gets
        // notices.
        return lines.Contains("on") ? true : lines.Contains("off") ? false : null;
    }

    /// <summary>How a notice about this resident is shown: off when a set mutes them, both
    /// when a set turns them on while the client's preference is off, and otherwise the
    /// client's preference.</summary>
    public string NoticeMode(UUID id, string prefs)
        => NoticesFor(id) switch { false => "off", true when prefs == "off" => "both", _ => prefs };

    /// <summary>Write the book down, stamped and tidied; a write that fails is let go.</summary>
    /// <param name="changed">The stamp to keep; null stamps now.</param>
    public void Save(UUID agent, DateTime? changed = null)
    {
        // Passing a stamp keeps an imported or copied book's own time. Otherwise the save is
        // stamped now, in UTC.
        Changed = changed ?? DateTime.UtcNow;
        Avatar = agent.ToString();
        Tidy();
        if (!unread || !File.Exists(PathFor(agent)))
        try
        {
            Directory.CreateDirectory(Dir);
            string path = PathFor(agent);
            string tmp = path + ".tmp";
            // Writes to a temporary file first and then moves it over, so a crash partway never
            // leaves a half-written book.
            File.WriteAllText(tmp, ToJson());
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Caches a book that was read even when the write failed, so this run keeps the edit
        // that did not reach disk.
        if (!unread) Loaded[agent] = this;
        BookChanged?.Invoke(agent, this);
        // Nicknames live in this book, so the names shown elsewhere are told to refresh as well.
        Net.SlSession.RaiseNamesChanged();   // the picker's column follows nickname edits too
    }

    /// <summary>The book in its file's own shape, indented or compact.</summary>
    public string ToJson(bool indented = true) => JsonSerializer.Serialize(this, indented ? Json : Compact);

    /// <summary>A book from JSON text; null when the text isn't one.</summary>
    public static ContactBook? FromJson(string text)
    {
        // A read or permission error can't happen here. Only bad JSON is caught.
        try { return JsonSerializer.Deserialize<ContactBook>(text)?.Tidy(); }
        catch (JsonException) { return null; }   // a book that isn't one is a book that isn't one
    }

    /// <summary>Take the sets and nicknames from another book, and add its names to ours.</summary>
    public void TakeFrom(ContactBook other)
    {
        // Sets and nicknames are replaced wholesale, by reference, rather than merged.
        Sets = other.Sets;
        Nicknames = other.Nicknames;
        foreach (var (k, v) in other.Names) Names[k] = v;   // keep ours too — the book arriving may lack some
        AvatarName = other.AvatarName.Length > 0 ? other.AvatarName : AvatarName;   // ours unless theirs has one
    }

    /// <summary>
    /// Fills in nulls that a hand-edited or older file may carry and normalises the sets. Returns
    /// itself so loads can chain the call.
    /// </summary>
    private ContactBook Tidy()
    {
        Sets ??= [];
        Nicknames ??= [];
        Names ??= [];
        foreach (var set in Sets)
        {
            // Members that aren't keys are dropped and repeats removed, so membership checks are
            // plain string matches.
            set.Members = (set.Members ?? []).Where(m => UUID.TryParse(m, out _)).Distinct().ToList();
            // Any word other than on or off becomes default, so NoticesFor only ever sees these
            // three values.
            set.Notices = set.Notices is "on" or "off" ? set.Notices : "default";
            set.Color ??= "";
        }
        // Collected into a list first, because removing from the dictionary while enumerating it
        // would throw.
        foreach (var id in Nicknames.Where(kv => string.IsNullOrWhiteSpace(kv.Value))
                                    .Select(kv => kv.Key).ToList()) Nicknames.Remove(id);
        return this;
    }

    /// <summary>Firestorm's contact-sets file for a legacy avatar name, from whichever of
    /// its settings folders holds it, or null when none does.</summary>
    public static string? FirestormFile(string legacyName)
    {
        // Lowercase, spaces to underscores — first_last, or first_resident for a single name.
        string account = legacyName.Trim().ToLowerInvariant().Replace(' ', '_');
        // A single name such as "Ann" becomes "ann_resident". "Ann Lee" becomes "ann_lee".
        if (!account.Contains('_')) account += "_resident";
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        IEnumerable<string> roots = OperatingSystem.IsWindows()
            ? new[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) }
                .SelectMany(d => new[] { Path.Combine(d, "Firestorm_x64"), Path.Combine(d, "Firestorm") })
            : OperatingSystem.IsMacOS()
                ? (IEnumerable<string>)[Path.Combine(home, "Library", "Application Support", "Firestorm_x64"),
                                        Path.Combine(home, "Library", "Application Support", "Firestorm")]
                : [Path.Combine(home, ".firestorm_x64"), Path.Combine(home, ".firestorm")];
        // The 64-bit folder is tried first, so it wins when both folders hold the file.
        return roots.Select(r => Path.Combine(r, account, "settings_friends_groups.xml")).FirstOrDefault(File.Exists);
    }

    /// <summary>Merge Firestorm's contact sets and nicknames into this book — new sets,
    /// members and nicknames only; nothing is saved here. Returns how many of each were added.</summary>
    public (int sets, int members, int nicknames) ImportFirestorm(string file)
    {
        var data = OSDParser.DeserializeLLSDXml(File.ReadAllBytes(file)) as OSDMap;
        if (data is null) return (0, 0, 0);
        int addedSets = 0, addedMembers = 0, addedNicknames = 0;
        foreach (string key in data.Keys.ToList())
        {
            var value = data[key];
            // These are bookkeeping keys, not sets, so they are skipped.
            if (key is "globalSettings" or "extraAvs" or "All Sets" or "No Sets") continue;
            if (key == "Pseudonyms")
            {
                if (value is not OSDMap map) continue;
                foreach (string id in map.Keys.ToList())
                {
                    if (!UUID.TryParse(id, out _)) continue;
                    string nick = map[id].AsString();
                    // The "--- ---" placeholder and empty values are skipped. A nickname already
                    // in this book is never overwritten.
                    if (nick is not null and not "" and not "--- ---" && !Nicknames.ContainsKey(id))
                    { Nicknames[id] = nick; addedNicknames++; }
                }
                continue;
            }
            if (value is not OSDMap set) continue;
            // Sets are matched by name case-blind, so an existing set keeps its own colour and
            // notices and only gains members.
            var mine = Find(key);
            if (mine is null)
            {
                mine = new ContactSet { Name = key };
                Sets.Add(mine); addedSets++;
                // Each channel is clamped to 0–1 and scaled: (1, 0.5, 0) gives 255, 128, 0, which
                // is "#FF8000".
                if (set.ContainsKey("color") && set["color"] is OSDArray rgb && rgb.Count >= 3)
                    // the 0-1 reals, as #RRGGBB
                    mine.Color = "#" + rgb.Take(3).Select(c => ((int)Math.Round(Math.Clamp(c.AsReal(), 0, 1) * 255)).ToString("X2"))
                        .Aggregate(string.Concat);
                // Only notify=true is carried over, as on. Anything else leaves the new set on
                // default.
                if (set.ContainsKey("notify") && set["notify"].AsBoolean()) mine.Notices = "on";
            }
            // "friends" is a map whose keys are the members.
            if (set.ContainsKey("friends") && set["friends"] is OSDMap members)
                foreach (string id in members.Keys)
                    if (UUID.TryParse(id, out _) && !mine.Members.Contains(id))
                    { mine.Members.Add(id); addedMembers++; }
        }
        return (addedSets, addedMembers, addedNicknames);
    }
}
