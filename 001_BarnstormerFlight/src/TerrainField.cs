using System;

namespace Barnstormer.Flight
{
    /// <summary>Flat ground at a fixed height.</summary>
    public sealed class FlatTerrain : ITerrain
    {
        public float height;
        public FlatTerrain(float height = 0f) { this.height = height; }
        /// <summary>
        /// Ignores position; height is the same everywhere.
        /// </summary>
        public float HeightAt(float x, float z) => height;
    }

    /// <summary>Terrain whose height comes from a delegate.</summary>
    public sealed class FuncTerrain : ITerrain
    {
        readonly Func<float, float, float> _height;
        public FuncTerrain(Func<float, float, float> height) { _height = height; }
        /// <summary>
        /// The delegate is called on every query; no result is cached.
        /// </summary>
        public float HeightAt(float x, float z) => _height(x, z);
    }
}
