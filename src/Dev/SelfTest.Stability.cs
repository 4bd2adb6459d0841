/*
 * Runs an in-game stability test for the registered posts and records every result as PASS or FAIL
 * lines. BsTab first fixes the weather and time of day, then finds and clears a flat meadow spot.
 * It then places and watches three layouts in turn, and hooks damage and projectile setup while
 * they stand. Check and Note both append to the shared _report list: Check also counts into _pass
 * or _fail, and Note also writes to the plugin log. The static helpers move the player, find build
 * spots, report and end cutscenes, pin a foreign ZDO to FakeOwner, and spawn tamed creatures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Dev;

public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Each of the three groups places its pieces and waits 3 s, then snapshots position and
    /// health. It then waits 60 s in 10 s beats, judges every piece and destroys what is left
    /// before the next group starts.
    /// </summary>
    private IEnumerator BsTab()
    {
        Player p = Player.m_localPlayer;
        // The flag is written to the report and the log here, and is stamped again on every group
        // summary, so the results always show whether the plugin was present.
        bool bs = Chainloader.PluginInfos.ContainsKey("zap.betterstability");
        _report.Add("BS geladen: " + (bs ? "ja" : "nein"));
        Note("BSTAB Better Stability loaded: " + (bs ? "yes" : "no"));

        // Pinning the time of day at 0.5 and forcing clear weather keeps the environment the same
        // for the whole run.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.SetForceEnvironment("Clear");

        // The player stands 8 m toward negative z from the centre, while the rows of posts start 2
        // m toward positive z. God mode keeps damage in the test area from ending the run through
        // Alive.
        Vector3 c = FlatSpot(p.transform.position);
        ClearArea(c, 110f);
        p.m_godMode = true;
        Stand(p, c + new Vector3(0f, 0f, -8f));
        // One second lets the player settle after the move before the first alive check.
        yield return new WaitForSeconds(1f);

        if (!Alive(p, "before the stability test")) yield break;
        long me = p.GetPlayerID();
        // This Harmony ID differs from the one HoldForeign uses, so the UnpatchAll calls below
        // remove only these two hooks.
        Harmony diag = new Harmony("zap.feelgood.bstabdiag");         // patch blow reading, removed at the end

        // From here every strike is read, so a piece that drops is named by what hit it.
        diag.Patch(typeof(WearNTear).GetMethod("ApplyDamage"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(DiagDamage)));
        diag.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(DiagProjectile)));

        // The prefixes are static methods, so they read this state through static fields. The hits
        // are cleared so damage recorded in an earlier run cannot excuse health loss in this one.
        s_bsCentre = c;
        s_bsHits.Clear();
        ListLaunchers(c);

        // Logs material, centre-of-mass height and whether a child named c_top_cap exists, for
        // every def that has a prefab.
        foreach (Pieces.Def d in Pieces.Defs.Where(x => x.Prefab != null))
        {
            WearNTear w = d.Prefab.GetComponent<WearNTear>();
            bool cap = d.Prefab.GetComponentsInChildren<Transform>(true).Any(t => t.name == "c_top_cap");
            Note($"BSTAB {d.Id}: material {w.m_materialType}, centre of mass " +
                 $"{w.m_comOffset.y:0.00} m up, cap box {(cap ? "yes" : "no")}");
        }

        List<Pieces.Def> defs = Pieces.Defs;
        // Exactly 21 defs are expected. The two vanilla prefabs checked next are the supports the
        // cantilever group builds with.
        Check(defs.Count == 21, "BSTAB 21 calm posts registered");
        foreach (string cname in new[] { "stone_pillar", "stone_floor_2x2" })
        {
            Check(ZNetScene.instance.GetPrefab(cname) != null, "BSTAB helper prefab " + cname);
        }

        for (int group = 0; group < 3; group++)
        {
            string gname = new[] { "single", "stacked", "cantilever" }[group];
            List<StabItem> items = new List<StabItem>();
            foreach (Pieces.Def d in defs)
            {
                // Tier sets the column, spaced 7 m apart; Form sets the row, 6 m apart and
                // starting 2 m ahead. For example, Tier 2 and Form 1 give x = 14 - 21 = -7 and z =
                // 6 + 2 = 8, at terrain height.
                Vector3 at = Ground(c + new Vector3(d.Tier * 7f - 21f, 0f, d.Form * 6f + 2f));
                if (group == 0)                                        // one post, alone
                {
                    GameObject go = StabPlace(d.Id, at, me);
                    // A failed placement drops this def from the group, so it is neither watched
                    // nor judged.
                    if (go == null) continue;
                    StabSitOn(go, at.y);
                    items.Add(new StabItem { Name = d.Id, Go = go, Ground = true });
                }
                else if (group == 1)                                   // post on post
                {
                    GameObject lower = StabPlace(d.Id, at, me);
                    if (lower == null) continue;
                    StabSitOn(lower, at.y);
                    items.Add(new StabItem { Name = d.Id + " lower", Go = lower, Ground = true });
                    // The upper item keeps this reference. Lower != null is how the per-beat
                    // support report picks out upper pieces.
                    StabItem li = items[items.Count - 1];

                    GameObject upper = StabPlace(d.Id, at, me);
                    // The upper copy is seated on the top of the lower one, as StabTop gives it.
                    StabSitOn(upper, StabTop(lower));
                    items.Add(new StabItem { Name = d.Id + " upper", Go = upper, Lower = li });
                    Note($"BSTAB stacked {d.Id}: {StackContact(lower, upper)}");
                }
                else                                                   // cantilever over two supports
                {
                    GameObject deck = null;
                    List<GameObject> pillars = new List<GameObject>();
                    for (int n = 0; n < 2; n++)
                    {
                        // Both pillars sit 0.8 m toward negative x. With n = 0 the z offset is
                        // -0.8 and with n = 1 it is +0.8, so the pillars stand 1.6 m apart.
                        GameObject blk = StabPlace("stone_pillar", at + new Vector3(-0.8f, 0f, (n - 0.5f) * 1.6f), me);
                        if (blk == null) continue;
                        StabSitOn(blk, ZoneSystem.instance.GetGroundHeight(blk.transform.position));
                        pillars.Add(blk);
                        items.Add(new StabItem { Name = d.Id + " pillar" + n, Go = blk, Ground = true });
                    }
                    if (pillars.Count == 0) continue;
                    // The deck height comes from the highest pillar top, so a pillar on higher
                    // ground sets the level.
                    float top = pillars.Max(x => RenderBounds(x).max.y);

                    deck = StabPlace("stone_floor_2x2", at, me);
                    if (deck == null) continue;
                    // The deck rests on the columns; a few centimetres of overlap reads as touching.
                    StabSitOn(deck, top - 0.02f);
                    deck.transform.position += new Vector3(0f, 0f, 0f);
                    items.Add(new StabItem { Name = d.Id + " plate", Go = deck });

                    // The post sits 0.8 m toward positive x, 1.6 m beyond the pillar line, over
                    // the overhang. It and the plate are not Ground items, so they skip the
                    // ground-contact check.
                    GameObject post = StabPlace(d.Id, at + new Vector3(0.8f, 0f, 0f), me);
                    StabSitOn(post, RenderBounds(deck).max.y);
                    items.Add(new StabItem { Name = d.Id + " post on the overhang", Go = post });
                }
            }
            // The 3 s pause comes before the snapshot, so movement or health change in these first
            // seconds is never counted.
            yield return new WaitForSeconds(3f);

            foreach (StabItem i in items)
            {
                if (i.Go == null) continue;
                i.Pos = i.Go.transform.position;
                i.Wnt = i.Go.GetComponent<WearNTear>();
                ZDO z0 = i.Go.GetComponent<ZNetView>().GetZDO();
                // The health baseline is the ZDO value, defaulting to the component's m_health. It
                // is 0 when the object has no ZDO.
                i.Health = z0 != null ? z0.GetFloat(ZDOVars.s_health, i.Wnt != null ? i.Wnt.m_health : 0f) : 0f;
            }
            Note($"BSTAB group {gname}: {items.Count} pieces placed, standing 60 s (BS {(bs ? "on" : "off")})");

            // The loop sleeps before each check, so the six beats fall at about 10, 20 … 60 s.
            float until = Time.time + 60f;
            int beat = 0;
            while (Time.time < until)
            {
                yield return new WaitForSeconds(10f);
                int gone = items.Count(i => i.Go == null);
                Note($"BSTAB {gname}: alive check {++beat}/6, destroyed so far {gone}");
                if (group == 1)
                {
                    // Shows the component's m_support against GetMinSupport, and the ZDO support.
                    // A missing ZDO value reads as -1 and prints as "unset".
                    Note($"BSTAB stacked support of the upper pieces at {beat * 10} s (vanilla computes it " +
                         "from 30 s after building): " +
                         string.Join("; ", items.Where(i => i.Lower != null).Select(i =>
                         {
                             string nm = i.Name.Replace(" upper", "");
                             if (i.Go == null) return nm + " gone";
                             WearNTear w = i.Go.GetComponent<WearNTear>();
                             ZDO z = i.Go.GetComponent<ZNetView>().GetZDO();
                             float su = z != null ? z.GetFloat(ZDOVars.s_support, -1f) : -1f;
                             return $"{nm} {w.m_support:0}/{w.GetMinSupport():0} (ZDO {(su < 0f ? "unset" : su.ToString("0"))})";
                         })));
                }
                // On the player's death the hooks are removed before stopping, but this group's
                // pieces stay in the world.
                if (!Alive(p, "during the stability wait"))
                {
                    diag.UnpatchAll(diag.Id);
                    yield break;
                }
            }

            int dead = 0, wornDuringWait = 0, moved = 0, badSupport = 0, offGround = 0;
            float furthest = 0f;
            foreach (StabItem item in items)
            {
                if (item.Go == null)                                  // the object itself is gone
                {
                    dead++;
                    Check(false, $"BSTAB {gname} {item.Name} still standing after 60 s");
                    continue;
                }
                ZDO z = item.Go.GetComponent<ZNetView>().GetZDO();
                float after = z != null ? z.GetFloat(ZDOVars.s_health, item.Wnt != null ? item.Wnt.m_health : 0f) : 0f;
                float drift = Vector3.Distance(item.Go.transform.position, item.Pos);
                furthest = Mathf.Max(furthest, drift);
                float sup = z != null ? z.GetFloat(ZDOVars.s_support, -1f) : -1f;

                // Any health loss greater than 0.01 counts as wear unless one of the two excuses
                // below applies.
                bool noWear = after >= item.Health - 0.01f;
                // The pillars and plates are vanilla control pieces, so this is true when any
                // surviving control piece lost health.
                bool anyWorn = items.Any(o => o.Go != null && o.Wnt != null &&
                    (o.Name.Contains("pillar") || o.Name.Contains("plate")) &&
                    o.Go.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, o.Health) < o.Health - 0.01f);
                // A loss under 5% is excused while a control piece also wore. From 400 health, 385
                // is excused because 385 >= 380, but 370 is not.
                if (!noWear && after >= item.Health * 0.95f && anyWorn)
                {
                    Note($"BSTAB {gname} {item.Name}: lost {item.Health - after:0.#} health like the vanilla " +
                         "control pieces of the group (game wear, not the mod)");
                    noWear = true;
                }
                // Excused when the damage the hooks recorded for this piece covers the loss. From
                // 400 health, ending at 350 with 50 recorded damage gives 400 >= 399.99.
                if (!noWear && item.Wnt != null && s_bsHits.TryGetValue(item.Wnt, out float other) &&
                    after + other >= item.Health - 0.01f)
                {
                    Note($"BSTAB {gname} {item.Name}: lost {item.Health - after:0.#} health only by hits from " +
                         "outside (projectile, see 'BSTAB projectile'), not wear or support");
                    noWear = true;
                }

                if (!noWear)
                {
                    wornDuringWait++;
                    Check(false, $"BSTAB {gname} {item.Name} health kept ({item.Health:0.#} -> {after:0.#})");
                }
                // Any drift of 1 cm or more fails, whatever the counter's name suggests.
                if (drift >= 0.01f) { moved++; Check(false, $"BSTAB {gname} {item.Name} did not move ({drift * 100f:0.0} cm)"); }
                if (z != null && sup < -1f) { badSupport++; Check(false, $"BSTAB {gname} {item.Name} support plausible ({sup:0.##})"); }
                // For ground pieces, the base must be at most 0.5 m above and at most 1 m below
                // the terrain. With ground at 30, a bottom of 30.6 fails and one of 29.2 passes.
                if (item.Ground)
                {
                    float ground = ZoneSystem.instance.GetGroundHeight(item.Go.transform.position);
                    float bottom = RenderBounds(item.Go).min.y;
                    if (bottom > ground + 0.5f || bottom < ground - 1f)
                    {
                        offGround++;
                        Check(false, $"BSTAB {gname} {item.Name} stays on the ground (bottom {bottom - ground:0.00} m from terrain)");
                    }
                }
                Note($"BSTAB {gname} {item.Name}: health {after:0.#}/{item.Health:0.#}, moved {drift * 100f:0.0} cm, " +
                     $"support {(sup < 0f ? "unset" : sup.ToString("0.#"))}");
            }
            // The group passes only when all five counters are zero.
            Check(dead == 0 && wornDuringWait == 0 && moved == 0 && badSupport == 0 && offGround == 0,
                $"BSTAB {gname}: {items.Count} pieces after 60 s: destroyed {dead}, health lost {wornDuringWait}, " +
                $"moved {moved} (max {furthest * 100f:0.0} cm), bad support {badSupport}, " +
                $"off ground {offGround} [BS {(bs ? "on" : "off")}]");

            // The next group uses the same positions, so everything left is destroyed, with a
            // second's pause before it starts.
            foreach (StabItem i in items)
                if (i.Go != null) Remove(i.Go.transform);
            yield return new WaitForSeconds(1f);
        }

        // Reached only after all three groups have finished.
        diag.UnpatchAll(diag.Id);
        _report.Add("BSTAB done, BS geladen: " + (bs ? "ja" : "nein"));
    }

    private void Check(bool ok, string what)
    {
        // Every call moves exactly one of the two counters, and Flush runs after each one.
        if (ok) _pass++;
        else _fail++;
        _report.Add((ok ? "PASS " : "FAIL ") + what);
        Flush();
    }

    private void Note(string s)
    {
        // In the report a note is indented under the checks; in the log it carries a prefix.
        _report.Add("  " + s);
        FeelGoodPlugin.Log.LogInfo("[selftest] " + s);
    }

    private static void Stand(Player p, Vector3 at)
    {
        // The player lands 0.1 m above the terrain. Transform and rigidbody are both moved, and
        // velocity is zeroed, so physics does not carry the old motion on.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        p.transform.position = at;
        p.m_body.position = at;
        p.m_body.linearVelocity = Vector3.zero;
        // The recorded peak air altitude is reset to the new height, so the jump in position does
        // not count as a drop from where the player was before.
        p.m_maxAirAltitude = at.y;
    }

    // The run dies the moment the player does, but the last line above still
    // says PLAYER alive, which reads as if the death somehow passed.
    private bool Alive(Player p, string where)
    {
        // The second p test is Unity's destroyed-object check. The last test fails once a respawn
        // has replaced the local player.
        bool ok = p != null && p && !p.IsDead() && Player.m_localPlayer == p;
        Check(ok, "PLAYER alive and still the local player " + where +
                  (ok ? "" : p == null || !p ? " (destroyed by a respawn)" : p.IsDead() ? " (dead)" : " (another local player)"));
        return ok;
    }

    private static Vector3 Ground(Vector3 at)
    {
        // Keeps x and z and replaces y with the terrain height.
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return at;
    }

    // What a post can run into: pieces and the ordinary ground colliders meshed into a zone.
    private static int BuildBlockers => LayerMask.GetMask("Default", "static_solid", "Default_small",
                                                          "piece", "piece_nonsolid");

    // The nearest spot to the wished one, in rings 2 m apart, with nothing in the way
    // and flat terrain under the centre and eight points on the footprint's rim.
    private UnityEngine.Vector3 BuildSpot(UnityEngine.Vector3 want, float radius, UnityEngine.Vector3 avoid,
                                          float apart)
    {
        // Terrain is added only for the ground rays. The overlap sphere uses BuildBlockers alone,
        // so the ground itself never counts as in the way.
        int mask = BuildBlockers | LayerMask.GetMask("terrain");
        // Rings grow from 0 to 30 m in 2 m steps. The first ring is the wished point alone;
        // every later ring tries 16 bearings, 22.5 degrees apart.
        for (float dist = 0f; dist <= 30f; dist += 2f)
        {
            for (int step = 0; step < (dist == 0f ? 1 : 16); step++)
            {
                Vector3 at = Ground(want + Quaternion.Euler(0f, step * 22.5f, 0f) *
                                    Vector3.forward * dist);
                // Skips points within apart of avoid, less than 1 m above the water level, or
                // inside a no-build location.
                if (Utils.DistanceXZ(at, avoid) < apart || at.y < ZoneSystem.instance.m_waterLevel + 1f ||
                    Location.IsInsideNoBuildLocation(at))
                    continue;
                // The sphere is raised radius + 0.15, so its bottom is 0.15 m above the ground and
                // only objects, not terrain, can fill it.
                bool clear = Physics.OverlapSphere(at + Vector3.up * (radius + 0.15f), radius,
                    BuildBlockers, QueryTriggerInteraction.Ignore).Length == 0;
                // Turn 0 tests the centre and turns 1 to 8 test the rim at 45 degree steps. Each
                // ray must hit a Heightmap whose normal.y is over 0.95, within 0.35 m of the
                // centre height, and the first failure ends the loop.
                for (int turn = 0; clear && turn <= 8; turn++)
                {
                    Vector3 p = turn == 0 ? at : at + Quaternion.Euler(0f, turn * 45f, 0f) *
                                Vector3.forward * radius;
                    clear = Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out RaycastHit hit,
                        60f, mask, QueryTriggerInteraction.Ignore) &&
                        hit.collider.GetComponent<Heightmap>() != null && hit.normal.y > 0.95f &&
                        Mathf.Abs(hit.point.y - at.y) < 0.35f;
                }
                if (clear)
                {
                    Note($"build spot {at}, {dist:0} m from the wished point {want}");
                    return at;
                }
            }
        }
        Note("no build spot found near " + want);
        // With no ring passing, the wished point is returned at terrain height anyway.
        return Ground(want);
    }

    // What can keep the player from acting on input right now.
    private static string InputBlockers(Player p)
    {
        List<string> why = new List<string>();
        if (Chat.instance != null && Chat.instance.HasFocus()) why.Add("chat focus");
        if (Console.IsVisible()) why.Add("console");
        if (TextInput.IsVisible()) why.Add("text input");
        if (StoreGui.IsVisible()) why.Add("store");
        if (InventoryGui.IsVisible()) why.Add("inventory");
        if (Menu.IsVisible()) why.Add("menu");
        if (TextViewer.instance != null && TextViewer.instance.IsVisible()) why.Add("text viewer");
        if (Minimap.IsOpen()) why.Add("map");
        if (GameCamera.InFreeFly()) why.Add("free fly camera");
        if (PlayerCustomizaton.IsBarberGuiVisible()) why.Add("barber");
        if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused)
            why.Add("build menu search field");
        if (p.IsDead()) why.Add("dead");
        if (p.InCutscene()) why.Add("cutscene (" + CutsceneParts(p) + ")");
        if (p.IsTeleporting()) why.Add("teleporting");
        // Returns every reason found, joined by commas, or "none" when nothing blocks.
        return why.Count != 0 ? string.Join(", ", why) : "none";
    }

    private static string CutsceneParts(Player p)
    {
        List<string> parts = new List<string>();
        if (p.GetCurrentAnimHash() == Player.s_animatorTagCutscene) parts.Add("cutscene animation");
        if (p.InIntro()) parts.Add("Valkyrie intro");
        if (p.m_sleeping) parts.Add("sleeping");
        if (CinematicsManager.s_instance != null && CinematicsManager.IsPlaying()) parts.Add("film playing");
        else if (CinematicsManager.s_instance != null && CinematicsManager.IsStartedPlaying()) parts.Add("film started");
        // "unknown" means InCutscene reported true for a reason none of these checks names.
        return parts.Count != 0 ? string.Join(", ", parts) : "unknown";
    }

    private static string EndCutscene(Player p)
    {
        // Returns which of the three states it actually acted on, or "nothing".
        List<string> did = new List<string>();
        if (CinematicsManager.s_instance != null && (CinematicsManager.IsPlaying() || CinematicsManager.IsStartedPlaying()))
        {
            CinematicsManager.Stop();
            did.Add("intro film");
        }
        if (p != null && p.InIntro()) { p.SetIntro(false); did.Add("Valkyrie intro"); }
        if (p != null && p.m_sleeping) { p.SetSleeping(false); did.Add("sleeping"); }
        return did.Count != 0 ? string.Join(", ", did) : "nothing";
    }

    // Ends the cutscene, then steps up over a few seconds of frames until the
    // player is out of it, and records what it took.
    private IEnumerator EndCutsceneWait(Player p)
    {
        // Starts with the direct end, then escalates at frames 30, 60 and 90. It stops after 240
        // frames or 8 s of real time, and real time keeps counting while the game is paused or
        // timeScale is 0.
        List<string> did = new List<string> { EndCutscene(p) };
        float until = Time.realtimeSinceStartup + 8f;
        for (int frame = 0; frame < 240 && Time.realtimeSinceStartup < until; frame++)
        {
            if (!p.InCutscene()) break;
            if (frame == 30 && CinematicsManager.IsStartedPlaying()) { CinematicsManager.m_playing = false; did.Add("cleared m_playing"); }
            if (frame == 30 && Game.IsPaused()) { Game.Unpause(); did.Add("unpaused"); }
            if (frame == 60 && p.InIntro()) { p.SetIntro(false); did.Add("intro flag off"); }
            if (frame == 60 && p.m_sleeping) { p.SetSleeping(false); did.Add("woke"); }
            if (frame == 90 && p.GetCurrentAnimHash() == Player.s_animatorTagCutscene)
            { p.m_animator.CrossFade("Idle", 0.05f, 0); did.Add("animator to Idle"); }
            if (frame % 30 == 29) Note($"cutscene wait {frame + 1}: {CutsceneParts(p)}, paused {Game.IsPaused()}, " +
                                       $"timeScale {Time.timeScale}");
            yield return null;
        }
        bool free = !p.InCutscene();
        // A coroutine cannot return a value, so the outcome and the steps taken are left in
        // _cutsceneResult for the caller.
        _cutsceneResult = (free ? "free" : "STILL IN CUTSCENE (" + CutsceneParts(p) + ")") +
                          " after steps: " + string.Join(", ", did);
    }

    // Names what the build ray from the camera hits, and how far that is from the aim.
    private void PlaceDiag(Player p, Vector3 target)
    {
        Transform cam = GameCamera.instance.transform;
        // Casts 50 m along the camera's view with the player's own placement mask, which is the
        // mask the build ray uses.
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit ch, 50f, p.m_placeRayMask))
            Note("build ray hits nothing");
        else Note("build ray hits '" + ch.collider.name + "' (root '" + ch.collider.transform.root.name +
                  "', layer " + LayerMask.LayerToName(ch.collider.gameObject.layer) + "), " +
                  $"normal.y {ch.normal.y:0.00}, {Vector3.Distance(ch.point, target):0.00} m from the aim, " +
                  $"ghost at {(p.m_placementGhost != null ? p.m_placementGhost.transform.position.ToString() : "-")}");
    }

    // ReleaseNearbyZDOS hands ZDOs over to new owners, so the fake's owner is
    // put back at once: no code here may end up holding one.
    private static void KeepFakeOwner()
    {
        // Runs after every ReleaseNearbyZDOS call, and does nothing once ReleaseForeign has
        // cleared _held.
        if (_held != null) _held.SetOwner(FakeOwner);
    }

    private static void HoldForeign(ZDO zdo)
    {
        // The hook is installed once and stays installed. Later calls only swap the held ZDO.
        if (_holdPatch == null)
        {
            _holdPatch = new Harmony("zap.feelgood.selftest");
            _holdPatch.Patch(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(KeepFakeOwner)));
        }
        _held = zdo;
        zdo.SetOwner(FakeOwner);
    }

    private static void ReleaseForeign()
    {
        // Leaves the hook installed; with _held null the postfix no longer reassigns any owner.
        _held = null;
    }

    private Character SpawnTame(string prefab, Vector3 at, int level, float yaw = 0f)
    {
        GameObject prefabGo = ZNetScene.instance.GetPrefab(prefab);
        if (prefabGo == null) { Note("spawn: missing " + prefab); return null; }
        // Spawns 0.2 m above the terrain, turned yaw degrees about the vertical axis.
        GameObject go = UnityEngine.Object.Instantiate(prefabGo, Ground(at) + Vector3.up * 0.2f, Quaternion.Euler(0f, yaw, 0f));
        Character c = go.GetComponent<Character>();
        c.SetTamed(true);
        // Level is set only for values above 1.
        if (level > 1) c.SetLevel(level);
        // The last-feeding time is set to the current network time.
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        return c;
    }

    private static void Remove(Component c)
    {
        if (c == null) return;
        ZNetView zn = c.GetComponent<ZNetView>();
        // Destroys through the network view, and only when it is valid; a null component or an
        // invalid view is left alone.
        if (zn != null && zn.IsValid()) zn.Destroy();
    }

    private void ClearArea(Vector3 c, float r)
    {
        int n = 0;
        foreach (ZNetView zn in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            // Distance is measured on x and z only, and players are always skipped.
            if (zn == null || !zn.IsValid() || zn.GetComponent<Player>() != null) continue;
            if (Utils.DistanceXZ(zn.transform.position, c) > r) continue;
            // Only these kinds are removed, together with untamed characters. Tamed creatures and
            // any other networked object, such as build pieces, stay.
            if (zn.GetComponent<TreeBase>() || zn.GetComponent<TreeLog>() || zn.GetComponent<Destructible>() ||
                zn.GetComponent<MineRock>() || zn.GetComponent<MineRock5>() || zn.GetComponent<Pickable>() ||
                zn.GetComponent<ItemDrop>() || (zn.GetComponent<Character>() is Character k && !k.IsTamed()))
            {
                zn.Destroy();
                n++;
            }
        }
        Note("cleared " + n + " objects");
    }

    // A meadow spot 40 to 300 m away, high above the water, whose ground out to
    // 18 m stays within 1.6 m of its centre.
    private Vector3 FlatSpot(Vector3 from)
    {
        float sea = ZoneSystem.instance.m_waterLevel;
        // Searches rings from 40 m to 296 m in 8 m steps, 24 bearings each, 15 degrees apart.
        for (float dist = 40f; dist < 300f; dist += 8f)
        for (int step = 0; step < 24; step++)
        {
            float angle = step * Mathf.PI * 2f / 24f;
            Vector3 guess = new Vector3(from.x + Mathf.Cos(angle) * dist, 0f, from.z + Mathf.Sin(angle) * dist);
            if (WorldGenerator.instance.GetBiome(guess) != Heightmap.Biome.Meadows)
                continue;
            float y = ZoneSystem.instance.GetGroundHeight(guess);
            bool ok = y > sea + 2f;
            // Samples 12 directions at 6, 12 and 18 m, 36 points in all. Each must lie more than
            // 1.5 m above the water and within 1.6 m of the centre height.
            for (int i = 0; i < 12 && ok; i++)
            {
                float a = i * Mathf.PI / 6f;
                foreach (float d in new[] { 6f, 12f, 18f })
                {
                    float other = ZoneSystem.instance.GetGroundHeight(guess +
                                  new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d);
                    ok &= other > sea + 1.5f && Mathf.Abs(other - y) < 1.6f;
                }
            }
            if (ok) return new Vector3(guess.x, y, guess.z);
        }
        Note("no flat spot found");
        // The fallback is 40 m toward positive x and keeps from's height, not the terrain's.
        return from + new Vector3(40f, 0f, 0f);
    }

    private static Pose Look(Vector3 target, float bearing, float dist, float height)
    {
        // For example, bearing 90, dist 10 and height 5 put the pose at target + (10, 5, 0),
        // facing back at target.
        Vector3 pos = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
        return new Pose(pos, Quaternion.LookRotation(target - pos));
    }
}
