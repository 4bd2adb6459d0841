/*
 * Runs an in-world check of the fish pond as a single coroutine, driving the real player,
 * inventory, network clock and ZDO rather than calling pond logic on its own. Each stage leaves
 * state the next one builds on: the placed pond, the perch and bait fed in, the time jumps that
 * breed them, the fish taken out and put back, and finally the removal. Results go through Check
 * and Note. A missing prefab or a click that builds nothing ends the coroutine early, the latter
 * after logging placement diagnostics. Waits between steps let the pond's updates and RPCs land
 * before its state is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FeelGood.Fishing;
using FeelGood.Fishing.Farm;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>The fish pond: the placement ghost and the turn of the placed
        /// piece, feeding, breeding over time, the hover text in English and
        /// German, a foreign owner's pond, catching up, taking fish by hand and
        /// by net, the size limit, switching population control off, damage,
        /// repair and the removal with every returned item.</summary>
        private IEnumerator FarmPond(Player p, Vector3 c)
        {
            var pondPf = ZNetScene.instance.GetPrefab("fg_fishpond");
            Check(pondPf != null, "POND prefab registered");
            // Every later step needs the prefab, so without it the test stops after recording the
            // failure.
            if (pondPf == null) { yield break; }
            var piece = pondPf.GetComponent<Piece>();
            // The hammer's build table is read from the item prefab's shared data, so this checks
            // the registered table and not a copy in the player's hands.
            var table = ObjectDB.instance.GetItemPrefab("Hammer")
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Check(table.m_pieces.Contains(pondPf) && piece.m_icon != null && piece.m_enabled,
                "POND in the hammer with an icon");
            // Logged only for the record: each requirement as prefab name and amount, the crafting
            // station or "none", and the place effect prefabs with "-" for empty slots.
            Note("cost " + string.Join(", ", piece.m_resources.Select(r =>
                r.m_resItem.name + " " + r.m_amount))
                + "; station " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")
                + "; place effect " + string.Join(", ", piece.m_placeEffect.m_effectPrefabs.Select(
                    e => e.m_prefab != null ? e.m_prefab.name : "-")));

            // the recipe has to stay locked until every material has really been
            // picked up once
            var savedMats = new HashSet<string>(p.m_knownMaterial);
            // Clearing the known materials makes the player look like a fresh character to the
            // IsKnown check; the saved set is put back once the unlock sequence is done.
            p.m_knownMaterial.Clear();
            if (piece.m_craftingStation != null)
            {
                // Marking the station as known leaves the materials as the only thing that can
                // keep the piece locked.
                p.m_knownStations[piece.m_craftingStation.m_name] = 1;
            }
            Check(!p.HaveRequirements(piece, Player.RequirementMode.IsKnown),
                "POND locked for a fresh character");
            // Materials are learned one at a time, and the lock is checked before each one after
            // the first. With three resources the checks run at k = 1 and k = 2, and the final
            // unlock is checked after the loop.
            for (var k = 0; k < piece.m_resources.Length; k++)
            {
                if (k > 0)
                {
                    Check(!p.HaveRequirements(piece, Player.RequirementMode.IsKnown),
                        "POND still locked with " + k + " of " + piece.m_resources.Length + " materials");
                }
                p.AddKnownItem(piece.m_resources[k].m_resItem.m_itemData);
            }
            Check(p.HaveRequirements(piece, Player.RequirementMode.IsKnown),
                "POND unlocked with all materials picked up");
            foreach (var m in savedMats) { p.m_knownMaterial.Add(m); }

            var hammerPf = ObjectDB.instance.GetItemPrefab("Hammer");
            p.GetInventory().AddItem(hammerPf, 1);
            var hammer = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab == hammerPf);
            // With no placement cost the click builds without taking materials from the inventory.
            p.SetNoPlacementCost(true);
            p.UpdateKnownRecipesList();

            var ctrl = p.GetComponent<PlayerController>();

            p.EquipItem(hammer);
            yield return new WaitForSeconds(0.5f);
            // The controller is turned off and all controls zeroed so real keyboard or mouse input
            // cannot move the player or interfere with the simulated click.
            if (ctrl != null) { ctrl.enabled = false; }
            p.SetControls(Vector3.zero, false, false, false, false, false, false,
                false, false, false, false, false);

            Vector3 at = BuildSpot(c, 2f, c + Vector3.right * 100f, 8f);
            Stand(p, at + new Vector3(0f, 0f, -5f));
            bool ok = p.SetSelectedPiece(piece);
            yield return new WaitForSeconds(0.4f);
            // Three rotation steps of 22.5 degrees give the 67.5 degrees checked on the placed
            // piece and on its ZDO.
            p.m_placeRotation = 3; // 22.5 degrees a step, three steps
            yield return StartCoroutine(HAim(p, at));
            yield return new WaitForSeconds(0.3f);
            Check(ok && p.m_placementGhost != null && p.m_placementStatus.ToString() == "Valid",
                "POND ghost shown, status " + p.m_placementStatus);

            // Blockers are logged before the click so a failed build can be traced to whatever was
            // holding input.
            Note("POND input blockers before the click: " + InputBlockers(p));
            // An open inventory is hidden, and two frames pass before the click so the closed
            // state is in effect.
            if (InventoryGui.IsVisible() && InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
                yield return null;
                yield return null;
            }
            if (p.InCutscene())
            {
                yield return StartCoroutine(EndCutsceneWait(p));
                Note("POND cutscene before the click: " + _cutsceneResult);
                Note("POND input blockers now: " + InputBlockers(p));
            }
            // Full stamina and a tool-use time far in the past clear both stamina and cooldown as
            // reasons to refuse the placement.
            p.m_stamina = p.GetMaxStamina();
            p.m_lastToolUseTime = -999f;
            // Setting the press time to now stands in for pressing the place button; the player's
            // update consumes it during the wait that follows.
            p.m_placePressedTime = Time.time;
            yield return new WaitForSeconds(1.2f);

            // The built pond is found as the first FishPond in the scene whose network view is
            // valid.
            var pond = UnityEngine.Object.FindObjectsByType<FishPond>(FindObjectsSortMode.None)
                .FirstOrDefault(z => z.m_nview.IsValid());
            Check(pond != null, "POND the click builds it");
            if (pond == null)
            {
                PlaceDiag(p, at);
                // Diagnostics for a click that built nothing: whether the press time was reset
                // below zero, whether the tool-use time moved off -999, the placement status,
                // input state, stamina, selected piece and the last message.
                Note("click: read " + (p.m_placePressedTime < 0f) + ", tool used " + (p.m_lastToolUseTime > -998f)
                     + ", status " + p.m_placementStatus + ", takes input " + p.TakeInput()
                     + " (blockers: " + InputBlockers(p) + "), "
                     + ("stamina " + p.m_stamina.ToString("0") + "/" + p.GetMaxStamina().ToString("0")
                        + ", selected " + p.m_buildPieces?.GetSelectedPiece()?.name
                        + ", message '" + RMessage() + "'"));
                yield break;
            }
            // the placed piece takes the turn, and the turn is stored
            Check(Mathf.Abs(Mathf.DeltaAngle(pond.transform.eulerAngles.y, 67.5f)) < 1f,
                "POND turned 3 steps with the wheel: " + pond.transform.eulerAngles.y.ToString("0.0"));
            // The rotation is also read back from the ZDO, so the turn is checked as stored state
            // and not only as the local transform.
            Check(Mathf.Abs(Mathf.DeltaAngle(pond.m_nview.GetZDO().GetRotation().eulerAngles.y, 67.5f)) < 1f,
                "POND turn stored in the ZDO");
            // Counts the snap points under the pond, inactive ones included, and expects exactly
            // ten.
            var snapCount = pond.GetComponentsInChildren<Transform>(true)
                .Count(z => z.CompareTag("snappoint"));
            Check(snapCount == 10, "POND 10 snap points");

            // feed it, drop fish in and watch breeding over networked day transitions
            p.UnequipItem(hammer);
            if (ctrl != null) { ctrl.enabled = true; }
            var pc0 = pond.transform.position;
            Stand(p, pc0 + new Vector3(0f, 0f, -2.6f));
            // Existing perch and both bait kinds are removed first so the counts below start from
            // known amounts.
            foreach (var item in p.GetInventory().GetAllItems().Where(i =>
                         i.m_dropPrefab != null && (i.m_dropPrefab.name == "Fish1"
                         || i.m_dropPrefab.name == "FishingBait" || i.m_dropPrefab.name == "fg_bait_meadows")).ToList())
            {
                p.GetInventory().RemoveItem(item);
            }
            // Two single perch of quality 1 and 2. Their sizes are expected to survive in the pond
            // next to the size-1 young one.
            p.GetInventory().AddItem("Fish1", 1, 1, 0, 0L, "", false, false);
            p.GetInventory().AddItem("Fish1", 1, 2, 0, 0L, "", false, false);
            p.GetInventory().AddItem("FishingBait", 6, 1, 0, 0L, "", false, false);
            p.GetInventory().AddItem("fg_bait_meadows", 3, 1, 0, 0L, "", false, false);
            foreach (var fish in p.GetInventory().GetAllItems().Where(i =>
                         i.m_dropPrefab != null && i.m_dropPrefab.name == "Fish1").ToList())
            {
                // Each perch is fed in separately; the later check also needs the last reply to be
                // Added.
                Check(pond.UseItem(p, fish), "POND a perch goes in");
            }
            yield return new WaitForSeconds(0.8f);
            Check(pond.State.CountOf("Fish1") == 2 && FishPond.LastReply == FishPond.Reply.Added,
                "POND two perch in it (" + pond.State.Serialize() + ")");
            Check(!p.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null
                && i.m_dropPrefab.name == "Fish1"), "POND the perch left the inventory");
            var bait = p.GetInventory().GetAllItems().First(i =>
                i.m_dropPrefab.name == "FishingBait");
            pond.UseItem(p, bait);
            var meadow = p.GetInventory().GetAllItems().First(i =>
                i.m_dropPrefab.name == "fg_bait_meadows");
            pond.UseItem(p, meadow);
            yield return new WaitForSeconds(0.8f);
            // Plain bait counts one food each and prime bait counts PondPrimeFood each. With a
            // value of 2 the expected food is 6 + 3 × 2 = 12.
            Check(Mathf.Approximately(pond.State.Food, 6f + 3f * FishingCfg.PondPrimeFood.Value),
                "POND fed: 6 bait and 3 prime bait = " + pond.State.Food + " food");
            var wood = p.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "", false, false);
            pond.UseItem(p, wood);
            // Wood is not accepted, so at least the one piece just added must still be in the
            // inventory.
            Check(p.GetInventory().CountItems("$item_wood") >= 1, "POND wood is refused and stays");

            double now = ZNet.instance.GetTimeSeconds();
            // The clock moves 1800 seconds per configured breed day plus 40 seconds of margin, so
            // exactly one breeding step is expected: two perch become three.
            ZNet.instance.SetNetTime(now + 1800f * FishingCfg.PondBreedDays.Value + 40.0);
            yield return new WaitForSeconds(2.5f);
            var s = pond.State;
            Check(s.CountOf("Fish1") == 3, "POND a day later a young perch (" + s.Serialize() + ")");
            Check(s.Kind("Fish1").Sizes.Contains(1) && s.Kind("Fish1").Sizes.Max() >= 2,
                "POND sizes kept and the young one is size 1");
            yield return new WaitForSeconds(0.5f);
            var look = pond.GetComponent<PondFishLook>();
            // The drawn fish come from PondFishLook and must match the three stored perch.
            Check(look != null && look.Shown == 3, "POND three drawn perch swim in it (" + look?.Shown + ")");
            yield return StartCoroutine(MainShot("farm_pond", Look(pc0 + Vector3.up * 0.3f, 160f, 3.6f, 2.4f), 45f, false));
            yield return StartCoroutine(MainShot("farm_pond_top", Look(pc0, 180f, 0.6f, 3.4f), 50f, false));
            yield return StartCoroutine(MainShot("farm_pond_low", Look(pc0 + Vector3.up * 0.3f, 120f, 2.2f, 0.7f), 45f, false));
            // The dusk shot uses debug time 0.78, and the time is set back to 0.5 afterwards so
            // the later shots are lit the same as the earlier ones.
            EnvMan.instance.m_debugTime = 0.78f;
            yield return StartCoroutine(MainShot("farm_pond_dusk", Look(pc0 + Vector3.up * 0.3f, 200f, 3.6f, 2.2f), 45f, false));
            EnvMan.instance.m_debugTime = 0.5f;

            // the hover text, in English and in German
            Stand(p, pc0 + new Vector3(0f, 0f, -2.6f));
            yield return StartCoroutine(HudShot("farm_hover", p, pc0 + Vector3.up * 0.34f, 1.2f));
            string hover = Plain(pond.GetHoverText());
            // The hover text is checked in plain form for the title, "3 of 12", the food line and
            // the breeding timer.
            Check(hover.Contains("Fish Pond") && hover.Contains("3 of 12") && hover.Contains("Food")
                  && hover.Contains("young in"), "POND hover: " + hover);
            Localization.instance.SetLanguage("German");
            yield return StartCoroutine(HudShot("farm_hover_de", p, pc0 + Vector3.up * 0.34f, 1.2f));
            string hoverDe = Plain(pond.GetHoverText());
            // English is restored before the Check so that everything after it reads English text.
            Localization.instance.SetLanguage("English");
            Check(hoverDe.Contains("Fischteich") && hoverDe.Contains("3 von 12") && hoverDe.Contains("Futter"),
                "POND German hover: " + hoverDe);

            // a pond another peer owns is not run here; once owned again it
            // catches up on the time that passed
            HoldForeign(pond.m_nview.GetZDO());
            // 36000 seconds is twenty of the 1800-second steps used above. The total must stay at
            // 3 while another peer holds the ZDO.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 36000.0);
            yield return new WaitForSeconds(3f);
            Check(pond.State.Total == 3, "POND a foreign owner's pond is not run here (" + pond.State.Total + ")");
            ReleaseForeign();
            // Claiming ownership lets this peer run the pond again, and it must then apply the
            // whole gap at once.
            pond.m_nview.ClaimOwnership();
            yield return new WaitForSeconds(3f);
            var caught = pond.State;
            // Catching up stops either at capacity or when the food runs below one, so either
            // condition counts as a pass.
            Check(caught.Total == FishingCfg.PondCapacity.Value || caught.Food < 1f,
                "POND caught up: " + caught.Total + " fish, food " + caught.Food.ToString("0.#")
                + " (" + caught.Serialize() + ")");
            Check(caught.Total <= FishingCfg.PondCapacity.Value, "POND never above the cap");
            // At most eight fish are drawn, whatever the stored total.
            Check(pond.GetComponent<PondFishLook>().Shown == Mathf.Min(PondFishLook.MaxShown, caught.Total),
                "POND drawn fish capped at " + PondFishLook.MaxShown);
            // No Fish objects may be within 4 m, because the pond keeps its fish as stored state
            // only.
            Check(UnityEngine.Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)
                      .Count(f => Vector3.Distance(f.transform.position, pc0) < 4f) == 0,
                "POND no real fish objects: nothing can swim away");
            yield return StartCoroutine(MainShot("farm_pond_full", Look(pc0 + Vector3.up * 0.3f, 160f, 3.2f, 2.6f), 45f, false));

            // [E] takes one fish out as a full fish with its own size, a breeding
            // pair is never thinned below two, Shift+[E] takes one of a pair too
            int before = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Fish1")
                .Sum(i => i.m_stack);
            int inPond = pond.State.Total;
            Check(pond.Interact(p, false, false), "POND E is taken");
            yield return new WaitForSeconds(0.8f);
            int after = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Fish1")
                .Sum(i => i.m_stack);
            Check(after == before + 1 && pond.State.Total == inPond - 1
                  && FishPond.LastReply == FishPond.Reply.Took,
                "POND E took a perch of size " + p.GetInventory().GetAllItems()
                    .Where(i => i.m_dropPrefab.name == "Fish1")
                    .OrderByDescending(i => i.m_quality).FirstOrDefault()?.m_quality
                + " (" + pond.State.Total + " left)");
            // Repeated E presses until two fish remain, bounded to 40 tries. The next press must
            // then take nothing and reply Nothing.
            for (int safety = 0; safety < 40 && pond.State.Total > 2; safety++)
            {
                pond.Interact(p, false, false);
                yield return new WaitForSeconds(0.25f);
            }
            pond.Interact(p, false, false);
            yield return new WaitForSeconds(0.6f);
            Check(pond.State.Total == 2 && FishPond.LastReply == FishPond.Reply.Nothing,
                "POND the breeding pair stays with E (" + pond.State.Total + ")");
            // Shift+E ignores the pair rule and takes one of the last two.
            pond.Interact(p, false, true);
            yield return new WaitForSeconds(0.6f);
            Check(pond.State.Total == 1 && FishPond.LastReply == FishPond.Reply.Took,
                "POND Shift+E takes one of the pair too");
            // Two perch go back in, bringing the pond from one fish to three for the net test.
            pond.UseItem(p, p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Fish1"));
            pond.UseItem(p, p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Fish1"));
            yield return new WaitForSeconds(0.6f);

            // the dip net: a fish close enough is taken out of the pond like [E],
            // and the swing raises the fishing skill
            var netItem = p.GetInventory().AddItem("fg_net", 1, 1, 0, 0L, "", false, false);
            p.EquipItem(netItem);
            yield return new WaitForSeconds(0.6f);
            // The player stands 2.2 m south of the pond centre facing +Z, which puts the pond in
            // front of the swing.
            Stand(p, pc0 - pond.transform.forward * 0f + new Vector3(0f, 0f, -2.2f));
            p.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            float skill = p.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator;
            int there = pond.State.Total;
            // The swing is called directly instead of through an attack input, and
            // NetCatch.LastPond shows which pond it reached.
            FeelGood.Fishing.Net.NetCatch.Swing(p, netItem);
            yield return new WaitForSeconds(0.8f);
            Check(FeelGood.Fishing.Net.NetCatch.LastPond == pond
                  && pond.State.Total == there - 1 && FishPond.LastReply == FishPond.Reply.TookByNet,
                "POND the dip net takes a fish from it (" + pond.State.Total + " left)");
            // A raised accumulator or an already non-zero level both count as the net training the
            // fishing skill.
            Check(p.GetSkills().GetSkill(Skills.SkillType.Fishing).m_accumulator > skill ||
                  p.GetSkills().GetSkillLevel(Skills.SkillType.Fishing) > 0f,
                "POND the net raises the fishing skill");
            p.UnequipItem(netItem);

            // the pond is full: the fish stays in the inventory
            var full = pond.State;
            // The state is filled with size-1 Fish2 up to capacity and written to the "fg_pond"
            // ZDO key that the pond reads its state from.
            while (full.Total < FishingCfg.PondCapacity.Value) { full.Add("Fish2", 1, FishPond.Settings()); }
            pond.m_nview.GetZDO().Set("fg_pond", full.Serialize());
            var extra = p.GetInventory().AddItem("Fish1", 1, 1, 0, 0L, "", false, false);
            int stackBefore = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Fish1")
                .Sum(i => i.m_stack);
            // With the pond full, the perch must stay in the inventory and the total must stay at
            // capacity.
            pond.UseItem(p, extra);
            yield return new WaitForSeconds(0.6f);
            Check(p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Fish1")
                      .Sum(i => i.m_stack) == stackBefore && pond.State.Total == FishingCfg.PondCapacity.Value,
                "POND full: the fish stays in the inventory");

            // population control off: time passes and nothing is drawn off
            FishingCfg.Pond.Value = false;
            var off = pond.State;
            // 5400 seconds is three 1800-second steps. With the option off, the total must not
            // change.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 5400.0);
            yield return new WaitForSeconds(2.5f);
            Check(pond.State.Total == off.Total, "POND switched off: the fish stay as they are");
            FishingCfg.Pond.Value = true;

            // damage: the ZDO says broken, everybody sees it, then repair
            var wear = pond.GetComponent<WearNTear>();
            // Health is written to the ZDO at 20 % and broadcast to every peer, so each one
            // switches to the broken model.
            wear.m_nview.GetZDO().Set(ZDOVars.s_health, wear.m_health * 0.2f);
            wear.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", wear.m_health * 0.2f);
            yield return new WaitForSeconds(1.5f);
            Check(wear.m_broken.activeSelf, "POND damaged: the broken state shows");
            yield return StartCoroutine(MainShot("farm_pond_broken", Look(pc0 + Vector3.up * 0.3f, 160f, 3.6f, 2.4f), 45f, false));
            Check(wear.Repair(), "POND repair accepted");
            yield return new WaitForSeconds(1f);
            Check(wear.m_new.activeSelf, "POND repaired: the whole state shows");

            // the removal: every cost item, every fish and the food come back
            Stand(p, pc0 + new Vector3(0f, 0f, -12f));
            // Drops that already exist are recorded so that only what the removal spawns is
            // counted.
            var dropsBefore = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToList();
            var atRemove = pond.State;
            var cost = pond.GetComponent<Piece>().m_resources.ToDictionary(
                r => r.m_resItem.m_itemData.m_shared.m_name, r => r.m_amount);
            pond.GetComponent<Piece>().m_creator = p.GetPlayerID();
            int fishExpected = atRemove.Total;
            // The small margin stops a float such as 2.9995 from flooring to 2; 3.5 food still
            // gives 3 bait.
            int baitExpected = Mathf.FloorToInt(atRemove.Food + 0.001f);
            wear.Remove();
            yield return new WaitForSeconds(2f);
            var returns = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(z => !dropsBefore.Contains(z)).ToList();
            // Drops are grouped by shared name and their stacks summed, so two drops of 5 wood
            // count as 10.
            var byName = returns.GroupBy(d => d.m_itemData.m_shared.m_name)
                .ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
            // Every cost entry must come back in exactly its amount.
            Check(cost.All(r => byName.TryGetValue(r.Key, out int v) && v == r.Value),
                "POND removal returns " + string.Join(", ", byName.Select(g => g.Key + " " + g.Value)));
            // Returned fish are counted as drops carrying a Fish component and must match the
            // total stored before removal.
            int fishBack = returns.Count(d => d.GetComponent<Fish>() != null);
            Check(fishBack == fishExpected, "POND every fish comes out (" + fishBack + " of " + fishExpected + ")");
            // && binds tighter than ||: either no bait came back and none was expected, or the
            // returned bait matches the floored food exactly.
            Check(!byName.ContainsKey("$item_fishingbait") && baitExpected == 0
                  || byName.TryGetValue("$item_fishingbait", out int baitBack) && baitBack == baitExpected,
                "POND the food comes back as bait (" + baitExpected + ")");
            // The returned drops are destroyed through ZNetScene so that later tests do not find
            // them.
            foreach (var d in returns)
            {
                if (d != null) { ZNetScene.instance.Destroy(d.gameObject); }
            }
            p.SetNoPlacementCost(false);
        }
    }
}
