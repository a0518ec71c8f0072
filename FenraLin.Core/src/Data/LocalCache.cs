using System.Buffers.Binary;
using System.IO.Compression;
using LibreMetaverse;
using FenraLin.Model;

namespace FenraLin.Data;

public static class LocalCache
{
    public const string Label = "FenraLin";

    public static string Dir
    {
        // Creates the directory on every read, so callers can write into it straight away.
        get { var d = Path.Combine(AppInfo.DataDir, "cache"); Directory.CreateDirectory(d); return d; }
    }

    /// <summary>One file per agent.</summary>
    public static string PathFor(UUID agent) => Path.Combine(Dir, agent + ".inv.llsd.gz");

    /// <summary>
    /// Written untagged ahead of the LLSD body; a reader has to consume these four bytes first.
    /// </summary>
    private const int FormatVersion = 5;

    /// <summary>
    /// The inventory as LLSD binary, GZip'd, written to a temp file and then moved into place.
    /// Written with <see cref="LlsdBinaryWriter"/>.
    /// </summary>
    public static void Save(InventoryModel model)
    {
        var path = PathFor(model.AgentId);
        var tmp = path + ".tmp";

        using (var file = File.Create(tmp))
        using (var gz = new GZipStream(file, CompressionLevel.Fastest))
        using (var w = new LlsdBinaryWriter(gz))
        {
            // Map and array counts are written up front, so each must equal the number of entries
            // that follow: 4 top-level keys, 7 per folder, 11 per item, 10 permissions, 2 sale
            // fields.
            w.RawInt(FormatVersion);
            w.BeginMap(4);
            w.Key("writer"); w.String("FenraLin " + AppInfo.Version);
            w.Key("categories"); w.BeginArray(model.Folders.Count);
            foreach (var f in model.Folders.Values)
            {
                w.BeginMap(7);
                w.Key("cat_id"); w.Uuid(f.Id);
                w.Key("parent_id"); w.Uuid(f.ParentId);
                w.Key("name"); w.String(f.Name);
                w.Key("preferred_type"); w.String(f.PreferredType);
                w.Key("version"); w.Int(f.Version);
                w.Key("type"); w.String("category");
                w.Key("is_library"); w.Bool(f.IsLibrary);
                w.EndMap();
            }
            w.EndArray();

            w.Key("items"); w.BeginArray(model.Items.Count);
            foreach (var i in model.Items.Values)
            {
                w.BeginMap(11);
                w.Key("item_id"); w.Uuid(i.Id);
                w.Key("parent_id"); w.Uuid(i.ParentId);
                w.Key("name"); w.String(i.Name);
                w.Key("desc"); w.String(i.Desc);
                w.Key("type"); w.String(i.Type);
                w.Key("inv_type"); w.String(i.InvType);
                w.Key("asset_id"); w.Uuid(i.AssetId);
                w.Key("flags"); w.Int((int)i.Flags);
                w.Key("created_at"); w.Int(i.CreatedAt);

                w.Key("permissions"); w.BeginMap(10);
                w.Key("creator_id"); w.Uuid(i.CreatorId);
                //a library item is owned by the library, not by this agent
                w.Key("owner_id"); w.Uuid(i.IsLibraryItem(model) ? ViewerCache.LibraryOwner : model.AgentId);
                w.Key("last_owner_id"); w.Uuid(i.LastOwnerId);
                w.Key("group_id"); w.Uuid(i.GroupId);
                w.Key("is_owner_group"); w.Bool(i.GroupOwned);
                w.Key("base_mask"); w.Int((int)i.BaseMask);
                w.Key("owner_mask"); w.Int((int)i.OwnerMask);
                w.Key("group_mask"); w.Int((int)i.GroupMask);
                w.Key("everyone_mask"); w.Int((int)i.EveryoneMask);
                w.Key("next_owner_mask"); w.Int((int)i.NextOwnerMask);
                w.EndMap();

                w.Key("sale_info"); w.BeginMap(2);
                w.Key("sale_type"); w.String(i.SaleType);
                w.Key("sale_price"); w.Int(i.SalePrice);
                w.EndMap();

                w.EndMap();
            }
            w.EndArray();

            //the names of the items' creators, where known, ride along
            var creators = model.Items.Values.Select(i => i.CreatorId).Where(model.Names.ContainsKey).ToHashSet();
            w.Key("names"); w.BeginMap(creators.Count);
            foreach (var id in creators) { w.Key(id.ToString()); w.String(model.Names[id]); }
            w.EndMap();

            w.EndMap();
        }

        // The using block has to close first so the gzip footer and buffered bytes are flushed
        // before the move. An exception before this point leaves the temp file and the old cache
        // untouched.
        File.Move(tmp, path, true);

        //the file is dated as of the model's snapshot
        if (model.AsOf != default) File.SetLastWriteTime(path, model.AsOf);
    }

    private static bool IsLibraryItem(this InvItem i, InventoryModel m)
        => m.Folders.TryGetValue(i.ParentId, out var f) && f.IsLibrary;
}

/// <summary>
/// Second Life's LLSD binary encoding: one type tag byte, then its payload; arrays and maps
/// close with their own end tags. This is the format we save our inventory cache in.
/// </summary>
internal sealed class LlsdBinaryWriter : IDisposable
{
    private readonly Stream _s;
    private readonly byte[] _buf = new byte[16];

    /// <summary>
    /// Disposing also disposes the stream passed in, through the BufferedStream.
    /// </summary>
    public LlsdBinaryWriter(Stream s) => _s = new BufferedStream(s, 65536); //otherwise, we are writing a few bytes at a time

    /// <summary>A big-endian four-byte integer, no tag.</summary>
    public void RawInt(int v) { BinaryPrimitives.WriteInt32BigEndian(_buf, v); _s.Write(_buf, 0, 4); }
    private void Tag(char c) => _s.WriteByte((byte)c);

    /// <summary>A four-byte length, then the UTF-8 bytes.</summary>
    private void Bytes(string text)
    {
        var b = System.Text.Encoding.UTF8.GetBytes(text);
        RawInt(b.Length);
        _s.Write(b);
    }

    /// <summary>0x7b Map opener with its entry count.</summary>
    public void BeginMap(int count)
    {
        Tag('{');
        RawInt(count);
    }
    public void EndMap() => Tag('}');

    /// <summary>0x5b Array opener with its element count.</summary>
    public void BeginArray(int count)
    {
        Tag('[');
        RawInt(count);
    }
    public void EndArray() => Tag(']');

    /// <summary>0x6b Map key, then the value written by the next method called.</summary>
    public void Key(string k)
    {
        Tag('k');
        Bytes(k);
    }

    /// <summary>0x73 string.</summary>
    public void String(string v) { Tag('s'); Bytes(v); }

    /// <summary>0x69 signed integer in four bytes.</summary>
    public void Int(int v) { Tag('i'); RawInt(v); }

    /// <summary>0x31 or 0x30.</summary>
    public void Bool(bool v) => Tag(v ? '1' : '0');

    /// <summary>0x75 Raw sixteen bytes, no length prefix.</summary>
    public void Uuid(UUID u)
    {
        Tag('u');
        // Sixteen bytes fill the whole of _buf.
        u.ToBytes(_buf, 0);
        _s.Write(_buf, 0, 16);
    }

    public void Dispose() => _s.Dispose();
}
