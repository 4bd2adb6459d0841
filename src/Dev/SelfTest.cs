/*
 * Runs a scripted camp test on the local player and reports each result through Check and Note.
 * CampTest forces clear noon weather and god mode, teleports to a fixed ground point, waits for
 * the teleport to settle and clears the area. It then runs the probe, the registration checks and
 * a fixed chain of coroutines, one after another. CampPlaceAll pitches five tents through the
 * normal placement path and stores where each one landed in _campAt. CampPiece later reads those
 * positions back by spot index, so the steps after CampPlaceAll depend on it having run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FeelGood.Camp;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        string _out;
        const float FishWater = 30f;
        Vector3 _fA;
        Vector3 _fDir;
        Vector3 _fHome;
        static Vector3 s_bsCentre;
        int _pass;
        int _fail;

        static ZDO _held;
        const long FakeOwner = 424242L;

        static HarmonyLib.Harmony _holdPatch;

        const string FakeEnchantKey = "examplemaker.mods.epicloot#EpicLoot.MagicItemComponent";
        const string FakeEnchant = "{\"Rarity\":2,\"Effects\":[{\"EffectType\":\"ModifyDamage\",\"EffectValue\":12.0}]}";

        IEnumerator CampTest()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p.GetInventory();
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
            Vector3 c = Ground(new Vector3(-194.3f, 0f, 113f));
            p.m_godMode = true;
            p.TeleportTo(c + new Vector3(0f, 0.5f, -5f), Quaternion.identity, true);
            // Measured in real time, so a changed time scale cannot stretch it; this deadline
            // bounds the teleport wait so a teleport that never finishes cannot hang the test.
            float until = Time.realtimeSinceStartup + 90f;
            // Waits 2 s before polling IsTeleporting, then 4 s more after the teleport ends or the
            // deadline passes, before touching the ground around c.
            yield return new WaitForSeconds(2f);
            while (p.IsTeleporting() && Time.realtimeSinceStartup < until)
                yield return null;
            yield return new WaitForSeconds(4f);
            ClearArea(c, 70f);
            Stand(p, c);
            // Sets the highest airborne height to where the player now stands, so the jump made by
            // Stand is not measured as a fall.
            p.m_maxAirAltitude = p.transform.position.y;
            yield return new WaitForSeconds(1f);
            CampProbe();
            CampRegistration(p);
            // Each step is awaited in turn, so the later steps can find the tents that
            // CampPlaceAll pitched through CampPiece.
            yield return StartCoroutine(Safe(CampPlaceAll(p, inv, c)));
            yield return StartCoroutine(Safe(CampGhosts(p, inv, c)));
            yield return StartCoroutine(Safe(CampInside(p)));
            yield return StartCoroutine(Safe(CampSleep(p)));
            yield return StartCoroutine(Safe(CampFire(p, c)));
            yield return StartCoroutine(Safe(CampWear(p)));
            yield return StartCoroutine(Safe(CampPictures(p)));
            yield return StartCoroutine(Safe(CampOptik(p, c)));
            yield return StartCoroutine(Safe(CampPack(p, inv)));
            // Noon and clear weather are forced again at the end, because the steps in between may
            // change the time or the environment.
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
        }

        /// <summary>
        /// Only logs values from vanilla fire, bed and hammer prefabs for comparison; it makes no
        /// checks and skips any prefab name that is not registered.
        /// </summary>
        void CampProbe()
        {
            foreach (string name in new[] { "fire_pit", "hearth", "bonfire", "piece_oven", "piece_cookingstation", "piece_cauldron" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    Note("probe: no " + name);
                    continue;
                }
                // Positions are logged relative to the prefab root, so they read the same wherever
                // the prefab sits.
                foreach (SmokeSpawner smoke in prefab.GetComponentsInChildren<SmokeSpawner>(true))
                    Note(string.Format("probe {0}: smoke spawner at {1} test r {2} mask {3} spawn r {4}", name, prefab.transform.InverseTransformPoint(smoke.transform.position).ToString("0.00"), smoke.m_testRadius, smoke.m_testMask.value, smoke.m_spawnRadius));
                foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true))
                {
                    Collider col = area.GetComponent<Collider>();
                    string shape;
                    // Scales the radius by the x component of lossyScale, so a radius of 3 at
                    // scale 1.5 logs "sphere r=4.5"; any other collider logs only its type name,
                    // and no collider logs an empty shape.
                    if (col is SphereCollider sphere)
                        shape = "sphere r=" + (sphere.radius * area.transform.lossyScale.x).ToString("0.0");
                    else
                        shape = ((object)col)?.GetType().Name;
                    Note(string.Format("probe {0}: area {1} {2} at {3}", name, area.m_type, shape, prefab.transform.InverseTransformPoint(area.transform.position).ToString("0.00")));
                }
                Fireplace fire = prefab.GetComponent<Fireplace>();
                if (fire != null)
                    Note(string.Format("probe {0}: fireplace coverOffset {1} terrainOffset {2} ignite {3}", name, fire.m_coverCheckOffset, fire.m_checkTerrainOffset, fire.m_igniteInterval));
                CookingStation station = prefab.GetComponent<CookingStation>();
                if (station != null)
                    Note(string.Format("probe {0}: cooking station requireFire {1} useFuel {2} fireCheckRadius {3}", name, station.m_requireFire, station.m_useFuel, station.m_fireCheckRadius));
            }
            // Logs place effects and comfort for three furnishing prefabs; names that are missing
            // or have no Piece are skipped silently.
            foreach (string name in new[] { "bed", "rug_deer", "piece_bed02" })
            {
                Piece piece = ZNetScene.instance.GetPrefab(name)?.GetComponent<Piece>();
                if (piece != null)
                    Note(string.Format("probe {0}: place effects {1} comfort {2} {3}", name, string.Join(",", piece.m_placeEffect.m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => e.m_prefab.name)), piece.m_comfort, piece.m_comfortGroup));
            }
            GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            Transform attach = hammer != null ? hammer.transform.Find("attach") : null;
            if (attach != null)
            {
                // Logs each mesh under the hammer's attach point with its offset and rotation
                // relative to attach, together with its bounds and scale.
                foreach (MeshFilter mesh in attach.GetComponentsInChildren<MeshFilter>(true))
                    Note("probe hammer attach: " + mesh.name + " local " + attach.InverseTransformPoint(mesh.transform.position).ToString("0.00") + " rot " + (Quaternion.Inverse(attach.rotation) * mesh.transform.rotation).eulerAngles.ToString("0") + " bounds " + mesh.sharedMesh.bounds.size.ToString("0.00") + " scale " + mesh.transform.lossyScale.ToString("0.00"));
            }
        }

        void CampRegistration(Player p)
        {
            // Stays null if the Hammer prefab or its table is missing, and then the "not in the
            // hammer" check fails for every kind.
            PieceTable hammerTable = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            foreach (TentKind k in TentKind.All)
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(k.Item);
                GameObject piecePrefab = ZNetScene.instance.GetPrefab(k.Piece);
                ItemDrop item = itemPrefab?.GetComponent<ItemDrop>();
                Piece piece = piecePrefab?.GetComponent<Piece>();
                // Matches the recipe by item prefab name and takes the first match only.
                Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == k.Item);
                PieceTable table = item?.m_itemData.m_shared.m_buildPieces;
                // The tent's own table must hold exactly one piece, its own pitched prefab, and
                // must not allow removing pieces.
                bool ownTable = table != null && table.m_pieces.Count == 1 && table.m_pieces[0] == piecePrefab && !table.m_canRemovePieces;
                // Exactly one requirement: the tent item itself, amount 1, recovered on removal,
                // so taking the tent down gives the item back.
                bool costsItself = piece != null && piece.m_resources.Length == 1 && piece.m_resources[0].m_resItem == item && piece.m_resources[0].m_amount == 1 && piece.m_resources[0].m_recover;
                Note(string.Format("{0}: {1}, weight {2}, type {3}, ", k.Item, Localization.instance.Localize("$" + k.Item), item?.m_itemData.m_shared.m_weight, item?.m_itemData.m_shared.m_itemType)
                    + "recipe "
                    + (recipe == null ? "none" : string.Join(",", recipe.m_resources.Select(x => x.m_resItem.name + ":" + x.m_amount)) + " at " + recipe.m_craftingStation?.name + " " + recipe.m_minStationLevel)
                    + ", "
                    + string.Format("comfort {0} {1}, burnable {2}, rain wear {3}", piece?.m_comfort, piece?.m_comfortGroup, piecePrefab?.GetComponent<WearNTear>()?.m_burnable, piecePrefab?.GetComponent<WearNTear>()?.m_noRoofWear));
                Check(item != null && piece != null && ownTable && costsItself && item.m_itemData.m_shared.m_icons.Length != 0 && item.m_itemData.m_shared.m_icons[0] != null && piece.m_icon != null, k.Item + ": item with icon, its own piece table of one piece (nothing to remove with it), the pitched piece costs the item itself");
                // Only the number of comma-separated entries in DefaultRecipe is compared, so
                // "A:2,B:3" needs two resources; names and amounts are not checked.
                Check(recipe != null && recipe.m_enabled && recipe.m_craftingStation != null && recipe.m_craftingStation.name == k.DefaultStation && recipe.m_minStationLevel == k.DefaultLevel && recipe.m_resources.Length == k.DefaultRecipe.Split(',').Length, string.Format("{0}: recipe at {1} {2} ({3})", k.Item, k.DefaultStation, k.DefaultLevel, k.DefaultRecipe));
                Check(hammerTable != null && !hammerTable.m_pieces.Contains(piecePrefab), k.Item + ": not in the hammer");
                // Counts every transform tagged snappoint, inactive ones included, and needs
                // exactly 6.
                Check(piece != null && piece.m_canRotate && piece.m_canBeRemoved && piecePrefab.GetComponentsInChildren<Transform>(true).Count(t => t.CompareTag("snappoint")) == 6, k.Item + ": turns, can be removed, 6 snap points");
                if (item != null && item.m_itemData.m_shared.m_icons.Length != 0)
                    SaveIcon(item.m_itemData.m_shared.m_icons[0], "camp_icon_" + k.Item);
            }

            // First throws if no recipe makes the first kind's item.
            Recipe hide = ObjectDB.instance.m_recipes.First(x => x.m_item != null && x.m_item.name == TentKind.All[0].Item);
            string hideName = hide.m_item.m_itemData.m_shared.m_name;
            p.UpdateKnownRecipesList();
            bool atStart = p.IsRecipeKnown(hideName);
            bool midway = false;
            // Teaches the materials one at a time; midway turns true if the recipe unlocks after
            // any of them, the last one included.
            foreach (Piece.Requirement req in hide.m_resources)
            {
                p.AddKnownItem(req.m_resItem.m_itemData);
                p.UpdateKnownRecipesList();
                if (p.IsRecipeKnown(hideName))
                    midway = true;
            }
            bool withMaterials = p.IsRecipeKnown(hideName);
            // The station is taught only after all materials, so withStation shows whether the
            // station was the missing condition.
            p.AddKnownStation(hide.m_craftingStation);
            p.UpdateKnownRecipesList();
            bool withStation = p.IsRecipeKnown(hideName);
            Recipe group = ObjectDB.instance.m_recipes.First(x => x.m_item != null && x.m_item.name == TentKind.All[2].Item);
            // The materials and station taught here stay known for the rest of the run.
            Check(!atStart && !midway && !withMaterials && withStation && !p.IsRecipeKnown(group.m_item.m_itemData.m_shared.m_name), string.Format("A1 unlock: hide tent unknown on a fresh character ({0}), not after the materials alone ({1}), known with the workbench ({2}); the group tent still unknown", atStart, withMaterials, withStation));
        }

        /// <summary>
        /// Searches rings of radius 0, 2, …, 38 m around want, one point at the centre and then 16
        /// points 22.5° apart on each ring, up to 305 candidates. It returns the first point that
        /// is clear of the taken spots, flat and dry, and free of obstacles.
        /// </summary>
        static Vector3 EvenSpot(Vector3 want, float hx, float hz, float tol, List<(Vector3, float)> taken, float r = 0f)
        {
            for (float dist = 0f; dist < 40f; dist += 2f)
            {
                for (int i = 0; i < (dist == 0f ? 1 : 16); i++)
                {
                    float angle = i * Mathf.PI * 2f / 16f;
                    Vector3 at = want + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                    // A candidate is skipped if it lies closer in XZ to a taken spot than the two
                    // radii added together.
                    if (taken.Any(t => Utils.DistanceXZ(t.Item1, at) < t.Item2 + r))
                        continue;
                    float low = float.MaxValue;
                    float high = float.MinValue;
                    // Samples a 7×7 grid over the footprint, from -hx to +hx and -hz to +hz in
                    // steps of a third, to find the lowest and highest ground.
                    for (int ix = -3; ix <= 3; ix++)
                    {
                        for (int iz = -3; iz <= 3; iz++)
                        {
                            float height = ZoneSystem.instance.GetGroundHeight(at + new Vector3(hx * ix / 3f, 0f, hz * iz / 3f));
                            low = Mathf.Min(low, height);
                            high = Mathf.Max(high, height);
                        }
                    }
                    // Rejects the point if the height spread reaches tol or if the lowest sample
                    // is within 1 m of water level.
                    if (high - low >= tol || low <= ZoneSystem.instance.m_waterLevel + 1f)
                        continue;
                    Vector3 ground = Ground(at);
                    // The axis-aligned box spans 0.2 m to 3 m above the ground with a 1.5 m margin
                    // around the footprint; terrain heightmaps and characters, the player
                    // included, do not count as blockers.
                    bool blocked = Physics.OverlapBox(ground + Vector3.up * 1.6f, new Vector3(hx + 1.5f, 1.4f, hz + 1.5f), Quaternion.identity, LayerMask.GetMask("static_solid", "Default", "piece", "Default_small", "vehicle"), QueryTriggerInteraction.Ignore)
                        .Any(x => x.GetComponent<Heightmap>() == null && x.GetComponentInParent<Character>() == null);
                    if (!blocked)
                        return ground;
                }
            }
            // If no candidate passes, it falls back to the ground under want even though that spot
            // may be uneven or blocked.
            return Ground(want);
        }

        IEnumerator CampPlaceAll(Player p, Inventory inv, Vector3 c)
        {
            var taken = new List<(Vector3, float)>();
            // kind indexes TentKind.All and kind 3 is pitched twice; turn counts rotation steps of
            // 22.5°, so 3 means 67.5°.
            var spots = new (int kind, Vector3 at, int turn)[]
            {
                (2, c + new Vector3(-11f, 0f, 11f), 0),
                (1, c + new Vector3(1f, 0f, 11f), 0),
                (0, c + new Vector3(10f, 0f, 11f), 3),
                (3, c + new Vector3(-7f, 0f, -7f), 0),
                (3, c + new Vector3(7f, 0f, -7f), 0),
            };
            int idx = 0;
            foreach (var spot in spots)
            {
                TentKind k = TentKind.All[spot.kind];
                int turn = spot.turn;
                // Keep-clear radius: half the longer side plus 2.2 m, so for example W 4 and L 3
                // give 4.2 m.
                float rad = Mathf.Max(k.W, k.L) * 0.5f + 2.2f;
                // Awning tents get 0.5 m of height tolerance, the others 0.3 m.
                Vector3 target = EvenSpot(spot.at, k.W * 0.5f, k.L * 0.5f, k.Awning ? 0.5f : 0.3f, taken, rad);
                // Recorded before placing, so later spots keep their distance even if this
                // placement fails.
                taken.Add((target, rad));
                ClearArea(target, rad + 2f);
                // Stands the player on the -z side, half the tent length plus 3.5 m back from the
                // target.
                Stand(p, target + new Vector3(0f, 0f, -(k.L * 0.5f + 3.5f)));
                p.m_maxAirAltitude = p.transform.position.y;
                yield return new WaitForSeconds(0.5f);
                // Equipping the tent item is what must open placement mode with the tent piece.
                ItemDrop.ItemData tent = Give(inv, k.Item);
                p.EquipItem(tent, true);
                yield return EqWait(() => p.InPlaceMode(), 3f);
                Piece selected = p.GetSelectedPiece();
                Check(p.InPlaceMode() && selected != null && selected.name == k.Piece, k.Item + ": in the hand it opens the placement mode with " + selected?.name);
                PlayerController pc = p.GetComponent<PlayerController>();
                // Player input is switched off while aiming so that it cannot change the aim or
                // rotation set by the test.
                if (pc != null)
                    pc.enabled = false;
                // Rotation is set in wheel steps; the placed yaw is checked later against turn ×
                // 22.5°.
                p.m_placeRotation = turn;
                yield return StartCoroutine(HAim(p, target));
                yield return new WaitForSeconds(0.4f);
                // Retries only once, and only if the placement patches gave no reason, so a
                // refusal they explain is reported as it stands.
                if (p.m_placementStatus != Player.PlacementStatus.Valid && CampPatches.GhostReason == null)
                {
                    Transform cam = GameCamera.instance.transform;
                    IEnumerable<string> hits = Physics.RaycastAll(cam.position, cam.forward, 50f, p.m_placeRayMask)
                        .OrderBy(h => h.distance)
                        .Take(3)
                        .Select(h => h.collider.name + "@" + h.distance.ToString("0.0"));
                    Note(string.Format("{0}: the game refuses the spot ({1}); ray hits {2}; trying 5 m further", k.Item, p.m_placementStatus, string.Join(", ", hits)));
                    // Drops this tent's own entry so that the new search is not blocked by the
                    // refused spot.
                    taken.RemoveAt(taken.Count - 1);
                    // Searches again from 5 m in +x and 3 m in +z with the looser 0.5 m tolerance,
                    // whatever the kind.
                    target = EvenSpot(target + new Vector3(5f, 0f, 3f), k.W * 0.5f, k.L * 0.5f, 0.5f, taken, rad);
                    taken.Add((target, rad));
                    ClearArea(target, rad + 2f);
                    Stand(p, target + new Vector3(0f, 0f, -(k.L * 0.5f + 3.5f)));
                    p.m_maxAirAltitude = p.transform.position.y;
                    yield return new WaitForSeconds(0.5f);
                    yield return StartCoroutine(HAim(p, target));
                    yield return new WaitForSeconds(0.4f);
                }
                GameObject ghost = p.m_placementGhost;
                string status = p.m_placementStatus.ToString();
                string colour = GhostColour(ghost);
                // The ghost colour text must start with "normal"; the patch's reason and last
                // blocker are added to the message when one was recorded.
                Check(ghost != null && ghost.activeSelf && status == "Valid" && colour.StartsWith("normal"), k.Item + ": ghost shown, status " + status + ", colour " + colour + (CampPatches.GhostReason != null ? ", reason " + CampPatches.GhostReason + " " + CampPatches.LastBlocker : ""));
                if (idx == 0)
                {
                    // Only for the first tent, and the tent is aimed at again afterwards before
                    // anything is placed.
                    yield return StartCoroutine(HudShot("camp_ghost_valid", p, target + Vector3.up * 1.5f, 0.6f));
                    yield return StartCoroutine(HAim(p, target));
                    yield return new WaitForSeconds(0.3f);
                }
                // Pieces that already exist are noted so that Newest can only return the piece
                // this click creates.
                var before = new HashSet<Piece>(FindObjectsByType<Piece>(FindObjectsSortMode.None));
                // Full stamina, a cleared tool-use time and a place-press time of now act as a
                // place press that the player handles in the next frames.
                p.m_stamina = p.GetMaxStamina();
                p.m_lastToolUseTime = -999f;
                p.m_placePressedTime = Time.time;
                yield return null;
                yield return null;
                yield return new WaitForSeconds(0.8f);
                // Looks within 3 m of the target for a new piece whose name starts with the tent's
                // piece name.
                Piece made = Newest<Piece>(target, 3f, x => x.name.StartsWith(k.Piece), before);
                // Counts the remaining items by their shared name "$" + item; pitching must leave
                // none.
                int left = inv.GetAllItems().Count(i => i.m_shared.m_name == "$" + k.Item);
                Check(made != null && left == 0 && p.GetRightItem() == null && !p.InPlaceMode(), string.Format("{0}: click pitched it ({1}), the item is used up ({2} left) and out of the hand ({3})", k.Item, made != null ? Vector3.Distance(made.transform.position, target).ToString("0.00") + " m from the aim" : "nothing", left, p.GetRightItem()?.m_shared.m_name ?? "empty"));
                if (made != null)
                {
                    float yaw = made.transform.rotation.eulerAngles.y;
                    Quaternion stored = made.GetComponent<ZNetView>().GetZDO().GetRotation();
                    // Checks both the transform and the stored ZDO rotation; with turn 3 both must
                    // be within 0.5° of 67.5°.
                    Check(Mathf.Abs(Mathf.DeltaAngle(yaw, turn * 22.5f)) < 0.5f && Mathf.Abs(Mathf.DeltaAngle(stored.eulerAngles.y, turn * 22.5f)) < 0.5f, string.Format("{0}: turned {1} wheel steps = {2:0.0}° (ZDO {3:0.0}°)", k.Item, turn, yaw, stored.eulerAngles.y));
                    // Keyed by spot index 0–4, not by kind, so the two kind-3 tents get separate
                    // entries.
                    _campAt[idx] = made.transform.position;
                    yield return new WaitForSeconds(2.5f);
                    CampRopes ropes = made.GetComponentInChildren<CampRopes>();
                    if (ropes != null)
                    {
                        List<Vector3> pegs = ropes.PegsWorld();
                        // Worst vertical gap between a peg and the ground height below it; 0.05 m
                        // logs as "5 cm".
                        float worst = pegs.Count == 0 ? 0f : pegs.Max(x => Mathf.Abs(x.y - ZoneSystem.instance.GetGroundHeight(x)));
                        Check(pegs.Count > 0 && worst < 0.08f, string.Format("{0}: {1} guy ropes pegged into the ground (worst {2:0} cm off)", k.Item, pegs.Count, worst * 100f));
                    }
                }
                // When nothing was pitched, the hand and inventory are cleared of this tent so the
                // next spot starts empty.
                if (made == null)
                {
                    if (p.GetRightItem() != null)
                        p.UnequipItem(p.GetRightItem(), true);
                    foreach (ItemDrop.ItemData stray in inv.GetAllItems().Where(i => i.m_shared.m_name == "$" + k.Item).ToList())
                        inv.RemoveItem(stray);
                }
                if (pc != null)
                    pc.enabled = true;
                idx++;
            }
        }

        /// <summary>
        /// Finds the piece pitched at spot idx: a piece whose name starts with "fg_" within 0.3 m
        /// of the stored position. It returns null if that spot never recorded a tent or if the
        /// piece is gone, and takes the first match from an unsorted search.
        /// </summary>
        Piece CampPiece(int idx)
        {
            if (!_campAt.TryGetValue(idx, out Vector3 at))
                return null;
            return FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(x => x.name.StartsWith("fg_") && Vector3.Distance(x.transform.position, at) < 0.3f)
                .FirstOrDefault();
        }
    }
}
