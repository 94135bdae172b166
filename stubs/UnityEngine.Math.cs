// Stand-in for UnityEngine's value types: vectors, quaternions, matrices, colours and bounds, in
// Unity's conventions (Matrix4x4[row, column] with the translation in column 3; quaternion *
// vector rotates the vector). System.Numerics does the arithmetic.
using System.Runtime.CompilerServices;
using SN = System.Numerics;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static float Angle(Vector3 from, Vector3 to)
    {
        float length = from.magnitude * to.magnitude;
        return length < 1e-10f ? 0 : MathF.Acos(Math.Clamp(Dot(from, to) / length, -1f, 1f)) * 180f / MathF.PI;
    }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    internal SN.Vector3 N => new(x, y, z);
    internal static Vector3 From(SN.Vector3 v) => new(v.X, v.Y, v.Z);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    /// <summary>Degrees, applied about z, then x, then y.</summary>
    public static Quaternion Euler(float x, float y, float z) =>
        From(SN.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180, x * MathF.PI / 180, z * MathF.PI / 180));
    public static Quaternion Inverse(Quaternion q) => From(SN.Quaternion.Inverse(q.N));
    public static Quaternion operator *(Quaternion a, Quaternion b) => From(SN.Quaternion.Concatenate(b.N, a.N));
    public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(SN.Vector3.Transform(v.N, q.N));
    internal SN.Quaternion N => new(x, y, z, w);
    private static Quaternion From(SN.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
}

public struct Matrix4x4
{
    // Held transposed: System.Numerics keeps the translation in its fourth row.
    private SN.Matrix4x4 _n;
    /// <summary>
    /// No range check is made here: a row or column outside 0 to 3 reads or writes past the sixteen
    /// floats, unlike Unity, which throws IndexOutOfRangeException.
    /// </summary>
    public float this[int row, int column]
    {
        get => Unsafe.Add(ref _n.M11, column * 4 + row);
        set => Unsafe.Add(ref _n.M11, column * 4 + row) = value;
    }
    public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new()
    { _n = SN.Matrix4x4.CreateScale(scale.N) * SN.Matrix4x4.CreateFromQuaternion(rotation.N) * SN.Matrix4x4.CreateTranslation(position.N) };
    public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(SN.Vector3.Transform(point.N, _n));
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color gray => new(.5f, .5f, .5f);
    public static Color red => new(1, 0, 0);
    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
}

public static class Mathf { public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f); }
