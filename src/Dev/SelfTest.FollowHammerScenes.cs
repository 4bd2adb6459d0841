/*
 * Builds small test scenes on the ground and checks the follow feature and the build hammer from
 * coroutines. The placement helpers copy prefabs, strip their wear, freeze their bodies, measure
 * their colliders and settle each copy onto the ground height. Every copy is recorded in _fScene
 * so FClearScene can remove it later. FollowCatchUp builds a stone pen and runs a tamed wolf
 * through several config cases, reading FollowBrain state each frame; FollowStayAndFight checks
 * the stay command and combat. HammerSnap steers the crosshair with HAim and compares the ghost's
 * and the built post's snap points with those of a post already standing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using FeelGood;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // ==== follow helpers ====================================================

        // One straight row of a prefab along 'along', each facing 'facing', spaced by the
        // width the first instance measures.
        private float FRow(string prefab, Vector3 c, Vector3 facing, Vector3 along, int count)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null)
            {
                Note("FOLLOW missing " + prefab);
                return 0f;
            }
            // The first copy is placed at identity rotation in measure mode, so sa.x is its world
            // x extent, taken as the row spacing.
            GameObject first = FPlace(pf, c, Quaternion.identity, 0.3f, out Vector3 sa, true);
            // The 0.5 m floor keeps copies from piling onto one spot when a prefab has no
            // colliders, since FBounds then reports zero size.
            float step = Mathf.Max(0.5f, sa.x);
            Quaternion rot = Quaternion.LookRotation(facing);
            // The measured copy moves to slot 0, and the row is centred on c: with count 3 and
            // step 2 the offsets are -2, 0 and 2.
            FPlace(first, c + along * (-(count - 1) * 0.5f * step), rot, 0.3f);
            for (int i = 1; i < count; i++)
                FPlace(pf, c + along * ((i - (count - 1) * 0.5f) * step), rot, 0.3f, out _, true);
            // Returns the spacing used, or 0 when the prefab is missing.
            return step;
        }

        // The networked prefab whose width lies closest to the wanted one, within the width
        // and height bounds, skipping those whose colliders are all triggers. A log counts its
        // length as width and its thickness as height.
        private static GameObject PickByExtent(Func<GameObject, bool> where, float minW, float maxW, float minH, float maxH, float want)
        {
            // Stays null when no prefab passes every filter.
            GameObject bestGo = null;
            float best = float.MaxValue;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null || go.GetComponent<ZNetView>() == null || !where(go)) continue;
                // All is true for an empty set, so prefabs with no colliders at all are skipped
                // too.
                if (go.GetComponentsInChildren<Collider>(true).All(c => c.isTrigger)) continue;
                Bounds b = MeshBounds(go);
                // Zero size means MeshBounds found no mesh filter with a mesh.
                if (b.size == Vector3.zero) continue;
                // The larger horizontal extent is taken, so a turn about the vertical axis does
                // not change the width.
                float w = Mathf.Max(b.size.x, b.size.z);
                float h = b.size.y;
                // A log takes its largest dimension as width and its smallest as height: a 0.5 by
                // 0.5 by 8 log gives width 8 and height 0.5.
                if (go.GetComponent<TreeLog>() != null) { w = Mathf.Max(w, h); h = Mathf.Min(Mathf.Min(b.size.x, b.size.y), b.size.z); }
                if (w < minW || w > maxW || h < minH || h > maxH) continue;
                // The strict less-than keeps the first prefab found when two are equally close.
                float d = Mathf.Abs(w - want);
                if (d < best) { best = d; bestGo = go; }
            }
            return bestGo;
        }

        // The union of the mesh filters' local bounds taken in the root's own frame, without
        // the colliders.
        private static Bounds MeshBounds(GameObject root)
        {
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            bool any = false;
            Bounds bb = new Bounds();
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Maps each child mesh's local space into the root's local space.
                Matrix4x4 x = toRoot * mf.transform.localToWorldMatrix;
                Bounds mb = mf.sharedMesh.bounds;
                // Each bit of k picks the sign on one axis, so k = 5 (binary 101) gives the corner
                // at +x, -y, +z.
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = mb.center + Vector3.Scale(mb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    Vector3 q = x.MultiplyPoint3x4(p);
                    // Starting from the first corner keeps the default bounds at the origin from
                    // being pulled into the union.
                    if (!any) { bb = new Bounds(q, Vector3.zero); any = true; } else bb.Encapsulate(q);
                }
            }
            // With no meshes this is a zero-size bounds at the origin, which PickByExtent rejects.
            return bb;
        }

        // A copy without wear and with kinematic bodies, measured by its colliders (at identity
        // rotation when measuring), then turned and set on the ground at the exact spot.
        private GameObject FPlace(GameObject pf, Vector3 at, Quaternion rot, float sink, out Vector3 localSize, bool measure)
        {
            // Spawned half a metre above the ground at the spot; the later settle step sets the
            // final height.
            GameObject go = UnityEngine.Object.Instantiate(pf, Ground(at) + Vector3.up * 0.5f, measure ? Quaternion.identity : rot);
            // Tracked so FClearScene removes it with the rest of the scene.
            _fScene.Add(go);
            // Object.Destroy on a component takes effect at the end of the frame.
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>()) UnityEngine.Object.Destroy(w);
            // Kinematic bodies ignore gravity and contacts, so the settled copy keeps the position
            // set below.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>()) { rb.isKinematic = true; rb.linearVelocity = Vector3.zero; }
            // Collider bounds are read straight after, and syncing makes them match the new
            // transform.
            Physics.SyncTransforms();
            // In measure mode the size is taken at identity rotation; otherwise it is the
            // axis-aligned size of the turned copy.
            localSize = FBounds(go).size;
            if (measure && rot != Quaternion.identity) go.transform.rotation = rot;
            // The rotation is already set on the copy, so the overload only settles it.
            FPlace(go, at, go.transform.rotation, sink);
            return go;
        }

        /// <summary>
        /// Turns the object, then shifts it so its collider centre lies over the spot and its
        /// bottom sits sink below the ground: with ground 30, sink 0.3 and bounds bottom 30.8, the
        /// shift in y is -1.1 and the bottom ends at 29.7.
        /// </summary>
        private static void FPlace(GameObject go, Vector3 at, Quaternion rot, float sink)
        {
            go.transform.rotation = rot;
            Physics.SyncTransforms();
            Bounds b = FBounds(go);
            // The ground height is read at the requested spot, not under the bounds centre.
            float g = ZoneSystem.instance.GetGroundHeight(at);
            Vector3 fix = new Vector3(at.x - b.center.x, g - sink - b.min.y, at.z - b.center.z);
            go.transform.position += fix;
            Physics.SyncTransforms();
            ZNetView nv = go.GetComponent<ZNetView>();
            // The ZDO gets the final position and rotation so the networked object agrees with the
            // moved transform.
            if (nv != null && nv.GetZDO() != null)
            {
                nv.GetZDO().SetPosition(go.transform.position);
                nv.GetZDO().SetRotation(go.transform.rotation);
            }
        }

        /// <summary>
        /// World-space axis-aligned union of the enabled, non-trigger colliders; with none, a
        /// zero-size bounds at the pivot, so settling puts the pivot on the ground.
        /// </summary>
        private static Bounds FBounds(GameObject go)
        {
            bool any = false; Bounds b = new Bounds();
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger || !c.enabled) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            return any ? b : new Bounds(go.transform.position, Vector3.zero);
        }

        private void FClearScene()
        {
            foreach (GameObject go in _fScene)
            {
                // Entries already destroyed compare equal to null under Unity's object equality
                // and are passed over.
                if (go == null) continue;
                ZNetView nv = go.GetComponent<ZNetView>();
                // Objects with a valid network view are destroyed through it, the rest locally.
                if (nv != null && nv.IsValid()) nv.Destroy(); else UnityEngine.Object.Destroy(go);
            }
            _fScene.Clear();
        }

        // A spot within 24 m, clear of the water, where the ground around it within r varies
        // least; the first that varies under 1.5 m is taken at once.
        private Vector3 FlatNear(Vector3 near, float r)
        {
            // Candidates lie on rings at 0, 6, 12, 18 and 24 m: one at the centre, then eight per
            // ring 45 degrees apart.
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 best = near;
            float bestRange = float.MaxValue;
            for (float d = 0f; d <= 24f; d += 6f)
            {
                int dirs = d == 0f ? 1 : 8;
                for (int j = 0; j < dirs; j++)
                {
                    Vector3 a = near + Quaternion.Euler(0f, j * 45f, 0f) * Vector3.forward * d;
                    float lo = float.MaxValue, hi = float.MinValue;
                    // Each candidate is sampled at 48 points: 16 directions, each at the centre,
                    // half of r and r.
                    for (int i = 0; i < 16; i++)
                        foreach (float rr in new[] { 0f, r * 0.5f, r })
                        {
                            float gh = ZoneSystem.instance.GetGroundHeight(a + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * rr);
                            lo = Mathf.Min(lo, gh); hi = Mathf.Max(hi, gh);
                        }
                    // A candidate is rejected when its lowest sample is less than 1 m above the
                    // water level.
                    if (lo < water + 1f) continue;
                    if (hi - lo < bestRange) { bestRange = hi - lo; best = a; }
                    // The first candidate with under 1.5 m of variation is returned at once, so
                    // nearer rings win.
                    if (bestRange < 1.5f) return Ground(best);
                }
            }
            // If every candidate was rejected, best is still the start point and the logged range
            // is float.MaxValue.
            Note($"FOLLOW flat spot near {near}: ground varies {bestRange:0.0} m");
            return Ground(best);
        }

        private IEnumerator FollowCatchUp(Player p, Vector3 c0)
        {
            // The pen first: four walls on flat ground off to the side of the start.
            Vector3 away = Vector3.Cross(Vector3.up, _fDir);
            // The pen is offset sideways across _fDir by 30 m from the start.
            Vector3 pen = FlatNear(c0 - away * 30f, 6f);
            ClearArea(pen, 12f);
            // Drops whatever an earlier scene left in _fScene before the walls are added.
            FClearScene();
            GameObject wall = ZNetScene.instance.GetPrefab("stone_wall_4x2");
            if (wall == null) { Note("FOLLOW catch-up: no stone_wall_4x2"); yield break; }
            // This copy exists only to measure a wall's length; it is taken off the list and
            // destroyed before the real walls go up.
            GameObject whole = FPlace(wall, pen, Quaternion.identity, 0.3f, out Vector3 ws, true);
            float step = Mathf.Max(2f, ws.x);
            _fScene.Remove(whole);
            ZNetView wnv = whole.GetComponent<ZNetView>();
            if (wnv != null && wnv.IsValid()) wnv.Destroy(); else UnityEngine.Object.Destroy(whole);
            // Each wall is turned 90 degrees more and pushed out half a length from the centre:
            // with step 4, every wall stands 2 m out, forming a square about one wall wide.
            for (int i = 0; i < 4; i++)
            {
                Quaternion rot = Quaternion.Euler(0f, i * 90f, 0f);
                FPlace(wall, pen + rot * Vector3.forward * (step * 0.5f), rot, 0.3f, out _, false);
            }
            // Horizontal unit direction from the start toward the pen.
            Vector3 out0 = pen - c0;
            out0.y = 0f;
            out0.Normalize();
            // The game bound, then the feature bound: off, near, far but out of sight.
            var cases = new[]
            {
                ("game (switched off)", false, true, 40f, 18f, false),
                ("catch-up switched off", true, false, 40f, 18f, false),
                ("near (18 m)", true, true, 18f, 18f, false),
                ("far (40 m), out of sight", true, true, 40f, 25f, true),
            };
            // Fields in order: log label, follow enabled, catch-up enabled, player distance from
            // the pen, longest wait, and whether a catch-up is expected.
            foreach (var (label, enabled, catchUp, dist, wait, expect) in cases)
            {
                FeelGood.Follow.FollowCfg.Enabled.Value = enabled;
                FeelGood.Follow.FollowCfg.CatchUp.Value = catchUp;
                // The player stands dist back from the pen toward the start and faces along out0,
                // toward the pen.
                Vector3 spot = Ground(pen - out0 * dist);
                Stand(p, spot);
                p.m_maxAirAltitude = p.transform.position.y;
                p.SetLookDir(out0);
                p.UpdateEyeRotation();
                // The wolf spawns inside the pen, so the walls stand between it and the player.
                Character w = SpawnTame("Wolf", pen, 1);
                if (w == null) yield break;
                MonsterAI ai = w.GetComponent<MonsterAI>();
                ai.SetFollowTarget(p.gameObject);
                float t0 = Time.time;
                // A negative value means no catch-up has been seen yet.
                float at = -1f;
                float nextCull = 0f;
                // The first gate report comes 12 s into the wait.
                float nextWhy = t0 + 12f;
                bool seenThen = true;
                bool behind = false;
                while (Time.time - t0 < wait)
                {
                    p.AddStamina(999f);
                    p.SetLookDir(out0);   // the player never turns to face the wolf
                    // The trees around the pen are culled once a second.
                    if (Time.time > nextCull) { FCull(pen, 90f); nextCull = Time.time + 1f; }
                    yield return null;
                    // Where the catch-up stands: which test it failed, so a wait that ends
                    // short says in the log whether it had gone looking.
                    if (expect && Time.time > nextWhy && FeelGood.Follow.FollowBrain.TryGet(ai, out FeelGood.Follow.FollowBrain.State s))
                    {
                        // The navmesh probes are logged only with the first report, since only
                        // then is nextWhy within 13 s of the start, and only if no catch-up has
                        // happened.
                        if (s.CatchUps == 0 && nextWhy - t0 < 13f)
                        {
                            // What the navmesh says at the player and at the wolf.
                            Note("FOLLOW catch-up navmesh " + FeelGood.Follow.FollowBrain.NavProbe(ai, p.transform.position, "at the player"));
                            Note("FOLLOW catch-up navmesh " + FeelGood.Follow.FollowBrain.NavProbe(ai, w.transform.position, "at the wolf"));
                        }
                        // Later reports follow every 4 s.
                        nextWhy = Time.time + 4f;
                        Note($"FOLLOW catch-up gates at {Time.time - t0:0} s: distance {Utils.DistanceXZ(w.transform.position, p.transform.position):0.0}, last look {Time.time - s.LastThink:0.0} s ago, no headway {s.NoHeadway:0.0} s, confined {s.ConfinedFor:0.0} s, path ok {s.PathOk} partial {s.Partial}, stuck {s.StuckCount}x, trouble {s.LastTrouble}, player settled {s.LastSettled}, seen {s.LastSeen}, no spot found {s.CatchUpFailed}x (turned down: no navmesh {s.FailNav}, height {s.FailHeight}, water {s.FailWater}, too near {s.FailNear}, blocked {s.FailBlocked}, no path {s.FailPath})");
                    }
                    // The first catch-up records the time, sight and direction at that moment,
                    // then ends the wait early.
                    if (FeelGood.Follow.FollowBrain.TryGet(ai, out FeelGood.Follow.FollowBrain.State now) && now.CatchUps > 0 && at < 0f)
                    {
                        at = Time.time - t0;
                        seenThen = FeelGood.Follow.FollowBrain.Seen(p, w);
                        Vector3 eye = p.m_eye.position, look = p.m_eye.forward;
                        // Behind means off the direction the player is looking.
                        behind = Vector3.Dot(look, (w.transform.position - eye).normalized) < 0.1f;
                        break;
                    }
                }
                // Measured either just after the catch-up or once the full wait has run out.
                float gap = Utils.DistanceXZ(w.transform.position, p.transform.position);
                Note($"FOLLOW catch-up {label}: " + (at >= 0f
                    ? $"caught up after {at:0.0} s to {gap:0.0} m, behind the player {behind}, in sight {seenThen}"
                    : $"stayed ({gap:0.0} m away after {wait:0} s)"));
                // A pass needs a catch-up no later than CatchUpAfter plus 8 s, ending within 12 m
                // of the player and behind them.
                if (expect)
                    Check(at >= 0f && at <= FeelGood.Follow.FollowCfg.CatchUpAfter.Value + 8f && gap < 12f && behind,
                        $"FOLLOW a wolf shut in a pen 40 m away catches up out of sight: after {at:0.0} s, {gap:0.0} m from the player, behind {behind}");
                else
                    Check(at < 0f, "FOLLOW no catching up when " + label);
                Remove(w);
                yield return StartCoroutine(FWait(p, 0.5f));
            }
            // Catch-up is set back on; Enabled keeps the true value left by the last case.
            FeelGood.Follow.FollowCfg.CatchUp.Value = true;
            FClearScene();
        }

        private IEnumerator FollowStayAndFight(Player p, Vector3 c0)
        {
            FeelGood.Follow.FollowCfg.Enabled.Value = true;
            Stand(p, _fA);
            p.m_maxAirAltitude = p.transform.position.y;
            // Spawned 4 m behind the player along the test direction.
            Character wolf = SpawnTame("Wolf", _fA - _fDir * 4f, 1);
            if (wolf == null) yield break;
            MonsterAI ai = wolf.GetComponent<MonsterAI>();
            ai.SetFollowTarget(p.gameObject);
            yield return StartCoroutine(FWait(p, 1.5f));
            // --- The stay command stops following. ---
            wolf.GetComponent<Tameable>().Command(p, false);   // 'Stay': not following any more
            yield return StartCoroutine(FWait(p, 0.5f));
            // The reference spot is taken after a half-second settle following the command.
            Vector3 spot = wolf.transform.position;
            bool everBoost = false;
            float t0 = Time.time;
            // The player runs along _fDir for 5 s of physics steps, and any boost seen on any step
            // is kept.
            while (Time.time - t0 < 5f) { FDrive(p, _fDir, false); yield return new WaitForFixedUpdate(); everBoost |= FeelGood.Follow.FollowSpeed.Boosting(wolf); }
            FStop(p);
            yield return StartCoroutine(FWait(p, 2f));
            float moved = Utils.DistanceXZ(spot, wolf.transform.position);
            // A pass needs no follow target, under 8 m of drift and no boost at any step.
            Check(ai.GetFollowTarget() == null && moved < 8f && !everBoost,
                $"FOLLOW stay command: the wolf stays (moved {moved:0.0} m, player {Utils.DistanceXZ(p.transform.position, wolf.transform.position):0.0} m away, sped up {everBoost})");
            Remove(wolf);
            Stand(p, _fA);
            p.m_maxAirAltitude = p.transform.position.y;
            wolf = SpawnTame("Wolf", _fA - _fDir * 3f, 1);
            ai = wolf.GetComponent<MonsterAI>();
            ai.SetFollowTarget(p.gameObject);
            yield return StartCoroutine(FWait(p, 1f));
            // --- A wild greyling near by: the wolf takes it as prey, as in the game, so no follow speed-up while fighting. ---
            GameObject grey = ZNetScene.instance.GetPrefab("Greyling");
            if (grey == null) { Note("FOLLOW fight: no Greyling"); Remove(wolf); yield break; }
            // A wild greyling spawns 7 m ahead of the player, just above the ground.
            Character foe = UnityEngine.Object.Instantiate(grey,
                Ground(_fA + _fDir * 7f) + Vector3.up * 0.3f, Quaternion.identity).GetComponent<Character>();
            float hp0 = foe.GetHealth();
            bool boostInFight = false, targeted = false;
            float since = -1f;   // the speed-up is only checked once the target has been held past 0.6 s
            t0 = Time.time;
            // The fight ends at 20 s, or earlier once the greyling is destroyed or dead.
            while (Time.time - t0 < 20f && foe != null && !foe.IsDead())
            {
                p.AddStamina(999f);
                yield return new WaitForFixedUpdate();
                if (ai.m_targetCreature != null)
                {
                    targeted = true;
                    if (since < 0f) since = Time.time;
                    // A boost counts only after the target has been held for more than 0.6 s
                    // without a break; losing the target resets the count.
                    if (Time.time - since > 0.6f) boostInFight |= FeelGood.Follow.FollowSpeed.Boosting(wolf);
                }
                else since = -1f;
            }
            // Destroyed, dead or below its starting health all count as hurt.
            bool hurt = foe == null || foe.IsDead() || foe.GetHealth() < hp0;
            Check(targeted && hurt && !boostInFight,
                $"FOLLOW combat as in the game: the wolf took the greyling as target {targeted}, hurt it {hurt}, no follow speed-up while fighting {!boostInFight}");
            if (foe != null) Remove(foe);
            Remove(wolf);
        }

        private IEnumerator HAim(Player p, Vector3 target)
        {
            // Aim with crosshair: find what the camera centre hits, push the aim point
            // toward the desired hit, repeat.
            Vector3 aim = target;
            for (int i = 0; i < 14; i++)
            {
                Camera cam = Utils.GetMainCamera();
                Vector3 eye = cam != null ? cam.transform.position : p.m_eye.position;
                // Pitch comes from the direction's vertical part: d.y = 0.5 gives asin 30 degrees
                // and a pitch of -30.
                Vector3 d = (aim - eye).normalized;
                p.SetLookDir(new Vector3(d.x, 0f, d.z).normalized);
                p.m_lookPitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
                p.UpdateEyeRotation();
                // Two frames pass so the game camera follows the new look before the ray is cast.
                yield return null;
                yield return null;
                Transform gameCam = GameCamera.instance.transform;
                RaycastHit[] hits = Physics.RaycastAll(gameCam.position, gameCam.forward, 50f,
                    p.m_placeRayMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance).ToArray();
                // With no hit the next round repeats the same aim.
                if (hits.Length == 0)
                    continue;
                Vector3 hit = hits[0].point;
                Vector3 err = target - hit;
                // Within 5 cm of the target the aim is accepted.
                if (err.magnitude < 0.05f)
                    yield break;
                // Each round moves the aim 80 percent of the error; after 14 rounds it stops
                // wherever it is.
                aim += err * 0.8f;
            }
        }

        private static string GhostColour(GameObject ghost)
        {
            // Returns text for the log: the ghost's tint read from the first enabled non-particle
            // renderer's property block, "red" when red is above 0.9 and green and blue are below
            // 0.1.
            if (ghost == null) return "no ghost";
            var mpb = new MaterialPropertyBlock();
            var r = ghost.GetComponentsInChildren<Renderer>()
                .FirstOrDefault(x => x.enabled && !(x is ParticleSystemRenderer));
            if (r == null) return "no renderer";
            r.GetPropertyBlock(mpb);
            Color c = mpb.GetColor("_Color");
            bool red = c.r > 0.9f && c.g < 0.1f && c.b < 0.1f;
            return red ? "red" : $"normal ({c.r:0.00},{c.g:0.00},{c.b:0.00})";
        }

        /// <summary>
        /// World positions of every descendant tagged snappoint, inactive ones included, in
        /// hierarchy order, without the root.
        /// </summary>
        private static List<Vector3> SnapWorld(GameObject go) =>
            go.GetComponentsInChildren<Transform>(true)
                .Where(t => t != go.transform && t.CompareTag("snappoint"))
                .Select(t => t.position).ToList();

        private static string ZdoCount(string[] names)
        {
            // The world's count of objects for each prefab name.
            var parts = new List<string>();
            foreach (string n in names)
            {
                List<ZDO> zdos = new List<ZDO>();
                int idx = 0;
                // The iterative call is repeated until it returns true, adding to zdos each time.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(n, zdos, ref idx)) { }
                parts.Add($"{n} {zdos.Count}");
            }
            // Gives text such as "name count, name count".
            return string.Join(", ", parts);
        }

        private IEnumerator HammerSnap(Player p, Vector3 c, string[] names)
        {
            // Post A already in the world, clear ground, large enough for the aim.
            Vector3 aPos = Ground(c + new Vector3(8f, 0f, 6f));
            // Post A is built from names[2]; names[1] is the piece the hammer places.
            GameObject post = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(names[2]), aPos, Quaternion.identity);
            // The creator is set both on the ZDO and on the Piece.
            post.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, p.GetPlayerID());
            post.GetComponent<Piece>().m_creator = p.GetPlayerID();
            yield return new WaitForSeconds(1f);
            Piece placing = ZNetScene.instance.GetPrefab(names[1]).GetComponent<Piece>();
            List<Vector3> aSnaps = SnapWorld(post);
            // The loop below indexes A's snap points 0 to 4, which this count check covers.
            Check(aSnaps.Count == 6, "HAMMER snap: post A has 6 snap points");
            Stand(p, aPos + new Vector3(0f, 0f, -5f));
            p.m_maxAirAltitude = p.transform.position.y;
            p.SetSelectedPiece(placing);   // no inventory needed in a test
            yield return new WaitForSeconds(0.3f);
            // Walk the ghost to each point of its own diagram with Q/E and aim the crosshair
            // at the matching snap of post A: every point must meet a snap point of A.
            for (int k = 0; k < 6; k++)
            {
                p.m_manualSnapPoint = k;
                p.m_placeRotation = 0;
                // Points 0 to 3 aim 2 cm above A's matching snap; points 4 and 5 both aim at A's
                // snap 4 itself.
                yield return StartCoroutine(HAim(p, aSnaps[k < 4 ? k : 4] + (k < 4 ? Vector3.up * 0.02f : Vector3.zero)));
                yield return new WaitForSeconds(0.3f);
                GameObject g = p.m_placementGhost;
                if (g == null) { Check(false, $"HAMMER snap point {k}: no ghost"); continue; }
                List<Transform> ptsT = g.GetComponentsInChildren<Transform>(true)
                    .Where(t => t != g.transform && t.CompareTag("snappoint")).ToList();
                // The index is clamped to the ghost's last snap point when it has fewer than k +
                // 1.
                Vector3 mine = ptsT[Mathf.Min(k, ptsT.Count - 1)].position;
                // The nearest of all A's snap points counts, and it must be within 1 cm.
                float d = aSnaps.Min(s => Vector3.Distance(s, mine));
                Check(d < 0.01f, $"HAMMER snap: Q/E point {k} ({ptsT[Mathf.Min(k, ptsT.Count - 1)].name}) of the ghost meets a snap point of post A (distance {d * 100f:0.0} cm), status {p.m_placementStatus}");
                // A screenshot of the HUD with the ghost at the top snap point.
                if (k == 4) yield return StartCoroutine(HudShot("hammer_snap", p, aSnaps[4], 0.6f));
            }
            // Manual snapping is cleared between the loop and the build step below.
            p.m_manualSnapPoint = -1;
            // Place one snapped at post A's first point, with the place press as the game reads it,
            // then look for the built post nearest the ghost.
            p.m_manualSnapPoint = 0;
            yield return StartCoroutine(HAim(p, aSnaps[0]));
            yield return new WaitForSeconds(0.3f);
            // The ghost's position is kept before placing; without a ghost it is the origin.
            Vector3 ghostPos = p.m_placementGhost != null ? p.m_placementGhost.transform.position : Vector3.zero;
            // An old tool-use time clears any use delay, and the press time set to now stands for
            // a fresh place press.
            p.m_lastToolUseTime = -999f;
            p.m_placePressedTime = Time.time;
            yield return null;
            yield return null;
            yield return new WaitForSeconds(0.6f);
            // Built posts are named after the prefab with "(Clone)", and the one nearest the
            // recorded ghost position is taken.
            Piece builtPost = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(x => x.name.StartsWith(names[1] + "(Clone)"))
                .OrderBy(x => Vector3.Distance(x.transform.position, ghostPos)).FirstOrDefault();
            if (builtPost != null)
            {
                // The smallest distance between any snap point of the built post and any of post
                // A's.
                float best = SnapWorld(builtPost.gameObject).Min(m => aSnaps.Min(s => Vector3.Distance(s, m)));
                // A pass needs the built post within 2 cm of the ghost and a snap point within 1
                // cm of one of A's.
                Check(Vector3.Distance(builtPost.transform.position, ghostPos) < 0.02f && best < 0.01f,
                    $"HAMMER snap: the built post sits on the ghost and its snap point meets post A's (distance {best * 100f:0.0} cm)");
            }
            else Check(false, "HAMMER snap: snapped post built");
            // Manual snapping is left cleared for whatever runs next.
            p.m_manualSnapPoint = -1;
        }
    }
}
