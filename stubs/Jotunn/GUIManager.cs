// Stand-in for Jotunn's GUI manager (Jotunn.Managers.GUIManager): this game runs as a client with
// graphics, so it is never headless.
namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static bool IsHeadless() => false;
    }
}
