// Part of the stand-in for the LibreMetaverse library and a grid (see README.md).
using System.Globalization;

namespace LibreMetaverse;

/// <summary>A point on a texture or a plane.</summary>
public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static float DistanceSquared(Vector2 a, Vector2 b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "<{0}, {1}>", X, Y);
}

/// <summary>A position or direction in a region, in metres.</summary>
public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public static readonly Vector3 Zero = new();
    public static readonly Vector3 UnitX = new(1f, 0f, 0f);

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static float Distance(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "<{0}, {1}, {2}>", X, Y, Z);

    public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
    public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    /// <summary>the vector turned by the rotation</summary>
    public static Vector3 operator *(Vector3 v, Quaternion r)
    {
        float rw = -r.X * v.X - r.Y * v.Y - r.Z * v.Z;
        float rx = r.W * v.X + r.Y * v.Z - r.Z * v.Y;
        float ry = r.W * v.Y + r.Z * v.X - r.X * v.Z;
        float rz = r.W * v.Z + r.X * v.Y - r.Y * v.X;
        return new Vector3(-rw * r.X + rx * r.W - ry * r.Z + rz * r.Y,
                           -rw * r.Y + ry * r.W - rz * r.X + rx * r.Z,
                           -rw * r.Z + rz * r.W - rx * r.Y + ry * r.X);
    }
}

/// <summary>A position on the whole grid, in metres.</summary>
public struct Vector3d : IEquatable<Vector3d>
{
    public double X;
    public double Y;
    public double Z;

    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Vector3d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "<{0}, {1}, {2}>", X, Y, Z);
}

/// <summary>A rotation.</summary>
public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public static readonly Quaternion Identity = new(0f, 0f, 0f, 1f);

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    /// <summary>the rotation as roll (about X), pitch (about Y) and yaw (about Z), in radians</summary>
    public void GetEulerAngles(out float roll, out float pitch, out float yaw)
    {
        float sinp = 2f * (W * Y - Z * X);
        roll = MathF.Atan2(2f * (W * X + Y * Z), 1f - 2f * (X * X + Y * Y));
        pitch = MathF.Abs(sinp) >= 1f ? MathF.CopySign(MathF.PI / 2f, sinp) : MathF.Asin(sinp);
        yaw = MathF.Atan2(2f * (W * Z + X * Y), 1f - 2f * (Y * Y + Z * Z));
    }

    public bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override bool Equals(object? obj) => obj is Quaternion q && Equals(q);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "<{0}, {1}, {2}, {3}>", X, Y, Z, W);

    /// <summary>a turned by a, then by b, as the grid composes rotations (a child's by its root's)</summary>
    public static Quaternion operator *(Quaternion a, Quaternion b)
        => new(b.W * a.X + b.X * a.W + b.Y * a.Z - b.Z * a.Y,
               b.W * a.Y + b.Y * a.W + b.Z * a.X - b.X * a.Z,
               b.W * a.Z + b.Z * a.W + b.X * a.Y - b.Y * a.X,
               b.W * a.W - b.X * a.X - b.Y * a.Y - b.Z * a.Z);
}

/// <summary>A colour with alpha, each 0 to 1.</summary>
public struct Color4
{
    public float R;
    public float G;
    public float B;
    public float A;

    /// <summary>
    /// Stores the four values as given, with no range check, unlike LibreMetaverse, whose Color4
    /// constructor throws an ArgumentException when a component is above 1 and clamps the others to
    /// 0 to 1.
    /// </summary>
    public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
}
