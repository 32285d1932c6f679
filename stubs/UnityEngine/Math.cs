// Stand-in for Unity's math types: vectors, Quaternion, Matrix4x4, Mathf, Color, Rect, Bounds and Random.
using System;
using System.Globalization;

namespace UnityEngine;

/// <summary>
/// Vector, quaternion, matrix, colour, rectangle, bounds and random-number types for 3D math:
/// quaternions are built from axis angles and composed in the Euler order z, x, y, matrices are
/// kept as four columns, and Random is a xorshift128 generator whose four words are seeded by
/// InitState.
/// </summary>
public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    public static Vector2 zero => new Vector2(0f, 0f);
    public static Vector2 one => new Vector2(1f, 1f);
    public float magnitude => Mathf.Sqrt(x * x + y * y);
    public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
}

public struct Vector3 : IEquatable<Vector3>
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    /// <summary>
    /// In this stub, any index other than 0 or 1 reads z (5 or -1 gives z), and the setter changes
    /// nothing for an index outside 0 to 2; Unity throws IndexOutOfRangeException for an index
    /// outside 0 to 2 in both directions.
    /// </summary>
    public float this[int i]
    {
        get => i == 0 ? x : i == 1 ? y : z;
        set => this = new Vector3(i == 0 ? value : x, i == 1 ? value : y, i == 2 ? value : z);
    }
    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
    public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
    public static float Angle(Vector3 a, Vector3 b)
    {
        float den = Mathf.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
        return den < 1e-15f ? 0f : Mathf.Acos(Mathf.Clamp(Dot(a, b) / den, -1f, 1f)) * Mathf.Rad2Deg;
    }
    // Spherical interpolation of direction and length, as Unity does.
    public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
    {
        t = Mathf.Clamp01(t);
        if (a.magnitude < 1E-05f || b.magnitude < 1E-05f) return LerpUnclamped(a, b, t);
        var turn = Quaternion.FromToRotation(a, b);
        return Quaternion.SlerpUnclamped(Quaternion.identity, turn, t) * a.normalized * Mathf.Lerp(a.magnitude, b.magnitude, t);
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
    public override bool Equals(object o) => o is Vector3 v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    /// <summary>
    /// In this stub, any index other than 0, 1 or 2 reads w (4 or -1 gives w); Unity throws
    /// IndexOutOfRangeException instead.
    /// </summary>
    public float this[int i] => i == 0 ? x : i == 1 ? y : i == 2 ? z : w;
    public static float Dot(Vector4 a, Vector4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
}

public struct Quaternion : IEquatable<Quaternion>
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    public Quaternion normalized
    {
        get
        {
            float m = Mathf.Sqrt(Dot(this, this));
            return m < 1e-20f ? identity : new Quaternion(x / m, y / m, z / m, w / m);
        }
    }

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        axis = axis.normalized;
        float h = angle * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(h);
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(h));
    }
    // Unity's Euler order: z, then x, then y.
    public static Quaternion Euler(float x, float y, float z)
        => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
    // Read back from the rotation matrix of that order, each angle in [0, 360).
    public Vector3 eulerAngles
    {
        get
        {
            var q = normalized;
            float m12 = 2f * (q.y * q.z - q.w * q.x);
            float ex = Mathf.Asin(Mathf.Clamp(-m12, -1f, 1f)), ey, ez = 0f;
            if (Mathf.Abs(m12) < 0.99999f)
            {
                ey = Mathf.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y));
                ez = Mathf.Atan2(2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z));
            }
            else ey = Mathf.Atan2(-2f * (q.x * q.z - q.w * q.y), 1f - 2f * (q.y * q.y + q.z * q.z));
            return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
        }
        set => this = Euler(value);
    }
    static float Wrap(float radians)
    {
        float r = Mathf.Repeat(radians * Mathf.Rad2Deg, 360f);
        return r >= 359.9999f ? 0f : r;
    }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    // Turns forward onto the direction, then rolls about it until up lies in the plane of up and direction.
    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
        var f = forward.normalized;
        var u = Vector3.Cross(f, Vector3.Cross(up, f));
        var q = FromToRotation(Vector3.forward, f);
        if (f == Vector3.zero || u.sqrMagnitude < 1e-12f) return f == Vector3.zero ? identity : q;
        var v = q * Vector3.up;
        return AngleAxis(Mathf.Atan2(Vector3.Dot(Vector3.Cross(v, u), f), Vector3.Dot(v, u)) * Mathf.Rad2Deg, f) * q;
    }
    public static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        var axis = Vector3.Cross(from, to);
        float angle = Vector3.Angle(from, to);
        if (axis.sqrMagnitude < 1e-12f)
        {
            if (angle < 90f) return identity;
            axis = Vector3.Cross(from, Mathf.Abs(from.normalized.x) < 0.9f ? Vector3.right : Vector3.up);
        }
        return AngleAxis(angle, axis);
    }
    public static float Angle(Quaternion a, Quaternion b)
    {
        float d = Mathf.Min(Mathf.Abs(Dot(a, b)), 1f);
        return d > 0.999999f ? 0f : Mathf.Acos(d) * 2f * Mathf.Rad2Deg;
    }
    public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        float d = Dot(a, b), sign = d < 0f ? -1f : 1f;
        d *= sign;
        float th = Mathf.Acos(Mathf.Min(d, 1f)), s = Mathf.Sin(th);
        // Nearly equal rotations interpolate linearly.
        float wa = d > 0.9995f ? 1f - t : Mathf.Sin((1f - t) * th) / s, wb = (d > 0.9995f ? t : Mathf.Sin(t * th) / s) * sign;
        return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb).normalized;
    }
    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        return angle == 0f ? to : SlerpUnclamped(from, to, Mathf.Min(1f, maxDegreesDelta / angle));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }
    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override bool Equals(object o) => o is Quaternion q && Equals(q);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
}

// Kept as its four columns.
public struct Matrix4x4
{
    Vector4 m_c0, m_c1, m_c2, m_c3;
    public Matrix4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3) => (m_c0, m_c1, m_c2, m_c3) = (c0, c1, c2, c3);
    public static Matrix4x4 identity => new Matrix4x4(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));
    /// <summary>
    /// The row is read through the Vector4 indexer, so a row outside 0 to 3 gives that column's w
    /// in this stub, where Unity throws IndexOutOfRangeException; a column outside 0 to 3 still
    /// throws, from GetColumn.
    /// </summary>
    public float this[int row, int column] => GetColumn(column)[row];
    public Vector4 GetColumn(int i) => i == 0 ? m_c0 : i == 1 ? m_c1 : i == 2 ? m_c2 : i == 3 ? m_c3 : throw new IndexOutOfRangeException("Invalid column index!");
    Vector4 Row(int i) => new Vector4(m_c0[i], m_c1[i], m_c2[i], m_c3[i]);

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        q = q.normalized;
        return new Matrix4x4(q * Vector3.right * s.x, q * Vector3.up * s.y, q * Vector3.forward * s.z, new Vector4(pos.x, pos.y, pos.z, 1f));
    }
    public Vector3 lossyScale => new Vector3(((Vector3)m_c0).magnitude, ((Vector3)m_c1).magnitude, ((Vector3)m_c2).magnitude);
    public Quaternion rotation => Quaternion.LookRotation(m_c2, m_c1);
    // Gauss-Jordan elimination with partial pivoting; zero when singular.
    public Matrix4x4 inverse
    {
        get
        {
            var a = new float[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
                a[r, r + 4] = 1f;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) p = Math.Abs(a[r, c]) > Math.Abs(a[p, c]) ? r : p;
                if (Math.Abs(a[p, c]) < 1e-20f) return new Matrix4x4();
                for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
                float d = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    float f = r == c ? 0f : a[r, c];
                    for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            Vector4 Col(int c) => new Vector4(a[0, c + 4], a[1, c + 4], a[2, c + 4], a[3, c + 4]);
            return new Matrix4x4(Col(0), Col(1), Col(2), Col(3));
        }
    }
    public Vector3 MultiplyPoint3x4(Vector3 p) => (Vector3)(this * new Vector4(p.x, p.y, p.z, 1f));
    public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        => new Vector4(Vector4.Dot(m.Row(0), v), Vector4.Dot(m.Row(1), v), Vector4.Dot(m.Row(2), v), Vector4.Dot(m.Row(3), v));
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(a * b.m_c0, a * b.m_c1, a * b.m_c2, a * b.m_c3);
}

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Infinity = float.PositiveInfinity;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;

    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Asin(float f) => (float)Math.Asin(f);
    public static float Acos(float f) => (float)Math.Acos(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Exp(float p) => (float)Math.Exp(p);
    public static float Abs(float f) => Math.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Max(params float[] values) => values.Length == 0 ? 0f : System.Linq.Enumerable.Max(values);
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Floor(float f) => (float)Math.Floor(f);
    public static float Round(float f) => (float)Math.Round(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    public static float MoveTowards(float current, float target, float maxDelta)
        => Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f, 1f);
    public static Color clear => new Color(0f, 0f, 0f, 0f);
    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }
    public static Color operator *(Color x, float f) => new Color(x.r * f, x.g * f, x.b * f, x.a * f);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    static byte B(float f) => (byte)Mathf.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    public Vector2 size => new Vector2(width, height);
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);
    public Vector3 center { get; set; }
    public Vector3 extents { get; set; }
    public Vector3 size => extents * 2f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void Encapsulate(Vector3 p)
    {
        Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
        center = (lo + hi) * 0.5f;
        extents = (hi - lo) * 0.5f;
    }
    public void Encapsulate(Bounds b)
    {
        Encapsulate(b.min);
        Encapsulate(b.max);
    }
}

// Unity's generator: xorshift128, seeded by InitState.
public static class Random
{
    static uint s_0, s_1, s_2, s_3;
    static Random() => InitState(Environment.TickCount);
    public static void InitState(int seed)
    {
        s_0 = (uint)seed;
        s_1 = s_0 * 1812433253u + 1u;
        s_2 = s_1 * 1812433253u + 1u;
        s_3 = s_2 * 1812433253u + 1u;
    }
    static uint Next()
    {
        uint t = s_0 ^ (s_0 << 11);
        (s_0, s_1, s_2) = (s_1, s_2, s_3);
        s_3 = s_3 ^ (s_3 >> 19) ^ t ^ (t >> 8);
        return s_3;
    }
    public static float value => (Next() & 0x7FFFFF) / 8388607f;
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
    public static Vector3 insideUnitSphere
    {
        get
        {
            float z = Range(-1f, 1f), angle = value * Mathf.PI * 2f, r = Mathf.Sqrt(1f - z * z);
            return new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z) * (float)Math.Cbrt(value);
        }
    }
}
