/*
 * Runs one long coroutine that tests the rune circle pair from start to end, inside the running
 * game, against the local player. Each stage leaves state that the next stage needs, so the order
 * matters: unlock, build two circles, pair them, travel both ways, be refused, translate, damage,
 * repair and remove. Results are passed to Check and Note, and a stage that can't go on ends the
 * coroutine early with yield break. Safe wraps any such coroutine so that an exception is recorded
 * as a failure instead of stopping its caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using FeelGood.Runes;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // Runes. The pair connects only to each other, carries the player
        // across, is refused with ore and under the world setting, breaks,
        // repairs and can be taken apart again.
        private IEnumerator RuneTest()
        {
            Player player = Player.m_localPlayer;
            // A fixed midday time and clear weather keep every run lit the same way.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
            // God mode keeps the player alive through the damage and travel steps.
            player.m_godMode = true;
            Vector3 ground = Ground(new Vector3(-194.3f, 0f, 113f));
            player.TeleportTo(ground + new Vector3(0f, 0.5f, -7f), Quaternion.identity, true);
            // The 90 s limit uses real time. The loop that follows then returns even if the
            // teleport never finishes.
            float until = Time.realtimeSinceStartup + 90f;
            // Waiting 2 s first gives the teleport time to begin before IsTeleporting is polled.
            yield return new WaitForSeconds(2f);
            while (player.IsTeleporting() && Time.realtimeSinceStartup < until) yield return null;
            yield return new WaitForSeconds(4f);

            ClearArea(ground, 60f);
            Stand(player, ground + new Vector3(0f, 0f, -7f));

            GameObject rune = ZNetScene.instance.GetPrefab("fg_runecircle");
            Check(rune != null, "RUNE prefab registered");
            // Every later step uses the prefab, so the test stops here without it.
            if (rune == null) yield break;
            Piece pieceInfo = rune.GetComponent<Piece>();
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Check(Game.instance.PortalPrefabHash.Contains(RuneCirclePiece.Hash), "RUNE the game counts it as a portal (saved, sent and paired by the server)");
            Check(hammer.m_pieces.Contains(rune) && pieceInfo.m_icon != null && pieceInfo.m_enabled, "RUNE in the Hammer table with an icon");
            // Logged, not checked, so a change of cost or station shows in the report without
            // failing it.
            Note("cost " + string.Join(", ", pieceInfo.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)) + "; station " + (pieceInfo.m_craftingStation != null ? pieceInfo.m_craftingStation.name : "none") + "; place effect " + string.Join(", ", pieceInfo.m_placeEffect.m_effectPrefabs.Select(e => e.m_prefab != null ? e.m_prefab.name : "-")));
            Check(!player.HaveRequirements(pieceInfo, Player.RequirementMode.IsKnown), "RUNE locked for a fresh character");
            // The station is marked known first, so the unlock checks below vary only the
            // materials.
            if (pieceInfo.m_craftingStation != null) player.m_knownStations[pieceInfo.m_craftingStation.m_name] = 1;
            for (int mat = 0; mat < pieceInfo.m_resources.Length; mat++)
            {
                // Step 0 is skipped because the check before the loop already covers it. With 3
                // materials this checks "1 of 3" and "2 of 3" as locked, and the check after the
                // loop covers all 3.
                if (mat > 0) Check(!player.HaveRequirements(pieceInfo, Player.RequirementMode.IsKnown), "RUNE still locked with " + mat + " of " + pieceInfo.m_resources.Length + " materials");
                player.AddKnownItem(pieceInfo.m_resources[mat].m_resItem.m_itemData);
            }
            Check(player.HaveRequirements(pieceInfo, Player.RequirementMode.IsKnown), "RUNE unlocked with all materials picked up");
            GameObject hammerPf = ObjectDB.instance.GetItemPrefab("Hammer");
            player.GetInventory().AddItem(hammerPf, 1);
            ItemDrop.ItemData hammerItem = player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == hammerPf.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // With no placement cost, the builds below need no materials in the inventory.
            player.SetNoPlacementCost(true);
            player.UpdateKnownRecipesList();
            PlayerController controller = player.GetComponent<PlayerController>();
            player.EquipItem(hammerItem, true);
            yield return new WaitForSeconds(0.5f);
            // The controller is turned off so real input can't override the scripted SetControls
            // calls, and the zero move stops any leftover motion.
            if (controller != null) controller.enabled = false;
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);

            Vector3 spotOne = BuildSpot(ground, 1.5f, ground + Vector3.right * 100f, 8f);
            Vector3 spotTwo = BuildSpot(ground + new Vector3(14f, 0f, 0f), 1.5f, spotOne, 10f);
            // Both are built by the hammer's wheel key, exactly as a
            // player would.
            RuneCircle circleOne = null;
            RuneCircle circleTwo = null;
            Vector3[] spots = { spotOne, spotTwo };
            for (int n = 0; n < spots.Length; n++)
            {
                Stand(player, spots[n] + new Vector3(0f, 0f, -5f));
                // The returned bool is kept and checked as "ghost shown" together with the ghost
                // itself.
                bool ghostUp = player.SetSelectedPiece(pieceInfo);
                yield return new WaitForSeconds(0.4f);
                player.m_placeRotation = 3;
                yield return StartCoroutine(HAim(player, spots[n]));
                yield return new WaitForSeconds(0.3f);
                // When the status isn't Valid, PlaceDiag runs so the report shows why.
                Check(ghostUp && player.m_placementGhost != null && player.m_placementStatus.ToString() == "Valid", "RUNE ghost shown, status " + player.m_placementStatus);
                if (player.m_placementStatus != Player.PlacementStatus.Valid) PlaceDiag(player, spots[n]);
                // Full stamina, a cleared tool cooldown and the place key stamped as pressed at
                // this moment let the game's own placement code do the build.
                player.m_stamina = player.GetMaxStamina();
                player.m_lastToolUseTime = -999f;
                player.m_placePressedTime = Time.time;
                yield return new WaitForSeconds(1.2f);
                // The new circle is found by position: the first RuneCircle within 1 m of the
                // target spot.
                RuneCircle built = FindObjectsByType<RuneCircle>(FindObjectsSortMode.None).FirstOrDefault(r => (r.transform.position - spots[n]).magnitude < 1f);
                Check(built != null, "RUNE the click builds it");
                if (built == null) yield break;
                // The placeRotation of 3 above, at 22.5° a step, gives 67.5°. DeltaAngle wraps, so
                // a yaw of -292.5 also passes.
                Check(Mathf.Abs(Mathf.DeltaAngle(built.transform.eulerAngles.y, 67.5f)) < 1f, "RUNE turned 3 steps with the wheel: " + built.transform.eulerAngles.y.ToString("0.0"));
                // The first circle built becomes circleOne and the second becomes circleTwo.
                if (circleOne == null) circleOne = built;
                else circleTwo = built;
            }
            player.UnequipItem(hammerItem, true);
            // Passing true to GetComponentsInChildren also counts inactive children whose name
            // starts with the prefix.
            Check(circleOne.GetComponentsInChildren<Transform>(true).Count(m => m.name.StartsWith("snap_")) == 10, "RUNE 10 snap points (corners, bottom, top, side middles)");

            TeleportWorld portalOne = circleOne.GetComponent<TeleportWorld>();
            TeleportWorld portalTwo = circleTwo.GetComponent<TeleportWorld>();
            yield return new WaitForSeconds(1.5f);

            // Only a tag both carry connects the two. Anything that simply
            // has a portal's name on it keeps working as a portal and the
            // circle waits on.
            Stand(player, ground + new Vector3(0f, 0f, -12f));
            // The wooden portal stands 9 m aside and gets the same tag as the first circle.
            GameObject portal = Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), Ground(ground + new Vector3(-9f, 0f, 3f)), Quaternion.identity);
            TeleportWorld lonePortal = portal.GetComponent<TeleportWorld>();
            portalOne.SetText("rt");
            lonePortal.SetText("rt");
            // The 7 s waits give the portal pairing time to run before the connections are read.
            yield return new WaitForSeconds(7f);
            Check(!portalOne.HaveTarget() && !lonePortal.HaveTarget(), "RUNE a circle and a portal with the same tag do not connect");
            yield return StartCoroutine(MainShot("rune_unconnected", Look(spotOne + Vector3.up * 0.1f, 180f, 3.5f, 2.2f), 45f, false));
            // The other circle carries the tag now too, and the pair is
            // both ways around.
            portalTwo.SetText("rt");
            yield return new WaitForSeconds(7f);
            ZDOID one = circleOne.GetComponent<ZNetView>().GetZDO().m_uid;
            ZDOID other = circleTwo.GetComponent<ZNetView>().GetZDO().m_uid;
            // Each circle's ZDO must name the other as its portal connection, in both directions.
            Check(circleOne.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == other && circleTwo.GetComponent<ZNetView>().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == one && !lonePortal.HaveTarget(), "RUNE the two circles are partners, the portal stays alone");
            // The portal is destroyed so that it plays no part in the travel steps.
            ZNetScene.instance.Destroy(portal);
            yield return new WaitForSeconds(1f);
            Check(circleOne.Brightness > 0.5f, "RUNE connected runes glow (" + circleOne.Brightness.ToString("0.00") + ")");
            yield return StartCoroutine(MainShot("rune_connected", Look(spotOne + Vector3.up * 0.1f, 180f, 3.5f, 2.2f), 45f, false));
            yield return StartCoroutine(MainShot("rune_top", Look(spotOne, 180f, 0.4f, 3.2f), 45f, false));
            yield return StartCoroutine(MainShot("rune_low", Look(spotOne + Vector3.up * 0.05f, 140f, 2f, 0.5f), 45f, false));
            // Dusk lasts for one picture only, and midday is restored right after it.
            EnvMan.instance.m_debugTime = 0.78f;
            yield return StartCoroutine(MainShot("rune_dusk", Look(spotOne + Vector3.up * 0.1f, 200f, 3.5f, 1.8f), 45f, false));
            EnvMan.instance.m_debugTime = 0.5f;

            // Hovering tells the name, the tag and that a step on it is
            // what runs the journey.
            Stand(player, spotOne + new Vector3(0f, 0f, -2.6f));
            yield return StartCoroutine(HudShot("rune_hover", player, spotOne + Vector3.up * 0.08f, 1.2f));
            string hover = Plain(portalOne.GetHoverText());
            Check(hover.Contains("Rune Circle") && hover.Contains("rt") && hover.Contains("Stand on it"), "RUNE hover: " + hover);
            Stand(player, spotOne + new Vector3(0f, 0f, -3f));
            yield return new WaitForSeconds(2.5f);

            // A short step across does nothing. It has to be walked onto
            // and then stood on until the journey begins.
            Stand(player, spotOne);
            yield return new WaitForSeconds(0.4f);
            Stand(player, spotOne + new Vector3(0f, 0f, -3f));
            yield return new WaitForSeconds(1.5f);
            Check(!player.IsTeleporting() && Vector3.Distance(player.transform.position, spotOne) < 5f, "RUNE a short step across does nothing");
            // The player faces +Z with a level pitch, so forward input walks from 3 m south
            // straight to the middle.
            player.SetLookDir(Vector3.forward, 0f);
            player.m_lookPitch = 0f;
            player.UpdateEyeRotation();
            float deadline = Time.realtimeSinceStartup + 6f;
            // The walk stops within 0.4 m of the middle or after 6 s. The check below allows 0.6 m
            // for overshoot.
            while (Utils.DistanceXZ(player.transform.position, spotOne) > 0.4f && Time.realtimeSinceStartup < deadline)
            {
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);

            Check(Utils.DistanceXZ(player.transform.position, spotOne) <= 0.6f, "RUNE walked onto it (" + Utils.DistanceXZ(player.transform.position, spotOne).ToString("0.00") + " m from the middle, " + (player.transform.position.y - spotOne.y).ToString("0.00") + " m up)");
            Check(!player.IsTeleporting(), "RUNE not at once");
            yield return new WaitForSeconds(0.2f);
            yield return StartCoroutine(MainShot("rune_near", Look(spotOne + Vector3.up * 0.4f, 160f, 3.5f, 1.8f), 45f, false));
            // stepOnAt marks one start time: up to 3 s for the journey to begin, and up to 60 s
            // counted from that same moment for it to end.
            float stepOnAt = Time.realtimeSinceStartup;
            while (!player.IsTeleporting() && Time.realtimeSinceStartup - stepOnAt < 3f) yield return null;
            Check(player.IsTeleporting(), "RUNE after the standing time the journey starts");
            while (player.IsTeleporting() && Time.realtimeSinceStartup - stepOnAt < 60f) yield return null;
            // Six seconds of staying on the partner shows the player isn't sent straight back.
            yield return new WaitForSeconds(6f);
            Check(Utils.DistanceXZ(player.transform.position, spotTwo) < 1f && !player.IsTeleporting(), "RUNE arrived on the partner and stays there 6 s (" + Utils.DistanceXZ(player.transform.position, spotTwo).ToString("0.00") + " m from its middle, no bounce back)");
            yield return StartCoroutine(HudShot("rune_arrived", player, spotTwo + new Vector3(0f, 0f, 1.5f), 1.2f));
            // Stepping off and back onto the partner must carry the player back to the first
            // circle.
            Stand(player, spotTwo + new Vector3(0f, 0f, -3f));
            yield return new WaitForSeconds(1f);
            Stand(player, spotTwo);
            yield return new WaitForSeconds(8f);
            Check(Utils.DistanceXZ(player.transform.position, spotOne) < 1f, "RUNE stepping off and on again goes back");

            // Ore in the inventory and the world setting both stop the
            // journey.
            GameObject copper = ObjectDB.instance.GetItemPrefab("CopperOre");
            player.GetInventory().AddItem(copper, 1);
            yield return StartCoroutine(RStepOn(player, spotOne));
            Check(Utils.DistanceXZ(player.transform.position, spotOne) < 1f, "RUNE with copper ore: no journey ('" + RMessage() + "')");
            // Every non-teleportable item is removed, not only the copper, so the next step fails
            // only because of the world key.
            foreach (ItemDrop.ItemData stray in player.GetInventory().GetAllItems().Where(i => !i.m_shared.m_teleportable).ToList()) player.GetInventory().RemoveItem(stray);
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoPortals);
            // The wait after setting or removing the key gives it time to take effect before
            // stepping on.
            yield return new WaitForSeconds(1f);
            yield return StartCoroutine(RStepOn(player, spotOne));
            Check(Utils.DistanceXZ(player.transform.position, spotOne) < 1f, "RUNE world setting 'no portals': no journey ('" + RMessage() + "')");
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoPortals);
            yield return new WaitForSeconds(1f);

            Stand(player, spotOne + new Vector3(0f, 0f, -2.6f));
            // English is restored after the German hover is read, so later hover text stays
            // English.
            Localization.instance.SetLanguage("German");
            yield return new WaitForSeconds(0.5f);
            yield return StartCoroutine(HudShot("rune_hover_de", player, spotOne + Vector3.up * 0.08f, 1.2f));
            string hoverDe = Plain(portalOne.GetHoverText());
            Check(hoverDe.Contains("Runenkreis") && hoverDe.Contains("Draufstellen"), "RUNE German hover: " + hoverDe);
            Localization.instance.SetLanguage("English");

            WearNTear wear = circleOne.GetComponent<WearNTear>();
            // Health goes to 20% in the ZDO, and the RPC tells every client, which lets the broken
            // visual show. A result of 0.2 is below the 0.3 limit.
            wear.m_nview.GetZDO().Set(ZDOVars.s_health, wear.m_health * 0.2f);
            wear.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", new object[] { wear.m_health * 0.2f });
            yield return new WaitForSeconds(1.5f);
            Check(wear.GetHealthPercentage() < 0.3f && wear.m_broken.activeSelf, "RUNE damaged: the broken state shows");
            yield return StartCoroutine(MainShot("rune_broken", Look(spotOne, 180f, 3f, 2.4f), 45f, false));

            Check(wear.Repair(), "RUNE repair accepted");
            // Both circles must still be at full health after 60 s.
            yield return new WaitForSeconds(60f);
            WearNTear wear2 = circleTwo.GetComponent<WearNTear>();
            Check(wear.GetHealthPercentage() > 0.99f && wear2.GetHealthPercentage() > 0.99f, "RUNE both stand after 60 s (" + wear.GetHealthPercentage().ToString("0.00") + " / " + wear2.GetHealthPercentage().ToString("0.00") + ")");
            Stand(player, spotOne + new Vector3(0f, 0f, -15f));
            List<ItemDrop> before = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToList();
            Dictionary<string, int> cost = circleOne.GetComponent<Piece>().m_resources.ToDictionary(r => r.m_resItem.m_itemData.m_shared.m_name, r => r.m_amount);
            Vector3 gone = circleOne.transform.position;
            circleOne.GetComponent<Piece>().m_creator = player.GetPlayerID();
            wear.Remove(false);
            yield return new WaitForSeconds(2f);
            // Drops within 3 m of the removed circle are summed by item name. Two stacks of 6 and
            // 4 of one material count as 10.
            Dictionary<string, int> got = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => (d.transform.position - gone).magnitude < 3f).GroupBy(d => d.m_itemData.m_shared.m_name).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
            // Each cost entry needs an exact match. Drops of items not in the cost don't fail the
            // check.
            Check(cost.All(r => got.ContainsKey(r.Key) && got[r.Key] == r.Value), "RUNE removal returns " + string.Join(", ", got.Select(g => g.Key + " " + g.Value)));
            yield return new WaitForSeconds(7f);
            // After the removal, the remaining circle must lose its target once pairing has had 7
            // s.
            Check(!portalTwo.HaveTarget(), "RUNE the partner is unconnected again after the removal");
            // The controller and placement cost are restored only when every step before them
            // passed.
            if (controller != null) controller.enabled = true;
            player.SetNoPlacementCost(false);
        }

        // Onto the circle from 3 m off and standing on it, as long as a journey back takes, so the
        // caller can tell whether one started.
        private IEnumerator RStepOn(Player p, Vector3 at)
        {
            Stand(p, at + new Vector3(0f, 0f, -3f));
            yield return new WaitForSeconds(1f);
            Stand(p, at);
            yield return new WaitForSeconds(8f);
        }

        // The message in the middle of the screen, or "" without a message HUD.
        private static string RMessage() =>
            Localization.instance.Localize(MessageHud.instance != null ? MessageHud.instance.m_messageCenterText.text : "");

        // A coroutine that throws is recorded in the report as a failure
        // and ends only itself, not the stage that runs it.
        private IEnumerator Safe(IEnumerator inner)
        {
            while (true)
            {
                bool more;
                // MoveNext is called inside try/catch by itself because C# forbids a yield return
                // inside a try block that has a catch.
                try { more = inner.MoveNext(); }
                catch (Exception e) { _report.Add("step failed: " + e); _fail++; yield break; }
                // When the inner coroutine finishes normally, this wrapper finishes too.
                if (!more) yield break;
                // Whatever the inner coroutine yields, such as a wait or a nested coroutine, is
                // passed on to Unity unchanged.
                yield return inner.Current;
            }
        }
    }
}
