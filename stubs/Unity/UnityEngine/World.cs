// Stands in for Unity's object bookkeeping: live objects, scenes they belong to, lifecycle messages.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    internal static class World
    {
        static long _order;
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> _executionOrder = new Dictionary<Type, int>();
        static int _building;

        internal static long NextOrder() => ++_order;

        internal static void Register(GameObject go)
        {
            go.sceneName = SceneManager.buildingScene ?? SceneManager.mainScene;
            _objects.Add(go);
        }

        internal static List<GameObject> Objects() => new List<GameObject>(_objects);

        internal static IEnumerable<Component> Find(Type type, bool includeInactive)
        {
            foreach (var go in Objects())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                foreach (var c in go.components)
                    if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        }

        internal static void AddBehaviour(MonoBehaviour mb) => _behaviours.Add(mb);

        // Awake the first time, then OnEnable when the behaviour is enabled in an active object.
        internal static void Activate(Component c)
        {
            if (_building > 0 || !(c is MonoBehaviour mb) || mb.destroyed) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            if (mb.enabled && !mb.onEnabled && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.onEnabled = true;
                Send(mb, "OnEnable");
            }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.onEnabled) return;
            mb.onEnabled = false;
            Send(mb, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            if (_building > 0 || go.asset) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (nowActive && go.activeInHierarchy) Activate(mb);
                else if (!nowActive)
                {
                    Deactivate(mb);
                    Coroutines.StopAll(mb);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb)) return;
            // Enabling a behaviour on an inactive object reaches Activate, which sends Awake
            // without checking activeInHierarchy. Unity waits until the object becomes active
            // before calling Awake.
            if (mb.enabled) Activate(mb);
            else Deactivate(mb);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.destroyed) return;
            foreach (var child in go.transform.children.ToArray()) DestroyGameObject(child.gameObject);
            foreach (var c in go.components.ToArray()) Dispose(c);
            go.destroyed = true;
            go.transform.parent?.children.Remove(go.transform);
            _objects.Remove(go);
        }

        internal static void DestroyComponent(Component c)
        {
            Dispose(c);
            c.gameObject.components.Remove(c);
        }

        static void Dispose(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Deactivate(mb);
                if (mb.awoken) Send(mb, "OnDestroy");
                Coroutines.StopAll(mb);
                _behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        // Instantiate: copies the hierarchy and its components' fields, then wakes the copy.
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            _building++;
            GameObject copy;
            try { copy = CloneTree(original, original.name + "(Clone)"); }
            finally { _building--; }
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) ActivationChanged(copy, true);
            return copy;
        }

        static GameObject CloneTree(GameObject original, string name)
        {
            var go = new GameObject(name);
            go.layer = original.layer;
            if (!original.activeSelf) go.SetActive(false);
            Transform from = original.transform, to = go.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (var c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)c.CloneRaw();
                cc.gameObject = go;
                if (cc is MonoBehaviour mb)
                {
                    mb.awoken = mb.started = mb.onEnabled = false;
                    mb.order = NextOrder();
                    _behaviours.Add(mb);
                }
                go.components.Add(cc);
            }
            foreach (var child in from.children)
                CloneTree(child.gameObject, child.gameObject.name).transform.SetParent(to, false);
            return go;
        }

        static int ExecutionOrder(Type t)
        {
            if (!_executionOrder.TryGetValue(t, out int order))
            {
                var a = t.GetCustomAttribute<DefaultExecutionOrder>(true);
                _executionOrder[t] = order = a == null ? 0 : a.order;
            }
            return order;
        }

        // The live behaviours in [DefaultExecutionOrder] order, then in order of creation.
        internal static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>(_behaviours);
            list.Sort((a, b) =>
            {
                int c = ExecutionOrder(a.GetType()).CompareTo(ExecutionOrder(b.GetType()));
                return c != 0 ? c : a.order.CompareTo(b.order);
            });
            return list;
        }

        internal static void Broadcast(string message, bool started, params object[] args)
        {
            foreach (var mb in Behaviours())
                if (!mb.destroyed && mb.isActiveAndEnabled && (!started || mb.started)) Send(mb, message, args);
        }

        internal static object Send(object target, string message, params object[] args)
        {
            var key = (target.GetType(), message);
            if (!_messages.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Array.ConvertAll(args, a => a.GetType()), null);
                _messages[key] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void Reset()
        {
            foreach (var go in Objects())
                if (go.transform.parent == null) DestroyGameObject(go);
            foreach (var go in Objects()) DestroyGameObject(go);
            _objects.Clear();
            _behaviours.Clear();
        }
    }
}
