/*
 * Checks prime bait in three stages. First, for each PrimeBait in FishTables.Baits, it compares
 * the bait's shared item data with the vanilla bait it names and looks up its crafting recipe.
 * Then, after FarmUnlock, it compares BaitPatches.TakeChance for every fish prefab and bait
 * against BaitRules.BiteChance of the vanilla chance, and checks the Baits switch. Last it spawns
 * a fish beside a rod float and uses BaitPatches.ForceRoll and its counters to check the come
 * chance, the size step, the once-only rule and the extra find. At the end it resets ForceRoll to
 * -1 and removes the floats and fish.
 */
using System.Collections;
using System.Linq;
using FeelGood.Fishing;
using FeelGood.Fishing.Bait;
using UnityEngine;

namespace FeelGood.Dev
{
  /// <summary>
  /// Prime bait: made from the vanilla bait it imitates, every fish takes it where it takes that, and lands bigger.
  /// </summary>
  public partial class SelfTest
  {
    private IEnumerator FarmBaits(Player p, Vector3 c)
    {
      ObjectDB odb = ObjectDB.instance;
      foreach (PrimeBait pb in FishTables.Baits)
      {
        GameObject primePrefab = odb.GetItemPrefab(pb.Prefab);
        // A missing prefab makes the whole ?. chain null, so the check below fails instead of
        // throwing.
        ItemDrop.ItemData.SharedData real = odb.GetItemPrefab(pb.Vanilla)?.GetComponent<ItemDrop>().m_itemData.m_shared;
        ItemDrop.ItemData.SharedData copy = primePrefab?.GetComponent<ItemDrop>().m_itemData.m_shared;
        // Ammo type, stack size, weight and teleport flag must match the vanilla bait so the rod
        // and inventory treat both alike; an icon must also be set.
        Check(copy != null && real != null && copy.m_ammoType == real.m_ammoType && copy.m_maxStackSize == real.m_maxStackSize && Mathf.Approximately(copy.m_weight, real.m_weight) && copy.m_teleportable == real.m_teleportable && copy.m_icons != null && copy.m_icons.Length > 0 && copy.m_icons[0] != null, $"BAIT {pb.Prefab}: '{Localization.instance.Localize(copy?.m_name)}' ammo {copy?.m_ammoType}, stack {copy?.m_maxStackSize}, " + $"weight {copy?.m_weight} like {pb.Vanilla}, icon");
        // A recipe at the food preparation table: twenty vanilla baits make twenty prime ones.
        Recipe made = odb.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.name == pb.Prefab);
        Check(made != null && made.m_enabled && made.m_craftingStation != null && made.m_craftingStation.name == "piece_preptable" && made.m_amount == 20 && made.m_resources.Any(q => q.m_resItem.name == pb.Vanilla && q.m_amount == 20), $"BAIT {pb.Prefab} recipe: {made?.m_amount} from {(made != null ? string.Join(", ", made.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount)) : "-")} " + $"at {made?.m_craftingStation?.name} {made?.m_minStationLevel}");
      }

      yield return StartCoroutine(FarmUnlock(p, "fg_bait_forest", "BAIT"));
      int right = 0, wrong = 0;
      // Fish prefabs that are not found are skipped, not counted as wrong.
      foreach (string pref in new[] { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" })
      {
        Fish f = ZNetScene.instance.GetPrefab(pref)?.GetComponent<Fish>();
        if (f == null) continue;
        foreach (PrimeBait pb in FishTables.Baits)
        {
          // The vanilla chance for this fish, or 0 when the fish does not list that bait; in that
          // case want is 0 and prime bait must not be taken either.
          float v = f.m_baits.Where(x => x.m_bait != null && x.m_bait.name == pb.Vanilla).Select(x => x.m_chance).DefaultIfEmpty(0f).First();
          float prime = BaitPatches.TakeChance(f, pb.Prefab);
          float want = v > 0f ? BaitRules.BiteChance(v, FishingCfg.BaitBiteFactor.Value) : 0f;
          if (Mathf.Abs(prime - want) < 0.0001f) right++;
          else { wrong++; Note($"bait {pb.Prefab} on {pref}: {prime} want {want}"); }
        }
      }
      Check(wrong == 0 && right > 0, $"BAIT every fish takes prime bait where it takes the vanilla one ({right} pairs right, {wrong} wrong)");
      // With baits switched off, meadows prime bait on Fish1 must give the chance of Fish1's first
      // bait entry; the switch is turned back on right after.
      FishingCfg.Baits.Value = false;
      Fish fish1 = ZNetScene.instance.GetPrefab("Fish1").GetComponent<Fish>();
      Check(Mathf.Approximately(BaitPatches.TakeChance(fish1, "fg_bait_meadows"), fish1.m_baits[0].m_chance), "BAIT switched off: prime bait works as the vanilla bait");
      FishingCfg.Baits.Value = true;

      // In the water: prime bait in the rod, a fish next to it. The size comes from the bait, and only the bait.
      ItemDrop.ItemData primeBait = p.GetInventory().AddItem("fg_bait_meadows", 20, 1, 0, 0L, "", false, false);
      ItemDrop.ItemData vanillaBait = p.GetInventory().AddItem("FishingBait", 20, 1, 0, 0L, "", false, false);
      Vector3 air = c + new Vector3(20, 30, 20);
      FishingFloat Rod(ItemDrop.ItemData with)
      {
        // The float is created at air, and its network data gets the owner ID of p and the bait
        // prefab name from the given item.
        var go = Object.Instantiate(ZNetScene.instance.GetPrefab("FishingRodFloat"), air, Quaternion.identity);
        var f = go.GetComponent<FishingFloat>();
        f.m_nview.GetZDO().Set(ZDOVars.s_rodOwner, p.GetZDOID().UserID);
        f.m_nview.GetZDO().Set(ZDOVars.s_bait, with.m_dropPrefab.name);
        go.GetComponent<Rigidbody>().isKinematic = true;     // hold it in the air
        // Disabling the FishingFloat component stops its per-frame logic, so together with the
        // kinematic body the float stays where it was placed.
        f.enabled = false;
        return f;
      }
      FishingFloat bobber = Rod(primeBait);
      Fish fish = SpawnFish("Fish1", air + Vector3.right * 2f, 1, true);
      yield return new WaitForSeconds(0.8f);
      Check(bobber != null && bobber.GetBait() == "fg_bait_meadows", "BAIT test float with prime bait is there");

      // Where fish come: more of them arrive for prime bait. Roll only, no fish has to come.
      int primeCame = 0, vanillaCame = 0, sample = 4000;
      // A pure roll count with no fish involved: for example, if vanilla came 1000 of 4000 times,
      // prime must come more than 1600 times to pass.
      for (int i = 0; i < sample; i++)
      {
        if (UnityEngine.Random.value < BaitRules.ComeChance(fish.m_baseHookChance, FishingCfg.BaitComeFactor.Value)) primeCame++;
        if (UnityEngine.Random.value < fish.m_baseHookChance) vanillaCame++;
      }
      Check(primeCame > vanillaCame * 1.6f, $"BAIT more fish come to prime bait: {primeCame} of {sample} against {vanillaCame} (factor {FishingCfg.BaitComeFactor.Value})");

      // Next size up, and only once per fish.
      BaitPatches.ForceRoll = 0f;
      int before = BaitPatches.Bigger;
      fish.OnHooked(bobber);
      ItemDrop fishDrop = fish.GetComponent<ItemDrop>();
      // A copy reset to quality 1 and reloaded from the fish's ZDO must come back as 2, which
      // shows the bigger size was stored there and not only on the live item.
      ItemDrop.ItemData saved = fishDrop.m_itemData.Clone();
      saved.m_quality = 1;
      ItemDrop.LoadFromZDO(saved, fish.m_nview.GetZDO(), -1);
      Check(fishDrop.m_itemData.m_quality == 2 && saved.m_quality == 2 && BaitPatches.Bigger == before + 1, $"BAIT hooked on prime bait: one size bigger ({fishDrop.m_itemData.m_quality}, saved {saved.m_quality}, counted {BaitPatches.Bigger - before})");
      // Hooking again, even after an unhook, must not raise quality past 2.
      fish.OnHooked(null); fish.OnHooked(bobber);
      Check(fishDrop.m_itemData.m_quality == 2, "BAIT only once per fish");

      // Caught on prime bait: the fish, and one extra find.
      bobber.SetCatch(fish);
      int extra0 = BaitPatches.ExtraRolls;
      // Total stack count before the catch; afterwards it must rise by at least 2, the fish plus
      // one extra find.
      int found0 = p.GetInventory().GetAllItems().Sum(i => i.m_stack);
      FishingFloat.Catch(fish, p);
      yield return new WaitForSeconds(0.3f);
      int found1 = p.GetInventory().GetAllItems().Sum(i => i.m_stack);
      Check(BaitPatches.ExtraRolls == extra0 + 1 && found1 >= found0 + 2, $"BAIT caught on prime bait: fish and an extra find ({found1 - found0} items more)");

      // Vanilla bait next to it leaves it as it was.
      BaitPatches.ForceRoll = -1f;
      Fish fish2 = SpawnFish("Fish1", air + Vector3.left * 2f, 1, true);
      FishingFloat bobber2 = Rod(vanillaBait);
      BaitPatches.ForceRoll = 0f;
      fish2.OnHooked(bobber2);
      Check(fish2.GetComponent<ItemDrop>().m_itemData.m_quality == 1, "BAIT vanilla bait leaves the size");

      // Cleanup: ForceRoll is reset, the second fish unhooked, the spawned fish cleared and both
      // floats destroyed if they exist.
      BaitPatches.ForceRoll = -1f;
      fish2.OnHooked(null);
      ClearFish();
      if (bobber != null) ZNetScene.instance.Destroy(bobber.gameObject);
      if (bobber2 != null) ZNetScene.instance.Destroy(bobber2.gameObject);
    }
  }
}
