/*
 * Tests for the crafting search bar, run inside a booted game host. Each test boots a world, gives
 * materials, opens a workbench and then either sets the bar's text directly or feeds buttons and
 * keys through ZInput and steps frames. It then reads the recipe rows back in screen order. The
 * bar (CraftSearch.Field), the config value and ZInput's input sets are static, so they outlive a
 * single test; Dispose shuts the host down after each test so the next Boot starts fresh. Matches
 * is also checked on its own as a plain function.
 */
using System;
using System.Linq;
using FeelGood.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    // Crafting search: the bar above the recipe list of the crafting panel.
    public class CraftSearchTests : IDisposable
    {
        public void Dispose() => Host.Shutdown();

        // Learns the workbench recipes (Hide Tent, Fire Awning, Diary, Dip Net) from their
        // materials, builds a workbench and uses it: the crafting panel opens on it.
        static GameObject OpenWorkbench(Host.World w)
        {
            // The tests that expect exactly four rows depend on this set of items and amounts;
            // changing them can change how many recipes the panel lists.
            w.Give("Wood", 30); w.Give("DeerHide", 10); w.Give("LeatherScraps", 10); w.Give("Resin", 10); w.Give("Feathers", 2);
            w.Player.EquipItem(w.Give("Hammer"));
            // Placed 4 units along z; TheTermIsCleared places a second bench at (4, 0, 0), so the
            // two count as different stations.
            GameObject bench = w.Place("piece_workbench", new Vector3(0f, 0f, 4f));
            // Interacting opens the crafting panel, and the tests read CraftSearch.Field right
            // after this, so the field must exist by then.
            w.Interact(bench);
            return bench;
        }

        // The recipe rows as the player sees them, top to bottom.
        static string[] Rows(Host.World w) => w.Gui.m_availableRecipes
            .OrderByDescending(p => ((RectTransform)p.InterfaceElement.transform).anchoredPosition.y)
            .Select(p => p.InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text).ToArray();

        /// <summary>
        /// Holds a button and/or key for exactly one frame: they are added to ZInput's down sets,
        /// one Step runs, and both sets are cleared so the press cannot leak into later frames.
        /// With neither argument it just steps one frame.
        /// </summary>
        static void Press(Host.World w, string button = null, KeyCode key = KeyCode.None)
        {
            if (button != null) ZInput.m_buttonsDown.Add(button);
            if (key != KeyCode.None) ZInput.m_keysDown.Add(key);
            w.Step();
            ZInput.m_buttonsDown.Clear();
            ZInput.m_keysDown.Clear();
        }

        [Fact]
        public void OpeningTheCraftingPanelPutsTheSearchBarAboveTheRecipeList()
        {
            var w = Host.Boot();
            // The list's top edge is read before the panel opens, so the later check can prove the
            // list was pushed down by exactly 38 units to make room for the bar.
            float listTop = w.Gui.m_recipeEnsureVisible.offsetMax.y;
            OpenWorkbench(w);
            w.Step();

            var bar = CraftSearch.Field;
            Assert.NotNull(bar);
            // The bar is a field of its own, not the build menu's search field reused.
            Assert.NotSame(w.Hud.m_buildUi.m_searchField, bar);
            Assert.Equal("FG_SearchBar", bar.name);
            // The bar sits beside the recipe list's rect, under the same parent.
            Assert.Same(w.Gui.m_recipeEnsureVisible.parent, bar.transform.parent);
            Assert.True(bar.gameObject.activeInHierarchy);
            Assert.Null(bar.transform.Find("SearchBarHint"));
            Assert.Equal("Search…", ((TMP_Text)bar.placeholder).text);
            // For example, a top edge of 0 must become -38.
            Assert.Equal(listTop - 38f, w.Gui.m_recipeEnsureVisible.offsetMax.y);
            // With an empty term, all four recipes are listed.
            Assert.Equal(4, w.Gui.m_availableRecipes.Count);
        }

        [Fact]
        public void TypingFiltersTheRecipesByTheirNameInAnyCaseAndRestacksThem()
        {
            var w = Host.Boot();
            OpenWorkbench(w);
            Assert.Equal(new[] { "Hide Tent", "Fire Awning", "Diary", "Dip Net" }, Rows(w));

            // Setting text filters immediately, with no frame step. "N" matches Hide Tent, Fire
            // Awning and Dip Net in any case, but not Diary, which has no n.
            CraftSearch.Field.text = "N";
            Assert.Equal(new[] { "Hide Tent", "Fire Awning", "Dip Net" }, Rows(w));
            // The survivors are restacked at 30-unit steps from 0, so no gap is left where Diary
            // was.
            Assert.Equal(new[] { 0f, -30f, -60f }, w.Gui.m_availableRecipes.Select(p => ((RectTransform)p.InterfaceElement.transform).anchoredPosition.y));

            CraftSearch.Field.text = "zzz";
            Assert.Empty(w.Gui.m_availableRecipes);

            // On the upgrade tab the carried items that can be made better are filtered alike.
            foreach (string made in new[] { "fg_tent_1", "fg_diary" })
            {
                // Raising max quality to 3 makes each given item upgradable, so both would show on
                // the upgrade tab without a term.
                w.Prefab(made).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 3;
                w.Give(made);
            }
            // The term is set before switching tabs, and the filter still applies there: "tent"
            // keeps Hide Tent and drops Diary.
            CraftSearch.Field.text = "tent";
            w.Gui.OnTabUpgradePressed();
            Assert.Equal(new[] { "Hide Tent" }, Rows(w));
            Assert.Equal("2", w.Gui.m_availableRecipes[0].InterfaceElement.transform.Find("QualityLevel").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void TheTermIsClearedWhenThePanelIsHiddenOrTheStationChanges()
        {
            var w = Host.Boot();
            OpenWorkbench(w);
            GameObject second = w.Place("piece_workbench", new Vector3(4f, 0f, 0f));

            CraftSearch.Field.text = "tent";
            // Moving to another station while a term is set empties the bar and restores all four
            // rows.
            w.Interact(second);
            Assert.Equal("", CraftSearch.Field.text);
            Assert.Equal(4, w.Gui.m_availableRecipes.Count);

            CraftSearch.Field.text = "tent";
            // Escape hides the panel, and hiding clears the term too.
            Press(w, key: KeyCode.Escape);
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal("", CraftSearch.Field.text);
            w.Interact(second);
            Assert.Equal(4, w.Gui.m_availableRecipes.Count);
        }

        [Fact]
        public void KeysTypedIntoTheBarDoNotCloseThePanelUntilAFrameAfterTheEdit()
        {
            var w = Host.Boot();
            OpenWorkbench(w);
            // The bar takes focus only after a frame, hence the Step.
            w.Events.SetSelectedGameObject(CraftSearch.Field.gameObject);
            w.Step();

            // Inventory, gamepad B and Escape would each close the panel, but none of them does
            // while the bar holds focus.
            Press(w, "Inventory");
            Press(w, "JoyButtonB");
            Press(w, key: KeyCode.Escape);
            Assert.True(InventoryGui.IsVisible());

            // Enter ends the edit; the Escape of the next frame still belongs to the bar.
            CraftSearch.Field.onSubmit.Invoke(CraftSearch.Field.text);
            Assert.False(CraftSearch.Field.isFocused);
            // Although the field is no longer focused, the first Escape after the edit is still
            // swallowed; only the second one closes the panel.
            Press(w, key: KeyCode.Escape);
            Assert.True(InventoryGui.IsVisible());
            Press(w, key: KeyCode.Escape);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void InGamepadModeTheBarIsHiddenAndItsTermDropped()
        {
            var w = Host.Boot();
            OpenWorkbench(w);
            CraftSearch.Field.text = "tent";
            Assert.Single(w.Gui.m_availableRecipes);

            // Gamepad mode is picked up on the next frame, hence the Step.
            ZInput.m_gamepadActive = true;
            w.Step();

            Assert.Equal("", CraftSearch.Field.text);
            Assert.Equal(4, w.Gui.m_availableRecipes.Count);
            Assert.False(CraftSearch.Field.interactable);
            // The bar is hidden by disabling it and switching off every text child, including
            // inactive ones, rather than by removing the object.
            Assert.All(CraftSearch.Field.GetComponentsInChildren<TMP_Text>(true), t => Assert.False(t.gameObject.activeSelf));
        }

        [Fact]
        public void WithTheSettingOffTheListIsNotFiltered()
        {
            var w = Host.Boot();
            OpenWorkbench(w);

            // The setting is turned off after the panel has opened; a term typed later still
            // leaves all four rows.
            Cfg.CraftSearch.Value = false;
            CraftSearch.Field.text = "tent";

            Assert.Equal(4, w.Gui.m_availableRecipes.Count);
        }

        [Fact]
        public void MatchesAnyCaseAndAnEmptyTermMatchesEverything()
        {
            Assert.True(CraftSearch.Matches("Bronze sword", "bro"));
            Assert.True(CraftSearch.Matches("Bronze sword", "SWORD"));
            Assert.False(CraftSearch.Matches("Bronze sword", "iron"));
            // With a null name, only an empty term matches.
            Assert.True(CraftSearch.Matches(null, ""));
            Assert.False(CraftSearch.Matches(null, "a"));
        }
    }
}
