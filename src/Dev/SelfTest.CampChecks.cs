/*
 * Runs in-game checks on the camping tents, one coroutine per scenario. Each check drives the live
 * player, passes a condition and a message to Check, and records extra detail with Note and
 * screenshots. CampGhosts tests refused placement. CampInside measures each pitched tent with
 * raycasts and capsule overlaps, then walks the player in. CampSleep claims places and sleeps,
 * calls CampWarmTogether and CampComfort, and then tests getting up, packing, the fire rule and
 * the group tent. CampWear damages and repairs a tent. All but CampGhosts need tents already
 * pitched at CampPiece indices 0 to 2, and the Cfg flags they toggle are set back to true.
 */
using FeelGood.Camp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Equips the tent item of TentKind.All[1] and aims its ghost first at a stone wall, then
        /// at sloped ground. Each time placement must be refused with the reason CampPatches
        /// reports, and a simulated click on the red ghost must build nothing. At the end the item
        /// is removed and the player is returned to c.
        /// </summary>
        private IEnumerator CampGhosts(Player p, Inventory inv, Vector3 c)
        {
            TentKind k = TentKind.All[1];
            ItemDrop.ItemData item = Give(inv, k.Item);
            Vector3 wallAt = EvenSpot(c + new Vector3(0f, 0f, -22f), 3f, 3f, 0.3f, new List<(Vector3, float)>(), 0f);
            ClearArea(wallAt, 8f);
            // The wall is offset 0.6 m and 0.3 m from wallAt, so a ghost aimed at wallAt overlaps
            // it.
            GameObject wall = Object.Instantiate(ZNetScene.instance.GetPrefab("stone_wall_2x1"), wallAt + new Vector3(0.6f, 0f, 0.3f), Quaternion.Euler(0f, 30f, 0f));
            Stand(p, wallAt + new Vector3(0f, 0f, -6f));
            // Resets the highest airborne height to the new position, so the jump made by Stand is
            // not counted as a fall.
            p.m_maxAirAltitude = p.transform.position.y;
            p.EquipItem(item, true);
            yield return EqWait(() => p.InPlaceMode(), 3f);
            PlayerController pc = p.GetComponent<PlayerController>();
            // Stops real input from turning the view while HAim steers it; the controller is
            // re-enabled during the cleanup at the end.
            if (pc != null) pc.enabled = false;
            // Fixes the ghost's rotation step at 0, so its footprint against the wall is the same
            // on every run.
            p.m_placeRotation = 0;
            yield return StartCoroutine(HAim(p, wallAt));
            yield return new WaitForSeconds(0.4f);
            string reason = CampPatches.GhostReason;
            Check(p.m_placementStatus != Player.PlacementStatus.Valid && reason == "fg_camp_blocked" && GhostColour(p.m_placementGhost) == "red",
                string.Format("ghost against a stone wall: {0}, {1} ({2}), {3}", p.m_placementStatus, reason, CampPatches.LastBlocker, GhostColour(p.m_placementGhost)));
            yield return StartCoroutine(HudShot("camp_ghost_blocked", p, wallAt + Vector3.up * 1.5f, 0.6f));
            // Aims again so the ghost is on the wall when the click is simulated.
            yield return StartCoroutine(HAim(p, wallAt));
            // Snapshot of existing pieces, passed to Newest so that only a piece created by the
            // click can fail the check.
            var before = new HashSet<Piece>(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None));
            // Clears the tool cooldown and marks the place button as pressed now. The two frames
            // and 0.6 s that follow give the game time to act on the press.
            p.m_lastToolUseTime = -999f;
            p.m_placePressedTime = Time.time;
            yield return null;
            yield return null;
            yield return new WaitForSeconds(0.6f);
            // Passes only if no new piece whose name starts with k.Piece appears within 4 m, and
            // the tent item (shared name "$" + k.Item) is still in the inventory.
            Check(Newest<Piece>(wallAt, 4f, x => x.name.StartsWith(k.Piece), before) == null
                && inv.GetAllItems().Any(i => i.m_shared.m_name == "$" + k.Item),
                "a click on the red ghost builds nothing, the tent stays in the hand");
            Remove(wall.transform);

            // Searches rings of radius 20, 24, … 72 m around c, 24 directions 15° apart;
            // Vector3.zero means not found and also ends the outer loop.
            Vector3 slope = Vector3.zero;
            for (float radius = 20f; radius < 75f && slope == Vector3.zero; radius += 4f)
            {
                for (int step = 0; step < 24; step++)
                {
                    float angle = step * Mathf.PI / 12f;
                    Vector3 at = c + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    float west = ZoneSystem.instance.GetGroundHeight(at + new Vector3(-1.7f, 0f, 0f));
                    float east = ZoneSystem.instance.GetGroundHeight(at + new Vector3(1.7f, 0f, 0f));
                    float south = ZoneSystem.instance.GetGroundHeight(at + new Vector3(0f, 0f, -1.8f));
                    float north = ZoneSystem.instance.GetGroundHeight(at + new Vector3(0f, 0f, 1.8f));
                    // Rise is the larger of the height differences across 3.4 m east-west and 3.6
                    // m north-south. Example: west 31.0 and east 29.5 with a flat north-south give
                    // 1.5, which is accepted if the lower side is more than 1 m above water level.
                    float rise = Mathf.Max(Mathf.Abs(west - east), Mathf.Abs(south - north));
                    if (rise > 1.3f && rise < 3f && Mathf.Min(west, east) > ZoneSystem.instance.m_waterLevel + 1f)
                    {
                        slope = Ground(at);
                        break;
                    }
                }
            }
            // A missing slope is only noted, not failed, so terrain without a slope does not fail
            // the run.
            if (slope == Vector3.zero)
            {
                Note("no slope found for the uneven-ground ghost");
            }
            else
            {
                ClearArea(slope, 8f);
                Stand(p, slope + new Vector3(0f, 0f, -5f));
                p.m_maxAirAltitude = p.transform.position.y;
                yield return StartCoroutine(HAim(p, slope));
                yield return new WaitForSeconds(0.4f);
                reason = CampPatches.GhostReason;
                // Either refusal reason counts, since a slope can be rejected as too steep or for
                // its ground.
                Check(p.m_placementStatus != Player.PlacementStatus.Valid && (reason == "fg_camp_steep" || reason == "fg_camp_ground"),
                    string.Format("ghost on a slope: {0}, {1}", p.m_placementStatus, reason));
                yield return StartCoroutine(HudShot("camp_ghost_slope", p, slope + Vector3.up * 1.2f, 0.6f));
            }
            p.UnequipItem(item, true);
            inv.RemoveItem(item);
            if (pc != null) pc.enabled = true;
            Stand(p, c);
            p.m_maxAirAltitude = p.transform.position.y;
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// For tents 0 to 2, checks that every place has a roof and at least 80 % cover. For kinds
        /// with positive Hw it also measures head room, checks the walkway with capsule overlaps
        /// and drives the player in through the door. A missing tent fails and the loop moves on to
        /// the next index.
        /// </summary>
        private IEnumerator CampInside(Player p)
        {
            for (int idx = 0; idx < 3; idx++)
            {
                Piece piece = CampPiece(idx);
                Tent tent = piece != null ? piece.GetComponent<Tent>() : null;
                if (tent == null)
                {
                    Check(false, "tent " + idx + " pitched");
                    continue;
                }
                TentKind k = tent.Kind;
                for (int i = 0; i < tent.Count; i++)
                {
                    tent.Exposure(i, out float cover, out bool roof);
                    Check(roof && cover >= 0.8f, string.Format("{0} place {1}: roof {2}, cover {3:0} % (vanilla needs 80 %)", k.Item, i + 1, roof, cover * 100f));
                }
                // Kinds with Hw of zero or less get only the cover check.
                if (k.Hw <= 0f) continue;

                Transform tr = tent.transform;
                float headRoom = float.MaxValue;
                // Only the piece layer is queried, and hits are then limited to the tent's own
                // child colliders.
                int mask = LayerMask.GetMask("piece");
                // Samples in 0.25 m steps along three lanes at x = -0.575, 0 and 0.575, which
                // makes a walkway 1.15 m wide. Rays start 0.3 m up, so hit.distance + 0.3 is the
                // height above the floor, and 9 means nothing was hit. Example: with L = 4, z runs
                // from -1.8 to 2.2, but only samples up to 2.0 count toward headRoom.
                for (float z = -k.L * 0.5f + 0.2f; z <= k.L * 0.5f + 0.3f; z += 0.25f)
                {
                    foreach (float x in new[] { -0.575f, 0f, 0.575f })
                    {
                        Vector3 from = tr.TransformPoint(new Vector3(x, 0.3f, z));
                        float clear = 9f;
                        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.up, 9f, mask, QueryTriggerInteraction.Ignore))
                        {
                            if (hit.collider.transform.IsChildOf(tr))
                                clear = Mathf.Min(clear, hit.distance + 0.3f);
                        }
                        if (z <= k.L * 0.5f)
                            headRoom = Mathf.Min(headRoom, clear);
                    }
                }
                Check(headRoom >= 2.3f, string.Format("{0}: head room over the 1.15 m walkway at least {1:0.00} m (B11: 2.3 m)", k.Item, headRoom));

                // Path runs from 0.8 m outside the front end inward to 0.5 m from the back in 0.2
                // m steps, then to each stand point. A capsule of radius 0.3 from 0.5 to 1.7 m at
                // each point stands in for a standing player. Colliders tagged "leaky" are
                // ignored, and hitName keeps the last hit.
                int hits = 0;
                string hitName = "";
                var path = new List<Vector3>();
                for (float z = k.L * 0.5f + 0.8f; z >= -k.L * 0.5f + 0.5f; z -= 0.2f)
                    path.Add(new Vector3(0f, 0f, z));
                for (int i = 0; i < tent.Count; i++)
                    path.Add(tr.InverseTransformPoint(tent.StandPoint(i).position));
                foreach (Vector3 local in path)
                {
                    Vector3 at = tr.TransformPoint(local);
                    foreach (Collider col in Physics.OverlapCapsule(at + Vector3.up * 0.5f, at + Vector3.up * 1.7f, 0.3f, mask, QueryTriggerInteraction.Ignore))
                    {
                        if (col.transform.IsChildOf(tr) && !col.CompareTag("leaky"))
                        {
                            hits++;
                            hitName = col.name;
                        }
                    }
                }
                Check(hits == 0, string.Format("{0}: walkway from the door to every place free for a standing player ({1} hits {2})", k.Item, hits, hitName));

                // Starts 1.6 m beyond the front end, facing into the tent.
                Vector3 door = tr.TransformPoint(new Vector3(0f, 0f, k.L * 0.5f + 1.6f));
                Stand(p, door);
                p.m_maxAirAltitude = p.transform.position.y;
                p.transform.rotation = Quaternion.LookRotation(-tr.forward);
                PlayerController pctl = p.GetComponent<PlayerController>();
                if (pctl != null) pctl.enabled = false;
                yield return new WaitForSeconds(0.3f);
                // For 3.5 s the look direction and forward input are set again every frame, with
                // no jump flag, while the real controller is off.
                float until = Time.time + 3.5f;
                while (Time.time < until)
                {
                    p.SetLookDir(-tr.forward, 0f);
                    p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
                    yield return null;
                }
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                if (pctl != null) pctl.enabled = true;
                Vector3 inside = tr.InverseTransformPoint(p.transform.position);
                // Passes when the player ends more than 1 m inside the front edge and within 0.8 m
                // of the centre line.
                Check(inside.z < k.L * 0.5f - 1f && Mathf.Abs(inside.x) < 0.8f, k.Item + ": walked in through the door without a jump (ends " + inside.ToString("0.00") + " in the tent)");
                yield return StartCoroutine(MainShot("camp_inside_" + k.Item,
                    new Pose(tr.TransformPoint(new Vector3(0f, 1.6f, k.L * 0.5f - 0.3f)), Quaternion.LookRotation(tr.TransformDirection(new Vector3(0f, -0.25f, -1f)))), 70f, false));
                // Moves the player back out before the next tent.
                Stand(p, door);
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// Uses tent 1. It lights a fire, claims place 1 through hover and Interact, and adds other
        /// owners directly with Claim. It sleeps at night, runs CampWarmTogether and CampComfort
        /// while lying down, then tests getting up, pack-up rights, the fire requirement and the
        /// group tent. A missing tent or hover ends it early.
        /// </summary>
        private IEnumerator CampSleep(Player p)
        {
            Piece piece = CampPiece(1);
            Tent t = piece != null ? piece.GetComponent<Tent>() : null;
            if (t == null)
            {
                Check(false, "couple's tent for sleeping");
                yield break;
            }
            Transform tr = t.transform;
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // The fire pit stands 0.9 m to the side and 1.8 m beyond the front end. Fuel is
            // written to its ZDO so it burns, and 1.5 s are allowed before NearFire is read.
            GameObject fire = Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), Ground(tr.TransformPoint(new Vector3(0.9f, 0f, t.Kind.L * 0.5f + 1.8f))), Quaternion.identity);
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 10f);
            yield return new WaitForSeconds(1.5f);
            Check(t.NearFire(), "a camp fire before the door warms the tent (" + Vector3.Distance(fire.transform.position, tr.position).ToString("0.0") + " m from its middle)");
            Stand(p, tr.TransformPoint(new Vector3(0f, 0f, 0.6f)));
            p.m_maxAirAltitude = p.transform.position.y;
            yield return StartCoroutine(HudShot("camp_hover_claim", p, t.LiePoint(0).position, 1.2f));
            // The second shot repeats the aim with the right hand empty, and the hover read below
            // comes from it.
            if (p.GetRightItem() != null)
                p.UnequipItem(p.GetRightItem(), true);
            yield return StartCoroutine(HudShot("camp_hover_claim", p, t.LiePoint(0).position, 0.6f));
            GameObject hover = p.GetHoverObject();
            if (hover == null)
            {
                Check(false, "hover over the left bedroll: nothing under the crosshair");
                yield break;
            }
            string text = Plain(t.HoverText());
            Note("hover: " + text);
            // FreeSpotNear returning 0 means place 1 is the one offered.
            Check(hover != null && hover.GetComponentInParent<Tent>() == t && text.Contains(Lang.T("fg_tent_claim")) && t.FreeSpotNear(p) == 0,
                "hover over the left bedroll: the tent, 'take this place', place 1 chosen");
            p.Interact(hover, false, false);
            yield return new WaitForSeconds(0.5f);
            // After the claim the owner must be this profile's ID, the tent must be current and
            // the custom spawn must lie within 5 cm of SpawnPoint(0).
            Check(t.Owner(0) == profile.GetPlayerID() && t.IsCurrent() && Vector3.Distance(profile.GetCustomSpawnPoint(), t.SpawnPoint(0)) < 0.05f,
                "E: place 1 is mine (" + t.OwnerName(0) + ") and my spawn point is beside it");
            // Claim with an explicit ID and name stands for a second player. FreeSpotNear below 0
            // then means no place is left.
            t.Claim(1, 777000111L, "Freya");
            yield return new WaitForSeconds(0.3f);
            text = Plain(t.HoverText());
            Note("hover with two: " + text);
            Check(t.Owner(1) == 777000111L && text.Contains("Freya") && text.Contains("Tester") && t.FreeSpotNear(p) < 0, "a second player has place 2; both names in the hover");
            // A claim on place 0, which is already owned, must leave its owner unchanged.
            t.Claim(0, 777000222L, "Thief");
            yield return new WaitForSeconds(0.3f);
            Check(t.Owner(0) == profile.GetPlayerID(), "a taken place cannot be claimed again");
            // The Bed reporting IsCurrent must be this tent's component and spawn at its first
            // spawn point.
            Bed bed = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None).FirstOrDefault(b => b.IsCurrent());
            Check(bed != null && bed.GetComponent<Tent>() == t && Vector3.Distance(bed.GetSpawnPoint(), t.SpawnPoint(0)) < 0.05f, "the game's spawn lookup finds my place in the tent");

            // Forces time of day to 0.8 and sets the last sleep time to 60 s after the current
            // network time before using the bedroll.
            EnvMan.instance.m_debugTime = 0.8f;
            yield return new WaitForSeconds(1f);
            Game.instance.m_lastSleepTime = ZNet.instance.GetTimeSeconds() + 60d;
            yield return StartCoroutine(HudShot("camp_hover_sleep", p, t.LiePoint(0).position, 0.8f));
            hover = p.GetHoverObject();
            p.Interact(hover, false, false);
            yield return new WaitForSeconds(0.5f);
            bool inBed = p.InBed();
            float fromLie = Vector3.Distance(p.transform.position, t.LiePoint(0).position);
            // Requires being in bed within 15 cm of the lie point, and Tent.AttachedTo reporting
            // this tent and spot 0.
            Check(inBed && fromLie < 0.15f && Tent.AttachedTo(p, out int spot) == t && spot == 0, string.Format("E at night: lying on place 1 ({0:0} cm from the lie point)", fromLie * 100f));
            EnvMan.instance.m_debugTime = 0.5f;
            yield return new WaitForSeconds(3.5f);
            yield return StartCoroutine(MainShot("camp_sleeping", Look(t.LiePoint(0).position, 160f + tr.eulerAngles.y, 2.6f, 1.6f), 55f, false));
            yield return StartCoroutine(CampWarmTogether(p, t));
            CampComfort(t);

            // AttachStop gets up. After 1 s the player must be within 0.45 m horizontally of
            // StandPoint(0), and a 0.28 m capsule must overlap no non-leaky tent collider.
            p.AttachStop();
            yield return new WaitForSeconds(1f);
            Vector3 pos = p.transform.position;
            float fromStand = Utils.DistanceXZ(pos, t.StandPoint(0).position);
            Collider[] stuck = Physics.OverlapCapsule(pos + Vector3.up * 0.5f, pos + Vector3.up * 1.6f, 0.28f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore)
                .Where(x => x.transform.IsChildOf(tr) && !x.CompareTag("leaky")).ToArray();
            Check(!p.InBed() && fromStand < 0.45f && stuck.Length == 0, string.Format("getting up: stands beside the bedroll ({0:0.00} m from the stand point), inside nothing ({1})", fromStand, stuck.Length));

            // PackBlockedLocally returns null when packing is allowed, else a message. The creator
            // is switched to 999 for the second check and then restored.
            Piece tentPiece = t.GetComponent<Piece>();
            long creator = tentPiece.GetCreator();
            Check(t.PackBlockedLocally(p) == null, "the one who pitched it may pack it up although Freya has a place");
            tentPiece.m_creator = 999L;
            Check(t.PackBlockedLocally(p) == Lang.T("fg_tent_claimed"), "someone else may not while others have places in it");
            tentPiece.m_creator = creator;

            // With the fire gone both NearFire and FireOk must be false. FireOk must then pass
            // while TentNeedsFire is off, and afterward the flag is set to true regardless of its
            // earlier value.
            fire.GetComponent<ZNetView>().Destroy();
            yield return new WaitForSeconds(1.5f);
            bool noFire = !t.NearFire() && !t.FireOk(p);
            Cfg.TentNeedsFire.Value = false;
            bool allowed = t.FireOk(p);
            Cfg.TentNeedsFire.Value = true;
            Check(noFire && allowed, "without a fire no sleep; with TentNeedsFire off it is allowed");

            Piece groupPiece = CampPiece(0);
            Tent gt = groupPiece != null ? groupPiece.GetComponent<Tent>() : null;
            if (gt != null)
            {
                // Places 1 to 5 of tent 0 get IDs 888000001 to 888000005; the player then takes
                // place 0 through hover.
                for (int y = 1; y < 6; y++)
                    gt.Claim(y, 888000000L + y, "Viking" + y);
                yield return new WaitForSeconds(0.4f);
                Stand(p, gt.transform.TransformPoint(new Vector3(0f, 0f, 0.3f)));
                yield return StartCoroutine(HudShot("camp_hover_group", p, gt.LiePoint(0).position, 1f));
                p.Interact(p.GetHoverObject(), false, false);
                yield return new WaitForSeconds(0.5f);
                string groupText = Plain(gt.HoverText());
                Note("group hover: " + groupText);
                // Needs all six owners set, the digit 6 in the hover and no free place.
                Check(gt.Owner(0) == profile.GetPlayerID() && Enumerable.Range(0, 6).All(i => gt.Owner(i) != 0L) && groupText.Contains("6") && gt.FreeSpotNear(p) < 0,
                    "group tent: six players in six places, the hover counts 6 of 6");
                yield return new WaitForSeconds(0.3f);
                p.AttachStart(gt.LiePoint(0), gt.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
                Player one = CampTwin(gt, 3, "Bjorn");
                Player two = CampTwin(gt, 5, "Sigrid");
                yield return new WaitForSeconds(1f);
                int bonus = TentWarmth.BonusFor(p, out Player with);
                Check(bonus == 1 && (with == one || with == two), string.Format("group tent: with two others asleep the bonus is {0} (never more than 1)", bonus));
                ZNetScene.instance.Destroy(one.gameObject);
                ZNetScene.instance.Destroy(two.gameObject);
                p.AttachStop();
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>
        /// Spawns a Player prefab 1 m above the spawn point of a place, names it in its ZDO and
        /// attaches it to the lie point as if sleeping. The wakeup flag is cleared in the ZDO and
        /// the animator, the transform is snapped to the lie point, and the body is made kinematic
        /// with the Player component disabled so it stays put. The caller must destroy it.
        /// </summary>
        private Player CampTwin(Tent t, int spot, string name)
        {
            Player twin = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), t.SpawnPoint(spot) + Vector3.up, Quaternion.identity).GetComponent<Player>();
            twin.m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
            Animator anim = twin.GetComponentInChildren<Animator>();
            if (anim != null) anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            twin.AttachStart(t.LiePoint(spot), t.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
            twin.m_nview.GetZDO().Set(ZDOVars.s_wakeup, false);
            if (anim != null)
            {
                anim.SetBool("attach_bed", true);
                anim.SetBool("wakeup", false);
            }
            twin.transform.SetPositionAndRotation(t.LiePoint(spot).position, t.LiePoint(spot).rotation);
            twin.m_body.isKinematic = true;
            twin.enabled = false;
            return twin;
        }

        /// <summary>
        /// Removes Rested first, so the effect read back can only come from this wake. Switching
        /// sleep on and then off runs the game's wake-up path, and the resulting SE_Rested, or
        /// null, is returned.
        /// </summary>
        private static SE_Rested CampWake(Player p)
        {
            p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            p.SetSleeping(true);
            p.SetSleeping(false);
            return p.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested) as SE_Rested;
        }

        private IEnumerator CampWarmTogether(Player p, Tent t)
        {
            Check(TentWarmth.BonusFor(p, out Player _) == 0, "alone in the couple's tent: no warm-together bonus");
            Player partner = CampTwin(t, 1, "Freya");
            yield return new WaitForSeconds(2f);
            int bonus = TentWarmth.BonusFor(p, out Player with);
            Check(t.Occupant(1) == partner && bonus == 1 && with == partner,
                string.Format("someone on the other bedroll: bonus {0} with {1}", bonus, with != null ? with.GetPlayerName() : "nobody"));
            int comfort = p.GetComfortLevel();
            SE_Rested rested = CampWake(p);
            // Expected TTL is base + comfort × per-level, with comfort read before waking.
            // Example: base 300, 60 per level and comfort 4 give 540 s, and with the option off
            // 480 s is expected.
            float expected = rested != null ? rested.m_baseTTL + comfort * rested.m_TTLPerComfortLevel : -1f;
            Check(rested != null && TentWarmth.LastBonus == 1 && Mathf.Abs(rested.m_ttl - expected) < 1f && p.GetComfortLevel() == comfort,
                string.Format("waking together: Rested {0:0} s for comfort {1}+1 (expected {2:0}), comfort afterwards {3}",
                    rested != null ? rested.m_ttl : -1f, comfort, expected, p.GetComfortLevel()));
            Cfg.TentWarmTogether.Value = false;
            rested = CampWake(p);
            Check(rested != null && TentWarmth.LastBonus == 0 && Mathf.Abs(rested.m_ttl - (expected - rested.m_TTLPerComfortLevel)) < 1f
                && !Plain(t.HoverText()).Contains(Lang.T("fg_tent_warm_hint", 1)),
                string.Format("WarmTogether off: no bonus (Rested {0:0} s) and not promised in the hover", rested != null ? rested.m_ttl : -1f));
            Cfg.TentWarmTogether.Value = true;
            string text = Plain(t.HoverText());
            Check(text.Contains(Lang.T("fg_tent_comfort", 1)) && text.Contains(Lang.T("fg_tent_warm_hint", 1)), "the hover names comfort 1 and warm together +1");
            ZNetScene.instance.Destroy(partner.gameObject);
            yield return new WaitForSeconds(0.5f);
            CampWake(p);
            Check(TentWarmth.LastBonus == 0, "the partner gone: waking alone gives no bonus");
        }

        /// <summary>
        /// Compares the comfort of the four tent pieces against "bed" and "piece_bed02". The first
        /// two must not exceed the bed, the third must not exceed the dragon bed and the fourth
        /// must be 0, and the first three and the bed must all be in the Bed group. It then checks
        /// that adding a better bed raises the comfort level only by its margin over the best bed
        /// already in range.
        /// </summary>
        private void CampComfort(Tent t)
        {
            Piece bed = PieceOf("bed");
            Piece dragonBed = PieceOf("piece_bed02");
            Piece[] tents = TentKind.All.Select(k => PieceOf(k.Piece)).ToArray();
            bool ok = tents[0].m_comfort <= bed.m_comfort && tents[1].m_comfort <= bed.m_comfort && tents[2].m_comfort <= dragonBed.m_comfort && tents[3].m_comfort == 0
                && tents.Take(3).All(x => x.m_comfortGroup == Piece.ComfortGroup.Bed)
                && bed.m_comfortGroup == Piece.ComfortGroup.Bed;
            Check(ok, string.Format("comfort {0} against bed {1} and dragon bed {2}, all in the bed group",
                string.Join("/", tents.Select(x => x.m_comfort)), bed.m_comfort, dragonBed.m_comfort));
            Vector3 at = t.transform.position;
            var near = new List<Piece>();
            Piece.GetAllComfortPiecesInRadius(at, 10f, near);
            // Best Bed-group comfort within 10 m, or 0 when there is none.
            int bestBed = near.Where(x => x.m_comfortGroup == Piece.ComfortGroup.Bed).Select(x => x.GetComfort()).DefaultIfEmpty(0).Max();
            int before = SE_Rested.CalculateComfortLevel(true, at);
            GameObject extra = Object.Instantiate(dragonBed.gameObject, at + Vector3.up * 8f, Quaternion.identity);
            int after = SE_Rested.CalculateComfortLevel(true, at);
            ZNetScene.instance.Destroy(extra);
            // Example: best bed 2 and dragon bed 3 give one level more, and a best bed of 3 gives
            // no change.
            Check(after == before + Mathf.Max(0, dragonBed.m_comfort - bestBed),
                string.Format("a dragon bed beside tents: comfort {0} to {1} (best bed before {2}), only the best bed counts", before, after, bestBed));
        }

        /// <summary>
        /// Hits tent 2 with blunt damage of half its health at tool tier 10. Health must drop below
        /// 90 %, Repair must return true and health must then exceed 99 %. The broken model is then
        /// shown for a screenshot and the new one restored.
        /// </summary>
        private IEnumerator CampWear(Player p)
        {
            Piece pc = CampPiece(2);
            WearNTear w = pc != null ? pc.GetComponent<WearNTear>() : null;
            if (w == null)
            {
                Check(false, "hide tent for wear");
                yield break;
            }
            var hit = new HitData { m_point = pc.transform.position + Vector3.up };
            hit.m_damage.m_blunt = w.m_health * 0.5f;
            hit.m_toolTier = 10;
            w.Damage(hit);
            yield return new WaitForSeconds(0.6f);
            float hp = w.GetHealthPercentage();
            bool repaired = w.Repair();
            yield return new WaitForSeconds(0.6f);
            Check(hp < 0.9f && repaired && w.GetHealthPercentage() > 0.99f,
                string.Format("hide tent: damaged to {0:0} %, repaired to {1:0} %", hp * 100f, w.GetHealthPercentage() * 100f));
            w.m_new.SetActive(false);
            w.m_broken.SetActive(true);
            yield return StartCoroutine(MainShot("camp_tent1_broken", Look(pc.transform.position + Vector3.up * 0.4f, 160f + pc.transform.eulerAngles.y, 4f, 1.4f), 50f, false));
            w.m_broken.SetActive(false);
            w.m_new.SetActive(true);
        }
    }
}
