/*
 * Declares the rune circle's settings and binds them into the "9 - Rune circles" section of a
 * BepInEx config file. Bind must run before anything reads the static entries, which stay null
 * until then. Enabled, Recipe and Station are marked admin-only. StandSeconds has no such mark and
 * is limited to 0 through 5 seconds.
 */
using BepInEx.Configuration;

namespace FeelGood.Runes;

public static class RuneCircleCfg
{
    /// <summary>Default build cost of the rune circle.</summary>
    public const string DefaultRecipe = "Stone:15,GreydwarfEye:10,SurtlingCore:2";

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<string> Recipe;
    public static ConfigEntry<string> Station;
    public static ConfigEntry<float> StandSeconds;

    public static void Bind(ConfigFile c)
    {
        // A single attribute object is shared by the three admin-only entries.
        var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
        Enabled = c.Bind("9 - Rune circles", "Enabled", true, new ConfigDescription(
            "Adds the rune circle, a small flat teleporter that works like the portal: two circles with the same tag are partners, and standing on one takes you to the other, with the " +
            "rules of the wooden portal (no ores or metals, world settings). Circles pair with circles only, never with portals. Switched off, no new ones can be built; standing " +
            "circles keep working and can be removed.", null, adminOnly));
        Recipe = c.Bind("9 - Rune circles", "Recipe", DefaultRecipe,
            new ConfigDescription("Build cost of the rune circle, \"Item:amount,Item:amount\".", null, adminOnly));
        Station = c.Bind("9 - Rune circles", "Station", "piece_workbench",
            new ConfigDescription("Crafting station that has to be near to build the rune circle (prefab name, empty for none).", null, adminOnly));
        // A value of 0 is inside the accepted range, and RuneCircle's glow code floors the divisor
        // at 0.01 for that case.
        StandSeconds = c.Bind("9 - Rune circles", "StandSeconds", 1f, new ConfigDescription(
            "How long you have to stand on a rune circle before it takes you, in seconds. Running across it does nothing.",
            new AcceptableValueRange<float>(0f, 5f)));
    }
}
