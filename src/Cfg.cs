/*
 * Declares every setting of the mod as a BepInEx config entry and binds them all in one pass when
 * Bind is called with the plugin's ConfigFile. Other code reads the public static fields, so Bind
 * must run before any of them is read, and until then every field is null. The post, quiver and
 * camp settings are bound in loops whose keys and defaults come from per-tier arrays here and in
 * CalmTiers and Camp.TentKind, so those arrays must line up by index. Most entries carry one
 * shared attribute object that marks them admin-only; the few bound without it stay per player.
 */
using BepInEx.Configuration;

namespace FeelGood
{
    /// <summary>
    /// Holds only static entries, so all code reads one shared set of values, which Bind fills in.
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// Feature switches; each is the Enabled key of its own numbered section.
        /// </summary>
        public static ConfigEntry<bool> CraftSearch;
        public static ConfigEntry<bool> EquipSlots;
        public static ConfigEntry<bool> Transmorph;

        public static ConfigEntry<string> TransmorphRecipe;
        public static ConfigEntry<string> TransmorphStation;
        public static ConfigEntry<string> TransmorphCost;
        public static ConfigEntry<bool> TransmorphKnownSources;

        /// <summary>
        /// Same "Item:amount,Item:amount" form as every other recipe entry, used as the default
        /// when the Recipe key is missing from the file.
        /// </summary>
        public const string TransmorphDefaultRecipe = "Wood:10,LeatherScraps:8,DeerHide:4";

        public static ConfigEntry<bool> Totems;
        public static ConfigEntry<bool> PostRegulator;
        public static ConfigEntry<bool> PostLight;

        // the default radius of tier N (post, obelisk and warden chest) is Radius[N]; every level has its own bind
        public static ConfigEntry<float>[] TotemRadius = new ConfigEntry<float>[CalmTiers.Count];
        /// <summary>
        /// Indexed [form][tier]: three forms by seven tiers, sized by CalmTiers.Forms and
        /// CalmTiers.Count, because Bind writes every index up to those limits.
        /// </summary>
        public static ConfigEntry<string>[][] PostRecipe = new ConfigEntry<string>[CalmTiers.Forms][] { new ConfigEntry<string>[CalmTiers.Count], new ConfigEntry<string>[CalmTiers.Count], new ConfigEntry<string>[CalmTiers.Count] };
        public static ConfigEntry<string>[][] PostStation = new ConfigEntry<string>[CalmTiers.Forms][] { new ConfigEntry<string>[CalmTiers.Count], new ConfigEntry<string>[CalmTiers.Count], new ConfigEntry<string>[CalmTiers.Count] };
        /// <summary>
        /// Returns the CalmTiers.Radius array itself rather than a copy, so a write through this
        /// property changes the defaults CalmTiers uses.
        /// </summary>
        public static float[] TotemDefaultRadius { get { return CalmTiers.Radius; } }

        public static ConfigEntry<bool> Quivers;
        public static ConfigEntry<bool> QuiverPickup;
        /// <summary>
        /// The quiver arrays are indexed by quiver level minus one, 0 to 3.
        /// </summary>
        public static ConfigEntry<string>[] QuiverRecipe = new ConfigEntry<string>[4];
        public static ConfigEntry<string>[] QuiverStation = new ConfigEntry<string>[4];
        public static ConfigEntry<int>[] QuiverStationLevel = new ConfigEntry<int>[4];
        public static ConfigEntry<int>[] QuiverCapacity = new ConfigEntry<int>[4];
        public static ConfigEntry<float>[] QuiverSkill = new ConfigEntry<float>[4];
        public static ConfigEntry<float>[] QuiverDrawStamina = new ConfigEntry<float>[4];
        public static ConfigEntry<float>[] QuiverArrowWeight = new ConfigEntry<float>[4];

        /// <summary>
        /// Defaults for the quiver entries, one per level in the same order; Bind reads element b
        /// of each when it binds level b + 1.
        /// </summary>
        public static readonly string[] QuiverDefaultRecipe = { "DeerHide:4,LeatherScraps:6,Wood:4,Resin:4", "ElderBark:8,Iron:4,TrollHide:3,Bloodbag:4", "LoxPelt:2,LinenThread:10,BlackMetal:4,Needle:10", "Carapace:12,ScaleHide:4,YggdrasilWood:6,Eitr:4" };
        public static readonly string[] QuiverDefaultStation = { "piece_workbench", "forge", "forge", "blackforge" };
        public static readonly int[] QuiverDefaultStationLevel = { 2, 2, 3, 1 };
        public static readonly int[] QuiverDefaultCapacity = { 2, 3, 4, 5 };
        public static readonly float[] QuiverDefaultSkill = { 5f, 7f, 10f, 12f };
        public static readonly float[] QuiverDefaultDrawStamina = { 0f, 10f, 15f, 20f };
        public static readonly float[] QuiverDefaultArrowWeight = { 25f, 40f, 60f, 80f };

        public static ConfigEntry<bool> Camp;
        public static ConfigEntry<bool> TentNeedsFire;
        public static ConfigEntry<bool> TentWarmTogether;
        // One recipe, station and minimum level per tent.
        public static ConfigEntry<string>[] CampRecipe = new ConfigEntry<string>[4];
        public static ConfigEntry<string>[] CampStation = new ConfigEntry<string>[4];
        public static ConfigEntry<int>[] CampStationLevel = new ConfigEntry<int>[4];

        public static ConfigEntry<bool> Diary;
        public static ConfigEntry<string> DiaryRecipe;
        public static ConfigEntry<string> DiaryStation;
        public static ConfigEntry<int> DiaryStationLevel;
        public static ConfigEntry<bool> DiaryOthersRead;
        public static ConfigEntry<string> DiaryTone;
        public static ConfigEntry<bool> DiaryReminder;

        /// <summary>
        /// Default for the Diary Recipe key, in the same "Item:amount" form.
        /// </summary>
        public const string DiaryDefaultRecipe = "DeerHide:2,LeatherScraps:4,Resin:2,Feathers:1";

        /// <summary>
        /// Binds each entry once; BepInEx returns the existing entry when a section and key pair is
        /// bound again, so each key string must be unique within its section.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // One instance is shared by all admin-only entries; Jotunn treats entries with
            // IsAdminOnly as synced from the server and changeable only by admins.
            ConfigurationManagerAttributes adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Bound without the admin-only attribute, like EquipSlots, QuiverPickup, DiaryTone and
            // DiaryReminder, so each player keeps their own value.
            CraftSearch = c.Bind("1 - Crafting search", "Enabled", true,
                new ConfigDescription("Adds a search bar to the crafting and upgrade menu of workbenches, forges and other stations."));
            EquipSlots = c.Bind("2 - Equipment slots", "Enabled", true,
                new ConfigDescription("Worn helmet, chest, legs, cape, utility and trinket go into equipment slots beside the inventory and no"
                + " longer take up inventory slots. Weapons, shields, tools and torches stay in the inventory as usual. Takes effect the next"
                + " time you enter a world. When switched off, worn items go back into the normal inventory."));

            Transmorph = c.Bind("3 - Transmorph", "Enabled", true,
                new ConfigDescription("Adds the tailor's dummy: armour and weapons can take on the look of another item of the same kind (same"
                + " equipment slot; for weapons the same weapon type). Stats, quality, durability, set bonus and enchantments stay. The dummy"
                + " needs a restart to appear or go; switched off, items show their own look again.",
                null, adminOnly));
            TransmorphRecipe = c.Bind("3 - Transmorph", "Recipe", TransmorphDefaultRecipe,
                new ConfigDescription("Build cost of the tailor's dummy, \"Item:amount,Item:amount\".",
                null, adminOnly));
            TransmorphStation = c.Bind("3 - Transmorph", "Station", "piece_workbench",
                new ConfigDescription("Crafting station that has to be near to build the tailor's dummy (prefab name, empty for none).",
                null, adminOnly));
            TransmorphCost = c.Bind("3 - Transmorph", "Cost", "",
                new ConfigDescription("Cost of giving one item a new look, \"Item:amount,Item:amount\" (for example \"Coins:20\"). Empty means"
                + " free. Going back to the item's own look is always free.",
                null, adminOnly));
            TransmorphKnownSources = c.Bind("3 - Transmorph", "KnownSources", false,
                new ConfigDescription("When off, a look can only be taken from an item you carry. When on, also from every armour piece or"
                + " weapon you have ever picked up or know the recipe of.",
                null, adminOnly));

            Totems = c.Bind("4 - Calm posts", "Enabled", true,
                new ConfigDescription("Adds the calm posts (seven levels in three forms: post, obelisk and warden chest) that keep monsters"
                + " from spawning around them, as a workbench does. Needs a restart to take effect.", null, adminOnly));
            PostRegulator = c.Bind("4 - Calm posts", "Regulator", true,
                new ConfigDescription("Use (E) on a calm post steps its radius through 100 %, 75 % and 50 % of its level's radius. Only whoever"
                + " may build there (ward) can do it. Off: posts always keep the full radius.", null, adminOnly));
            PostLight = c.Bind("4 - Calm posts", "Light", true,
                new ConfigDescription("AltPlace + Use (Shift+E) on a calm post switches a soft light on it on or off. Off: the posts have no"
                + " light.", null, adminOnly));

            // Display names per tier, indexed like CalmTiers.Radius; the seven names must cover
            // every index below CalmTiers.Count.
            string[] tier = { "small wooden", "wooden", "stone", "runed", "silver", "black metal", "black marble" };
            string[] form = { "calm post", "calm obelisk", "warden chest" };
            for (int i = 0; i < CalmTiers.Count; i++)
            {
                // Keys run Radius0 to Radius6 with defaults from CalmTiers.Radius;
                // AcceptableValueRange limits the value to MinRadius through MaxRadius, 2 to 100
                // m.
                TotemRadius[i] = c.Bind("4 - Calm posts", "Radius" + i, CalmTiers.Radius[i],
                    new ConfigDescription("Radius in metres in which the " + tier[i] + " calm posts (level " + i + ": post, obelisk and warden"
                    + " chest) keep monsters from spawning. A workbench keeps 20 m. The upper limit of "
                    + CalmTiers.MaxRadius + " m is deliberate: every spawn attempt asks the game for the areas around it, and nothing needs"
                    + " more than a whole base.", new AcceptableValueRange<float>(CalmTiers.MinRadius, CalmTiers.MaxRadius), adminOnly));
                // Walks the forms Totem, Obelisk and Chest, the outer size of PostRecipe and
                // PostStation.
                for (int f = 0; f < CalmTiers.Forms; f++)
                {
                    // The post's suffix is empty, so tier 3 gives the keys Recipe3 and Station3
                    // for the post, RecipeObelisk3 for the obelisk and StationChest3 for the
                    // warden chest.
                    string s = CalmTiers.CfgSuffix[f] + i;
                    PostRecipe[f][i] = c.Bind("4 - Calm posts", "Recipe" + s, CalmTiers.Recipe[f][i],
                        new ConfigDescription("Build cost of the " + tier[i] + " " + form[f] + ", \"Item:amount,Item:amount\".",
                        null, adminOnly));
                    PostStation[f][i] = c.Bind("4 - Calm posts", "Station" + s, CalmTiers.Station[f][i],
                        new ConfigDescription("Crafting station that has to be near to build the " + tier[i] + " " + form[f]
                        + " (prefab name, empty for none).", null, adminOnly));
                }
            }

            Quivers = c.Bind("5 - Quivers", "Enabled", true,
                new ConfigDescription("Adds four quivers for the utility slot. A worn quiver holds several stacks of arrows or bolts beside"
                + " the equipment slots, the bow takes its ammunition from there and moves on to the next stack by itself, and every quiver"
                + " gives a passive bonus. Switched off, quivers cannot be made, give no bonus and keep their arrows inside until switched on"
                + " again (nothing is lost).", null, adminOnly));
            QuiverPickup = c.Bind("5 - Quivers", "PickUpIntoQuiver", true,
                new ConfigDescription("Arrows and bolts you pick up, take from a chest or craft go into the worn quiver first (onto a stack of"
                + " the same kind, else into a free quiver slot)."));

            // Names for the four quivers, indexed like the QuiverDefault arrays.
            string[] qrName = { "hunter's", "iron-banded", "lox hide", "carapace" };
            for (int i = 0; i < 4; i++)
            {
                // lvl is the one-based level used in keys and text, and i is the zero-based array
                // index; for i = 2 the keys end in 3 and the defaults are "forge" at station level
                // 3 with 4 stacks.
                int lvl = i + 1;
                string q = "the " + qrName[i] + " quiver (level " + lvl + ")";
                QuiverRecipe[i] = c.Bind("5 - Quivers", "Recipe" + lvl, QuiverDefaultRecipe[i],
                    new ConfigDescription("Crafting cost of " + q + ", \"Item:amount,Item:amount\".", null, adminOnly));
                QuiverStation[i] = c.Bind("5 - Quivers", "Station" + lvl, QuiverDefaultStation[i],
                    new ConfigDescription("Crafting station for " + q + " (prefab name, empty for none).", null, adminOnly));
                QuiverStationLevel[i] = c.Bind("5 - Quivers", "StationLevel" + lvl, QuiverDefaultStationLevel[i],
                    new ConfigDescription("Station level needed to craft " + q + ".", new AcceptableValueRange<int>(1, 10), adminOnly));
                // Limited to 1 through 8 stacks by the acceptable range.
                QuiverCapacity[i] = c.Bind("5 - Quivers", "Stacks" + lvl, QuiverDefaultCapacity[i],
                    new ConfigDescription("How many stacks of arrows or bolts " + q + " holds.", new AcceptableValueRange<int>(1, 8), adminOnly));
                QuiverSkill[i] = c.Bind("5 - Quivers", "BowSkill" + lvl, QuiverDefaultSkill[i],
                    new ConfigDescription("Bonus to the bow and crossbow skill while " + q + " is worn (skill levels; it adds to set bonuses).", new AcceptableValueRange<float>(0f, 50f), adminOnly));
                QuiverDrawStamina[i] = c.Bind("5 - Quivers", "DrawStaminaReduction" + lvl, QuiverDefaultDrawStamina[i],
                    new ConfigDescription("Less stamina used while drawing a bow when " + q + " is worn, in percent.", new AcceptableValueRange<float>(0f, 90f), adminOnly));
                QuiverArrowWeight[i] = c.Bind("5 - Quivers", "ArrowWeightReduction" + lvl, QuiverDefaultArrowWeight[i],
                    new ConfigDescription("Arrows and bolts inside " + q + " weigh this much less, in percent.", new AcceptableValueRange<float>(0f, 100f), adminOnly));
            }

            Camp = c.Bind("6 - Camp", "Enabled", true,
                new ConfigDescription("Adds three tents (one, two and six sleeping places) and a fire awning as items made at the workbench."
                + " Equip one like the hammer to pitch it, and press Shift+E on it to pack it up again. Switched off, they can no longer be"
                + " made; pitched ones stay and can still be packed up.", null, adminOnly));
            TentNeedsFire = c.Bind("6 - Camp", "TentNeedsFire", true,
                new ConfigDescription("Sleeping in a tent needs a fire nearby, as for a bed. A fire near the door or anywhere around the"
                + " tent warms every place in it.", null, adminOnly));
            TentWarmTogether = c.Bind("6 - Camp", "WarmTogether", true,
                new ConfigDescription("Warm together: whoever wakes while someone lies on another place of the same tent (couple's or group"
                + " tent) gets +1 comfort for the Rested bonus. Never more than 1.", null, adminOnly));

            // Paired by index with Camp.TentKind.All, which supplies the defaults, so campKey and
            // campName must keep the same order as that list.
            string[] campKey = { "Tent1", "Tent2", "Tent6", "Awning" };
            string[] campName = { "the hide tent (one place)", "the couple's tent (two places)", "the group tent (six places)", "the fire awning" };
            for (int i = 0; i < 4; i++)
            {
                // Written in full because within Cfg the plain name Camp resolves to the
                // ConfigEntry field above, not to the Camp type.
                FeelGood.Camp.TentKind k = FeelGood.Camp.TentKind.All[i];
                CampRecipe[i] = c.Bind("6 - Camp", "Recipe" + campKey[i], k.DefaultRecipe,
                    new ConfigDescription("Crafting cost of " + campName[i] + ", \"Item:amount,Item:amount\".", null, adminOnly));
                CampStation[i] = c.Bind("6 - Camp", "Station" + campKey[i], k.DefaultStation,
                    new ConfigDescription("Crafting station for " + campName[i] + " (prefab name, empty for none).", null, adminOnly));
                CampStationLevel[i] = c.Bind("6 - Camp", "StationLevel" + campKey[i], k.DefaultLevel,
                    new ConfigDescription("Station level needed to craft " + campName[i] + ".", new AcceptableValueRange<int>(1, 10), adminOnly));
            }

            // Enabled switch of the diary section; like the other feature switches it is
            // admin-only.
            Diary = c.Bind("7 - Diary", "Enabled", true,
                new ConfigDescription("Adds the diary, an item made at the workbench that belongs to the player who made it. Every day is"
                + " noted by itself: the diary offers an entry written from what happened (fights, bosses, finds, building, deaths,"
                + " travels, other players), which can be changed before it is written in for good, or an entry of your own. Switched off,"
                + " diaries can no longer be made and nothing new is noted; written diaries keep every page.", null, adminOnly));
            DiaryRecipe = c.Bind("7 - Diary", "Recipe", DiaryDefaultRecipe,
                new ConfigDescription("Crafting cost of the diary, \"Item:amount,Item:amount\".", null, adminOnly));
            DiaryStation = c.Bind("7 - Diary", "Station", "piece_workbench",
                new ConfigDescription("Crafting station for the diary (prefab name, empty for none).", null, adminOnly));
            // Limited to station levels 1 through 10 by the acceptable range.
            DiaryStationLevel = c.Bind("7 - Diary", "StationLevel", 1,
                new ConfigDescription("Station level needed to craft the diary.", new AcceptableValueRange<int>(1, 10), adminOnly));
            DiaryOthersRead = c.Bind("7 - Diary", "OthersMayRead", true,
                new ConfigDescription("Other players who get hold of a diary may read its written pages (never write in it or see drafts)."
                + " When off, only its owner can open it.", null, adminOnly));
            // AcceptableValueList allows only these five tone names; this entry is per player.
            DiaryTone = c.Bind("7 - Diary", "DefaultTone", "Cheerful",
                new ConfigDescription("Tone in which new automatic entries are written; each entry can be switched in the diary.",
                new AcceptableValueList<string>("Cheerful", "Serious", "Gloomy", "Heroic", "Terse")));
            DiaryReminder = c.Bind("7 - Diary", "Reminder", true,
                new ConfigDescription("When a new day begins and you carry your diary, a short note reminds you that the past day is waiting"
                + " to be written in."));
        }
    }
}
