/*
 * Adds a text filter to the crafting recipe list. Ensure builds the bar once, lazily, from the
 * recipe-list patch or the Show prefix. Typing calls Refresh, which asks the game to rebuild the
 * crafting panel. When the recipe list is rebuilt, the UpdateRecipeList postfix drops recipes that
 * fail Matches against Term and restacks the rest. The static Field is the one piece of shared
 * state, and every helper returns early while it is null. Show, Hide and a change of station clear
 * the term, and two ZInput postfixes keep keys typed into the bar from acting on the inventory.
 */
using System;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FeelGood.UI
{
    /// <summary>
    /// Real-time filter over the recipe list. The bar is a copy of the build menu's search field, placed at the top
    /// of the recipe list. After the game rebuilds the list, recipes whose localised name doesn't contain the term
    /// are removed and the rest are laid out again.
    /// UI-only: clearing the text repopulates the list on the next rebuild.
    /// </summary>
    public static class CraftSearch
    {
        /// <summary>
        /// Height of the bar in UI units; the recipe list and its scroll area are each pushed down
        /// by this plus a 4-unit gap.
        /// </summary>
        private const float BarHeight = 34f;

        /// <summary>
        /// When set, both ZInput postfixes leave every result untouched, so input reads go straight
        /// through even while the bar holds focus.
        /// </summary>
        internal static bool Bypass;

        /// <summary>
        /// Null until Ensure succeeds; every helper treats null as no bar and does nothing.
        /// </summary>
        public static GuiInputField Field { get; private set; }

        /// <summary>True while the player is typing in the bar.</summary>
        public static bool Focused => Field != null && Field.isFocused;

        /// <summary>
        /// The live filter. Empty when the bar is inactive or blank, so callers get the full list by default.
        /// </summary>
        public static string Term
        {
            get
            {
                // A built but hidden bar yields an empty term, so the list postfix stops filtering
                // without the text itself being cleared.
                if (Field == null || !Field.gameObject.activeInHierarchy) return "";
                return (Field.text ?? "").Trim();
            }
        }

        /// <summary>
        /// True while the bar has focus and for one frame after it loses it, so the key that ends editing doesn't
        /// also act on the panel.
        /// </summary>
        internal static int LastFocusedFrame = -10;
        /// <summary>
        /// Example: if focus ends on frame 100, LastFocusedFrame stays 100, so Holding is still
        /// true on frame 101 (101 - 100 = 1) and false from frame 102. The initial -10 keeps it
        /// false before the bar is ever focused.
        /// </summary>
        internal static bool Holding => Field != null && (Field.isFocused || Time.frameCount - LastFocusedFrame <= 1);

        /// <summary>Case-insensitive substring over the localised display name; an empty term matches everything.</summary>
        public static bool Matches(string localisedName, string term)
        {
            if (string.IsNullOrEmpty(term)) return true;
            // A null name is searched as empty, so it fails every non-empty term; the term "bro"
            // matches "Bronze" in any letter case.
            return (localisedName ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds the bar once: a copy of the build menu's search field, parented to the recipe list's container,
        /// with the recipe list and its scroll view moved down to make room. The copied listeners are dropped and
        /// replaced by a refresh on every change and a release on submit.
        /// </summary>
        internal static void Ensure(InventoryGui gui)
        {
            // Returns at once when the bar exists, so repeated calls from Show and every list
            // rebuild cost nothing. A failed attempt below leaves Field null, so the next call
            // tries again and logs again.
            if (Field != null || gui == null) return;

            var source = Hud.instance != null && Hud.instance.m_buildUi != null ? Hud.instance.m_buildUi.m_searchField : null;
            var list = gui.m_recipeEnsureVisible != null ? gui.m_recipeEnsureVisible.transform.parent : null;
            if (source == null || list == null)
            {
                FeelGoodPlugin.Log.LogWarning("Crafting search: model search bar or recipe list not found.");
                return;
            }

            // worldPositionStays false keeps the copy's local layout values relative to its new
            // parent.
            var bar = UnityEngine.Object.Instantiate(source.gameObject, list, false);
            bar.name = "FG_SearchBar";
            // Layout elements copied with the build menu's field are removed so the anchors and
            // size set below decide the bar's rectangle.
            foreach (var le in bar.GetComponents<LayoutElement>()) UnityEngine.Object.Destroy(le);
            var hint = bar.transform.Find("SearchBarHint");
            if (hint != null) UnityEngine.Object.Destroy(hint.gameObject);

            var rt = (RectTransform)bar.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            // Stretches along the parent's top edge and hangs down from it: width is the parent's
            // minus 9 units, height is BarHeight.
            rt.sizeDelta = new Vector2(-9f, BarHeight);
            bar.SetActive(true);

            // The recipe list's top edge moves down by the bar's height, and the scroll inside follows so nothing
            // slides under the bar
            var ensure = (RectTransform)gui.m_recipeEnsureVisible.transform;
            // offsetMax.y is the top edge's offset from its anchor, so subtracting 38 (34 + 4)
            // lowers that edge by 38 units.
            ensure.offsetMax = new Vector2(ensure.offsetMax.x, ensure.offsetMax.y - BarHeight - 4f);
            var scroll = list.Find("RecipeScroll");
            if (scroll != null)
            {
                var srt = (RectTransform)scroll;
                srt.offsetMax = new Vector2(srt.offsetMax.x, srt.offsetMax.y - BarHeight - 4f);
            }
            // The recipe list sizes itself from this base height; match it to the shortened area
            gui.m_recipeListBaseSize = ensure.rect.height;

            // Assigning Field marks the bar as built for every later Ensure call; the copied
            // object is expected to carry a GuiInputField.
            Field = bar.GetComponent<GuiInputField>();
            Field.text = "";
            Field.onValueChanged.RemoveAllListeners();
            Field.onSelect.RemoveAllListeners();
            Field.onDeselect.RemoveAllListeners();
            Field.onSubmit.RemoveAllListeners();
            Field.onEndEdit.RemoveAllListeners();
            Field.lineType = TMP_InputField.LineType.SingleLine;
            // Single line, at most 40 characters, so Enter submits and Release drops focus instead
            // of inserting a line break.
            Field.characterLimit = 40;
            // Every keystroke triggers a full crafting-panel rebuild; Clear writes without
            // notifying, so it triggers none.
            Field.onValueChanged.AddListener(_ => Refresh());
            Field.onSubmit.AddListener(_ => Release());

            // SearchKeys sits on the bar itself, so its LateUpdate runs only while the bar is
            // active.
            bar.AddComponent<SearchKeys>();
            ApplyPlaceholder();
        }

        /// <summary>Resting-state hint in the bar, localised.</summary>
        internal static void ApplyPlaceholder()
        {
            if (Field == null) return;
            var placeholder = Field.placeholder as TMP_Text;
            // Called again every frame from SearchKeys, so the hint always shows whatever Lang.T
            // returns at that moment.
            if (placeholder != null) placeholder.text = Lang.T("fg_search_hint");
        }

        /// <summary>Drop selection without touching the term.</summary>
        internal static void Release()
        {
            // The selection is cleared only when the bar is the selected object, so focus held by
            // another control is left alone.
            if (Field != null && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == Field.gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>Wipes the text without firing the change listener.</summary>
        internal static void Clear()
        {
            if (Field == null || string.IsNullOrEmpty(Field.text)) return;
            // No rebuild follows; the list keeps its filtered contents until the game next
            // rebuilds it, when the empty term lets everything through.
            Field.SetTextWithoutNotify("");
        }

        /// <summary>Rebuilds the crafting panel so the current term applies; skipped while a craft is in progress.</summary>
        internal static void Refresh()
        {
            var gui = InventoryGui.instance;
            // Skips the rebuild whenever m_craftTimer is zero or more. The filtering itself is
            // done by the FilterList postfix when the recipe list is rebuilt.
            if (gui == null || !InventoryGui.IsVisible() || Player.m_localPlayer == null || gui.m_craftTimer >= 0f) return;
            gui.UpdateCraftingPanel(false);
        }

        /// <summary>
        /// Tracks the frame the bar last had focus, keeps the hint current, and hides and disables the bar while
        /// pad mode is on.
        /// </summary>
        private sealed class SearchKeys : MonoBehaviour
        {
            private void LateUpdate()
            {
                // LateUpdate runs after the frame's Update calls, so the recorded frame reflects
                // focus held during this frame.
                if (Field != null && Field.isFocused) LastFocusedFrame = Time.frameCount;
                ApplyPlaceholder();

                bool pad = TransmorphPanel.PadOn;
                // Assigning text rather than using SetTextWithoutNotify fires onValueChanged, so
                // the list is rebuilt unfiltered when pad mode turns on.
                if (pad && Field != null && !string.IsNullOrEmpty(Field.text)) Field.text = "";

                var backdrop = GetComponent<Image>();
                // Each toggle is written only when it differs from the wanted state, so steady
                // frames change nothing; the bar object itself stays active so this component
                // keeps running.
                if (backdrop != null && backdrop.enabled == pad) backdrop.enabled = !pad;
                foreach (Transform child in transform) child.gameObject.SetActive(!pad);

                if (Field != null && Field.interactable == pad) Field.interactable = !pad;
            }
            /// <summary>
            /// Drops the selection whenever this component is disabled, including when the bar or
            /// one of its parents is deactivated.
            /// </summary>
            private void OnDisable() => Release();
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        private static class FilterList
        {
            private static void Postfix(InventoryGui __instance)
            {
                // With the option off, the bar is never built from here and nothing is filtered.
                if (!Cfg.CraftSearch.Value) return;
                CraftSearch.Ensure(__instance);

                string term = CraftSearch.Term;
                if (term.Length == 0) return;

                var list = __instance.m_availableRecipes;
                // Walks backwards so RemoveAt never shifts an entry that hasn't been checked yet;
                // each removed recipe's UI element is destroyed with its entry.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (CraftSearch.Matches(Localization.instance.Localize(list[i].Recipe.m_item.m_itemData.m_shared.m_name), term))
                        continue;
                    UnityEngine.Object.Destroy(list[i].InterfaceElement);
                    list.RemoveAt(i);
                }
                for (int i = 0; i < list.Count; i++)
                    ((RectTransform)list[i].InterfaceElement.transform).anchoredPosition = new Vector2(0f, i * -__instance.m_recipeListSpace);
                // The root is never shorter than the base height set in Ensure: with a spacing of
                // 32 and a base of 400, 3 rows give 400 while 20 rows give 640.
                float y = Mathf.Max(__instance.m_recipeListBaseSize, list.Count * __instance.m_recipeListSpace);
                __instance.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y);
            }
        }

        /// <summary>Fresh panel, fresh search.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class OnShow
        {
            private static void Prefix(InventoryGui __instance)
            {
                if (!Cfg.CraftSearch.Value) return;
                CraftSearch.Ensure(__instance);
                // As a prefix, this empties the term before the game's own Show logic runs, so the
                // panel opens unfiltered.
                CraftSearch.Clear();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class OnHide
        {
            private static void Postfix()
            {
                // Runs whether or not the option is on; both helpers return early when no bar
                // exists.
                CraftSearch.Release();
                CraftSearch.Clear();
            }
        }

        /// <summary>Opening a different station shows a different list; don't start it on the old term.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetCraftingStation))]
        private static class OnStation
        {
            private static void Prefix(Player __instance, CraftingStation station)
            {
                if (CraftSearch.Field == null || __instance != Player.m_localPlayer) return;
                // As a prefix it runs before the new station is stored, so
                // GetCurrentCraftingStation still returns the previous one; reopening the same
                // station keeps the term.
                if (station == __instance.GetCurrentCraftingStation()) return;
                CraftSearch.Clear();
            }
        }

        /// <summary>
        /// While the bar holds the keyboard, the Inventory, Use and gamepad B / Y buttons don't reach the game.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new Type[] { typeof(string) })]
        private static class HoldButtons
        {
            private static void Postfix(string name, ref bool __result)
            {
                if (!__result || CraftSearch.Bypass || !CraftSearch.Holding) return;
                // Only true results are turned false; any button name other than these four passes
                // through unchanged.
                if (name == "Inventory" || name == "Use" || name == "JoyButtonB" || name == "JoyButtonY") __result = false;
            }
        }

        /// <summary>Escape while the bar holds the keyboard ends the edit instead of closing the panel.</summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), new Type[] { typeof(KeyCode), typeof(bool) })]
        private static class HoldEscape
        {
            private static void Postfix(KeyCode key, ref bool __result)
            {
                // Only Escape is blocked, and only while Holding, which includes the frame after
                // focus is lost. This stops the Escape that ends the edit from also closing the
                // panel.
                if (__result && !CraftSearch.Bypass && key == KeyCode.Escape && CraftSearch.Holding) __result = false;
            }
        }
    }
}
