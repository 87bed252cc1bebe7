// Stands in for Unity's SceneManager: scenes by name, built by the builders registered with Engine.RegisterScene.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => name != null && SceneManager.loaded.Contains(name);
        public bool IsValid() => name != null && (isLoaded || SceneManager.Pending(name));
    }

    public static class SceneManager
    {
        internal const string mainScene = "";
        internal static string buildingScene;
        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        internal static readonly HashSet<string> loaded = new HashSet<string>();
        static readonly List<(string name, bool load, LoadSceneMode mode, AsyncOperation op)> _pending
            = new List<(string, bool, LoadSceneMode, AsyncOperation)>();

        public static Scene GetSceneByName(string name) => new Scene { name = name };

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAsync(sceneName, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            _pending.Add((sceneName, true, mode, op));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            _pending.Add((scene.name, false, LoadSceneMode.Additive, op));
            return op;
        }

        internal static bool Pending(string name) => _pending.Exists(p => p.name == name && p.load);

        // Loads and unloads asked for since the last frame, done at the start of this one.
        internal static void RunPending()
        {
            while (_pending.Count > 0)
            {
                var (name, load, mode, op) = _pending[0];
                _pending.RemoveAt(0);
                if (!load || mode == LoadSceneMode.Single)
                {
                    // Single mode destroys every root object here, unlike Unity, which keeps
                    // objects marked DontDestroyOnLoad.
                    foreach (var go in World.Objects())
                        if (go.transform.parent == null && (mode == LoadSceneMode.Single || go.sceneName == name))
                            Object.Destroy(go);
                    if (mode == LoadSceneMode.Single) loaded.Clear();
                    else loaded.Remove(name);
                }
                if (load)
                {
                    if (builders.TryGetValue(name, out var build))
                    {
                        loaded.Add(name);
                        buildingScene = name;
                        try { build(); }
                        catch (Exception e) { Debug.LogException(e); }
                        finally { buildingScene = null; }
                    }
                    else Debug.LogError("Scene '" + name + "' couldn't be loaded: no builder is registered for it.");
                }
                op.isDone = true;
            }
        }

        internal static void Reset()
        {
            _pending.Clear();
            loaded.Clear();
            buildingScene = null;
        }
    }
}
