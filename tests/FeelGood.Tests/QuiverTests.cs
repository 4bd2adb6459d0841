/*
 * Drives a booted host through quiver behaviour end to end: crafting and config, moving a worn
 * quiver's stored arrows into the quiver row and packing them back, shot order, weight and stamina
 * factors, pickups, drag refusals and tooltips, save, load and death, the back model and the
 * packing layout. Each fact boots its own world, and Dispose shuts the host down afterwards. The
 * tests do not reset config values they change. Row and Grid split the inventory by row, so a
 * count can be pinned either to the quiver row or to the bag grid above EquipSlots.Row.
 */
using System;
using System.Linq;
using FeelGood.Gameplay;
using FeelGood.Quiver;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FeelGood.Tests
{
    // Quivers: four craftable utility items; the worn one's arrows fill the quiver row.
    public class QuiverTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per fact and disposes it afterwards, so shutting the host
        /// here lets the next Host.Boot start from a fresh world.
        /// </summary>
        public void Dispose() => Host.Shutdown();

        static Vector2i At(int x, int y) => new Vector2i(x, y);

        /// <summary>
        /// Strips rich-text tags so tooltip text can be compared as plain lines.
        /// </summary>
        static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");

        // Picks the stack up in the inventory screen and drops it on the cell.
        static void Drag(Host.World w, ItemDrop.ItemData item, Vector2i to)
        {
            // The first click picks the stack up from its current cell and the second drops it on
            // the target. Step lets a frame pass so the inventory and any message settle before
            // the caller asserts.
            w.Gui.m_playerGrid.OnLeftClick(item.m_gridPos);
            w.Gui.m_playerGrid.OnLeftClick(to);
            w.Step();
        }

        /// <summary>
        /// Sums the stack sizes of one prefab lying in the quiver row only. Two ArrowWood stacks of
        /// 30 and 10 give 40.
        /// </summary>
        static int Row(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_gridPos.y == EquipSlots.QuiverRow && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// Counts only cells with y below EquipSlots.Row, that is the bag grid, so arrows in the
        /// quiver row never show up here.
        /// </summary>
        static int Grid(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_gridPos.y < EquipSlots.Row && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // Wears a new quiver of the tier with these arrows in its row.
        static ItemDrop.ItemData Wear(Host.World w, int tier, params (string arrow, int n)[] arrows)
        {
            // Equips with a null inventory argument and steps a frame so the quiver is live before
            // the arrows are given. Arrows given afterwards land in its row, which is why callers
            // count them with Row.
            var quiver = w.Give(QuiverItems.Prefabs[tier]);
            w.Player.UseItem(null, quiver, true);
            w.Step();
            foreach (var (arrow, n) in arrows) w.Give(arrow, n);
            return quiver;
        }

        [Fact]
        public void AQuiverIsCraftedAtItsConfiguredStationAndRaisesBowAndCrossbowSkill()
        {
            var w = Host.Boot();
            // Finds each tier's recipe by the crafted prefab's name. Single fails the test if a
            // tier has no recipe or more than one.
            Recipe Of(int t) => w.Db.m_recipes.Single(r => r.m_item != null && r.m_item.name == QuiverItems.Prefabs[t]);
            Assert.Equal("DeerHide:4,LeatherScraps:6,Wood:4,Resin:4",
                string.Join(",", Of(0).m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            // Tiers 0 to 3 map in order to the workbench, two forge tiers and the black forge. The
            // minimum station levels for the same tiers are asserted next.
            Assert.Equal(new[] { "piece_workbench", "forge", "forge", "blackforge" }, Enumerable.Range(0, 4).Select(t => Of(t).m_craftingStation.name));
            Assert.Equal(new[] { 2, 2, 3, 1 }, Enumerable.Range(0, 4).Select(t => Of(t).m_minStationLevel));

            // The ground model and the hidden back model.
            Transform prefab = w.Prefab("fg_quiver_1").transform;
            // The ground model must carry a real mesh. The back model is inactive on the prefab
            // and holds QuiverOnBack, so it only shows once worn.
            Assert.Contains(prefab.Find("model").GetComponentsInChildren<MeshFilter>(true), m => m.sharedMesh != null && m.sharedMesh.vertexCount > 0);
            Assert.False(prefab.Find("attach_Spine2").gameObject.activeSelf);
            Assert.NotNull(prefab.Find("attach_Spine2").GetComponentInChildren<QuiverOnBack>(true));

            foreach (var (item, n) in new[] { ("DeerHide", 4), ("LeatherScraps", 6), ("Wood", 4), ("Resin", 4) }) w.Give(item, n);
            GameObject bench = UnityEngine.Object.Instantiate(w.Prefab("piece_workbench"), new Vector3(0f, 0f, 3f), Quaternion.identity);
            Assert.True(w.Interact(bench));
            // Tier 0 needs a level 2 station, so it is not offered yet.
            Assert.DoesNotContain(w.Gui.m_availableRecipes, p => p.Recipe == Of(0));   // the bench is level 1

            // Lowering the configured level to 1 takes effect without a reboot. Interacting again
            // rebuilds the recipe list.
            Cfg.QuiverStationLevel[0].Value = 1;
            Assert.True(w.Interact(bench));
            w.Gui.m_availableRecipes.Single(p => p.Recipe == Of(0)).InterfaceElement.GetComponent<Button>().onClick.Invoke();
            w.Gui.m_craftButton.onClick.Invoke();
            // Running past the craft duration lets the craft finish. The deer hide count of zero
            // shows that all four hides were spent.
            w.Run(w.Gui.m_craftDuration + 0.1f);
            var inv = w.Player.GetInventory();
            Assert.Equal(1, inv.CountItems("$fg_quiver_1"));
            Assert.Equal(0, inv.CountItems("$item_deerhide"));

            var quiver = inv.GetAllItems().Single(i => i.m_shared.m_name == "$fg_quiver_1");
            w.Player.UseItem(inv, quiver, true);
            // Wearing tier 0 raises bow and crossbow skill to 5 each. Setting the config to 8
            // changes the live bonus without re-equipping.
            Assert.Equal((5f, 5f), (w.Player.GetSkillLevel(Skills.SkillType.Bows), w.Player.GetSkillLevel(Skills.SkillType.Crossbows)));
            Cfg.QuiverSkill[0].Value = 8f;
            Assert.Equal((8f, 8f), (w.Player.GetSkillLevel(Skills.SkillType.Bows), w.Player.GetSkillLevel(Skills.SkillType.Crossbows)));

            // Switching quivers off disables every tier's recipe and drops the still-worn quiver's
            // bonus to 0.
            Cfg.Quivers.Value = false;
            Assert.All(Enumerable.Range(0, 4), t => Assert.False(Of(t).m_enabled));
            Assert.Equal(0f, w.Player.GetSkillLevel(Skills.SkillType.Bows));
        }

        [Fact]
        public void WearingAQuiverFillsTheRowWithItsArrowsAndTakingItOffPacksThemBack()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            var quiver = w.Give("fg_quiver_1");
            var wood = w.Give("ArrowWood", 50);
            var flint = w.Give("ArrowFlint", 30);
            w.Player.UseItem(inv, quiver, true);
            w.Gui.Show(null);
            w.Step();
            // QuiverStore.Live must return this very item, the one just worn, for its arrows to be
            // tracked.
            Assert.Same(quiver, QuiverStore.Live(w.Player));

            // Dragging to cells 0 and 1 of row 5 moves each whole stack into the quiver row.
            Drag(w, wood, At(0, 5));
            Drag(w, flint, At(1, 5));
            Assert.Equal((50, 30), (Row(inv, "ArrowWood"), Row(inv, "ArrowFlint")));

            // Using the worn quiver again takes it off. The row empties, no loose arrows remain,
            // and both stacks are kept in the quiver's own store with their counts, in row order.
            w.Player.UseItem(inv, quiver, true);
            w.Step();
            Assert.Empty(inv.GetAllItems().Where(i => i.m_gridPos.y == EquipSlots.QuiverRow));
            Assert.Equal(0, inv.CountItems("$item_arrowwood") + inv.CountItems("$item_arrowflint"));
            Assert.Equal(new[] { "ArrowWood 50", "ArrowFlint 30" }, QuiverStore.Read(quiver).Select(i => i.m_dropPrefab.name + " " + i.m_stack));

            // Worn again: the arrows are back in their cells.
            w.Player.UseItem(inv, quiver, true);
            w.Step();
            Assert.Equal(At(0, 5), inv.GetAllItems().Single(i => i.m_dropPrefab.name == "ArrowWood").m_gridPos);
            Assert.Equal(At(1, 5), inv.GetAllItems().Single(i => i.m_dropPrefab.name == "ArrowFlint").m_gridPos);
            // Unpacking clears the store, so the arrows are not held both in the row and inside
            // the quiver.
            Assert.Empty(QuiverStore.Read(quiver));
        }

        [Fact]
        public void TheBowShootsFromTheQuiverRowFirstAndTheKindLastEquippedFirst()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            // Tier 1 starts with 10 wood and 10 flint arrows in its row.
            var quiver = Wear(w, 1, ("ArrowWood", 10), ("ArrowFlint", 10));
            w.Player.UseItem(inv, quiver, true);          // packed away while these go into the bag
            w.Step();
            // With the quiver off, these arrows go to the bag grid. Wearing it again brings its
            // own 10 and 10 back into the row.
            w.Give("ArrowWood", 20);
            var bagFlint = w.Give("ArrowFlint", 5);
            w.Player.UseItem(inv, quiver, true);
            w.Step();
            var bow = w.Give("Bow");
            w.Player.UseItem(inv, bow, true);
            // Before any shot there are 20 wood in the bag, 10 wood in the row and 10 flint in the
            // row.
            Assert.Equal((20, 10, 10), (Grid(inv, "ArrowWood"), Row(inv, "ArrowWood"), Row(inv, "ArrowFlint")));

            // The first shot takes a wood arrow from the row, and the 20 in the bag stay
            // untouched.
            Assert.True(w.Player.StartAttack(null, false));
            Assert.Equal((20, 9, 10), (Grid(inv, "ArrowWood"), Row(inv, "ArrowWood"), Row(inv, "ArrowFlint")));

            // Right-clicking the flint arrows in the bag makes them the kind to shoot: the quiver's come first.
            w.Player.UseItem(inv, bagFlint, true);
            // Flint from the row is spent, going from 10 to 9, while the 5 flint in the bag and
            // the 9 wood stay.
            Assert.True(w.Player.StartAttack(null, false));
            Assert.Equal((5, 9, 9), (Grid(inv, "ArrowFlint"), Row(inv, "ArrowFlint"), Row(inv, "ArrowWood")));
        }

        [Fact]
        public void APackedQuiverWeighsItsArrowsByTheFactorTheWornRowLessAndTheBowDrawsForLessStamina()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            var bow = w.Give("Bow");
            w.Player.UseItem(inv, bow, true);
            // With no quiver worn, drawing the bow costs 10 stamina.
            Assert.Equal(10f, bow.GetDrawStaminaDrain());

            // The iron-banded quiver: arrows 40 % lighter, drawing 10 % cheaper.
            var quiver = Wear(w, 1, ("ArrowWood", 50));
            // 1 for the bow plus 1.5 for the quiver plus 50 arrows at 0.1 each scaled by 0.6 gives
            // 1 + 1.5 + 3 = 5.5. The draw drain falls from 10 to 9.
            Assert.Equal(1f + 1.5f + 50 * 0.1f * 0.6f, inv.GetTotalWeight(), 4);
            Assert.Equal(9f, bow.GetDrawStaminaDrain(), 4);

            // Taking the quiver off packs the arrows inside it, so the quiver item now weighs 4.5
            // and the total stays 5.5. The drain returns to 10 because no quiver is worn.
            w.Player.UseItem(inv, quiver, true);
            w.Step();
            Assert.Equal(1.5f + 50 * 0.1f * 0.6f, quiver.GetWeight(), 4);
            Assert.Equal(1f + 1.5f + 50 * 0.1f * 0.6f, inv.GetTotalWeight(), 4);
            Assert.Equal(10f, bow.GetDrawStaminaDrain());
        }

        [Fact]
        public void ArrowsPickedUpGoIntoTheQuiverRowWhileItHasRoomOrWhenSwitchedOffIntoTheBag()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            // Tier 0 with an empty row, so each pickup below decides where arrows go.
            Wear(w, 0);
            ItemDrop.ItemData Drop(string arrow, int n) => Inventory.NewItem(w.Prefab(arrow), n);
            void PickUp(string arrow, int n) =>
                Assert.True(w.Player.Pickup(ItemDrop.DropItem(Drop(arrow, n), n, new Vector3(0f, 0f, 1f), Quaternion.identity).gameObject));

            // The second wood pickup merges into the first wood stack, giving 40 wood and 20 flint
            // across the row's two stacks.
            PickUp("ArrowWood", 30);
            PickUp("ArrowFlint", 20);
            PickUp("ArrowWood", 10);
            Assert.Equal((40, 20), (Row(inv, "ArrowWood"), Row(inv, "ArrowFlint")));
            PickUp("ArrowIron", 5);                        // the hunter's quiver holds two stacks
            // Both stacks are already taken, so the iron arrows fall through to the bag.
            Assert.Equal((0, 5), (Row(inv, "ArrowIron"), Grid(inv, "ArrowIron")));

            // With pickup into the quiver switched off, flint goes to the bag even though the
            // row's flint stack could take it.
            Cfg.QuiverPickup.Value = false;
            PickUp("ArrowFlint", 7);
            Assert.Equal((20, 7), (Row(inv, "ArrowFlint"), Grid(inv, "ArrowFlint")));
        }

        [Fact]
        public void TheTooltipListsTheQuiverAndTheRowRefusesWhatDoesNotBelong()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            var wood = w.Give("Wood", 10);
            var iron = w.Give("ArrowIron", 10);
            w.Gui.Show(null);

            // No quiver is worn, so the row refuses. SetupDragItem with nulls drops the held stack
            // so the next drag starts clean.
            Drag(w, iron, At(0, 5));
            Assert.Equal("Put on a quiver first (utility slot).", w.Messages.m_log.Last());
            w.Gui.SetupDragItem(null, null, 1);

            var quiver = Wear(w, 0, ("ArrowWood", 50));
            // Cell 2 lies past tier 0's two stacks, so the drop is refused for room even though
            // only one stack is inside.
            Drag(w, iron, At(2, 5));
            Assert.Equal("This quiver has no more room.", w.Messages.m_log.Last());
            w.Gui.SetupDragItem(null, null, 1);
            // Cell 1 is within the quiver, but a non-arrow is refused there and stays in the bag
            // grid.
            Drag(w, wood, At(1, 5));
            Assert.Equal("Only arrows and bolts go into a quiver.", w.Messages.m_log.Last());
            Assert.True(wood.m_gridPos.y < EquipSlots.Row);
            w.Gui.SetupDragItem(null, null, 1);

            // Tier 0's tooltip states its two-stack capacity, a 25 % weight cut and its contents,
            // and has no stamina line.
            string tip = Plain(quiver.GetTooltip());
            Assert.Contains("Holds 2 stacks of arrows or bolts\nArrows inside weigh 25 % less\nHolds:\n  50 × Arrow wood", tip);
            Assert.DoesNotContain("stamina", tip);

            // With quivers off, the tooltip ends on a note that the stored arrows are kept.
            Cfg.Quivers.Value = false;
            Assert.EndsWith("Quivers are switched off on this server; the arrows inside stay safe.", Plain(quiver.GetTooltip()));
        }

        [Fact]
        public void SavingDyingAndLoadingKeepEveryArrowWithItsQuiver()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            // Wearing a second quiver packs the first, so tier 1 holds the 30 flint in its store
            // while tier 0 is worn with wood and iron in its row.
            var packed = Wear(w, 1, ("ArrowFlint", 30));
            var worn = Wear(w, 0, ("ArrowWood", 50), ("ArrowIron", 5));
            Assert.Equal(new[] { "ArrowFlint 30" }, QuiverStore.Read(packed).Select(i => i.m_dropPrefab.name + " " + i.m_stack));

            var pkg = new ZPackage();
            // Saving leaves the live row in place and the packed quiver's store unchanged.
            w.Player.Save(pkg);
            Assert.Equal((50, 5), (Row(inv, "ArrowWood"), Row(inv, "ArrowIron")));
            Assert.Equal(new[] { "ArrowFlint 30" }, QuiverStore.Read(packed).Select(i => i.m_dropPrefab.name + " " + i.m_stack));

            // Loading from a copy of the saved bytes brings back tier 0 as the worn, live quiver
            // with its row refilled. Tier 1 returns in the bag still holding its flint, and no
            // flint lies loose.
            w.Player.Load(new ZPackage(pkg.GetArray()));
            w.Step();
            var again = w.Player.m_utilityItem;
            Assert.Equal("$fg_quiver_1", again.m_shared.m_name);
            Assert.Same(again, QuiverStore.Live(w.Player));
            Assert.Equal((50, 5, 0), (Row(inv, "ArrowWood"), Row(inv, "ArrowIron"), inv.CountItems("$item_arrowflint")));
            var other = inv.GetAllItems().Single(i => i.m_shared.m_name == "$fg_quiver_2");
            Assert.Equal(new[] { "ArrowFlint 30" }, QuiverStore.Read(other).Select(i => i.m_dropPrefab.name + " " + i.m_stack));

            // A lethal hit leaves a single tombstone holding both quivers. The worn quiver's row
            // arrows are packed into that quiver.
            w.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
            var grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single().GetComponent<Container>().GetInventory();
            Assert.Equal(new[] { "fg_quiver_1", "fg_quiver_2" }, grave.GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));
            Assert.Equal(new[] { "ArrowWood 50", "ArrowIron 5" },
                QuiverStore.Read(grave.GetAllItems().Single(i => i.m_shared.m_name == "$fg_quiver_1")).Select(i => i.m_dropPrefab.name + " " + i.m_stack));
        }

        [Fact]
        public void TheWornQuiverHangsOnTheBackAtItsOffset()
        {
            var w = Host.Boot();
            Transform body = w.Player.transform;
            // With the body turned 90 degrees, the offset only matches if it is applied in the
            // body's frame rather than along world axes.
            body.rotation = Quaternion.Euler(0f, 90f, 0f);
            Wear(w, 2);
            w.Step();
            Transform spine = body.Find("Spine2");
            QuiverOnBack back = spine.GetComponentInChildren<QuiverOnBack>();
            Assert.True(back.gameObject.activeInHierarchy);
            // The back model must sit at the spine plus the body-rotated Offset and lean by Lean
            // relative to the body, within small tolerances.
            Assert.True((back.transform.position - (spine.position + body.TransformDirection(QuiverOnBack.Offset))).magnitude < 1e-4f);
            Assert.True(Quaternion.Angle(body.rotation * Quaternion.Euler(QuiverOnBack.Lean), back.transform.rotation) < 0.01f);
        }

        [Fact]
        public void PackingKeepsEachStacksCellGivesAClashTheFirstFreeOneAndWidensPastEight()
        {
            var w = Host.Boot();
            // Tier 3 gets nine stacks written straight into its store, without wearing it.
            var quiver = w.Give("fg_quiver_4");
            ItemDrop.ItemData Arrow(string prefab, int x)
            {
                var a = Inventory.NewItem(w.Prefab(prefab), 10);
                a.m_gridPos = At(x, 5);
                return a;
            }
            // Ten arrows each, placed at cells 2, 2, 11, 4, 5, 6, 7, 8 and 3 of row 5.
            var stacks = new[] { ("ArrowWood", 2), ("ArrowFlint", 2), ("ArrowIron", 11), ("ArrowBronze", 4), ("ArrowNeedle", 5),
                ("ArrowObsidian", 6), ("ArrowCarapace", 7), ("ArrowCharred", 8), ("ArrowWood", 3) }.Select(a => Arrow(a.Item1, a.Item2)).ToList();
            // Wood keeps cell 2. Flint clashes there and takes 0, the first free cell. Charred at
            // 8 and iron at 11 lie past cells 0 to 7: charred takes 1, and iron, finding 0 to 7
            // full, widens the row to cell 8.
            QuiverStore.Write(quiver, stacks);
            Assert.Equal(new[] { "ArrowWood 2", "ArrowFlint 0", "ArrowWood 3", "ArrowBronze 4", "ArrowNeedle 5", "ArrowObsidian 6", "ArrowCarapace 7", "ArrowCharred 1", "ArrowIron 8" },
                QuiverStore.Read(quiver).Select(i => i.m_dropPrefab.name + " " + i.m_gridPos.x));
            // Nine stacks of ten at 0.1 each, scaled by tier 3's arrow factor.
            Assert.Equal(9 * 10 * 0.1f * QuiverItems.ArrowWeightFactor(3), QuiverStore.ContentWeight(quiver), 4);

            // Writing an empty list removes the content key rather than storing an empty value.
            QuiverStore.Write(quiver, new System.Collections.Generic.List<ItemDrop.ItemData>());
            Assert.False(quiver.m_customData.ContainsKey(QuiverStore.KeyContent));
        }
    }
}
