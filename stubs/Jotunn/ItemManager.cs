// Stand-in for Jotunn's item manager (Jotunn.Managers.ItemManager): registers custom items with
// their recipes and custom status effects into ObjectDB, and the items into ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null || Items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Register();
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect.StatusEffect == null || StatusEffects.Contains(customStatusEffect)) return false;
            StatusEffects.Add(customStatusEffect);
            Register();
            return true;
        }

        // Puts every custom item, recipe and status effect into the current ObjectDB and ZNetScene
        // that lack it. Runs on each add and when the host raises OnVanillaPrefabsAvailable; the
        // host calls it again for an ObjectDB made later (a new world).
        public void Register()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            foreach (CustomItem item in Items)
            {
                if (scene != null && !scene.m_prefabs.Contains(item.ItemPrefab))
                {
                    scene.m_prefabs.Add(item.ItemPrefab);
                    scene.m_namedPrefabs[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
                }
                if (db == null) continue;
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
                if (item.Recipe != null && !db.m_recipes.Contains(item.Recipe))
                {
                    item.ResolveRecipe();
                    db.m_recipes.Add(item.Recipe);
                }
            }
            if (db == null) return;
            foreach (CustomStatusEffect fx in StatusEffects)
                if (!db.m_StatusEffects.Contains(fx.StatusEffect)) db.m_StatusEffects.Add(fx.StatusEffect);
        }
    }
}
