/*
 * Runs in-game checks of the equipment row on a live player. Each test is a coroutine that changes
 * the world by filling the grid, saving, logging out and in, killing the player or editing known
 * materials. It then waits on real time or on a condition with a deadline, and reports through
 * Check and Note. The equipment row lies at EquipSlots.Row below the normal grid, and most checks
 * compare each cell there with what EquipSlots.Desired returns for that column. A relog or a death
 * replaces the player object, so tests read Player.m_localPlayer and its inventory again
 * afterwards. Clubs added to fill the grid are removed again, and changed settings or known
 * materials are put back before a test ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FeelGood.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Fills every free grid cell with clubs, up to 40. It then checks that a full grid refuses
        /// one more club, and that unequipping the helmet leaves it unworn in its equipment cell.
        /// Once a cell frees, the helmet must drop into the grid by itself, and wearing it again
        /// must return it to cell (0, Row). The helmet passed in must be worn at column 0 of the
        /// equipment row, as the first wait requires.
        /// </summary>
        private IEnumerator EquipFullTest(Player p, Inventory inv, ItemDrop.ItemData helmet)
        {
            int row = EquipSlots.Row;
            List<ItemDrop.ItemData> clubs = new List<ItemDrop.ItemData>();
            // The 40 cap keeps the loop finite if the free-slot count stops falling, and a null
            // from Give also ends it.
            while (inv.GetEmptySlots() > 0 && clubs.Count < 40)
            {
                ItemDrop.ItemData c = Give(inv, "Club");
                if (c == null) break;
                clubs.Add(c);
            }
            yield return null;
            int before = inv.NrOfItems();
            // The count is taken first so the check can prove nothing slipped in, and CanAddItem
            // is asked separately so the add path and the query must agree.
            bool refused = !inv.AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            yield return null;
            // 32 is the 8x4 grid, so the clubs fill exactly the normal cells. The last clause
            // fails if any cell of the equipment row holds an item other than the one Desired
            // names for that column, for example a club.
            Check(GridCount(inv) == 32 && refused && inv.NrOfItems() == before && !inv.CanAddItem(ObjectDB.instance.GetItemPrefab("Club"), 1)
                  && inv.GetAllItems().Where(i => i.m_gridPos.y == row).All(i => EquipSlots.Desired(p, i.m_gridPos.x) == i),
                $"full: 32 grid slots used ({clubs.Count} clubs added), one more is refused, nothing slips into the equipment row");
            // the helmet comes off while the main inventory is full
            p.UseItem(inv, helmet, true);
            yield return EqWait(() => !p.IsItemEquiped(helmet), 8f);
            // The condition never holds, so this only gives the mod 0.3 s in which it could move
            // the helmet; the check then proves it stayed at (0, Row).
            yield return EqWait(() => false, 0.3f);
            Check(!helmet.m_equipped && helmet.m_gridPos == new Vector2i(0, row) && inv.ContainsItem(helmet),
                "full: taking the helmet off with a full grid keeps it in its cell, unworn " + Pos(helmet));
            // as soon as a cell frees up it takes its place itself
            inv.RemoveItem(clubs[0]);
            // Read only for the message; the removed club still carries its last position.
            Vector2i freed = clubs[0].m_gridPos;
            // Nothing here moves the helmet: the wait passes only if the mod notices the freed
            // cell within 3 s and moves the unworn helmet into a row above Row.
            yield return EqWait(() => helmet.m_gridPos.y < row, 3f);
            Check(helmet.m_gridPos.y < row,
                $"full: as soon as a slot is free it moves into the grid {Pos(helmet)} (freed {freed})");
            // UseItem toggles, so this equips the helmet again, and it must go back to column 0 of
            // the equipment row rather than stay in the grid cell it took.
            p.UseItem(inv, helmet, true);
            yield return EqWait(() => p.IsItemEquiped(helmet), 8f);
            Check(p.IsItemEquiped(helmet) && helmet.m_gridPos == new Vector2i(0, row), "full: helmet on again");
            foreach (ItemDrop.ItemData c in clubs) inv.RemoveItem(c);
            yield return null;
        }

        /// <summary>
        /// What is in the file: the equipped item stays in its cell, and without the slots
        /// the file is vanilla 8x4 with every item in its normal spot.
        /// </summary>
        private IEnumerator EquipSaveTest(Player p, Inventory inv)
        {
            // Positions in the equipment row before saving; the first check proves Save does not
            // move them.
            int row = EquipSlots.Row;
            Dictionary<ItemDrop.ItemData, Vector2i> before = inv.GetAllItems()
                .Where(i => i.m_gridPos.y == row).ToDictionary(i => i, i => i.m_gridPos);
            int worn = inv.GetAllItems().Count(i => i.m_equipped);
            ZPackage pkg = new ZPackage();
            p.Save(pkg);
            Check(before.All(kv => kv.Key.m_gridPos == kv.Value), "save: after saving every worn item is still in its cell");
            // The saved bytes are read into a plain 8x4 inventory, as the game would read them
            // without the slots. Every item must then land in rows 0 to 3 and keep its worn flag.
            Inventory saved = ReadSavedInventory(pkg);
            Note($"save: file holds {saved.NrOfItems()} items, worn {saved.GetAllItems().Count(i => i.m_equipped)}, positions " +
                 string.Join(" ", saved.GetAllItems().Where(i => i.m_equipped).Select(i => Name(i) + Pos(i))));
            Check(saved.NrOfItems() == inv.NrOfItems()
                  && saved.GetAllItems().Count(i => i.m_equipped) == worn
                  && saved.GetAllItems().All(i => i.m_gridPos.y < 4),
                $"save: read like vanilla (8x4) the file has all {inv.NrOfItems()} items inside the normal grid, {worn} marked as worn");
            yield return null;
            List<ItemDrop.ItemData> clubs = new List<ItemDrop.ItemData>();
            while (inv.GetEmptySlots() > 0 && clubs.Count < 40) clubs.Add(Give(inv, "Club"));
            // When worn items are present as well, a full grid holds more items than its 32 cells.
            // This second save only checks the total; how many items sit at y 4 or more in the
            // file is logged.
            pkg = new ZPackage();
            p.Save(pkg);
            saved = ReadSavedInventory(pkg);
            int extra = saved.GetAllItems().Count(i => i.m_gridPos.y >= 4);
            Note($"save with a full grid: {extra} items stay in row 5 of the file (vanilla would drop them at the player's feet on login, nothing is deleted)");
            Check(saved.NrOfItems() == inv.NrOfItems(), $"save: full grid, still all {inv.NrOfItems()} items in the file");
            foreach (ItemDrop.ItemData c in clubs) inv.RemoveItem(c);
            yield return null;
        }

        private static Inventory ReadSavedInventory(ZPackage pkg)
        {
            // Reads from a copy of the bytes so the caller's package and its read position stay
            // untouched.
            ZPackage copy = new ZPackage(pkg.GetArray());
            // Skips, in order, an int, four floats, a string and a float written ahead of the
            // inventory; if that layout changes, this sequence must change too or Load starts at
            // the wrong place.
            copy.ReadInt(); copy.ReadSingle(); copy.ReadSingle(); copy.ReadSingle();
            copy.ReadSingle(); copy.ReadString(); copy.ReadSingle();
            // The probe has the vanilla size, so Load shows how the file reads without the extra
            // row.
            Inventory probe = new Inventory("probe", null, 8, 4);
            probe.Load(copy);
            return probe;
        }
        /// <summary>
        /// Logout and back in: what is in the file has to come back into the same cells, for
        /// every kind of slot and with or without the slots.
        /// </summary>
        private static List<Worn> WornNow(Player p)
        {
            // Records the prefab name and slot index for slots 0 to 5 that Desired fills, skipping
            // empty ones. Comparing two such lists tells whether the same things are worn in the
            // same slots across a relog, even though the item objects are new.
            List<Worn> list = new List<Worn>();
            for (int i = 0; i < EquipSlots.Count; i++)
            {
                ItemDrop.ItemData it = EquipSlots.Desired(p, i);
                if (it != null) list.Add(new Worn { Prefab = Name(it), Slot = i });
            }
            return list;
        }

        private IEnumerator EquipRelog()
        {
            // Logs out to the main menu, then waits up to 120 s for the local player to be gone
            // and the start screen to exist.
            Game.instance.Logout(true, true);
            float t0 = Time.realtimeSinceStartup;
            while ((Player.m_localPlayer != null || FejdStartup.instance == null) && Time.realtimeSinceStartup - t0 < 120f)
                yield return null;
            // The method only notes failure, so callers check Player.m_localPlayer themselves
            // afterwards.
            if (FejdStartup.instance == null) { Note("relog: main menu never came"); yield break; }
            yield return new WaitForSecondsRealtime(3f);
            FejdStartup f = FejdStartup.instance;
            // Reopens a fixed test profile and world from the legacy file source, hosts it locally
            // as the server, then loads the main scene.
            Game.SetProfile("feelgoodtester", global::FileHelpers.FileSource.Legacy);
            World w = new World("FeelGoodTest", "HQ7GnTiegh"); w.m_fileSource = global::FileHelpers.FileSource.Legacy;
            f.m_world = w; f.m_startingWorld = true;
            ZNet.SetServer(true, false, false, w.m_name, "", w); ZNet.ResetServerHost();
            f.TransitionToMainScene();
            t0 = Time.realtimeSinceStartup;
            // Waits up to 300 s for a player, the net scene and the end of the spawn teleport; on
            // timeout it falls through and the note says MISSING.
            while ((Player.m_localPlayer == null || ZNetScene.instance == null
                    || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup - t0 < 300f) yield return null;
            yield return new WaitForSecondsRealtime(4f);
            Note($"relog: back in {Time.realtimeSinceStartup - t0:0} s, player {(Player.m_localPlayer != null ? "spawned" : "MISSING")}");
        }

        /// <summary>
        /// Sorted name-and-stack strings make two inventories compare equal by content and stack
        /// size whatever cells hold what.
        /// </summary>
        private static List<string> Carried(Inventory inv) =>
            inv.GetAllItems().Select(i => Name(i) + " x" + i.m_stack).OrderBy(s => s).ToList();

        private IEnumerator EquipRelogTest()
        {
            Player p = Player.m_localPlayer;
            List<Worn> before = WornNow(p);
            int count = p.GetInventory().NrOfItems();
            Note("relog: worn before: " + string.Join(", ", before.Select(w => w.Prefab + "@" + w.Slot)));
            yield return StartCoroutine(EquipRelog());
            // The relog destroyed the old player, so the reference is taken again; the same is
            // done after every relog and after the death below.
            p = Player.m_localPlayer;
            if (p == null) { Check(false, "relog: player back"); yield break; }
            yield return EqWait(() => false, 0.5f);
            Inventory inv = p.GetInventory();
            List<Worn> after = WornNow(p);
            // An order-free match: the same count, and every earlier prefab found at the same slot
            // index.
            bool same = after.Count == before.Count && before.All(b => after.Any(a => a.Prefab == b.Prefab && a.Slot == b.Slot));
            // The equipment-row cell at each worn slot index must hold exactly the item Desired
            // reports. Active is also checked on its own below, because All is true for an empty
            // list.
            bool cells = after.All(w => EquipSlots.Active && EquipSlots.At(w.Slot, EquipSlots.Row) == EquipSlots.Desired(p, w.Slot));
            Check(EquipSlots.Active && same && cells && inv.NrOfItems() == count,
                $"relog: same {after.Count} items worn in the same cells, {inv.NrOfItems()}/{count} items");
            ItemDrop.ItemData sword = p.m_rightItem;
            // Expects a bronze sword held in the right hand and stored at hotbar cell (0, 0); the
            // toggle below runs only when this holds.
            bool heldSword = sword != null && Name(sword) == "SwordBronze" && sword.m_gridPos == new Vector2i(0, 0)
                             && inv.GetItemAt(0, 0) == sword;
            Check(heldSword, "relog: the sword is still held and lies in hotbar 1 " + Name(sword) + Pos(sword));
            // the toolbelt has to answer: hotbar 1 puts the sword away and takes it out again
            if (heldSword)
            {
                // Pressed twice, hotbar 1 must first unequip and then re-equip the sword without
                // moving it from (0, 0).
                p.UseHotbarItem(1);
                yield return EqWait(() => !p.IsItemEquiped(sword), 8f);
                bool away = !p.IsItemEquiped(sword);
                p.UseHotbarItem(1);
                yield return EqWait(() => p.IsItemEquiped(sword), 8f);
                Check(away && p.IsItemEquiped(sword) && sword.m_gridPos == new Vector2i(0, 0),
                      $"relog: the sword still answers to hotbar 1 (away {away}, back {p.IsItemEquiped(sword)}) {Pos(sword)}");
            }
            // logout and back in with the slots off - first with quivers on, then with everything
            // off (vanilla flow): the same items worn, nothing missing, the inventory like vanilla again
            List<string> carried = Carried(inv);
            // The quiver setting is kept to be put back; EquipSlots is always set back to true, on
            // the early exits as well.
            bool quivers = Cfg.Quivers.Value;
            Cfg.EquipSlots.Value = false; Cfg.Quivers.Value = true;
            yield return StartCoroutine(EquipRelog());
            p = Player.m_localPlayer;
            if (p == null) { Check(false, "relog off: player back"); Cfg.Quivers.Value = quivers; Cfg.EquipSlots.Value = true; yield break; }
            yield return EqWait(() => false, 0.5f);
            inv = p.GetInventory();
            List<Worn> offWorn = WornNow(p);
            Note($"relog without slots, quivers on: inventory {inv.GetWidth()}x{inv.GetHeight()}, worn {string.Join(", ", offWorn.Select(w => w.Prefab + "@" + Pos(EquipSlots.Desired(p, w.Slot))))}");
            // With quivers still on, only SlotsOn has to be off; Active being off and a height of
            // 4 are required only in the next step, where quivers are off too.
            Check(!EquipSlots.SlotsOn && offWorn.Count == before.Count && Carried(inv).SequenceEqual(carried)
                  && inv.GetAllItems().All(i => i.m_gridPos.y < 4),
                  $"relog off (quivers on): all {inv.NrOfItems()}/{count} items in the normal grid, the same {offWorn.Count} still worn");
            Cfg.Quivers.Value = false;
            yield return StartCoroutine(EquipRelog());
            p = Player.m_localPlayer;
            if (p == null) { Check(false, "relog vanilla: player back"); Cfg.Quivers.Value = quivers; Cfg.EquipSlots.Value = true; yield break; }
            yield return EqWait(() => false, 0.5f);
            inv = p.GetInventory();
            offWorn = WornNow(p);
            Check(!EquipSlots.Active && inv.GetHeight() == 4 && offWorn.Count == before.Count && Carried(inv).SequenceEqual(carried)
                  && inv.GetAllItems().All(i => i.m_gridPos.y < 4),
                  $"relog off: like vanilla, {inv.GetWidth()}x{inv.GetHeight()}, all {inv.NrOfItems()}/{count} items in the normal grid, the same {offWorn.Count} still worn");
            // Settings are restored before the next relog so the player loads with the slots on.
            Cfg.Quivers.Value = quivers; Cfg.EquipSlots.Value = true;
            // and on again: the worn items come back into their cells, still the same count
            yield return StartCoroutine(EquipRelog());
            p = Player.m_localPlayer;
            if (p == null) { Check(false, "relog on: player back"); yield break; }
            yield return EqWait(() => false, 0.5f);
            inv = p.GetInventory();
            after = WornNow(p);
            // The same cell check as before, now after turning the slots back on.
            bool cellsOn = after.All(w => EquipSlots.Active && EquipSlots.At(w.Slot, EquipSlots.Row) == EquipSlots.Desired(p, w.Slot));
            Check(EquipSlots.Active && cellsOn && after.Count == before.Count && Carried(inv).SequenceEqual(carried),
                  $"relog on again: worn items back in their cells, {inv.NrOfItems()}/{count} items");
        }

        /// <summary>
        /// Then die with the slots on and check everything: the grave behaves exactly like
        /// vanilla (4 rows, all items unworn in the normal grid), and the whole main inventory
        /// comes back from the grave after the respawn.
        /// </summary>
        private IEnumerator EquipDeathTest()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            int count = inv.NrOfItems();
            // Names only, sorted: the grave round trip is checked by item names, not by stacks or
            // cells.
            List<string> names = inv.GetAllItems().Select(Name).OrderBy(s => s).ToList();
            // Graves already in the scene are remembered so the new one can be told apart.
            HashSet<TombStone> graves0 = new HashSet<TombStone>(FindObjectsByType<TombStone>(FindObjectsSortMode.None));
            Vector3 where = p.transform.position;
            // God mode off lets the 100000 damage hit kill the player.
            p.SetGodMode(false);
            HitData hit = new HitData { m_point = where };
            hit.m_damage.m_damage = 100000f;
            p.Damage(hit);
            yield return EqWait(() => FindObjectsByType<TombStone>(FindObjectsSortMode.None).Any(t => !graves0.Contains(t)), 20f);
            TombStone grave = FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !graves0.Contains(t));
            if (grave == null) { Check(false, "death: a grave appears"); yield break; }
            Inventory gi = grave.GetComponent<Container>().GetInventory();
            Note($"death: grave {gi.GetWidth()}x{gi.GetHeight()} with {gi.NrOfItems()} items");
            // The grave must hold every item and be 4 rows high, with all items in rows 0 to 3 and
            // none marked as worn.
            Check(gi.NrOfItems() == count && gi.GetHeight() == 4 && gi.GetAllItems().All(i => i.m_gridPos.y < 4 && !i.m_equipped),
                $"death: like vanilla everything goes into the grave ({gi.NrOfItems()}/{count}), unworn, inside a normal 8x4 grave");
            // vanilla-style wait for the respawn
            float t0 = Time.realtimeSinceStartup;
            // Respawn shows as a new local player object, different from the dead one and no
            // longer teleporting; the wait lasts up to 60 s.
            while ((Player.m_localPlayer == null || Player.m_localPlayer == p || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup - t0 < 60f) yield return null;
            yield return new WaitForSecondsRealtime(3f);
            p = Player.m_localPlayer;
            if (p == null) { Check(false, "death: respawned"); yield break; }
            inv = p.GetInventory();
            // After respawn the mod's inventory reference must be the new player's inventory, and
            // it must be empty, since everything went into the grave.
            Check(EquipSlots.Active && EquipSlots.Inv == inv && inv.NrOfItems() == 0,
                  $"death: respawned with the slots active and an empty inventory ({inv.GetWidth()}x{inv.GetHeight()})");
            p.SetGodMode(true);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(1.5f);
            // Capturing after the frame ends gives a fully drawn shot of the empty inventory
            // screen, saved under _out.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, "equip_gui_empty.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            InventoryGui.instance.Hide();
            // Stands 1.2 m beside the grave and interacts with it to take back its contents, then
            // waits up to 10 s for the item count to recover.
            Stand(p, grave.transform.position + Vector3.right * 1.2f);
            yield return new WaitForSecondsRealtime(2f);
            grave.Interact(p, false, false);
            yield return EqWait(() => inv.NrOfItems() >= count, 10f);
            List<string> after = inv.GetAllItems().Select(Name).OrderBy(s => s).ToList();
            // Items must return with the same names and all above the equipment row, so none comes
            // back placed in an equipment cell.
            Check(after.SequenceEqual(names) && inv.GetAllItems().All(i => i.m_gridPos.y < EquipSlots.Row),
                  $"death: the grave gives everything back into the grid ({after.Count}/{names.Count})");
        }

        private IEnumerator FarmTest()
        {
            Player p = Player.m_localPlayer;
            // Fixed time of day and clear weather keep the farm sub-tests under the same
            // conditions on every run.
            EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
            p.m_godMode = true;
            // A fixed spot placed by Ground; the player lands 7 m back along z and half a metre
            // up.
            Vector3 home = Ground(new Vector3(-164.3f, 0f, 113f));
            p.TeleportTo(home + new Vector3(0f, 0.5f, -7f), Quaternion.identity, true);
            // The teleport deadline is 90 s of real time, while the waits around it use game time.
            float tl = Time.realtimeSinceStartup + 90f;
            yield return new WaitForSeconds(2f);
            while (p.IsTeleporting() && Time.realtimeSinceStartup < tl) yield return null;
            yield return new WaitForSeconds(4f);
            ClearArea(home, 40f);
            Stand(p, home + new Vector3(0f, 0f, -7f));
            // Auto pickup stays off while the three sub-tests run, each wrapped in Safe, and is
            // turned on again after them.
            Player.m_enableAutoPickup = false;
            yield return StartCoroutine(Safe(FarmBaits(p, home)));
            yield return StartCoroutine(Safe(FarmDishes(p, home)));
            yield return StartCoroutine(Safe(FarmPond(p, home)));
            Player.m_enableAutoPickup = true;
        }

        /// <summary>
        /// A recipe stays locked until every one of its materials is known; afterwards the
        /// player's known materials and stations are put back as they were.
        /// </summary>
        private IEnumerator FarmUnlock(Player p, string prefab, string tag)
        {
            // First throws if no recipe makes this prefab, so callers must pass one that has a
            // recipe.
            Recipe r = ObjectDB.instance.m_recipes.First(x => x != null && x.m_item != null && x.m_item.name == prefab);
            // Copies taken before anything is cleared; they are written back at the end.
            HashSet<string> materials = new HashSet<string>(p.m_knownMaterial);
            Dictionary<string, int> stations = new Dictionary<string, int>(p.m_knownStations);
            p.m_knownMaterial.Clear();
            // The recipe's station is marked as known at level 10, so only the materials can keep
            // the recipe locked.
            if (r.m_craftingStation != null) p.m_knownStations[r.m_craftingStation.m_name] = 10;
            Check(!p.HaveRequirements(r, true, 0, 1), tag + " " + prefab + " locked for a fresh character");
            // Each pass checks the recipe is still locked before adding material i. With three
            // materials that means locked at 0 (above), 1 and 2, then open at 3. A recipe with no
            // resources skips the loop and must be open at once.
            for (int i = 0; i < r.m_resources.Length; i++)
            {
                if (i > 0) Check(!p.HaveRequirements(r, true, 0, 1), $"{tag} {prefab} still locked with {i} of {r.m_resources.Length} materials");
                // A material counts as known by the shared name of the resource item.
                p.m_knownMaterial.Add(r.m_resources[i].m_resItem.m_itemData.m_shared.m_name);
            }
            Check(p.HaveRequirements(r, true, 0, 1), tag + " " + prefab + " open with all materials known");
            p.m_knownMaterial.Clear();
            foreach (string s in materials) p.m_knownMaterial.Add(s);
            // Clearing before rewriting also drops the station entry added above if the player did
            // not know that station before.
            p.m_knownStations.Clear();
            foreach (var kv in stations) p.m_knownStations[kv.Key] = kv.Value;
            // Makes the method an iterator so it can run as a coroutine; it never waits.
            yield break;
        }
    }
}
