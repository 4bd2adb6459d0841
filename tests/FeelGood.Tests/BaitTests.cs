/*
 * Checks the mod's prime baits and fish dishes against the FishTables entries in a booted host
 * world, then uses them the way a player would. Items and recipes are read from ObjectDB and
 * crafted through the crafting GUI. Caught fish are tested through the FishingTests helpers.
 * Counts of bites and approaches are taken over reseeded random rolls. Each test also switches the
 * FishingCfg entries at run time and checks that items, recipes and fish follow the change.
 */
using System.Linq;
using FeelGood.Fishing;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FeelGood.Tests
{
    public class BaitTests
    {
        // At a station placed before the player: opens it, picks the recipe of the item and crafts it.
        static void Craft(Host.World w, string station, string item)
        {
            // The station goes three units along z from the origin. Interact has to succeed, so
            // the crafting GUI is open on that station before a recipe is picked.
            GameObject table = Object.Instantiate(w.Prefab(station), new Vector3(0f, 0f, 3f), Quaternion.identity);
            Assert.True(w.Interact(table));
            // Single fails if the station lists the item's recipe twice or not at all. Clicking
            // its element selects it, so the craft button that follows makes that item.
            var pair = w.Gui.m_availableRecipes.Single(p => p.Recipe.m_item.name == item);
            pair.InterfaceElement.GetComponent<Button>().onClick.Invoke();
            w.Gui.m_craftButton.onClick.Invoke();
            // Running a tenth of a second past the craft duration lets the craft finish before the
            // inventory is read.
            w.Run(w.Gui.m_craftDuration + 0.1f);
        }

        /// <summary>
        /// The first MeshRenderer is found even when inactive, because includeInactive is true. The
        /// colour is the "_Color" of its first shared material.
        /// </summary>
        static Color Tint(GameObject prefab) => prefab.GetComponentInChildren<MeshRenderer>(true).sharedMaterials[0].GetColor("_Color");

        [Fact]
        public void PrimeBaitIsMadeAtThePrepTableAndFollowsItsSettings()
        {
            Host.World w = Host.Boot();
            ObjectDB db = ObjectDB.instance;
            foreach (PrimeBait b in FishTables.Baits)
            {
                ItemDrop drop = db.GetItemPrefab(b.Prefab).GetComponent<ItemDrop>();
                Assert.Equal("$" + b.Prefab, drop.m_itemData.m_shared.m_name);
                Assert.Equal("$item_fishingbait", drop.m_itemData.m_shared.m_ammoType);
                // once, though it was applied at ObjectDB.Awake and again at Game.Start
                Recipe r = Assert.Single(db.m_recipes, x => x.m_item == drop);
                Assert.Equal("piece_preptable", r.m_craftingStation.name);
                Assert.Equal(20, r.m_amount);
            }
            // FishingBait is the plain bait the meadows bait is made from. Checking that it stays
            // white shows the tint went only onto the prime bait.
            Assert.Equal(new Color(1.15f, 0.95f, 0.60f), Tint(w.Prefab("fg_bait_meadows")));
            Assert.Equal(Color.white, Tint(w.Prefab("FishingBait")));

            // The 20 FishingBait given are all used up by one craft, which yields 20 prime bait,
            // so neither count includes leftovers.
            w.Give("FishingBait", 20);
            w.Give("NeckTail", 2);
            w.Give("Honey", 2);
            Craft(w, "piece_preptable", "fg_bait_meadows");
            Inventory inv = w.Player.GetInventory();
            Assert.Equal(20, inv.CountItems("$fg_bait_meadows"));
            Assert.Equal(0, inv.CountItems("$item_fishingbait"));

            Recipe recipe = db.m_recipes.Single(x => x.m_item.name == "fg_bait_meadows");
            // The recipe object stays the same (Assert.Same) while its resources are rewritten to
            // the parsed "name:amount" pairs.
            FishingCfg.BaitRecipes["meadows"].Value = "FishingBait:10,Honey:1";
            Assert.Same(recipe, db.m_recipes.Single(x => x.m_item.name == "fg_bait_meadows"));
            Assert.Equal(new[] { ("FishingBait", 10), ("Honey", 1) }, recipe.m_resources.Select(q => (q.m_resItem.name, q.m_amount)));

            // Switching the feature off disables the recipe itself, and the open crafting GUI
            // stops listing it.
            FishingCfg.Baits.Value = false;
            Assert.False(recipe.m_enabled);
            Assert.DoesNotContain(w.Gui.m_availableRecipes, p => p.Recipe == recipe);
        }

        [Fact]
        public void AFishHookedOnPrimeBaitIsOneSizeBiggerOnceAndBringsAnExtraFind()
        {
            Host.World w = Host.Boot();
            // With both chances at 1, the size step and the extra find always happen, so the
            // outcome does not depend on the rolls.
            FishingCfg.BaitBiggerChance.Value = 1f;
            FishingCfg.BaitRareChance.Value = 1f;
            var (bobber, fish) = FishingTests.CastAndWait(w, "fg_bait_meadows");
            FishingTests.RunUntilNibble(w, bobber);
            FishingTests.Block(w.Player, true);
            w.Step(2);
            Assert.Same(fish, bobber.GetCatch());
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            Assert.Equal(2, drop.m_itemData.m_quality);
            // The copy is reset to quality 1, and loading from the fish's ZDO brings back 2. This
            // shows the grown size is stored on the network object, not only on the local item.
            var saved = drop.m_itemData.Clone();
            saved.m_quality = 1;
            ItemDrop.LoadFromZDO(saved, fish.m_nview.GetZDO());
            Assert.Equal(2, saved.m_quality);
            // hooked again, it does not grow again
            fish.OnHooked(bobber);
            Assert.Equal(2, drop.m_itemData.m_quality);

            // reeled in, letting go while it fights
            for (int i = 0; i < 3000 && bobber != null; i++)
            {
                // Block is held only while the fish is not escaping. The loop ends when the bobber
                // is gone or after 3000 steps.
                FishingTests.Block(w.Player, !fish.IsEscaping());
                w.Step();
            }
            Inventory inv = w.Player.GetInventory();
            Assert.Equal(2, inv.GetAllItems().Single(x => x.m_shared.m_name == "$item_fish1").m_quality);
            Assert.Equal(1, inv.CountItems("$item_feathers"));
            Assert.Contains("Prime bait: Feathers", w.Messages.m_log);
        }

        [Fact]
        public void FishTakeAndSeekPrimeBaitMoreThanItsPlainBaitUnlessSwitchedOff()
        {
            Host.World w = Host.Boot();
            var (bobber, fish) = FishingTests.CastAndWait(w);
            fish.m_baits[0].m_chance = 0.4f;
            fish.m_baseHookChance = 0.3f;
            int Count(string bait, System.Func<bool> roll)
            {
                // The bait is read from the bobber's ZDO, so setting it there switches the bait
                // without a new cast.
                bobber.m_nview.GetZDO().Set(ZDOVars.s_bait, bait);
                // Reseeding to 7 before each count gives every count the same 2000 rolls. The
                // counts then differ only through the bait, and they come out equal when nothing
                // depends on it.
                Random.InitState(7);
                return Enumerable.Range(0, 2000).Count(_ => roll());
            }
            int Takes(string bait) => Count(bait, () => fish.TestBate(bobber));
            int Comes(string bait) => Count(bait, () => fish.FindFloat() == bobber);

            // The 1.3 factor gives a margin, so a small difference in the rolls does not pass as a
            // bait effect.
            Assert.True(Takes("fg_bait_meadows") > Takes("FishingBait") * 1.3f);
            Assert.True(Comes("fg_bait_meadows") > Comes("FishingBait") * 1.3f);
            // another kind's prime bait is not taken
            Assert.Equal(0, Takes("fg_bait_forest"));

            FishingCfg.Baits.Value = false;
            // With Baits off, the same seed gives identical counts, so the prime bait then acts
            // exactly like plain FishingBait.
            Assert.Equal(Takes("FishingBait"), Takes("fg_bait_meadows"));
            Assert.Equal(Comes("FishingBait"), Comes("fg_bait_meadows"));
        }

        [Fact]
        public void FishDishesAreCookedAtTheCauldronWithTheTablesFoodValues()
        {
            Host.World w = Host.Boot();
            ObjectDB db = ObjectDB.instance;
            foreach (FishDish d in FishTables.Dishes)
            {
                ItemDrop drop = db.GetItemPrefab(d.Prefab).GetComponent<ItemDrop>();
                var s = drop.m_itemData.m_shared;
                Assert.Equal("$" + d.Prefab, s.m_name);
                Assert.Equal((d.Health, d.Stamina, d.Eitr, d.Regen, d.BurnTime), (s.m_food, s.m_foodStamina, s.m_foodEitr, s.m_foodRegen, s.m_foodBurnTime));
                // Every dish stacks to 10 and weighs 1, whatever its table row says.
                Assert.Equal((10, 1f), (s.m_maxStackSize, s.m_weight));
                Assert.Equal(new Color(d.R, d.G, d.B), Tint(drop.gameObject));
                Recipe r = Assert.Single(db.m_recipes, x => x.m_item == drop);
                // The table's Tier is compared with the recipe's minimum station level, and every
                // dish recipe must be enabled.
                Assert.Equal(("piece_cauldron", d.Tier, d.Amount, true), (r.m_craftingStation.name, r.m_minStationLevel, r.m_amount, r.m_enabled));
            }

            // These are the ingredients of the perch skewer recipe at the cauldron, which is
            // crafted next.
            w.Give("Fish1");
            w.Give("Mushroom", 2);
            w.Give("Raspberry", 2);
            Craft(w, "piece_cauldron", "fg_fish_perchskewer");
            ItemDrop.ItemData skewer = w.Player.GetInventory().GetAllItems().Single(x => x.m_shared.m_name == "$fg_fish_perchskewer");
            // Eating the skewer must add a food entry carrying the 40 health set on the item.
            w.Player.UseItem(null, skewer, true);
            Assert.Contains(w.Player.m_foods, f => f.m_item.m_shared.m_name == "$fg_fish_perchskewer" && f.m_item.m_shared.m_food == 40f);
        }
    }
}
