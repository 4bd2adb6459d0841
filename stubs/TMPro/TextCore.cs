// Stand-in for the Unity engine's UnityEngine.TextCore namespace, which SelfTest.Rune.cs names in a
// using and takes nothing from; the namespace only has to exist.
namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
    }
}
