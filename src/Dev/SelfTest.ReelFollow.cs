/*
 * Runs in-game checks as coroutines on one MonoBehaviour. The reel check casts a float, hooks a
 * spawned fish and pulls or lets go at each physics step, then turns the sampled positions into
 * shake, lag and chatter figures stored in a Reeled record. The panel check walks the fishing
 * display through its advice states in two languages and takes screenshots. The net check watches
 * a swing counter. The follow test fixes midday and clear weather, moves to a flat spot, overrides
 * the follow settings, runs its sub-tests in order and restores the settings in a finally block.
 * FindCourse sets _fDir and _fA before the chase sub-tests run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FeelGood.Follow;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FeelGood.Dev
{
	public partial class SelfTest : MonoBehaviour
	{
		/// <summary>
		/// Results go into r instead of being returned, because an iterator cannot return a value;
		/// the loop ends when the float is destroyed or after 120 game seconds.
		/// </summary>
		IEnumerator Reel(Player p, Shore shore, string prefab,
			int quality, bool pullAlways, int seed, Reeled r, bool wait = false)
		{
			ClearFish();
			p.m_blocking = false;
			// Seeds Unity's global random state, so a given seed replays the same fish behaviour;
			// this also affects anything else drawing from it.
			UnityEngine.Random.InitState(seed);
			Vector3 shoreAt = shore.Stand + shore.Out * 12f;
			FishingFloat f = CastFloat(p, shoreAt);
			Vector3 fishAt = shoreAt + shore.Out * 0.5f;
			fishAt.y = 28.4f;
			Fish fish = SpawnFish(prefab, fishAt, quality, false);
			string name = fish.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
			// The count before the reel lets Caught mean the inventory grew by an item of this
			// name.
			int had = p.GetInventory().CountItems(name);
			yield return new WaitForSecondsRealtime(0.8f);
			yield return new WaitForFixedUpdate();
			f.SetCatch(fish);
			float line0 = f.m_lineLength;
			// The timer uses Time.time, so at triple speed the 120 s limit takes about 40 real
			// seconds; the scale is put back to 1 after the loop.
			Time.timeScale = 3f;
			float t0 = Time.time;
			var floatAt = new List<Vector3>();
			var fishPath = new List<Vector3>();
			var lag = new List<float>();
			Transform tip = Utils.FindChild(p.transform, "_RodTop",
				Utils.IterativeSearchType.DepthFirst);
			// The Unity null check turns true once the float object is destroyed, whether the fish
			// was landed or lost.
			while (f != null && Time.time - t0 < 120f)
			{
				if (fish != null)
				{
					floatAt.Add(f.m_body.position);
					fishPath.Add(fish.m_body.position);
					lag.Add(Vector3.Distance(fish.m_body.position, f.m_body.position));
					r.Left = Vector3.Distance(fish.m_body.position, tip.position);
				}
				// the calm reel keeps the fish from ever fighting back
				if (wait && fish != null)
				{
					fish.m_escapeTime = 0f;
					fish.m_nextEscape = Time.time + 600f;
				}
				// Pulls whenever pullAlways is set, the fish is gone or its escape timer has run
				// out; otherwise the player lets go while the fish fights.
				p.m_blocking = pullAlways || fish == null
					|| fish.m_escapeTime <= 0f;
				// Stamina is refilled before each step and the drop is measured after it, so
				// r.Stamina sums what the reel spent; Max(0, ...) ignores regeneration.
				float before = p.m_stamina = p.GetMaxStamina();
				yield return new WaitForFixedUpdate();
				r.Stamina += Mathf.Max(0f, before - p.m_stamina);
			}
			r.Seconds = Time.time - t0;
			r.FloatShake = Shake(floatAt);
			r.FishShake = Shake(fishPath);
			// The first 25 samples are treated as settling, so at least 31 samples are needed,
			// leaving a tail of at least 6.
			if (lag.Count > 30)
			{
				List<float> tail = lag.Skip(25).ToList();
				r.LagMean = tail.Average();
				r.LagMax = tail.Max();
				int cross = 0;
				for (int i = 1; i < tail.Count; i++)
				{
					// A sign change of (lag - 1) between neighbours means the lag crossed 1 m.
					if ((tail[i] - 1f) * (tail[i - 1] - 1f) < 0f) cross++;
				}
				// Crossings per game second: for example, 100 tail samples at 0.02 s cover 2 s,
				// and 10 crossings give 5.
				r.Chatter = cross / (tail.Count * Time.fixedDeltaTime);
			}
			Time.timeScale = 1f;
			p.m_blocking = false;
			yield return new WaitForSecondsRealtime(0.8f);
			// Needs both the float gone and the inventory count up; a float lost without a catch
			// gives false.
			r.Caught = f == null && p.GetInventory().CountItems(name) > had;
			Debug.Log($"[selftest] FISH reel {prefab} q{quality} seed {seed}: {r.Seconds:0.0} s, " +
				$"caught {r.Caught}, line at the bite {line0:0.0} m, " +
				$"player {Vector3.Distance(p.transform.position, shore.Stand):0.0} m from the stand");
		}

		/// <summary>
		/// Reports the float prefab's move force and the rod pull speed FishingRules gives for it
		/// at skill 0 and skill 1 with the configured reel factor.
		/// </summary>
		static string FloatForceNote()
		{
			FishingFloat fl = ZNetScene.instance.GetPrefab("FishingRodFloat")
				.GetComponent<FishingFloat>();
			float scale = FeelGood.Fishing.FishingCfg.ReelSpeedFactor.Value;
			return $"pull to the rod {fl.m_moveForce:0.0} -> " +
				$"{FeelGood.Fishing.FishingRules.RodPullSpeed(fl.m_moveForce, scale, 0f):0.0} (skill 0) / " +
				$"{FeelGood.Fishing.FishingRules.RodPullSpeed(fl.m_moveForce, scale, 1f):0.0} (skill 100), " +
				"pull to the fish and the fish's hook force as in the game, line guided";
		}

		/// <summary>
		/// Roughness of a path: the median second difference between
		/// neighbouring samples, in millimetres, leaving out the first 25.
		/// </summary>
		static float Shake(List<Vector3> path)
		{
			var d = new List<float>();
			for (int i = 25; i + 1 < path.Count; i++)
			{
				// The second difference is zero for steady motion: x positions 0, 0.01 and 0.03 m
				// give 0.01 m, which is 10 mm.
				d.Add(((path[i + 1] - 2f * path[i] + path[i - 1]).magnitude) * 1000f);
			}
			if (d.Count == 0) return 0f;
			d.Sort();
			// For an even count this takes the upper of the two middle values; fewer than 27
			// samples return 0.
			return d[d.Count / 2];
		}

		IEnumerator Snap(string name)
		{
			// after the frame has been drawn, so GUI.Window()'s own draw is
			// in the picture too
			yield return new WaitForEndOfFrame();
			ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
			yield return null;
		}

		/// <summary>
		/// Takes pictures of the fishing panel while waiting, at the bite,
		/// while letting go and while pulling, and checks its advice, the bite
		/// mark and chime, the low stamina advice, the switch that hides it and
		/// that it goes away with the float, in English and in German.
		/// </summary>
		IEnumerator FishPanel(Player p, Shore shore)
		{
			ComfortOn(true);
			ClearFish();
			p.m_blocking = false;
			p.m_stamina = p.GetMaxStamina();
			// The whole sequence runs once per language; tag keeps the screenshot names and
			// messages apart.
			foreach (string lang in new[] { "English", "German" })
			{
				Localization.instance.SetLanguage(lang);
				string tag = lang == "German" ? "de" : "en";
				ClearFish();
				p.m_blocking = false;
				Face(p, shore);
				var at = shore.Stand + shore.Out * 10f;
				var f = CastFloat(p, at);
				var fishAt = at + shore.Out * 1f;
				fishAt.y = 28.4f;
				var fish = SpawnFish("Fish1", fishAt, 2, true);
				// waiting for the bite
				yield return new WaitForSecondsRealtime(1.5f);
				var panel = FeelGood.Fishing.Display.FishingDisplay.Instance;
				Check(panel != null && panel.Shown
						&& panel.Current == FeelGood.Fishing.Advice.Wait
						&& !panel.MarkShown && panel.BaitText.Length > 0,
					$"panel {tag}: waiting '{panel?.AdviceText}' | '{panel?.LineText}' | '{panel?.BaitText}'");
				yield return Snap("fish_wait_" + tag);
				// the bite mark, exactly once, and the fight that follows
				int played = FeelGood.Fishing.Display.BiteChime.Played;
				f.RPC_Nibble(0L, fish.GetZDOID(), true);
				// Two frames give the display time to pick up the new state before it is checked.
				yield return null;
				yield return null;
				Check(panel.Current == FeelGood.Fishing.Advice.Bite && panel.MarkShown
						&& FeelGood.Fishing.Display.BiteChime.Played == played + 1
						&& FeelGood.Fishing.Display.BiteChime.Clip.length > 0.2f,
					$"panel {tag}: bite '{panel.AdviceText}', mark {panel.MarkShown}, " +
					$"chime {FeelGood.Fishing.Display.BiteChime.Played - played}");
				yield return Snap("fish_bite_" + tag);
				p.m_blocking = true;
				yield return StartCoroutine(Steps(4));
				Check(f.GetCatch() == fish, $"panel {tag}: pulling in the window hooked it");
				// letting go, with the read-outs under it
				fish.m_body.isKinematic = false;
				fish.m_escapeTime = 3f;
				p.m_blocking = false;
				yield return null;
				yield return null;
				Check(panel.Current == FeelGood.Fishing.Advice.LetGo
						&& panel.FishText.Length > 0,
					$"panel {tag}: fighting '{panel.AdviceText}' | {panel.FishText}");
				yield return Snap("fish_letgo_" + tag);
				// pulling in again, then a turned-down stamina bar
				fish.m_escapeTime = 0f;
				// Pushing the next escape 20 s away keeps the fish resting through the pull check.
				fish.m_nextEscape = Time.time + 20f;
				p.m_blocking = true;
				yield return new WaitForSecondsRealtime(0.8f);
				Check(panel.Current == FeelGood.Fishing.Advice.Pull,
					$"panel {tag}: resting fish '{panel.AdviceText}' | '{panel.LineText}'");
				yield return Snap("fish_pull_" + tag);
				// Ten per cent of maximum stamina is meant to trigger the Tired advice; stamina is
				// refilled right after.
				p.m_stamina = p.GetMaxStamina() * 0.1f;
				yield return null;
				yield return null;
				Check(panel.Current == FeelGood.Fishing.Advice.Tired,
					$"panel {tag}: low stamina '{panel.AdviceText}'");
				p.m_stamina = p.GetMaxStamina();
				// the switch: off is nothing on the screen
				if (lang == "English")
				{
					FeelGood.Fishing.FishingCfg.Display.Value = false;
					yield return null;
					yield return null;
					Check(!panel.Shown, "panel: switched off, nothing shows");
					FeelGood.Fishing.FishingCfg.Display.Value = true;
				}
				// and everything is gone with the catch
				p.m_blocking = false;
				// Clearing the fish removes the float as well, and the panel must then hide both
				// itself and the mark.
				ClearFish();
				yield return new WaitForSecondsRealtime(0.5f);
				Check(!panel.Shown && !panel.MarkShown, $"panel {tag}: gone with the float");
			}
			Localization.instance.SetLanguage("English");
		}

		/// <summary>
		/// Checks that the net is swung by the game's own attack, once, and
		/// waits for the swing to end.
		/// </summary>
		IEnumerator SwingNet(Player p)
		{
			int swings = FeelGood.Fishing.Net.NetCatch.Swings;
			p.m_stamina = p.GetMaxStamina();
			float until = Time.time + 8f;
			bool started = false;
			// StartAttack is retried every frame until the game accepts it; this loop and the next
			// share one 8 s deadline.
			while (!started && Time.time < until)
			{
				started = p.StartAttack(null, false);
				if (!started) yield return null;
			}
			while (FeelGood.Fishing.Net.NetCatch.Swings == swings && Time.time < until) yield return null;
			// Exactly one new swing must be counted; a second swing within the wait would fail the
			// check.
			Check(started && FeelGood.Fishing.Net.NetCatch.Swings == swings + 1,
				"net: the game's own attack swings it");
			yield return new WaitForSecondsRealtime(1.6f); // winding up and back, then the game lets go
		}

		/// <summary>
		/// Companions following the player, on a flat spot at midday in clear
		/// weather: the speeds of the player and of every creature that can
		/// follow, the course, chases, a slowing effect, obstacles, catching up
		/// and staying to fight. The follow settings are set for the test and
		/// put back afterwards.
		/// </summary>
		IEnumerator FollowTest()
		{
			Player p = Player.m_localPlayer;
			EnvMan.instance.m_debugTimeOfDay = true;
			EnvMan.instance.m_debugTime = 0.5f; // midday, whatever time it is outside
			EnvMan.instance.SetForceEnvironment("Clear");
			p.m_godMode = true;
			Vector3 c0 = FlatSpot(p.transform.position);
			// The player is teleported only when the flat spot is more than 60 m away; the
			// teleport wait is capped at 90 real seconds.
			if (Utils.DistanceXZ(c0, p.transform.position) > 60f)
			{
				p.TeleportTo(c0 + Vector3.up * 0.5f, Quaternion.identity, true);
				float tl = Time.realtimeSinceStartup + 90f;
				yield return new WaitForSeconds(2f);
				while (p.IsTeleporting() && Time.realtimeSinceStartup < tl) yield return null;
				yield return new WaitForSeconds(4f); // the world around it to build and settle
			}
			_fHome = c0;
			Stand(p, c0);
			p.m_maxAirAltitude = p.transform.position.y; // no fall damage from getting here
			ClearArea(c0, 85f);
			yield return new WaitForSeconds(1f);

			// The original values are saved here; Enabled is saved and restored although this
			// method does not change it.
			bool en = FollowCfg.Enabled.Value, ms = FollowCfg.MatchSpeed.Value,
				cu = FollowCfg.CatchUp.Value;
			float cud = FollowCfg.CatchUpDistance.Value,
				cua = FollowCfg.CatchUpAfter.Value, mf = FollowCfg.MaxSpeedFactor.Value,
				mx = FollowCfg.MaxSpeed.Value;
			// These fixed settings make the sub-test figures comparable from run to run.
			FollowCfg.MatchSpeed.Value = true;
			FollowCfg.CatchUp.Value = true;
			FollowCfg.CatchUpDistance.Value = 30f;
			FollowCfg.CatchUpAfter.Value = 10f;
			FollowCfg.MaxSpeedFactor.Value = 2f;
			FollowCfg.MaxSpeed.Value = 14f;
			// The finally block restores every saved setting, clears the scene and turns the
			// player controller back on, because FDrive switches it off.
			try
			{
				FollowSpeeds(p);
				FindCourse(c0);
				yield return StartCoroutine(Safe(FollowChases(p)));
				yield return StartCoroutine(Safe(FollowDebuff(p)));
				yield return StartCoroutine(Safe(FollowObstacles(p, c0)));
				yield return StartCoroutine(Safe(FollowCatchUp(p, c0)));
				yield return StartCoroutine(Safe(FollowStayAndFight(p, c0)));
			}
			finally
			{
				FollowCfg.Enabled.Value = en;
				FollowCfg.MatchSpeed.Value = ms;
				FollowCfg.CatchUp.Value = cu;
				FollowCfg.CatchUpDistance.Value = cud;
				FollowCfg.CatchUpAfter.Value = cua;
				FollowCfg.MaxSpeedFactor.Value = mf;
				FollowCfg.MaxSpeed.Value = mx;
				FClearScene();
				var ctrl = p.GetComponent<PlayerController>();
				if (ctrl != null) ctrl.enabled = true;
			}
		}

		void FollowSpeeds(Player p)
		{
			// the player's own speeds, the navmesh layers, and the speeds of
			// every creature that can be commanded or is a friendly or summoned one
			Note($"FOLLOW player speeds: walk {p.m_walkSpeed:0.0}, jog {p.m_speed:0.0}, " +
				 $"sprint {p.m_runSpeed:0.0}, swim {p.m_swimSpeed:0.0} m/s");
			Note($"FOLLOW navmesh layers: {LayerNames(Pathfinding.instance.m_layers.value)}; " +
				 $"solid ray mask {LayerNames(BaseAI.m_solidRayMask)}");
			// Keeps only prefabs that have both MonsterAI and Character and are either commandable
			// tames or have "Friendly" or "Summon" in their name.
			foreach (var pf in ZNetScene.instance.m_prefabs.Where(x => x != null)
				.OrderBy(x => x.name))
			{
				var mai = pf.GetComponent<MonsterAI>();
				var ch = pf.GetComponent<Character>();
				if (mai == null || ch == null) continue;
				var tame = pf.GetComponent<Tameable>();
				if ((tame == null || !tame.m_commandable)
					&& pf.name.IndexOf("Friendly", StringComparison.OrdinalIgnoreCase) < 0
					&& pf.name.IndexOf("Summon", StringComparison.OrdinalIgnoreCase) < 0)
				{
					continue;
				}
				// A creature is flagged when its run speed is below the player's sprint speed.
				string slow = ch.m_runSpeed < p.m_runSpeed
					? " (runs slower than a sprinting player)" : "";
				Note($"FOLLOW speeds {pf.name}: walk {ch.m_walkSpeed:0.0}, " +
					 $"trot {ch.m_speed:0.0}, run {ch.m_runSpeed:0.0}, " +
					 $"agent {mai.m_pathAgentType}{slow}");
			}
		}

		static string LayerNames(int mask)
		{
			var names = new List<string>();
			// Each set bit i adds the name of layer i: for mask 5 (bits 0 and 2), it lists layers
			// 0 and 2; an unnamed layer adds an empty entry.
			for (int i = 0; i < 32; i++)
				if ((mask & (1 << i)) != 0) names.Add(LayerMask.LayerToName(i));
			return string.Join(",", names);
		}

		// picks, out of 24 headings, the one whose ground from 26 m behind the
		// start to 30 m ahead is the most level, has the smallest steps and
		// stays out of the water; the course starts 22 m behind the start
		void FindCourse(Vector3 c0)
		{
			float water = ZoneSystem.instance.m_waterLevel;
			float goal = 30f;
			float best = float.MaxValue;
			Vector3 forward = Vector3.forward;
			for (int d = 0; d < 24; d++)
			{
				Vector3 fwd = Quaternion.Euler(0f, d * 360f / 24f, 0f) * Vector3.forward;
				float hi = float.MinValue, lo = float.MaxValue;
				float steps = 0f, prev = 0f;
				bool wet = false;
				bool first = true;
				// Samples every 2 m from -26 to 30 m, which gives 29 ground heights per heading.
				for (float f = -26f; f <= goal; f += 2f)
				{
					float g = ZoneSystem.instance.GetGroundHeight(c0 + fwd * f);
					lo = Mathf.Min(lo, g);
					hi = Mathf.Max(hi, g);
					if (g < water + 0.8f) wet = true;
					if (!first) steps = Mathf.Max(steps, Mathf.Abs(g - prev) / 2f);
					prev = g;
					first = false;
				}
				// Height range plus ten times the steepest slope per metre, plus 100 if any sample
				// is below water level + 0.8; a range of 1.2 m and a 0.4 m rise over 2 m give 1.2
				// + 2 = 3.2.
				float score = hi - lo + steps * 10f + (wet ? 100f : 0f);
				// Because the comparison is strict, the earliest heading wins a tie; best starts
				// at MaxValue, so some heading is always chosen.
				if (score < best)
				{
					best = score;
					forward = fwd;
				}
			}
			_fDir = forward;
			_fA = c0 - forward * 22f;
			Note($"FOLLOW course from {_fA} towards {_fDir} (score {best:0.0})");
		}

		// splits the second differences of the followed path into the part
		// along the heading and the part across it, and tells what else held
		// at the worst steps
		static string JitterSplit(List<Vector3> cp, List<float> yaw, List<bool> ground, List<int> repaths,
			List<bool> pacing, List<float> ratio, List<float> look, List<float> normalY, int from)
		{
			var wob = new List<float>();
			var turn = new List<float>();
			var idx = new List<int>();
			var mag = new List<float>();
			// from must be at least 1 because cp[i - 1] is read; all lists are indexed by the same
			// sample number.
			for (int i = from; i < cp.Count - 1; i++)
			{
				Vector3 a2 = cp[i + 1] - 2f * cp[i] + cp[i - 1];
				a2.y = 0f;
				Vector3 d = cp[i + 1] - cp[i - 1];
				d.y = 0f;
				// Steps with almost no horizontal motion are skipped, because their heading cannot
				// be normalised.
				if (d.sqrMagnitude < 1e-8f) continue;
				d.Normalize();
				wob.Add(Mathf.Abs(Vector3.Dot(a2, d)) * 1000f);
				// The 2D cross product with the heading gives the sideways part, while the dot
				// product above gives the part along the heading.
				turn.Add(Mathf.Abs(a2.x * -d.z + a2.z * d.x) * 1000f);
				idx.Add(i);
				mag.Add(a2.magnitude);
			}
			if (idx.Count < 20) return "split: too few steps";
			wob.Sort();
			turn.Sort();
			// The 95th percentile index: with 40 steps, (int)(40 * 0.95) is 38.
			float w95 = wob[(int)(wob.Count * 0.95f)];
			float t95 = turn[(int)(turn.Count * 0.95f)];
			// the worst few percent, placed: what else was true of those seconds
			var worst = Enumerable.Range(0, idx.Count).OrderByDescending(i => mag[i]).Take(Mathf.Max(5, idx.Count / 20))
				.Select(i => idx[i]).ToList();
			int air = 0, repath = 0, ceilingHeld = 0, ratioSet = 0, groundedAround = 0, lookOff = 0, yawJumps = 0;
			foreach (int i in worst)
			{
				if (ground[i] == false) air++;
				if (repaths[i] > 0) repath++;
				if (pacing[i]) ceilingHeld++;
				if (Mathf.Abs(ratio[i]) > 0.01f) ratioSet++;
				int d = Mathf.Min(3, i);
				bool s = true;
				// groundedAround counts worst steps where the ground flag was true at every sample
				// from up to 3 before through 3 after.
				for (int i2 = i - d; i2 <= Mathf.Min(i + 3, ground.Count - 1); i2++) if (ground[i2] == false) s = false;
				if (s) groundedAround++;
				if (Mathf.Abs(look[i]) > 3f) lookOff++;
				int lo = Mathf.Max(from + 1, i - 25);
				// yawJumps counts worst steps where the yaw changed by more than 8 degrees between
				// neighbours anywhere from up to 25 steps before through one after; lo stays at
				// from + 1 or above, so i2 - 1 never drops below from.
				for (int i2 = lo; i2 <= i + 1; i2++) if (Mathf.Abs(Mathf.DeltaAngle(yaw[i2 - 1], yaw[i2])) > 8f) { yawJumps++; break; }
			}
			return $"split p95 along {w95:0.0} / across {t95:0.0} mm; worst {worst.Count} steps: airborne {air}, re-planned {repath}, pace ceiling switched {ceilingHeld}, speed-up changed {ratioSet}, body turned >3 deg {groundedAround}, told heading jumped >3 deg {lookOff}, ground tilt >5 deg {yawJumps}";
		}

		static float PathLen(List<Vector3> l, int from, int to)
		{
			float s = 0f;
			// Horizontal length only: climbs and drops between samples are ignored.
			for (int i = from + 1; i <= to; i++) s += Utils.DistanceXZ(l[i], l[i - 1]);
			return s;
		}

		// Drives the player along a heading with its own controller switched
		// off, running or not.
		static void FDrive(Player p, Vector3 dir, bool run)
		{
			var ctrl = p.GetComponent<PlayerController>();
			// The controller is disabled so that the player's own input does not overwrite the
			// controls set here.
			if (ctrl != null && ctrl.enabled) ctrl.enabled = false;
			dir.y = 0f;
			p.SetLookDir(dir.normalized);
			p.UpdateEyeRotation();
			// The move vector is forward in the player's own frame, so the look direction set
			// above decides the heading.
			p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, run, false, false);
		}

		static void FStop(Player p)
		{
			p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
		}

		IEnumerator FWait(Player p, float seconds)
		{
			float end = Time.time + seconds, nextCull = 0f;
			while (Time.time < end)
			{
				// Stamina is topped up every frame, and untamed creatures within 90 m are culled
				// once per game second.
				p.AddStamina(999f);
				if (Time.time > nextCull)
				{
					FCull(p.transform.position, 90f);
					nextCull = Time.time + 1f;
				}
				yield return null;
			}
		}

		/// <summary>
		/// Removes every untamed creature this game owns within a radius of a
		/// point.
		/// </summary>
		static void FCull(Vector3 at, float r)
		{
			// The list is copied first, so destroying characters does not change the collection
			// while it is being iterated.
			foreach (var ch in Character.GetAllCharacters().ToList())
			{
				if (ch == null || ch.IsPlayer() || ch.IsTamed()
					|| Utils.DistanceXZ(ch.transform.position, at) >= r) continue;
				// Only the network owner destroys; characters owned elsewhere are left alone.
				if (ch.m_nview != null && ch.m_nview.IsValid() && ch.m_nview.IsOwner()) ch.m_nview.Destroy();
			}
		}

		/// <summary>
		/// A slowing effect slows the follower: a wolf is run through the
		/// chase once as it is and once slowed by forty per cent, and the
		/// slowed one has to be slower and end farther off.
		/// </summary>
		IEnumerator FollowDebuff(Player p)
		{
			var slow = ScriptableObject.CreateInstance<SE_Stats>();
			slow.name = "fg_test_slow";
			slow.m_name = "Slow (test)";
			slow.m_ttl = 600f;
			slow.m_speedModifier = -0.4f;
			var fast = new FRun { Creature = "Wolf", Gait = "sprint", Mod = true };
			var slowed = new FRun { Creature = "Wolf", Gait = "sprint", Mod = true };
			yield return StartCoroutine(Safe(Chase(p, fast, null)));
			yield return StartCoroutine(Safe(Chase(p, slowed, slow)));
			Note($"FOLLOW slowed wolf: {slowed.CreatureSpeed:0.00} m/s (gap {slowed.GapEnd:0.0} m) " +
				$"against {fast.CreatureSpeed:0.00} m/s (gap {fast.GapEnd:0.0} m) unslowed");
			// Passes only if the slowed wolf is at most 85 % as fast and ends more than 2 m
			// farther behind; for example, at 8 m/s unslowed it must be 6.8 m/s or slower.
			Check(slowed.CreatureSpeed <= fast.CreatureSpeed * 0.85f
					&& slowed.GapEnd > fast.GapEnd + 2f,
				$"FOLLOW a slowing effect (-40 %) still slows the follower: " +
				$"{slowed.CreatureSpeed:0.00} vs {fast.CreatureSpeed:0.00} m/s");
		}

		// builds an obstacle of the given kind at o on a course heading f,
		// a being the direction across it: a log, a rock, a row of wooden
		// walls or a stone dead end; false when none could be built
		bool BuildObstacle(string kind, Vector3 o, Vector3 f, Vector3 a, out float before, out float after)
		{
			// These default clearances are kept for the log and the wall and overwritten for the
			// rock and the dead end.
			before = 4f;
			after = 5f;
			if (kind == "log")
			{
				// a tree log of a usable size, turned so its long side lies
				// across the course
				var log = PickByExtent(x => x.GetComponent<TreeLog>() != null,
					5f, 14f, 0.4f, 2f, 9f);
				if (log == null) return false;
				var probe = FPlace(log, o, Quaternion.identity, 0.05f, out var ext, true);
				// Picks the longest extent axis: extents (1, 3, 0.5) choose up, and the log is
				// then turned so that axis lies along a.
				var ax = ext.x >= ext.y && ext.x >= ext.z ? Vector3.right
					: ext.y >= ext.z ? Vector3.up : Vector3.forward;
				FPlace(probe, o, Quaternion.FromToRotation(ax, a), 0.05f);
				var lb = FBounds(probe);
				Note($"FOLLOW log {log.name}: {Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)):0.0} m long, " +
					 $"{lb.size.y:0.00} m high, kinematic");
				return true;
			}
			if (kind == "rock")
			{
				// a plain rock of a usable size: nothing that can be mined,
				// destroyed, picked up, built, or that is a creature, a location
				// or a pickable
				var jut = PickByExtent(x => x.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0
						&& x.GetComponent<MineRock>() == null && x.GetComponent<MineRock5>() == null
						&& x.GetComponent<Destructible>() == null && x.GetComponent<ItemDrop>() == null
						&& x.GetComponent<Piece>() == null && x.GetComponent<Character>() == null
						&& x.GetComponent<Location>() == null && x.GetComponent<Pickable>() == null,
					5f, 12f, 1.8f, 8f, 8f);
				if (jut == null) return false;
				var jb = FBounds(FPlace(jut, o, Quaternion.LookRotation(f), 0.4f, out _, false));
				// The rock's extents are projected on the absolute course heading to get its
				// half-depth along the course; extents (2, 1, 3) on heading (1, 0, 0) give 2, so
				// before is 5 and after is 6.
				var jc = Mathf.Abs(Vector3.Dot(jb.extents, new Vector3(Mathf.Abs(f.x), 0f, Mathf.Abs(f.z))));
				before = jc + 3f;
				after = jc + 4f;
				Note($"FOLLOW rock {jut.name}: {jb.size.x:0.0} x {jb.size.z:0.0} m, {jb.size.y:0.0} m high");
				return true;
			}
			if (kind == "wall")
			{
				float w = FRow("woodwall", o, f, a, 6);
				Note($"FOLLOW wall: 6 x woodwall, {6f * w:0.0} m");
				return w > 0f;
			}
			if (kind != "deadend") return false;
			// a dead end: a stone wall three pieces long across the course,
			// with side walls two pieces long closing its ends
			float m = FRow("stone_wall_4x2", o, f, a, 3);
			if (m <= 0f) return false;
			// m is the piece width returned by FRow; with m = 4 the back wall is 12 m long and the
			// side rows sit 6 m to either side.
			float d = 1.5f * m;
			for (int s = -1; s <= 1; s += 2)
				FRow("stone_wall_4x2", o + a * s * d - f * m, a, f, 2);
			before = 2.5f;
			after = 5f;
			Note($"FOLLOW dead end: back wall {3f * m:0.0} m, sides {2f * m:0.0} m, 2 m high");
			return true;
		}
	}
}
