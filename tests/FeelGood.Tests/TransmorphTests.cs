/*
 * These xUnit tests drive the tailor's dummy through a booted game world, from building it to
 * giving an item another item's look. Each test boots with Host.Boot, builds the dummy and two
 * tunics through Dummy, then acts by interacting, clicking panel buttons or pressing gamepad
 * buttons. The world is stepped after every input so the panel can refresh before anything is
 * asserted. Cfg values are changed partway through tests to check that the dummy, the panel and
 * the items react at once. Transmorph.TryApply is also called directly: it returns null on success
 * and a message key when it refuses.
 */
using System;
using System.Linq;
using FeelGood.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FeelGood.Tests
{
    // The tailor's dummy as a player meets it: built, hovered, used; the look it gives.
    public class TransmorphTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test and disposes it afterwards.
        /// ZInput.m_gamepadActive is static, so without this reset the flag set by the gamepad test
        /// would carry into later tests in the same process.
        /// </summary>
        public void Dispose()
        {
            ZInput.m_gamepadActive = false;
            Host.Shutdown();
        }

        /// <summary>
        /// The dummy stands here, at x=3. The distance test moves the player to At + (6,0,0), which
        /// is x=9 and six units from the dummy.
        /// </summary>
        static readonly Vector3 At = new Vector3(3f, 0f, 0f);
        /// <summary>
        /// These are the display names shown in panel rows, compared against what Names reads.
        /// </summary>
        const string Leather = "Armor leather chest", Bronze = "Armor bronze chest";

        /// <summary>
        /// Flattens the piece's requirements to "Item:amount" pairs joined by commas, in resource
        /// order. For example, Wood 10, LeatherScraps 8 and DeerHide 4 give
        /// "Wood:10,LeatherScraps:8,DeerHide:4", so one string comparison checks names, amounts and
        /// order together.
        /// </summary>
        static string Recipe(Piece piece) => string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

        // A player who built a dummy by a workbench and carries a leather and a bronze tunic.
        static (GameObject dummy, ItemDrop.ItemData leather, ItemDrop.ItemData bronze) Dummy(Host.World w)
        {
            new GameObject("_World").AddComponent<ZoneSystem>();
            w.Give("Wood", 11);
            w.Give("LeatherScraps", 8);
            w.Give("DeerHide", 4);
            // The dummy is one of the hammer's build pieces, as the first test checks, so the
            // hammer is equipped before anything is placed.
            w.Player.EquipItem(w.Give("Hammer"), true);
            // Using the workbench opens the inventory GUI, which is hidden again so that each
            // later Open starts from a closed GUI.
            w.Interact(w.Place("piece_workbench", new Vector3(0f, 0f, 6f)));
            w.Gui.Hide();
            GameObject dummy = w.Place(Pieces.TransmorphPrefab, At);
            // One step after placing lets the dummy run a frame. The dressing test reads its worn
            // chest and cape straight after Dummy returns.
            w.Step();
            // The tunics are given only after placing, so the player carries both when the panel
            // opens.
            return (dummy, w.Give("ArmorLeatherChest"), w.Give("ArmorBronzeChest"));
        }

        /// <summary>
        /// The panel sits beside the crafting panel and is found by name under the crafting panel's
        /// parent.
        /// </summary>
        static Transform Panel(Host.World w) => w.Gui.m_crafting.parent.Find("FG_TransmorphPanel");
        /// <summary>
        /// Rows are the direct children of the list's viewport content, in sibling order, so index
        /// 0 is the top row.
        /// </summary>
        static Transform[] Rows(Host.World w, string list) => Panel(w).Find(list + "/viewport/content").Cast<Transform>().ToArray();
        static string Text(Transform t) => t.GetComponent<TMP_Text>().text;
        static string[] Names(Host.World w, string list) => Rows(w, list).Select(r => Text(r.Find("name"))).ToArray();
        static bool Selected(Transform row) => row.Find("selected").gameObject.activeSelf;

        /// <summary>
        /// UnityEvent.Invoke calls the listeners even when the button is not interactable, so this
        /// clicks without passing through the UI's own checks. The step afterwards lets the panel
        /// redraw.
        /// </summary>
        static void Click(Host.World w, Transform button)
        {
            button.GetComponent<Button>().onClick.Invoke();
            w.Step();
        }

        static void Open(Host.World w, GameObject dummy)
        {
            // Interact returns false when the dummy refuses use, as it does when switched off, so
            // Open fails loudly in that case.
            Assert.True(w.Interact(dummy));
            w.Step();
        }

        /// <summary>
        /// The button is held down for exactly one step and then cleared, so the game sees a single
        /// press rather than a held button.
        /// </summary>
        static void Press(Host.World w, string button)
        {
            ZInput.m_buttonsDown.Add(button);
            w.Step();
            ZInput.m_buttonsDown.Clear();
        }

        /// <summary>
        /// The panel takes the place of crafting, so it counts as open only while it is active and
        /// the crafting panel is not.
        /// </summary>
        static bool IsOpen(Host.World w) => Panel(w).gameObject.activeSelf && !w.Gui.m_crafting.gameObject.activeSelf;

        [Fact]
        public void TheDummyIsAnArmourStandWithAStationAndItsConfiguredRecipe()
        {
            Host.World w = Host.Boot();
            GameObject dummy = w.Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .Single(p => p.name == Pieces.TransmorphPrefab);
            Assert.NotNull(dummy.GetComponent<TransmorphStation>().m_poseAnimator);
            Assert.Null(dummy.GetComponent<ArmorStand>());
            Assert.Empty(dummy.GetComponentsInChildren<Switch>(true));
            Assert.False(dummy.transform.Find("support").gameObject.activeSelf);
            Assert.Equal(6, dummy.transform.Cast<Transform>().Count(t => t.CompareTag("snappoint")));
            Piece piece = dummy.GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
            Assert.Equal("Wood:10,LeatherScraps:8,DeerHide:4", Recipe(piece));
            Assert.Equal("piece_workbench", piece.m_craftingStation.name);

            // While the item database exists, a recipe change rewrites the placed piece's
            // requirements immediately.
            Cfg.TransmorphRecipe.Value = "Wood:2,Resin:1";
            Assert.Equal("Wood:2,Resin:1", Recipe(piece));
            // An empty station name leaves the piece with no crafting station.
            Cfg.TransmorphStation.Value = "";
            Assert.Null(piece.m_craftingStation);

            // Changed before the item database exists: applied when the game starts.
            ObjectDB.instance = null;
            Cfg.TransmorphStation.Value = "forge";
            Assert.Null(piece.m_craftingStation);
            // With the database restored, starting the game applies the station name that was set
            // while it was missing.
            ObjectDB.instance = w.Db;
            w.Game.Start();
            Assert.Equal("forge", piece.m_craftingStation.name);
        }

        [Fact]
        public void APlacedDummyDressesItselfAndHoverShowsItsUse()
        {
            Host.World w = Host.Boot();
            var (dummy, _, _) = Dummy(w);
            VisEquipment vis = dummy.GetComponentInChildren<VisEquipment>();
            // The placed dummy wears a leather chest and a linen cape, compared by the stable
            // hashes of their prefab names.
            Assert.Equal("ArmorLeatherChest".GetStableHashCode(), vis.m_currentChestItemHash);
            Assert.Equal("CapeLinen".GetStableHashCode(), vis.m_currentShoulderItemHash);

            // Looking one unit above the dummy's base is enough to make it the hover object.
            w.LookAt(dummy.transform.position + Vector3.up);
            Assert.Equal(dummy, w.Player.GetHoverObject());
            Assert.Equal("Tailor's Dummy\n[<color=yellow><b>E</b></color>] Change the look", dummy.GetComponent<Hoverable>().GetHoverText());

            // Once switched off, the hover text replaces the action with a notice. Interacting
            // then fails, shows the same notice and leaves the inventory closed.
            Cfg.Transmorph.Value = false;
            Assert.Equal("Tailor's Dummy\nThe tailor's dummy is switched off on this server.", dummy.GetComponent<Hoverable>().GetHoverText());
            Assert.False(w.Interact(dummy));
            Assert.Equal("The tailor's dummy is switched off on this server.", w.Messages.m_messageCenterText.text);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void UsingTheDummyOpensThePanelInPlaceOfCrafting()
        {
            Host.World w = Host.Boot();
            var (dummy, _, _) = Dummy(w);
            Cfg.TransmorphCost.Value = "Resin:2";
            Open(w, dummy);

            Assert.True(InventoryGui.IsVisible());
            Assert.True(IsOpen(w));
            // The leather tunic is preselected as the first target, and the source list leaves out
            // the selected target itself, so only bronze is offered.
            Assert.Equal(new[] { Leather, Bronze }, Names(w, "targetlist"));
            Assert.True(Selected(Rows(w, "targetlist")[0]));
            Assert.Equal(new[] { Bronze }, Names(w, "sourcelist"));

            Click(w, Rows(w, "sourcelist")[0]);
            Assert.Equal(Leather, Text(Panel(w).Find("beforeName")));
            Assert.Equal(Bronze, Text(Panel(w).Find("afterName")));
            Assert.Equal("Kind: Chest. Only looks of the same kind fit.", Text(Panel(w).Find("kind")));
            Transform cost = Panel(w).Find("cost0");
            Assert.True(cost.gameObject.activeSelf);
            Assert.Equal(("Resin", "2"), (Text(cost.Find("res_name")), Text(cost.Find("res_amount"))));
            Assert.False(Panel(w).Find("cost1").gameObject.activeSelf);
            // No resin was given, so the cost of Resin:2 cannot be paid and apply stays disabled.
            Assert.False(Panel(w).Find("apply").GetComponent<Button>().interactable);
        }

        [Fact]
        public void ApplyGivesTheLookForItsCostAndResetTakesItOff()
        {
            Host.World w = Host.Boot();
            var (dummy, leather, _) = Dummy(w);
            Cfg.TransmorphCost.Value = "Resin:2";
            // Three resin are given so that one is left after paying two. Reset then leaves that
            // one untouched, so it refunds nothing.
            w.Give("Resin", 3);
            Open(w, dummy);

            Click(w, Rows(w, "sourcelist")[0]);
            Click(w, Panel(w).Find("apply"));
            Assert.Equal("Armor leather chest now looks like Armor bronze chest.", w.Messages.m_messageCenterText.text);
            // The look is stored in the item's custom data as the source prefab name, with variant
            // "0".
            Assert.Equal("ArmorBronzeChest", leather.m_customData[Transmorph.KeyLook]);
            Assert.Equal("0", leather.m_customData[Transmorph.KeyVariant]);
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_resin"));
            // With the bronze look applied, the source list offers the tunic's own look in place
            // of the bronze one.
            Assert.Equal(new[] { "Armor leather chest (own look)" }, Names(w, "sourcelist"));

            Click(w, Panel(w).Find("reset"));
            Assert.Equal("Armor leather chest has its own look again.", w.Messages.m_messageCenterText.text);
            Assert.False(Transmorph.HasLook(leather));
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_resin"));
        }

        [Fact]
        public void ALookInAnotherVariantOfTheOwnKindShowsAndResetTakesItOff()
        {
            Host.World w = Host.Boot();
            var (dummy, _, _) = Dummy(w);
            Cfg.TransmorphCost.Value = "Resin:2";
            w.Give("Resin", 2);
            ItemDrop.ItemData cape = w.Give("CapeDeerHide");
            w.Player.EquipItem(cape);
            // The test relies on the equipped variant-0 cape being the first target row and this
            // variant-1 cape being the first source row.
            w.Give("CapeDeerHide").m_variant = 1;
            Open(w, dummy);

            Click(w, Rows(w, "targetlist")[0]);
            Click(w, Rows(w, "sourcelist")[0]);
            Click(w, Panel(w).Find("apply"));
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_resin"));
            VisEquipment vis = w.Player.GetComponent<VisEquipment>();
            // The same kind in another variant still counts as a look: the worn cape shows variant
            // 1, and its icon switches to the variant-1 sprite.
            Assert.Equal(1, vis.m_currentShoulderItemVariant);
            Assert.Equal("CapeDeerHide_1", cape.GetIcon().name);
            Assert.EndsWith("\nLook: Cape deer hide", cape.GetTooltip());

            Click(w, Panel(w).Find("reset"));
            Assert.Equal("Cape deer hide has its own look again.", w.Messages.m_messageCenterText.text);
            Assert.False(Transmorph.HasLook(cape));
            Assert.Equal(0, vis.m_currentShoulderItemVariant);
            Assert.Equal("CapeDeerHide", cape.GetIcon().name);
        }

        [Fact]
        public void ALookIsRefusedForAnotherKindAnAbsentItemTheSameLookOrMissingCost()
        {
            Host.World w = Host.Boot();
            var (_, leather, bronze) = Dummy(w);
            Player p = w.Player;
            GameObject look = w.Prefab("ArmorBronzeChest");

            // Refusals come back as message keys. Here a chest cannot take a helmet's look, and
            // removing the bronze tunic gives not_owned.
            Assert.Equal("fg_tm_other_kind", Transmorph.TryApply(p, leather, w.Prefab("HelmetLeather"), 0));
            p.GetInventory().RemoveItem(bronze);
            Assert.Equal("fg_tm_not_owned", Transmorph.TryApply(p, leather, look, 0));

            w.Give("ArmorBronzeChest");
            Cfg.TransmorphCost.Value = "Resin:2";
            // With the bronze tunic owned again but a cost of Resin:2 set and no resin, the
            // refusal is cost_missing. After two resin are given the apply succeeds, and repeating
            // the same look is refused as already.
            Assert.Equal("fg_tm_cost_missing", Transmorph.TryApply(p, leather, look, 0));
            w.Give("Resin", 2);
            Assert.Null(Transmorph.TryApply(p, leather, look, 0));
            Assert.Equal("fg_tm_already", Transmorph.TryApply(p, leather, look, 0));
            Assert.Equal(0, p.GetInventory().CountItems("$item_resin"));
        }

        [Fact]
        public void KnownLooksAreOfferedOnlyWithKnownSourcesOn()
        {
            Host.World w = Host.Boot();
            var (dummy, _, bronze) = Dummy(w);
            // Without the bronze tunic and with known sources off, nothing is offered and the
            // noSources notice shows.
            w.Player.GetInventory().RemoveItem(bronze);
            Open(w, dummy);
            Assert.Empty(Rows(w, "sourcelist"));
            Assert.True(Panel(w).Find("noSources").gameObject.activeSelf);

            Cfg.TransmorphKnownSources.Value = true;
            // Reopening rebuilds the lists, now offering the known but unowned bronze look as a
            // grey entry.
            Open(w, dummy);
            Assert.Equal(new[] { "<color=#c8c8c8>Armor bronze chest</color>" }, Names(w, "sourcelist"));
        }

        [Fact]
        public void TheLookShowsWornOnTheIconAndTooltipAndSurvivesAnUpgrade()
        {
            Host.World w = Host.Boot();
            var (_, leather, _) = Dummy(w);
            // The workbench built in Dummy is the only station in the world.
            GameObject bench = CraftingStation.m_allStations.Single().gameObject;
            ItemDrop tunic = w.Prefab("ArmorLeatherChest").GetComponent<ItemDrop>();
            // Raising the tunic's max quality to 2 and adding a workbench recipe for it makes one
            // upgrade possible. No cost is set, so the apply below succeeds without resin.
            tunic.m_itemData.m_shared.m_maxQuality = 2;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = tunic;
            recipe.m_craftingStation = w.Prefab("piece_workbench").GetComponent<CraftingStation>();
            w.Db.m_recipes.Add(recipe);
            Assert.Null(Transmorph.TryApply(w.Player, leather, w.Prefab("ArmorBronzeChest"), 0));

            w.Player.EquipItem(leather);
            Assert.Equal("ArmorBronzeChest".GetStableHashCode(), w.Player.GetComponent<VisEquipment>().m_currentChestItemHash);

            w.Interact(bench);
            w.Step();
            // The leather tunic's grid cell shows the look's icon, and its tooltip ends with the
            // look line.
            InventoryElement cell = w.Gui.m_playerGrid.GetElement(leather.m_gridPos.x, leather.m_gridPos.y);
            Assert.Equal("ArmorBronzeChest", cell.m_icon.sprite.name);
            Assert.EndsWith("\nLook: Armor bronze chest", cell.m_tooltip.m_text);

            w.Gui.OnTabUpgradePressed();
            w.Gui.m_availableRecipes.Single().InterfaceElement.GetComponent<Button>().onClick.Invoke();
            w.Gui.m_craftButton.onClick.Invoke();
            // Running three seconds gives the craft time to finish.
            w.Run(3f);
            ItemDrop.ItemData made = w.Player.GetInventory().GetAllItems().Single(i => i.m_shared == tunic.m_itemData.m_shared);
            // The upgraded tunic is a new item instance, yet it still carries the bronze look.
            Assert.NotSame(leather, made);
            Assert.Equal(2, made.m_quality);
            Assert.Equal("ArmorBronzeChest", made.m_customData[Transmorph.KeyLook]);
        }

        [Fact]
        public void ThePanelClosesWithTheInventoryAtADistanceOrWhenSwitchedOff()
        {
            Host.World w = Host.Boot();
            var (dummy, _, _) = Dummy(w);

            Open(w, dummy);
            // Hiding the inventory closes the panel and brings the crafting panel back.
            w.Gui.Hide();
            Assert.False(Panel(w).gameObject.activeSelf);
            Assert.True(w.Gui.m_crafting.gameObject.activeSelf);

            Open(w, dummy);
            // Walking six units away closes both the panel and the inventory.
            w.Player.transform.position = At + new Vector3(6f, 0f, 0f);
            w.Step();
            Assert.False(IsOpen(w) || InventoryGui.IsVisible());

            Open(w, dummy);
            // Switching the dummy off while the panel is open closes it on the next step.
            Cfg.Transmorph.Value = false;
            w.Step();
            Assert.False(IsOpen(w) || InventoryGui.IsVisible());
        }

        [Fact]
        public void TheGamepadMovesThroughBothListsAppliesAndResets()
        {
            Host.World w = Host.Boot();
            var (dummy, leather, _) = Dummy(w);
            ZInput.m_gamepadActive = true;
            Open(w, dummy);
            Assert.Equal(3, w.Gui.ActiveGroup);

            // The D-pad and the left stick both move the selection within the target list.
            Press(w, "JoyDPadDown");
            Assert.True(Selected(Rows(w, "targetlist")[1]));
            Press(w, "JoyLStickUp");
            Assert.True(Selected(Rows(w, "targetlist")[0]));

            // The first A press on a target moves focus to the first source row, and the second A
            // press applies it. X resets the look while the panel stays open, and no cost is set,
            // so both presses succeed.
            Press(w, "JoyButtonA");
            Assert.True(Selected(Rows(w, "sourcelist")[0]));
            Press(w, "JoyButtonA");
            Assert.Equal("ArmorBronzeChest", leather.m_customData[Transmorph.KeyLook]);
            Press(w, "JoyButtonX");
            Assert.False(Transmorph.HasLook(leather));
            Assert.True(IsOpen(w));
        }

        [Fact]
        public void InASecondWorldThePanelShowsTheCostOnItsOwnSlots()
        {
            Host.World w = Host.Boot();
            // A panel is opened in a first world before a second Host.Boot, and the cost slot must
            // still appear in the second world's panel.
            Open(w, Dummy(w).dummy);

            w = Host.Boot();
            var (dummy, _, _) = Dummy(w);
            Cfg.TransmorphCost.Value = "Resin:2";
            Open(w, dummy);
            Click(w, Rows(w, "sourcelist")[0]);
            Assert.True(Panel(w).Find("cost0").gameObject.activeSelf);
        }
    }
}
