/*
 * Holds the fixed data behind fish cooking and improved baits, plus small pure helpers over it.
 * VanillaBest holds reference stats keyed by (tier, role). It has Red and Yellow rows for tiers 1
 * to 4, Red and Blue for tier 5, and all three roles for tiers 6 and 7. Recipes in Baits and
 * Dishes are kept as text in the form ParseCost reads. RoleOf sorts raw stats into the same three
 * roles. PrimeOf and PrimeFor find a bait by its own prefab or by the vanilla bait named in its
 * Vanilla field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FeelGood.Fishing
{
    /// <summary>Which food bar a dish mainly fills: health, stamina or eitr.</summary>
    public enum FoodRole { Red, Yellow, Blue }

    /// <summary>
    /// Canonical fish dish and bait catalogue.
    /// </summary>
    public static class FishTables
    {
        public const string PrepTable = "piece_preptable";
        public const string Cauldron = "piece_cauldron";

        /* Vanilla best-in-slot per food value { health, stamina, eitr, regen, burnMinutes }. */
        public static readonly Dictionary<ValueTuple<int, FoodRole>, float[]> VanillaBest =
            new Dictionary<ValueTuple<int, FoodRole>, float[]>
        {
            {(1, FoodRole.Red),    new float[] { 45, 15, 0, 3, 30 }},
            {(1, FoodRole.Yellow), new float[] { 15, 45, 0, 2, 25 }},
            {(2, FoodRole.Red),    new float[] { 55, 18, 0, 3, 25 }},
            {(2, FoodRole.Yellow), new float[] { 18, 55, 0, 2, 25 }},
            {(3, FoodRole.Red),    new float[] { 65, 21, 0, 3, 25 }},
            {(3, FoodRole.Yellow), new float[] { 21, 65, 0, 1, 25 }},
            {(4, FoodRole.Red),    new float[] { 75, 24, 0, 4, 30 }},
            {(4, FoodRole.Yellow), new float[] { 25, 75, 0, 2, 30 }},
            {(5, FoodRole.Red),    new float[] { 85, 28, 0, 5, 30 }},
            {(5, FoodRole.Blue),   new float[] { 28, 14, 85, 4, 30 }},
            {(6, FoodRole.Red),    new float[] { 100, 34, 0, 6, 25 }},
            {(6, FoodRole.Yellow), new float[] { 32, 95, 0, 4, 25 }},
            {(6, FoodRole.Blue),   new float[] { 32, 16, 95, 4, 30 }},
            {(7, FoodRole.Red),    new float[] { 110, 37, 0, 7, 30 }},
            {(7, FoodRole.Yellow), new float[] { 39, 115, 0, 5, 30 }},
            {(7, FoodRole.Blue),   new float[] { 37, 18, 105, 5, 30 }},
        };

        /* Food roles derive from each piece of food's own stats: the value that
         * dominates is the role. Eitr wins its ties; a tie of health and stamina goes to red. */
        public static FoodRole RoleOf(float health, float stamina, float eitr)
        {
            // Eitr wins when it ties or beats both others, so RoleOf(28, 14, 85) is Blue,
            // RoleOf(30, 30, 30) is Blue, and a food with all three at zero is Blue as well.
            if (eitr >= health && eitr >= stamina) return FoodRole.Blue;
            // Strictly greater, so RoleOf(15, 45, 0) is Yellow but an even split of health and
            // stamina falls through.
            if (stamina > health) return FoodRole.Yellow;
            // Reached when health is at least stamina and eitr does not win. RoleOf(30, 30, 0) is
            // Red, and so is RoleOf(100, 34, 5), where eitr is positive but below health.
            return FoodRole.Red;
        }

        /* The ingredient amounts a text configuration spells out. */
        public static List<ValueTuple<string, int>> ParseCost(string text)
        {
            // A fresh list on every call, so null, empty or blank text gives an empty list rather
            // than null.
            var list = new List<ValueTuple<string, int>>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            // Entries are comma separated and kept in input order.
            // "FishingBait:20,NeckTail:2,Honey:2" gives (FishingBait, 20), (NeckTail, 2), (Honey,
            // 2). An empty entry from a trailing comma fails the colon check below and is dropped.
            foreach (var part in text.Split(','))
            {
                var kv = part.Split(':');
                // An entry needs exactly one colon, so both "Honey" and "Honey:2:3" are skipped
                // without error.
                if (kv.Length != 2) continue;
                var key = kv[0].Trim();
                // Whitespace around the name is trimmed, and an entry like " :2" has no name and
                // is skipped. Names are not checked against any item list here.
                if (key.Length == 0) continue;
                int amount;
                // Non-numeric, zero and negative amounts drop the entry, so "Honey:0" and
                // "Honey:x" contribute nothing. An amount too large for int also fails TryParse.
                if (!int.TryParse(kv[1].Trim(), out amount) || amount <= 0) continue;
                // Duplicate names are not merged: "Honey:1,Honey:2" yields two separate entries.
                list.Add((key, amount));
            }
            return list;
        }

        /// <summary>
        /// Each Recipe uses ParseCost's text form and starts with 20 of the bait named in Vanilla,
        /// followed by extra ingredients. Keys and Vanilla names are all distinct, so PrimeFor maps
        /// each vanilla bait to exactly one entry.
        /// </summary>
        public static readonly PrimeBait[] Baits = new[]
        {
            new PrimeBait { Key = "meadows",    Vanilla = "FishingBait",            Recipe = "FishingBait:20,NeckTail:2,Honey:2",                                R = 1.15f, G = 0.95f, B = 0.60f },
            new PrimeBait { Key = "forest",     Vanilla = "FishingBaitForest",      Recipe = "FishingBaitForest:20,GreydwarfEye:4,Blueberries:4",                R = 0.75f, G = 1.15f, B = 0.70f },
            new PrimeBait { Key = "swamp",      Vanilla = "FishingBaitSwamp",       Recipe = "FishingBaitSwamp:20,Entrails:4,Bloodbag:2",                        R = 1.10f, G = 0.70f, B = 0.65f },
            new PrimeBait { Key = "cave",       Vanilla = "FishingBaitCave",        Recipe = "FishingBaitCave:20,FreezeGland:2,WolfMeat:2",                      R = 0.75f, G = 0.95f, B = 1.25f },
            new PrimeBait { Key = "plains",     Vanilla = "FishingBaitPlains",      Recipe = "FishingBaitPlains:20,Cloudberry:4,Barley:4",                       R = 1.20f, G = 1.05f, B = 0.60f },
            new PrimeBait { Key = "ocean",      Vanilla = "FishingBaitOcean",       Recipe = "FishingBaitOcean:20,Chitin:4,Honey:2",                             R = 0.65f, G = 0.95f, B = 1.10f },
            new PrimeBait { Key = "mistlands",  Vanilla = "FishingBaitMistlands",   Recipe = "FishingBaitMistlands:20,BugMeat:2,RoyalJelly:2",                   R = 0.95f, G = 0.75f, B = 1.20f },
            new PrimeBait { Key = "ashlands",   Vanilla = "FishingBaitAshlands",    Recipe = "FishingBaitAshlands:20,AsksvinMeat:1,Vineberry:4",                 R = 1.30f, G = 0.65f, B = 0.45f },
            new PrimeBait { Key = "deepnorth",  Vanilla = "FishingBaitDeepNorth",   Recipe = "FishingBaitDeepNorth:20,SealBlubber:1,Lingonberry:4",              R = 0.85f, G = 1.05f, B = 1.30f },
        };

        public static PrimeBait PrimeOf(string prefab)
        {
            // A linear search comparing Prefab with ordinal, case-sensitive equality, where the
            // first match wins and no match yields PrimeBait's default. Prefab is not assigned in
            // the initializers above, so its value comes from PrimeBait itself.
            return Baits.FirstOrDefault(b => b.Prefab == prefab);
        }

        public static PrimeBait PrimeFor(string vanilla)
        {
            // PrimeFor("FishingBaitSwamp") returns the swamp entry. A name that is not in any
            // entry's Vanilla yields the default.
            return Baits.FirstOrDefault(b => b.Vanilla == vanilla);
        }

        /// <summary>
        /// Every dish's (Tier, Role) pair is a key of VanillaBest, so looking up a reference row
        /// for these entries never misses. A dish added at, say, tier 5 Yellow would have no row.
        /// Each Role is written out rather than computed, and each agrees with what RoleOf gives
        /// for that dish's Health, Stamina and Eitr. Amount is set only on herringrolls,
        /// pufferaspic and salmoncakes, and the rest keep FishDish's default.
        /// </summary>
        public static readonly FishDish[] Dishes = new[]
        {
            /* Tier 1 - rows of WolfMeatSkewer / DeerStew / CarrotSoup */
            new FishDish { Key = "perchskewer",   Base = "WolfMeatSkewer",     Tier = 1, Role = FoodRole.Red,    Health = 40, Stamina = 13, Regen = 3, BurnTime = 1500, Recipe = "Fish1:1,Mushroom:2,Raspberry:2",            R = 1.10f, G = 0.95f, B = 0.85f },
            new FishDish { Key = "pikestew",      Base = "DeerStew",           Tier = 1, Role = FoodRole.Red,    Health = 45, Stamina = 15, Regen = 3, BurnTime = 1500, Recipe = "Fish2:1,Carrot:2,MushroomYellow:1",        R = 0.95f, G = 1.05f, B = 0.85f },
            new FishDish { Key = "carrotsoup",    Base = "CarrotSoup",         Tier = 1, Role = FoodRole.Yellow, Health = 15, Stamina = 45, Regen = 2, BurnTime = 1500, Recipe = "Fish5:1,Carrot:2,Blueberries:2",            R = 1.10f, G = 0.85f, B = 0.75f },

            /* Tier 2 - rows of Sausages / TurnipStew */
            new FishDish { Key = "herringrolls",  Base = "Sausages",           Tier = 2, Role = FoodRole.Red,    Health = 55, Stamina = 18, Regen = 3, BurnTime = 1500, Amount = 2, Recipe = "Fish6:1,Turnip:1,Thistle:1",        R = 1.05f, G = 1.05f, B = 0.80f },
            new FishDish { Key = "turnipchowder", Base = "TurnipStew",         Tier = 2, Role = FoodRole.Yellow, Health = 18, Stamina = 55, Regen = 2, BurnTime = 1500, Recipe = "FishRaw:2,Turnip:2",                      R = 1.05f, G = 1.00f, B = 0.90f },

            /* Tier 3 - rows of SmokedFish / FishCooked / FishSoup / OnionSoup */
            new FishDish { Key = "frosttetra",    Base = "SmokedFish",         Tier = 3, Role = FoodRole.Red,    Health = 65, Stamina = 21, Regen = 3, BurnTime = 1500, Recipe = "Fish4_cave:1,Onion:1,FreezeGland:1",      R = 0.85f, G = 0.95f, B = 1.20f },
            new FishDish { Key = "onionsoup",     Base = "OnionSoup",          Tier = 3, Role = FoodRole.Yellow, Health = 20, Stamina = 60, Regen = 1, BurnTime = 1200, Recipe = "FishRaw:1,Onion:3",                        R = 1.00f, G = 0.95f, B = 0.85f },
            new FishDish { Key = "searedtuna",    Base = "FishCooked",         Tier = 3, Role = FoodRole.Red,    Health = 65, Stamina = 21, Regen = 3, BurnTime = 1500, Recipe = "Fish3:1,Onion:2,Honey:1",                 R = 1.15f, G = 0.85f, B = 0.80f },
            new FishDish { Key = "codchowder",    Base = "FishSoup",           Tier = 3, Role = FoodRole.Yellow, Health = 21, Stamina = 65, Regen = 1, BurnTime = 1500, Recipe = "Fish8:1,Turnip:2,Onion:1",                 R = 1.15f, G = 0.95f, B = 0.80f },

            /* Tier 4 - rows of FishWraps / Bread */
            new FishDish { Key = "grouperfillet", Base = "FishWraps",          Tier = 4, Role = FoodRole.Red,    Health = 72, Stamina = 24, Regen = 4, BurnTime = 1800, Recipe = "Fish7:1,Cloudberry:2,BarleyFlour:2",       R = 1.10f, G = 1.00f, B = 0.80f },
            new FishDish { Key = "flatbread",     Base = "Bread",              Tier = 4, Role = FoodRole.Yellow, Health = 25, Stamina = 75, Regen = 2, BurnTime = 1800, Recipe = "FishRaw:1,BarleyFlour:3,Cloudberry:2",      R = 1.05f, G = 0.95f, B = 0.80f },

            /* Tier 5 - rows of MisthareSupreme / SeekerAspic */
            new FishDish { Key = "anglerroast",   Base = "MisthareSupreme",    Tier = 5, Role = FoodRole.Red,    Health = 82, Stamina = 27, Regen = 5, BurnTime = 1800, Recipe = "Fish9:1,MushroomJotunPuffs:2,Carrot:2",  R = 0.90f, G = 0.95f, B = 1.10f },
            new FishDish { Key = "pufferaspic",   Base = "SeekerAspic",        Tier = 5, Role = FoodRole.Blue,   Health = 28, Stamina = 14, Eitr = 85, Regen = 3, BurnTime = 1800, Amount = 2, Recipe = "Fish12:1,MushroomMagecap:2,RoyalJelly:2", R = 1.10f, G = 1.00f, B = 0.80f },

            /* Tier 6 - rows of FierySvinstew / ScorchingMedley / SizzlingBerryBroth */
            new FishDish { Key = "magmastew",     Base = "FierySvinstew",      Tier = 6, Role = FoodRole.Red,    Health = 100,Stamina = 34, Regen = 6, BurnTime = 1500, Recipe = "Fish11:1,Vineberry:2,Fiddleheadfern:1",   R = 1.20f, G = 0.80f, B = 0.70f },
            new FishDish { Key = "embercakes",    Base = "ScorchingMedley",    Tier = 6, Role = FoodRole.Yellow, Health = 32, Stamina = 95, Regen = 4, BurnTime = 1500, Recipe = "FishRaw:2,Fiddleheadfern:2,MushroomSmokePuff:1", R = 1.15f, G = 0.85f, B = 0.70f },
            new FishDish { Key = "vinebroth",     Base = "SizzlingBerryBroth", Tier = 6, Role = FoodRole.Blue,   Health = 30, Stamina = 15, Eitr = 90, Regen = 4, BurnTime = 1500, Recipe = "FishRaw:2,Vineberry:2,Sap:2",          R = 0.90f, G = 0.85f, B = 1.15f },

            /* Tier 7 - rows of SmokedMooseMeat / Pancakes */
            new FishDish { Key = "salmonkale",    Base = "SmokedMooseMeat",    Tier = 7, Role = FoodRole.Red,    Health = 105, Stamina = 35, Regen = 7, BurnTime = 1500, Recipe = "Fish10:1,Kale:2,Lingonberry:1",         R = 1.15f, G = 0.85f, B = 0.80f },
            new FishDish { Key = "salmoncakes",   Base = "Pancakes",           Tier = 7, Role = FoodRole.Yellow, Health = 37, Stamina = 110,Regen = 5, BurnTime = 1800, Amount = 2, Recipe = "Fish10:1,OatFlour:2,Lingonberry:2",    R = 1.10f, G = 0.85f, B = 0.80f },
        };
    }
}
