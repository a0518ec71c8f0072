/*
 * Keeps user-chosen click spots for each hud in a JSON file under the data directory. The file is
 * read once, on first use, into a static dictionary that later calls work from. Every public call
 * takes the Gate lock before it touches that dictionary. Save and Remove change one entry, then
 * rewrite the whole dictionary to disk.
 */
using System.Text.Json;
using LibreMetaverse;

namespace FenraLin.Data;

/// <summary>
/// User-saved hud click spots, keyed by item uuid (or by name when there is no uuid).
/// </summary>
public static class HudMaps
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppInfo.DataDir, "hud maps.json");

    private static Dictionary<string, HudMap>? _maps;

    private static Dictionary<string, HudMap> Maps()
    {
        // The loaded dictionary is kept even when empty, so a missing or unreadable file is never
        // retried in this process.
        if (_maps != null) return _maps;
        try
        {
            if (File.Exists(FilePath))
                if (JsonSerializer.Deserialize<Dictionary<string, HudMap>>(File.ReadAllText(FilePath)) is { } m)
                    return _maps = m;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return _maps = new();
    }

    /// <summary>
    /// With a zero uuid and the name "Radar", the key is "name:Radar".
    /// </summary>
    private static string Key(UUID item, string name) => item != UUID.Zero ? item.ToString() : "name:" + name;

    public static List<HudSpot> For(UUID item, string name)
    {
        lock (Gate)
        {
            var m = Maps();
            // A copy is returned, so callers cannot change the stored list outside the lock.
            if (m.TryGetValue(Key(item, name), out var hm)) return hm.Spots.ToList();

            //another copy of the hud keeps the name but not the item uuid
            return m.Values.FirstOrDefault(x => x.Name == name && x.Spots.Count > 0)?.Spots.ToList()
                ?? [];
        }
    }

    public static void Save(UUID item, string name, HudSpot spot)
    {
        lock (Gate)
        {
            var m = Maps();
            var k = Key(item, name);
            // A new entry starts from For's copy, so a hud copy with a fresh uuid inherits the
            // spots saved under its name. The nested For call re-enters Gate, which the same
            // thread may do.
            if (!m.TryGetValue(k, out var hm)) m[k] = hm = new() { Name = name, Spots = For(item, name) };
            hm.Name = name;
            // Labels match ignoring case, so saving "Menu" replaces a stored "menu".
            hm.Spots.RemoveAll(s => s.Label.Equals(spot.Label, StringComparison.OrdinalIgnoreCase));
            hm.Spots.Add(spot);
            Write(m);
        }
    }

    public static bool Remove(UUID item, string name, string label)
    {
        lock (Gate)
        {
            var m = Maps();
            var k = Key(item, name);
            // The file is rewritten only when a spot is actually removed.
            if (!m.TryGetValue(k, out var hm)) m[k] = hm = new() { Name = name, Spots = For(item, name) };
            var removed = hm.Spots.RemoveAll(s => s.Label.Equals(label, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed) Write(m);
            return removed;
        }
    }

    private static void Write(Dictionary<string, HudMap> m)
    {
        try
        {
            Directory.CreateDirectory(AppInfo.DataDir);
            // Writing to a temp file first, then moving it over, means the saved file is swapped
            // whole.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(m, Json));
            File.Move(tmp, FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
