// Stands in for Unity's Resources: loads data files and placeholders from Engine.ResourceRoots, cached per path.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; internal set; } = "";
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> _cache = new Dictionary<(string, Type), Object>();
        internal static readonly Dictionary<Object, string> paths = new Dictionary<Object, string>();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var key = (path, systemTypeInstance);
            if (_cache.TryGetValue(key, out var cached)) return cached;
            string file = FindFile(path, systemTypeInstance);
            if (file == null) return null;
            string name = Path.GetFileNameWithoutExtension(file);
            Object asset;
            if (typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance))
            {
                var so = ScriptableObject.CreateInstance(systemTypeInstance);
                so.name = name;
                _cache[key] = so;   // before reading, so assets that refer back to it get this instance
                paths[so] = path;
                try { JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so); }
                catch (Exception e)
                {
                    _cache.Remove(key);
                    paths.Remove(so);
                    Debug.LogError("Resources.Load(\"" + path + "\"): " + e.Message);
                    return null;
                }
                return so;
            }
            // A GameObject comes back as an empty object and any other type as a new empty
            // instance, unlike Unity, which loads the stored asset with its contents.
            if (systemTypeInstance == typeof(TextAsset)) asset = new TextAsset { text = File.ReadAllText(file) };
            else if (systemTypeInstance == typeof(GameObject)) asset = new GameObject(name, true);
            else asset = (Object)Activator.CreateInstance(systemTypeInstance, true);
            asset.name = name;
            _cache[key] = asset;
            paths[asset] = path;
            return asset;
        }

        static string FindFile(string path, Type type)
        {
            string wanted = typeof(ScriptableObject).IsAssignableFrom(type) ? ".json" : null;
            foreach (string root in Engine.ResourceRoots)
            {
                string dir = Path.GetDirectoryName(Path.Combine(root, path));
                if (!Directory.Exists(dir)) continue;
                foreach (string f in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
                {
                    if (Path.GetFileNameWithoutExtension(f) != Path.GetFileName(path)) continue;
                    if (wanted == null || string.Equals(Path.GetExtension(f), wanted, StringComparison.OrdinalIgnoreCase)) return f;
                }
            }
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is null) return;
            foreach (var key in new List<(string, Type)>(_cache.Keys))
                if (ReferenceEquals(_cache[key], assetToUnload)) _cache.Remove(key);
            paths.Remove(assetToUnload);
        }

        /// <summary>
        /// Frees nothing and is done at once, unlike Unity, which unloads unreferenced assets over
        /// later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };

        internal static void Clear()
        {
            _cache.Clear();
            paths.Clear();
        }
    }
}
