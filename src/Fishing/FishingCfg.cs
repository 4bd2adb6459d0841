/*
 * Binds every fishing setting to a BepInEx config file and keeps the resulting entries in static
 * fields and two recipe dictionaries that other code reads. Bind is the only entry point. Until it
 * has run, every ConfigEntry field is null and BaitRecipes and DishRecipes are empty, so it must
 * be called before anything reads them. It groups the entries under five section names and gives
 * most of them one shared admin-only attribute object and a value range. It also creates one
 * recipe entry per row of the FishTables bait and dish tables, keyed by that row's Key.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace FeelGood.Fishing
{
    /// <summary>
    /// Configuration of the fishing comforts: prime bait, fish dishes, fish ponds and an optional dip net.
    /// </summary>
    public static class FishingCfg
    {
        /// <summary>
        /// Section strings become the headings in the config file. Renaming one moves its entries
        /// under a new heading, and values saved under the old heading are no longer read.
        /// </summary>
        public const string Section = "10 - Fishing";
        public const string NetSection = "11 - Dip net";

        // fishing comfort
        public static ConfigEntry<bool> Comfort;
        /// <summary>
        /// Both factors scale the game's own values, so 1 at the top of the range means no change.
        /// </summary>
        public static ConfigEntry<float> BiteWaitFactor;
        public static ConfigEntry<float> BiteWindow;
        public static ConfigEntry<float> ReelSpeedFactor;
        public static ConfigEntry<float> PullStaminaFactor;
        public static ConfigEntry<float> HookedStaminaFactor;
        /// <summary>
        /// Declared together but bound separately below, and without the admin attribute object
        /// that nearly every other entry here receives.
        /// </summary>
        public static ConfigEntry<bool> Display, BiteSound;

        // dip net
        public static ConfigEntry<bool> Net;
        public static ConfigEntry<string> NetRecipe;
        public static ConfigEntry<string> NetStation;
        public static ConfigEntry<int> NetStationLevel;
        public static ConfigEntry<float> NetCatchChance;
        public static ConfigEntry<int> NetMaxFishSize;
        public static ConfigEntry<float> NetMaxWaterDepth;
        /// <summary>
        /// Used as the default of NetRecipe. Changing this constant only reaches config files that
        /// have no Recipe value stored yet, because BepInEx keeps a value already present in the
        /// file.
        /// </summary>
        public const string NetDefaultRecipe = "Wood:8,LeatherScraps:6,Resin:3";
        public const string BaitSection = "12 - Prime bait";
        public const string DishSection = "13 - Fish dishes";
        public const string PondSection = "14 - Fish pond";

        // prime baits
        public static ConfigEntry<bool> Baits;
        /// <summary>
        /// The key for BaitRareChance is ExtraFindChance, not the field name. The key string is
        /// what ties an entry to saved values, so the field can be renamed freely but the key
        /// cannot without losing them.
        /// </summary>
        public static ConfigEntry<float> BaitBiteFactor, BaitComeFactor, BaitBiggerChance, BaitRareChance;
        /// <summary>
        /// Filled by Bind with one entry per FishTables.Baits row, keyed by that row's Key. The
        /// indexer overwrites, so a repeated Key leaves a single entry.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<string>> BaitRecipes = new Dictionary<string, ConfigEntry<string>>();

        // fish dishes
        public static ConfigEntry<bool> Dishes;
        /// <summary>
        /// Filled the same way from FishTables.Dishes. It is empty until Bind runs, so a lookup
        /// before then finds nothing.
        /// </summary>
        public static readonly Dictionary<string, ConfigEntry<string>> DishRecipes = new Dictionary<string, ConfigEntry<string>>();

        // fish pond
        public static ConfigEntry<bool> Pond;
        public static ConfigEntry<string> PondRecipe, PondStation;
        public static ConfigEntry<int> PondCapacity, PondMaxSize;
        /// <summary>
        /// The day counts are floats so that fractions of a game day can be set, down to the 0.1
        /// minimum of each range.
        /// </summary>
        public static ConfigEntry<float> PondBreedDays, PondGrowDays, PondFoodCap, PondPrimeFood;
        /// <summary>
        /// Default of PondRecipe; like NetDefaultRecipe, it only takes effect where the file holds
        /// no Recipe value yet.
        /// </summary>
        public const string PondDefaultRecipe = "Stone:20,Wood:6,Resin:4";

        /// <summary>
        /// For each entry, BepInEx reads a value already stored under the same section and key, and
        /// otherwise writes the default. The fields and dictionary slots are reassigned on every
        /// call.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // One attribute object is shared by all admin-only entries, so changing its properties
            // later would affect every one of them at once.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            Comfort = c.Bind(Section, "Comfort", true,
                new ConfigDescription("More comfortable fishing: bites come sooner, there is more time to set the hook, reeling in is " +
                                      "quicker and costs less stamina (the factors below). The fishing skill works as before. " +
                                      "Switched off, fishing is as in the game.", null, admin));
            // AcceptableValueRange makes BepInEx clamp values that fall outside it. A file value
            // of 0.1 is read as 0.2, and 1.5 is read as 1.
            BiteWaitFactor = c.Bind(Section, "BiteWaitFactor", 0.5f,
                new ConfigDescription("Waiting for a bite, as a share of the game's: fish near the float think about the bait more often and each " +
                                      "thought counts more, and a fish that has chosen the float swims over quickly. 0.5 is about half the " +
                                      "wait (in deep water a little less), 1 as in the game.", new AcceptableValueRange<float>(0.2f, 1f), admin));
            // Saved under the key BiteWindowSeconds rather than the field name. The range 0.5 to 3
            // starts at the game's own window mentioned in the description.
            BiteWindow = c.Bind(Section, "BiteWindowSeconds", 1.5f,
                new ConfigDescription("Seconds after a bite in which pulling sets the hook (the game: 0.5).", new AcceptableValueRange<float>(0.5f, 3f), admin));
            // The range starts at 1, so a saved value below it is raised to the game's own reel
            // speed rather than slowing reeling down.
            ReelSpeedFactor = c.Bind(Section, "ReelSpeedFactor", 1.5f,
                new ConfigDescription("The line comes in this much faster than with the game's reel. With a fish on, the game lets the fish hold the float back to about " +
                                      "half the reel speed and the line jerks; here the line comes in evenly and the line pulls the float harder (the " +
                                      "fish keeps its own pull), so at 1.5 a hooked fish comes in about twice as fast and without shaking. " +
                                      "At high values the water holds them back a little. 1 is as in the game. The skill raised per fish stays as in the game.", new AcceptableValueRange<float>(1f, 3f), admin));
            // Clamped to 0.2 to 1: stamina use can be lowered to a fifth but never raised above
            // the game's.
            PullStaminaFactor = c.Bind(Section, "PullStaminaFactor", 0.75f,
                new ConfigDescription("Stamina used per second of reeling, as a share of the game's (a fighting fish still costs far more than a resting one).", new AcceptableValueRange<float>(0.2f, 1f), admin));
            HookedStaminaFactor = c.Bind(Section, "HookedStaminaFactor", 0.5f,
                new ConfigDescription("Stamina used per second just by holding a hooked fish, as a share of the game's.", new AcceptableValueRange<float>(0.1f, 1f), admin));
            Display = c.Bind(Section, "Display", true,
                new ConfigDescription("Shows a calm fishing panel while your float is out: when a fish bites and how long you have, when to pull and when to let " +
                                      "go, distance, bait, the fish and its size, your stamina and the line. The game's running distance messages " +
                                      "are left out while it shows."));
            // The description makes the chime depend on Display, but the two are independent
            // entries here and either can be set without the other.
            BiteSound = c.Bind(Section, "BiteSound", true,
                new ConfigDescription("A short chime when a fish takes your bait (needs Display)."));

            // Every dip net entry below sits under NetSection with short keys such as Enabled and
            // Recipe. The same keys recur in other sections, and they stay distinct only through
            // their section.
            Net = c.Bind(NetSection, "Enabled", true,
                new ConfigDescription("Adds the dip net: made at the workbench, swung over low water it scoops up small fish near the surface. " +
                                      "Big and deep-water fish stay a matter for the rod. Switched off, it can no longer be made and catches nothing.", null, admin));
            // The recipe is kept as a plain string. Its Item:amount format is stated only in the
            // description, so nothing here checks what is entered.
            NetRecipe = c.Bind(NetSection, "Recipe", NetDefaultRecipe,
                new ConfigDescription("Crafting cost of the dip net, \"Item:amount,Item:amount\".", null, admin));
            NetStation = c.Bind(NetSection, "Station", "piece_workbench",
                new ConfigDescription("Crafting station for the dip net (prefab name, empty for none).", null, admin));
            // The integer range is 1 to 10, so a saved 0 is read as 1.
            NetStationLevel = c.Bind(NetSection, "StationLevel", 1,
                new ConfigDescription("Station level needed to craft the dip net.", new AcceptableValueRange<int>(1, 10), admin));
            NetCatchChance = c.Bind(NetSection, "CatchChance", 0.75f,
                new ConfigDescription("Chance that a swing over a small perch brings it up. Stronger and larger fish slip away more often; " +
                                      "the fishing skill adds up to 0.2.", new AcceptableValueRange<float>(0.1f, 1f), admin));
            NetMaxFishSize = c.Bind(NetSection, "MaxFishSize", 2,
                new ConfigDescription("Largest fish size (quality) the net holds.", new AcceptableValueRange<int>(1, 5), admin));
            // Depth is in metres, and the range runs from 0.5 to 8.
            NetMaxWaterDepth = c.Bind(NetSection, "MaxWaterDepth", 3.5f,
                new ConfigDescription("The net only works where the water is at most this deep, in metres.", new AcceptableValueRange<float>(0.5f, 8f), admin));

            // The bait switch, its four tuning factors and the per-bait recipes all share
            // BaitSection.
            Baits = c.Bind(BaitSection, "Enabled", true,
                new ConfigDescription("Adds a prime bait for every vanilla bait, made at the preparation table from twenty of that bait and something of its biome. " +
                                      "The same fish take it, but more of them come to the float, they bite more often (vanilla bait already bites " +
                                      "every time with vanilla fish), some are bigger and some bring an extra find. " +
                                      "Switched off, prime bait can no longer be made and works like the vanilla bait it was made from.", null, admin));
            // The default of 1.5 sits in the 1 to 3 range. At 1, prime bait bites as often as the
            // vanilla bait.
            BaitBiteFactor = c.Bind(BaitSection, "BiteFactor", 1.5f,
                new ConfigDescription("A fish that reaches the float takes prime bait this much more often than the vanilla bait (at most always).", new AcceptableValueRange<float>(1f, 3f), admin));
            BaitComeFactor = c.Bind(BaitSection, "ComeFactor", 2f,
                new ConfigDescription("Fish near the float swim to prime bait this much more often.", new AcceptableValueRange<float>(1f, 5f), admin));
            // Both chances are clamped to 0 to 1, so 0 switches the effect off and 1 makes it
            // certain.
            BaitBiggerChance = c.Bind(BaitSection, "BiggerChance", 0.3f,
                new ConfigDescription("Chance that a fish hooked on prime bait is one size bigger (never above the largest size).", new AcceptableValueRange<float>(0f, 1f), admin));
            BaitRareChance = c.Bind(BaitSection, "ExtraFindChance", 0.25f,
                new ConfigDescription("Chance that a fish caught on prime bait brings one more find from what the game gives with that fish.", new AcceptableValueRange<float>(0f, 1f), admin));
            // Each row's Key and Recipe are read here; the key in the file becomes Recipe_ plus
            // that Key. The table's Key values must stay the same for saved recipes to be found,
            // and each row's Recipe is only the default.
            foreach (var b in FishTables.Baits)
                BaitRecipes[b.Key] = c.Bind(BaitSection, "Recipe_" + b.Key, b.Recipe,
                    new ConfigDescription("Cost of twenty prime baits (" + b.Key + "), \"Item:amount,Item:amount\", made at the preparation table like the vanilla bait.", null, admin));

            // Uses the same key, Enabled, as the other sections, told apart only by DishSection.
            Dishes = c.Bind(DishSection, "Enabled", true,
                new ConfigDescription("Adds eighteen fish dishes cooked in the cauldron, from the meadows to the deep north, red, yellow and blue as the game's food, " +
                                      "never stronger than the best vanilla dish of the same biome. " +
                                      "Switched off, they can no longer be cooked; dishes already made can still be eaten.", null, admin));
            // Each dish row also supplies Tier, which is used here only inside the description
            // text.
            foreach (var d in FishTables.Dishes)
                DishRecipes[d.Key] = c.Bind(DishSection, "Recipe_" + d.Key, d.Recipe,
                    new ConfigDescription("Cost of the fish dish " + d.Key + " (cauldron level " + d.Tier + "), \"Item:amount,Item:amount\".", null, admin));

            // The pond switch, its recipe, station and tuning values all share PondSection.
            Pond = c.Bind(PondSection, "Enabled", true,
                new ConfigDescription("Adds the fish pond, a stone basin built with the hammer. Put living fish in from the hotbar, feed it " +
                                      "with bait, and every fed pair gets young ones; fish grow in it too. Take them out with E or the dip net. " +
                                      "Switched off, nothing grows or is born, and the fish stay in the pond.", null, admin));
            PondRecipe = c.Bind(PondSection, "Recipe", PondDefaultRecipe,
                new ConfigDescription("Build cost of the fish pond, \"Item:amount,Item:amount\".", null, admin));
            PondStation = c.Bind(PondSection, "Station", "piece_workbench",
                new ConfigDescription("Crafting station that has to be near to build the fish pond (prefab name, empty for none).", null, admin));
            // The capacity counts all kinds of fish together and is clamped to 2 to 40; the
            // minimum of 2 is one pair.
            PondCapacity = c.Bind(PondSection, "Capacity", 12,
                new ConfigDescription("Most fish in one pond, all kinds together.", new AcceptableValueRange<int>(2, 40), admin));
            // The description's 30-minute game day makes the default of 1 a 30-minute wait per
            // young fish. The minimum of 0.1 is 3 minutes, and the maximum of 20 is 10 hours.
            PondBreedDays = c.Bind(PondSection, "BreedDays", 1f,
                new ConfigDescription("Game days a fed pair of one kind needs for one young fish (a game day is 30 minutes). Up to three pairs of a kind breed at once.", new AcceptableValueRange<float>(0.1f, 20f), admin));
            PondGrowDays = c.Bind(PondSection, "GrowDays", 2f,
                new ConfigDescription("Game days a fed fish needs to grow one size.", new AcceptableValueRange<float>(0.1f, 40f), admin));
            PondMaxSize = c.Bind(PondSection, "MaxSize", 3,
                new ConfigDescription("Largest size fish grow to in the pond (bigger ones put in stay as they are).", new AcceptableValueRange<int>(1, 5), admin));
            // With the default 30 and PrimeBaitFood at 2, fifteen prime baits or thirty plain
            // baits fill an empty pond.
            PondFoodCap = c.Bind(PondSection, "FoodCapacity", 30f,
                new ConfigDescription("Most food the pond holds. One bait is one food (prime bait two); a birth and a size step use one each.", new AcceptableValueRange<float>(2f, 200f), admin));
            // The FoodCapacity description speaks of two food per prime bait, which matches only
            // while this entry keeps its default of 2.
            PondPrimeFood = c.Bind(PondSection, "PrimeBaitFood", 2f,
                new ConfigDescription("Food one prime bait gives the pond.", new AcceptableValueRange<float>(1f, 10f), admin));
        }
    }
}
