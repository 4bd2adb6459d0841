// Stand-in for Jotunn's plugin class (Jotunn.Main): its GUID, which dependent plugins name, and
// the log source the stand-in's managers write to.
using BepInEx.Logging;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "jotunn";
        public static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}
