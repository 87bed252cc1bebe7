/*
 * Tests points against dome-shaped cloud banks and finds the bank whose centre is nearest a point.
 * CloudBankField scans its list of CloudBank values: InCloud stops at the first bank containing
 * the point, while Nearest compares every bank's Centre.
 */
using System;
using System.Collections.Generic;

namespace Barnstormer.Flight
{
    /// <summary>
    /// An ellipsoid cumulus bank above its base height.
    /// </summary>
    [Serializable]
    public struct CloudBank
    {
        public float x, z;           // centre in world metres
        public float baseY;          // lowest point, world metres
        public float radius;         // horizontal semi-axis
        public float height;         // vertical semi-axis

        public CloudBank(float x, float z, float baseY, float radius, float height)
        { this.x = x; this.z = z; this.baseY = baseY; this.radius = radius; this.height = height; }

        public bool Contains(Vec3 p)
        {
            // Points below the base are outside, so each bank is only the upper half of an
            // ellipsoid.
            if (p.y < baseY) return false;
            // Example: radius 500, height 200, a point 300 m out and 100 m up gives 0.36 + 0.25 =
            // 0.61, inside.
            float dx = (p.x - x) / radius, dz = (p.z - z) / radius, dy = (p.y - baseY) / height;
            return dx * dx + dz * dz + dy * dy <= 1f;
        }

        /// <summary>
        /// Reference point sits at 0.4 of the height above the base, not at the base itself.
        /// </summary>
        public Vec3 Centre => new Vec3(x, baseY + 0.4f * height, z);
    }

    /// <summary>A set of cloud banks.</summary>
    public sealed class CloudBankField : ICloudField
    {
        public readonly List<CloudBank> banks = new List<CloudBank>();

        public bool InCloud(Vec3 p)
        {
            for (int i = 0; i < banks.Count; i++)
                if (banks[i].Contains(p)) return true;
            return false;
        }

        public bool Nearest(Vec3 from, out CloudBank bank, out float distance)
        {
            bank = default;
            distance = float.MaxValue;
            for (int i = 0; i < banks.Count; i++)
            {
                float d = Vec3.Distance(from, banks[i].Centre);
                // Strict less-than keeps the earlier bank when distances tie.
                if (d < distance) { distance = d; bank = banks[i]; }
            }
            // An empty list leaves bank at default and distance at float.MaxValue, and returns
            // false.
            return banks.Count > 0;
        }
    }
}
