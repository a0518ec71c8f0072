using System.IO;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Data;

/// <summary>Disk cache for notecard/script bodies, keyed by the backend asset id. Text never expires — we always re-fetch the item fresh (its UUID may be stale and give 404), but the body behind that asset id is immutable, so once we have it we never need to ask the grid for it again. Read-only: we never write text back.
/// Layout: text/&lt;asset&gt;.txt under the data folder.</summary>
public static class TextCache
{
    /// <summary>
    /// When false, Put stores nothing, but Get and Raw still return bodies already on disk.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    static string Dir
    {
        // Creates the folder on every access, so callers never hit a missing directory.
        get { string d = Path.Combine(AppInfo.DataDir, "text"); Directory.CreateDirectory(d); return d; }
    }

    static string PathFor(UUID asset) => Path.Combine(Dir, asset + ".txt");

    /// <summary>The key we store under for a fetched item: its asset id when it has one (only the backend client fills those), otherwise its item id — so the OpenSim client's text is still cached by what it fetched it by.</summary>
    public static UUID KeyFor(InvItem it) => it.AssetId != UUID.Zero ? it.AssetId : it.Id;

    public static string? Get(UUID asset)
    {
        // A zero id has no stable body behind it, so it is never looked up or stored.
        if (asset == UUID.Zero) return null;
        string p = PathFor(asset);
        try { return File.Exists(p) ? File.ReadAllText(p) : null; } catch (IOException) { return null; }
    }

    /// <param name="raw">The full fetched body including any embedded <c>[Content] = [[item-id:asset-id|name]]</c> markers, kept alongside for relaunching other viewers; pass nothing for items without any.</param>
    public static void Put(UUID asset, string? text, string? raw = null)
    {
        if (asset == UUID.Zero || !Enabled) return;
        try
        {
            // Writes in place with no temp file, so an interrupted write can leave a truncated
            // body that Get returns as if complete.
            File.WriteAllText(PathFor(asset), text ?? "");
            // The raw sits beside the body as "<asset>.txt.embedded"; Stats matches only "*.txt",
            // so raws are not counted.
            string rp = PathFor(asset) + ".embedded";
            // Deleting a stale raw keeps HasEmbeddedItems from reporting markers the new body no
            // longer has.
            if (raw != null) File.WriteAllText(rp, raw);
            else if (File.Exists(rp)) File.Delete(rp);
        }
        catch (IOException) { }
    }

    /// <summary>What was fetched from the grid for this asset, before <see cref="Text.SanitizeNotecard"/> — markers and all. Null when there weren't any (a plain notecard) or the stored raw is empty.</summary>
    public static string? Raw(UUID asset)
    {
        if (asset == UUID.Zero) return null;
        try
        {
            string p = PathFor(asset) + ".embedded";
            if (!File.Exists(p)) return null;
            string raw = File.ReadAllText(p);
            // An empty stored raw reads back as null, the same as no raw at all.
            return raw.Length > 0 ? raw : null;
        }
        catch (IOException) { return null; }
    }

    public static (int Files, long Bytes) Stats()
    {
        // Example: three bodies of 100, 200 and 300 bytes give (3, 600).
        try { var f = new DirectoryInfo(Dir).GetFiles("*.txt"); return (f.Length, f.Sum(x => x.Length)); } catch (IOException) { return (0, 0); }
    }

    public static void Clear()
    {
        // Removes bodies and raws alike, but not subfolders.
        try { foreach (string f in Directory.EnumerateFiles(Dir)) File.Delete(f); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>True when a raw with embed markers was stored for this asset. Cheap single <c>File.Exists</c> probe.</summary>
    public static bool HasEmbeddedItems(UUID asset) => asset != UUID.Zero && File.Exists(PathFor(asset) + ".embedded");
}
