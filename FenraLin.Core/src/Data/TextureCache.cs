/*
 * Keeps fetched texture bytes on disk, one file per asset id in a "textures" folder under the data
 * folder, so they can be read back instead of fetched again. Get and Put ignore the zero id;
 * turning Enabled off stops Put only, so Get still returns earlier files.
 */
using System.IO;
using LibreMetaverse;

namespace FenraLin.Data;

/// <summary>Disk cache of fetched J2K textures. Textures are immutable, so cache-forever is fine (a re-upload gets a new id).
/// Layout: textures/&lt;uuid&gt;.j2c under the data folder.</summary>
public static class TextureCache
{
    public static bool Enabled { get; set; } = true;

    private static string Dir
    {
        // Creates the folder on each access, so no caller has to make it first.
        get { string d = Path.Combine(AppInfo.DataDir, "textures"); Directory.CreateDirectory(d); return d; }
    }

    static string PathFor(UUID asset) => Path.Combine(Dir, asset + ".j2c");

    public static byte[]? Get(UUID asset)
    {
        if (asset == UUID.Zero) return null;
        try { return File.Exists(PathFor(asset)) ? File.ReadAllBytes(PathFor(asset)) : null; }
        catch (IOException) { return null; }
    }

    public static void Put(UUID asset, byte[] data)
    {
        if (asset == UUID.Zero || !Enabled) return;
        try
        {
            // Writing to a .tmp file and then moving it means Get never reads a half-written
            // texture; Stats counts only .j2c files, so a leftover .tmp is not included.
            string tmp = PathFor(asset) + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, PathFor(asset), overwrite: true);
        }
        catch (IOException) { }
    }

    public static (int Files, long Bytes) Stats()
    {
        try { var f = new DirectoryInfo(Dir).GetFiles("*.j2c"); return (f.Length, f.Sum(x => x.Length)); } catch (IOException) { return (0, 0); }
    }

    public static void Clear()
    {
        // Deletes files in subfolders and stray .tmp files too, but leaves the folders themselves.
        try { foreach (string f in Directory.EnumerateFiles(Dir, "*", SearchOption.AllDirectories)) File.Delete(f); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
