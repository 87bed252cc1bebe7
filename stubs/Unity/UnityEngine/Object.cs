// Stands in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>
    /// Models Unity's object lifetime: each Object gets a process-wide increasing id and a
    /// destroyed flag that makes it compare equal to null, GameObjects register with World and own
    /// their Transform and components, and adding, enabling, activating and destroying report each
    /// change to World.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        static int _ids;
        readonly int _id = ++_ids;
        string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        internal Object CloneRaw() => (Object)MemberwiseClone();

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // An Object that is neither a GameObject nor a component is marked destroyed at once,
            // whereas Unity delays destruction until after the current frame's update.
            if (obj is GameObject go) World.DestroyGameObject(go);
            else if (obj is Transform t) World.DestroyGameObject(t.gameObject);
            else if (obj is Component c) World.DestroyComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>A copy of a GameObject (a prefab) and its hierarchy under parent, woken like a new object.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => World.Clone((GameObject)(Object)original, parent) as T;

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var c in World.Find(typeof(T), false)) return (T)(Object)c;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var c in World.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) found.Add((T)(Object)c);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;            // a prefab loaded from Resources: not in any scene, never awake
        internal string sceneName;      // the scene a root object belongs to
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            this.asset = asset;
            var t = new Transform();
            t.gameObject = this;
            transform = t;
            components.Add(t);
            if (!asset) World.Register(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && !asset && _activeSelf
                                         && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) World.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in r.types)
                    if (GetComponent(needed) == null) AddComponent(needed);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) World.AddBehaviour(mb);
            if (activeInHierarchy) World.Activate(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (c is T x && !c.destroyed) found.Add(x);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, found);
        }

        public static GameObject Find(string name)
        {
            foreach (var go in World.Objects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) World.EnabledChanged(this);
            }
        }

        internal bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnabled;
        internal long order = World.NextOrder();

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
