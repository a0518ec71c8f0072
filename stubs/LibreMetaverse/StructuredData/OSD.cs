// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Collections;
using System.Globalization;
using System.Text;

namespace LibreMetaverse.StructuredData;

public enum OSDType { Unknown, Boolean, Integer, Real, String, UUID, Date, URI, Binary, Map, Array }

/// <summary>
/// Unlike LibreMetaverse's OSDFormat, this one has no Json member.
/// </summary>
public enum OSDFormat { Xml, Binary }

/// <summary>
/// One LLSD value. The base class is the undefined value; each As* reads the value as that type
/// the way LLSD converts it, and gives the type's empty value where there is no sensible reading.
/// </summary>
public class OSD
{
    public virtual OSDType Type => OSDType.Unknown;

    public virtual bool AsBoolean() => false;
    public virtual int AsInteger() => 0;
    public virtual uint AsUInteger() => 0;
    public virtual double AsReal() => 0d;
    public virtual string AsString() => "";
    public virtual UUID AsUUID() => UUID.Zero;
    public virtual byte[] AsBinary() => Utils.EmptyBytes;
    public virtual Vector3 AsVector3() => Vector3.Zero;

    public override string ToString() => AsString();

    public static OSD FromBoolean(bool value) => new OSDBoolean(value);
    public static OSD FromInteger(int value) => new OSDInteger(value);
    public static OSD FromReal(double value) => new OSDReal(value);
    public static OSD FromString(string value) => new OSDString(value);
    public static OSD FromUUID(UUID value) => new OSDUUID(value);
    public static OSD FromBinary(byte[] value) => new OSDBinary(value);
    public static OSD FromVector3(Vector3 value) => new OSDArray { FromReal(value.X), FromReal(value.Y), FromReal(value.Z) };
}

public sealed class OSDBoolean(bool value) : OSD
{
    public override OSDType Type => OSDType.Boolean;
    public override bool AsBoolean() => value;
    public override int AsInteger() => value ? 1 : 0;
    public override uint AsUInteger() => value ? 1u : 0u;
    public override double AsReal() => value ? 1d : 0d;
    public override string AsString() => value ? "1" : "0";
    public override byte[] AsBinary() => value ? [1] : [0];
}

public sealed class OSDInteger(int value) : OSD
{
    public override OSDType Type => OSDType.Integer;
    public override bool AsBoolean() => value != 0;
    public override int AsInteger() => value;
    public override uint AsUInteger() => (uint)value;
    public override double AsReal() => value;
    public override string AsString() => value.ToString(CultureInfo.InvariantCulture);
    public override byte[] AsBinary() { var b = BitConverter.GetBytes(value); if (BitConverter.IsLittleEndian) Array.Reverse(b); return b; }
}

public sealed class OSDReal(double value) : OSD
{
    public override OSDType Type => OSDType.Real;
    public override bool AsBoolean() => !double.IsNaN(value) && value != 0d;
    // Out of range and NaN clamp rather than wrap.
    public override int AsInteger() => double.IsNaN(value) ? 0 : (int)Math.Clamp(Math.Round(value), int.MinValue, int.MaxValue);
    public override uint AsUInteger() => double.IsNaN(value) ? 0 : (uint)Math.Clamp(Math.Round(value), uint.MinValue, uint.MaxValue);
    public override double AsReal() => value;
    public override string AsString() => value.ToString("R", CultureInfo.InvariantCulture);
    public override byte[] AsBinary() { var b = BitConverter.GetBytes(value); if (BitConverter.IsLittleEndian) Array.Reverse(b); return b; }
}

public sealed class OSDString(string value) : OSD
{
    public override OSDType Type => OSDType.String;
    public override bool AsBoolean() => !string.IsNullOrEmpty(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
    public override int AsInteger() => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (int)Math.Clamp(Math.Floor(d), int.MinValue, int.MaxValue) : 0;
    public override uint AsUInteger() => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (uint)Math.Clamp(Math.Floor(d), uint.MinValue, uint.MaxValue) : 0;
    public override double AsReal() => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0d;
    public override string AsString() => value;
    public override UUID AsUUID() => UUID.TryParse(value, out var u) ? u : UUID.Zero;
    public override byte[] AsBinary() => Encoding.UTF8.GetBytes(value);
}

public sealed class OSDUUID(UUID value) : OSD
{
    public override OSDType Type => OSDType.UUID;
    public override bool AsBoolean() => value != UUID.Zero;
    public override string AsString() => value.ToString();
    public override UUID AsUUID() => value;
    public override byte[] AsBinary() => value.GetBytes();
}

public sealed class OSDDate(DateTime value) : OSD
{
    internal DateTime Value => value;
    public override OSDType Type => OSDType.Date;
    public override double AsReal() => (value - Utils.Epoch).TotalSeconds;
    public override int AsInteger() => (int)AsReal();
    public override uint AsUInteger() => (uint)AsReal();
    public override string AsString() => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ff'Z'", CultureInfo.InvariantCulture);
}

public sealed class OSDUri(string value) : OSD
{
    public override OSDType Type => OSDType.URI;
    public override string AsString() => value;
}

public sealed class OSDBinary(byte[] value) : OSD
{
    public override OSDType Type => OSDType.Binary;
    public override bool AsBoolean() => value.Length > 0 && value.Any(b => b != 0);
    // Numbers are read big-endian, as LLSD sends an unsigned 32- or 64-bit value.
    public override uint AsUInteger() => value.Length < 4 ? 0 : (uint)(value[0] << 24 | value[1] << 16 | value[2] << 8 | value[3]);
    public override int AsInteger() => (int)AsUInteger();
    public override string AsString() => Convert.ToBase64String(value);
    public override byte[] AsBinary() => value;
}

/// <summary>A map of names to values; a missing name reads as the undefined value.</summary>
public sealed class OSDMap : OSD, IDictionary<string, OSD>
{
    readonly Dictionary<string, OSD> _map = new();

    public override OSDType Type => OSDType.Map;
    public override bool AsBoolean() => _map.Count > 0;

    public OSD this[string key]
    {
        get => _map.TryGetValue(key, out var v) ? v : new OSD();
        set => _map[key] = value;
    }

    public ICollection<string> Keys => _map.Keys;
    public ICollection<OSD> Values => _map.Values;
    public int Count => _map.Count;
    public bool IsReadOnly => false;
    public void Add(string key, OSD value) => _map.Add(key, value);
    public bool ContainsKey(string key) => _map.ContainsKey(key);
    public bool Remove(string key) => _map.Remove(key);
    public bool TryGetValue(string key, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out OSD value) => _map.TryGetValue(key, out value);
    public void Clear() => _map.Clear();
    public void Add(KeyValuePair<string, OSD> item) => _map.Add(item.Key, item.Value);
    public bool Contains(KeyValuePair<string, OSD> item) => ((ICollection<KeyValuePair<string, OSD>>)_map).Contains(item);
    public void CopyTo(KeyValuePair<string, OSD>[] array, int index) => ((ICollection<KeyValuePair<string, OSD>>)_map).CopyTo(array, index);
    public bool Remove(KeyValuePair<string, OSD> item) => ((ICollection<KeyValuePair<string, OSD>>)_map).Remove(item);
    public IEnumerator<KeyValuePair<string, OSD>> GetEnumerator() => _map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A list of values.</summary>
public sealed class OSDArray : OSD, IList<OSD>
{
    readonly List<OSD> _list = new();

    public OSDArray() { }

    public override OSDType Type => OSDType.Array;
    public override bool AsBoolean() => _list.Count > 0;

    /// <summary>the first three entries as x, y and z</summary>
    public override Vector3 AsVector3()
        => _list.Count < 3 ? Vector3.Zero : new Vector3((float)_list[0].AsReal(), (float)_list[1].AsReal(), (float)_list[2].AsReal());

    public OSD this[int index] { get => _list[index]; set => _list[index] = value; }
    public int Count => _list.Count;
    public bool IsReadOnly => false;
    public void Add(OSD item) => _list.Add(item);
    public void Clear() => _list.Clear();
    public bool Contains(OSD item) => _list.Contains(item);
    public void CopyTo(OSD[] array, int index) => _list.CopyTo(array, index);
    public int IndexOf(OSD item) => _list.IndexOf(item);
    public void Insert(int index, OSD item) => _list.Insert(index, item);
    public bool Remove(OSD item) => _list.Remove(item);
    public void RemoveAt(int index) => _list.RemoveAt(index);
    public IEnumerator<OSD> GetEnumerator() => _list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
