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
        public void Dispose() => Host.Shutdown();

        static Vector2i At(int x, int y) => new Vector2i(x, y);

        static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s, "<[^>]+>", "");

        // Picks the stack up in the inventory screen and drops it on the cell.
        static void Drag(Host.World w, ItemDrop.ItemData item, Vector2i to)
        {
            w.Gui.m_playerGrid.OnLeftClick(item.m_gridPos);
            w.Gui.m_playerGrid.OnLeftClick(to);
            w.Step();
        }

        static int Row(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_gridPos.y == EquipSlots.QuiverRow && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        static int Grid(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_gridPos.y < EquipSlots.Row && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // Wears a new quiver of the tier with these arrows in its row.
        static ItemDrop.ItemData Wear(Host.World w, int tier, params (string arrow, int n)[] arrows)
        {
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
            Recipe Of(int t) => w.Db.m_recipes.Single(r => r.m_item != null && r.m_item.name == QuiverItems.Prefabs[t]);
            Assert.Equal("DeerHide:4,LeatherScraps:6,Wood:4,Resin:4",
                string.Join(",", Of(0).m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            Assert.Equal(new[] { "piece_workbench", "forge", "forge", "blackforge" }, Enumerable.Range(0, 4).Select(t => Of(t).m_craftingStation.name));
            Assert.Equal(new[] { 2, 2, 3, 1 }, Enumerable.Range(0, 4).Select(t => Of(t).m_minStationLevel));

            // The ground model and the hidden back model.
            Transform prefab = w.Prefab("fg_quiver_1").transform;
            Assert.Contains(prefab.Find("model").GetComponentsInChildren<MeshFilter>(true), m => m.sharedMesh != null && m.sharedMesh.vertexCount > 0);
            Assert.False(prefab.Find("attach_Spine2").gameObject.activeSelf);
            Assert.NotNull(prefab.Find("attach_Spine2").GetComponentInChildren<QuiverOnBack>(true));

            foreach (var (item, n) in new[] { ("DeerHide", 4), ("LeatherScraps", 6), ("Wood", 4), ("Resin", 4) }) w.Give(item, n);
            GameObject bench = UnityEngine.Object.Instantiate(w.Prefab("piece_workbench"), new Vector3(0f, 0f, 3f), Quaternion.identity);
            Assert.True(w.Interact(bench));
            Assert.DoesNotContain(w.Gui.m_availableRecipes, p => p.Recipe == Of(0));   // the bench is level 1

            Cfg.QuiverStationLevel[0].Value = 1;
            w.Gui.UpdateCraftingPanel();
            w.Gui.m_availableRecipes.Single(p => p.Recipe == Of(0)).InterfaceElement.GetComponent<Button>().onClick.Invoke();
            w.Gui.m_craftButton.onClick.Invoke();
            w.Run(w.Gui.m_craftDuration + 0.1f);
            var inv = w.Player.GetInventory();
            Assert.Equal(1, inv.CountItems("$fg_quiver_1"));
            Assert.Equal(0, inv.CountItems("$item_deerhide"));

            var quiver = inv.GetAllItems().Single(i => i.m_shared.m_name == "$fg_quiver_1");
            w.Player.UseItem(inv, quiver, true);
            Assert.Equal((5f, 5f), (w.Player.GetSkillLevel(Skills.SkillType.Bows), w.Player.GetSkillLevel(Skills.SkillType.Crossbows)));
            Cfg.QuiverSkill[0].Value = 8f;
            Assert.Equal((8f, 8f), (w.Player.GetSkillLevel(Skills.SkillType.Bows), w.Player.GetSkillLevel(Skills.SkillType.Crossbows)));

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
            Assert.Same(quiver, QuiverStore.Live(w.Player));

            Drag(w, wood, At(0, 5));
            Drag(w, flint, At(1, 5));
            Assert.Equal((50, 30), (Row(inv, "ArrowWood"), Row(inv, "ArrowFlint")));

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
            Assert.Empty(QuiverStore.Read(quiver));
        }

        [Fact]
        public void TheBowShootsFromTheQuiverRowFirstAndTheKindLastEquippedFirst()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            Wear(w, 1, ("ArrowWood", 10), ("ArrowFlint", 10));
            Cfg.QuiverPickup.Value = false;                // these go into the bag
            w.Give("ArrowWood", 20);
            var bagFlint = w.Give("ArrowFlint", 5);
            var bow = w.Give("Bow");
            w.Player.UseItem(inv, bow, true);
            Assert.Equal((20, 10, 10), (Grid(inv, "ArrowWood"), Row(inv, "ArrowWood"), Row(inv, "ArrowFlint")));

            Assert.True(w.Player.StartAttack(null, false));
            Assert.Equal((20, 9, 10), (Grid(inv, "ArrowWood"), Row(inv, "ArrowWood"), Row(inv, "ArrowFlint")));

            // Right-clicking the flint arrows in the bag makes them the kind to shoot: the quiver's come first.
            w.Player.UseItem(inv, bagFlint, true);
            w.Player.m_currentAttack = null;
            Assert.True(w.Player.StartAttack(null, false));
            Assert.Equal((5, 9, 9), (Grid(inv, "ArrowFlint"), Row(inv, "ArrowFlint") , Row(inv, "ArrowWood")));
        }
    }
}
