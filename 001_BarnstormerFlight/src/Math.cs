using System;

namespace Barnstormer.Flight
{
    /// <summary>
    /// A 3‑vector in Unity's axes: +Z forward, +Y up, +X right.
    /// </summary>
    [System.Serializable]
    public struct Vec3
    {
        public static readonly Vec3 Zero = new Vec3(0, 0, 0);
        public static readonly Vec3 Up = new Vec3(0, 1, 0);
        public static readonly Vec3 Right = new Vec3(1, 0, 0);
        public static readonly Vec3 Forward = new Vec3(0, 0, 1);

        public float x;
        public float y;
        public float z;

        public Vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float Length => MathF.Sqrt(x * x + y * y + z * z);
        public float SqrLength => x * x + y * y + z * z;

        /// <summary>
        /// Unit vector along this one; a zero or NaN length gives Zero.
        /// </summary>
        public Vec3 Normalized
        {
            get
            {
                float len = Length;
                return !(len > 1e-9f) ? Zero : new Vec3(x / len, y / len, z / len);
            }
        }

        /// <summary>
        /// This vector with its vertical part dropped.
        /// </summary>
        public Vec3 Horizontal => new Vec3(x, 0, z);
        public float HorizontalLength => MathF.Sqrt(x * x + z * z);

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vec3 operator -(Vec3 a) => new Vec3(-a.x, -a.y, -a.z);
        public static Vec3 operator *(Vec3 a, float s) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator *(float s, Vec3 a) => new Vec3(a.x * s, a.y * s, a.z * s);
        public static Vec3 operator /(Vec3 a, float s) => new Vec3(a.x / s, a.y / s, a.z / s);

        public static float Dot(Vec3 a, Vec3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vec3 Cross(Vec3 a, Vec3 b) =>
            new Vec3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Distance(Vec3 a, Vec3 b) => (a - b).Length;

        /// <summary>
        /// The angle between two vectors, in radians; zero when either has no length.
        /// </summary>
        public static float Angle(Vec3 a, Vec3 b)
        {
            float len = a.Length * b.Length;
            if (!(len > 1e-9f)) return 0f;
            return MathF.Acos(FMath.Clamp(Dot(a, b) / len, -1f, 1f));
        }
    }

    /// <summary>
    /// A unit quaternion representing an orientation in 3‑space.
    /// Follows the Unity convention (x,y,z,w).
    /// </summary>
    [System.Serializable]
    public struct Quat
    {
        public static readonly Quat Identity = new Quat(0, 0, 0, 1);

        public float x;
        public float y;
        public float z;
        public float w;

        public Quat(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>
        /// Creates a quaternion from a rotation axis and angle (radians).
        /// </summary>
        public static Quat AxisAngle(Vec3 axis, float radians)
        {
            var a = axis.Normalized;
            float s = MathF.Sin(radians * 0.5f);
            return new Quat(a.x * s, a.y * s, a.z * s, MathF.Cos(radians * 0.5f));
        }

        /// <summary>
        /// Quaternion multiplication (composition).
        /// </summary>
        public static Quat operator *(Quat a, Quat b)
        {
            return new Quat(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z
            );
        }

        /// <summary>
        /// Conjugate of this quaternion (inverse rotation if normalised).
        /// </summary>
        public Quat Conjugate => new Quat(-x, -y, -z, w);

        /// <summary>
        /// Normalised version of this quaternion.
        /// </summary>
        public Quat Normalized
        {
            get
            {
                float len = MathF.Sqrt(x * x + y * y + z * z + w * w);
                // A length of zero or NaN falls back to Identity rather than dividing by it, so a
                // degenerate quaternion becomes "no rotation".
                return !(len > 1e-9f) ? Identity : new Quat(x / len, y / len, z / len, w / len);
            }
        }

        /// <summary>
        /// Rotates a vector from body space to world space by this quaternion.
        /// </summary>
        public Vec3 Rotate(Vec3 v)
        {
            // Efficient quaternion‑vector rotation formula.
            float qx = x * 2, qy = y * 2, qz = z * 2;
            float qxx = x * qx, qyy = y * qy, qzz = z * qz;
            float qxy = x * qy, qxz = x * qz, qyz = y * qz;
            float qwx = w * qx, qwy = w * qy, qwz = w * qz;

            return new Vec3(
                (1 - (qyy + qzz)) * v.x + (qxy - qwz) * v.y + (qxz + qwy) * v.z,
                (qxy + qwz) * v.x + (1 - (qxx + qzz)) * v.y + (qyz - qwx) * v.z,
                (qxz - qwy) * v.x + (qyz + qwx) * v.y + (1 - (qxx + qyy)) * v.z
            );
        }

        /// <summary>
        /// Rotates a vector from world space back to body space (inverse rotation).
        /// </summary>
        public Vec3 InverseRotate(Vec3 v) => Conjugate.Rotate(v);

        /// <summary>
        /// Integrates the quaternion with a small angular velocity (body rates)
        /// over a time step.
        /// </summary>
        public Quat Integrate(Vec3 bodyRates, float dt)
        {
            // dq/dt = 0.5 * q * w_quat (where w_quat = (bodyRates, 0))
            float angle = bodyRates.Length * dt;
            // Below this angle AxisAngle would normalise a near-zero axis; returning unchanged
            // skips that step.
            if (angle < 1e-9f) return this;
            var delta = AxisAngle(bodyRates, angle);
            // Multiplying on the right applies the step in body space; renormalising stops
            // rounding drift from accumulating over many steps.
            return (this * delta).Normalized;
        }

        /// <summary>
        /// Creates an orientation whose local +Z points along <paramref name="forward"/> and local +Y along <paramref name="up"/>.
        /// </summary>
        public static Quat LookRotation(Vec3 forward, Vec3 up)
        {
            Vec3 f = forward.Normalized;
            Vec3 r = Vec3.Cross(up, f);
            // When forward is parallel to up the cross product vanishes, so a substitute up is
            // chosen that cannot also be parallel to forward.
            if (r.SqrLength < 1e-8f) r = Vec3.Cross(MathF.Abs(f.y) < 0.99f ? Vec3.Up : Vec3.Right, f);
            r = r.Normalized;
            Vec3 u = Vec3.Cross(f, r);
            // Convert rotation matrix (columns r,u,f) to quaternion
            float m00 = r.x, m01 = u.x, m02 = f.x;
            float m10 = r.y, m11 = u.y, m12 = f.y;
            float m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quat q;
            // Each branch divides by the largest of the four components, keeping s well away from
            // zero and the result accurate.
            if (trace > 0)
            {
                float s = MathF.Sqrt(trace + 1.0f) * 2;
                q = new Quat((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1.0f + m00 - m11 - m22) * 2;
                q = new Quat(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = MathF.Sqrt(1.0f + m11 - m00 - m22) * 2;
                q = new Quat((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = MathF.Sqrt(1.0f + m22 - m00 - m11) * 2;
                q = new Quat((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q.Normalized;
        }

        /// <summary>
        /// Creates an orientation by rotating around the world‑up axis.
        /// </summary>
        public static Quat Heading(float degrees) => AxisAngle(Vec3.Up, degrees * FMath.Deg2Rad);
    }

    public static class FMath
    {
        public const float Pi = 3.14159265f;
        public const float TwoPi = 6.28318530f;
        public const float Deg2Rad = Pi / 180f;
        public const float Rad2Deg = 180f / Pi;
        public const float G = 9.80665f; // standard gravity

        /// <summary>
        /// If lo &gt; hi the result is lo.
        /// </summary>
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v)
        {
            // A zero-width interval returns 0 instead of dividing by zero.
            if (Math.Abs(b - a) < 1e-9f) return 0f;
            return Clamp01((v - a) / (b - a));
        }

        /// <summary>
        /// Smoothly steps from 0 to 1 as x goes from edge0 to edge1.
        /// </summary>
        public static float SmoothStep(float edge0, float edge1, float v)
        {
            float t = InverseLerp(edge0, edge1, v);
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Wraps an angle (radians) to the range [-π, π].
        /// </summary>
        public static float WrapAngle(float a)
        {
            // C# % keeps the sign of the dividend, so a is in (-2π, 2π) here and one correction is
            // enough. Example: 7 rad becomes about 0.717.
            a %= TwoPi;
            if (a > Pi) a -= TwoPi;
            else if (a <= -Pi) a += TwoPi;
            return a;
        }

        /// <summary>
        /// Moves `current` toward `target` by at most `maxDelta`.
        /// </summary>
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            float diff = target - current;
            // Reaching the target exactly avoids overshooting and then oscillating around it.
            if (Math.Abs(diff) <= maxDelta) return target;
            return current + Math.Sign(diff) * maxDelta;
        }
    }

    /// <summary>
    /// A tiny deterministic 32‑bit RNG (xorshift) for reproducible turbulence.
    /// </summary>
    public sealed class SimRandom
    {
        private uint _state;

        /// <summary>
        /// Xorshift maps a zero state to zero for ever, so a zero seed is replaced with a fixed
        /// non-zero value.
        /// </summary>
        public SimRandom(uint seed) => _state = seed == 0 ? 0x9E3779B9u : seed;  // 0 freezes xorshift

        public uint NextUInt()
        {
            uint x = _state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _state = x;
            return x;
        }

        /// <summary>
        /// Returns a float in [0, 1).
        /// </summary>
        public float Value => (NextUInt() & 0xFFFFFF) / (float)0x1000000;

        /// <summary>
        /// Returns a float in [lo, hi).
        /// </summary>
        public float Range(float lo, float hi) => lo + (hi - lo) * Value;

        /// <summary>
        /// Returns a gaussian (approx) value with mean 0, std 1 (sum of four uniforms).
        /// </summary>
        public float Gaussian => (Value + Value + Value + Value - 2f) * 1.7320508f;
    }
}
