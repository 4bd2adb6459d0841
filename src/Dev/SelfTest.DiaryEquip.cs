/*
 * Runs in-game checks as coroutines on the local player, with results reported through Check and
 * Note and files written under _out. The diary checks kill the player and wait for a new tombstone
 * and a respawned Player. They then confirm the day log survived and the diary returns from the
 * grave with its pages. The book checks photograph a dropped diary at fixed times of day, save its
 * icon as a PNG and log texture-density figures. The dump collects localization keys and writes
 * them tab-separated with their English and German text. The equipment tests move items into and
 * out of the EquipSlots.Row cells, relying on EqWait to poll with a timeout; they expect the
 * inventory, worn helmet and wood to be prepared by the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using Debug = UnityEngine.Debug;
using FeelGood.Diary;
using FeelGood.Diary.Core;
using FeelGood.Gameplay;
using FeelGood.UI;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// The existing tombstones are recorded first so the new grave is found by set difference.
        /// The lethal hit of 100000 damage uses HitType.Tree, which the logged death cause is
        /// checked against. pages is the page count the returned diary must still have.
        /// </summary>
        IEnumerator DiaryDeath(int pages)
        {
            var p = Player.m_localPlayer;
            var graves0 = new System.Collections.Generic.HashSet<TombStone>(UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None));
            p.SetGodMode(false);
            var hit = new HitData { m_point = p.transform.position, m_hitType = HitData.HitType.Tree };
            hit.m_damage.m_damage = 100000f;
            p.Damage(hit);
            // Waits up to 20 s for a tombstone that was not in the snapshot; if none appears,
            // grave stays null and the step fails below.
            yield return EqWait(() => UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Any(t => !graves0.Contains(t)), 20f);
            var grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !graves0.Contains(t));
            float t0 = Time.realtimeSinceStartup;
            while ((Player.m_localPlayer == null || Player.m_localPlayer == p || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup - t0 < 60f) yield return null;
            yield return new WaitForSecondsRealtime(3f);
            // The old reference points at the dead player, so it is rebound to the respawned one.
            p = Player.m_localPlayer;
            if (p == null || grave == null) { Check(false, "death: grave and respawn"); yield break; }
            p.SetGodMode(true);
            var day = DiaryLog.Today();
            // Besides a death event whose first field is "Tree", a boar kill count of exactly 1
            // must still be in the log, which shows the respawn did not clear the day's events.
            Check(DiaryLog.Days.Any(x => x.Events.Any(e => e.Cat == "death" && e.F(0) == "Tree")) && DiaryLog.Days.Any(x => x.Get("kill", "$enemy_boar") == 1),
                "death: the death (a tree) is logged, the day's events are still there after the respawn");
            // Read before looting, because Interact empties the grave into the player's inventory.
            var inGrave = grave.GetComponent<Container>().GetInventory().GetAllItems().FirstOrDefault(DiaryItem.IsDiary);
            Stand(p, grave.transform.position + Vector3.right * 1.2f);
            yield return new WaitForSecondsRealtime(2f);
            grave.Interact(p, false, false);
            yield return EqWait(() => p.GetInventory().GetAllItems().Any(DiaryItem.IsDiary), 10f);
            var back = p.GetInventory().GetAllItems().FirstOrDefault(DiaryItem.IsDiary);
            Check(inGrave != null && back != null && DiaryItem.PageCount(back) == pages && DiaryItem.IsOwner(back, p),
                $"death: the diary lies in the grave and comes back with its {pages} pages");
            // Falls back to today's entry when no day holds a death event. The day's own seed is
            // passed, so the written text for that day is repeatable.
            var entryDay = DiaryLog.Days.FirstOrDefault(x => x.Events.Any(e => e.Cat == "death")) ?? day;
            string entry = DiaryWriter.Write(entryDay, 0, entryDay.Seed, new DiaryPanel.GameLang());
            Note("after death: " + Flat(entry));
            Check(entry.Contains("tree"), "death: the entry tells of the tree");
        }

        /// <summary>
        /// Clicks the right button for yes and the left for no, but only when a popup is visible.
        /// Either way it then waits one frame and 0.3 s.
        /// </summary>
        IEnumerator PopupAnswer(bool yes)
        {
            var pu = UnifiedPopup.instance;
            if (pu != null && UnifiedPopup.IsVisible()) { (yes ? pu.buttonRight : pu.buttonLeft).onClick.Invoke(); }
            yield return null;
            yield return new WaitForSecondsRealtime(0.3f);
        }

        /// <summary>
        /// Waiting for end of frame means the capture sees the fully drawn frame. The two frames
        /// afterwards give the capture time to finish before the caller moves on.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Time of day is forced to 0.5 for four views spaced 90 degrees apart and one from above,
        /// then to 0.78 for a dusk view. Each change gets 2 s to settle, and debug time is switched
        /// off again afterwards.
        /// </summary>
        IEnumerator BookShots(ItemDrop item)
        {
            if (item == null) yield break;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSecondsRealtime(2f);
            var c = item.transform.position + Vector3.up * 0.04f;
            float[] bearings = { 30f, 120f, 210f, 300f };
            for (int i = 0; i < bearings.Length; i++)
                yield return MainShot("diary_book_" + i, Look(c, bearings[i], 0.75f, 0.45f), 40f, false);
            yield return MainShot("diary_book_top", Look(c, 0f, 0.05f, 0.8f), 40f, false);
            EnvMan.instance.m_debugTime = 0.78f;
            yield return new WaitForSecondsRealtime(2f);
            yield return MainShot("diary_book_dusk", Look(c, 30f, 0.75f, 0.45f), 40f, false);
            EnvMan.instance.m_debugTimeOfDay = false;
            try
            {
                var icon = item.m_itemData.GetIcon();
                // The icon texture is blitted into a temporary render texture sized to the sprite
                // rect, because ReadPixels copies from the active render texture.
                var rt = RenderTexture.GetTemporary((int)icon.rect.width, (int)icon.rect.height, 0);
                Graphics.Blit(icon.texture, rt);
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
                tex.Apply();
                // Restoring the previously active render texture before release leaves rendering
                // as it was.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                File.WriteAllBytes(Path.Combine(_out, "diary_icon.png"), tex.EncodeToPNG());
            }
            catch (Exception e)
            {
                Note("icon png: " + e.Message);
            }
            foreach (var kv in OptikStats(item.gameObject))
            {
                var tris = kv.Value.T;
                float total = tris.Sum(x => x.Item1);
                // stretched is the share of the summed Item1 weights coming from entries whose
                // Item3 exceeds 2. For example, a total of 10 with 3 from such entries gives 30%.
                // An empty list gives 0 instead of dividing by zero.
                float stretched = total > 0f ? tris.Where(x => x.Item3 > 2f).Sum(x => x.Item1) / total : 0f;
                Note(string.Format("book optics {0} ({1}): median {2:0} px/m, 5% {3:0} px/m, stretched {4:P0}, zero-UV {5}",
                    kv.Key, kv.Value.Tex, Pct(tris, 0.5f), Pct(tris, 0.05f), stretched, tris.Count(x => x.Item4)));
            }
        }

        /// <summary>
        /// Each key is gathered as a kind, key and info triple from creature prefabs (players
        /// skipped), biomes, raid messages, achievements, skills, traders, guardian powers and
        /// items. Environment names go straight into lines untranslated, so they come before all
        /// keyed rows.
        /// </summary>
        IEnumerator DiaryDump()
        {
            var lines = new List<string>();
            var keys = new List<(string kind, string key, string info)>();
            List<string> en, de;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                var ch = prefab.GetComponent<Character>();
                if (ch == null || ch is Player) continue;
                keys.Add(("creature", ch.m_name, prefab.name + (ch.m_boss ? " BOSS" : "") + " " + ch.m_faction));
            }
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
                keys.Add(("biome", "$biome_" + biome.ToString().ToLowerInvariant(), biome.ToString()));
            if (RandEventSystem.instance != null)
            {
                foreach (var ev in RandEventSystem.instance.m_events)
                {
                    // Each raid contributes two rows, one for its start message and one for its
                    // end message.
                    keys.Add(("raid", ev.m_startMessage, ev.m_name + " start"));
                    keys.Add(("raid", ev.m_endMessage, ev.m_name + " end"));
                }
            }
            if (Achievements.m_instance != null)
            {
                foreach (var list in Achievements.m_instance.m_achievementLists)
                    foreach (var ach in list.m_achievements)
                        if (ach != null) keys.Add(("achievement", ach.m_name, ach.m_id));
            }
            foreach (Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
                keys.Add(("skill", "$skill_" + skill.ToString().ToLowerInvariant(), skill.ToString()));
            if (EnvMan.instance != null)
            {
                foreach (var env in EnvMan.instance.m_environments)
                    lines.Add("env\t" + env.m_name);
            }
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                var trader = prefab.GetComponent<Trader>();
                if (trader != null) keys.Add(("trader", trader.m_name, prefab.name));
                StatusEffect power = null;
                var stand = prefab.GetComponent<ItemStand>();
                if (stand != null && stand.m_guardianPower != null) power = stand.m_guardianPower;
                if (power != null) keys.Add(("power", power.m_name, power.name));
            }
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                keys.Add(("item", drop.m_itemData.m_shared.m_name, go.name + " " + drop.m_itemData.m_shared.m_itemType));
            }
            // The en and de lists are index-aligned with keys. The language is set back to English
            // at the end, whatever it was before the dump.
            Localization.instance.SetLanguage("English");
            en = keys.Select(k => Localization.instance.Localize(k.key)).ToList();
            Localization.instance.SetLanguage("German");
            de = keys.Select(k => Localization.instance.Localize(k.key)).ToList();
            Localization.instance.SetLanguage("English");
            for (int i = 0; i < keys.Count; i++)
                lines.Add(keys[i].kind + "\t" + keys[i].key + "\t" + en[i] + "\t" + de[i] + "\t" + keys[i].info);
            // Written as UTF-8 without a byte-order mark. The logged count includes the
            // environment lines.
            File.WriteAllLines(Path.Combine(_out, "diary_names.txt"), lines, new UTF8Encoding(false));
            Note("diary dump: " + lines.Count + " lines");
            yield break;
        }

        /// <summary>
        /// Counts items above the equipment row, i.e. in the ordinary grid; RowCount counts only
        /// items on that row.
        /// </summary>
        static int GridCount(Inventory inv) => inv.GetAllItems().Count(i => i.m_gridPos.y < EquipSlots.Row);

        static int RowCount(Inventory inv) => inv.GetAllItems().Count(i => i.m_gridPos.y == EquipSlots.Row);

        /// <summary>
        /// The new item is found by comparing the inventory with a snapshot taken before AddItem.
        /// It returns null when the prefab is unknown or no new item object appears.
        /// </summary>
        static ItemDrop.ItemData Give(Inventory inv, string prefab)
        {
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            if (go == null) return null;
            var before = new HashSet<ItemDrop.ItemData>(inv.GetAllItems());
            inv.AddItem(go, 1);
            return inv.GetAllItems().FirstOrDefault(i => !before.Contains(i));
        }

        /// <summary>
        /// Returns the prefab name of the first Trinket-type item in ObjectDB, or null if there is
        /// none.
        /// </summary>
        static string TrinketPrefab()
        {
            return ObjectDB.instance.m_items
                .Select(g => g != null ? g.GetComponent<ItemDrop>() : null)
                .FirstOrDefault(d => d != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
                ?.gameObject.name;
        }

        /// <summary>
        /// Polls once per frame until cond holds or sec seconds pass, then always yields two more
        /// frames. It does not report which ended the wait, so callers re-test the condition. With
        /// a condition that is always false it is simply a timed pause.
        /// </summary>
        IEnumerator EqWait(Func<bool> cond, float sec)
        {
            float until = Time.realtimeSinceStartup + sec;
            while (!cond() && Time.realtimeSinceStartup < until) yield return null;
            yield return null;
            yield return null;
        }

        static string Pos(ItemDrop.ItemData i) => i != null ? $"({i.m_gridPos.x},{i.m_gridPos.y})" : "null";

        /// <summary>
        /// Prefers the drop prefab name, falls back to the shared item name, and gives "null" for a
        /// null item.
        /// </summary>
        static string Name(ItemDrop.ItemData i) => i?.m_dropPrefab != null ? i.m_dropPrefab.name : i?.m_shared.m_name ?? "null";

        /// <summary>
        /// Cells 6 and 7 of the equipment row are treated as old hand cells. Items placed there are
        /// expected to move back into the grid on their own. The count check of count + 2 confirms
        /// nothing was dropped on the way.
        /// </summary>
        IEnumerator EquipOldCellsTest(Player p, Inventory inv, ItemDrop.ItemData sword, ItemDrop.ItemData shield)
        {
            int row = EquipSlots.Row;
            int count = inv.NrOfItems();
            var axe = Give(inv, "AxeBronze");
            var buckler = Give(inv, "ShieldBronzeBuckler");
            axe.m_gridPos = new Vector2i(6, row);
            buckler.m_gridPos = new Vector2i(7, row);
            yield return EqWait(() => axe.m_gridPos.y < row && buckler.m_gridPos.y < row, 3f);
            Check(axe.m_gridPos.y < row && buckler.m_gridPos.y < row && inv.NrOfItems() == count + 2,
                "old cells: an axe and a shield in the old hand cells go back into the grid by themselves " + Pos(axe) + " " + Pos(buckler));

            var clubs = new List<ItemDrop.ItemData>();
            while (inv.GetEmptySlots() > 0 && clubs.Count < 40) clubs.Add(Give(inv, "Club"));
            yield return null;
            // With the grid full, the axe is put back into the old cell. One more club is added
            // and Changed is raised so the relocation logic runs with no free cell.
            axe.m_gridPos = new Vector2i(6, row);
            clubs.Add(Give(inv, "Club"));
            inv.Changed(false, false);
            yield return EqWait(() => false, 0.4f);
            Check(axe.m_gridPos == new Vector2i(6, row) && inv.ContainsItem(axe),
                "old cells: with a full grid the axe waits in the old cell " + Pos(axe) + ", nothing dropped");

            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(1.2f);
            var grid = InventoryGui.instance.m_playerGrid;
            // Elements are row-major, so cell (6,row) is element row*width+6.
            var el = grid.m_elements[row * grid.m_width + 6];
            Check(el.gameObject.activeInHierarchy && el.transform.parent == EquipPanel.Panel,
                "old cells: the old cell is shown in the panel while something is in it");

            // The player is saved and the inventory read back, to confirm an item parked in an old
            // cell is still written out.
            var pkg = new ZPackage();
            p.Save(pkg);
            var saved = ReadSavedInventory(pkg);
            Check(saved.NrOfItems() == inv.NrOfItems(), $"old cells: the file still holds every item ({saved.NrOfItems()}/{inv.NrOfItems()})");

            // Removing the first club frees a known cell, and the axe must land in exactly that
            // cell.
            var first = clubs[0];
            var freed = first.m_gridPos;
            inv.RemoveItem(first);
            clubs.RemoveAt(0);
            yield return EqWait(() => axe.m_gridPos.y < row, 3f);
            Check(axe.m_gridPos == freed, $"old cells: as soon as a cell is free the axe moves there {Pos(axe)} (freed {freed})");
            yield return null;
            // activeSelf is tested here, so the element itself must be off and not merely hidden
            // by a parent.
            Check(!el.gameObject.activeSelf, "old cells: the empty old cell is hidden again");
            InventoryGui.instance.Hide();

            foreach (var club in clubs) inv.RemoveItem(club);
            inv.RemoveItem(axe);
            inv.RemoveItem(buckler);
            yield return null;
        }

        /// <summary>
        /// Expects helmet to be the worn leather helmet, with its home cell at (4,0) and empty.
        /// Each drag is two OnSelectedItem calls: the first picks the item up and the second drops
        /// it on a cell.
        /// </summary>
        IEnumerator EquipDragTest(Player p, Inventory inv, ItemDrop.ItemData helmet)
        {
            var gui = InventoryGui.instance;
            gui.Show(null, 1);
            yield return new WaitForSecondsRealtime(1.2f);
            var grid = gui.m_playerGrid;
            int row = EquipSlots.Row;

            Check(EquipSlots.TryHome(helmet, out Vector2i leatherHome) && inv.GetItemAt(leatherHome.x, leatherHome.y) == null && leatherHome == new Vector2i(4, 0),
                $"drag: the worn leather helmet still has its free home {leatherHome}");

            var bronze = Give(inv, "HelmetBronze");
            yield return null;
            var bronzeFrom = bronze.m_gridPos;
            gui.OnSelectedItem(grid, bronze, bronzeFrom, InventoryGrid.Modifier.Select);
            Check(gui.m_dragItem == bronze, "drag: picking up the bronze helmet starts a drag");
            // The drop targets the cell at (3,row), yet the check expects the helmet in the head
            // cell at (0,row), so any equipment cell must route to the right slot.
            gui.OnSelectedItem(grid, EquipSlots.At(3, row), new Vector2i(3, row), InventoryGrid.Modifier.Select);
            yield return EqWait(() => p.IsItemEquiped(bronze), 8f);
            Check(p.IsItemEquiped(bronze) && bronze.m_gridPos == new Vector2i(0, row) && bronzeFrom != leatherHome && helmet.m_gridPos == leatherHome && !helmet.m_equipped && gui.m_dragItem == null,
                $"drag: dropped on an equipment cell it is put on in the head cell {Pos(bronze)}, the leather helmet goes back to its home {Pos(helmet)} (bronze came from {bronzeFrom})");

            // The free cell is chosen before the drag, so the check can require bronze to end up
            // exactly there.
            var empty = EquipSlots.FindFree(inv, true, null);
            gui.OnSelectedItem(grid, bronze, bronze.m_gridPos, InventoryGrid.Modifier.Select);
            gui.OnSelectedItem(grid, null, empty, InventoryGrid.Modifier.Select);
            yield return EqWait(() => !p.IsItemEquiped(bronze), 5f);
            Check(!bronze.m_equipped && bronze.m_gridPos == empty && EquipSlots.At(0, row) == null,
                $"drag: out of the head cell onto {empty} takes it off and leaves it there");

            // First throws when no wood is present, so the caller must have put wood in the
            // inventory.
            var wood = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            var woodAt = wood.m_gridPos;
            gui.OnSelectedItem(grid, wood, woodAt, InventoryGrid.Modifier.Select);
            gui.OnSelectedItem(grid, null, new Vector2i(0, row), InventoryGrid.Modifier.Select);
            yield return null;
            Check(wood.m_gridPos == woodAt && !wood.m_equipped, "drag: wood on an equipment cell is refused");
            // A refused drop may leave the drag active; it is cleared here so the next drag starts
            // fresh.
            gui.SetupDragItem(null, null, 1);

            gui.OnSelectedItem(grid, helmet, helmet.m_gridPos, InventoryGrid.Modifier.Select);
            gui.OnSelectedItem(grid, null, new Vector2i(0, row), InventoryGrid.Modifier.Select);
            yield return EqWait(() => p.IsItemEquiped(helmet), 8f);
            Check(p.IsItemEquiped(helmet) && helmet.m_gridPos == new Vector2i(0, row), "drag: leather helmet on again");
            inv.RemoveItem(bronze);

            grid.SetGamepadSelection(new Vector2i(1, row));
            var chestEl = grid.m_elements[row * grid.m_width + 1];
            var sel = grid.SelectionGridPosition;
            // The gamepad part only requires the selected element to be the chest cell when the UI
            // group is active; otherwise the cell placement and the item at the selection are
            // checked.
            Check(chestEl.transform.parent == EquipPanel.Panel && inv.GetItemAt(sel.x, sel.y) == p.m_chestItem
                    && (!grid.m_uiGroup.IsActive || grid.GetGamepadSelectedElement() == (RectTransform)chestEl.transform),
                $"gamepad: selecting row 5 in the grid lands on the chest cell of the panel (group active {grid.m_uiGroup.IsActive})");
            grid.SetGamepadSelection(new Vector2i(0, 0));
            yield return new WaitForSecondsRealtime(0.5f);

            var corners = new Vector3[4];
            gui.m_player.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so entries 0 and 2 give the bounds.
            Note(string.Format("player panel screen x {0:0}-{1:0}, y {2:0}-{3:0}; screen {4}x{5}",
                corners[0].x, corners[2].x, corners[0].y, corners[2].y, Screen.width, Screen.height));
            if (EquipPanel.Panel != null)
            {
                EquipPanel.Panel.GetWorldCorners(corners);
                Note(string.Format("equipment panel screen x {0:0}-{1:0}, y {2:0}-{3:0}", corners[0].x, corners[2].x, corners[0].y, corners[2].y));
                // Only the right edge and the bottom edge are tested against the screen.
                Check(corners[2].x <= Screen.width && corners[0].y >= 0f, "panel: inside the screen");
            }
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, "equip_gui.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            gui.Hide();
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }
}
