using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using LibreMetaverse;
using LibreMetaverse.StructuredData;
using FenraLin.Model;

namespace FenraLin.Data;

/// <summary>
/// Find and load the viewers' inventory caches ("*.inv.llsd.gz").
/// <para/>Reads binary LLSD caches (through <see cref="LlsdBinaryReader"/>) as well as caches written as one
/// notation LLSD object per line.
/// </summary>
public static class ViewerCache
{
    /// <summary>Owner id of the shared Library; its cache file is named after it.</summary>
    public static readonly UUID LibraryOwner = new("ba2a564a-f0f1-4b82-9c61-b7520bfcd09f");
    /// <summary>
    /// XOR mask for "shadow_id" values; applying it twice restores the input.
    /// </summary>
    static readonly UUID MagicId = new("3c115e51-04f4-523c-9fa6-98aff1034730");
    static readonly string[] ViewerDirs = ["Firestorm_x64", "FirestormOS_x64", "Firestorm", "SecondLife",
        "Catznip64", "Catznip", "CatznipBeta", "Alchemy64", "AlchemyNext", "AlchemyBeta", "Alchemy", "Kokua",
        "BlackDragon", "CoolVLViewer", "Singularity", "Genesis", "Kirstens S24"];
    static readonly Regex Base16 = new("b16\"([0-9A-Fa-f]*)\"", RegexOptions.Compiled);
    static readonly Dictionary<string, object?> Empty = [];

    /// <summary>Candidate (dir, viewer-label) pairs, ours first (it's ours), then plausible viewer cache dirs,
    /// then any extra dirs.</summary>
    public static IEnumerable<(string Dir, string Viewer)> CandidateDirs(IEnumerable<string>? extra = null)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return (LocalCache.Dir, "FenraLin");
        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var d in ViewerDirs) yield return (Path.Combine(local, d), d);
        }
        else if (OperatingSystem.IsMacOS())
        {
            var local = Path.Combine(home, "Library", "Caches");
            foreach (var d in ViewerDirs) yield return (Path.Combine(local, d), d);
            // Also tries each viewer dir one level down, inside every subdir of ~/Library/Caches.
            if (Directory.Exists(local))
                foreach (var grp in SafeDirs(local))
                    foreach (var v in ViewerDirs) yield return (Path.Combine(grp, v), v);
        }
        else
        {
            // An empty XDG_CACHE_HOME is treated as unset.
            var local = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } x ? x : Path.Combine(home, ".cache");

            // the classic posix layout: ~/.<viewer> and its cache/ subdir, plus the XDG cache dir
            foreach (var d in ViewerDirs)
            {
                // Hidden dot-dir of the lower-cased viewer name, e.g. "Kirstens S24" becomes
                // "~/.kirstens s24".
                var posix = Path.Combine(home, "." + d.ToLowerInvariant()); // ~/.firestorm_x64 - good enough
                yield return (posix, d);    yield return (Path.Combine(posix, "cache"), d);
                // Both the viewer's own spelling and its lower-cased form are tried, since Linux
                // paths are case-sensitive.
                yield return (Path.Combine(local, d), d);  yield return (Path.Combine(local, d.ToLowerInvariant()), d);
            }
        }
        // The label is the last path segment; trailing slashes are trimmed so "/x/cache/" labels
        // as "cache".
        foreach (var e in extra ?? []) yield return (e, Path.GetFileName(e.TrimEnd('/', '\\')));
    }

    static IEnumerable<string> SafeDirs(string dir)
    {
        // An unreadable directory gives no subdirs instead of failing the whole scan.
        try { return Directory.GetDirectories(dir); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Every "*.inv.llsd.gz" we can find, newest first. De-duped by full path (case-insensitive FS).</summary>
    public static List<CacheFile> Find(IEnumerable<string>? extraDirs = null)
    {
        var found = new List<CacheFile>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (dir, viewer) in CandidateDirs(extraDirs))
        {
            if (!Directory.Exists(dir)) continue;
            IEnumerable<string> files;
            // ToList forces the enumeration inside the try, so access errors while listing are
            // caught here instead of escaping from the foreach.
            try { files = Directory.EnumerateFiles(dir, "*.inv.llsd.gz").ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var f in files)
            {
                // Full paths are compared ignoring case, so a dir reached through two candidate
                // entries, such as the two XDG spellings on a case-insensitive file system, yields
                // each file once.
                if (!seen.Add(Path.GetFullPath(f))) continue;
                if (FromPath(f, viewer) is { } cf) found.Add(cf);
            }
        }
        // Ties on save time fall back to the larger file first.
        return found.OrderByDescending(c => c.Saved).ThenByDescending(c => c.Size).ToList();
    }

    /// <summary>One cache file, if its *name* looks right ("&lt;uuid&gt;.[shadow.]inv.llsd.gz").</summary>
    public static CacheFile? FromPath(string path, string? viewer = null)
    {
        var name = Path.GetFileName(path);
        var dot = name.IndexOf('.');
        // The name must have something before its first dot; that prefix must parse as a UUID, the
        // owner id.
        if (dot <= 0 || !name.EndsWith(".inv.llsd.gz", StringComparison.OrdinalIgnoreCase)) return null;
        // Without a viewer label the containing directory's name is used, or "" at a root.
        return UUID.TryParse(name[..dot], out var owner) ? new CacheFile(path, viewer ?? new FileInfo(path).Directory?.Name ?? "", owner, new FileInfo(path).LastWriteTime, new FileInfo(path).Length) : null;
    }

    /// <summary>Open a cache file into a model, dated <see cref="CacheFile.Saved"/>. With
    /// <paramref name="includeLibrary"/>, also loads the sibling Library cache, and fills in names from the
    /// directory's <c>name.cache</c> for anyone the inventory file didn't carry a name for.</summary>
    public static InventoryModel Load(CacheFile file, bool includeLibrary = true)
    {
        var model = new InventoryModel { AgentId = file.AgentId, AsOf = file.Saved };
        LoadInto(model, file.Path, library: file.IsLibrary);

        var dir = Path.GetDirectoryName(file.Path)!;
        var libPath = Path.Combine(dir, LibraryOwner + ".inv.llsd.gz");
        // The Library cache is skipped when the file being opened is the Library itself, so it is
        // never loaded twice.
        if (includeLibrary && !file.IsLibrary && File.Exists(libPath))
            LoadInto(model, libPath, library: true);
        // TryAdd keeps names already taken from the inventory files; name.cache only fills the
        // gaps.
        foreach (var (id, name) in LoadNameCache(dir)) model.Names.TryAdd(id, name);

        // Link runs once, after the Library and names are in, so cross-file references can
        // resolve.
        model.Link();
        return model;
    }

    // ---------------------------------------------------------------- LLSD guts

    internal static void LoadInto(InventoryModel model, string path, bool library)
    {
        byte[] raw;
        using (var gz = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
        using (var ms = new MemoryStream()) { gz.CopyTo(ms); raw = ms.ToArray(); }

        // A leading '{' marks the one-object-per-line notation form; anything else, including an
        // empty file, goes to the binary reader.
        if (raw.Length > 0 && raw[0] == (byte)'{') { LoadNotationLines(model, raw, library); return; }

        // binary
        var root = new LlsdBinaryReader(raw, 4).Read();
        // The binary form must hold one map with "categories", "items" and optionally "names".
        if (root is not Dictionary<string, object?> map) throw new InvalidDataException("Inventory cache root is not a map.");

        if (map.TryGetValue("categories", out var cats) && cats is List<object?> catList)
            foreach (var c in catList) if (c is Dictionary<string, object?> cm) AddFolder(model, cm, library);
        if (map.TryGetValue("items", out var itms) && itms is List<object?> itmList)
            foreach (var it in itmList) if (it is Dictionary<string, object?> im) AddItem(model, im);
        if (map.TryGetValue("names", out var nms) && nms is Dictionary<string, object?> nameMap)
            foreach (var (k, v) in nameMap)
                if (UUID.TryParse(k, out var id) && v is string s) model.Names[id] = s;
    }

    static void AddFolder(InventoryModel model, Dictionary<string, object?> c, bool library)
    {
        var f = new InvFolder
        {
            Id       = U(c, "cat_id"),
            ParentId = U(c, "parent_id"),               // UUID.Zero at the root
            Name     = S(c, "name"),
            PreferredType = S(c, "preferred_type"),
            Version  = I(c, "version", -1),
            IsLibrary = library || B(c, "is_library"),
        };
        // A later record with the same id replaces an earlier one, so the last line or entry wins.
        model.Folders[f.Id] = f;
    }

    static void AddItem(InventoryModel model, Dictionary<string, object?> it)
    {
        // A missing or non-map permissions or sale block reads as the shared empty map, so every
        // lookup below falls back to its default.
        var perms = it.TryGetValue("permissions", out var pv) && pv is Dictionary<string, object?> pm ? pm : Empty;
        var sale  = it.TryGetValue("sale_info",   out var sv) && sv is Dictionary<string, object?> sm ? sm : Empty;

        var assetId = U(it, "asset_id");
        // Only when the plain asset id is missing or zero is "shadow_id" consulted, so a real
        // asset_id always wins.
        if (assetId == UUID.Zero && it.ContainsKey("shadow_id")) assetId = U(it, "shadow_id") ^ MagicId; // shadow_id is the asset id masked with MagicId - unmask it

        var i = new InvItem
        {
            Id          = U(it, "item_id"),
            ParentId    = U(it, "parent_id"),
            Name        = S(it, "name"),
            Desc        = S(it, "desc"),
            Type        = S(it, "type"),
            InvType     = S(it, "inv_type"),
            AssetId     = assetId,
            CreatorId   = U(perms, "creator_id"),
            LastOwnerId = U(perms, "last_owner_id"),
            GroupId     = U(perms, "group_id"),
            GroupOwned  = B(perms, "is_owner_group"),
            BaseMask    = (uint)I(perms, "base_mask",       0),
            OwnerMask   = (uint)I(perms, "owner_mask",      0),
            GroupMask   = (uint)I(perms, "group_mask",      0),
            EveryoneMask= (uint)I(perms, "everyone_mask",   0),
            NextOwnerMask=(uint)I(perms, "next_owner_mask", 0),
            SaleType    = S(sale, "sale_type") is { Length: > 0 } st ? st : "not",
            SalePrice   = I(sale, "sale_price", 0),
            CreatedAt   = I(it, "created_at", 0),
            Flags       = Flags(it),
        };
        // Same last-wins rule as folders, keyed by item id.
        model.Items[i.Id] = i;
    }

    /// <summary>Notation lines - one LLSD root object per line; blank lines are skipped and a few garbled ones
    /// are tolerated. Throws if <i>no</i> line is readable, or if too many are unreadable.</summary>
    static void LoadNotationLines(InventoryModel model, byte[] raw, bool library)
    {
        var text = System.Text.Encoding.UTF8.GetString(raw);
        int bad = 0, good = 0;
        foreach (var line0 in text.Split('\n'))
        {
            var line = line0.Trim();
            if (line.Length == 0) continue;
            // re-encode b16"..." binaries as b64"..." before parsing
            if (line.Contains("b16\"", StringComparison.Ordinal))
                line = Base16.Replace(line, m => "b64\"" + Convert.ToBase64String(Convert.FromHexString(m.Groups[1].Value)) + "\"");
            Dictionary<string, object?>? row;
            // Any parse failure counts as one bad line instead of aborting, so a few garbled lines
            // don't lose the whole cache.
            try { row = Plain(OSDParser.DeserializeLLSDNotation(line)) as Dictionary<string, object?>; } catch { bad++; continue; }
            // A line that parses but isn't a map counts as bad; a map with neither "cat_id" nor
            // "item_id" counts as neither good nor bad.
            if (row is null) { bad++; continue; }
            if (row.ContainsKey("cat_id"))  { AddFolder(model, row, library); good++; }
            else if (row.ContainsKey("item_id")) { AddItem(model, row); good++; }
        }
        // A file is accepted while unreadable lines stay within a tenth of the readable ones plus
        // ten. With 200 good lines, up to 30 bad ones pass; with 5 good lines, up to 10 pass. Zero
        // good lines always fails, even with no bad lines.
        if (good == 0 || bad > good / 10 + 10) throw new InvalidDataException($"Couldn't read this inventory cache ({bad} unreadable lines).");
    }

    static object? Plain(OSD o) => o switch
    {
        OSDMap m      => m.ToDictionary(kv => kv.Key, kv => Plain(kv.Value)),
        OSDArray a    => a.Select(Plain).ToList<object?>(),
        OSDUUID u     => u.AsUUID(),
        OSDInteger i  => i.AsInteger(),
        OSDBoolean b  => b.AsBoolean(),
        OSDBinary b   => b.AsBinary(),
        OSDReal r     => r.AsReal(),
        OSDString s   => s.AsString(),
        _             => o.Type == OSDType.Unknown ? null : o.AsString()
    };

    // ---------------------------------------------------------------- map helpers

    static bool B(Dictionary<string, object?> d, string k) => d.TryGetValue(k, out var v) && v is true;

    static UUID U(Dictionary<string, object?> d, string k) =>
        d.TryGetValue(k, out var v) && v is UUID u ? u : UUID.Zero;

    static string S(Dictionary<string, object?> d, string k) =>
        d.TryGetValue(k, out var v) && v is string s ? s : "";

    static int I(Dictionary<string, object?> d, string k, int dflt) =>
        d.TryGetValue(k, out var v) ? (v is int i ? i : v is string s && int.TryParse(s, out var j) ? j : dflt) : dflt;

    /// <summary>The item's "flags" field: an integer, a 4-byte big-endian binary or a hex string; 0 if missing
    /// or unreadable.</summary>
    static uint Flags(Dictionary<string, object?> d) => d.TryGetValue("flags", out var v) ? v switch
    {
        int i    => (uint)i,
        byte[] b when b.Length == 4 => BinaryPrimitives.ReadUInt32BigEndian(b),
        string s when uint.TryParse(s, NumberStyles.HexNumber, null, out var h) => h,
        _ => 0u
    } : 0;

    /// <summary>Agent names from the viewer's "name.cache" in <paramref name="cacheDir"/> - an XML
    /// <c>&lt;llsd&gt;&lt;map&gt;...</c> whose "agents" map holds agent id → {first,last}. An empty or
    /// "Resident" last name is left off.</summary>
    public static Dictionary<UUID, string> LoadNameCache(string cacheDir)
    {
        var names = new Dictionary<UUID, string>();
        var f = Path.Combine(cacheDir, "name.cache");
        if (!File.Exists(f)) return names;
        try
        {
            var agents = Pairs(XDocument.Load(f).Root?.Element("map")).FirstOrDefault(p => p.Key == "agents").Value;
            foreach (var (k, v) in Pairs(agents))
                if (UUID.TryParse(k, out var id))
                {
                    var first = Pairs(v).ToDictionary(p => p.Key, p => p.Value?.Value ?? "").GetValueOrDefault("first", "");
                    var last  = Pairs(v).ToDictionary(p => p.Key, p => p.Value?.Value ?? "").GetValueOrDefault("last", "");
                    // "Resident" stands in for a missing last name, so only the first name is
                    // shown.
                    names[id] = last is "" or "Resident" ? first : $"{first} {last}";
                }
        } catch (XmlException) { /* corrupt name cache: ignore - names just stay UUIDs */ }
        return names;
    }

    /// <summary>Pairs of children of an &lt;llsd&gt;&lt;map&gt;: &lt;key&gt;k&lt;/key&gt;&lt;value&gt;v&lt;/value&gt;&lt;key&gt;k2&lt;/key&gt;&lt;value&gt;v2&lt;/value&gt;.</summary>
    static IEnumerable<KeyValuePair<string, XElement?>> Pairs(XElement? map)
    {
        if (map is null || map.Name != "map") yield break;
        var kids = map.Elements().ToList();
        // Children are read as key,value pairs; an odd trailing key with no value is dropped.
        for (int i = 0; i + 1 < kids.Count; i += 2)
            yield return new KeyValuePair<string, XElement?>(kids[i].Value, kids[i + 1]);
    }
}
