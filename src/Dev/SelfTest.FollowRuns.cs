/*
 * Runs two follow tests as coroutines on the SelfTest behaviour, reporting through Note and Check.
 * FollowChases runs each listed creature behind the player at three gaits, first with the follow
 * feature off and then on. When the modded follower runs clearly faster, it adds an unmodded run
 * at that pace, then logs every run and checks gap, wobble and leg animation. FollowObstacles
 * builds each obstacle beside a cleared flat spot, stands the player beyond it and spawns tames
 * behind it. It times each creature's way round, with the feature off and then on, through
 * FollowCfg.Enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FeelGood.Follow;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator FollowChases(Player p)
        {
            // Runs are added in order (unmodded, modded, then any paced run), so the unmodded run
            // is always present when its modded partner looks it up.
            var found = new List<FRun>();
            foreach (var name in FollowCreatures)
            {
                if (ZNetScene.instance.GetPrefab(name) == null) { Note("FOLLOW chase: no prefab " + name); continue; }
                foreach (var gait in new[] { "walk", "jog", "sprint" })
                    foreach (var mod in new[] { false, true })
                    {
                        var run = new FRun { Creature = name, Gait = gait, Mod = mod };
                        yield return StartCoroutine(Safe(Chase(p, run)));
                        found.Add(run);
                        // A paced run is queued only if the modded speed beats the unmodded one by
                        // over 15% and exceeds 2 m/s. For example, a baseline of 4 m/s and a
                        // modded 4.7 m/s clears 4.6. If the baseline speed has no value, the
                        // pattern fails and nothing is added.
                        if (mod && found.First(r => !r.Mod && r.Creature == name && r.Gait == gait).CreatureSpeed is float baseline
                            && run.CreatureSpeed > baseline * 1.15f && run.CreatureSpeed > 2f)
                        {
                            // Unmodded but held at the mod's speed, so wobble can be compared at
                            // equal pace rather than against a slower game run.
                            var fast = new FRun { Creature = name, Gait = gait, Mod = false, Fast = true,
                                                  FastSpeed = run.CreatureSpeed };
                            yield return StartCoroutine(Safe(Chase(p, fast)));
                            found.Add(fast);
                        }
                    }
            }
            // The per m/s figure divides wobble by speed, with speed floored at 0.5 so
            // near-standing runs do not inflate it.
            foreach (var r in found)
                Note(string.Format("FOLLOW chase {0,-17} {1,-6} {2}: player {3:0.00} m/s, follower {4:0.00} m/s, " +
                    "gap {5:0.0} -> {6:0.0} m, wobble p95 {7:0.0} mm max {8:0.0} mm, yaw reversals {9:0.00}/s, " +
                    "speed-up up to x{10:0.00}, legs off by {11:0.00}, legs step {12:0.000}; per m/s {13:0.00} mm; {14}",
                    r.Creature, r.Gait, r.Mod ? "mod " : r.Fast ? "game at the mod's pace" : "game",
                    r.PlayerSpeed, r.CreatureSpeed, r.Gap0, r.GapEnd, r.JitP95, r.JitMax, r.YawRev,
                    r.MaxRatio, r.AnimErr, r.AnimStep, r.JitP95 / Mathf.Max(0.5f, r.CreatureSpeed), r.Split));

            foreach (var r in found.Where(r => r.Mod))
            {
                var baseline = found.FirstOrDefault(o => !o.Mod && !o.Fast && o.Creature == r.Creature && o.Gait == r.Gait);
                var paced = found.FirstOrDefault(o => o.Fast && o.Creature == r.Creature && o.Gait == r.Gait);
                // Allowed end gap is the start gap plus 2.5 m, never under 8 m: a 3 m start gives
                // 8 m, a 7 m start gives 9.5 m.
                var leash = Mathf.Max(r.Gap0 + 2.5f, 8f);
                Check(r.GapEnd <= leash, string.Format("FOLLOW {0} keeps up with a {1}ing player: gap {2:0.0} m (limit {3:0.0}; " +
                    "game {4:0.0} m)", r.Creature, r.Gait, r.GapEnd, leash, baseline != null ? (object)baseline.GapEnd : -1f));
                // The paced run is preferred because it matches the mod's speed; the plain game
                // run is the fallback.
                var compare = paced ?? baseline;
                // Limit is 1.5 times the game's p95 plus 2 mm, floored at 8 mm: a game p95 of 10
                // mm gives 17 mm, and no comparison run gives 8 mm.
                var limit = Mathf.Max(8f, (compare != null ? compare.JitP95 : 0f) * 1.5f + 2f);
                var against = paced != null ? "at the same pace " : "";
                Check(r.JitP95 <= limit, string.Format("FOLLOW {0} {1}: no wobble, p95 {2:0.0} mm (limit {3:0.0}, game " +
                    "{4}{5:0.0} mm at {6:0.0} m/s, mod at {7:0.0} m/s)", r.Creature, r.Gait, r.JitP95, limit, against,
                    compare != null ? (object)compare.JitP95 : -1f, compare != null ? (object)compare.CreatureSpeed : 0f,
                    r.CreatureSpeed));
                // Legs are checked only when the mod sped the creature up by more than 5%; a
                // negative AnimErr fails the check.
                if (r.MaxRatio > 1.05f)
                    Check(r.AnimErr >= 0f && r.AnimErr <= 0.25f && r.AnimStep <= 0.05f,
                        string.Format("FOLLOW {0} {1}: legs match the speed-up x{2:0.00} (off by {3:0.00}, largest step {4:0.000})",
                        r.Creature, r.Gait, r.MaxRatio, r.AnimErr, r.AnimStep));
            }
        }

        private IEnumerator FollowObstacles(Player p, Vector3 c0)
        {
            var f = _fDir;
            // across is horizontal and perpendicular to the follow direction, and the test site
            // sits 32 m to that side of c0.
            var across = Vector3.Cross(Vector3.up, _fDir);
            var shelter = FlatNear(c0 + across * 32f, 14f);
            ClearArea(shelter, 26f);
            var results = new List<string>();
            foreach (var obstacle in new[] { "log", "rock", "wall", "deadend" })
            {
                FClearScene();
                // The player stands placed metres ahead along f and the tame spawns standBack
                // metres behind, so the obstacle lies between them.
                if (!BuildObstacle(obstacle, shelter, f, across, out var standBack, out var placed))
                { Note("FOLLOW obstacle " + obstacle + ": could not be built, skipped"); continue; }
                Stand(p, Ground(shelter + f * placed));
                // Resetting the tracked air height after the move keeps it from being treated as a
                // fall from the earlier position.
                p.m_maxAirAltitude = p.transform.position.y;
                p.SetLookDir(-f, 0f);
                yield return StartCoroutine(FWait(p, 8f));
                yield return StartCoroutine(MainShot("follow_" + obstacle, Look(shelter, Quaternion.LookRotation(across).eulerAngles.y + 30f, 18f, 12f), 50));

                foreach (var name in new[] { "Wolf", "Boar", "Lox" })
                {
                    float offGame = -1f, offMod = -1f;
                    int stuckMod = 0, detoursMod = 0, catchUpsMod = 0;
                    foreach (var mod in new[] { false, true })
                    {
                        // The global switch is set before each spawn, game behaviour first, so
                        // every creature is timed both ways against the same obstacle.
                        FollowCfg.Enabled.Value = mod;
                        Stand(p, Ground(shelter + f * placed));
                        p.m_maxAirAltitude = p.transform.position.y;
                        var c = SpawnTame(name, shelter - f * standBack, 1, Quaternion.LookRotation(f).eulerAngles.y);
                        if (c == null) continue;
                        var ai = c.GetComponent<MonsterAI>();
                        ai.SetFollowTarget(p.gameObject);
                        // nextCull starts at zero so the area is culled on the first frame.
                        float t0 = Time.time, onPlayer = -1f, nextCull = 0f;
                        float reach = FollowBrain.StopDistance(c) + 1.5f;
                        while (Time.time - t0 < 30f)
                        {
                            p.AddStamina(999f);
                            if (Time.time > nextCull) { FCull(shelter, 90f); nextCull = Time.time + 1f; }
                            var at = c.transform.position;
                            // Only counts once the creature is within stop distance plus 1.5 m and
                            // on the player's side of the site along f. Being close but still
                            // behind the obstacle does not count.
                            if (Utils.DistanceXZ(at, p.transform.position) < reach && Vector3.Dot(at - shelter, f) > 0f)
                            { onPlayer = Time.time - t0; break; }
                            yield return null;
                        }
                        // Stuck, detour and catch-up counts are read only from the modded run, and
                        // only if FollowBrain has state for this AI.
                        if (mod && FollowBrain.TryGet(ai, out var st))
                        { stuckMod = st.StuckCount; detoursMod = st.Detours; catchUpsMod = st.CatchUps; }
                        // A run that times out keeps -1, which later reads as "never".
                        if (mod) offMod = onPlayer; else offGame = onPlayer;
                        Note(string.Format("FOLLOW {0} {1} {2}: {3}, at {4:0.0} m", obstacle, name, mod ? "mod " : "game",
                            onPlayer >= 0 ? string.Format("with the player after {0:0.0} s", onPlayer) : "not there after 30 s",
                            Utils.DistanceXZ(c.transform.position, p.transform.position)));
                        if (obstacle == "deadend" && name == "Wolf" && mod)
                            yield return StartCoroutine(MainShot("follow_deadend_after", Look(shelter, Quaternion.LookRotation(across).eulerAngles.y + 30f, 18f, 12f), 50));
                        Remove(c);
                        yield return StartCoroutine(FWait(p, 0.5f));
                    }
                    results.Add(obstacle + "/" + name + ": game " + (offGame >= 0 ? offGame.ToString("0.0") + " s" : "never")
                        + ", mod " + (offMod >= 0 ? offMod.ToString("0.0") + " s" : "never"));
                    // A pass needs the modded creature to arrive with no catch-ups; the game time
                    // is only reported.
                    Check(offMod >= 0 && catchUpsMod == 0, string.Format("FOLLOW {0} walks around the {1} to the player: mod {2} " +
                        "(stuck {3}x, detours {4}, catch-ups {5}), game {6}", name, obstacle,
                        offMod >= 0 ? offMod.ToString("0.0") + " s" : "never", stuckMod, detoursMod, catchUpsMod,
                        offGame >= 0 ? offGame.ToString("0.0") + " s" : "never in 30 s"));
                }
            }
            // Clears the last obstacle and creatures so later tests start from an empty site.
            FClearScene();
            Note("FOLLOW obstacles: " + string.Join("; ", results));
        }
    }
}
