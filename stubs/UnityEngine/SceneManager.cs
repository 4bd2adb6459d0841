// Stand-in for the Unity engine's UnityEngine.SceneManagement: one scene whose roots are the
// root objects StandInLoop keeps.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
        public bool isLoaded => true;
        public GameObject[] GetRootGameObjects() => StandInLoop.Roots().ToArray();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}
