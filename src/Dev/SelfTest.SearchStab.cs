/*
 * Runs an in-game check of the crafting menu's search field and provides helpers and logging hooks
 * for a building-stability test. Search is a coroutine that drives InventoryGui step by step.
 * After each change it waits two frames, then reads the recipe list and records results through
 * Check and Note. StabPlace, StabSitOn, StabTop and StackContact place pieces, stack them, and
 * describe how they rest on each other. DiagProjectile and DiagDamage take Harmony-style
 * __instance parameters. They log projectiles without an owner near s_bsCentre and every damage
 * step a piece takes, and the damage steps from hits are summed into the shared s_bsHits.
 */
using FeelGood.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Each phase follows the same pattern: change the field text, the tab, the language or the
        /// input mode, yield two frames, then compare gui.m_availableRecipes against the baseline
        /// count taken while the term is empty.
        /// </summary>
        private IEnumerator Search()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            // Placement cost is switched off for the run and switched back on at the end of the
            // full run.
            player.m_noPlacementCost = true;
            gui.Show(null);
            // Two frames let the menu build its recipe list and the search field before anything
            // is read.
            yield return null;
            yield return null;
            Check(CraftSearch.Field != null, "SEARCH field exists");
            if (CraftSearch.Field == null)
                yield break;
            // The unfiltered recipe count; the empty-term, reopened and gamepad phases all expect
            // the list to return to exactly this number.
            int all = gui.m_availableRecipes.Count;
            Check(all > 20, "SEARCH craft tab lists " + all + " recipes");
            Check(CraftSearch.Field.gameObject.activeInHierarchy, "SEARCH field visible");
            yield return StartCoroutine(HudShot("search_empty", player, player.transform.position + player.transform.forward * 5f, 0.5f));

            // The current language is saved so the German check can restore it, and the English
            // hint is then expected back.
            string lang0 = Localization.instance.GetSelectedLanguage();
            Localization.instance.SetLanguage("German");
            yield return null;
            yield return null;
            TMP_Text ph = CraftSearch.Field.placeholder as TMP_Text;
            string hint = ph != null ? ph.text : "?";
            Check(hint == "Suchen…", "SEARCH German hint '" + hint + "'");
            yield return StartCoroutine(HudShot("search_de", player, player.transform.position + player.transform.forward * 5f, 0.5f));
            Localization.instance.SetLanguage(lang0);
            yield return null; yield return null;
            TMP_Text ph2 = CraftSearch.Field.placeholder as TMP_Text;
            Check(ph2 != null && ph2.text == "Search…", "SEARCH English hint again");

            CraftSearch.Field.text = "axe";
            yield return null;
            yield return null;
            // Filtering is judged on localized display names, so the term must match what the
            // player reads, not the internal token.
            List<string> names = gui.m_availableRecipes.Select(r => Localization.instance.Localize(r.Recipe.m_item.m_itemData.m_shared.m_name)).ToList();
            Note("axe -> " + string.Join(", ", names));
            // The filter must keep at least one recipe, drop at least one, and leave only names
            // whose lowercase form contains "axe".
            Check(names.Count > 0 && names.Count < all && names.All(n => n.ToLowerInvariant().Contains("axe")),
                "SEARCH 'axe' filters to " + names.Count);
            // Counts the UI rows under the list root; the count must equal the filtered count, so
            // rows for hidden recipes must be removed and not just left behind.
            int elements = gui.m_recipeListRoot.Cast<Transform>().Count(t => t.name.Contains("RecipeElement"));
            Check(elements == names.Count, "SEARCH list elements " + elements + " = recipes " + names.Count);
            // The selection counts as shown only if some listed entry has both the same Recipe and
            // the same ItemData.
            Check(gui.m_availableRecipes.Any(r => r.Recipe == gui.m_selectedRecipe.Recipe && r.ItemData == gui.m_selectedRecipe.ItemData),
                "SEARCH selection is one of the shown recipes");
            RectTransform first = (RectTransform)gui.m_availableRecipes[0].InterfaceElement.transform;
            // An anchored y within 0.1 of zero means the filtered list starts at the top instead
            // of keeping the scroll offset of the full list.
            Check(Mathf.Abs(first.anchoredPosition.y) < 0.1f, "SEARCH first entry at the top of the list");
            yield return StartCoroutine(HudShot("search_axe", player, player.transform.position + player.transform.forward * 5f, 0.5f));

            // An uppercase term must give the same count as "axe", so matching has to ignore case.
            CraftSearch.Field.text = "AXE";
            yield return null;
            yield return null;
            Check(gui.m_availableRecipes.Count == names.Count, "SEARCH ignores case");

            CraftSearch.Field.text = "zzzzq";
            yield return null;
            yield return null;
            Check(gui.m_availableRecipes.Count == 0, "SEARCH no match -> empty list, no error");
            // With nothing listed, the selected recipe's Recipe must be null rather than a
            // leftover entry.
            Check(gui.m_selectedRecipe.Recipe == null, "SEARCH no match -> no selection");

            CraftSearch.Field.text = "";
            yield return null;
            yield return null;
            Check(gui.m_availableRecipes.Count == all, "SEARCH empty term shows all again (" + gui.m_availableRecipes.Count + ")");

            gui.OnTabUpgradePressed();
            yield return null;
            yield return null;
            // The term is typed after the switch to the upgrade tab, so filtering must also apply
            // to upgrade lists.
            CraftSearch.Field.text = "sword";
            yield return null;
            yield return null;
            Check(gui.m_availableRecipes.All(r => Localization.instance.Localize(r.Recipe.m_item.m_itemData.m_shared.m_name).ToLowerInvariant().Contains("sword")),
                "SEARCH upgrade tab filters");
            gui.OnTabCraftPressed();
            yield return null;
            yield return null;
            // Back on the craft tab the list must be non-empty and still filtered by "sword", so
            // the term has to survive the tab change.
            Check(gui.m_availableRecipes.Count > 0 &&
                gui.m_availableRecipes.All(r => Localization.instance.Localize(r.Recipe.m_item.m_itemData.m_shared.m_name).ToLowerInvariant().Contains("sword")),
                "SEARCH term kept over a tab change");

            // Focus is set both on the input field and in the EventSystem, the way a mouse click
            // on the field would set it.
            CraftSearch.Field.ActivateInputField();
            EventSystem.current.SetSelectedGameObject(CraftSearch.Field.gameObject);
            yield return null;
            yield return null;
            Check(CraftSearch.Field.isFocused, "SEARCH field takes focus");
            Check(CraftSearch.Holding, "SEARCH key guard active while focused");
            Check(InventoryGui.IsVisible(), "SEARCH inventory stays open while typing");

            CraftSearch.Release();
            yield return null;
            yield return null;
            Check(!CraftSearch.Field.isFocused, "SEARCH release gives the keyboard back");
            // Clearing the crafting station may either reset the term or keep it; both results
            // pass.
            player.SetCraftingStation(null);
            yield return null;
            Check(string.IsNullOrEmpty(CraftSearch.Field.text) || CraftSearch.Field.text == "sword",
                "SEARCH station change handled (text '" + CraftSearch.Field.text + "', no station)");
            // SetTextWithoutNotify fires no change event, so the later check shows that hiding the
            // menu clears the field by itself.
            CraftSearch.Field.SetTextWithoutNotify("axe");
            gui.Hide();
            yield return null;
            Check(string.IsNullOrEmpty(CraftSearch.Field.text), "SEARCH closing the menu clears the field");
            gui.Show(null);
            yield return null;
            yield return null;
            Check(gui.m_availableRecipes.Count == all, "SEARCH reopened menu shows all");

            CraftSearch.Field.text = "axe";
            yield return null;
            yield return null;
            // ForcePad puts the UI into gamepad mode: the field must turn non-interactable, its
            // first child must be hidden, and the typed "axe" must be dropped so the full list
            // returns.
            TransmorphPanel.ForcePad = true;
            yield return null;
            yield return null;
            Check(!CraftSearch.Field.interactable && CraftSearch.Field.transform.childCount > 0 &&
                !CraftSearch.Field.transform.GetChild(0).gameObject.activeSelf, "SEARCH gamepad: bar off and not selectable");
            Check(string.IsNullOrEmpty(CraftSearch.Field.text) && gui.m_availableRecipes.Count == all,
                "SEARCH gamepad: the typed term is dropped, the list is whole again (" + gui.m_availableRecipes.Count + "/" + all + ")");
            // In gamepad mode the key guard must be off and the field must not be the selected
            // object, or pad buttons would be held back.
            Check(!CraftSearch.Holding && (EventSystem.current == null || EventSystem.current.currentSelectedGameObject != CraftSearch.Field.gameObject),
                "SEARCH gamepad: nothing holds the buttons back");
            TransmorphPanel.ForcePad = false;
            yield return null;
            yield return null;
            Check(CraftSearch.Field.interactable, "SEARCH mouse again: bar back");
            gui.Hide();
            player.m_noPlacementCost = false;
        }

        // The first child transform with the given name that is tagged as a snap point
        private static Transform StabSnap(GameObject go, string name) =>
            go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name && t.CompareTag("snappoint"));

        // How the upper piece rests on the lower one: snap point offsets, collider gap, the lower
        // piece's colliders that touch the upper one's boxes grown by 30 cm, and the direction
        // from the upper piece's centre of mass to the nearest of them
        private static string StackContact(GameObject lower, GameObject upper)
        {
            // Applies transform moves made this frame, such as those by StabSitOn, to the physics
            // scene so the overlap queries see the current positions.
            Physics.SyncTransforms();
            int mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            WearNTear wnt = upper.GetComponent<WearNTear>();
            Vector3 com = wnt.GetCOM();
            HashSet<Collider> contact = new HashSet<Collider>();
            foreach (Collider c in upper.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders and colliders on rigidbodies are skipped, because only static
                // solid shapes count for resting contact.
                if (c.isTrigger || c.attachedRigidbody != null)
                    continue;
                Vector3 centre;
                Vector3 size;
                Quaternion rot;
                // A box collider is checked as an oriented box, using its world centre and its
                // size scaled by lossyScale; other shapes fall back to their axis-aligned world
                // bounds.
                if (c is BoxCollider b)
                {
                    rot = b.transform.rotation;
                    centre = b.transform.position + b.transform.TransformVector(b.center);
                    size = Vector3.Scale(b.transform.lossyScale, b.size);
                }
                else
                {
                    rot = Quaternion.identity;
                    centre = c.bounds.center;
                    size = c.bounds.size;
                }
                // Each dimension grows by 0.3 m, or 15 cm on each side; for example, a 2 m edge
                // gives a half extent of (2 + 0.3) / 2 = 1.15 m.
                Vector3 half = (size + Vector3.one * 0.3f) * 0.5f;
                foreach (Collider h in Physics.OverlapBox(centre, half, rot, mask))
                {
                    // Only non-trigger hits inside the lower piece's hierarchy count, and the set
                    // removes duplicates when several upper colliders reach the same one.
                    if (!h.isTrigger && h.transform.IsChildOf(lower.transform))
                        contact.Add(h);
                }
            }
            string support = "none";
            if (contact.Count > 0)
            {
                // The supporting collider is the lower collider whose closest point lies nearest
                // to the upper piece's centre of mass.
                Collider lc = contact.OrderBy(h => Vector3.Distance(h.ClosestPoint(com), com)).First();
                Vector3 dir = lc.ClosestPoint(com) - com;
                // A squared length under 1e-8, a distance under 0.1 mm, means the centre of mass
                // lies on or inside that collider, so no direction can be given; otherwise a y of
                // -1 means the support is directly below.
                support = dir.sqrMagnitude < 1e-8f
                    ? "at the centre of mass itself (counts as sideways)"
                    : string.Format("{0:0.00} (-1 straight down) via {1}", dir.normalized.y, lc.name);
            }
            Transform b0 = StabSnap(upper, "snap_bottom");
            Transform t0 = StabSnap(lower, "snap_top");
            // Vertical and horizontal offsets between the two snap points in centimetres; for
            // example, snap_bottom at y 1.02 over snap_top at 1.00 gives 2.0 cm.
            string snap = b0 != null && t0 != null
                ? string.Format("snap_bottom - snap_top {0:0.0} cm (side {1:0.0} cm)",
                    (b0.position.y - t0.position.y) * 100f,
                    Vector2.Distance(new Vector2(b0.position.x, b0.position.z), new Vector2(t0.position.x, t0.position.z)) * 100f)
                : "snap points missing";
            // Collider gap in centimetres; a negative value means the upper piece's colliders
            // reach below the top of the lower piece's colliders.
            float gap = (ColliderBounds(upper).min.y - ColliderBounds(lower).max.y) * 100f;
            return string.Format("{0}, collider gap {1:0.0} cm, contact boxes {2} ({3}), ", snap, gap, contact.Count,
                       string.Join(",", contact.Select(h => h.name).Take(4))) +
                   string.Format("centre of mass {0:0.00} m above the top snap point, support point direction {1}",
                       t0 != null ? com.y - t0.position.y : 0f, support);
        }

        // Logs projectiles that start without an owner within 150 m of the base-strength test
        // centre, together with the first frames of the call stack that launched them
        private static void DiagProjectile(Projectile __instance, Character owner)
        {
            // Projectiles that have an owner, or that start more than 150 m from s_bsCentre, are
            // ignored.
            if (owner != null || __instance == null ||
                Vector3.Distance(__instance.transform.position, s_bsCentre) > 150f)
                return;
            // Skipping one frame leaves this method out of the trace, and the first three
            // remaining frames are joined into one line with " | ".
            string stack = new StackTrace(1, false).ToString().Replace("\r", "").Split('\n')
                .Take(3).Aggregate((a, b) => a + " | " + b);
            FeelGoodPlugin.Log.LogInfo(string.Format("[selftest] BSTAB projectile without owner: {0} at {1} launched by {2}",
                __instance.name, __instance.transform.position, stack));
        }

        // Everything that can launch projectiles within 200 m: radiators, turrets, catapults and
        // trees that spawn something when damaged
        private void ListLaunchers(Vector3 c)
        {
            List<string> parts = new List<string>();
            // The arrays are cast to MonoBehaviour so that the four component types can be chained
            // into one sequence; trees count only when they spawn something on damage.
            foreach (MonoBehaviour m in ((MonoBehaviour[])FindObjectsOfType<Radiator>())
                .Concat(FindObjectsOfType<Turret>()).Concat(FindObjectsOfType<Catapult>())
                .Concat(FindObjectsOfType<TreeBase>().Where(t => t.m_spawnOnDamage != null)))
            {
                float dist = Vector3.Distance(m.transform.position, c);
                if (dist < 200)
                    parts.Add(string.Format("{0} on {1} {2:0} m", m.GetType().Name, m.transform.root.name, dist));
            }
            // At most twelve launchers are listed, each with its type, the name of its root object
            // and its rounded distance.
            Note("BSTAB projectile launchers within 200 m: " + (parts.Count == 0 ? "none" : string.Join("; ", parts.Take(12))));
        }

        // The bounds of all enabled renderers, particle systems left out
        private static Bounds RenderBounds(GameObject go)
        {
            List<Renderer> rs = go.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToList();
            // With no renderers left, the result is a zero-size box at the pivot, so its min.y and
            // max.y are both the pivot height.
            if (rs.Count == 0)
                return new Bounds(go.transform.position, Vector3.zero);
            // The union starts from the first renderer's bounds, not from an empty Bounds, so the
            // world origin is never pulled into the box.
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs)
                b.Encapsulate(r.bounds);
            return b;
        }

        // The top of a piece for stacking: its snap point when it has one, otherwise its render
        // bounds
        private static float StabTop(GameObject go)
        {
            Transform s = go.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "snap_top" && t.CompareTag("snappoint"));
            return s != null ? s.position.y : RenderBounds(go).max.y;
        }

        /// <summary>
        /// Union of the world bounds of the enabled, non-trigger colliders; with none, a zero-size
        /// box at the pivot. StackContact uses it for the vertical gap.
        /// </summary>
        private static Bounds ColliderBounds(GameObject go)
        {
            List<Collider> cs = go.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToList();
            if (cs.Count == 0)
                return new Bounds(go.transform.position, Vector3.zero);
            Bounds b = cs[0].bounds;
            foreach (Collider c in cs)
                b.Encapsulate(c.bounds);
            return b;
        }

        // Spawns a prefab at the given point and marks it as built by the given creator
        private GameObject StabPlace(string prefab, Vector3 at, long creator)
        {
            GameObject def = ZNetScene.instance.GetPrefab(prefab);
            if (def == null)
            {
                // A missing prefab is recorded as a failed check, and null is returned to the
                // caller.
                Check(false, "BSTAB prefab " + prefab + " exists");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(def, at, Quaternion.identity);
            // The creator is written to the network object and to the Piece, so both sources
            // report the same builder.
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
            Piece p = go.GetComponent<Piece>();
            if (p != null)
                p.m_creator = creator;
            return go;
        }

        // Put a piece with its base on the given height: its bottom snap point when it has one,
        // otherwise the bottom of its render bounds
        private static void StabSitOn(GameObject go, float y)
        {
            Transform s = go.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "snap_bottom" && t.CompareTag("snappoint"));
            // The shift is the target height minus the current base; for example, a base at 0.4
            // with y = 1.0 moves the piece up 0.6.
            float bottom = s != null ? s.position.y : RenderBounds(go).min.y;
            go.transform.position += Vector3.up * (y - bottom);
        }

        // Every damage step a piece takes, with attacker (or none), environment and call stack;
        // damage from hits is summed per piece
        private static void DiagDamage(WearNTear __instance, float damage, HitData hitData)
        {
            string who;
            // A null hitData marks damage that came from no hit.
            if (hitData == null)
                who = "none (environment/support)";
            else
            {
                who = hitData.m_attacker + " " + hitData.GetTotalDamage();
            }
            // Only damage with hitData is added to s_bsHits, keyed by piece; TryGetValue yields 0
            // for a new key, so hits of 10 and then 5 sum to 15.
            if (hitData != null)
            {
                s_bsHits.TryGetValue(__instance, out float so);
                s_bsHits[__instance] = so + damage;
            }
            // The whole call stack, minus this method, is flattened to one line with "|" so it
            // fits into a single log entry.
            string stack = new StackTrace(1, false).ToString().Replace("\r", "").Replace("\n", "|");
            // "?" is logged when no current environment is set.
            string env = EnvMan.instance.GetCurrentEnvironment() != null ? EnvMan.instance.GetCurrentEnvironment().m_name : "?";
            FeelGoodPlugin.Log.LogInfo("[selftest] BSTAB damage " + damage.ToString("0.#") + " to " + __instance.name + " at " + __instance.transform.position + " wet " + __instance.IsWet() + " hit " + who + " env " + env + " stack " + stack);
        }
    }
}
