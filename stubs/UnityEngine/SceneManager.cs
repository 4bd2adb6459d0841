// Stand-in for the Unity engine's UnityEngine.SceneManagement: the mod's files import the namespace
// but call nothing in it; there is one scene, the root objects StandInLoop keeps.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
