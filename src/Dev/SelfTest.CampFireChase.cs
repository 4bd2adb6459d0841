/*
 * Runs two scripted scenes and turns what they observe into pass/fail checks and figures. The camp
 * scene places fires, a cooking station and an oven under two awnings that are already pitched,
 * plus an open control fire. It forces rain and samples the fires and the player every 2.5 s for
 * 75 s, then checks the counts, the cooking and the awnings' health, takes a night shot, and logs
 * smoke at the open fire in clear weather. The chase scene spawns a tame that follows the player
 * and drives the player in a straight line along _fDir from _fA. It records one sample per physics
 * step and reduces the samples to speeds, gaps, jitter and animator figures stored on the run
 * object.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FeelGood.Follow;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>Both camp awnings in the rain: a fire pit and a cooking station under the first, a hearth and
        /// an oven under the second, and an open fire pit some way off as the control. Counts wet and dead fires,
        /// smoke trapped under the cloth and a wet or smoked player, then checks the cooking, the awnings' health
        /// and, at night, the player beside the open fire.
        /// </summary>
        private IEnumerator CampFire(Player p, Vector3 c)
        {
            // If either awning is missing, the run records one failed check and ends before
            // placing anything.
            var at  = this.CampPiece(3);
            var at2 = this.CampPiece(4);
            if (at == null || at2 == null) { this.Check(false, "two awnings pitched"); yield break; }

            var a1 = Ground(at.transform.position);
            var a2 = Ground(at2.transform.position);
            // The fire pit and the cooking station share the point a1, so the station sits over
            // the pit's fire.
            var fa = this.PlacePiece("fire_pit", a1, 0f);
            var sa = this.PlacePiece("piece_cookingstation", a1, 0f);
            // The hearth and oven are offset along the second awning's own right and forward axes,
            // so their layout follows the awning whichever way it faces; the oven also takes the
            // awning's yaw.
            var b1 = this.PlacePiece("hearth", a2 + at2.transform.forward * 0.2f, 0f);
            var ob = this.PlacePiece("piece_oven", a2 + at2.transform.right * 1.7f - at2.transform.forward * 1.2f, at2.transform.eulerAngles.y);

            // A spot a little way off for the open-air control fire.
            var fc = EvenSpot(c + new Vector3(20f, 0f, -7f), 1.5f, 1.5f, .6f, new List<ValueTuple<Vector3, float>>());
            this.ClearArea(fc, 4f);
            var openPit = this.PlacePiece("fire_pit", fc, 0f);
            // Only the three fires get fuel, written straight into their ZDOs; the oven is fuelled
            // separately by RPC below.
            foreach (var f in new[] { fa, b1, openPit }) f.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 10f);
            yield return new WaitForSeconds(1f);

            var oven = ob.GetComponent<ZNetView>();
            // The oven gets six fuel RPCs and one dough, and the cooking station gets one raw
            // meat.
            for (var i = 0; i < 6; i++) oven.InvokeRPC("RPC_AddFuel");
            oven.InvokeRPC("RPC_AddItem", "BreadDough", false);
            sa.GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", "RawMeat", false);

            var fireA = fa.GetComponent<Fireplace>();
            var fireB = b1.GetComponent<Fireplace>();
            var fireC = openPit.GetComponent<Fireplace>();
            // Health taken before the rain is the baseline for the damage check after it.
            var roofA = at.GetComponent<WearNTear>().GetHealthPercentage();
            var roofB = at2.GetComponent<WearNTear>().GetHealthPercentage();

            // The player stands 1.3 m from the pit along the awning's right axis. m_maxAirAltitude
            // is reset to the new height so the height before the move is not kept as the highest
            // point in the air.
            Stand(p, a1 + at.transform.right * 1.3f);
            p.m_maxAirAltitude = p.transform.position.y;
            EnvMan.instance.SetForceEnvironment("Rain");
            this.Note("rain on; waiting");

            // Each counter tallies looks, not time; wet counts looks on which the player was wet.
            int smoked = 0, looks = 0, fireAwet = 0, fireBwet = 0, fireCwet = 0, fireAout = 0, fireBout = 0, wet = 0, puffs = 0;
            // 75 s at one look per 2.5 s gives about 30 looks. The shots below pause sampling, so
            // the real number is lower, and looks is the denominator used in the checks.
            float rainEnd = Time.time + 75f;
            bool rainShotsTaken = false;   // the rain shots are taken once, mid-run
            while (Time.time < rainEnd)
            {
                yield return new WaitForSeconds(2.5f);
                looks++;
                if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectSmoked))
                {
                    smoked++;
                    // When the player is smoked, the smoke within 1 m of a point just above the
                    // head is logged to show which puffs did it.
                    var head = p.GetTopPoint() + Vector3.up * 0.1f;
                    var near = UnityEngine.Object.FindObjectsByType<Smoke>(FindObjectsSortMode.None)
                        .Where(s => Vector3.Distance(s.transform.position, head) < 1f);
                    this.Note("smoked at look " + looks + ": " + string.Join("; ", near.Select(s => this.DescribeSmoke(s))));
                }
                if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) wet++;
                if (fireA.m_wet) fireAwet++;
                if (fireB.m_wet) fireBwet++;
                // The open fire counts on a look if it is wet or not burning, so a fire the rain
                // has put out still counts.
                if (fireC.m_wet || !fireC.IsBurning()) fireCwet++;
                if (!fireA.IsBurning()) fireAout++;
                if (!fireB.IsBurning()) fireBout++;
                // Smoke puffs inside either awning's cloth envelope.
                var roofs = new[] { at, at2 };
                int under = 0;
                // Every puff is tested in each awning's local space: within 2.3 m sideways, 2 m
                // front to back, and between 0.5 and 2.3 m up. A puff inside both boxes counts
                // twice. puffs keeps the highest count from any single look, not a total.
                foreach (var smoke in UnityEngine.Object.FindObjectsByType<Smoke>(FindObjectsSortMode.None))
                {
                    foreach (var roof in roofs)
                    {
                        var rel = roof.transform.InverseTransformPoint(smoke.transform.position);
                        if (Mathf.Abs(rel.x) < 2.3f && Mathf.Abs(rel.z) < 2f && rel.y > 0.5f && rel.y < 2.3f) under++;
                    }
                }
                puffs = Mathf.Max(puffs, under);
                // The shots run once, on the first look more than 25 s into the rain (rainEnd - 50
                // with rainEnd = start + 75). Both shots finish before sampling resumes.
                if (!rainShotsTaken && Time.time > rainEnd - 50f)
                {
                    rainShotsTaken = true;
                    yield return this.StartCoroutine(this.MainShot("camp_awning_rain", Look(a1 + Vector3.up * 1.2f, 160f + at.transform.eulerAngles.y, 7f, 2f), 55f, false));
                    yield return this.StartCoroutine(this.MainShot("camp_awning_hearth_rain", Look(a2 + Vector3.up * 1.2f, 200f + at2.transform.eulerAngles.y, 7f, 2f), 55f, false));
                }
            }

            this.Note(
                $"rain {looks} samples: pit wet {fireAwet}, hearth wet {fireBwet}, open fire wet/out {fireCwet}, pit out {fireAout}, hearth out {fireBout}, smoke trapped under the cloth max {puffs}, player smoked {smoked}, player wet {wet}");
            this.Check(fireAwet == 0 && fireAout == 0, $"camp fire under the awning burns through the rain ({looks} looks, never wet or out; smoke spawner blocked {fireA.m_smokeSpawner?.IsBlocked()})");
            this.Check(fireBwet == 0 && fireBout == 0, $"hearth under the awning burns through the rain (smoke spawner blocked {fireB.m_smokeSpawner?.IsBlocked()})");
            // The open fire must be wet or out on more than half the looks. With 30 looks, looks /
            // 2 is 15, so 16 are needed; with 29 looks, integer division gives 14, so 15 are
            // needed.
            this.Check(fireCwet > looks / 2, $"control: the same camp fire without the awning is wet in the rain ({fireCwet}/{looks})");
            this.Check(smoked == 0 && puffs < 25,
                $"no smoke gathers under the cloth (at most {puffs} puffs at a time), the player beside the fire never smoked ({smoked}/{looks})");
            this.Check(wet == 0, $"the player under the awning stays dry ({wet}/{looks})");

            var serv = sa.GetComponent<CookingStation>();
            // Slot 0 gives the item, the seconds cooked and the status. The station passes if its
            // fire is lit and the meat is either cooked or no longer NotDone.
            serv.GetSlot(0, out var dish, out var sec, out var serSt, out _);
            this.Check(serv.IsFireLit() && (dish == "CookedMeat" || serSt != CookingStation.Status.NotDone),
                $"cooking station over the fire: lit, {dish} {serSt} after {sec:0} s");
            var ovn = ob.GetComponent<CookingStation>();
            ovn.GetSlot(0, out var bread, out var bake, out var ovSt, out _);
            // The oven passes if fuel remains and the slot holds bread or has baked for more than
            // 20 s.
            this.Check(ovn.GetFuel() > 0 && (bread == "Bread" || bake > 20f),
                $"oven under the awning bakes: {bread} {ovSt}, {bake:0} s baked, fuel {ovn.GetFuel():0}");

            var hpA = at.GetComponent<WearNTear>().GetHealthPercentage();
            var hpB = at2.GetComponent<WearNTear>().GetHealthPercentage();
            // Health equal to the pre-rain baseline passes; any drop fails.
            this.Check(hpA >= roofA && hpB >= roofB && !at.GetComponent<WearNTear>().m_burnable,
                $"the awnings take no harm from the fire and the rain (health {hpA * 100:0} %, {hpB * 100:0} %; not burnable)");

            // The debug time of day is set for the night shot, with a 1.5 s wait before the shot
            // is taken.
            EnvMan.instance.m_debugTime = 0.92f;
            yield return new WaitForSeconds(1.5f);
            yield return this.StartCoroutine(this.MainShot("camp_awning_night", Look(a1 + Vector3.up * 1f, 150f + at.transform.eulerAngles.y, 6.5f, 1.7f), 55f, false));

            // Control: beside the open fire, no awning, in clear weather.
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
            EnvMan.instance.SetForceEnvironment("Clear");
            // The player stands 1.3 m along the world x axis from the open fire, not along an
            // awning axis.
            Stand(p, fc + Vector3.right * 1.3f);
            p.m_maxAirAltitude = p.transform.position.y;
            var unlit = this.PlacePiece("piece_cookingstation", fc, 0f);
            // sk counts smoked looks and uk counts all looks; this figure is only logged, never
            // checked.
            int sk = 0, uk = 0;
            float controlEnd = Time.time + 75f;
            while (Time.time < controlEnd)
            {
                yield return new WaitForSeconds(2.5f);
                uk++;
                if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectSmoked)) sk++;
            }

            this.Note($"control: beside the open camp fire (no awning) smoked {sk}/{uk}");
            // All six placed pieces, including the station at the open fire, are stored in
            // _campFires; this coroutine removes none of them.
            this._campFires = new[] { fa, sa, b1, ob, openPit, unlit };
            yield return new WaitForSeconds(1f);
        }

        /// <summary>
        /// Spawns a piece at the point, turned yaw degrees about the vertical axis, and marks it as
        /// built by the local player in its ZDO and its Piece.
        /// </summary>
        private GameObject PlacePiece(string prefab, Vector3 at, float yaw)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0f, yaw, 0f));
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, Player.m_localPlayer.GetPlayerID());
            go.GetComponent<Piece>().m_creator = Player.m_localPlayer.GetPlayerID();
            return go;
        }

        // One puff for the log: its name and where it is.
        private string DescribeSmoke(Smoke s) => s.name + " at " + s.transform.position.ToString("0.00");
        #region herd (follow) craft measurement
        /// <summary>
        /// Drive the player for one run and log the creature against the player each physics step, along with
        /// the animator speed, the brain's boost state, grounding and facing, then fill in the run's figures.
        /// </summary>
        private IEnumerator Chase(Player p, FRun r, StatusEffect slow = null)
        {
            // The run's Mod flag switches the follow feature on or off, so the same loop measures
            // both cases.
            Follow.FollowCfg.Enabled.Value = r.Mod;
            Stand(p, this._fA);
            p.m_maxAirAltitude = p.transform.position.y;
            p.SetLookDir(this._fDir, 0f);

            var cross = Vector3.Cross(Vector3.up, this._fDir);
            // Cross(up, dir) points to the right of the direction of travel, so the tame starts 4
            // m behind the player and 1 m to the right, facing the same way.
            var tame = this.SpawnTame(r.Creature, this._fA - this._fDir * 4f + cross * 1.0f, 1, Quaternion.LookRotation(this._fDir).eulerAngles.y);
            // A failed spawn ends the run with none of its figures filled in.
            if (tame == null) { yield break; }
            var ai = tame.GetComponent<MonsterAI>();
            ai.SetFollowTarget(p.gameObject);
            // Fast runs raise the creature's speeds to the run's target.
            if (r.Fast)
            {
                // Mathf.Max only raises speeds; a creature already faster than FastSpeed keeps its
                // own.
                tame.m_speed     = Mathf.Max(tame.m_speed, r.FastSpeed);
                tame.m_runSpeed  = Mathf.Max(tame.m_runSpeed, r.FastSpeed);
                tame.m_walkSpeed = Mathf.Max(tame.m_walkSpeed, r.FastSpeed);
            }
            if (slow != null) tame.GetSEMan().AddStatusEffect(slow, true, 0, 0f);

            yield return this.StartCoroutine(this.FWait(p, 2.0f));

            // A sprint drives fast and a walk sets m_walk on every step. The run ends after 22 m
            // of horizontal travel for a walk, 45 m otherwise, or after 40 s, whichever comes
            // first.
            var fast = r.Gait == "sprint";
            var runLength = r.Gait == "walk" ? 22f : 45f;
            var playerPath = new List<Vector3>();
            var creaturePath  = new List<Vector3>();
            var yaws  = new List<float>();
            var cSpd  = new List<float>();
            var scale = new List<float>();
            var floor = new List<bool>();
            var boost = new List<bool>();
            var reps  = new List<int>();
            var held  = new List<bool>();
            var look  = new List<float>();
            var gnrm  = new List<float>();
            var from  = p.transform.position;
            var t0 = Time.time;
            while (Utils.DistanceXZ(from, p.transform.position) < runLength && Time.time - t0 < 40f)
            {
                p.m_walk = r.Gait == "walk";
                FDrive(p, this._fDir, fast);
                // Stamina is topped up on every step so a sprint never stalls.
                p.AddStamina(999f);
                // Re-apply the slow once it has worn off.
                if (slow != null && Time.time - t0 > 0.5f && !tame.GetSEMan().HaveStatusEffect(slow.NameHash()))
                {
                    tame.GetSEMan().AddStatusEffect(slow, true, 0, 0f);
                }

                // One sample is taken per fixed update, so samples are Time.fixedDeltaTime apart,
                // which the speed and rate figures below assume. If the tame is gone, the loop
                // stops with the samples it has.
                yield return new WaitForFixedUpdate();
                if (tame == null) { break; }

                playerPath.Add(p.transform.position);
                creaturePath.Add(tame.transform.position);
                yaws.Add(tame.transform.eulerAngles.y);

                // open holds only while a brain exists for this AI and its boost window is
                // running. Outside it, a sample records ratio 1, repaths -1 and held false, and
                // boost needs a ratio above 1.001.
                var open = FollowBrain.TryGet(ai, out var b) && Time.time < b.BoostUntil;
                boost.Add(open && b.Ratio > 1.001f);
                scale.Add(open ? b.Ratio : 1f);
                cSpd.Add(tame.m_animator != null ? tame.m_animator.speed : 1f);
                floor.Add(tame.IsOnGround());
                reps.Add(open ? b.Repaths : -1);
                held.Add(open && b.Ceiling < float.PositiveInfinity);
                look.Add(tame.m_lookYaw.eulerAngles.y);
                gnrm.Add(tame.m_lastGroundNormal.y);
            }
            p.m_walk = false;
            FStop(p);

            var n = playerPath.Count;
            // With 10 or fewer samples, or no tame left, r keeps whatever figures it had.
            if (tame != null && n > 10)
            {
                // Speed over the second half of the run, per fixed step.
                var step = Time.fixedDeltaTime;
                var i0 = n / 2;
                // For example, with n = 100 the span is indices 50 to 99: the path length over it
                // divided by 49 steps times fixedDeltaTime.
                r.PlayerSpeed   = PathLen(playerPath, i0, n - 1) / ((n - 1 - i0) * step);
                r.CreatureSpeed = PathLen(creaturePath,  i0, n - 1) / ((n - 1 - i0) * step);
                r.Gap0   = Utils.DistanceXZ(playerPath[0], creaturePath[0]);
                r.GapEnd = Utils.DistanceXZ(playerPath[n - 1], creaturePath[n - 1]);
                // Second difference of the creature's path: a straight line at a steady pace scores near
                // zero whatever the step length, so what shows here is the kinks and breaks. The first
                // quarter is left out.
                var kicks = new List<float>();
                for (var i = Math.Max(1, n / 4); i < n - 1; i++)
                {
                    // With steady 0.30 m steps the result is zero; a step of 0.30 followed by 0.32
                    // gives 0.02 m, scored as 20.
                    var k = creaturePath[i + 1] - 2f * creaturePath[i] + creaturePath[i - 1];
                    k.y = 0f;
                    kicks.Add(k.magnitude * 1000f);
                }

                kicks.Sort();
                // The index is floored, so with 80 kicks the 95th percentile is sorted element 76.
                r.JitP95 = kicks.Count > 0 ? kicks[(int)(kicks.Count * 0.95f)] : 0f;
                r.JitMax = kicks.Count > 0 ? kicks[kicks.Count - 1] : 0f;
                // Reversals per second of the creature's own facing; turns slower than 20 deg/s are ignored.
                var revs = 0;
                var last = 0f;
                for (var i = 1; i < n; i++)
                {
                    // DeltaAngle wraps, so 359 to 1 degree is +2, not -358. Slow turns are skipped
                    // without resetting last, so a reversal compares each fast turn with the
                    // previous fast turn.
                    var d = Mathf.DeltaAngle(yaws[i - 1], yaws[i]) / step;
                    if (Mathf.Abs(d) < 20f) continue;
                    if (last != 0f && Mathf.Sign(d) != Mathf.Sign(last)) revs++;
                    last = d;
                }

                // The rate is divided by n steps, the full run length, though the kicks above skip
                // the first quarter.
                r.YawRev = revs / (n * step);
                r.Split  = JitterSplit(creaturePath, yaws, floor, reps, held, scale, look, gnrm, Math.Max(1, n / 4));
                // MaxRatio is 1 if the boost was never open.
                r.MaxRatio = scale.Max();
                // How far the animator speed strays from the boost ratio (capped at 4) while the ratio holds
                // steady, and the largest step in animator speed. Without a steady boost it is -1 if the ratio
                // ever went above 1.05, else 0.
                float err = 0f, smax = 0f;
                var nErr = 0;
                for (var i = 1; i < n; i++)
                {
                    smax = Mathf.Max(smax, Mathf.Abs(cSpd[i] - cSpd[i - 1]));
                    // A sample counts only while boosting and when the ratio moved less than 0.05
                    // over the previous 25 steps. For example, a steady ratio of 1.4 with animator
                    // speed 1.3 adds 0.1.
                    if (i >= 25 && boost[i] && Mathf.Abs(scale[i] - scale[i - 25]) < .05f)
                    {
                        err += Mathf.Abs(cSpd[i] - Mathf.Min(scale[i], 4f));
                        nErr++;
                    }
                }

                // -1 means the ratio rose past 1.05 but never held steady while boosting; 0 means
                // it never did.
                r.AnimErr   = nErr > 0 ? err / nErr : r.MaxRatio > 1.05f ? -1f : 0f;
                r.AnimStep  = smax;
            }

            // The tame is removed whether or not figures were filled in.
            Remove(tame);
            yield return null;
        }
        #endregion
    }
}
