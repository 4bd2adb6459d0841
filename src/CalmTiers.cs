/*
 * Holds the fixed data for the calm posts: seven tiers in three forms, their default radii,
 * recipes and stations, and the Regulator's three steps. Small pure helpers turn a tier radius and
 * a step into the effective radius, step through the stages cyclically and build prefab ids.
 * Out-of-range stages are always clamped to stage 0, so a stray stored value yields the full
 * radius. ParseCost turns the "Item:amount" strings used by the config into pairs and counts what
 * it skips.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeelGood
{
    /// <summary>Seven tiers of calm posts, each available in three forms: a post, an obelisk and a warden chest.
    /// All of them keep monster spawns away like a workbench, farther the higher the tier.</summary>
    public static class CalmTiers
    {
        /// <summary>
        /// Sizes every per-tier array here and the loops in Cfg.Bind.
        /// </summary>
        public const int Count = 7;
        /// <summary>Post, obelisk and warden chest: the same tier of calming in three forms.</summary>
        public const int Forms = 3;
        /// <summary>
        /// Form indices, used as the first index into FormKey, CfgSuffix, Recipe and Station.
        /// </summary>
        public const int Totem = 0, Obelisk = 1, Chest = 2;
        /// <summary>Never below 2 m.</summary>
        public const float MinRadius = 2f;
        /// <summary>Generous upper limit: every spawn attempt asks the game for the calm areas around it.</summary>
        public const float MaxRadius = 100f;

        /// <summary>
        /// Default radius in metres per tier, 0 to 6; every value lies within MinRadius and
        /// MaxRadius.
        /// </summary>
        public static readonly float[] Radius = { 20f, 28f, 36f, 46f, 58f, 72f, 88f };

        /// <summary>The balance steps the Regulator puts the post on, as a share of its level's radius: full, three
        /// quarters, half. Never below the 2 m floor.</summary>
        public static readonly float[] Stages = { 1f, 0.75f, 0.5f };

        public static readonly string[] FormKey = { "totem", "obelisk", "chest" };
        public static readonly string[] CfgSuffix = { "", "Obelisk", "Chest" };

        /// <summary>
        /// Builds the prefab id from a form and tier, for example Id(Obelisk, 3) gives
        /// "fg_obelisk_3".
        /// </summary>
        public static string Id(int form, int tier)
        { return "fg_" + FormKey[form] + "_" + tier; }

        /// <summary>
        /// Scales the tier radius by the clamped stage and floors the result at 2 m; for example 46
        /// at stage 2 gives 23, and a configured 2 m at stage 2 gives 1, which is raised to 2.
        /// </summary>
        public static float Effective(float tierRadius, int stage)
        {
            float raw = tierRadius * Stages[ClampStage(stage)];
            return Math.Max(MinRadius, raw);
        }

        /// <summary>
        /// Any stage outside 0 to 2, including a negative one, falls back to 0, the full radius.
        /// </summary>
        public static int ClampStage(int stage)
        { return stage >= 0 && stage < Stages.Length ? stage : 0; }

        /// <summary>
        /// Cycles 0, 1, 2 and back to 0; an invalid stage counts as 0, so its next step is 1.
        /// </summary>
        public static int NextStage(int stage)
        { return (ClampStage(stage) + 1) % Stages.Length; }

        /// <summary>
        /// Turns the stage's share into a whole percent, for example 0.75 into 75.
        /// </summary>
        public static int Percent(int stage)
        { return (int)Math.Round(Stages[ClampStage(stage)] * 100f); }

        /// <summary>"Item:amount,Item:amount" into prefab and amount pairs; entries that do not parse are counted in
        /// <paramref name="bad"/> and skipped.</summary>
        public static List<KeyValuePair<string, int>> ParseCost(string cost, out int bad)
        {
            bad = 0;
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
            if (string.IsNullOrWhiteSpace(cost)) return list;
            // Both ',' and ';' separate entries, and empty pieces between separators are dropped
            // before counting.
            foreach (string part in cost.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(':');
                int amount;
                // Needs exactly one colon, a non-blank name and a positive whole amount;
                // "Wood:10,Bad,Stone:0" gives one pair, Wood 10, with bad = 2, and a repeated item
                // is kept as two separate pairs.
                if (pair.Length == 2 && pair[0].Trim().Length > 0 && int.TryParse(pair[1].Trim(), out amount) && amount > 0)
                    list.Add(new KeyValuePair<string, int>(pair[0].Trim(), amount));
                else bad++;
            }
            return list;
        }

        // one recipe per form and tier
        public static readonly string[][] Recipe = new string[][]
        {
            new string[]
            {
                "Wood:5",
                "Wood:8,Flint:1",
                "Stone:10,GreydwarfEye:3",
                "Stone:12,BoneFragments:5",
                "Stone:15,WolfFang:3,FreezeGland:2",
                "Stone:20,Needle:5,LinenThread:3",
                "BlackMarble:20,Carapace:4,Sap:3"
            },
            new string[]
            {
                "Stone:5",
                "Stone:8,Flint:1",
                "Stone:10,GreydwarfEye:3",
                "Stone:12,BoneFragments:5",
                "Stone:15,WolfFang:3,FreezeGland:2",
                "Stone:20,Needle:5,LinenThread:3",
                "BlackMarble:20,Carapace:4,Sap:3"
            },
            new string[]
            {
                "Wood:8",
                "Wood:10,Resin:2",
                "RoundLog:10,GreydwarfEye:3",
                "ElderBark:8,BoneFragments:5",
                "FineWood:8,WolfPelt:2,FreezeGland:2",
                "FineWood:10,LoxPelt:2,LinenThread:3",
                "YggdrasilWood:15,Carapace:4,Sap:4"
            }
        };

        /// <summary>
        /// Default crafting station per form and tier, indexed like Recipe.
        /// </summary>
        public static readonly string[][] Station = new string[][]
        {
            new string[] {"piece_workbench", "piece_workbench", "forge", "forge", "forge", "forge", "blackforge"},
            new string[] {"piece_workbench", "piece_workbench", "forge", "forge", "forge", "forge", "blackforge"},
            new string[] {"piece_workbench", "piece_workbench", "forge", "forge", "forge", "forge", "blackforge" }
        };
    }
}
