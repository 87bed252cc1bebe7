/*
 * Supplies ground data to the sim. On Awake it registers a height function and itself as the
 * ground with GameFlow, which must already exist at that point. HeightAt samples the Unity Terrain
 * inside its bounds and the scenery's procedural height elsewhere. Rough first tests the scenery's
 * hand-placed features, then the dominant splat layer of the terrain under the point.
 */
namespace Barnstormer.Game
{
    using Barnstormer.Flight;
    using UnityEngine;

    /// <summary>Hooks the sim up to the scene's Terrain.
    /// The sim only needs h(x,z), so if the terrain is missing the procedural relief stands in.</summary>
    [DefaultExecutionOrder(-90)]
    public sealed class ArenaTerrain : MonoBehaviour, IGround
    {
        [Tooltip("Which scenery this is: front or vosges.")]
        public string sceneryId = "front";
        public Terrain terrain;

        /// <summary>
        /// Cached in Awake; they stay zero when there is no terrain data.
        /// </summary>
        Vector3 _origin;
        Vector3 _size;

        void Awake()
        {
            if (terrain != null && terrain.terrainData != null)
            {
                _origin = terrain.transform.position;
                _size = terrain.terrainData.size;
            }
            if (GameFlow.Instance != null)
            {
                // The sim gets height through this wrapper, and surface roughness through the
                // IGround registration.
                GameFlow.Instance.Terrain = new FuncTerrain(HeightAt);
                GameFlow.Instance.Ground = this;
            }
        }

        /// <summary>Per terrain layer: whether it counts as rough ground (wood, mud, rock).</summary>
        bool[] _roughLayer;

        public bool Rough(float x, float z)
        {
            var scenery = Sceneries.ById(sceneryId);
            // Any scenery whose summer id differs from the Western Front's takes the Vosges
            // branch.
            if (scenery.summerId == Sceneries.WesternFront.summerId)
            {
                // The west: rough near the river and in the village.
                if (Mathf.Abs(z - WorldLayout.RiverZ(x)) < 40f) return true;
                float vx = x - WorldLayout.Village.x, vz = z - WorldLayout.Village.z;
                // 40000 is 200², a 200 m radius around the village.
                if (vx * vx + vz * vz < 40000f) return true;
            }
            else
            {
                float along = VosgesLayout.Along(x, z), across = VosgesLayout.Across(x, z);
                // River Fecht north of the lake.
                if (along > -9000f && along < 5200f
                    && Mathf.Abs(across - VosgesLayout.RiverAcross(along)) < 14f) return true;
                // Lac de Fischboedle and its shore.
                float lu = (along - VosgesLayout.LakeAlong) / VosgesLayout.LakeHalfLength;
                float lv = (across - VosgesLayout.Axis(VosgesLayout.LakeAlong)) / VosgesLayout.LakeHalfWidth;
                // Normalised ellipse test: 1.1 reaches about 5% past the lake's half-axes, which
                // covers the shore.
                if (lu * lu + lv * lv < 1.1f) return true;
                Vector3 cv = VosgesLayout.Village;
                // 48400 is 220², a 220 m radius.
                if ((x - cv.x) * (x - cv.x) + (z - cv.z) * (z - cv.z) < 48400f) return true;
            }

            // Points off the terrain count as smooth unless a feature above matched.
            if (terrain == null || terrain.terrainData == null
                || x < _origin.x || z < _origin.z || x > _origin.x + _size.x || z > _origin.z + _size.z)
                return false;
            var td = terrain.terrainData;
            if (_roughLayer == null || _roughLayer.Length != td.terrainLayers.Length)
            {
                _roughLayer = new bool[td.terrainLayers.Length];
                for (int i = 0; i < _roughLayer.Length; i++)
                {
                    // Layers named for wood, mud or rock count as rough.
                    string n = td.terrainLayers[i] != null ? td.terrainLayers[i].name : "";
                    _roughLayer[i] = n.Contains("Woodland") || n.Contains("Spruce") || n.Contains("Beech")
                        || n.Contains("Mud") || n.Contains("Rock");
                }
            }
            int res = td.alphamapResolution;
            // World position is mapped to an alphamap texel. Example: halfway across with
            // resolution 512 gives 256, and the clamp keeps the far edge at 511.
            int ax = Mathf.Clamp((int)((x - _origin.x) / _size.x * res), 0, res - 1);
            int az = Mathf.Clamp((int)((z - _origin.z) / _size.z * res), 0, res - 1);
            // Only one texel is read, so the array is indexed [0, 0, layer].
            var w = td.GetAlphamaps(ax, az, 1, 1);
            int winner = 0;
            // Picks the layer with the largest weight; on a tie the lower index wins.
            for (int i = 1; i < w.GetLength(2); i++) if (w[0, 0, i] > w[0, 0, winner]) winner = i;
            // The length check guards against more weights than cached layers.
            return winner < _roughLayer.Length && _roughLayer[winner];
        }

        float HeightAt(float x, float z)
        {
            if (terrain == null || x < _origin.x || z < _origin.z || x > _origin.x + _size.x || z > _origin.z + _size.z)
                return Sceneries.ById(sceneryId).height(x, z);
            // SampleHeight is relative to the terrain's position, so the terrain's y is added
            // back.
            return terrain.SampleHeight(new Vector3(x, 0f, z)) + _origin.y;
        }
    }
}
