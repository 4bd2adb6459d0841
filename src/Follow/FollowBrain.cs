/*
 * Takes over the game's follow behaviour for an owned, untargeted monster AI following a player,
 * through a Harmony prefix on BaseAI.Follow. Each call runs Applies and then Think, or hands
 * control back to the game. Think smooths the player's speed and stops inside the stop distance.
 * Otherwise it walks path corners from Pathfinding, steers around obstacles with sphere casts and
 * backs off when stuck. When trouble lasts, TryCatchUp moves the creature onto the navmesh near
 * the player. All per-creature memory lives in a State kept in a weak table keyed by the AI.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FeelGood.Follow.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace FeelGood.Follow
{
    public static class FollowBrain
    {
        /// <summary>
        /// Per-creature follow memory. Every time here is in Time.time seconds. The Fail*, Detours,
        /// StuckCount, CatchUps and Repaths counters only ever increase in this code.
        /// </summary>
        public sealed class State
        {
            /// <summary>
            /// Corners from the last GetPath call; Corner indexes the one being walked to and is
            /// reset to 1 on every repath, so the first point is never a target.
            /// </summary>
            public readonly List<Vector3> Path = new List<Vector3>();
            public readonly StuckWatch Stuck = new StuckWatch();
            public readonly HeadwayWatch Headway = new HeadwayWatch();
            public int Corner;
            /// <summary>
            /// PathOk and Partial describe the last repath; Raw, set by OnStuck until RawUntil,
            /// shortens the repath interval and passes false as GetPath's sixth argument.
            /// </summary>
            public bool PathOk, Partial, Raw;
            public float NextPath, RawUntil;
            public Vector3 PathTarget;
            public int Side;
            public float SideUntil, SteerUntil, BackOffUntil;
            public Vector3 SteerDir, BackOffDir;
            /// <summary>
            /// Both start at -999 so that the first Think resets the watches and MayCatchUp sees no
            /// recent stuck until one happens.
            /// </summary>
            public float LastStuck = -999f;
            public float LastThink = -999f;
            public float PlayerSpeed, Ratio = 1f, AnimFactor = 1f, Ceiling = float.PositiveInfinity;
            public bool Running;
            public float Wanted, BoostUntil;
            public float NoHeadway;
            public readonly ConfinedWatch Confined = new ConfinedWatch();
            public float ConfinedFor;
            public bool LastTrouble, LastSettled, LastSeen;
            public int CatchUpFailed, FailNav, FailHeight, FailWater, FailNear, FailBlocked, FailPath;
            public float NextCatchUp;
            public bool Excluded, NoCatchUp;
            public bool Checked;
            public Component Leash;
            public int Detours, StuckCount, CatchUps, Repaths;
        }

        /// <summary>
        /// Entries live exactly as long as their BaseAI object, so no cleanup is needed;
        /// GetOrCreateValue builds a fresh State with its field defaults.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, State> States = new ConditionalWeakTable<BaseAI, State>();

        /// <summary>
        /// Creates the State on first request; TryGet below only reads and never creates.
        /// </summary>
        public static State Of(BaseAI ai)
        {
            if (ai == null) return null;
            return States.GetOrCreateValue(ai);
        }

        public static bool TryGet(BaseAI ai, out State st)
        {
            st = null;
            return ai != null && States.TryGetValue(ai, out st);
        }

        /// <summary>
        /// Passed to StuckWatch.Update as window and distance; StuckWindow also serves as the 1.5 m
        /// tolerance for a path end in NextCorner and as an argument to FollowMath.Ceiling.
        /// </summary>
        public const float StuckWindow = 1.5f;
        public const float StuckMove = 0.35f;
        private const float PacingFrom = 0.7f;
        private const float TurnOnSpot = 70f;
        /// <summary>
        /// Radius in metres handed to ConfinedWatch.Update.
        /// </summary>
        private const float ConfinedRadius = 6f;

        // Where it stops. 3 m by default; another mod's follow distance
        // replaces it for tamed creatures.
        private const float GameStopDistance = 3f;

        /// <summary>
        /// Reflection caches shared by all creatures: the leash property comes from the first leash
        /// component met, and the distance lookup is attempted once per session.
        /// </summary>
        private static System.Reflection.PropertyInfo _leashWearing;
        private static Func<float> _betterRidingDistance;
        private static bool _betterRidingChecked;

        /// <summary>
        /// Makes the prefix log only the first exception of the session, whatever creature threw
        /// it.
        /// </summary>
        private static bool _loggedError;

        /// <summary>
        /// Runs first among prefixes; returning false skips the game's Follow for that call.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "Follow")]
        private static class FollowPatch
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(BaseAI __instance, GameObject go, float dt)
            {
                // A config entry that is not bound yet, a disabled feature or a missing target all
                // leave the game in charge.
                if (FollowCfg.Enabled == null || !FollowCfg.Enabled.Value || go == null)
                    return true;

                Player p = go.GetComponent<Player>();
                if (p == null)
                    return true;

                // Any exception falls back to the game's follow for that call.
                try
                {
                    State st = Of(__instance);
                    if (!Applies(__instance, p, st))
                    {
                        // Handing back to the game clears the watches so stale samples don't count
                        // when this code takes over again.
                        Idle(st);
                        return true;
                    }

                    Think(__instance, p, st, dt);
                    return false;
                }
                catch (Exception e)
                {
                    if (!_loggedError)
                        FeelGoodPlugin.Log.LogError("Following: " + e);
                    _loggedError = true;
                    return true;
                }
            }
        }

        // Reset what would otherwise survive a leave-and-re-enter.
        private static void Idle(State st)
        {
            st.BoostUntil = 0f;
            st.Stuck.Reset();
            st.Headway.Reset();
            st.Confined.Reset();
        }

        // Only an owned monster AI without a target; creatures another mod
        // drives, a worn leash, flying, swimming, ridden or attached creatures
        // stay with the game. Other mods are checked once per AI.
        private static bool Applies(BaseAI ai, Player p, State st)
        {
            // Only the instance owning the network view steers; elsewhere the game's follow runs
            // unchanged.
            Character animal = ai.m_character;
            if (animal == null || !(ai is MonsterAI monster) || ai.m_nview == null || !ai.m_nview.IsOwner())
                return false;

            if (monster.m_targetCreature != null || monster.m_targetStatic != null)
                return false;

            // The component scan runs once per State and its result is kept for the State's life.
            if (!st.Checked)
                CheckOthers(ai, st);
            if (st.Excluded)
                return false;

            // The Unity bool check skips a destroyed leash component before its Wearing property
            // is read by reflection.
            if (st.Leash != null && _leashWearing != null && st.Leash && (bool)_leashWearing.GetValue(st.Leash, null))
                return false;

            if (animal.m_flying || animal.IsFlying() || animal.IsSwimming() || animal.HaveRider() || animal.IsAttached())
                return false;

            if (p.IsSwimming() || p.GetStandingOnShip() != null || p.IsAttachedToShip())
                return false;

            // Both must be inside or both outside.
            if (animal.InInterior() != p.InInterior())
                return false;

            return true;
        }

        private static void CheckOthers(BaseAI ai, State st)
        {
            st.Checked = true;
            // Components are matched by exact full type name with ordinal comparison. A matching
            // namespace prefix excludes the creature entirely, a leash type is stored for the
            // Wearing check, and a contender type only turns catch-up off.
            foreach (var m in ai.GetComponents<MonoBehaviour>())
            {
                if (m == null) continue;
                string typeName = m.GetType().FullName ?? "";
                if (typeName.StartsWith("Thrallhold.", System.StringComparison.Ordinal))
                {
                    st.Excluded = true;
                    continue;
                }

                if (typeName == "AnimalLeash.Gameplay.Leash")
                {
                    st.Leash = m;
                    // The PropertyInfo is looked up from the first leash seen and reused for every
                    // later creature.
                    if (_leashWearing == null)
                        _leashWearing = m.GetType().GetProperty("Wearing",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                else if (typeName == "BattleArena.Gameplay.Contender")
                {
                    st.NoCatchUp = true;
                }
            }
        }

        // Where it stops: the default, or another mod's distance while it
        // replaces follow for this creature.
        public static float StopDistance(Character c)
        {
            // If the type, the static field or its Value property is missing, the delegate stays
            // null and the 3 m default applies for the whole session.
            if (!_betterRidingChecked)
            {
                _betterRidingChecked = true;
                // Looked up by name: BetterRiding is not a dependency.
                try
                {
                    var type = AccessTools.TypeByName("BetterRiding.BetterRidingPlugin");
                    var entry = type?.GetField("FollowDistance",
                            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                    var prop = entry?.GetType().GetProperty("Value");
                    if (prop != null)
                        _betterRidingDistance = () => Convert.ToSingle(prop.GetValue(entry, null));
                }
                catch { _betterRidingDistance = null; }
            }

            // Only tamed creatures use the other value. It is clamped, so 50 becomes 30 and 0.5
            // becomes 1, and a read that throws disables it for the rest of the session.
            if (_betterRidingDistance != null && c != null && c.IsTamed())
            {
                try { return Mathf.Clamp(_betterRidingDistance(), 1f, 30f); }
                catch { _betterRidingDistance = null; }
            }

            return GameStopDistance;
        }

        private static void Think(BaseAI ai, Player p, State st, float dt)
        {
            Character c = ai.m_character;
            float now = Time.time;
            // A gap over 2 s means this creature was not following. The watches are cleared,
            // NextPath = 0 forces an immediate repath, and any detour side is dropped.
            if (now - st.LastThink > 2f)
            {
                st.Stuck.Reset();
                st.Headway.Reset();
                st.Confined.Reset();
                st.NextPath = 0f;
                st.Side = 0;
            }
            st.LastThink = now;

            Vector3 me = ai.transform.position;
            Vector3 tp = p.transform.position;
            float dist = Vector3.Distance(tp, me);

            Vector3 v = p.GetVelocity();
            v.y = 0f;
            // The 0.4 s tau is what keeps it from twitching.
            float alpha = 1f - Mathf.Exp(-Mathf.Max(dt, 0.001f) / 0.4f);
            st.PlayerSpeed += (Mathf.Min(v.magnitude, 25f) - st.PlayerSpeed) * alpha;

            float stopDist = StopDistance(c);
            // Pacing needs speed matching on and a smoothed speed above 0.7 m/s. The creature must
            // not be on a detour or backing off, and the raw player speed must also exceed 0.7.
            // The player must not be heading back toward the creature (dot above -0.3).
            bool pacing = FollowCfg.MatchSpeed.Value && st.PlayerSpeed > PacingFrom && st.Side == 0
                            && now >= st.BackOffUntil && v.sqrMagnitude > PacingFrom * PacingFrom
                            && Vector3.Dot(v.normalized, Flat(tp - me).normalized) > -0.3f;
            // While pacing the creature stops closer, at 60 %: with the 3 m default, 1.8 m instead
            // of 3 m. Stopping clears the run flag, the boost and the watches.
            if (dist < (pacing ? stopDist * 0.6f : stopDist))
            {
                ai.StopMoving();
                st.Running = false;
                st.BoostUntil = 0f;
                st.Stuck.Reset();
                st.Headway.Reset();
                st.Confined.Reset();
                return;
            }

            float wanted = FollowMath.WantedSpeed(st.PlayerSpeed, dist, stopDist, 3f, 0.6f, 3f);

            // ShouldRun receives the previous Running value as well as distance, wanted speed and
            // the creature's walk speed.
            st.Running = FollowMath.ShouldRun(st.Running, dist, wanted, c.m_speed);
            bool run = st.Running;

            st.Wanted = wanted;
            // Refreshed every frame, so the boost lapses 0.5 s after Think stops running.
            st.BoostUntil = FollowCfg.MatchSpeed.Value ? now + 0.5f : 0f;
            st.Ceiling = pacing
                ? FollowMath.Ceiling(st.PlayerSpeed, dist, stopDist + 0.5f, StuckWindow, 0.8f)
                : float.PositiveInfinity;

            // Heads for the next path corner. If that corner is within 0.1 m horizontally (0.01
            // squared), it aims straight at the player instead.
            Vector3 wp = NextCorner(ai, st, me, tp, now, run);
            Vector3 desired = wp - me;
            desired.y = 0f;
            if (desired.sqrMagnitude < 0.01f)
            {
                desired = tp - me;
                desired.y = 0f;
            }
            desired.Normalize();

            // Stuck is only measured while the creature could move, so staggering or attacking
            // never triggers a back-off.
            if (c.CanMove() && !c.IsStaggering() && !c.InAttack()
                && st.Stuck.Update(now, me.x, me.z, true, StuckWindow, StuckMove))
                OnStuck(ai, st, desired.normalized, now);

            // Headway and confinement are sampled every frame even when no catch-up follows; a
            // successful catch-up ends this frame's work.
            float noHeadway = st.Headway.Update(now, dist, 2f);
            st.NoHeadway = noHeadway;
            st.ConfinedFor = st.Confined.Update(now, me.x, me.z, ConfinedRadius);
            if (MayCatchUp(ai, p, st, dist, noHeadway, now) && TryCatchUp(ai, p, st))
                return;

            Vector3 steerDir;
            // During the 0.6 s back-off the fixed direction is used without any obstacle check.
            if (now < st.BackOffUntil)
            {
                steerDir = st.BackOffDir;
            }
            else
            {
                steerDir = Steer(ai, c, st, desired, now);
                if (steerDir == Vector3.zero)
                {
                    // Boxed in on every side: stop rather than grind through a
                    // wall.
                    ai.StopMoving();
                    ai.LookAt(p.GetHeadPoint());
                    return;
                }
            }

            Move(ai, c, steerDir, run);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        private static void Move(BaseAI ai, Character c, Vector3 dir, bool run)
        {
            // Without smooth movement the game's own MoveTowards does the work.
            if (!ai.m_smoothMovement)
            {
                ai.MoveTowards(dir, run);
                return;
            }

            dir.Normalize();
            ai.LookTowards(dir);

            // The creature always moves along its current facing, scaled by HeadingFactor of the
            // angle to the wanted direction. The minimum angle is floored at 10° and TurnOnSpot is
            // passed as the upper limit.
            Vector3 forward = c.transform.forward;
            float angle = Vector3.Angle(Flat(dir), Flat(forward));
            Vector3 moveDir = forward * FollowMath.HeadingFactor(
                angle, Mathf.Max(ai.m_moveMinAngle, 10f), TurnOnSpot);
            moveDir.y = dir.y;

            c.SetMoveDir(moveDir);
            c.SetRun(run);

            // Jump on the AI's own timer.
            if (ai.m_jumpInterval > 0f && ai.m_jumpTimer >= ai.m_jumpInterval)
            {
                // The timer is reset here so the next jump waits a full interval.
                ai.m_jumpTimer = 0f;
                c.Jump(false);
            }
        }

        private static Vector3 NextCorner(BaseAI ai, State st, Vector3 me, Vector3 tp,
                                          float now, bool run)
        {
            // Raw mode ends once RawUntil has passed.
            if (st.Raw && now > st.RawUntil) st.Raw = false;

            // Repaths on schedule or when the player has moved more than 1.5 m (2.25 squared) from
            // the last target. The next repath comes after 0.5 s in raw mode and 1 s otherwise.
            if (now >= st.NextPath
                || (tp - st.PathTarget).sqrMagnitude > 2.25f)
            {
                st.PathOk = Pathfinding.instance != null
                            && Pathfinding.instance.GetPath(me, tp, st.Path,
                                ai.m_pathAgentType, false, !st.Raw, false);
                st.PathTarget = tp;
                st.Corner = 1;
                st.NextPath = now + (st.Raw ? 0.5f : 1f);
                st.Repaths++;
                // A path that ends short of the player counts as partial.
                st.Partial = !st.PathOk || st.Path.Count == 0
                             || Utils.DistanceXZ(st.Path[st.Path.Count - 1], tp) > StuckWindow;
            }
            // With no usable path the creature heads straight at the player.
            if (!st.PathOk || st.Path.Count == 0) return tp;

            // Arrival radius: 0.6 m raw, 1 m running, 0.5 m walking. Walking with corners 0.3 m
            // and 0.8 m away, the first is skipped and the second becomes the target.
            float arrive = st.Raw ? 0.6f : (run ? 1f : 0.5f);
            while (st.Corner < st.Path.Count
                   && Utils.DistanceXZ(st.Path[st.Corner], me) < arrive)
                st.Corner++;
            // Once every corner is consumed, the target is the player itself.
            if (st.Corner >= st.Path.Count) return tp;

            return st.Path[st.Corner];
        }

        // Back off to one side, switching sides when stuck again soon after.
        private static void OnStuck(BaseAI ai, State st, Vector3 dir, float now)
        {
            st.StuckCount++;
            st.LastStuck = now;
            // Raw mode for 20 s, and NextPath = 0 forces a repath on the next frame.
            st.Raw = true;
            st.RawUntil = now + 20f;
            st.NextPath = 0f;

            // The side flips if it is stuck again within 6 s of the side hold ending. With a side
            // set at t 10 (SideUntil 14), a stuck at 18 flips it, since 18 - 14 = 4 < 6.
            if (st.Side != 0 && now - st.SideUntil < 6f)
                st.Side = -st.Side;
            // With no current side, a random one is picked.
            int side = st.Side != 0 ? st.Side : (UnityEngine.Random.value < 0.5f ? 1 : -1);
            st.Side = side;
            st.SideUntil = now + 4f;
            st.SteerUntil = 0f;

            // Negative yaw turns left in Unity, so side 1 backs off 115° to the left, mostly
            // backward, for 0.6 s; the log wording matches this.
            st.BackOffDir = Quaternion.Euler(0f, -side * 115f, 0f) * dir;
            st.BackOffUntil = now + 0.6f;

            // Logs only the first three stucks and then every tenth.
            if (st.StuckCount <= 3 || st.StuckCount % 10 == 0)
                FeelGoodPlugin.Log.LogInfo($"[follow] {ai.name} stuck at {ai.transform.position} " +
                          $"({st.StuckCount}x), trying the {(side > 0 ? "left" : "right")} side");
        }

        private static Vector3 Steer(BaseAI ai, Character c, State st, Vector3 dir, float now)
        {
            float speed = c.GetVelocity().magnitude;
            float r = BodyRadius(c);
            // Look-ahead grows with speed. Radius 0.5 at 4 m/s gives 0.5 + 0.8 + 1 = 2.3 m, always
            // clamped to 1.2–4 m.
            float look = Mathf.Clamp(r + 0.8f + 0.25f * speed, 1.2f, 4f);

            float ahead = Free(c, dir, look);
            if (ahead >= look)
            {
                // A clear way forward keeps the chosen side only until its 4 s hold ends.
                if (now > st.SideUntil) st.Side = 0;
                st.SteerUntil = 0f;
                return dir;
            }

            // An old detour must be re-validated instead of held for its full
            // 0.25 s.
            if (now < st.SteerUntil && st.SteerDir != Vector3.zero
                && Free(c, st.SteerDir, look * 0.6f) >= look * 0.6f)
                return st.SteerDir;

            // Preferred side first; failing that, a shorter reach.
            int best = st.Side;
            // Angles from 20° to 160° must have the full look-ahead clear. best passes in the
            // preferred side and receives the chosen one, and the code treats NaN as no opening.
            float angle = FollowMath.PickAngle(
                a => Free(c, Quaternion.Euler(0f, -a, 0f) * dir, look), 20f, 160f, look, ref best);
            if (float.IsNaN(angle))
            {
                best = st.Side;
                // The fallback accepts any clearance of body radius plus 0.5 m, from 30° to 180°.
                angle = FollowMath.PickAngle(
                    a => Free(c, Quaternion.Euler(0f, -a, 0f) * dir, r + 0.5f), 30f, 180f, r + 0.5f, ref best);
            }

            // Can't even nudge out of a wall: stop rather than grind into it.
            if (float.IsNaN(angle)) return Vector3.zero;

            // Detours counts only when a side is newly chosen from none.
            if (st.Side == 0 && best != 0) st.Detours++;
            st.Side = best;
            st.SideUntil = now + 4f;

            st.SteerDir = Quaternion.Euler(0f, -angle, 0f) * dir;
            st.SteerUntil = now + 0.25f;
            return st.SteerDir;
        }

        public static float BodyRadius(Character c)
        {
            // A creature without a collider is treated as 0.5 m wide.
            CapsuleCollider col = c.m_collider;
            if (col == null) return 0.5f;

            // The collider radius, scaled by the transform.
            Vector3 s = col.transform.lossyScale;
            // The largest horizontal scale wins; radius 0.4 at scale 1.5 gives 0.6.
            return col.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
        }

        // Sweep the body along the desired direction and see how far it gets.
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        public static float Free(Character c, Vector3 dir, float look)
        {
            dir.y = 0f;
            // A zero horizontal direction counts as fully free.
            if (dir.sqrMagnitude < 1e-6f) return look;
            dir.Normalize();

            float radius = BodyRadius(c);
            float bodyH = c.m_collider != null ? c.m_collider.bounds.size.y : 1f;
            // The cast starts 0.05 m back from the resting position.
            Vector3 origin = c.transform.position;
            float ahead = look;

            // Sphere radius is 70 % of body radius, clamped to 0.12–0.6 m.
            float sphereRadius = Mathf.Clamp(radius * PacingFrom, 0.12f, 0.6f);
            // Two bands: knee-high and chest-high.
            float knee = Mathf.Clamp(bodyH * 0.3f, 0.3f, 0.7f);
            float chest = Mathf.Max(knee + 0.2f, bodyH * 0.55f);
            // The lower band is raised so the sphere clears the ground. Height 2 and radius 0.5
            // give a sphere of 0.35, a knee of 0.6 and a chest of max(0.8, 1.1) = 1.1, so the
            // bands sit at 0.6 and 1.1 m.
            float[] bands = { Mathf.Max(knee, sphereRadius + 0.05f), chest };
            foreach (float rise in bands)
            {
                int n = Physics.SphereCastNonAlloc(origin + Vector3.up * rise - dir * 0.05f, sphereRadius, dir, Hits,
                    look, BaseAI.m_solidRayMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = Hits[i];
                    // Zero-distance hits are overlaps at the cast start and are ignored.
                    if (h.collider == null || h.distance <= 0f) continue;
                    // The creature's own body is not a wall.
                    if (h.collider.attachedRigidbody != null && h.collider.attachedRigidbody == c.m_body) continue;
                    // Nor are its own attachments.
                    if (h.collider.transform.IsChildOf(c.transform)) continue;
                    // Surfaces facing up more than 0.6 (slopes under about 53°) are walkable and
                    // don't block.
                    if (h.normal.y > 0.6f) continue;
                    if (h.distance < ahead) ahead = h.distance;
                }
            }
            // The nearest blocking hit over both bands, never more than look.
            return ahead;
        }

        /// <summary>
        /// Shared overlap buffer for TryCatchUp; only the hit count is used.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[8];

        // A catch-up needs a sustained gap and some trouble: stuck recently,
        // no full path, or confined to a small area.
        private static bool MayCatchUp(BaseAI ai, Player p, State st, float d, float noHeadway, float now)
        {
            if (st.NoCatchUp || FollowCfg.CatchUp == null || !FollowCfg.CatchUp.Value) return false;
            // CatchUpAfter serves as the time threshold for headway, stuck recency and confinement
            // alike.
            if (d < FollowCfg.CatchUpDistance.Value || noHeadway < FollowCfg.CatchUpAfter.Value) return false;
            bool trouble = now - st.LastStuck < FollowCfg.CatchUpAfter.Value || !st.PathOk ||
                           st.Partial || st.ConfinedFor >= FollowCfg.CatchUpAfter.Value;
            // LastTrouble, LastSettled and LastSeen are stored for inspection whether or not a
            // catch-up follows.
            st.LastTrouble = trouble;
            if (!trouble) return false;
            // The player on solid ground.
            bool onGround = p.IsOnGround() && !p.IsSwimming() && !p.InWater() &&
                            !p.IsTeleporting() && !p.IsDead() && !p.IsAttached() &&
                            p.GetStandingOnShip() == null && !p.IsRiding();
            st.LastSettled = onGround;
            st.LastSeen = Seen(p, ai.m_character);
            return FollowMath.MayCatchUp(true, d, FollowCfg.CatchUpDistance.Value,
                noHeadway, FollowCfg.CatchUpAfter.Value,
                onGround, st.LastSeen);
        }

        // Line of sight from the player's eye to the creature's center or top.
        public static bool Seen(Player p, Character c)
        {
            // Without an eye transform, the eye is taken as 1.6 m above the player's feet.
            Vector3 eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
            Vector3 center = c.GetCenterPoint();
            Vector3 top = c.transform.position + Vector3.up *
                          (c.m_collider != null ? c.m_collider.bounds.size.y * 0.95f : 1f);
            // The creature counts as seen if either the center or the point at 95 % of body height
            // has no view-blocking layer in between.
            foreach (Vector3 t in new[] { center, top })
            {
                Vector3 d = t - eye;
                if (!Physics.Raycast(eye, d.normalized, d.magnitude, BaseAI.m_viewBlockMask,
                        QueryTriggerInteraction.Ignore))
                    return true;
            }
            return false;
        }

        public static bool TryCatchUp(BaseAI ai, Player p, State st)
        {
            Character c = ai.m_character;
            Vector3 pos = p.transform.position;
            // Candidates fan out from behind the player. A flat facing that vanishes, as when
            // looking straight up, falls back to world back.
            Vector3 back = -p.transform.forward;
            back.y = 0f;
            if (back.sqrMagnitude < 0.01f) back = Vector3.back;
            back.Normalize();

            // After a failed search, the next try waits 1 s.
            if (Time.time < st.NextCatchUp) return false;
            // Water level 30 is assumed when no ZoneSystem exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float radius = BodyRadius(c);
            float bodyH = c.m_collider != null ? c.m_collider.bounds.size.y : 1.5f;

            // Paths are checked against the player's point on the mesh.
            Vector3 basePos = pos;
            if (OnMesh(pos, ai.m_pathAgentType, 6f, out Vector3 baseMesh))
                basePos = baseMesh;

            Vector3 eyePos = p.m_eye != null ? p.m_eye.position : pos + Vector3.up * 1.6f;
            Vector3 eyeFwd = p.m_eye != null ? p.m_eye.forward : p.transform.forward;
            Vector3 best = Vector3.zero;
            bool foundBehind = false, foundAny = false;
            float bestScore = float.MaxValue;

            // Twelve angles at six distances give 72 candidates, tried from directly behind
            // outward. The break fires only once a hidden spot scoring under 3 exists, and each
            // later distance ring then ends at once.
            foreach (float dist in new[] { 6f, 8f, 10f, 5f, 12f, 14f })
            {
                foreach (float ang in new[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f, 110f, -110f, 140f, -140f, 180f })
                {
                    if (foundBehind && foundAny && bestScore < 3f) break;
                    Vector3 cand = pos + Quaternion.Euler(0f, ang, 0f) * back * dist;

                    // Candidates must lie within 4 m of the navmesh. Otherwise, if the ground lies
                    // more than 2 m off the candidate's height, it is sampled again at ground
                    // height.
                    if (!OnMesh(cand, ai.m_pathAgentType, 4f, out Vector3 at))
                    {
                        // Where the ground lies well off the candidate's height,
                        // sample again at the ground.
                        ZoneSystem zs = ZoneSystem.instance;
                        bool found = zs != null && zs.GetGroundHeight(cand, out float gy) &&
                                     Mathf.Abs(gy - cand.y) > 2f &&
                                     OnMesh(new Vector3(cand.x, gy, cand.z), ai.m_pathAgentType, 4f, out at);
                        if (!found)
                        {
                            st.FailNav++;
                            continue;
                        }
                    }
                    // Rejected are spots more than 6 m above or below the player, less than 0.3 m
                    // above the water, or closer than 3.5 m horizontally.
                    if (Mathf.Abs(at.y - pos.y) > 6f)
                    {
                        st.FailHeight++;
                        continue;
                    }
                    if (at.y < water + 0.3f)
                    {
                        st.FailWater++;
                        continue;
                    }
                    if (Utils.DistanceXZ(at, pos) < 3.5f)
                    {
                        st.FailNear++;
                        continue;
                    }
                    // Room for the body, terrain aside.
                    Vector3 bot = at + Vector3.up * (radius + 0.15f);
                    // The capsule runs from radius + 0.15 m above the spot to body height minus
                    // radius at 90 % radius. Terrain is masked out so the ground under the spot
                    // doesn't count.
                    Vector3 top = at + Vector3.up * Mathf.Max(radius + 0.15f, bodyH - radius);
                    if (Physics.OverlapCapsuleNonAlloc(bot, top, radius * 0.9f, Overlaps,
                            BaseAI.m_solidRayMask & ~LayerMask.GetMask("terrain"),
                            QueryTriggerInteraction.Ignore) > 0)
                    {
                        st.FailBlocked++;
                        continue;
                    }

                    // Last, a path to the player: a disconnected mesh keeps the
                    // animal short of its owner.
                    if (!Pathfinding.instance.HavePath(at, basePos, ai.m_pathAgentType))
                    {
                        st.FailPath++;
                        continue;
                    }

                    // A spot over about 84° from the player's view direction (dot below 0.1)
                    // counts as out of sight.
                    bool behind = Vector3.Dot(eyeFwd, (at - eyePos).normalized) < 0.1f;
                    // Height mismatch counts against the spot.
                    float score = Mathf.Abs(Utils.DistanceXZ(at, pos) - 7f) * 0.3f +
                                  Mathf.Abs(at.y - pos.y) * 0.5f;
                    // A hidden spot always beats a visible one; within the same kind the lower
                    // score wins, and on a tie the first found stays.
                    if (!foundAny || (behind && !foundBehind) || (behind == foundBehind && score < bestScore))
                    {
                        best = at;
                        foundAny = true;
                        foundBehind = behind;
                        bestScore = score;
                    }
                }
            }

            if (!foundAny)
            {
                st.CatchUpFailed++;
                st.NextCatchUp = Time.time + 1f;
                return false;
            }

            Vector3 from = c.transform.position;
            Vector3 dir = pos - best;
            dir.y = 0f;
            // The creature is turned to face the player and lifted 0.1 m. Transform, rigidbody,
            // velocities and the ZDO are all written so the move also reaches the network.
            Quaternion rot = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : c.transform.rotation;

            best.y += 0.1f;
            c.transform.SetPositionAndRotation(best, rot);
            c.m_body.position = best;
            c.m_body.rotation = rot;
            c.m_body.linearVelocity = Vector3.zero;
            c.m_currentVel = Vector3.zero;
            if (ai.m_nview.GetZDO() != null)
            {
                ai.m_nview.GetZDO().SetPosition(best);
                ai.m_nview.GetZDO().SetRotation(rot);
            }

            // The watches and steering are cleared, since the samples taken before the move no
            // longer apply.
            st.CatchUps++;
            st.Stuck.Reset();
            st.Headway.Reset();
            st.Confined.Reset();
            st.NextPath = 0f;                          // repath from here
            st.Raw = false;
            st.Side = 0;
            st.BackOffUntil = 0f;

            FeelGoodPlugin.Log.LogInfo($"[follow] {ai.name} caught up with {p.GetPlayerName()}: " +
                      $"{Utils.DistanceXZ(from, pos):0} m behind and stuck, now " +
                      $"{Utils.DistanceXZ(best, pos):0.0} m behind (hidden {foundBehind})");
            return true;
        }

        public static bool OnMesh(Vector3 p, Pathfinding.AgentType type, float range, out Vector3 point)
        {
            // On failure point keeps the input, so callers must check the result.
            point = p;
            Pathfinding pf = Pathfinding.instance;
            if (pf == null) return false;

            // Have the tile there built before sampling it.
            pf.PokePoint(p, type);

            Pathfinding.AgentSettings s = pf.GetSettings(type);
            if (s == null) return false;

            // The sample is restricted to this agent type's navmesh and areas, giving the nearest
            // mesh point within range.
            NavMeshQueryFilter f = new NavMeshQueryFilter
            {
                agentTypeID = s.m_build.agentTypeID,
                areaMask = s.m_areaMask
            };
            if (!NavMesh.SamplePosition(p, out NavMeshHit hit, range, f)) return false;

            point = hit.position;
            return true;
        }

        // Where the vanilla sampler lands and where ours does, with the tile's
        // state, as a line for diagnostics.
        public static string NavProbe(BaseAI ai, Vector3 at, string label)
        {
            Pathfinding pf = Pathfinding.instance;
            // Reports the game's FindValidPoint against OnMesh at 6 m. Each offset is shown only
            // when its sampler succeeds.
            if (pf == null || ai == null) return label + ": no pathfinding";

            Pathfinding.AgentType type = ai.m_pathAgentType;
            Pathfinding.AgentSettings s = pf.GetSettings(type);
            Vector3Int t = pf.GetTile(at, type);
            string tile;
            // Also gives the tile's build age, or never, and whether its navmesh instance is
            // valid.
            if (pf.m_tiles.TryGetValue(t, out Pathfinding.NavMeshTile nt))
                tile = $"tile {t.x},{t.y} built {(nt.m_buildTime > 0f ? $"{Time.time - nt.m_buildTime:0.0} s ago" : "never")}, " +
                       $"navmesh {nt.m_instance.valid}";
            else
                tile = $"tile {t.x},{t.y} not known";

            string vanilla;
            bool ok = pf.FindValidPoint(out Vector3 pick, at, 6f, type);
            vanilla = ok ? $"{Vector3.Distance(pick, at):0.0} m off" : "";
            bool ours = OnMesh(at, type, 6f, out Vector3 mine);
            string mineStr = ours ? $"{Vector3.Distance(mine, at):0.0} m off" : "";

            return $"{label}: agent {type} (enum {(int)type}, navmesh id {s?.m_build.agentTypeID ?? 0}), {tile}; " +
                   $"vanilla FindValidPoint {ok}{(ok ? " " + vanilla : "")}, own sample {ours}{(ours ? " " + mineStr : "")}";
        }
    }
}
