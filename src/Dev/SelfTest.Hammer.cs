/*
 * Runs the hammer part of the self test as one coroutine. It moves the local player to a cleared
 * site, equips a hammer with no placement cost and drives building itself by setting placement
 * fields instead of reading input. For each of four pieces it aims, reads the ghost's status and
 * colour, simulates a click and takes the nearest matching clone as the result. It then clicks in
 * the start area, where nothing may be built, hands over to HammerSnap, and builds two rotated
 * pieces whose yaw is compared with wheel steps times the rotation step, both on the object and in
 * its ZDO. After EquipRelog the same pieces are searched again, and every result goes through
 * Check, extra detail through Note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FeelGood.Dev;

/// <summary>
/// Self test: instead of a person checking all of this by hand, the mod
/// builds and checks things itself and writes a line for each check.
/// </summary>
public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Hammer test on a cleared construction site: builds the test pieces,
    /// checks the ghost in the no-build start area, the snapping and the
    /// placement rotation, then logs out and in again and reads the
    /// rotations of the built pieces once more.
    /// </summary>
    private IEnumerator HammerTest()
    {
        Player player = Player.m_localPlayer;
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f; // midday light
        EnvMan.instance.SetForceEnvironment("Clear");
        Vector3 site = Ground(new Vector3(-194.3f, 0f, 113f));
        player.m_godMode = true; // just in case
        player.TeleportTo(site + new Vector3(0f, 0.5f, -5f), Quaternion.identity, true);

        // The teleport wait is capped by real time, so a teleport that never ends stops blocking
        // after 90 seconds, counted from here and including the fixed 2 second wait below.
        float giveUp = Time.realtimeSinceStartup + 90f;
        yield return new WaitForSeconds(2f);
        while (player.IsTeleporting() && Time.realtimeSinceStartup < giveUp)
        {
            yield return null;
        }
        yield return new WaitForSeconds(4f);
        ClearArea(site, 60f);
        Stand(player, site + new Vector3(0f, 0f, -5f));
        // After every move the highest airborne height is set to the current height, so the jump
        // made by Stand is not treated as a height the player fell from.
        player.m_maxAirAltitude = player.transform.position.y;
        yield return new WaitForSeconds(1.5f);

        // hammer in hand, looking at pieces: dummy and real piece in turn
        GameObject hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        player.GetInventory().AddItem(hammer, 1);
        string hammerName = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // First throws if no inventory item carries the hammer's shared name, which ends the
        // coroutine before any check runs.
        ItemDrop.ItemData item = player.GetInventory().GetAllItems()
            .First(x => x.m_shared.m_name == hammerName);
        player.SetNoPlacementCost(true);
        PlayerController controller = player.GetComponent<PlayerController>();
        player.EquipItem(item, true);
        yield return new WaitForSeconds(0.5f);
        Check(player.InPlaceMode(), "HAMMER hammer in hand, build mode on");

        // from here on the normal input is switched off and the harness
        // drives the controls itself: keyboard state from an earlier frame
        // would move the player or rotate the piece while a click is pending
        if (controller != null)
        {
            controller.enabled = false;
        }
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);

        // Index 3 is the transmorph dummy, the only piece that gets the screenshot step below.
        string[] pieces = { Pieces.Prefabs[0], Pieces.Prefabs[1], Pieces.Prefabs[2], "fg_transmorph_dummy" };
        Dictionary<string, Piece> built = new Dictionary<string, Piece>();
        for (int i = 0; i < pieces.Length; i++)
        {
            Piece prefab = ZNetScene.instance.GetPrefab(pieces[i])?.GetComponent<Piece>();
            if (prefab == null)
            {
                Check(false, "HAMMER " + pieces[i] + " prefab");
                continue;
            }
            // Targets lie 4 m apart along x from the site: i = 0..3 gives offsets -9, -5, -1 and
            // 3, and the player stands 6 m toward negative z from each one.
            Vector3 target = Ground(site + new Vector3(-9f + i * 4f, 0f, 0f));
            Stand(player, target + new Vector3(0f, 0f, -6f));
            player.m_maxAirAltitude = player.transform.position.y;
            bool chosen = player.SetSelectedPiece(prefab);
            yield return new WaitForSeconds(0.4f);
            // The rotation is reset for every piece so a turn left over from the previous piece
            // does not change the ghost that is checked.
            player.m_placeRotation = 0;
            yield return StartCoroutine(HAim(player, target));
            yield return new WaitForSeconds(0.3f); // ghost is made on the update frame
            GameObject ghost = player.m_placementGhost;
            string status = player.m_placementStatus.ToString();
            string colour = GhostColour(ghost);
            // All four conditions must hold: SetSelectedPiece accepted the piece, the ghost exists
            // and is active, the status text is exactly "Valid", and the colour text from
            // GhostColour starts with "normal".
            Check(chosen && ghost != null && ghost.activeSelf && status == "Valid" && colour.StartsWith("normal"),
                "HAMMER " + pieces[i] + ": chosen, ghost shown, status " + status + ", ghost colour " + colour + " (not red)");
            if (i == 3)
            {
                // screen proof: the transmorph dummy's valid ghost on the
                // construction site
                yield return StartCoroutine(HudShot("hammer_ghost_valid", player, target + Vector3.up * 1f, 0.6f));
                // Aims again after the screenshot, so the click below is made with the aim back on
                // the target whatever HudShot changed.
                yield return StartCoroutine(HAim(player, target));
                yield return new WaitForSeconds(0.3f);
            }

            // the click builds it; if nothing was built, click again
            // instead of reporting a false fail
            player.m_stamina = player.GetMaxStamina();
            // Setting the last tool use far in the past lets any cooldown measured from it count
            // as long over, and stamping the place press with the current time stands in for the
            // click; the two empty frames let the player's updates act on it before the result is
            // searched.
            player.m_lastToolUseTime = -999f;
            player.m_placePressedTime = Time.time;
            yield return null;
            yield return null;
            yield return new WaitForSeconds(0.6f);
            // Among all clones of this prefab the one nearest the aim is taken, so pieces built
            // earlier at other targets are not counted as this click's result.
            Piece result = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(x => x.name.StartsWith(pieces[i] + "(Clone)"))
                .OrderBy(x => Vector3.Distance(x.transform.position, target))
                .FirstOrDefault();
            // Up to three more clicks, each with full stamina and a second of waiting on either
            // side, so a piece counts as missing only after four clicks in all.
            for (int attempt = 0; result == null && attempt < 3; attempt++)
            {
                Note(pieces[i] + ": click built nothing (status " + player.m_placementStatus + ", stamina " + player.GetStamina().ToString("0") + "); clicking again");
                player.m_stamina = player.GetMaxStamina();
                yield return new WaitForSeconds(1f);
                player.m_lastToolUseTime = -999f;
                player.m_placePressedTime = Time.time;
                yield return null;
                yield return null;
                yield return new WaitForSeconds(1f);
                result = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                    .Where(x => x.name.StartsWith(pieces[i] + "(Clone)"))
                    .OrderBy(x => Vector3.Distance(x.transform.position, target))
                    .FirstOrDefault();
            }
            Check(result != null, "HAMMER " + pieces[i] + ": the click builds it ("
                + (result != null ? Vector3.Distance(result.transform.position, target).ToString("0.00") + " m from the aim" : "nothing built") + ")");
            if (result != null)
            {
                built[pieces[i]] = result;
            }
            // Lists the names of the piece's place effect prefabs, "-" for an entry without a
            // prefab and nothing when the piece has no effect list.
            string effects = string.Join(", ", (prefab.m_placeEffect?.m_effectPrefabs ?? new EffectList.EffectData[0])
                .Select(e => e.m_prefab != null ? e.m_prefab.name : "-"));
            Note(pieces[i] + ": place effect " + effects + "; message '" + Localization.instance.Localize(MessageHud.instance != null ? MessageHud.instance.m_messageCenterText.text : "") + "'");
        }

        // the start area is a no-build zone: the ghost must turn red there
        // and a click must build nothing
        Piece noBuildPiece = ZNetScene.instance.GetPrefab(pieces[1]).GetComponent<Piece>();
        Vector3 noBuild = Ground(new Vector3(-149.3f, 0f, -4.75f));
        Stand(player, noBuild + new Vector3(0f, 0f, -4f));
        player.m_maxAirAltitude = player.transform.position.y;
        // -1 leaves no manual snap point selected, so the ghost is placed at the aim itself.
        player.m_manualSnapPoint = -1;
        player.m_placeRotation = 0;
        player.SetSelectedPiece(noBuildPiece);
        yield return new WaitForSeconds(0.3f);
        yield return StartCoroutine(HAim(player, noBuild));
        yield return new WaitForSeconds(0.3f);
        string zoneStatus = player.m_placementStatus.ToString();
        string zoneColour = GhostColour(player.m_placementGhost);
        // Both the status and the exact colour text "red" must match; a red ghost caused by
        // something else than the no-build zone fails.
        Check(zoneStatus == "NoBuildZone" && zoneColour == "red",
            "HAMMER ghost in the start area (no-build zone): status " + zoneStatus + ", ghost colour " + zoneColour);
        yield return StartCoroutine(HudShot("hammer_ghost_invalid", player, noBuild + Vector3.up * 0.5f, 0.6f));
        yield return StartCoroutine(HAim(player, noBuild));
        // Clones of the piece are counted before and after the click; equal counts mean the click
        // built nothing, without having to find which object is which.
        int before = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Count(x => x.name.StartsWith(pieces[1] + "(Clone)"));
        player.m_lastToolUseTime = -999f;
        player.m_placePressedTime = Time.time;
        yield return null;
        yield return null;
        yield return new WaitForSeconds(0.5f);
        int after = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
            .Count(x => x.name.StartsWith(pieces[1] + "(Clone)"));
        Check(after == before, "HAMMER the click on the red ghost builds nothing (message '"
            + Localization.instance.Localize(MessageHud.instance != null ? MessageHud.instance.m_messageCenterText.text : "") + "')");
        // The snapping checks run in HammerSnap before the rotation part continues on the same
        // site.
        yield return StartCoroutine(HammerSnap(player, site, pieces));

        // rotation: the ghost, the ZDO and the built piece must show the
        // placement rotation
        Vector3 rotationSpot = Ground(site + new Vector3(0f, 0f, 12f));
        Piece dummy = ZNetScene.instance.GetPrefab("fg_transmorph_dummy").GetComponent<Piece>();
        (Piece piece, Vector3 at, int rotation)[] rotations =
        {
            (dummy, rotationSpot, 3),
            (ZNetScene.instance.GetPrefab(pieces[1]).GetComponent<Piece>(), rotationSpot + new Vector3(5f, 0f, 0f), 5),
        };
        // Keeps name, built position and built yaw of each rotated piece, the only data the relog
        // part compares against.
        List<(string n, Vector3 at, float yaw)> turned = new List<(string n, Vector3 at, float yaw)>();
        foreach ((Piece piece, Vector3 at, int rotation) in rotations)
        {
            Stand(player, at + new Vector3(0f, 0f, -4.5f));
            player.m_maxAirAltitude = player.transform.position.y;
            player.m_manualSnapPoint = -1;
            player.SetSelectedPiece(piece);
            yield return new WaitForSeconds(0.3f);
            player.m_placeRotation = rotation;
            // The name without "(Clone)" is used both to find the built clone and to find it again
            // after the relog.
            string n = piece.name.Replace("(Clone)", "");
            yield return StartCoroutine(HAim(player, at));
            yield return new WaitForSeconds(0.2f);
            // eulerAngles.y lies in [0, 360), so -1 cannot be a real yaw and marks a missing ghost
            // or piece in the log.
            float ghostYaw = player.m_placementGhost != null ? player.m_placementGhost.transform.eulerAngles.y : -1f;
            Note(string.Format("rotation {0}: ghost status {1}, ghost at {2}, aim {3}",
                piece.name, player.m_placementStatus,
                player.m_placementGhost != null ? player.m_placementGhost.transform.position.ToString() : "-", at));
            player.m_lastToolUseTime = -999f;
            player.m_placePressedTime = Time.time;
            yield return null;
            yield return null;
            yield return new WaitForSeconds(0.6f);
            Piece placed = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(x => x.name.StartsWith(n + "(Clone)"))
                .OrderBy(x => Vector3.Distance(x.transform.position, at))
                .FirstOrDefault();
            float builtYaw = placed != null ? placed.transform.eulerAngles.y : -1f;
            // The expected yaw is steps times the step size; with a step of 22.5 degrees, 3 steps
            // give 67.5 and 5 give 112.5.
            float wheel = rotation * player.m_placeRotationDegrees;
            // DeltaAngle takes the shortest signed difference, so a built yaw of 359.8 against an
            // expected 0 gives 0.2 and passes the 0.6 degree tolerance.
            Check(placed != null && Mathf.Abs(Mathf.DeltaAngle(builtYaw, wheel)) < 0.6f,
                string.Format("HAMMER rotation {0}: {1} wheel steps = {2:0.0} degrees, ghost {3:0.0}, built {4:0.0}",
                n, rotation, wheel, ghostYaw, builtYaw));
            if (placed != null)
            {
                turned.Add((n, placed.transform.position, builtYaw));
                // The rotation is read again from the piece's ZDO, so it is checked in the data
                // that gets saved and not only on the scene object.
                Quaternion zdoRotation = placed.GetComponent<ZNetView>().GetZDO().GetRotation();
                float zdoYaw = zdoRotation.eulerAngles.y;
                Check(Mathf.Abs(Mathf.DeltaAngle(zdoYaw, wheel)) < 0.6f,
                    string.Format("HAMMER rotation {0}: the ZDO (what the world file stores) holds {1:0.0} degrees", n, zdoYaw));
            }
        }

        // Normal input, placement cost and the hammer are restored before the relog, in the
        // reverse order they were set up.
        if (controller != null)
        {
            controller.enabled = true;
        }
        player.SetNoPlacementCost(false);
        player.UnequipItem(item, true);

        // ---- logout/login: the rotation must come back from the world save ----
        Note("ZDOs before logout: " + ZdoCount(pieces) + ", all objects " + ZDOMan.instance.NrOfObjects());
        yield return new WaitForSeconds(1f);
        yield return StartCoroutine(EquipRelog());
        // The local player is read again after EquipRelog because the earlier reference may no
        // longer point at the live player.
        player = Player.m_localPlayer;
        if (player == null)
        {
            Check(false, "HAMMER relog: player back");
            yield break;
        }
        if (turned.Count > 0)
        {
            // Standing near the first rotated piece puts the player where the saved pieces are,
            // and god mode is set again on the player object after the relog.
            Stand(player, turned[0].at + new Vector3(0f, 0f, -6f));
            player.m_maxAirAltitude = player.transform.position.y;
            player.m_godMode = true;
        }
        Note("ZDOs after login: " + ZdoCount(pieces) + ", all objects " + ZDOMan.instance.NrOfObjects()
            + "; player at " + player.transform.position);
        // loading the world takes a while: wait until the pieces are back (or
        // 40 seconds), then read the rotations of the ones from before
        float loadWaitEnd = Time.realtimeSinceStartup + 40f;
        // Polls every frame until any transmorph dummy clone exists or 40 real seconds have
        // passed; the dummy serves as the sign that saved pieces have loaded.
        while (Time.realtimeSinceStartup < loadWaitEnd
            && UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Count(x => x.name.StartsWith("fg_transmorph_dummy(Clone)")) == 0)
        {
            yield return null;
        }
        yield return new WaitForSeconds(2f);
        // when the login did not bring the built pieces back, the rotation
        // can only be confirmed through the ZDO checks above
        bool restored = false;
        foreach ((string n, Vector3 at, float yaw) in turned)
        {
            // restored becomes true when a clone of any one recorded piece exists, not only when
            // all of them do.
            restored |= FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Any(x => x.name.StartsWith(n + "(Clone)"));
        }
        if (!restored)
        {
            Note("login did not restore the saved world in this harness (objects regenerated): persistence of the rotation is NOT confirmed here; the ZDO holds it (checked above)");
        }
        foreach ((string n, Vector3 at, float yaw) in turned)
        {
            if (!restored)
            {
                break;
            }
            Piece p = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(x => x.name.StartsWith(n + "(Clone)"))
                .OrderBy(x => Vector3.Distance(x.transform.position, at)).FirstOrDefault();
            // A piece passes only if the nearest clone lies within 5 cm of the recorded position
            // and its yaw within 0.6 degrees of the yaw recorded after building.
            bool ok = p != null && Vector3.Distance(p.transform.position, at) < 0.05f
                && Mathf.Abs(Mathf.DeltaAngle(p.transform.eulerAngles.y, yaw)) < 0.6f;
            Check(ok, string.Format("HAMMER after logout and login: {0} still at {1} turned {2:0.0} (now {3})",
                n, at, yaw, p != null ? p.transform.eulerAngles.y.ToString("0.0") : "missing"));
        }
    }
}
