/*
 * Tests for the extra inventory rows and their side panel. The local player's 8x4 grid gains row 4
 * for worn gear and row 5 as the quiver row. Worn items move to a fixed column of row 4 and go
 * back to a free grid cell when taken off. Capacity, empty-slot and fill queries count only the 32
 * cells of rows 0–3. Saves and graves keep the plain 8x4 shape, and loading puts the gear back in
 * the row. Hotbar keys, drag and drop, and the side panel work with the rows. The rows are left
 * out when another inventory plugin is registered or the inventory has another width.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FeelGood.Gameplay;
using TMPro;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    // Equipment row and quiver row under the player's inventory, and the side panel showing them.
    public class EquipSlotsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so
        /// `Host.Shutdown` runs after every test.
        /// </summary>
        public void Dispose() => Host.Shutdown();

        static Vector2i At(int x, int y) => new Vector2i(x, y);

        // The game spawns another player (as after a respawn) and makes it the local one.
        static Player Spawn(Action<Player> before = null)
        {
            // The `ZNetView` is added before the `Player`, as a spawned player has one.
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            var p = go.AddComponent<Player>();
            // `before` runs before `SetLocalPlayer`, so a test can change the inventory before the
            // rows are decided.
            before?.Invoke(p);
            p.SetLocalPlayer();
            return p;
        }

        [Fact]
        public void TheLocalInventoryGrowsByTwoRowsUnlessAnotherInventoryModIsLoaded()
        {
            var w = Host.Boot();
            // Height 6 is the plain 4 rows plus the two added rows.
            Assert.Equal((8, 6), (w.Player.GetInventory().m_width, w.Player.GetInventory().m_height));
            Assert.True(EquipSlots.Active);
            // The added rows are numbered right after the grid's rows 0–3.
            Assert.Equal((4, 5), (EquipSlots.Row, EquipSlots.QuiverRow));

            // Registering a plugin entry under that key makes it look loaded. The next local
            // player then keeps height 4, and `Active` turns false.
            Chainloader.PluginInfos["Azumatt.AzuExtendedPlayerInventory"] = new PluginInfo();
            Player other = Spawn();
            Assert.Equal(4, other.GetInventory().m_height);
            Assert.False(EquipSlots.Active);
        }

        [Fact]
        public void WornGearMovesIntoItsColumnAndGoesBackHomeWhenTakenOff()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            w.Give("Wood", 50);
            var helmet = w.Give("HelmetLeather");
            var cape = w.Give("CapeDeerHide");
            // The helmet's home cell, where it lay before being worn, is (0,0).
            Assert.Equal(At(0, 0), helmet.m_gridPos);

            w.Player.UseItem(inv, helmet, true);
            w.Player.UseItem(inv, cape, true);
            w.Step();
            // The column is fixed per kind of gear: helmet in column 0, cape in column 3.
            // Elsewhere the chest takes column 1 and the legs column 2.
            Assert.Equal(At(0, 4), helmet.m_gridPos);
            Assert.Equal(At(3, 4), cape.m_gridPos);

            // Home is free: the helmet goes back there.
            w.Player.UseItem(inv, helmet, true);
            w.Step();
            Assert.Equal(At(0, 0), helmet.m_gridPos);

            // The cape's home was taken meanwhile: it goes to a free cell; with none, it stays.
            Assert.Equal(At(1, 0), w.Give("ArmorLeatherLegs").m_gridPos);
            w.Player.UseItem(inv, cape, true);
            w.Step();
            // With (0,0) and (1,0) taken, the next free cell is (2,0).
            Assert.Equal(At(2, 0), cape.m_gridPos);

            w.Player.UseItem(inv, cape, true);
            w.Step();
            // 29 full stacks of stone, added to the wood, helmet and legs, make 32 items in rows
            // 0–3, which fills the grid.
            w.Give("Stone", 50 * 29);
            Assert.Equal(32, inv.GetAllItems().Count(i => i.m_gridPos.y < 4));
            w.Player.UseItem(inv, cape, true);
            w.Step();
            // With no free cell the cape stays worn in its slot, and the message says why.
            Assert.Equal(At(3, 4), cape.m_gridPos);
            Assert.Equal("No room in the inventory: Cape deer hide stays in its equipment slot.", w.Messages.m_log.Last());
        }

        [Fact]
        public void CapacityCountsOnlyTheGrid()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            w.Player.UseItem(inv, w.Give("HelmetLeather"), true);
            w.Step();
            // 30 full stacks plus one stack of 20 give 31 stacks in the grid; the worn helmet sits
            // in row 4 and is not counted.
            w.Give("Stone", 50 * 30 + 20);

            // The one free grid cell is (7,0); the empty cells of rows 4 and 5 are not offered.
            Assert.Equal(At(7, 0), inv.FindEmptySlot(false));
            Assert.True(inv.HaveEmptySlot());
            Assert.Equal(1, inv.GetEmptySlots());
            // 31 of 32 cells used gives 96.875 percent, so the added rows are not in the
            // denominator.
            Assert.Equal(31 * 100f / 32, inv.SlotsUsedPercentage());
            // 80 fits: 30 tops up the stack of 20 to 50, and 50 fills the free cell; 81 does not.
            Assert.True(inv.CanAddItem(w.Prefab("Stone"), 30 + 50));
            Assert.False(inv.CanAddItem(w.Prefab("Stone"), 30 + 51));

            w.Give("Stone", 30 + 50);
            // A full grid yields (-1,-1), even though rows 4 and 5 still have empty cells.
            Assert.Equal(At(-1, -1), inv.FindEmptySlot(true));
            Assert.False(inv.HaveEmptySlot());
            Assert.Equal(0, inv.GetEmptySlots());
            Assert.Equal(100f, inv.SlotsUsedPercentage());
            Assert.False(inv.CanAddItem(w.Prefab("Wood"), 1));
            Assert.False(inv.AddItem(w.Prefab("Wood"), 1));
            // No stone spilled into the equipment or quiver rows.
            Assert.All(inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_stone"), i => Assert.True(i.m_gridPos.y < 4));
        }

        [Fact]
        public void SavingWritesAPlainInventoryLoadingWearsTheGearAgainAndTheGraveHasThePlainSize()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            w.Give("Wood", 50);
            var helmet = w.Give("HelmetLeather");
            var chest = w.Give("ArmorLeatherChest");
            w.Player.UseItem(inv, helmet, true);
            w.Player.UseItem(inv, chest, true);
            w.Step();

            var pkg = new ZPackage();
            w.Player.Save(pkg);
            // Saving does not move the live helmet out of its row.
            Assert.Equal(At(0, 4), helmet.m_gridPos);

            // Read by a player without the rows, the save is a plain 8x4 inventory.
            var plain = new GameObject("Reader").AddComponent<Player>();
            plain.Load(new ZPackage(pkg.GetArray()));
            // The plain reader gets the worn items back in grid cells (0,0) and (1,0), and the
            // wood at (0,3).
            Assert.Equal(new[] { "Wood(0,3)", "HelmetLeather(0,0)", "ArmorLeatherChest(1,0)" },
                plain.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab.name}({i.m_gridPos.x},{i.m_gridPos.y})"));
            // The plain reader still wears the helmet.
            Assert.Equal("HelmetLeather", plain.m_helmetItem.m_dropPrefab.name);
            UnityEngine.Object.Destroy(plain.gameObject);

            // Loading into the local player puts the worn gear back in row 4, in its columns.
            w.Player.Load(new ZPackage(pkg.GetArray()));
            w.Step();
            Assert.Equal(At(0, 4), w.Player.m_helmetItem.m_gridPos);
            Assert.Equal(At(1, 4), w.Player.m_chestItem.m_gridPos);

            w.Player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1000f } });
            // `Single` requires exactly one tombstone. Its inventory is plain 8x4 and holds all 3
            // items, while the player's is left empty.
            var grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single().GetComponent<Container>().GetInventory();
            Assert.Equal((8, 4), (grave.m_width, grave.m_height));
            Assert.Equal(3, grave.NrOfItems());
            Assert.Equal(0, inv.NrOfItems());
        }

        [Fact]
        public void AHotbarKeyOfAnEmptyHomeCellUsesTheWornItem()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            var helmet = w.Give("HelmetLeather");
            w.Player.UseItem(inv, helmet, true);
            w.Step();
            // Wearing the helmet leaves its home cell empty.
            Assert.Null(inv.GetItemAt(0, 0));

            HotkeyBar bar = w.Hud.GetComponent<HotkeyBar>();
            // The first hotbar icon still shows the helmet, although it now sits at (0,4).
            Assert.Equal("HelmetLeather", bar.m_icons[0].name);
            Assert.Equal(At(0, 4), helmet.m_gridPos);

            // The key for the first hotbar slot acts on the worn helmet and takes it off.
            w.Player.UseHotbarItem(1);
            Assert.Null(w.Player.m_helmetItem);
        }

        [Fact]
        public void DragAndDropOnTheEquipmentRowEquipsAndOutOfItUnequipsOrSwaps()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            var leather = w.Give("ArmorLeatherChest");
            var bronze = w.Give("ArmorBronzeChest");
            var pick = w.Give("PickaxeAntler");
            w.Gui.Show(null);
            // Each pair of `OnLeftClick` calls below is one drag: the first picks the item up, the
            // second drops it.
            InventoryGrid grid = w.Gui.m_playerGrid;

            // Dropped on any cell of the row, the chest is put on and sits in its column.
            grid.OnLeftClick(leather.m_gridPos);
            // The drop is on column 5, yet the chest ends in column 1, the chest's column.
            grid.OnLeftClick(At(5, 4));
            w.Step();
            Assert.Same(leather, w.Player.m_chestItem);
            Assert.Equal(At(1, 4), leather.m_gridPos);

            // A tool is refused and stays on the cursor.
            grid.OnLeftClick(pick.m_gridPos);
            grid.OnLeftClick(At(2, 4));
            Assert.Equal("Weapons, shields and tools stay in the inventory, as usual.", w.Messages.m_log.Last());
            Assert.Same(pick, w.Gui.m_dragItem);
            // Clicking the tool's own cell puts it back from the cursor.
            grid.OnLeftClick(pick.m_gridPos);

            // Onto another chest: the two swap.
            grid.OnLeftClick(leather.m_gridPos);
            grid.OnLeftClick(bronze.m_gridPos);
            w.Step();
            Assert.Same(bronze, w.Player.m_chestItem);
            Assert.Equal(At(1, 4), bronze.m_gridPos);
            // The worn leather chest lands at (0,0), its cell before it was worn, not the cell the
            // bronze chest left.
            Assert.Equal(At(0, 0), leather.m_gridPos);

            // Into an empty cell: taken off, lying there.
            grid.OnLeftClick(bronze.m_gridPos);
            grid.OnLeftClick(At(6, 2));
            w.Step();
            Assert.Null(w.Player.m_chestItem);
            // Dropping a worn item on an empty grid cell takes it off and leaves it on that cell.
            Assert.Equal(At(6, 2), bronze.m_gridPos);
        }

        [Fact]
        public void DropsOnTheRowOfWhatCannotBeWornOrHasNoRoomAreRefused()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            w.Player.EquipItem(w.Give("Hammer"));
            w.Give("Wood", 50);
            GameObject chest = w.Place("piece_chest_wood", new Vector3(0f, 0f, 3f));
            var box = chest.GetComponent<Container>().GetInventory();
            box.AddItem(w.Prefab("HelmetLeather"), 1);
            w.Interact(chest);
            InventoryGrid grid = w.Gui.m_playerGrid;

            var wood = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            grid.OnLeftClick(wood.m_gridPos);
            // Wood dropped on the equipment row is refused with its own message.
            grid.OnLeftClick(At(0, 4));
            Assert.Equal("That cannot be worn.", w.Messages.m_log.Last());
            grid.OnLeftClick(wood.m_gridPos);

            // The hammer, the wood and 30 stone stacks fill all 32 grid cells.
            w.Give("Stone", 50 * 30);
            w.Gui.m_containerGrid.OnLeftClick(At(0, 0));
            // The helmet from the chest is refused although its cell in row 4 is empty: a full
            // grid blocks wearing it, it stays in the chest, and nothing is worn.
            grid.OnLeftClick(At(0, 4));
            Assert.Equal("$inventory_full", w.Messages.m_log.Last());
            Assert.Single(box.GetAllItems());
            Assert.Null(w.Player.m_helmetItem);
        }

        [Fact]
        public void TheInventoryScreenShowsTheRowsInTheSidePanel()
        {
            var w = Host.Boot();
            var helmet = w.Give("HelmetLeather");
            // `UseItem` is given no inventory here.
            w.Player.UseItem(null, helmet, true);
            w.Gui.Show(null);
            w.Step();

            InventoryGrid grid = w.Gui.m_playerGrid;
            Transform panel = w.Gui.m_player.Find("FG_EquipPanel");
            Assert.True(panel.gameObject.activeSelf);
            Assert.Equal("Equipment", panel.Find("title").GetComponent<TMP_Text>().text);
            // The grid root is only 4 rows tall, so rows 4 and 5 are drawn outside the grid.
            Assert.Equal(4 * grid.m_elementSpace, grid.m_gridRoot.rect.height);

            // Cell (0,4) holds the worn helmet; cell (2,4), the legs slot, is empty.
            InventoryElement worn = grid.GetElement(0, 4), legs = grid.GetElement(2, 4);
            Assert.Same(panel, worn.transform.parent);
            Assert.True(worn.m_icon.enabled);
            Assert.Equal("HelmetLeather", worn.m_icon.sprite.name);
            Assert.Same(panel, legs.transform.parent);
            Assert.Equal("Legs", legs.m_tooltip.m_topic);
            // The empty slot shows a tooltip naming the slot, and a faded hint icon of gear that
            // fits there.
            Assert.StartsWith("Drag an item here", legs.m_tooltip.m_text);
            var hint = legs.transform.Find("fg_slot_hint").GetComponent<UnityEngine.UI.Image>();
            Assert.True(hint.enabled);
            Assert.Equal("ArmorLeatherLegs", hint.sprite.name);
            // The hint is hidden where an item is worn.
            Assert.False(worn.transform.Find("fg_slot_hint").GetComponent<UnityEngine.UI.Image>().enabled);
        }

        [Fact]
        public void AnInventoryOfAnotherWidthGetsNoRows()
        {
            var w = Host.Boot();
            // The width is changed before the player becomes local, so the rows are never added.
            Player other = Spawn(p => p.GetInventory().m_width = 5);
            Assert.Equal(4, other.GetInventory().m_height);
            Assert.False(EquipSlots.Active);
        }
    }
}
