// Stand-in for the Unity engine's UnityEngine.Canvas: the root of a UI tree, a data holder.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
    }
}
