/*
 * Drives the local player through a scripted equip sequence and checks where each item ends up. It
 * empties the inventory and gives a fixed set of weapons, clothes and materials. It records the
 * grid cells of the four hand items, then equips, toggles by hotbar, holsters and swaps. After
 * each step it checks that worn gear sits in the equipment row at the column EquipSlots.SlotOf
 * gives, while hand items keep their recorded cells. Each action is followed by EqWait and a short
 * delay before checking, and the follow-up equipment tests then run one after another, each
 * wrapped in Safe.
 */
using System.Collections;
using System.Linq;
using FeelGood.Gameplay;
using UnityEngine;

namespace FeelGood.Dev
{
  /// <summary>
  /// Equipment slots: clothes and armour live in the equipment row, weapons do not.
  /// </summary>
  public partial class SelfTest
  {
    /// <summary>
    /// Clothes and armour leave the grid for their own slot; a weapon only goes to hand and then
    /// both go back to where they sit.
    /// </summary>
    private IEnumerator EquipTest()
    {
      Player p = Player.m_localPlayer;
      Inventory inv = p.GetInventory();

      // Eight wide by six high is the four grid rows plus the equipment and quiver rows; with
      // slots inactive nothing else in this test can hold, so it stops here.
      Check(EquipSlots.Active && inv.GetWidth() == EquipSlots.Cells && inv.GetHeight() == 6, $"equip: slots active, player inventory {inv.GetWidth()}x{inv.GetHeight()} " + "(4 grid rows + equipment row + quiver row)");
      if (!EquipSlots.Active) yield break;

      // Starting unequipped and empty means every later count, weight and position check compares
      // against only the items given below.
      p.UnequipAllItems();
      inv.RemoveAll();

      yield return null;
      string trinket = TrinketPrefab();
      Note("trinket prefab: " + trinket);
      var sword = Give(inv, "SwordBronze");
      var shield = Give(inv, "ShieldWood");
      var bow = Give(inv, "Bow");
      var torch = Give(inv, "Torch");
      var helmet = Give(inv, "HelmetLeather");
      var chest = Give(inv, "ArmorLeatherChest");
      var legs = Give(inv, "ArmorLeatherLegs");
      var cape = Give(inv, "CapeDeerHide");
      var belt = Give(inv, "BeltStrength");
      // With no trinket prefab this is null, and the Where filter below drops it, so wear.Count
      // and the row checks count only real items.
      var trink = trinket != null ? Give(inv, trinket) : null;
      inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50);
      inv.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 30);
      yield return null;

      // Hotbar 1 is cell (0,0), as the sword check shows, so (4,0) is hotbar 5; later checks rely
      // on this cell emptying when the helmet is worn and refilling when it comes off.
      helmet.m_gridPos = new Vector2i(4, 0);
      var wear = new[] { helmet, chest, legs, cape, belt, trink }.Where(i => i != null).ToList();
      ItemDrop.ItemData[] wield = { sword, shield, bow, torch };
      // Snapshot of the hand items' cells taken before anything is equipped; every later hand
      // check compares against this and not against fixed coordinates.
      var handPos = wield.ToDictionary(h => h, h => h.m_gridPos);

      // Baselines for the nothing-lost and only-wear-leaves-the-grid checks after equipping.
      int items = inv.NrOfItems();
      float weight = inv.GetTotalWeight();
      int grid = GridCount(inv);
      Note($"before: {items} items, {grid} in the grid, {RowCount(inv)} in the row, free {inv.GetEmptySlots()}, " + $"weight {weight:0.0}; sword at {Pos(sword)}");
      Check(sword != null && sword.m_gridPos.x == 0 && sword.m_gridPos.y == 0 && RowCount(inv) == 0, "equip: new items land in the grid only (sword in hotbar 1, row empty)");

      // Wear goes through the inventory path; the sword is taken through hotbar 1, since it sits
      // at (0,0), and the shield directly.
      foreach (var w in wear) p.UseItem(inv, w, fromInventoryGui: true);
      p.UseHotbarItem(1);
      p.UseItem(inv, shield, fromInventoryGui: true);
      yield return EqWait(() => p.IsItemEquiped(sword) && p.IsItemEquiped(shield), 5f);
      yield return new WaitForSeconds(0.4f);

      // Each worn item must be in the equipment row at the column SlotOf gives for it, so two
      // pieces can never share a cell.
      bool placed = wear.All(w => w.m_gridPos.y == EquipSlots.Row && w.m_gridPos.x == EquipSlots.SlotOf(w));
      Note("worn: " + string.Join(", ", wear.Concat(new[] { sword, shield }).Select(w => Name(w) + Pos(w) + (w.m_equipped ? "" : " NOT EQUIPPED"))));
      Check(placed, $"equip: all {wear.Count} worn clothes and armour sit in their own equipment cell");
      Check(p.IsItemEquiped(sword) && p.IsItemEquiped(shield) && sword.m_gridPos == handPos[sword] && shield.m_gridPos == handPos[shield], "equip (1.1): sword and shield are held but stay in their grid cells like vanilla " + $"{Pos(sword)} {Pos(shield)}");
      // The grid must lose exactly wear.Count items, and free slots must equal the 32 grid cells
      // (8 by 4) minus what is still in the grid, so row cells never count as free grid space.
      Check(GridCount(inv) == grid - wear.Count && inv.GetEmptySlots() == 32 - GridCount(inv), $"equip: only worn clothes leave the grid (grid {grid} -> {GridCount(inv)}, free slots {inv.GetEmptySlots()} " + "of 32)");
      Check(inv.NrOfItems() == items && Mathf.Abs(inv.GetTotalWeight() - weight) < 0.01f, $"equip: nothing lost, weight still counts ({inv.NrOfItems()}/{items} items, {inv.GetTotalWeight():0.0} kg)");
      Check(inv.GetItemAt(4, 0) == null && EquipSlots.HotbarGhost(4) == helmet, "equip: hotbar 5 is free in the grid, the worn helmet still shows there (ghost)");

      // Hotbar 1 acts as a toggle: first it holsters the sword, then it draws it, and the sword's
      // cell must stay (0,0) both times.
      p.UseHotbarItem(1);
      yield return EqWait(() => !sword.m_equipped, 5f);
      yield return new WaitForSeconds(0.2f);
      Check(!sword.m_equipped && sword.m_gridPos == new Vector2i(0, 0) && p.IsItemEquiped(shield), $"equip: hotbar 1 again puts the sword away, it never left its cell {Pos(sword)}, shield stays");
      p.UseHotbarItem(1);
      yield return EqWait(() => p.IsItemEquiped(sword), 5f);
      yield return new WaitForSeconds(0.2f);
      Check(sword.m_gridPos == new Vector2i(0, 0) && p.IsItemEquiped(sword), $"equip: and hotbar 1 takes it again, still in hotbar 1 {Pos(sword)}");

      // Hotbar 5 still reaches the worn helmet through its ghost, even though grid cell (4,0) is
      // empty.
      p.UseHotbarItem(5);
      yield return EqWait(() => !helmet.m_equipped, 5f);
      yield return new WaitForSeconds(0.2f);
      Check(!helmet.m_equipped && helmet.m_gridPos == new Vector2i(4, 0), $"equip: hotbar 5 takes the helmet off, back to its cell {Pos(helmet)}");
      p.UseHotbarItem(5);
      yield return EqWait(() => helmet.m_equipped, 5f);
      yield return new WaitForSeconds(0.2f);
      // Putting the helmet on again sends it to column 0 of the equipment row, not back to (4,0).
      Check(helmet.m_gridPos == new Vector2i(0, EquipSlots.Row), $"equip: and hotbar 5 puts it on again into the head cell {Pos(helmet)}");

      p.HideHandItems(false, true);
      yield return EqWait(() => false, 0.3f);
      // With weapons holstered, the row must hold exactly the worn items, so no hand item was
      // moved into it.
      Check(!sword.m_equipped && sword.m_gridPos == handPos[sword] && shield.m_gridPos == handPos[shield] && RowCount(inv) == wear.Count, "equip: holstered weapons stay in their grid cells (nothing in the equipment row but clothes)");
      p.ShowHandItems(false, true);
      yield return EqWait(() => p.IsItemEquiped(sword) && p.IsItemEquiped(shield), 5f);
      yield return new WaitForSeconds(0.3f);
      Check(p.IsItemEquiped(sword) && p.IsItemEquiped(shield), "equip: drawn again");
      // The bow goes in both hands; the sword and shield must still keep their snapshot cells.
      p.UseItem(inv, bow, fromInventoryGui: true);
      yield return EqWait(() => p.IsItemEquiped(bow), 5f);
      yield return new WaitForSeconds(0.7f);
      Check(p.IsItemEquiped(bow) && bow.m_gridPos == handPos[bow] && sword.m_gridPos == handPos[sword] && shield.m_gridPos == handPos[shield], $"equip: the bow in both hands stays in its cell {Pos(bow)}, sword and shield too");

      p.UseItem(inv, torch, fromInventoryGui: true);
      yield return EqWait(() => p.IsItemEquiped(torch), 5f);
      yield return new WaitForSeconds(0.5f);
      Check(p.IsItemEquiped(torch) && torch.m_gridPos == handPos[torch], $"equip: the torch is held and stays in its cell {Pos(torch)}");

      p.UseHotbarItem(1);
      yield return EqWait(() => !p.IsItemEquiped(sword), 5f);
      p.UseItem(inv, shield, fromInventoryGui: true);
      yield return EqWait(() => p.IsItemEquiped(shield), 5f);
      yield return new WaitForSeconds(0.5f);
      // Every hand item is compared with the snapshot taken before equipping.
      Check(wield.All(w => w.m_gridPos == handPos[w]) && p.IsItemEquiped(sword) && p.IsItemEquiped(shield), "equip: sword and shield again; no hand item ever moved");

      // These tests build on the state left here (sword, shield and gear equipped) and run
      // strictly in order.
      yield return StartCoroutine(Safe(EquipOldCellsTest(p, inv, sword, shield)));
      yield return StartCoroutine(Safe(EquipDragTest(p, inv, helmet)));
      // The drag test may leave a different item object on the head, so the one actually worn is
      // used when there is one.
      helmet = p.m_helmetItem ?? helmet;
      yield return StartCoroutine(Safe(EquipFullTest(p, inv, helmet)));
      yield return StartCoroutine(Safe(EquipSaveTest(p, inv)));
      yield return StartCoroutine(Safe(EquipRelogTest()));
      yield return StartCoroutine(Safe(EquipDeathTest()));
    }
  }
}
