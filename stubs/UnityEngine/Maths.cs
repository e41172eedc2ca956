// Stand-in for Unity's maths types; System.Numerics does the quaternion and matrix arithmetic.
using System;
using N = System.Numerics;

namespace UnityEngine;

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public float sqrMagnitude => x * x + y * y;
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => default;
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public float sqrMagnitude => Dot(this, this);
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => N.Vector3.Cross(a, b);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => N.Vector3.Min(a, b);
    public static Vector3 Max(Vector3 a, Vector3 b) => N.Vector3.Max(a, b);
    /// <summary>
    /// A zero normal divides by zero here and gives NaN components. Unity returns the vector
    /// unchanged when the normal's squared length is below its epsilon.
    /// </summary>
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 normal) => vector - normal * (Dot(vector, normal) / normal.sqrMagnitude);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
    public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion(float x, float y, float z, float w)
{
    public float x = x, y = y, z = z, w = w;
    public static Quaternion identity => new(0, 0, 0, 1);
    internal N.Quaternion Numerics => new(x, y, z, w);
    static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

    /// <summary>Rotates about z, then x, then y, as Unity does.</summary>
    public static Quaternion Euler(float x, float y, float z) =>
        From(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

    public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Numerics));
    public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Numerics * b.Numerics);
    public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q.Numerics);

    public static Quaternion LookRotation(Vector3 forward)
    {
        var z = forward.normalized;
        var x = Vector3.Cross(Vector3.up, z).normalized;
        var y = Vector3.Cross(z, x);
        return From(N.Quaternion.CreateFromRotationMatrix(new N.Matrix4x4(
            x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1)));
    }

    public Vector3 eulerAngles
    {
        get
        {
            Vector3 forward = this * Vector3.forward, right = this * Vector3.right, up = this * Vector3.up;
            static float Degrees(float radians) => (radians * Mathf.Rad2Deg % 360 + 360) % 360;
            return new Vector3(Degrees(MathF.Asin(Math.Clamp(-forward.y, -1, 1))),
                Degrees(MathF.Atan2(forward.x, forward.z)), Degrees(MathF.Atan2(right.y, up.y)));
        }
    }
}

public struct Matrix4x4
{
    /// <summary>System.Numerics' row-vector form: a point maps as point * m.</summary>
    N.Matrix4x4 m;

    public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new()
    {
        m = N.Matrix4x4.CreateScale(scale) * N.Matrix4x4.CreateFromQuaternion(rotation.Numerics)
            * N.Matrix4x4.CreateTranslation(position)
    };

    public Matrix4x4 inverse => new() { m = N.Matrix4x4.Invert(m, out var inverted) ? inverted : default };
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { m = b.m * a.m };
    public Vector3 MultiplyPoint3x4(Vector3 point) => N.Vector3.Transform(point, m);
    public Vector3 MultiplyVector(Vector3 vector) => N.Vector3.TransformNormal(vector, m);
}

public struct Bounds(Vector3 center, Vector3 size)
{
    public Vector3 center = center, size = size;
    public Vector3 min => center - size * 0.5f;
    public Vector3 max => center + size * 0.5f;

    public void Encapsulate(Vector3 point)
    {
        Vector3 low = Vector3.Min(min, point), high = Vector3.Max(max, point);
        center = (low + high) * 0.5f;
        size = high - low;
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Sign(float f) => f >= 0 ? 1 : -1;
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0, 1);
    public static int RoundToInt(float f) => (int)MathF.Round(f);

    public static float SmoothStep(float from, float to, float t)
    {
        t = Math.Clamp(t, 0, 1);
        return from + (to - from) * t * t * (3 - 2 * t);
    }
}

public struct Color(float r, float g, float b, float a = 1f)
{
    public float r = r, g = g, b = b, a = a;
    public static Color black => new(0, 0, 0);
}

public struct Color32(byte r, byte g, byte b, byte a)
{
    public byte r = r, g = g, b = b, a = a;
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x, y = y, width = width, height = height;
}

public struct Pose(Vector3 position, Quaternion rotation)
{
    public Vector3 position = position;
    public Quaternion rotation = rotation;
}

public struct Ray(Vector3 origin, Vector3 direction)
{
    public Vector3 origin = origin, direction = direction.normalized;
}

public struct RaycastHit
{
    public Collider collider;
    public Vector3 point;
    public float distance;
}
