/*
 * Holds a fixed table of the four camp buildables, each entry tying an item name, a pitched-piece
 * prefab name and a hidden table name to its sleeping, comfort, weight, recipe and size data.
 * Callers find an entry by the item's shared name or by the piece prefab name, then read its
 * fields or the Cloth and Trim materials picked from Index and Awning.
 */
using UnityEngine;

namespace FeelGood.Camp
{
    // The four camping buildables: three tents and an awning that stands free of any tent.
    internal sealed class TentKind
    {
        public int Index;                       // 0..2 tents, 3 awning.
        public string Item;                     // fg_tent_1 .. fg_awning.
        public string Piece;                    // The pitched piece prefab.
        public string Table;                    // Hidden crafting table that serves the placed piece.
        /// <summary>
        /// When set, Back and Front give the depths, and Hw, Hr, DoorHalf and DoorTop stay at zero
        /// in the table.
        /// </summary>
        public bool Awning;
        public int Spots;
        public int Comfort;
        public float Weight;                    // Stowed weight.
        public string DefaultRecipe;            // "Item:amount,...".
        public string DefaultStation;
        public int DefaultLevel;
        public float W;                         // Footprint width.
        public float L;                         // Footprint depth.
        public float Hw;
        public float Hr;
        public float DoorHalf;                  // Door half-width.
        public float DoorTop;
        public float Back;                      // Awning: depth on the tent's side of its facade.
        public float Front;                     // Awning: out-facing depth.

        /// <summary>
        /// Each entry's Index equals its position here; Cloth and Trim pick materials by Index
        /// value, while the lookups scan every entry.
        /// </summary>
        public static readonly TentKind[] All =
        {
            new TentKind { Index = 0, Item = "fg_tent_1", Piece = "fg_tent_1_pitched", Table = "_fg_TentTable1",
                Spots = 1, Comfort = 1, Weight = 8f, DefaultRecipe = "Wood:6,DeerHide:8,LeatherScraps:6,Resin:4",
                DefaultStation = "piece_workbench", DefaultLevel = 1, W = 1.7f, L = 2.5f, Hw = 0f, Hr = 1.25f,
                DoorHalf = 0.42f, DoorTop = 0.85f },
            new TentKind { Index = 1, Item = "fg_tent_2", Piece = "fg_tent_2_pitched", Table = "_fg_TentTable2",
                Spots = 2, Comfort = 1, Weight = 14f, DefaultRecipe = "FineWood:10,DeerHide:12,TrollHide:4,LeatherScraps:10",
                DefaultStation = "piece_workbench", DefaultLevel = 2, W = 3.4f, L = 3.6f, Hw = 1.3f, Hr = 3.05f,
                DoorHalf = 0.62f, DoorTop = 2.3f },
            new TentKind { Index = 2, Item = "fg_tent_6", Piece = "fg_tent_6_pitched", Table = "_fg_TentTable6",
                Spots = 6, Comfort = 2, Weight = 30f, DefaultRecipe = "FineWood:20,LinenThread:30,LoxPelt:4,Iron:4",
                DefaultStation = "piece_workbench", DefaultLevel = 3, W = 6.0f, L = 5.0f, Hw = 1.6f, Hr = 3.6f,
                DoorHalf = 0.8f, DoorTop = 2.5f },
            new TentKind { Index = 3, Item = "fg_awning", Piece = "fg_awning_pitched", Table = "_fg_AwningTable",
                Awning = true, Spots = 0, Comfort = 0, Weight = 8f, DefaultRecipe = "Wood:10,DeerHide:6,LeatherScraps:6",
                DefaultStation = "piece_workbench", DefaultLevel = 1, W = 4.9f, L = 4.3f, Back = 3.2f, Front = 4.0f },
        };

        // The cloth of each shell.
        public Material Cloth
        {
            get
            {
                // Awning is tested first because the awning's Index of 3 would otherwise fall
                // through to Stripes.
                if (Awning) return CampMats.Hide;
                if (Index == 0) return CampMats.Deer;
                if (Index == 1) return CampMats.Leather;
                return CampMats.Stripes;
            }
        }

        /// <summary>
        /// Only the six-spot tent (Index 2) gets blue trim; the other tents and the awning get red.
        /// </summary>
        public Material Trim => Index == 2 ? CampMats.BlueTrim : CampMats.RedTrim;

        public static TentKind ByItemName(string sharedName)
        {
            // Shared names carry a "$" prefix, so "$fg_tent_2" matches the second entry; the match
            // is exact and case-sensitive, and any other name, null included, yields null.
            for (int i = 0; i < All.Length; ++i) if (sharedName == "$" + All[i].Item) return All[i];
            return null;
        }

        public static TentKind ByPiece(string prefabName)
        {
            // Matches the prefab name exactly, without the "$" prefix, and returns null when
            // nothing matches, so callers must check the result.
            for (int i = 0; i < All.Length; ++i) if (prefabName == All[i].Piece) return All[i];
            return null;
        }
    }
}
