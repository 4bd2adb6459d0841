/*
 * Runs in-game checks of the fishing and cooking features and records the results with Check and
 * Note. FarmDishes compares every dish in FishTables against its item data and cauldron recipe,
 * exports a CSV with English and German names, and lays out dish and bait drops for two
 * screenshots. FishTest finds a shallow meadows shore with FindShore, freezes the player there
 * with a rod and bait, and then runs the hook-window, waiting, reeling, panel and net coroutines
 * in that order. SpawnFish records what it creates in _fishSpawned so ClearFish can remove it
 * between runs. ComfortOn switches the mod's config, which lets each run be measured once with
 * game behaviour and once with mod behaviour.
 */
using BepInEx.Bootstrap;
using FeelGood.Fishing;
using FeelGood.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that checks the dishes and their translations, writes the CSV to _out, and
        /// then photographs real drops laid out near c.
        /// </summary>
        IEnumerator FarmDishes(Player p, Vector3 c)
        {
            var db = ObjectDB.instance;
            // The de column (index 2) is left empty here and filled in once the language is
            // switched to German.
            var lines = new List<string> { "dish;en;de;health;stamina;eitr;regen;minutes;level;recipe" };
            foreach (var d in FishTables.Dishes)
            {
                // The null-conditional makes a missing prefab give a null item, so the dish fails
                // the check below.
                var item = db.GetItemPrefab(d.Prefab)?.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Takes the first recipe whose output item is named like the prefab, skipping null
                // recipes and null items.
                var recipe = db.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.name == d.Prefab);
                // Every condition must hold: stats equal to the table, stack of 10, weight about
                // 1, teleportable, a first icon, and an enabled cauldron recipe at level d.Tier
                // that makes d.Amount.
                var ok = item != null && item.m_food == d.Health && item.m_foodStamina == d.Stamina && item.m_foodEitr == d.Eitr
                         && item.m_foodRegen == d.Regen && item.m_foodBurnTime == d.BurnTime && item.m_maxStackSize == 10
                         && Mathf.Approximately(item.m_weight, 1f) && item.m_teleportable && item.m_icons != null && item.m_icons.Length > 0
                         && item.m_icons[0] != null && recipe != null && recipe.m_enabled && recipe.m_craftingStation != null
                         && recipe.m_craftingStation.name == "piece_cauldron" && recipe.m_minStationLevel == d.Tier && recipe.m_amount == d.Amount;
                var name = Localization.instance.Localize(item != null ? item.m_name : null);
                // Burn time is shown in minutes, so 1800 becomes 30.
                Check(ok, $"DISH {d.Prefab} '{name}': {item?.m_food}/{item?.m_foodStamina}/{item?.m_foodEitr} r{item?.m_foodRegen} {item?.m_foodBurnTime / 60f} min, cauldron {recipe?.m_minStationLevel} x{recipe?.m_amount}");
                lines.Add($"{d.Prefab};{name};;{d.Health};{d.Stamina};{d.Eitr};{d.Regen};{d.BurnTime / 60f};{d.Tier};{d.Recipe}");
            }
            yield return StartCoroutine(FarmUnlock(p, "fg_fish_pikestew", "DISH"));
            var fillet = p.GetInventory().AddItem("fg_fish_grouperfillet", 1, 1, 0, 0L, "", false, false);
            // Clears existing foods so the entry found below can only come from this meal; the
            // foods are cleared again after the check.
            p.ClearFood();
            var fed = p.EatFood(fillet);
            var food = p.GetFoods().FirstOrDefault(f => f.m_item.m_dropPrefab != null && f.m_item.m_dropPrefab.name == "fg_fish_grouperfillet");
            // The grouper fillet must give exactly 72 health once eaten.
            Check(fed && food != null && food.m_item.m_shared.m_food == 72f, $"DISH eaten: {food?.m_item.m_shared.m_food} health, {food?.m_item.m_shared.m_foodStamina} stamina for {food?.m_item.m_shared.m_foodBurnTime} s");
            p.ClearFood();
            // While German is active, each row's cell 2 gets Localize("$" + prefab), with the row
            // skipping the header at index 0.
            Localization.instance.SetLanguage("German");
            for (var i = 1; i < lines.Count; i++)
            {
                var cells = lines[i].Split(';');
                cells[2] = Localization.instance.Localize("$" + cells[0]); lines[i] = string.Join(";", cells);
            }
            // A key counts as translated only if Localize returns neither the raw "$key" nor text
            // that starts with "[". German is checked first, then English, which leaves the game
            // in English.
            var de = FishingLang.Keys().All(k => Localization.instance.Localize("$" + k) != "$" + k && !Localization.instance.Localize("$" + k).StartsWith("["));
            Localization.instance.SetLanguage("English");
            var en = FishingLang.Keys().All(k => Localization.instance.Localize("$" + k) != "$" + k && !Localization.instance.Localize("$" + k).StartsWith("["));
            Check(de && en, "FARM all texts in English and German");
            // Overwrites fish_dishes.csv in the _out folder on every run.
            File.WriteAllLines(Path.Combine(_out, "fish_dishes.csv"), lines);
            // picture from real item drops on a table
            var at = Ground(c + new Vector3(-6f, 0, 8f));
            var laid = new List<GameObject>();
            var rk = 0;
            foreach (var name in FishTables.Dishes.Select(d => d.Prefab).Concat(FishTables.Baits.Select(b => b.Prefab)))
            {
                // Lays the drops in rows of nine, 0.7 m apart across and 0.8 m between rows, 0.3 m
                // up. For example, rk 10 lands at column 1, row 1, offset (0.7, 0.3, 0.8).
                var go = UnityEngine.Object.Instantiate(db.GetItemPrefab(name), at + new Vector3((rk % 9) * 0.7f, 0.3f, (rk / 9) * 0.8f), Quaternion.Euler(0, 180, 0));
                // A kinematic body keeps each drop where it was placed instead of letting it fall
                // or roll.
                var rb = go.GetComponent<Rigidbody>(); if (rb != null) rb.isKinematic = true;
                laid.Add(go); rk++;
                // Saves the first icon when there is one. Items without icons are still laid out,
                // just not saved as images.
                var ic = go.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons?.FirstOrDefault();
                if (ic != null) SaveIcon(ic, "farm_icon_" + name);
            }
            yield return new WaitForSeconds(1f);
            yield return StartCoroutine(MainShot("farm_dishes", Look(at + new Vector3(2.8f, 0, 1.2f), 180f, 4.2f, 2.6f), 45f, false));
            // The second shot is taken at debug time 0.78. Afterwards the time goes back to 0.5,
            // and every laid drop is destroyed.
            EnvMan.instance.m_debugTime = 0.78f;
            yield return StartCoroutine(MainShot("farm_dishes_dusk", Look(at + new Vector3(2.8f, 0, 1.2f), 180f, 4.2f, 2.6f), 45f, false));
            EnvMan.instance.m_debugTime = 0.5f;
            foreach (var go in laid) if (go != null) ZNetScene.instance.Destroy(go);
        }

        // Water plane is 30 m; everything below is sea floor
        static float Depth(Vector3 p) => FishWater - ZoneSystem.instance.GetGroundHeight(p);

        /// <summary>
        /// Searches rings around from, starting at radius 30 m and growing by 12 m up to 1500
        /// m, with 48 points per ring (7.5° apart), and returns the first match. Nearer rings
        /// therefore win, and within a ring the angle counts from +x.
        /// </summary>
        bool FindShore(Vector3 from, out Shore shore)
        {
            shore = default;
            for (var r = 30f; r < 1500f; r += 12f)
            {
                for (var a = 0; a < 48; a++)
                {
                    var ang = a * Mathf.PI * 2f / 48f;
                    var s = new Vector3(from.x + Mathf.Cos(ang) * r, 0, from.z + Mathf.Sin(ang) * r);
                    var h = WorldGenerator.instance.GetHeight(s.x, s.z);
                    // The stand point must be meadows with generator height 29.1 to 29.8. With the
                    // 30 m water plane, that puts the feet 0.2 to 0.9 m under water.
                    if (h < 29.1f || h > 29.8f || WorldGenerator.instance.GetBiome(s) != Heightmap.Biome.Meadows) continue;
                    // Tries 16 headings, 22.5° apart, out from the stand point.
                    for (var k = 0; k < 16; k++)
                    {
                        var fwd = Quaternion.Euler(0, k * 22.5f, 0) * Vector3.forward;
                        // Gives the water depth below FishWater at d metres along the current
                        // heading.
                        float At(float d)
                        {
                            var q = s + fwd * d;
                            return FishWater - WorldGenerator.instance.GetHeight(q.x, q.z);
                        }
                        var at2 = At(2.2f); var at14 = At(14f);
                        // Requires water 1 to 2.8 m deep at 2.2 m out, at least 1.8 m at 8 m, 2 m
                        // at 10 m and 2.5 m at 20 m, and 2.5 to 8 m at 14 m. These are the
                        // distances that FishTest, the 12 m hook-window cast and the 14 m waiting
                        // cast use.
                        if (at2 < 1f || at2 > 2.8f || at14 < 2.5f || at14 > 8f || At(8f) < 1.8f || At(20f) < 2.5f || At(10f) < 2f) continue;
                        var ok = true; var sideways = Vector3.Cross(Vector3.up, fwd);
                        // The water 14 m out must also be more than 2 m deep 6 m to either side,
                        // around where FishWaiting spawns its school at ±5 m.
                        foreach (var sd in new[] { -6f, 6f })
                        {
                            var q = s + fwd * 14f + sideways * sd;
                            ok &= FishWater - WorldGenerator.instance.GetHeight(q.x, q.z) > 2f;
                        }
                        // Stand takes its height from the world generator, not from the loaded
                        // terrain.
                        if (ok) { shore = new Shore { Stand = new Vector3(s.x, h, s.z), Out = fwd }; return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Spawned objects are tracked for ClearFish. Passing still makes the body kinematic so the
        /// fish stays at its point. Returns null if the prefab has no Fish component.
        /// </summary>
        Fish SpawnFish(string prefab, Vector3 at, int quality = 1, bool still = false)
        {
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            _fishSpawned.Add(go);
            var id = go.GetComponent<ItemDrop>(); if (id != null) id.SetQuality(quality);
            var rb = go.GetComponent<Rigidbody>(); if (still && rb != null) rb.isKinematic = true;
            return go.GetComponent<Fish>();
        }

        void ClearFish()
        {
            // Skips entries that are already destroyed, and claims ownership of each fish before
            // destroying it.
            foreach (var go in _fishSpawned) if (go != null) { go.GetComponent<ZNetView>().ClaimOwnership(); ZNetScene.instance.Destroy(go); }
            _fishSpawned.Clear();
            // ToArray takes a snapshot, so the loop does not walk the live instance list while
            // floats are being destroyed.
            foreach (var f in FishingFloat.GetAllInstances().ToArray()) if (f != null) ZNetScene.instance.Destroy(f.gameObject);
        }

        /// <summary>
        /// Places the float straight onto the water surface at at's x and z, with zero velocity,
        /// instead of throwing it.
        /// </summary>
        FishingFloat CastFloat(Player p, Vector3 at)
        {
            var float_ = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FishingRodFloat"),
                new Vector3(at.x, FishWater, at.z), Quaternion.identity).GetComponent<FishingFloat>();
            // First throws if the inventory holds no FishingBait; FishTest adds 50 before any
            // cast.
            var bait = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "FishingBait");
            float_.Setup(p, Vector3.zero, 0, null, p.GetCurrentWeapon(), bait);
            return float_;
        }

        /// <summary>
        /// Setting this to false gives the game's own fishing behaviour for the comparison runs.
        /// </summary>
        static void ComfortOn(bool on) => FishingCfg.Comfort.Value = on;

        IEnumerator FishTest()
        {
            var p = Player.m_localPlayer;
            p.SetGodMode(true);
            // Fixed clear weather and debug time 0.45 give every run the same conditions.
            EnvMan.instance.m_debugEnv = "Clear";
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.45f;
            // With no shore, the test records a failure and stops before any fishing.
            if (!FindShore(p.transform.position, out var shore)) { Check(false, "fish: no shore found"); yield break; }
            Note($"shore {shore.Stand} out {shore.Out}, {Vector3.Distance(p.transform.position, shore.Stand):0} m from the start");
            p.TeleportTo(shore.Stand + Vector3.up * 0.5f, Quaternion.Euler(0, shore.Yaw, 0), true);
            // Waits up to 120 real seconds for the teleport and area loading, then waits 6 s more.
            var until = Time.realtimeSinceStartup + 120f;
            while ((p.IsTeleporting() || !ZNetScene.instance.IsAreaReady(shore.Stand)) && Time.realtimeSinceStartup < until) yield return null;
            yield return new WaitForSecondsRealtime(6f);
            p.m_maxAirAltitude = p.transform.position.y; // so SetControls does not launch into space
            ClearArea(shore.Stand, 30f);
            // Removes every Fish already in the scene, not only the spawned ones, so only test
            // fish take part.
            foreach (var leftover in UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)) { leftover.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(leftover.gameObject); }
            // Frozen actor
            var controller = p.GetComponent<PlayerController>(); controller.enabled = false;
            // Sets all movement and action inputs to off.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            Face(p, shore);
            // Measures 2.2 m out, the same near-shore distance that FindShore checks.
            var mid = shore.Stand + shore.Out * 2.2f;
            Note($"water depth: at the feet {Depth(shore.Stand):0.0}, 2.2 m out {Depth(mid):0.0}, 14 m out {Depth(shore.Stand + shore.Out * 14f):0.0}");
            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
            var rod = Give(p.GetInventory(), "FishingRod");
            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("FishingBait"), 50);
            p.EquipItem(rod, true);
            // Waits 1.5 real seconds for the equip before looking for the _RodTop child as proof
            // that the rod is held.
            yield return new WaitForSecondsRealtime(1.5f);
            Check(Utils.FindChild(p.transform, "_RodTop") != null, "fish: rod in hand");
            var pf = ZNetScene.instance.GetPrefab("FishingRodFloat").GetComponent<FishingFloat>();
            Note($"float: reel {pf.m_pullLineSpeed}..{pf.m_pullLineSpeedMaxSkill} m/s, hooked {pf.m_hookedStaminaPerSec}/s, pull {pf.m_pullStaminaUse}, break {pf.m_breakDistance}, range {pf.m_range}");
            foreach (var n in new[] { "Fish1", "Fish2", "Fish5", "Fish7", "Fish10" })
            {
                var fp = ZNetScene.instance.GetPrefab(n)?.GetComponent<Fish>();
                // Prefabs that are missing or have no Fish component are skipped.
                if (fp != null) Note($"{n}: stamina {fp.m_staminaUse}/{fp.m_escapeStaminaUse}, depth {fp.m_minDepth}..{fp.m_maxDepth}, hook chance {fp.m_baseHookChance}");
            }
            yield return StartCoroutine(FishHookWindow(p, shore));
            yield return StartCoroutine(FishWaiting(p, shore));
            yield return StartCoroutine(FishReeling(p, shore));
            yield return StartCoroutine(FishPanel(p, shore));
            yield return StartCoroutine(FishNet(p, shore));
            ClearFish();
            // Restores the player controller, comfort mode and normal time scale once all
            // sub-tests finish.
            controller.enabled = true; ComfortOn(true); Time.timeScale = 1f;
            EnvMan.instance.m_debugEnv = "";
        }

        /// <summary>
        /// Turns the transform, rigidbody and view toward shore.Out so casts and camera match the
        /// shore's heading.
        /// </summary>
        static void Face(Player p, Shore shore)
        {
            p.transform.rotation = Quaternion.Euler(0, shore.Yaw, 0);
            p.m_body.rotation = p.transform.rotation;
            p.SetLookDir(shore.Out);
            p.UpdateEyeRotation();
        }

        /// <summary>
        /// Waits n physics steps rather than frames.
        /// </summary>
        IEnumerator Steps(int n) { for (var i = 0; i < n; i++) yield return new WaitForFixedUpdate(); }

        /// <summary>
        /// Six runs: game first, then mod, each pulling 0.3, 1 and 1.8 s after a forced bite.
        /// </summary>
        IEnumerator FishHookWindow(Player p, Shore shore)
        {
            foreach (var mod in new[] { false, true })
                foreach (var delay in new[] { 0.3f, 1f, 1.8f })
                {
                    ClearFish(); ComfortOn(mod);
                    p.m_blocking = false; p.m_stamina = p.GetMaxStamina();
                    var at = shore.Stand + shore.Out * 12f;
                    var f = CastFloat(p, at);
                    // The height term cancels at.y, so the fish sits at FishWater - 1.6, which is
                    // 28.4 m with the 30 m plane, and 3 m beyond the float.
                    var fish = SpawnFish("Fish1", at + shore.Out * 3f + Vector3.up * (FishWater - at.y - 1.6f), 1, true);
                    yield return new WaitForSecondsRealtime(1.2f);
                    // Forces the bite at a known moment, so the delay is measured from here.
                    f.RPC_Nibble(0, fish.GetZDOID(), true);
                    var t0 = Time.time;
                    while (Time.time - t0 < delay) yield return null;
                    // Setting m_blocking for four physics steps is how the pull is given here.
                    p.m_blocking = true;
                    yield return StartCoroutine(Steps(4));
                    p.m_blocking = false;
                    var hooked = f != null && f.GetCatch() == fish;
                    // Mod runs expect a hook when the delay is under BiteWindow; game runs use 0.5
                    // s. For example, a delay of 1 s with a BiteWindow of 1.5 expects a hook with
                    // the mod and none without it.
                    var expected = delay < (mod ? FishingCfg.BiteWindow.Value : 0.5f);
                    if (mod) Check(hooked == expected, $"window (mod): pull {delay:0.0} s after the bite -> hooked {hooked}, expected {expected}");
                    else
                    {
                        Note($"window (game): pull {delay:0.0} s after the bite -> hooked {hooked}");
                        // Game runs are only asserted as too late for the 1 s and 1.8 s delays;
                        // 0.3 s is just noted.
                        if (delay > 0.6f) Check(!hooked, $"window (game): too late after {delay:0.0} s");
                    }
                }
            ClearFish();
        }

        /// <summary>
        /// Up to 30 casts per side. After at least 12 casts, it stops once 420 real seconds have
        /// passed.
        /// </summary>
        IEnumerator FishWaiting(Player p, Shore shore)
        {
            const int casts = 30;
            const float budget = 420f;
            var times = new[] { new List<float>(), new List<float>() };
            var picked = new[] { new List<float>(), new List<float>() };
            var swam = new[] { new List<float>(), new List<float>() };
            var startReal = Time.realtimeSinceStartup;
            var lastLog = startReal;
            for (var i = 0; i < casts; i++)
            {
                if (i >= 12 && Time.realtimeSinceStartup - startReal > budget)
                {
                    Note($"waiting: time budget {budget:0} s reached after {i} casts per side (the rest is skipped, the mean is over these)");
                    break;
                }
                for (var side = 0; side < 2; side++)
                {
                    ComfortOn(side == 1);
                    ClearFish();
                    // Both sides of cast i use the same seed, so each pair of casts starts from
                    // the same random state.
                    UnityEngine.Random.InitState(4200 + i);
                    var at = shore.Stand + shore.Out * 14f;
                    var c = Vector3.Cross(Vector3.up, shore.Out);
                    var school = new List<Fish>();
                    for (var f = 0; f < 4; f++)
                    {
                        // Four fish sit ±5 m to the sides, 3 m beyond and 2 m short of the float,
                        // at 28.3 m, which is 1.7 m under the 30 m plane.
                        var at2 = at + c * (f % 2 == 0 ? 5f : -5f) + shore.Out * (f < 2 ? 3f : -2f);
                        at2.y = 28.3f;
                        school.Add(SpawnFish("Fish1", at2));
                    }
                    yield return new WaitForSecondsRealtime(0.5f);
                    var f0 = CastFloat(p, at);
                    p.m_blocking = false;
                    // Time.time runs six times faster, so waits are in game seconds, and the 45 s
                    // cap takes about 7.5 real seconds.
                    Time.timeScale = 6f;
                    var t0 = Time.time;
                    var chose = -1f;
                    // Loops until the float's BiteAt moves past the cast time, the float is gone,
                    // or 45 game seconds pass.
                    while (f0 != null && FloatState.Of(f0).BiteAt < t0 && Time.time - t0 < 45f)
                    {
                        p.m_stamina = p.GetMaxStamina(); // the wait does not tire, here
                        // Records the first moment any school fish takes this float as its
                        // waypoint.
                        if (chose < 0f && school.Any(x => x != null && x.m_waypointFF == f0)) chose = Time.time - t0;
                        yield return null;
                    }
                    // A lost float or a missing bite counts as the full 45 s.
                    var waited = f0 != null && FloatState.Of(f0).BiteAt >= t0 ? FloatState.Of(f0).BiteAt - t0 : 45f;
                    Time.timeScale = 1f;
                    times[side].Add(waited);
                    // Only bites with a recorded choice are split into choosing time and swim
                    // time, with swim time clamped at 0.
                    if (chose >= 0f && waited < 45f) { picked[side].Add(chose); swam[side].Add(Mathf.Max(0f, waited - chose)); }
                    // The mod side logs every cast, while the game side logs only when 10 real
                    // seconds have passed since the last log.
                    if (Time.realtimeSinceStartup - lastLog > 10f || side == 1)
                    {
                        lastLog = Time.realtimeSinceStartup;
                        Debug.Log($"[selftest] FISH waiting: cast {i + 1}/{casts} {(side == 1 ? "mod" : "game")} waited {waited:0.0} s, real {lastLog - startReal:0} s");
                    }
                }
            }
            var mean = new float[2]; var capped = new float[2];
            for (var side = 0; side < 2; side++)
            {
                var sorted = times[side].OrderBy(x => x).ToList();
                mean[side] = sorted.Average();
                // Each wait is capped at 40 s, so 45 s timeouts count as 40. For example, waits of
                // 10 and 45 give a plain mean of 27.5 and a capped mean of 25.
                capped[side] = sorted.Select(x => Mathf.Min(x, 40f)).Average();
                // The median takes index Count/2, which is the upper middle for even counts (index
                // 15 of 30).
                Note($"wait for a bite ({(side == 1 ? "mod" : "game")}): mean {mean[side]:0.0} s, cut at {40f:0} s {capped[side]:0.0} s, median {sorted[sorted.Count / 2]:0.0} s, all {string.Join(" ", sorted.Select(x => x.ToString("0")))}");
                if (picked[side].Count > 0)
                    Note($"  split ({(side == 1 ? "mod" : "game")}, {picked[side].Count} bites): a fish chose the float after {picked[side].Average():0.0} s, swam over in {swam[side].Average():0.0} s");
            }
            // Passes when the mod's capped mean is under 85% of the game's and above 1 s. For
            // example, with a game mean of 20 s, the mod must fall between 1 and 17 s.
            Check(capped[1] < capped[0] * 0.85f && capped[1] > 1f, $"waiting: game {capped[0]:0.0} s, mod {capped[1]:0.0} s ({times[0].Count} casts each, waits cut at 40 s; plain mean {mean[0]:0.0} / {mean[1]:0.0} s)");
            ClearFish();
        }
    }
}
