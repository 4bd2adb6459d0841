/*
 * Extends the local player's inventory by two rows, the first holding worn gear in fixed columns
 * by slot and the second the quiver, and keeps everything else out of them. Attach grows the
 * inventory once per player. Sync runs from the player's update and before the panel draws: it
 * moves each worn item into its slot column, records the grid cell the item came from as its home
 * in a weak table, and sends stray items back to their home or a free grid cell. Harmony prefixes
 * point the game's free-cell, stacking and capacity queries at the grid above the rows, offering
 * quiver cells first. Saving moves row items into the grid and puts them back afterwards, and
 * graves are trimmed when the rows are empty. Hotbar keys and icons treat gear as sitting in its
 * empty top-row home cell, and drag and drop onto or out of the row equips or unequips.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using FeelGood.Quiver;
using HarmonyLib;

namespace FeelGood.Gameplay;

/// <summary>Equipment slots and quiver row in the inventory bottom row, outside normal pickup.</summary>
public static class EquipSlots
{
    /// <summary>
    /// Values run 0 to 5 and double as column numbers in the equipment row; Desired and SlotOf must
    /// keep this same order.
    /// </summary>
    public enum Slot { Helmet, Chest, Legs, Shoulder, Utility, Trinket }

    /// <summary>
    /// Count is the number of slot columns and Cells is the only inventory width Attach accepts, so
    /// columns 6 and 7 of the equipment row hold no slot and Sync moves anything there back out.
    /// </summary>
    public const int Count  = 6;
    public const int Cells  = 8;   // width
    public const int Extra  = 2;   // rows appended below: equip, then quiver

    /// <summary>
    /// Set only by Attach, together with Owner and SlotsOn; they stay null and false while the rows
    /// are off.
    /// </summary>
    internal static Inventory Inv;
    internal static Player Owner;
    /// <summary>
    /// False when only the quiver row is wanted; the equipment row then has no slots and Sync
    /// empties it.
    /// </summary>
    internal static bool SlotsOn;

    /// <summary>
    /// With an 8x4 inventory grown to 8x6, GridRows and Row are both 4 and QuiverRow is 5; Row is
    /// the first extra row and also the count of grid rows above it.
    /// </summary>
    public static int GridRows => Inv.m_height - Extra;
    public static int Row      => Inv.m_height - Extra;
    public static int QuiverRow => Inv.m_height - 1;

    /// <summary>
    /// Weak keys, so a remembered home never keeps a dropped or destroyed item alive.
    /// </summary>
    static readonly ConditionalWeakTable<ItemDrop.ItemData, Home> Homes = new ConditionalWeakTable<ItemDrop.ItemData, Home>();

    class Home { public Vector2i Pos; }
    /// <summary>
    /// Items already reported as having no room, so the message shows once and only shows again
    /// after the item has found a cell.
    /// </summary>
    static readonly HashSet<ItemDrop.ItemData> Warned = new HashSet<ItemDrop.ItemData>();
    /// <summary>
    /// Scratch list shared by Sync and PlaceForSave, cleared before and after each use; neither
    /// calls the other while it holds items.
    /// </summary>
    static readonly List<ItemDrop.ItemData> Tmp = new List<ItemDrop.ItemData>();

    /// <summary>Mods that swap the player inventory. If one is loaded, our rows stay off.</summary>
    static readonly string[] Conflicting =
    {
        "Azumatt.AzuExtendedPlayerInventory",
        "randyknapp.mods.equipmentandquickslots",
        "aedenthorn.ExtendedPlayerInventory",
        "com.bruce.valheim.comfyquickslots",
        "Advize.ComfyQuickSlots",
    };

    /// <summary>
    /// Returns the first listed plugin id found in the loader's plugin table, or null.
    /// </summary>
    internal static string ConflictingMod()
    {
        foreach (var guid in Conflicting)
            if (Chainloader.PluginInfos.ContainsKey(guid)) return guid;
        return null;
    }

    internal static void Attach(Player p)
    {
        // Returning here also keeps a second call from adding Extra to the height again.
        if (p != null && Inv != null && ReferenceEquals(p.m_inventory, Inv)) return;   // same player, keep our enlarged inventory

        // State is reset before any check, so a failed check below leaves the rows off and drops
        // anything kept for a previous player.
        Inv = null; Owner = null; SlotsOn = false; Warned.Clear();
        QuiverStore.Reset();
        bool wantSlots  = Cfg.EquipSlots.Value;
        bool wantQuiver = Cfg.Quivers.Value;
        // && binds tighter than ||, so this returns when both features are off or when there is no
        // player.
        if (!wantSlots && !wantQuiver || p == null) return;

        string clash = ConflictingMod();
        if (clash != null)
        {
            // The flag is static and never cleared, so this warning is logged at most once for the
            // life of the process, although Attach runs again for each player.
            if (!_conflictLogged) FeelGoodPlugin.Log.LogWarning($"Equipment slots and quiver row are off: {clash} manages the player inventory.");
            _conflictLogged = true;
            return;
        }

        var inv = p.m_inventory;
        // Only an 8-wide inventory with 1 to 12 rows is taken; any other size is logged and the
        // rows stay off.
        if (inv == null || inv.m_width != Cells || inv.m_height < 1 || inv.m_height > 12)
        {
            FeelGoodPlugin.Log.LogWarning($"Equipment slots and quiver row are off: unexpected inventory size {inv?.m_width}x{inv?.m_height}.");
            return;
        }

        // For 8x4 the new rows are y=4 (equipment) and y=5 (quiver); the SetHeight patch below
        // keeps this margin when the game sets the height again.
        inv.m_height += Extra;
        Inv = inv; Owner = p; SlotsOn = wantSlots;
    }

    private static bool _conflictLogged;

    /// <summary>
    /// True only for the very instance Attach grew, and only while Owner still uses it; if the
    /// owner's inventory is replaced, every patch below turns off and lets the game run.
    /// </summary>
    internal static bool IsOurs(Inventory inv) => inv != null && Inv != null && ReferenceEquals(inv, Inv) && Active;

    // -------------------------------------------------------------- desired state
    public static bool Active => Inv != null && Owner != null && ReferenceEquals(Owner.m_inventory, Inv);

    /// <summary>
    /// Maps a slot column to what the humanoid wears there; null when nothing is worn or s is
    /// outside 0 to 5.
    /// </summary>
    public static ItemDrop.ItemData Desired(Humanoid p, int s) => s switch
    {
        0 => p.m_helmetItem,    1 => p.m_chestItem,     2 => p.m_legItem,
        3 => p.m_shoulderItem,  4 => p.m_utilityItem,   5 => p.m_trinketItem,
        _ => null,
    };

    /// <summary>
    /// A null item gives a null type through ?., which falls to the discard arm, so null items and
    /// non-gear items both give -1.
    /// </summary>
    public static int SlotOf(ItemDrop.ItemData item) => item?.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.Helmet    => (int)Slot.Helmet,
        ItemDrop.ItemData.ItemType.Chest     => (int)Slot.Chest,
        ItemDrop.ItemData.ItemType.Legs      => (int)Slot.Legs,
        ItemDrop.ItemData.ItemType.Shoulder  => (int)Slot.Shoulder,
        ItemDrop.ItemData.ItemType.Utility   => (int)Slot.Utility,
        ItemDrop.ItemData.ItemType.Trinket   => (int)Slot.Trinket,
        _ => -1,
    };

    /// <summary>Weapons, shields and tools belong in hands, not the equipment slots.</summary>
    public static bool IsHandItem(ItemDrop.ItemData item) => item?.m_shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
        or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Shield
        or ItemDrop.ItemData.ItemType.Tool or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => true,
        _ => false,
    };

    /// <summary>True when a stack sits in the equipment row.</summary>
    public static bool InRow(ItemDrop.ItemData item) => Active && item != null && item.m_gridPos.y == Row;

    /// <summary>
    /// Linear scan that returns the first item whose stored position matches, so at most one item
    /// per cell is expected.
    /// </summary>
    internal static ItemDrop.ItemData At(int x, int y)
    {
        foreach (var it in Inv.m_inventory)
            if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    /// <summary>Free cells in the upper grid, not counting our rows.</summary>
    internal static int FreeGridCells(Inventory inv)
    {
        // One cell is counted per item above the rows: 8 wide with 4 grid rows and 5 items there
        // gives 32 - 5 = 27.
        int rows = inv.m_height - Extra, used = 0;
        foreach (var it in inv.m_inventory) if (it.m_gridPos.y < rows) used++;
        return inv.m_width * rows - used;
    }

    /// <summary>First free cell in the upper grid, scanning from the top down or from the hotbar up.</summary>
    internal static Vector2i FindFree(Inventory inv, bool topFirst, HashSet<Vector2i> claimed = null)
    {
        // Top-first scans y = 0 to rows - 1, otherwise from the lowest grid row back up, each row
        // from left to right; with 4 grid rows and topFirst false the order is y = 3, 2, 1, 0.
        // Claimed cells count as taken, and (-1,-1) means no cell is free.
        int rows = inv.m_height - Extra, top = topFirst ? 0 : rows - 1;
        int dir = topFirst ? 1 : -1;
        for (int i = 0; i < rows; i++)
        {
            int y = top + dir * i;
            for (int x = 0; x < inv.m_width; x++)
            {
                var p = new Vector2i(x, y);
                if (inv.GetItemAt(x, y) == null && (claimed == null || !claimed.Contains(p))) return p;
            }
        }
        return new Vector2i(-1, -1);
    }

    internal static bool TopFirst(ItemDrop.ItemData item) => Inv != null && Inv.TopFirst(item);

    /// <summary>Where this item lived before it was put on, so taking it off can bring it back.</summary>
    internal static bool TryHome(ItemDrop.ItemData item, out Vector2i pos)
    {
        pos = new Vector2i(-1, -1);
        if (item != null && Homes.TryGetValue(item, out var h)) { pos = h.Pos; return true; }
        return false;
    }
    /// <summary>
    /// ConditionalWeakTable.Add throws when the key is already present, so the old entry is removed
    /// first.
    /// </summary>
    internal static void SetHome(ItemDrop.ItemData item, Vector2i pos) { Homes.Remove(item); Homes.Add(item, new Home { Pos = pos }); }

    /// <summary>
    /// A cell counts only if it lies in the grid above our rows, is empty and is not reserved in
    /// claimed.
    /// </summary>
    internal static bool FreeGridCell(Vector2i p, HashSet<Vector2i> claimed = null) =>
        p.x >= 0 && p.y >= 0 && p.x < Inv.m_width && p.y < GridRows && Inv.GetItemAt(p.x, p.y) == null && (claimed == null || !claimed.Contains(p));

    // -------------------------------------------------------------- maintenance

    public static void Sync()
    {
        if (!Active) return;

        var p = Owner;
        var inv = Inv.m_inventory;
        int row = Row;
        bool dirty = false;

        // Each pass puts every worn item in its slot column. A swap can push a worn item into
        // another worn item's old cell, and a later pass then picks it up. Four passes bound the
        // loop, it stops at the first pass that moves nothing, and it is skipped when only the
        // quiver row is on.
        for (int pass = 0; pass < 4 && SlotsOn; pass++)
        {
            bool moved = false;
            for (int s = 0; s < Count; s++)
            {
                var want = Desired(p, s);
                // Gear reported as worn but not held in this inventory is left alone.
                if (want != null && !inv.Contains(want)) want = null;
                if (want == null) continue;

                var here = At(s, row);
                if (ReferenceEquals(here, want)) continue;

                var from = want.m_gridPos;
                // Only a grid cell becomes a home, so gear arriving from the quiver row or from
                // another column of this row keeps its old home.
                if (from.y < row && from.y >= 0) SetHome(want, from);
                want.m_gridPos = new Vector2i(s, row);

                if (here != null)
                {
                    // The occupant goes to its own home when it is no longer worn, came from the
                    // grid and that home is free; otherwise it swaps into the cell the worn item
                    // left. Example: a worn helmet at (2,1) and a stray item at (0,4) with no
                    // home: the helmet's home becomes (2,1), it moves to (0,4), and the stray
                    // takes (2,1).
                    here.m_gridPos = !IsWorn(p, here) && from.y < row && TryHome(here, out var h) && FreeGridCell(h)
                        ? h : from;
                }
                Warned.Remove(want);
                moved = true;
            }
            if (!moved) break;
            dirty = true;
        }

        var held = InventoryGui.instance != null ? InventoryGui.instance.m_dragItem : null;

        Tmp.Clear();
        foreach (var it in inv)
        {
            // Strays are anything in the equipment row while slots are off, in columns 6 and 7, or
            // not worn in that column's slot, and anything below the quiver row or past the right
            // edge; the quiver row is left to QuiverStore.
            if (it.m_gridPos.y == row && (!SlotsOn || it.m_gridPos.x >= Count || Desired(p, it.m_gridPos.x) != it))
            {
                Tmp.Add(it);
                continue;
            }
            if (it.m_gridPos.y > QuiverRow || it.m_gridPos.x >= Inv.m_width) Tmp.Add(it);
        }
        // Cells that worn gear came from are reserved so strays don't fill them; the set is only
        // built when there are strays.
        var homes = Tmp.Count > 0 ? HomesOfWorn(p, row) : null;
        foreach (var it in Tmp)
        {
            // The item on the cursor is not moved during the drag.
            if (ReferenceEquals(it, held)) continue;

            // Choice order: the item's own free home, then a free cell outside the reserved homes,
            // then any free cell. An item with nowhere to go stays where it is.
            var spot = TryHome(it, out var h) && FreeGridCell(h) ? h : FindFree(Inv, TopFirst(it), homes);
            if (spot.x < 0) spot = FindFree(Inv, TopFirst(it));
            if (spot.x < 0)
            {
                // Warned.Add returns false for an item already reported, so the message shows
                // once, and only the local player gets it.
                if (Warned.Add(it) && ReferenceEquals(p, Player.m_localPlayer))
                    p.Message(MessageHud.MessageType.Center, Lang.T("fg_equip_full", Localization.instance.Localize(it.m_shared.m_name)));
                continue;
            }
            it.m_gridPos = spot;
            Warned.Remove(it);
            dirty = true;
        }
        Tmp.Clear();

        // Needs worn slots, so it waits until those are placed.
        if (QuiverStore.Sync(p, Inv)) dirty = true;

        // Changed is raised only when some position actually moved, since Sync runs on every
        // update.
        if (dirty) Inv.Changed(false, false);
    }

    static bool IsWorn(Humanoid p, ItemDrop.ItemData item)
    {
        for (int s = 0; s < Count; s++) if (Desired(p, s) == item) return true;
        return false;
    }

    /// <summary>Grid cells that worn gear came from, so they stay free for it.</summary>
    static HashSet<Vector2i> HomesOfWorn(Humanoid p, int row)
    {
        var set = new HashSet<Vector2i>();
        for (int s = 0; s < Count; s++)
        {
            var it = Desired(p, s);
            // Only gear that already sits in the row counts; worn gear still in the grid has no
            // reserved home yet.
            if (it != null && it.m_gridPos.y == row && TryHome(it, out var h)) set.Add(h);
        }
        return set;
    }

    /// <summary>The item that number key <paramref name="x"/> would use, while our row owns that slot.</summary>
    internal static ItemDrop.ItemData HotbarGhost(int x)
    {
        // Applies only when the top-row cell x is empty; an item that really sits in that cell
        // takes precedence.
        if (!Active || x < 0 || x >= Inv.m_width || Inv.GetItemAt(x, 0) != null) return null;
        int row = Row;
        foreach (var it in Inv.m_inventory)
            if (it.m_gridPos.y == row && TryHome(it, out var h) && h.y == 0 && h.x == x) return it;
        return null;
    }

    /// <summary>Moves everything in our rows into the grid for saving, home cells first, and returns the old positions.</summary>
    internal static List<KeyValuePair<ItemDrop.ItemData, Vector2i>> PlaceForSave()
    {
        // Null tells RestoreAfterSave there is nothing to undo.
        if (!Active) return null;

        int row = Row;
        var moved = new List<KeyValuePair<ItemDrop.ItemData, Vector2i>>();
        var taken = new HashSet<Vector2i>();

        Tmp.Clear();
        // Both our rows are taken (y >= Row), so quiver stacks move into the grid too.
        foreach (var it in Inv.m_inventory) if (it.m_gridPos.y >= row) Tmp.Add(it);
        // All homes are reserved first, so an item placed by the free-cell search can't take a
        // cell that another row item will return to.
        foreach (var it in Tmp) if (TryHome(it, out var h)) taken.Add(h);

        var back = new HashSet<ItemDrop.ItemData>();
        foreach (var it in Tmp)
        {
            // FreeGridCell sees items already moved in this loop, so when two items share a home
            // only the first one listed gets it.
            if (TryHome(it, out var h) && FreeGridCell(h))
            {
                back.Add(it);
                moved.Add(new KeyValuePair<ItemDrop.ItemData, Vector2i>(it, it.m_gridPos));
                it.m_gridPos = h;
            }
        }
        foreach (var it in Tmp)
        {
            if (back.Contains(it)) continue;
            // Otherwise a free unreserved cell, then any free cell; with the grid full the item
            // stays in its row and is left out of the returned list.
            var spot = FindFree(Inv, TopFirst(it), taken);
            if (spot.x < 0) spot = FindFree(Inv, TopFirst(it));
            if (spot.x < 0) continue;
            // Marked taken so the next item's first search passes over it.
            taken.Add(spot);
            moved.Add(new KeyValuePair<ItemDrop.ItemData, Vector2i>(it, it.m_gridPos));
            it.m_gridPos = spot;
        }
        Tmp.Clear();
        return moved;
    }

    internal static void RestoreAfterSave(List<KeyValuePair<ItemDrop.ItemData, Vector2i>> moved)
    {
        if (moved == null) return;
        foreach (var kv in moved)
        {
            // An item moved up from the equipment row takes its save cell as its new home, so
            // unequipping later returns it there; quiver items (old y = QuiverRow) keep their
            // homes.
            if (kv.Key.m_gridPos.y < kv.Value.y && kv.Value.y == Row) SetHome(kv.Key, kv.Key.m_gridPos);
            kv.Key.m_gridPos = kv.Value;
        }
    }

    // -------------------------------------------------------------- drag and drop, called from the panel patch

    /// <summary>Equips an item dropped on the equipment row. True when the drop was handled.</summary>
    internal static bool DropOnRow(InventoryGui gui, Player p, ItemDrop.ItemData drag, Inventory from, Vector2i pos)
    {
        // Counted as handled with no move, since Sync decides the columns anyway.
        if (ReferenceEquals(from, Inv) && drag.m_gridPos.y == Row) return true;   // reordering our own cells
        // A refusal here, for columns 6 and 7 or with slots off, still swallows the click in the
        // caller, so the item stays on the cursor.
        if (!SlotsOn || pos.x >= Count) return false;

        if (!drag.IsEquipable() || SlotOf(drag) < 0)
        {
            // Weapons, shields and tools get the hands message, any other item the no-slot
            // message.
            p.Message(MessageHud.MessageType.Center, Lang.T(IsHandItem(drag) ? "fg_equip_hands" : "fg_equip_noslot"));
            return false;
        }
        if (!ReferenceEquals(from, Inv))
        {
            if (drag.m_shared.m_questItem) return false;
            // The item must first come into the grid, and HaveEmptySlot is patched to count only
            // grid cells.
            if (!Inv.HaveEmptySlot()) { p.Message(MessageHud.MessageType.Center, "$inventory_full"); return false; }
            Inv.MoveItemToThis(from, drag);
            // The move can leave the item behind, so the equip only goes ahead once the item is in
            // this inventory.
            if (!Inv.ContainsItem(drag)) return false;
        }
        // Equips through the game's own use path; once the item is worn, Sync puts it in its slot
        // column, whichever column it was dropped on.
        if (!p.IsItemEquiped(drag)) p.UseItem(Inv, drag, true);
        return true;
    }

    /// <summary>Takes a piece of gear off into an empty cell, or swaps it for a fitting item lying there.</summary>
    internal static bool DragOutOfRow(Player p, ItemDrop.ItemData drag, Vector2i pos)
    {
        var here = Inv.GetItemAt(pos.x, pos.y);
        bool worn = IsWorn(p, drag);

        if (here == null)
        {
            if (worn)
            {
                // Gear is not taken off during an attack, and refusing keeps it on the cursor.
                if (p.InAttack()) return false;
                p.RemoveEquipAction(drag);
                p.UnequipItem(drag, true);
            }
            // The drop cell is recorded as home as well, matching where the item now lies.
            SetHome(drag, pos);
            drag.m_gridPos = pos;
            Inv.Changed(false, false);
            return true;
        }

        // An item in the row sits in the column of its slot, so its x is the slot index.
        int s = drag.m_gridPos.x;
        // A swap happens only when the dragged gear is worn and the target fits the same slot.
        // Example: a worn helmet A dragged onto helmet B at (3,1): B gets home (3,1) and is used.
        // Once the game wears B in A's place, Sync moves B to (0,Row) and sends A to its own home
        // if free, else to (3,1).
        if (worn && here.IsEquipable() && SlotOf(here) == s)
        {
            SetHome(here, here.m_gridPos);
            p.UseItem(Inv, here, true);
            return true;
        }
        // Anything else is refused and the item stays on the cursor.
        return false;
    }

}

[HarmonyPatch(typeof(Player), "SetLocalPlayer")]
internal static class EquipSlots_Attach
{
    /// <summary>
    /// Runs each time a local player is set; Attach leaves an inventory it already grew alone.
    /// </summary>
    static void Postfix(Player __instance) => EquipSlots.Attach(__instance);
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class EquipSlots_Update
{
    /// <summary>
    /// Only the attached player's updates touch the rows.
    /// </summary>
    static void Postfix(Player __instance) { if (__instance == EquipSlots.Owner) EquipSlots.Sync(); }
}

/// <summary>Two rows: worn gear on top, the quiver under it.</summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.SetHeight))]
internal static class EquipSlots_SetHeight
{
    static void Prefix(Inventory __instance, ref int height)
    {
        // Without this, a height set by the game would drop our two rows; the margin is added on
        // every call.
        if (EquipSlots.IsOurs(__instance)) height += EquipSlots.Extra;
    }
}

/// <summary>Keeps the game's own placement out of the equipment row.</summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
internal static class EquipSlots_FindEmptySlot
{
    static bool Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
    {
        // Other inventories, and ours while inactive, use the game's own search.
        if (!EquipSlots.IsOurs(__instance)) return true;
        // An empty quiver slot, if there is one, comes first.
        var inQuiver = Quiver_Slots.Empty(__instance);
        // Never the equipment row; (-1,-1) from FindFree means the grid is full.
        __result = inQuiver.x >= 0 ? inQuiver : EquipSlots.FindFree(__instance, topFirst);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
internal static class EquipSlots_FindFreeStackItem
{
    static bool Prefix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
    {
        if (!EquipSlots.IsOurs(__instance)) return true;
        // Row is also the number of grid rows, so the scan below skips both our rows.
        int rows = EquipSlots.Row;
        // Arrows fill quiver slots before the pack
        __result = Quiver_Slots.Stack(__instance, name, quality, worldLevel);
        if (__result != null) return false;
        // Returns the first partial grid stack with the same name, quality and world level, or
        // null; the game's own search never runs.
        foreach (var it in __instance.m_inventory)
            if (it.m_gridPos.y < rows && it.m_shared.m_name == name && it.m_quality == quality &&
                it.m_stack < it.m_shared.m_maxStackSize && it.m_worldLevel == worldLevel) { __result = it; break; }
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackSpace))]
internal static class EquipSlots_FindFreeStackSpace
{
    static bool Prefix(Inventory __instance, string name, float worldLevel, ref int __result)
    {
        if (!EquipSlots.IsOurs(__instance)) return true;
        // Adds the room left in every partial grid stack of that name and world level: stacks of
        // 40 and 95 with a maximum of 100 give 60 + 5 = 65.
        int rows = EquipSlots.Row, space = 0;
        foreach (var it in __instance.m_inventory)
            if (it.m_gridPos.y < rows && it.m_shared.m_name == name &&
                it.m_stack < it.m_shared.m_maxStackSize && it.m_worldLevel == worldLevel)
                space += it.m_shared.m_maxStackSize - it.m_stack;
        __result = space;
        return false;
    }
}

/// <remarks>Counts free stack space and free cells in the grid, plus the quiver when pickup into it is on.</remarks>
[HarmonyPatch(typeof(Inventory), "CanAddItem", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class EquipSlots_CanAddItem
{
    static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
    {
        if (!EquipSlots.IsOurs(__instance)) return true;
        // A stack of 0 or less means the whole item.
        if (stack <= 0) stack = item.m_stack;
        // FindFreeStackSpace here goes through the patch above. Example with a maximum of 50 and a
        // stack of 120: 20 free in stacks plus 2 free cells times 50 gives 120, which is enough.
        __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                 + EquipSlots.FreeGridCells(__instance) * item.m_shared.m_maxStackSize
                 // Arrows go into the quiver
                 + (Cfg.QuiverPickup.Value ? QuiverStore.Space(__instance, item) : 0)
                 >= stack;
        return false;
    }
}

/// <remarks>Only free cells in the grid count, not our rows.</remarks>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
internal static class EquipSlots_HaveEmptySlot
{
    static bool Prefix(Inventory __instance, ref bool __result)
    {
        if (!EquipSlots.IsOurs(__instance)) return true;
        // Both our rows are left out, so the game sees the inventory as full once the grid is.
        __result = EquipSlots.FreeGridCells(__instance) > 0;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
internal static class EquipSlots_GetEmptySlots
{
    static bool Prefix(Inventory __instance, ref int __result)
    {
        if (!EquipSlots.IsOurs(__instance)) return true;
        __result = EquipSlots.FreeGridCells(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.SlotsUsedPercentage))]
internal static class EquipSlots_SlotsUsed
{
    static bool Prefix(Inventory __instance, ref float __result)
    {
        if (!EquipSlots.IsOurs(__instance)) return true;
        // Only grid cells count: an 8x4 grid with 8 free cells gives 24 * 100 / 32 = 75. With no
        // grid rows it reports 100.
        int cells = __instance.m_width * EquipSlots.Row;
        __result = cells <= 0 ? 100f : (cells - EquipSlots.FreeGridCells(__instance)) * 100f / cells;
        return false;
    }
}

/// <remarks>
/// Gravestones take the size of the inventory they were given. If nothing ended up in our extra rows,
/// the grave is trimmed back to the size the player had.
/// </remarks>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
internal static class EquipSlots_Grave
{
    static void Prefix(Inventory original, out bool __state)
    {
        // Sync first so the grave receives settled gear; the flag carries over to the postfix.
        __state = EquipSlots.IsOurs(original);
        if (__state) EquipSlots.Sync();
    }
    static void Postfix(Inventory __instance, Inventory original, bool __state)
    {
        if (!__state) return;
        // original still has our rows, so subtracting Extra gives the player's own height; any
        // grave item at or below that row keeps the larger size.
        int base_ = original.m_height - EquipSlots.Extra;
        foreach (var it in __instance.m_inventory) if (it.m_gridPos.y >= base_) return;
        __instance.m_height = base_;
    }
}

/// <remarks>Moves our rows into the grid and spills packed quivers before saving, and undoes both afterwards.</remarks>
[HarmonyPatch(typeof(Player), nameof(Player.Save), new System.Type[] { typeof(ZPackage) })]
internal static class EquipSlots_Save
{
    static void Prefix(Player __instance, out State __state)
    {
        __state = new State();
        // Sync and row placement only run for the attached player; the quiver steps run for any
        // player being saved.
        bool ours = __instance == EquipSlots.Owner && EquipSlots.Active;
        if (ours) EquipSlots.Sync();
        // MarkLive runs before the rows move and SpillPacked after; the finalizer undoes them in
        // reverse order.
        __state.Spill = QuiverStore.MarkLive(__instance);
        if (ours) __state.Moved = EquipSlots.PlaceForSave();
        QuiverStore.SpillPacked(__instance, __state.Spill);
    }
    // Finalizer, not Postfix: the save must not be left half spilled if it throws.
    static void Finalizer(State __state)
    {
        if (__state == null) return;
        QuiverStore.Restore(__state.Spill);
        EquipSlots.RestoreAfterSave(__state.Moved);
    }
    internal sealed class State
    {
        public List<KeyValuePair<ItemDrop.ItemData, Vector2i>> Moved;
        public QuiverStore.Spill Spill;
    }
}

/// <remarks>
/// Runs before the player's inventory items are equipped again, the counterpart of EquipSlots_Save.
/// </remarks>
[HarmonyPatch(typeof(Player), nameof(Player.EquipInventoryItems))]
internal static class EquipSlots_Gather
{
    static void Prefix(Player __instance)
    {
        // Caught and logged, so the game's equip step still runs.
        try { QuiverStore.Gather(__instance); }
        catch (System.Exception e) { FeelGoodPlugin.Log.LogError($"Could not put the arrows back into their quivers: {e}"); }
    }
}

/// <remarks>Hotbar keys count from 1; worn gear whose home is an empty hotbar cell is used from our row.</remarks>
[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
internal static class EquipSlots_UseHotbar
{
    static bool Prefix(Player __instance, int index)
    {
        if (__instance != EquipSlots.Owner || !EquipSlots.Active) return true;
        // Keys count from 1 and columns from 0, so key 3 looks at column 2.
        var its = EquipSlots.HotbarGhost(index - 1);
        if (its == null) return true;
        // Used directly, since the game's lookup would find the top-row cell empty.
        __instance.UseItem(null, its, false);
        return false;
    }
}

/// <remarks>The hotbar looks at the top row, which our gear no longer occupies, so it is shown in its home cell while the icons update.</remarks>
[HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
internal static class EquipSlots_HotbarIcons
{
    static void Prefix(Player player, out List<KeyValuePair<ItemDrop.ItemData, Vector2i>> __state)
    {
        __state = null;
        // Any other player, or rows off, leaves the icons as the game sees them.
        if (player == null || player != EquipSlots.Owner || !EquipSlots.Active) return;
        for (int i = 0; i < EquipSlots.Inv.m_width; i++)
        {
            var it = EquipSlots.HotbarGhost(i);
            if (it == null) continue;
            (__state ?? (__state = new List<KeyValuePair<ItemDrop.ItemData, Vector2i>>()))
                .Add(new KeyValuePair<ItemDrop.ItemData, Vector2i>(it, it.m_gridPos));
            it.m_gridPos = new Vector2i(i, 0);
        }
    }
    /// <summary>
    /// Finalizer, so the positions are restored even if the icon update throws.
    /// </summary>
    static void Finalizer(List<KeyValuePair<ItemDrop.ItemData, Vector2i>> __state)
    {
        if (__state == null) return;
        foreach (var kv in __state) kv.Key.m_gridPos = kv.Value;
    }
}

/// <remarks>Prefix, so the inventory panel sees a finished layout.</remarks>
[HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
internal static class EquipSlots_GuiSync
{
    static void Prefix(Player player) { if (player == EquipSlots.Owner) EquipSlots.Sync(); }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
internal static class EquipSlots_Drop
{
    static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
    {
        // Only drops on the player's grid while something is being dragged; anything else goes to
        // the game.
        if (!EquipSlots.Active || grid != __instance.m_playerGrid || !__instance.m_dragGo) return true;
        var p = Player.m_localPlayer;
        if (p == null || p != EquipSlots.Owner || p.IsTeleporting()) return true;
        var drag = __instance.m_dragItem;
        var from = __instance.m_dragInventory;
        // A drag whose item is no longer in its source inventory is left to the game.
        if (drag == null || from == null || !from.ContainsItem(drag)) return true;

        int row = EquipSlots.Row;
        int quiverRow = EquipSlots.QuiverRow;

        // Onto the quiver row.
        if (pos.y == quiverRow)
        {
            // A null reason means the drop is allowed and the game handles it; otherwise the
            // reason is shown and the drop is swallowed.
            var why = QuiverPanelRules.WhyNot(p, drag, pos);
            if (why == null) return true;
            p.Message(MessageHud.MessageType.Center, Lang.T(why));
            return false;
        }

        // Out of the quiver without taking it apart.
        if (from == EquipSlots.Inv && drag.m_gridPos.y == quiverRow && pos.y < row)
        {
            var occ = EquipSlots.Inv.GetItemAt(pos.x, pos.y);
            // Allowed into an empty cell, onto an item with the same name, or onto an item
            // QuiverStore.Fits accepts; any other target is refused and the item stays held.
            if (occ == null || occ.m_shared.m_name == drag.m_shared.m_name || QuiverStore.Fits(occ)) return true;
            return false;
        }

        bool done;
        if (pos.y == row)
            done = EquipSlots.DropOnRow(__instance, p, drag, from, pos);
        else if (from == EquipSlots.Inv && drag.m_gridPos.y == row)
            done = EquipSlots.DragOutOfRow(p, drag, pos);
        else
            return true;

        // Handled drops play the move effect, clear the cursor, refresh crafting and resync. Every
        // case that reaches here returns false, so a refused drop keeps the item on the cursor.
        if (done)
        {
            __instance.m_moveItemEffects.Create(__instance.transform.position, UnityEngine.Quaternion.identity);
            __instance.SetupDragItem(null, null, 1);
            __instance.UpdateCraftingPanel(false);
            EquipSlots.Sync();
        }
        return false;
    }
}
