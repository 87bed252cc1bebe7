// Stands in for Unity's UIElements: the element tree, class lists, queries, focus and event callbacks.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position,
        Ignore
    }

    public interface IPanel
    {
    }

    internal sealed class Panel : IPanel
    {
        internal VisualElement focused;
    }

    public class VisualElement
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        internal Panel ownPanel;
        private List<string> _classes;
        private List<(Type type, Action<EventBase> call)> _callbacks;
        private List<StyleSheet> _styleSheets;
        private IResolvedStyle _resolved;
        private IVisualElementScheduler _schedule;

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; internal set; }
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        /// <summary>
        /// Stored but never called in this stub; Unity calls it whenever the element is repainted.
        /// </summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public List<StyleSheet> styleSheets => _styleSheets ??= new List<StyleSheet>();
        public IVisualElementScheduler schedule => _schedule ??= new Scheduler(this);

        // No layout engine: geometry is zero.
        public Rect layout => default;
        public Rect contentRect => default;
        public Rect worldBound => default;

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null)
                    e = e.parent;
                return e.ownPanel;
            }
        }

        /// <summary>
        /// Unity's canGrabFocus also requires the element to be visible and enabled in the
        /// hierarchy; here only focusable, a panel and display are checked.
        /// </summary>
        public bool canGrabFocus => focusable && panel != null && Displayed(this);

        public void Add(VisualElement child)
        {
            contentContainer.HierarchyInsert(int.MaxValue, child);
        }

        /// <summary>
        /// An index past the end appends here, because HierarchyInsert clamps it; Unity's Insert
        /// throws ArgumentOutOfRangeException instead.
        /// </summary>
        public void Insert(int index, VisualElement child)
        {
            contentContainer.HierarchyInsert(index, child);
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            children.Insert(Math.Min(index, children.Count), child);
            child.parent = this;
        }

        public void Clear()
        {
            var c = contentContainer;
            foreach (var child in c.children)
                child.parent = null;
            c.children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public void AddToClassList(string className)
        {
            _classes ??= new List<string>();
            if (!_classes.Contains(className))
                _classes.Add(className);
        }

        public void RemoveFromClassList(string className)
        {
            _classes?.Remove(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
                AddToClassList(className);
            else
                RemoveFromClassList(className);
        }

        public bool ClassListContains(string className) => _classes != null && _classes.Contains(className);

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(this, name, className, null);
        }

        /// <summary>
        /// useTrickleDown is ignored: callbacks run only on the target and then its ancestors,
        /// whereas Unity runs TrickleDown callbacks from the root down before the bubble phase.
        /// </summary>
        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where T : EventBase
        {
            (_callbacks ??= new List<(Type, Action<EventBase>)>()).Add((typeof(T), e => callback((T)e)));
        }

        // Runs the callbacks for the event on this element, then on each ancestor (bubbling).
        internal void SendEvent(EventBase evt)
        {
            evt.target = this;
            for (var e = this; e != null; e = e.parent)
            {
                if (e._callbacks == null)
                    continue;
                foreach (var (type, call) in e._callbacks.ToArray())
                    if (type == evt.GetType())
                        call(evt);
            }
        }

        public void Focus()
        {
            var p = panel as Panel;
            if (p == null || p.focused == this || !canGrabFocus)
                return;
            var old = p.focused;
            p.focused = this;
            if (old != null && old.panel == p)
                old.SendEvent(new FocusOutEvent());
            // Only FocusOutEvent and FocusInEvent are sent here; Unity also sends BlurEvent and
            // FocusEvent and fills in relatedTarget.
            SendEvent(new FocusInEvent());
        }

        // Nothing is drawn, so there is nothing to repaint.
        public void MarkDirtyRepaint()
        {
        }

        internal static bool Displayed(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.style.display == DisplayStyle.None)
                    return false;
            return true;
        }
    }

    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _class;
        private readonly Func<T, bool> _where;

        internal UQueryBuilder(VisualElement root, string name, string className, Func<T, bool> where)
        {
            _root = root;
            _name = name;
            _class = className;
            _where = where;
        }

        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate)
        {
            var before = _where;
            return new UQueryBuilder<T>(_root, _name, _class,
                before == null ? selectorPredicate : e => before(e) && selectorPredicate(e));
        }

        public List<T> ToList()
        {
            var found = new List<T>();
            Collect(_root, found);
            return found;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList())
                funcCall(e);
        }

        public T First()
        {
            var found = ToList();
            return found.Count > 0 ? found[0] : null;
        }

        // Tree order: the element itself, then its descendants depth first.
        private void Collect(VisualElement e, List<T> found)
        {
            if (e is T t && (_name == null || e.name == _name) && (_class == null || e.ClassListContains(_class))
                && (_where == null || _where(t)))
                found.Add(t);
            foreach (var child in e.children)
                Collect(child, found);
        }
    }
}
