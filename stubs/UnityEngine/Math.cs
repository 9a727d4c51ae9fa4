/*
 * Stand-in for the Unity engine's value types: vectors, quaternions, colours, bounds, rays and
 * Mathf, with the members the mod uses. System.Numerics does the quaternion work.
 */
using System;
using Num = System.Numerics;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object other) => other is Vector3 v && v.x == x && v.y == y && v.z == z;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 normal)
    {
        float length = Dot(normal, normal);
        return length < 1e-12f ? vector : vector - normal * (Dot(vector, normal) / length);
    }
    public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) =>
        vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;

    internal Num.Vector3 ToNumerics() => new(x, y, z);
    internal static Vector3 From(Num.Vector3 v) => new(v.X, v.Y, v.Z);
}

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => From(Num.Quaternion.Multiply(a.ToNumerics(), b.ToNumerics()));
    public static Vector3 operator *(Quaternion rotation, Vector3 point) =>
        Vector3.From(Num.Vector3.Transform(point.ToNumerics(), rotation.ToNumerics()));

    public static Quaternion Inverse(Quaternion rotation) => From(Num.Quaternion.Inverse(rotation.ToNumerics()));
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
        From(Num.Quaternion.Slerp(a.ToNumerics(), b.ToNumerics(), Mathf.Clamp01(t)));

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 from = fromDirection.normalized, to = toDirection.normalized;
        float dot = Vector3.Dot(from, to);
        if (dot < -0.999999f)
        {
            // Opposite directions: a half turn about any axis perpendicular to the first.
            Vector3 axis = Vector3.Cross(Vector3.right, from);
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, from);
            return From(Num.Quaternion.CreateFromAxisAngle(axis.normalized.ToNumerics(), MathF.PI));
        }
        Vector3 cross = Vector3.Cross(from, to);
        return From(Num.Quaternion.Normalize(new Num.Quaternion(cross.x, cross.y, cross.z, 1f + dot)));
    }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized;
        Vector3 r = Vector3.Cross(upwards, f);
        r = r.sqrMagnitude < 1e-8f ? Vector3.Cross(Vector3.forward, f).normalized : r.normalized;
        Vector3 u = Vector3.Cross(f, r);
        var matrix = new Num.Matrix4x4(r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f);
        return From(Num.Quaternion.CreateFromRotationMatrix(matrix));
    }

    internal Num.Quaternion ToNumerics() => new(x, y, z, w);
    private static Quaternion From(Num.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
}

public static class Mathf
{
    public const float PI = MathF.PI;

    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Exp(float f) => MathF.Exp(f);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
    public static float MoveTowards(float current, float target, float maxDelta) =>
        Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
    public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public static Color white => new(1f, 1f, 1f);
    public static Color black => new(0f, 0f, 0f);
    public static Color clear => new(0f, 0f, 0f, 0f);

    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    public static bool operator ==(Color x, Color y) =>
        (x.r - y.r) * (x.r - y.r) + (x.g - y.g) * (x.g - y.g) + (x.b - y.b) * (x.b - y.b) + (x.a - y.a) * (x.a - y.a) < 1e-10f;
    public static bool operator !=(Color x, Color y) => !(x == y);
    /// <summary>
    /// Equals goes through the approximate == here, unlike Unity, whose Color.Equals compares the
    /// four components exactly.
    /// </summary>
    public override bool Equals(object other) => other is Color c && c == this;
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";

    public static Color Lerp(Color x, Color y, float t)
    {
        t = Mathf.Clamp01(t);
        return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
    }

    /// <summary>
    /// Only Color32 to Color converts implicitly here; Unity also converts a Color to a Color32
    /// implicitly.
    /// </summary>
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public struct Ray
{
    /// <summary>
    /// Origin and direction are read-only here, unlike Unity's Ray, whose setters let both be
    /// changed, with direction normalised on assignment.
    /// </summary>
    public Vector3 origin { get; }
    public Vector3 direction { get; }

    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }

    public Vector3 GetPoint(float distance) => origin + direction * distance;
}

public struct Bounds
{
    public Vector3 center;
    public Vector3 extents;

    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);

    public void Encapsulate(Vector3 point)
    {
        Vector3 low = min, high = max;
        low = new(Math.Min(low.x, point.x), Math.Min(low.y, point.y), Math.Min(low.z, point.z));
        high = new(Math.Max(high.x, point.x), Math.Max(high.y, point.y), Math.Max(high.z, point.z));
        center = (low + high) * 0.5f;
        extents = (high - low) * 0.5f;
    }

    public bool Intersects(Bounds other) =>
        min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y &&
        min.z <= other.max.z && max.z >= other.min.z;

    /// <summary>
    /// Slab test; distance is where the ray enters, negative when its origin lies inside.
    /// </summary>
    public bool IntersectRay(Ray ray, out float distance)
    {
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        Vector3 low = min, high = max;
        for (int axis = 0; axis < 3; axis++)
        {
            float origin = Axis(ray.origin, axis), direction = Axis(ray.direction, axis);
            if (MathF.Abs(direction) < 1e-8f)
            {
                if (origin < Axis(low, axis) || origin > Axis(high, axis)) { distance = 0f; return false; }
                continue;
            }
            float t1 = (Axis(low, axis) - origin) / direction, t2 = (Axis(high, axis) - origin) / direction;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
        }
        distance = near;
        return far >= Math.Max(near, 0f);
    }

    internal static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
}
