// Stand-in for Jotunn's configs (Jotunn.Configs.ItemConfig, PieceConfig, PieceTableConfig,
// RequirementConfig): what a custom item or piece is called, costs and needs.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        // The game's requirement, its item looked up by prefab name; null while that item is unknown.
        public Piece.Requirement GetRequirement()
        {
            ItemDrop item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (item == null) { Main.Log.LogWarning("Requirement item " + Item + " not found"); return null; }
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        /// <summary>
        /// This stub leaves out any requirement whose item is not found yet, while Jotunn puts in
        /// mock references and fixes them once the real prefabs load.
        /// </summary>
        public static Piece.Requirement[] GetRequirements(IEnumerable<RequirementConfig> configs)
            => configs.Select(r => r.GetRequirement()).Where(r => r != null).ToArray();

        public static CraftingStation GetStation(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            CraftingStation station = PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
            if (station == null) Main.Log.LogWarning("Crafting station " + name + " not found");
            return station;
        }
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public int Amount = 1;
        public List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public Sprite Icon;
        public List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class PieceTableConfig
    {
        public bool CanRemovePieces = true;
    }
}
