// Stands in for Unity's UIElements controls: Label, Button, Slider, Image and ScrollView.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Controls do no layout or drawing; ScrollViewMode has only Vertical, where Unity's also has
    /// Horizontal and VerticalAndHorizontal.
    /// </summary>
    public enum ScrollViewMode
    {
        Vertical
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text = "")
        {
            this.text = text;
        }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button(Action clickEvent)
        {
            focusable = true;
            clicked += clickEvent;
        }

        /// <summary>
        /// Not part of Unity's Button, whose clicks come from its clickable manipulator.
        /// </summary>
        internal void Click()
        {
            clicked?.Invoke();
        }
    }

    public class Slider : VisualElement
    {
        private readonly float _low;
        private readonly float _high;
        private float _value;

        public Slider(float start, float end)
        {
            _low = Math.Min(start, end);
            _high = Math.Max(start, end);
            _value = _low;
            focusable = true;
        }

        // A change is told to ChangeEvent<float> callbacks.
        public float value
        {
            get => _value;
            set
            {
                var v = Math.Clamp(value, _low, _high);
                if (v == _value)
                    return;
                _value = v;
                SendEvent(new ChangeEvent<float> { newValue = v });
            }
        }

        public void RegisterValueChangedCallback(EventCallback<ChangeEvent<float>> callback)
        {
            RegisterCallback(callback);
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    // The rows live in contentContainer, inside contentViewport. Nothing is measured, so ScrollTo
    // leaves the offset alone.
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement();

        /// <summary>
        /// The mode is ignored, where Unity sets the scroll view's mode from it.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            contentViewport = new VisualElement();
            contentViewport.HierarchyInsert(0, _content);
            HierarchyInsert(0, contentViewport);
        }

        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => _content;
        public Vector2 scrollOffset { get; set; }

        public void ScrollTo(VisualElement child)
        {
        }
    }
}
