/*
 * Two test coroutines drive quivers through the game's equipment, network and death systems.
 * QuiverDeath notes the worn quiver's id and its arrow counts, kills the local player, and finds
 * the new grave by comparing the set of TombStones before and after. It then checks the grave's
 * contents, waits for the respawned Player, loots the grave, re-equips the quiver and compares the
 * counts again. QuiverLooks equips each of the four prefabs in turn and checks the synced ZDO
 * hash, the model's size and place, and where the arrows sit in the tube. It also captures
 * screenshots from fixed angles and then restores the quiver worn at the start.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FeelGood.Quiver;
using UnityEngine;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator QuiverDeath()
        {
            var p = Player.m_localPlayer;
            var inv = p.GetInventory();
            var worn = p.m_utilityItem;
            // Arrows in the quiver row only; after looting and re-equipping, the same row has to
            // hold exactly this many again.
            var row = QuiverStore.RowItems(inv).Sum(i => i.m_stack);
            Check(QuiverItems.IsQuiver(worn) && QuiverStore.Live(p) == worn && row > 0,
                $"death: before it, a quiver is worn with {row} arrows in its row");
            if (!QuiverItems.IsQuiver(worn)) yield break;
            var id = QuiverStore.IdOf(worn);
            // The total counts loose arrows that Fits accepts plus arrows stored inside any quiver
            // item, so it stays the same wherever the death handling moves them.
            var stored = inv.GetAllItems().Where(i => QuiverStore.Fits(i)).Sum(i => i.m_stack)
                + inv.GetAllItems().Where(QuiverItems.IsQuiver).Sum(x => QuiverStore.Read(x).Sum(i => i.m_stack));
            // Graves from earlier deaths are noted here, so only a TombStone missing from this set
            // is taken as the new grave.
            var graves0 = new HashSet<TombStone>(FindObjectsByType<TombStone>(FindObjectsSortMode.None));
            p.SetGodMode(false);
            var hit = new HitData { m_point = p.transform.position };
            // Damage far beyond any health pool, so this single hit kills once god mode is off.
            hit.m_damage.m_damage = 100000f;
            p.Damage(hit);
            yield return EqWait(() => FindObjectsByType<TombStone>(FindObjectsSortMode.None).Any(t => !graves0.Contains(t)), 20f);

            // This lookup is repeated because the wait above may end without a new grave; the null
            // check covers that case.
            var grave = FindObjectsByType<TombStone>(FindObjectsSortMode.None).FirstOrDefault(t => !graves0.Contains(t));
            if (grave == null) {
                Check(false, "death: a grave appears");
                yield break;
            }
            var graveInv = grave.GetComponent<Container>().GetInventory();
            var quiver = graveInv.GetAllItems().FirstOrDefault(i => QuiverItems.IsQuiver(i) && QuiverStore.IdOf(i) == id);
            var inGrave = graveInv.GetAllItems().Where(i => QuiverStore.Fits(i)).Sum(i => i.m_stack)
                + graveInv.GetAllItems().Where(QuiverItems.IsQuiver).Sum(x => QuiverStore.Read(x).Sum(i => i.m_stack));
            // Every grave item must have a grid row below 4, as well as the quiver keeping its row
            // count and the grave total matching the pre-death total.
            Check(quiver != null && QuiverStore.Read(quiver).Sum(i => i.m_stack) == row && inGrave == stored
                    && graveInv.GetAllItems().All(i => i.m_gridPos.y < 4),
                $"death: the quiver lies in the grave with its {row} arrows inside, all {inGrave}/{stored} arrows there, in a normal grave");

            var since = Time.realtimeSinceStartup;
            // Respawn creates a new Player object, so the loop waits until m_localPlayer is
            // non-null, differs from the dead one and is not teleporting, giving up after 60
            // real-time seconds.
            while ((Player.m_localPlayer == null || Player.m_localPlayer == p || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup - since < 60f)
                yield return null;
            yield return new WaitForSecondsRealtime(3f);

            p = Player.m_localPlayer;
            if (p == null) {
                Check(false, "death: respawned");
                yield break;
            }
            // The respawned player is a new object, so god mode has to be set on it again.
            p.SetGodMode(true);
            inv = p.GetInventory();
            Stand(p, grave.transform.position + Vector3.right * 1.2f);
            // The current height becomes the recorded peak, so the move made by Stand is not
            // treated as a fall.
            p.m_maxAirAltitude = p.transform.position.y;
            yield return new WaitForSecondsRealtime(2f);

            grave.Interact(p, false, false);
            // The quiver is matched by its stored id, not by prefab, so a different quiver of the
            // same tier cannot pass this check.
            yield return EqWait(() => inv.GetAllItems().Any(i => QuiverItems.IsQuiver(i) && QuiverStore.IdOf(i) == id), 10f);

            var back = inv.GetAllItems().FirstOrDefault(i => QuiverItems.IsQuiver(i) && QuiverStore.IdOf(i) == id);
            var returned = inv.GetAllItems().Where(i => QuiverStore.Fits(i)).Sum(i => i.m_stack)
                + inv.GetAllItems().Where(QuiverItems.IsQuiver).Sum(x => QuiverStore.Read(x).Sum(i => i.m_stack));
            Check(back != null && returned == stored, $"grave: looted, the quiver and all {returned}/{stored} arrows are back");
            if (back == null) yield break;
            p.UseItem(inv, back, true);
            yield return EqWait(() => QuiverStore.Live(p) == back, 5f);

            Check(QuiverStore.Live(p) == back && QuiverStore.RowItems(inv).Sum(i => i.m_stack) == row,
                $"grave: put on again, {QuiverStore.RowItems(inv).Sum(i => i.m_stack)}/{row} arrows in the quiver row");
        }

        private IEnumerator QuiverLooks(Player p, Inventory inv)
        {
            QuiverNoon();
            var cam = Utils.GetMainCamera();
            var camera = GameCamera.instance;
            var worn = p.m_utilityItem;
            var zdo = p.m_nview.GetZDO();
            // Pass 0 reuses the quiver already worn; passes 1 to 3 hand out the other prefabs.
            for (var i = 0; i < 4; ++i) {
                var q = i == 0 ? worn : Give(inv, QuiverItems.Prefabs[i]);
                if (!p.IsItemEquiped(q)) p.UseItem(inv, q, true);
                yield return EqWait(() => p.IsItemEquiped(q), 5f);
                yield return new WaitForSecondsRealtime(0.6f);
                // This is the value that other clients read from the player's ZDO, so matching the
                // prefab's stable hash shows the item is synced.
                var hash = zdo.GetInt(ZDOVars.s_utilityItem);
                var list = p.m_visEquipment.m_utilityItemInstances;
                var model = list != null && list.Count > 0 ? list[0].transform.Find("quiver") : null;
                var any = false;
                // A default Bounds sits at the origin and would widen any union, so the flag makes
                // the first renderer's bounds the start.
                var bounds = new Bounds();
                if (model != null) foreach (var r in model.GetComponentsInChildren<Renderer>())
                    if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds);
                // In player space +z is forward, so a centre with z below -0.05 lies behind the
                // back.
                var at = p.transform.InverseTransformPoint(bounds.center);
                Note($"look {i + 1}: ZDO utility hash {hash} (prefab {QuiverItems.Prefabs[i].GetStableHashCode()}), model {(model != null ? "on " + model.parent.parent.name : "missing")}, size {bounds.size.ToString("0.00")}, centre in player space {at.ToString("0.00")}");
                Check(hash == QuiverItems.Prefabs[i].GetStableHashCode() && model != null && any && bounds.size.y > 0.4f && at.z < -0.05f,
                    $"look {i + 1}: other players get the quiver through the player's ZDO (VisEquipment), model {bounds.size.y:0.00} m tall behind the back");
                var parts = model != null ? model.Find("fg_quiver_model") : null;
                if (parts != null) {
                    Span(parts, "fg_tube", out var t0, out var t1);
                    Span(parts, "fg_arrow", out var a0, out var a1);
                    // Example: a tube spanning 0.10..0.70 and arrows spanning 0.12..0.80 passes,
                    // since 0.12 >= 0.10 and 0.80 > 0.73.
                    Check(a0 >= t0 && a1 > t1 + 0.03f,
                        $"look {i + 1}: the arrows stand in the tube (tube {t0:0.00}..{t1:0.00} m, arrows {a0:0.00}..{a1:0.00} m): nothing out of the bottom, the ends out at the top");
                } else Check(false, $"look {i + 1}: model root found");
                // With the camera controller off, it cannot overwrite the positions set below. The
                // hidden HUD keeps the screenshots clear.
                if (camera) camera.enabled = false;
                Hud.instance.m_userHidden = true;
                var views = new[] {
                    ("back", 180f, 2.2f, 1.5f), ("close", 165f, 1.1f, 1.5f),
                    ("side", 115f, 2f, 1.4f), ("front", 25f, 2.4f, 1.4f)
                };
                foreach (var (name, yaw, dist, height) in views) {
                    if (i > 0 && name == "front") continue;
                    var aim = p.transform.position + Vector3.up * 1.25f;
                    // Example: for "back", yaw 180 puts the camera 2.2 m behind the player, and
                    // height 1.5 raises it 0.25 m above the 1.25 m aim point.
                    var at2 = aim + Quaternion.Euler(0, p.transform.eulerAngles.y + yaw, 0) * Vector3.forward * dist + Vector3.up * (height - 1.25f);
                    cam.transform.SetPositionAndRotation(at2, Quaternion.LookRotation(aim - at2));
                    yield return null;
                    // One full frame and then the end of the next frame pass, so the capture shows
                    // the new camera pose.
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(_out, $"quiver_{i + 1}_{name}.png"));
                    // A further frame passes before the camera moves to the next view.
                    yield return null;
                }
                if (i == 0) {
                    // The prefab's item data is cloned so that the dropped item does not share
                    // that data object.
                    var itemCopy = ObjectDB.instance.GetItemPrefab(QuiverItems.Prefabs[0]).GetComponent<ItemDrop>().m_itemData.Clone();
                    itemCopy.m_dropPrefab = ObjectDB.instance.GetItemPrefab(QuiverItems.Prefabs[0]);
                    var dropped = ItemDrop.DropItem(itemCopy, 1, p.transform.position + p.transform.forward * 2.5f + Vector3.up * 0.5f, Quaternion.identity);
                    // The drop lands 2.5 m in front of the player, so auto pickup is turned off to
                    // keep it on the ground for the shot.
                    dropped.m_autoPickup = false;
                    yield return new WaitForSecondsRealtime(1.5f);
                    var at2 = dropped.transform.position + new Vector3(0.9f, 0.8f, 0.9f);
                    cam.transform.SetPositionAndRotation(at2, Quaternion.LookRotation(dropped.transform.position - at2));
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(_out, "quiver_ground.png"));
                    yield return null;
                    Remove(dropped);
                }
                Hud.instance.m_userHidden = false;
                if (camera) camera.enabled = true;
            }
            // The quiver worn at the start is put back on, then every item of tier 2 or more is
            // removed from the inventory.
            if (!p.IsItemEquiped(worn)) p.UseItem(inv, worn, true);
            yield return EqWait(() => p.IsItemEquiped(worn), 5f);
            foreach (var item in inv.GetAllItems().Where(i => QuiverItems.TierOf(i) >= 2).ToList()) inv.RemoveItem(item);
        }

        // Midday in clear weather, so every quiver reading and shot is lit the same.
        private static void QuiverNoon()
        {
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
        }

        /// <summary>
        /// Lowest and highest point, along the model's own y, of the meshes under the children of
        /// parts whose name starts with name (the emitted "fg_tube_..." parts, the placed
        /// "fg_arrow0".."fg_arrow4"). With none, lo stays above hi.
        /// </summary>
        private static void Span(Transform parts, string name, out float lo, out float hi)
        {
            lo = float.MaxValue; hi = float.MinValue;
            foreach (Transform c in parts)
            {
                if (!c.name.StartsWith(name)) continue;
                foreach (MeshFilter mf in c.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    Bounds mb = mf.sharedMesh.bounds;
                    // Each bit of k picks the sign on one axis, as in MeshBounds.
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 v = mb.center + Vector3.Scale(mb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                        float y = parts.InverseTransformPoint(mf.transform.TransformPoint(v)).y;
                        lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y);
                    }
                }
            }
        }
    }
}
