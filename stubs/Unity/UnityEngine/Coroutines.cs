// Stands in for Unity's coroutines and yield instructions, stepped once a frame after Update.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// isDone is internal here, so game code cannot read it; Unity's AsyncOperation exposes it
        /// as a public read-only property, along with progress.
        /// </summary>
        internal bool isDone { get; set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal double resumeAt;
        internal int yieldFrame;
        internal bool done;
    }
}

namespace UnityEngine.StandIn
{
    internal static class Coroutines
    {
        static readonly List<Coroutine> _running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) _running.Add(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            _running.Remove(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in _running.ToArray())
                if (co.owner == (object)owner) Stop(co);
        }

        internal static void Clear() => _running.Clear();

        internal static void Step()
        {
            foreach (var co in _running.ToArray())
            {
                if (co.done || !Ready(co)) continue;
                Advance(co);
                if (co.done) _running.Remove(co);
            }
        }

        static bool Ready(Coroutine co)
        {
            if (Time.frameCount <= co.yieldFrame) return false;
            switch (co.waitingOn)
            {
                case WaitForSeconds _: return Time.gameTime >= co.resumeAt;
                case AsyncOperation op: return op.isDone;
                case Coroutine inner: return inner.done;
                default: return true;
            }
        }

        // Runs the routine to its next yield; a yielded IEnumerator runs nested in place.
        static void Advance(Coroutine co)
        {
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    co.stack.Clear();
                    break;
                }
                if (!more) { co.stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitingOn = current;
                co.yieldFrame = Time.frameCount;
                if (current is WaitForSeconds w) co.resumeAt = Time.gameTime + w.seconds;
                return;
            }
            co.done = true;
        }
    }
}
