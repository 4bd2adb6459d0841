/*
 * A coroutine fires one attack and checks that the wooden arrow count drops by exactly one, noting
 * the result otherwise; each wait is capped by real time so a stuck player cannot hang it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator Shoot(Player p, HashSet<Projectile> seen = null)
        {
            var inv = p.GetInventory();
            p.m_stamina = p.m_maxStamina;
            var t0 = Time.realtimeSinceStartup;
            while ((p.InAttack() || p.InMinorAction()) &&
                   Time.realtimeSinceStartup - t0 < 4f) yield return null;

            var arrows = inv.CountItems("$item_arrow_wood");
            var started = p.StartAttack(null, false);
            t0 = Time.realtimeSinceStartup;

            // Skipped entirely when the attack did not start; t0 is shared, so the later 6 s cap
            // counts from the shot, not from this loop's end.
            while (started && inv.CountItems("$item_arrow_wood") == arrows &&
                   Time.realtimeSinceStartup - t0 < 5f) yield return null;

            while (p.InAttack() &&
                   Time.realtimeSinceStartup - t0 < 6f) yield return null;

            yield return new WaitForSecondsRealtime(0.3f);
            if (!started || inv.CountItems("$item_arrow_wood") != arrows - 1)
                Note($"shot: started {started}, arrows {arrows} -> {inv.CountItems("$item_arrow_wood")}");
        }
    }
}
