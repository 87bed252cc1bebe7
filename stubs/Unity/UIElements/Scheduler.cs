// Stands in for Unity's UIElements scheduler: actions run on a later frame, driven by UIDocument.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private static readonly List<Item> Pending = new List<Item>();
        private readonly VisualElement _element;

        internal Scheduler(VisualElement element)
        {
            _element = element;
        }

        // Milliseconds of unscaled time, the clock Engine.Frame advances.
        internal static long Now => (long)Math.Round(Time.unscaledTime * 1000.0);

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new Item { element = _element, action = timerUpdateEvent, created = Now };
            item.due = item.created;
            Pending.Add(item);
            return item;
        }

        // Runs the items that are due. An item whose element has left its panel is dropped, as
        // Unity does not run it there. Items added while running wait for the next tick.
        internal static void Tick()
        {
            var now = Now;
            foreach (var item in Pending.ToArray())
            {
                if (item.element.panel == null)
                    Pending.Remove(item);
                else if (item.due <= now)
                {
                    Pending.Remove(item);
                    item.action();
                }
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            internal VisualElement element;
            internal Action action;
            internal long created;
            internal long due;

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                due = created + delayMs;
                return this;
            }
        }
    }
}
