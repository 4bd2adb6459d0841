// Stand-in for the Unity engine's UI layout (UnityEngine.UI.LayoutElement, VerticalLayoutGroup,
// ContentSizeFitter, UnityEngine.RectOffset): the settings only, no layout is computed.
namespace UnityEngine
{
    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }
}

namespace UnityEngine.UI
{
    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; }
        public float preferredHeight { get; set; }
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandHeight { get; set; }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { PreferredSize }

        public FitMode verticalFit { get; set; }
    }
}
