/*
 * Self-test coroutines for the fishing add-on, run against a live player standing at a prepared
 * shore. FishNet checks the hand net's item and recipe, its unlock rule, its catch rules (size,
 * roll, ownership, config switch, water depth, creatures) and then takes pictures. FishReeling
 * times the game's reeling against the add-on's through Reel, and varies fish, skill level and
 * input. Both coroutines share state on this class and on the static NetCatch (ForceRoll and the
 * Last* results), so steps run in order and reset that state as they go. Results are logged
 * through Check and Note.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using FeelGood.Fishing;
using FeelGood.Fishing.Net;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace FeelGood.Dev;

public partial class SelfTest : MonoBehaviour
{
    private IEnumerator FishNet(Player p, Shore shore)
    {
        ComfortOn(true);
        ClearFish();
        var prefab = ObjectDB.instance.GetItemPrefab("fg_net");
        var recipe = ObjectDB.instance.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.name == "fg_net");
        var drop = prefab?.GetComponent<ItemDrop>();
        Check(drop != null && recipe != null && recipe.m_craftingStation != null && recipe.m_enabled,
            "net: item and recipe registered");
        // Every step below reads drop or recipe, so a failed registration ends the test after the
        // failed check has been logged.
        if (drop == null || recipe == null) yield break;
        var shared = drop.m_itemData.m_shared;
        Check(shared.m_skillType == Skills.SkillType.Fishing && shared.m_damages.GetTotalDamage() == 0
            && shared.m_maxStackSize == 1 && shared.m_teleportable
            && FeelGood.Gameplay.Transmorph.Kind(drop.m_itemData) == null
            && shared.m_icons.Length > 0 && shared.m_icons[0] != null,
            $"net: no damage, skill fishing, weight {shared.m_weight}, durability {shared.m_maxDurability}, not for the tailor's dummy, icon");
        Note("net recipe: " + string.Join(", ", recipe.m_resources.Select(
            r => r.m_resItem.name + " " + r.m_amount)) + " at " + recipe.m_craftingStation.name + " "
            + recipe.m_minStationLevel);
        if (shared.m_icons.Length > 0) SaveIcon(shared.m_icons[0], "net_icon");
        // Availability tracks the known ingredients: known recipe, half the stuff known -> not.
        var recipeName = "$fg_net";
        // Forget every material and the recipe so the unlock starts from nothing.
        foreach (var req in recipe.m_resources) p.m_knownMaterial.Remove(req.m_resItem.m_itemData.m_shared.m_name);
        p.m_knownRecipes.Remove(recipeName);
        // Station knowledge is set to at least level 1, so the only prerequisite still missing is
        // the materials.
        p.m_knownStations[recipe.m_craftingStation.m_name] = Mathf.Max(1, recipe.m_minStationLevel);
        p.UpdateKnownRecipesList();
        var before = p.IsRecipeKnown(recipeName);
        // Adds all materials but the last. For a three-material recipe, indices 0 and 1 are
        // learned here and index 2 at the next step. With a single material this loop adds
        // nothing, so half is taken in the same state as before.
        for (int i = 0; i < recipe.m_resources.Length - 1; i++)
            p.AddKnownItem(recipe.m_resources[i].m_resItem.m_itemData);
        p.UpdateKnownRecipesList();
        var half = p.IsRecipeKnown(recipeName);
        p.AddKnownItem(recipe.m_resources[recipe.m_resources.Length - 1].m_resItem.m_itemData);
        p.UpdateKnownRecipesList();
        Check(!before && !half && p.IsRecipeKnown(recipeName), $"net A1: unknown before ({before}), one material missing ({half}), known with all");

        p.UnequipAllItems();
        p.GetInventory().RemoveAll();
        var net = Give(p.GetInventory(), "fg_net");
        p.EquipItem(net);
        p.TeleportTo(shore.Stand, Quaternion.Euler(0, shore.Yaw, 0), false);
        // Real-time waits keep running when game time is scaled.
        yield return new WaitForSecondsRealtime(3f); // ground and water around settle
        Face(p, shore);
        yield return new WaitForSecondsRealtime(1f);
        Check(!p.IsSwimming() && p.GetCurrentWeapon() == net, "net: in hand, standing in the water's edge");
        // The scoop is just off the shore; the fish goes a little above the ground under it.
        var spot = NetCatch.ScoopPoint(p);
        var ground0 = ZoneSystem.instance.GetGroundHeight(spot);
        // The fish sits 0.4 m above the ground, but never lower than 28.4. Ground at 26.0 gives
        // 28.4, and ground at 28.2 gives 28.6.
        var fishPos = new Vector3(spot.x, Mathf.Max(ground0 + 0.4f, 28.4f), spot.z);
        var perchName = ZNetScene.instance.GetPrefab("Fish1").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        Note($"scoop depth {FishWater - ground0:0.0} m, fish {FishWater - fishPos.y:0.0} m under the surface");
        var perchFish = SpawnFish("Fish1", fishPos, 1);
        yield return new WaitForSecondsRealtime(1f);

        // ForceRoll 0 fixes the catch roll so that it succeeds. The bad-roll case below uses 0.99.
        NetCatch.ForceRoll = 0f;
        var statBefore = Game.instance.GetPlayerProfile().GetStat(PlayerStatType.FishCaught);
        var durBefore = net.m_durability;
        var stamina0 = p.GetMaxStamina();
        yield return StartCoroutine(SwingNet(p));
        // Measured from max stamina, which assumes the player starts full. It only appears in the
        // message.
        var staminaAfterSwing = stamina0 - p.m_stamina;
        // Unity's == reports a destroyed object as null, so a caught fish makes perchFish compare
        // equal to null.
        Check(p.GetInventory().CountItems(perchName) == 1 && perchFish == null, $"net: perch in the inventory ({p.GetInventory().CountItems(perchName)}), gone from the water");
        Check(net.m_durability == durBefore - 1 && Game.instance.GetPlayerProfile().GetStat(PlayerStatType.FishCaught) == statBefore + 1,
            $"net: durability {durBefore} -> {net.m_durability}, fish caught counted (stamina bar after the swing {staminaAfterSwing:0.0} down)");

        // The first fish is already gone, so this larger fish is the only candidate. It must be
        // refused with TooBig and nothing must be caught.
        var toBig = SpawnFish("Fish1", fishPos, 3); // size 3: too big for the net
        yield return new WaitForSecondsRealtime(1f);
        yield return StartCoroutine(SwingNet(p));
        Check(toBig != null && NetCatch.LastRefused == NetVerdict.TooBig && NetCatch.LastCaught == null,
            $"net: size 3 is left ({NetCatch.LastRefused})");

        // Clears the size-3 fish so that it cannot affect the next verdicts.
        ClearFish();
        perchFish = SpawnFish("Fish1", fishPos, 1);
        yield return new WaitForSecondsRealtime(1f);
        NetCatch.ForceRoll = 0.99f; // a bad roll: it slips past
        yield return StartCoroutine(SwingNet(p));
        // LastFitting == 1 shows that the fish was judged fitting, and the roll alone kept it out
        // of the net.
        Check(perchFish != null && NetCatch.LastFitting == 1 && NetCatch.LastCaught == null, "net: a bad roll, the fish slips past");
        NetCatch.ForceRoll = 0f;

        // A fish of another player's claim. It is not taken and not duplicated while that player does
        // not hand it over; here it is simply when the owner has handed it over.
        HoldForeign(perchFish.m_nview.GetZDO());
        var perchBefore = p.GetInventory().CountItems(perchName);
        yield return StartCoroutine(SwingNet(p));
        Check(perchFish != null && p.GetInventory().CountItems(perchName) == perchBefore,
            $"net D5: another's fish is asked for, not taken while the owner has not given it (fish there {perchFish != null}, perch {perchBefore} -> {p.GetInventory().CountItems(perchName)})");
        ReleaseForeign();
        // Taking ownership stands in for the owner handing the fish over. The next check expects
        // the fish in the inventory with no further swing, so the earlier swing's request must
        // complete once ownership arrives.
        if (perchFish != null) perchFish.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        yield return new WaitForSecondsRealtime(1.5f);
        Check(perchFish == null && p.GetInventory().CountItems(perchName) == perchBefore + 1,
            $"net D5: handed over, the fish arrives (perch {p.GetInventory().CountItems(perchName)})");
        ClearFish();

        // Off: the net catches nothing and has no recipe; on again the fish comes.
        FishingCfg.Net.Value = false;
        perchFish = SpawnFish("Fish1", fishPos, 1);
        yield return new WaitForSecondsRealtime(4f);
        yield return StartCoroutine(SwingNet(p));
        // The same recipe object is read again, so its m_enabled must follow the config value.
        Check(perchFish != null && !recipe.m_enabled, "net: switched off it catches nothing and has no recipe");
        FishingCfg.Net.Value = true;
        ClearFish();

        // The judge: deep water out past the shore is never allowed; bottom close to the shore and a fish
        // thrown out of the water are.
        var deepSpot = shore.Stand + shore.Out * 22f;
        deepSpot.y = 28.4f;
        var deepFish = SpawnFish("Fish1", deepSpot, 1);
        var nearFish = SpawnFish("Fish1", fishPos, 1);
        // Minus Out goes back from the water, and 3 m up drops this fish onto land.
        var stranded = SpawnFish("Fish1", shore.Stand - shore.Out * 6f + Vector3.up * 3f, 1);
        yield return new WaitForSecondsRealtime(1.5f);
        Note($"judge: deep spot ({Depth(deepSpot):0.0} m) {NetCatch.Judge(deepFish)}, near {NetCatch.Judge(nearFish)}, out of the water {NetCatch.Judge(stranded)}");
        // The deep fish only has to be refused when the measured depth really exceeds
        // NetMaxWaterDepth, so a shallow shore does not fail the test.
        Check(NetCatch.Judge(nearFish) == NetVerdict.Ok && NetCatch.Judge(stranded) == NetVerdict.Ok &&
              (Depth(deepSpot) <= FishingCfg.NetMaxWaterDepth.Value || NetCatch.Judge(deepFish) == NetVerdict.TooDeepWater),
            "net: low water and stranded fish fit, deep water does not");
        ClearFish();

        // Creatures come to no harm: a greyling on the ground in front of the wielder, the net swung.
        var grey = Instantiate(ZNetScene.instance.GetPrefab("Greyling"),
            p.transform.position + shore.Out * 1.6f + Vector3.up * 0.5f, Quaternion.identity)
            .GetComponent<Character>();
        yield return new WaitForSecondsRealtime(0.3f);
        var greyBefore = grey.GetHealth();
        yield return StartCoroutine(SwingNet(p));
        // A 0.01 tolerance allows small float noise in health.
        Check(grey.GetHealth() >= greyBefore - 0.01f, $"net: a creature is not hurt ({greyBefore} -> {grey.GetHealth()})");
        Remove(grey);
        // The gallery swings run with -1 instead of the forced roll of 0 used by the tests.
        NetCatch.ForceRoll = -1f; // the gallery is not a fishing trip

        // --- pictures: the net in hand against the shore and facing the water, and lying on the ground
        Face(p, shore);
        var gazeAt = p.transform.position + Vector3.up * 1.2f;
        // Level turn, a touch to the right: front.
        yield return StartCoroutine(MainShot("net_hand_front", Look(gazeAt, shore.Yaw + 20f, 2.6f, 0.4f), 45f, false));
        // Side: turned further to the right and tilted up a little (2.6, 0.5).
        var sidePose = Look(gazeAt, shore.Yaw + 120f, 2.6f, 0.5f);
        // GameCamera would otherwise overwrite the camera pose set by hand. It is turned back on
        // after the swing stills.
        if (GameCamera.instance != null) GameCamera.instance.enabled = false;
        var cam = Utils.GetMainCamera();
        cam.transform.SetPositionAndRotation(sidePose.position, sidePose.rotation);
        yield return Snap("net_hand_side");
        // A gallery swing: stamina refilled first, then a few frames through with the camera held at the
        // side view.
        p.m_stamina = p.GetMaxStamina();
        p.StartAttack(null, false);
        var turnAt = Time.time;
        var stills = 0;
        // Still k is taken once 0.3 + 0.25·k seconds of game time have passed: at 0.3, 0.55, 0.8
        // and 1.05 s. The loop stops after four stills or 1.5 s.
        while (Time.time - turnAt < 1.5f && stills < 4)
        {
            if (Time.time - turnAt < 0.3f + 0.25f * stills)
            {
                yield return null;
                continue;
            }
            // The pose is set again before every still, in case anything moved the camera during
            // the frames in between.
            cam.transform.SetPositionAndRotation(sidePose.position, sidePose.rotation);
            yield return Snap("net_swing_" + stills++);
        }
        if (GameCamera.instance != null) GameCamera.instance.enabled = true;
        yield return new WaitForSecondsRealtime(1.5f);
        // On the ground.
        p.UnequipAllItems();
        // 5 m back from the water, 0.4 m above the ground, so the item falls and settles before
        // the 2.5 s wait ends.
        var dropAt = Ground(shore.Stand - shore.Out * 5f) + Vector3.up * 0.4f;
        var dropped = Instantiate(prefab, dropAt, Quaternion.Euler(0, shore.Yaw, 0)).GetComponent<ItemDrop>();
        yield return new WaitForSecondsRealtime(2.5f);
        // Photographed once the item has settled on the ground.
        yield return StartCoroutine(MainShot("net_ground", Look(dropped.transform.position, shore.Yaw, 1.8f, 1.2f), 45f, false));
        yield return StartCoroutine(MainShot("net_ground_near", Look(dropped.transform.position, shore.Yaw + 100f, 1f, 0.5f), 45f, false));
        ZNetScene.instance.Destroy(dropped.gameObject);
    }

    // --- reeling: the game's reeling against the mod's, in time and stamina.
    private IEnumerator FishReeling(Player p, Shore shore)
    {
        // The live skill object is edited directly. Its level is set before every run so that each
        // run starts equal.
        var skill = p.GetSkills().GetSkill(Skills.SkillType.Fishing);
        // (prefab, size, skill level): three fish at skill 0, and Fish1 once more at full skill.
        var fishes = new[]
        {
            ("Fish1", 1, 0f), ("Fish2", 2, 0f), ("Fish7", 1, 0f),
            ("Fish1", 1, 100f),
        };
        foreach (var (prefab, q, level) in fishes)
        {
            // Three runs each, the game's reeling first, then the mod's (the timing of a fight is random).
            const int n = 3;
            // Index 0 holds the game's reeling (ComfortOn false), index 1 the add-on's.
            var seconds = new float[2];
            var stamina = new float[2];
            var caughtN = new int[2];
            for (int v = 0; v < 2; v++)
            {
                ComfortOn(v == 1);
                for (int i = 0; i < n; i++)
                {
                    skill.m_level = level;
                    // Clearing the accumulator keeps progress from earlier runs from raising the
                    // level during a run.
                    skill.m_accumulator = 0;
                    var r = new Reeled();
                    // The i-th run of both variants gets the same argument, 900 + i, so the runs
                    // are paired.
                    yield return StartCoroutine(Reel(p, shore, prefab, q, false, 900 + i, r, wait: false));
                    // Adding a third of each run gives the mean over the three runs.
                    seconds[v] += r.Seconds / n;
                    stamina[v] += r.Stamina / n;
                    if (r.Caught) caughtN[v]++;
                }
            }
            // Calm fish: the same, two runs each.
            var secHold = new float[2];
            var shakePart = new Reeled[2];
            for (int v = 0; v < 2; v++)
            {
                ComfortOn(v == 1);
                for (int i = 0; i < 2; i++)
                {
                    skill.m_level = level;
                    var r = new Reeled();
                    yield return StartCoroutine(Reel(p, shore, prefab, q, false, 900 + i, r, wait: true));
                    // A calm run that fails to land counts as 120 s. One miss alone adds 60 s to
                    // the two-run mean. Only the last run is kept in shakePart.
                    secHold[v] += r.Caught ? r.Seconds / 2f : 120f;
                    shakePart[v] = r;
                }
            }
            Note($"reel {prefab} size {q}, skill {level:0}, 12 m: game {seconds[0]:0.0} s / {stamina[0]:0} stamina (caught {caughtN[0]}/3); mod {seconds[1]:0.0} s / {stamina[1]:0} stamina (caught {caughtN[1]}/3); calm fish: game {secHold[0]:0.00} s, mod {secHold[1]:0.00} s");
            // The add-on must land all three fish, take under 85% of the game's calm time and use
            // under 70% of its stamina. A game time of 10 s means the add-on needs less than 8.5
            // s.
            Check(caughtN[1] == n && secHold[1] < secHold[0] * 0.85f && stamina[1] < stamina[0] * 0.7f,
                $"reel {prefab} q{q} skill {level:0}: mod quicker and lighter, every fish landed");
            Note($"  calm: fish from the rod tip at the catch game {shakePart[0].Left:0.0} m, mod {shakePart[1].Left:0.0} m; shake float {shakePart[0].FloatShake:0.0}/{shakePart[1].FloatShake:0.0} mm, fish {shakePart[0].FishShake:0.0}/{shakePart[1].FishShake:0.0} mm (game/mod); fish behind the float mean {shakePart[0].LagMean:0.00}/{shakePart[1].LagMean:0.00} m, largest {shakePart[0].LagMax:0.00}/{shakePart[1].LagMax:0.00} m, crossings of 1 m {shakePart[0].Chatter:0.0}/{shakePart[1].Chatter:0.0} per s (game/mod); forces float {FloatForceNote()}");
            // The fish may end at most 0.7 m farther from the rod tip than in the game's reeling.
            Check(shakePart[1].Left < shakePart[0].Left + 0.7f,
                $"reel {prefab} q{q} skill {level:0}: the fish comes all the way to the rod");
            // The shake limit is the larger of 8 mm and 1.5·game + 2. Game shake of 4 mm allows 8
            // mm, and 10 mm allows 17 mm.
            Check(shakePart[1].FloatShake <= Mathf.Max(8f, shakePart[0].FloatShake * 1.5f + 2f)
                && shakePart[1].FishShake <= Mathf.Max(8f, shakePart[0].FishShake * 1.5f + 2f),
                $"reel {prefab} q{q} skill {level:0}: no more shaking than in the game");
        }
        // The skill and advice runs below use the add-on's reeling.
        ComfortOn(true);
        // The skill still counts: the same calm fish at empty and at full skill.
        var atSkill000 = new Reeled();
        var atSkill100 = new Reeled();
        skill.m_level = 0f;
        // The same argument, 5, at both levels, so only the skill level differs between the two
        // runs.
        yield return StartCoroutine(Reel(p, shore, "Fish1", 1, false, 5, atSkill000, wait: true));
        skill.m_level = 100f;
        yield return StartCoroutine(Reel(p, shore, "Fish1", 1, false, 5, atSkill100, wait: true));
        skill.m_level = 0f;
        // Full skill must cut both time and stamina below 70% of the runs at skill 0.
        Check(atSkill000.Caught && atSkill100.Caught && atSkill100.Seconds < atSkill000.Seconds * 0.7f && atSkill100.Stamina < atSkill000.Stamina * 0.7f,
            $"skill still counts (calm fish): 0 -> {atSkill000.Seconds:0.00} s/{atSkill000.Stamina:0.0}, 100 -> {atSkill100.Seconds:0.00} s/{atSkill100.Stamina:0.0}");
        // The advice: letting the line go while it fights, against pulling all the time.
        var letGo = new Reeled();
        var pulled = new Reeled();
        // Only the bool differs between the two runs: false lets the line go while the fish
        // fights, true pulls all the time. The result is noted, not checked.
        yield return StartCoroutine(Reel(p, shore, "Fish7", 1, false, 77, letGo, wait: false));
        yield return StartCoroutine(Reel(p, shore, "Fish7", 1, true, 77, pulled, wait: false));
        Note($"advice: let go while it fights {letGo.Seconds:0.0} s / {letGo.Stamina:0}; pull all the time {pulled.Seconds:0.0} s / {pulled.Stamina:0}");
        ClearFish();
    }
}
