// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
namespace LibreMetaverse;

/// <summary>A 128-bit id, written as lower-case hex with hyphens; its bytes go in the order of that text.</summary>
public struct UUID : IComparable<UUID>, IEquatable<UUID>
{
    public Guid Guid;

    public static readonly UUID Zero = new();

    public UUID(Guid val) => Guid = val;

    // An empty string gives Zero; anything else that is no id throws, as Guid does.
    public UUID(string val) => Guid = string.IsNullOrEmpty(val) ? Guid.Empty : new Guid(val);

    /// <summary>the 16 bytes at <paramref name="pos"/>, in network order</summary>
    public UUID(byte[] source, int pos) => Guid = new Guid(source.AsSpan(pos, 16), bigEndian: true);

    public static UUID Parse(string val) => new(val);

    public static bool TryParse(string? val, out UUID result)
    {
        // Too short for either the hyphenated or the plain 32-digit form.
        if (string.IsNullOrEmpty(val) || (val[0] == '{' && val.Length < 38) || (val.Length < 36 && val.Length != 32))
        {
            result = Zero;
            return false;
        }
        if (Guid.TryParse(val, out var g)) { result = new UUID(g); return true; }
        result = Zero;
        return false;
    }

    public static UUID Random() => new(Guid.NewGuid());

    public byte[] GetBytes() => Guid.ToByteArray(bigEndian: true);

    public void ToBytes(byte[] dest, int pos) => Guid.TryWriteBytes(dest.AsSpan(pos, 16), bigEndian: true, out _);

    public int CompareTo(UUID other) => Guid.CompareTo(other.Guid);
    public bool Equals(UUID other) => Guid == other.Guid;
    public override bool Equals(object? obj) => obj is UUID u && Equals(u);
    public override int GetHashCode() => Guid.GetHashCode();
    public override string ToString() => Guid.ToString();

    public static bool operator ==(UUID a, UUID b) => a.Guid == b.Guid;
    public static bool operator !=(UUID a, UUID b) => a.Guid != b.Guid;

    /// <summary>the two ids' bytes XORed: the session of a one-to-one IM, or a shadow asset id unmasked</summary>
    public static UUID operator ^(UUID a, UUID b)
    {
        byte[] x = a.GetBytes(), y = b.GetBytes();
        for (int i = 0; i < 16; i++) x[i] ^= y[i];
        return new UUID(x, 0);
    }
}
