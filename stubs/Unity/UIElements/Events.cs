// Stands in for Unity's UIElements events: each is sent to its target and bubbles up to the root.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown
    {
        NoTrickleDown
    }

    public abstract class EventBase
    {
        public VisualElement target { get; internal set; }
    }

    public sealed class FocusInEvent : EventBase
    {
    }

    public sealed class FocusOutEvent : EventBase
    {
    }

    public sealed class PointerUpEvent : EventBase
    {
    }

    public sealed class NavigationCancelEvent : EventBase
    {
    }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T newValue { get; internal set; }
    }
}
