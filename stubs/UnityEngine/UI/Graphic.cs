// Stand-in for the Unity engine's UI graphics (UnityEngine.UI.Graphic, MaskableGraphic, Image,
// RectMask2D): data holders, nothing is drawn or clipped.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RectMask2D : MonoBehaviour
    {
    }
}
