// Stands in for Unity's pointer and navigation input to UIElements: the driver the player and the tests call (not Unity API).
namespace UnityEngine.UIElements.StandIn
{
    public static class UiDriver
    {
        /// <summary>Whether the element is in a panel and it and every ancestor are displayed
        /// (display not None, opacity above zero where set).</summary>
        public static bool Visible(VisualElement element)
        {
            if (element == null || element.panel == null)
                return false;
            for (var e = element; e != null; e = e.parent)
            {
                if (e.style.display == DisplayStyle.None || (e.style.opacity.set && e.style.opacity.v <= 0f))
                    return false;
            }
            return true;
        }

        /// <summary>A click on the button: runs its click action.</summary>
        public static void Click(Button button)
        {
            button.Click();
        }

        /// <summary>Drags the slider to a value (its change callbacks run), then lets go (PointerUpEvent).</summary>
        public static void Slide(Slider slider, float value)
        {
            slider.value = value;
            slider.SendEvent(new PointerUpEvent());
        }

        /// <summary>The focused element of the panel the element is in, or null.</summary>
        public static VisualElement Focused(VisualElement anyInPanel)
        {
            var p = anyInPanel?.panel as Panel;
            return p?.focused != null && p.focused.panel == p ? p.focused : null;
        }

        /// <summary>The move action (arrow keys, Tab, the pad's d-pad): focus to the next (step 1) or previous
        /// (step -1) visible focusable element of the panel in tree order, or to the first when none has it.</summary>
        public static void Move(VisualElement anyInPanel, int step)
        {
            if (anyInPanel?.panel == null)
                return;
            var root = anyInPanel;
            while (root.parent != null)
                root = root.parent;
            var ring = root.Query<VisualElement>().Where(e => e.canGrabFocus && Visible(e)).ToList();
            if (ring.Count == 0)
                return;
            int at = ring.IndexOf(Focused(root));
            ring[at < 0 ? 0 : (at + step + ring.Count) % ring.Count].Focus();
        }

        /// <summary>The submit action (Enter, the pad's south button): clicks the focused button.</summary>
        public static void Submit(VisualElement anyInPanel)
        {
            if (Focused(anyInPanel) is Button b && Visible(b))
                b.Click();
        }

        /// <summary>The cancel action (Esc, the pad's east button): a NavigationCancelEvent to the focused element, or to the
        /// panel's root when nothing is focused, bubbling up.</summary>
        public static void Cancel(VisualElement anyInPanel)
        {
            if (anyInPanel?.panel == null)
                return;
            var target = Focused(anyInPanel);
            if (target == null)
            {
                target = anyInPanel;
                while (target.parent != null)
                    target = target.parent;
            }
            target.SendEvent(new NavigationCancelEvent());
        }
    }
}
