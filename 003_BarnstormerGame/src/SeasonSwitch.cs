/*
 * Puts the map into summer or winter by changing terrain layers, renderer materials and objects
 * that belong to one season, taking the season from the scenery GameFlow currently holds. OnEnable
 * subscribes to SceneryChanged and applies the current season at once. OnDisable unsubscribes and
 * puts summer back if winter was applied. Apply does nothing when that season is already in place,
 * except on its first call.
 */
using UnityEngine;

namespace Barnstormer.Game
{
    /// <summary>
    /// Turns summer into winter and back, without moving a stick or a shadow: the terrain
    /// layers, the swapped materials and the objects that belong to one season only change
    /// with it. The season is the one in the scenery GameFlow has chosen, and this script
    /// follows it whenever it changes.
    /// </summary>
    [DefaultExecutionOrder(-80)]
    public sealed class SeasonSwitch : MonoBehaviour
    {
        /// <summary>
        /// A group of renderers that share one summer material and one winter material; if the
        /// chosen season's material is null, they keep whatever they had.
        /// </summary>
        [System.Serializable]
        public class Swap
        {
            public string name;
            public Renderer[] renderers;
            public Material summer, winter;
        }

        public bool Winter { get; private set; }

        public Terrain terrain;
        [Tooltip("The land drawn beyond the edges of the map: it wears the same season.")]
        public Terrain[] beyond;
        public TerrainLayer[] summerLayers, winterLayers;

        public Swap[] swaps;
        public GameObject[] summerOnly, winterOnly;

        void OnEnable()
        {
            var f = GameFlow.Instance;
            if (f != null) f.SceneryChanged += Follow;
            Follow();
        }
        void OnDisable()
        {
            var f = GameFlow.Instance;
            if (f != null) f.SceneryChanged -= Follow;
            // Puts summer back so the terrain layers and shared materials this script changed are
            // not left in winter after it stops following.
            if (applied && Winter) Apply(false);
        }
        void Follow()
        {
            var f = GameFlow.Instance;
            // Summer is chosen when there is no GameFlow or no scenery.
            Apply(f != null && f.Scenery != null && f.Scenery.winter);
        }
        bool applied;

        public void Apply(bool winter)
        {
            // The applied flag forces the first call through even when it asks for summer, which
            // is already Winter's default value of false.
            if (applied && winter == Winter) return;
            applied = true;
            Winter = winter;

            if (terrain != null && terrain.terrainData != null)
            {
                var layers = winter ? winterLayers : summerLayers;
                // A null or empty layer array leaves the terrain's current layers untouched.
                if (layers != null && layers.Length > 0) terrain.terrainData.terrainLayers = layers;
            }
            if (beyond != null)
            {
                var layers = winter ? winterLayers : summerLayers;
                if (layers != null && layers.Length > 0)
                    foreach (var t in beyond)
                        if (t != null && t.terrainData != null) t.terrainData.terrainLayers = layers;
            }
            if (swaps != null)
                foreach (var s in swaps)
                {
                    if (s == null || s.renderers == null) continue;
                    var m = winter ? s.winter : s.summer;
                    if (m == null) continue;
                    foreach (var r in s.renderers) if (r != null) r.sharedMaterial = m;
                }
            if (summerOnly != null) foreach (var g in summerOnly) if (g != null) g.SetActive(!winter);
            if (winterOnly != null) foreach (var g in winterOnly) if (g != null) g.SetActive(winter);
        }
    }
}
