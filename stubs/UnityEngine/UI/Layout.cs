// Stand-in for the Unity engine's UI layout (UnityEngine.UI.LayoutElement, VerticalLayoutGroup,
// ContentSizeFitter, UnityEngine.RectOffset): the settings only, no layout is computed.
using System;

namespace UnityEngine
{
    [Serializable]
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
        /// <summary>
        /// These start at 0 here; in Unity both start at -1, which marks them as unset.
        /// </summary>
        public float minHeight;
        public float preferredHeight;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public float spacing;
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { PreferredSize }

        public FitMode verticalFit;
    }
}
