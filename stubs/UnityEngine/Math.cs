// Stand-in for Unity: the math types (Mathf, vectors, Quaternion, Matrix4x4, Color), by Unity's rules.
using System;
using Num = System.Numerics;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Rad2Deg = 180f / PI;
        public const float Deg2Rad = PI / 180f;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public static float Distance(Vector2 a, Vector2 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        // As in Unity, a vector shorter than 1e-5 normalizes to zero.
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        // Unity compares vectors approximately.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
        internal Num.Vector3 N => new Num.Vector3(x, y, z);
        internal static Vector3 From(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    }

    public struct Quaternion
    {
        internal Num.Quaternion q;
        public static Quaternion identity => new Quaternion { q = Num.Quaternion.Identity };

        // Unity's order: z first, then x, then y, which is yaw-pitch-roll.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { q = Num.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad) };

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Num.Vector3 a = Num.Vector3.Normalize(from.N), b = Num.Vector3.Normalize(to.N);
            float dot = Math.Clamp(Num.Vector3.Dot(a, b), -1f, 1f);
            Num.Vector3 axis = Num.Vector3.Cross(a, b);
            if (axis.LengthSquared() < 1e-12f)
            {
                if (dot > 0f) return identity;
                axis = Num.Vector3.Cross(a, Math.Abs(a.X) < 0.9f ? Num.Vector3.UnitX : Num.Vector3.UnitY);
            }
            return new Quaternion { q = Num.Quaternion.CreateFromAxisAngle(Num.Vector3.Normalize(axis), (float)Math.Acos(dot)) };
        }

        // Turns +z to forward, keeping +y as close to up as it can.
        internal static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 z = forward.normalized;
            Vector3 x = Vector3.Cross(up, z).normalized;
            Vector3 y = Vector3.Cross(z, x);
            var m = new Num.Matrix4x4(x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f);
            return new Quaternion { q = Num.Quaternion.Normalize(Num.Quaternion.CreateFromRotationMatrix(m)) };
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(Num.Vector3.Transform(point.N, rotation.q));
    }

    public struct Matrix4x4
    {
        internal Num.Matrix4x4 m;
        /// <summary>
        /// This is internal here, while Unity's TRS is public. System.Numerics multiplies row
        /// vectors, so the product scale × rotation × translation gives Unity's T × R × S.
        /// </summary>
        internal static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4
        {
            m = Num.Matrix4x4.CreateScale(s.N) * Num.Matrix4x4.CreateFromQuaternion(q.q) * Num.Matrix4x4.CreateTranslation(pos.N)
        };
        public Matrix4x4 inverse { get { Num.Matrix4x4.Invert(m, out var inv); return new Matrix4x4 { m = inv }; } }
        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(Num.Vector3.Transform(point.N, m));
    }
}
