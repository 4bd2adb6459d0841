/*
 * Runs as one coroutine that checks the quivers step by step, reading prefabs and recipes from
 * ObjectDB and expected numbers from Cfg, and reporting each result through Note and Check. The
 * static checks come first, then the recipe unlock rules, then the per-tier bonuses measured with
 * a real equipped bow. After that it drives InventoryGui with paired OnSelectedItem clicks, as a
 * player would, to load arrows into the quiver row. The later sub-runs are chained one after
 * another, each wrapped in Safe. After the relog run, the player, inventory and quiver are read
 * again, because the earlier references no longer apply.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FeelGood.Gameplay;
using FeelGood.Quiver;
using UnityEngine;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Each step yields frames or real-time waits so the game can apply equips, UI changes and
        /// pickups before the next reading is taken.
        /// </summary>
        private IEnumerator QuiverTest()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            // God mode is switched on here, and nothing in this method switches it off.
            p.SetGodMode(true);

            // the utility item's prefab and recipe
            QuiverNoon();
            // Index t runs over the four tiers, and the same t selects the prefab, capacity and
            // every Cfg array entry.
            for (int t = 0; t < 4; ++t)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(QuiverItems.Prefabs[t]);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // FirstOrDefault leaves make null when the tier has no recipe, and the Note then
                // prints "none" instead of throwing.
                Recipe make = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null
                  && x.m_item.name == QuiverItems.Prefabs[t]);
                // The conditions short-circuit, so a missing prefab just makes fits false. A worn
                // model is recognised only by an attach_Spine2 child transform.
                bool fits = drop != null
                  && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                  && drop.m_itemData.m_shared.m_icons.Length > 0 && drop.m_itemData.m_shared.m_icons[0] != null
                  && drop.m_itemData.m_shared.m_equipStatusEffect is SE_Stats
                  && item.transform.Find("attach_Spine2") != null;
                Note(string.Format("quiver {0}: {1}, weight {2}, "
                  + "recipe {3}, stacks {4}, skill +{5}, draw -{6}%, arrows -{7}%", t + 1,
                  Localization.instance.Localize(drop != null ? drop.m_itemData.m_shared.m_name : null),
                  drop?.m_itemData.m_shared.m_weight,
                  make == null ? "none" : string.Join(",", make.m_resources.Select(
                    x => x.m_resItem.name + ":" + x.m_amount)) + " at " + make.m_craftingStation?.name
                  + " " + make.m_minStationLevel,
                  QuiverItems.Capacity(t), Cfg.QuiverSkill[t].Value, Cfg.QuiverDrawStamina[t].Value,
                  Cfg.QuiverArrowWeight[t].Value));
                // The recipe's resource count is compared with the number of comma-separated
                // entries in the default recipe string, so "A:1,B:2" must yield exactly two
                // resources. The names and amounts are not compared.
                Check(fits && make != null && make.m_enabled && make.m_craftingStation != null
                  && make.m_craftingStation.name == Cfg.QuiverDefaultStation[t]
                  && make.m_minStationLevel == Cfg.QuiverDefaultStationLevel[t]
                  && make.m_resources.Length == Cfg.QuiverDefaultRecipe[t].Split(',').Length,
                  string.Format("quiver {0}: utility item with icon, worn model, status effect "
                  + "and recipe at {1} {2}", t + 1, Cfg.QuiverDefaultStation[t],
                  Cfg.QuiverDefaultStationLevel[t]));
                // A null Kind for the quiver's item data is what counts here as not being offered
                // by the dummy.
                Check(Transmorph.Kind(drop?.m_itemData) == null,
                  string.Format("quiver {0}: the tailor's dummy does not offer it", t + 1));
                if (drop != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                    SaveIcon(drop.m_itemData.m_shared.m_icons[0], "quiver_icon_" + (t + 1));
            }
            // This lookup uses First, so it throws when tier 1 has no recipe, which ends the
            // coroutine at this point.
            Recipe r0 = ObjectDB.instance.m_recipes.First(x => x.m_item != null
              && x.m_item.name == QuiverItems.Prefabs[0]);
            // IsRecipeKnown is queried with the item's shared name token, not with its prefab
            // name.
            string quiverName = r0.m_item.m_itemData.m_shared.m_name;
            p.UpdateKnownRecipesList();
            bool known0 = p.IsRecipeKnown(quiverName);
            bool afterMaterials = false;
            // Each material is taught on its own, and the known list is rebuilt after each one.
            // afterMaterials records whether any partial set was already enough to unlock the
            // recipe.
            for (int i = 0; i < r0.m_resources.Length; ++i)
            {
                p.AddKnownItem(r0.m_resources[i].m_resItem.m_itemData);
                p.UpdateKnownRecipesList();
                if (p.IsRecipeKnown(quiverName))
                    afterMaterials = true;
            }
            bool afterMadeOf = p.IsRecipeKnown(quiverName);
            // Setting the station to one level below the minimum (for example 1 when the minimum
            // is 2) must keep the recipe hidden, and setting it exactly to the minimum must reveal
            // it.
            p.m_knownStations[r0.m_craftingStation.m_name] = r0.m_minStationLevel - 1;
            p.UpdateKnownRecipesList();
            bool belowMinLevel = p.IsRecipeKnown(quiverName);
            p.m_knownStations[r0.m_craftingStation.m_name] = r0.m_minStationLevel;
            p.UpdateKnownRecipesList();
            bool atMinLevel = p.IsRecipeKnown(quiverName);
            // The tier 2 recipe has to stay unknown even though tier 1's station level is now met.
            Recipe r1 = ObjectDB.instance.m_recipes.First(x => x.m_item != null
              && x.m_item.name == QuiverItems.Prefabs[1]);
            Check(!known0 && !afterMaterials && !afterMadeOf && !belowMinLevel && atMinLevel
              && !p.IsRecipeKnown(r1.m_item.m_itemData.m_shared.m_name),
              string.Format("unlock: hunter's quiver unknown on a fresh character "
              + "(known {0}), after the materials alone (known {1}) and with workbench level "
              + "{2} (known {3}), known with level {4} (known {5}); level 2 still unknown",
              known0, afterMadeOf, r0.m_minStationLevel - 1, belowMinLevel, r0.m_minStationLevel,
              atMinLevel));
            // Clears the equipment and items left over from the unlock phase before the bonus
            // measurements start.
            p.UnequipAllItems();
            inv.RemoveAll();
            yield return null;

            // the bonus of each quiver, one at a time
            ItemDrop.ItemData bow = Give(inv, "Bow");
            p.UseItem(inv, bow, true);
            yield return EqWait(() => p.IsItemEquiped(bow), 5f);
            // These baselines are taken with the bow equipped and no quiver worn, and every later
            // bonus is measured against them.
            float skill0 = p.GetSkills().GetSkillLevel(Skills.SkillType.Bows);
            float xb0 = p.GetSkills().GetSkillLevel(Skills.SkillType.Crossbows);
            float draw_all = bow.GetDrawStaminaDrain();
            List<ItemDrop.ItemData> quivers = new List<ItemDrop.ItemData>();
            for (int i = 0; i < 4; ++i)
                quivers.Add(Give(inv, QuiverItems.Prefabs[i]));
            // Equipping each quiver in turn replaces the one before it in the utility slot, so
            // each reading shows a single tier's bonus.
            for (int t = 0; t < 4; ++t)
            {
                p.UseItem(inv, quivers[t], true);
                // The lambda reads t while it waits, and t does not advance until the wait has
                // ended.
                yield return EqWait(() => p.IsItemEquiped(quivers[t]), 5f);
                float sk = p.GetSkills().GetSkillLevel(Skills.SkillType.Bows);
                float xb = p.GetSkills().GetSkillLevel(Skills.SkillType.Crossbows);
                float draw_t = bow.GetDrawStaminaDrain();
                // This is the drain from skill alone. For example, a base of 10 at skill 50 gives
                // 10 × (1 − 0.33 × 0.5) = 8.35/s, and a 20 % quiver should then bring it to
                // 6.68/s.
                float draw_skill = bow.m_shared.m_attack.m_drawStaminaDrain
                  * (1f - 0.33f * Mathf.Clamp01(sk / 100f));
                Note(string.Format("bonus quiver {0}: bow skill {1} -> {2}, crossbow {3} -> {4}, "
                  + "draw stamina {5:0.00} -> {6:0.00}/s (skill alone {7:0.00}/s)", t + 1,
                  skill0, sk, xb0, xb, draw_all, draw_t, draw_skill));
                // The skill gain is compared with the floor of the configured value, so 7.5
                // expects +7 for both bows and crossbows. Max(0.001, …) keeps the percentage shown
                // in the message from dividing by zero.
                Check(Mathf.Abs(sk - skill0 - Mathf.Floor(Cfg.QuiverSkill[t].Value)) < 0.01f
                      && Mathf.Abs(xb - xb0 - Mathf.Floor(Cfg.QuiverSkill[t].Value)) < 0.01f
                      && Mathf.Abs(draw_t - draw_skill * (1f - Cfg.QuiverDrawStamina[t].Value / 100f))
                      < 0.001f,
                  string.Format("bonus quiver {0}: bow and crossbow skill +{1}, "
                  + "draw stamina {2:0} % less on top of the skill "
                  + "({3:0.0} % less in all)", t + 1, sk - skill0,
                  (1f - draw_t / Mathf.Max(0.001f, draw_skill)) * 100f,
                  (1f - draw_t / Mathf.Max(0.001f, draw_all)) * 100f));
            }
            // Tier 4 is the last one equipped, so taking it off leaves no quiver at all. One frame
            // later, both values must be back at their baselines.
            p.UnequipItem(quivers[3], true);
            yield return null;
            Check(Mathf.Abs(p.GetSkills().GetSkillLevel(Skills.SkillType.Bows) - skill0) < 0.01f
                  && Mathf.Abs(bow.GetDrawStaminaDrain() - draw_all) < 0.001f,
              "bonus: gone again without a quiver");
            // Only the hunter's quiver (tier 1) is kept for the loading tests.
            for (int i = 1; i < 4; ++i)
                inv.RemoveItem(quivers[i]);
            ItemDrop.ItemData quiver = quivers[0];
            inv.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 100);
            inv.AddItem(ObjectDB.instance.GetItemPrefab("ArrowWood"), 20);
            // woodArrows is found by its size of 100, so the two adds above must have stayed separate
            // stacks.
            ItemDrop.ItemData woodArrows = inv.GetAllItems().First(i => i.m_dropPrefab.name == "ArrowWood"
              && i.m_stack == 100);
            // Plain wood is given as an item that is not an arrow, for the refusal test.
            ItemDrop.ItemData plainWood = Give(inv, "Wood");
            yield return null;

            p.UseItem(inv, quiver, true);
            yield return EqWait(() => p.IsItemEquiped(quiver), 5f);
            // The equipped quiver is expected in column 4 of the equipment row.
            Check(QuiverStore.Live(p) == quiver && quiver.m_gridPos == new Vector2i(4,
              EquipSlots.Row), "load: hunter's quiver on in the utility cell " + Pos(quiver));
            InventoryGui ui = InventoryGui.instance;
            // The inventory is opened first because the drag tests below act on its player grid.
            ui.Show(null, 1);
            yield return new WaitForSecondsRealtime(1.2f);
            InventoryGrid grid = ui.m_playerGrid;
            int quiver_row = EquipSlots.QuiverRow;
            // empty0 is the baseline for proving that a stack moved into the quiver frees a grid
            // cell.
            int empty0 = inv.GetEmptySlots();
            // (1) arrows dragged onto the bare quiver slot
            ui.OnSelectedItem(grid, woodArrows, woodArrows.m_gridPos, InventoryGrid.Modifier.Select);
            // The click before this one picked up woodArrows as the drag item, and this click drops it
            // on column 0 of the quiver row, which is slot 1.
            ui.OnSelectedItem(grid, null, new Vector2i(0, quiver_row), InventoryGrid.Modifier.Select);
            yield return null;
            ItemDrop.ItemData slot1 = EquipSlots.At(0, quiver_row);
            // The total of 120 wood arrows must stay the same across the grid and the quiver,
            // while the grid gains one free cell.
            Check(slot1 != null && Name(slot1) == "ArrowWood" && slot1.m_stack == 100
                  && !inv.ContainsItem(woodArrows) && Arrows(inv, "ArrowWood") == 120
                  && inv.GetEmptySlots() == empty0 + 1,
              string.Format("load: 100 wood arrows dragged into quiver slot 1 ({0} x{1}), "
              + "one grid slot more free ({2} -> {3})", Name(slot1), slot1?.m_stack, empty0,
              inv.GetEmptySlots()));
            // (2) something that is no arrow is refused on a quiver slot
            ui.OnSelectedItem(grid, plainWood, plainWood.m_gridPos, InventoryGrid.Modifier.Select);
            ui.OnSelectedItem(grid, null, new Vector2i(1, quiver_row), InventoryGrid.Modifier.Select);
            yield return null;
            // A refused drop leaves the item above the equipment row.
            Check(plainWood.m_gridPos.y < EquipSlots.Row, "load: wood (no arrow) is refused on "
              + "a quiver slot " + Pos(plainWood));
            // Clears the drag item that the refused drop left in hand, so the next click starts
            // from nothing held.
            ui.SetupDragItem(null, null, 1);
            // (3) a third slot is refused: the hunter's quiver holds two
            ItemDrop.ItemData arrows20 = inv.GetAllItems().First(i => i.m_dropPrefab.name == "ArrowWood"
              && i.m_gridPos.y < EquipSlots.Row);
            // arrows20 is the 20-arrow stack still in the grid. Column 2 is slot 3, which lies beyond
            // the hunter's quiver's capacity.
            ui.OnSelectedItem(grid, arrows20, arrows20.m_gridPos, InventoryGrid.Modifier.Select);
            ui.OnSelectedItem(grid, null, new Vector2i(2, quiver_row), InventoryGrid.Modifier.Select);
            yield return null;
            Check(arrows20.m_gridPos.y < EquipSlots.Row, string.Format("load: slot 3 is refused, the "
              + "hunter's quiver holds {0} stacks {1}", QuiverStore.Capacity(quiver), Pos(arrows20)));
            ui.SetupDragItem(null, null, 1);
            // (4) a dropped stack joins the one already in the quiver
            ItemDrop.ItemData flint = ObjectDB.instance.GetItemPrefab("ArrowFlint")
              .GetComponent<ItemDrop>().m_itemData.Clone();
            // The clone is given a drop prefab because this method identifies items by
            // m_dropPrefab.name.
            flint.m_dropPrefab = ObjectDB.instance.GetItemPrefab("ArrowFlint");
            // The stack is dropped 1.2 m in front of the player and 1 m up, within reach of the
            // Pickup call below.
            ItemDrop ground = ItemDrop.DropItem(flint, 60,
              p.transform.position + p.transform.forward * 1.2f + Vector3.up, Quaternion.identity);
            yield return null;
            // Slot 2 (column 1) is the only free quiver slot, so all 60 flint arrows must land
            // there and none in the grid.
            p.Pickup(ground.gameObject, false, false);
            yield return null;
            Check(RowArrows(inv, "ArrowFlint") == 60 && GridArrows(inv, "ArrowFlint") == 0,
              string.Format("pickup: 60 flint arrows from the ground went into quiver slot 2 "
              + "(row {0}, grid {1})", RowArrows(inv, "ArrowFlint"), GridArrows(inv, "ArrowFlint")));
            // AddItem takes the plain inventory route, and it still has to top up the quiver's
            // flint stack, so 60 + 30 = 90.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("ArrowFlint"), 30);
            yield return null;
            Check(RowArrows(inv, "ArrowFlint") == 90, string.Format("pickup: 30 more flint arrows "
              + "join the quiver's flint stack ({0})", RowArrows(inv, "ArrowFlint")));
            float per_arrow = ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>()
              .m_itemData.m_shared.m_weight;
            // The 100 wood arrows and 90 flint arrows in the quiver make 190 arrows, all priced at
            // the wood arrow's weight. For example, 0.1 kg at 50 % removes 190 × 0.1 × 0.5 = 9.5
            // kg from the raw sum.
            float expect = inv.GetAllItems().Sum(i => i.GetWeight(-1)) - 190 * per_arrow
              * Cfg.QuiverArrowWeight[0].Value / 100f;
            Check(Mathf.Abs(inv.GetTotalWeight() - expect) < 0.05f, string.Format("weight: "
              + "{0:0.00} kg with 190 arrows in the quiver (expected {1:0.00}, arrow {2})",
              inv.GetTotalWeight(), expect, per_arrow));
            // (5) the look, and the tooltip in German and English
            yield return new WaitForSecondsRealtime(0.5f);
            // Waiting for the end of the frame lets the panel finish drawing before the capture.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, "quiver_panel.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            // The waits after switching to German give the UI time to redraw in the new language
            // before the second screenshot.
            Localization.instance.SetLanguage("German");
            yield return new WaitForSecondsRealtime(0.6f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, "quiver_panel_de.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            // The tooltip is read once in each language, with Plain applied to the text before it
            // is noted.
            Note("tooltip de: " + Plain(quiver.GetTooltip(-1)));
            // English is restored before the later sub-runs take their readings.
            Localization.instance.SetLanguage("English");
            Note("tooltip en: " + Plain(quiver.GetTooltip(-1)));
            ui.Hide();
            yield return new WaitForSecondsRealtime(0.5f);
            // Each later test runs to completion before the next one starts, and the bow equipped
            // earlier is handed on to QuiverShots.
            yield return StartCoroutine(Safe(QuiverShots(p, inv, bow)));
            yield return StartCoroutine(Safe(QuiverSave(p, inv)));
            yield return StartCoroutine(Safe(QuiverRelog()));
            // The relog gives the game a new local player, so the old p, inv and quiver no longer
            // apply. If no player is present, the run stops here.
            p = Player.m_localPlayer;
            if (p == null)
                yield break;
            inv = p.GetInventory();
            // After the relog the quiver is taken from the utility slot, since the item object
            // held before is not the one worn now.
            quiver = p.m_utilityItem;
            yield return StartCoroutine(Safe(QuiverPacked(p, inv, quiver)));
            yield return StartCoroutine(Safe(QuiverLooks(p, inv)));
            yield return StartCoroutine(Safe(QuiverDeath()));
        }

        // Arrows of one prefab in the quiver row, in the grid rows, and in both together.
        private static int RowArrows(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => Name(i) == prefab && i.m_gridPos.y == EquipSlots.QuiverRow).Sum(i => i.m_stack);
        private static int GridArrows(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => Name(i) == prefab && i.m_gridPos.y < EquipSlots.Row).Sum(i => i.m_stack);
        private static int Arrows(Inventory inv, string prefab) => RowArrows(inv, prefab) + GridArrows(inv, prefab);

        /// <summary>
        /// Five shots with the bow: the wood arrows come out of the quiver row, leftmost first, the
        /// grid keeps its own, and every shot flies.
        /// </summary>
        private IEnumerator QuiverShots(Player p, Inventory inv, ItemDrop.ItemData bow)
        {
            if (!p.IsItemEquiped(bow)) p.UseItem(inv, bow, true);
            yield return EqWait(() => p.IsItemEquiped(bow), 5f);
            var seen = new HashSet<Projectile>();
            int row0 = RowArrows(inv, "ArrowWood"), grid0 = GridArrows(inv, "ArrowWood"), all0 = Fitting(inv);
            for (int i = 0; i < 5; i++)
            {
                yield return StartCoroutine(Shoot(p, seen));
                Flying(seen);
            }
            Check(RowArrows(inv, "ArrowWood") == row0 - 5 && GridArrows(inv, "ArrowWood") == grid0
                  && Fitting(inv) == all0 - 5 && seen.Count >= 5,
              string.Format("shots: 5 shots took 5 wood arrows from the quiver row ({0} -> {1}), "
              + "none from the grid ({2} -> {3}), {4} arrows flew", row0, RowArrows(inv, "ArrowWood"),
              grid0, GridArrows(inv, "ArrowWood"), seen.Count));
        }

        /// <summary>
        /// Saving with the quiver worn: read like vanilla (8x4), the file holds every arrow of the
        /// quiver row inside the normal grid, marked with the quiver's id so loading sends it home,
        /// and the live row is as it was.
        /// </summary>
        private IEnumerator QuiverSave(Player p, Inventory inv)
        {
            string id = QuiverStore.IdOf(QuiverStore.Live(p));
            int row = QuiverStore.RowItems(inv).Where(QuiverStore.Fits).Sum(i => i.m_stack);
            ZPackage pkg = new ZPackage();
            p.Save(pkg);
            Inventory saved = ReadSavedInventory(pkg);
            int marked = saved.GetAllItems().Where(i => i.m_customData.TryGetValue(QuiverStore.KeyMark, out string m)
                && m.StartsWith(id + ":")).Sum(i => i.m_stack);
            Check(marked == row && saved.GetAllItems().All(i => i.m_gridPos.y < 4)
                  && QuiverStore.RowItems(inv).Where(QuiverStore.Fits).Sum(i => i.m_stack) == row,
              $"save: the file holds all {marked}/{row} arrows of the quiver row, marked for the quiver, inside the normal grid; the row keeps them");
            yield return null;
        }

        /// <summary>
        /// Logout and back in with the quiver worn: the same quiver is worn again and its row holds
        /// the same arrows.
        /// </summary>
        private IEnumerator QuiverRelog()
        {
            Player p = Player.m_localPlayer;
            string id = QuiverStore.IdOf(QuiverStore.Live(p));
            List<string> before = QuiverStore.RowItems(p.GetInventory()).Select(i => Name(i) + " x" + i.m_stack).OrderBy(s => s).ToList();
            yield return StartCoroutine(EquipRelog());
            p = Player.m_localPlayer;
            if (p == null) { Check(false, "relog: player back"); yield break; }
            yield return EqWait(() => QuiverStore.Live(p) != null, 5f);
            List<string> after = QuiverStore.RowItems(p.GetInventory()).Select(i => Name(i) + " x" + i.m_stack).OrderBy(s => s).ToList();
            Check(QuiverStore.Live(p) != null && QuiverStore.IdOf(QuiverStore.Live(p)) == id && after.SequenceEqual(before),
                $"relog: the same quiver is worn again, its row {string.Join(", ", after)} (before {string.Join(", ", before)})");
        }

        /// <summary>
        /// Taking the quiver off packs its row into it, and the packed quiver weighs its arrows times
        /// the tier's factor; wearing it again puts them back into the row.
        /// </summary>
        private IEnumerator QuiverPacked(Player p, Inventory inv, ItemDrop.ItemData quiver)
        {
            List<ItemDrop.ItemData> riding = QuiverStore.RowItems(inv).Where(QuiverStore.Fits).ToList();
            int row = riding.Sum(i => i.m_stack);
            float want = quiver.GetWeight(-1) + riding.Sum(i => i.GetWeight(-1))
                * QuiverItems.ArrowWeightFactor(QuiverItems.TierOf(quiver));
            p.UnequipItem(quiver, true);
            yield return EqWait(() => QuiverStore.Live(p) == null && !QuiverStore.RowItems(inv).Any(QuiverStore.Fits), 5f);
            int packed = QuiverStore.Read(quiver).Sum(i => i.m_stack);
            Check(packed == row && Mathf.Abs(quiver.GetWeight(-1) - want) < 0.01f,
                $"packed: taken off, the quiver holds its {packed}/{row} arrows and weighs {quiver.GetWeight(-1):0.00} kg (expected {want:0.00})");
            p.UseItem(inv, quiver, true);
            yield return EqWait(() => QuiverStore.Live(p) == quiver, 5f);
            int back = QuiverStore.RowItems(inv).Where(QuiverStore.Fits).Sum(i => i.m_stack);
            Check(QuiverStore.Live(p) == quiver && back == row, $"packed: worn again, {back}/{row} arrows back in the quiver row");
        }
    }
}
