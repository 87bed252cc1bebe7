// Stands in for Unity's UIElements document and panel assets.
namespace UnityEngine.UIElements
{
    public enum PanelScaleMode
    {
        ScaleWithScreenSize
    }

    public enum PanelScreenMatchMode
    {
        MatchWidthOrHeight
    }

    public class StyleSheet : ScriptableObject
    {
    }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
    }

    // The root is the panel's top element, made on first use. The document's LateUpdate drives the
    // scheduler; once it is destroyed its tree has no panel.
    public sealed class UIDocument : MonoBehaviour
    {
        private VisualElement _root;

        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement => _root ??= new VisualElement { ownPanel = new Panel() };

        private void LateUpdate()
        {
            Scheduler.Tick();
        }

        private void OnDestroy()
        {
            if (_root != null)
                _root.ownPanel = null;
        }
    }
}
