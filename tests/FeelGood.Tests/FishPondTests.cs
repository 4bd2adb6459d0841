/*
 * Tests for the fish pond. `BuildPond` builds the pond with the hammer beside a workbench;
 * `DipNetTests` reuses it. Fish and bait go in through `UseItem` or by RPC. Breeding and growth
 * are driven by moving the network time forward and then running frames. The tests check the hover
 * text, the swimming visuals, E and Shift-E taking, the spill on destruction, and the behaviour
 * when ponds are switched off.
 */
using System.Linq;
using FeelGood.Fishing;
using FeelGood.Fishing.Farm;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class FishPondTests
    {
        // Builds a pond with the hammer beside a workbench, as the player does.
        internal static FishPond BuildPond(Host.World w, Vector3 at)
        {
            w.Give("Wood", 7);  // one for the workbench
            w.Give("Stone", 20);
            w.Give("Resin", 4);
            w.Player.EquipItem(w.Give("Hammer"));
            // The workbench is placed 4 m along +x from the pond's spot, and the player interacts
            // with it before placing the pond.
            w.Interact(w.Place("piece_workbench", at + new Vector3(4f, 0f, 0f)));
            GameObject pond = w.Place(FishPondPiece.Prefab, at);
            // A null object here means the pond was not placed.
            Assert.NotNull(pond);
            return pond.GetComponent<FishPond>();
        }

        // Puts fish of the kind and size in from the hotbar, one by one.
        static void PutIn(Host.World w, FishPond pond, string kind, int count, int size = 1)
        {
            for (int i = 0; i < count; i++)
            {
                var fish = w.Give(kind);
                // The fish's size is its quality, set before it goes in.
                fish.m_quality = size;
                Assert.True(pond.UseItem(w.Player, fish));
            }
        }

        static string[] Swimmers(FishPond pond) =>
            pond.GetComponentsInChildren<Transform>().Select(t => t.name).Where(n => n.StartsWith("fg_pondfish_")).ToArray();

        /// <summary>
        /// Unlike `LastOrDefault`, `Last` throws on an empty log.
        /// </summary>
        static string LastMessage(Host.World w) => w.Messages.m_log.Last();

        [Fact]
        public void ThePondIsBuiltWithTheHammerFromItsConfiguredRecipe()
        {
            Host.World w = Host.Boot();
            FishPond pond = BuildPond(w, new Vector3(0f, 0f, 5f));
            Inventory inv = w.Player.GetInventory();
            // Building used up all 7 wood, 20 stone and 4 resin.
            Assert.Equal(0, inv.CountItems("$item_stone") + inv.CountItems("$item_wood") + inv.CountItems("$item_resin"));
            Assert.NotNull(pond.transform.Find("fg_water"));
            // Inactive children are included in the count of 10 snap points.
            Assert.Equal(10, pond.GetComponentsInChildren<Transform>(true).Count(t => t.CompareTag("snappoint")));
            var wear = pond.GetComponent<WearNTear>();
            Assert.True(wear.m_new.activeSelf && !wear.m_worn.activeSelf && !wear.m_broken.activeSelf);
            Assert.Equal("Fish Pond", pond.GetHoverName());

            Piece piece = w.Prefab(FishPondPiece.Prefab).GetComponent<Piece>();
            FishingCfg.PondRecipe.Value = "Stone:10,FineWood:2";
            // The config writes are checked against the live prefab's `Piece`, so they apply when
            // changed.
            Assert.Equal(new[] { ("Stone", 10), ("FineWood", 2) }, piece.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            FishingCfg.PondStation.Value = "forge";
            Assert.Equal("forge", piece.m_craftingStation.name);
            FishingCfg.Pond.Value = false;
            // Switched off, the pond is removed from the hammer's available pieces.
            Assert.DoesNotContain(w.Player.m_buildPieces.m_availablePieces, p => p.name == FishPondPiece.Prefab);
        }

        [Fact]
        public void FishAndBaitGoInAndAFedPairBreedsAndGrowsOverTime()
        {
            Host.World w = Host.Boot();
            FishPond pond = BuildPond(w, new Vector3(0f, 0f, 5f));
            PutIn(w, pond, "Fish1", 2);
            Assert.Equal("$animal_fish1 swims off into the pond.", LastMessage(w));
            // One `UseItem` feeds the whole stack of 5 bait.
            Assert.True(pond.UseItem(w.Player, w.Give("FishingBait", 5)));
            Assert.Equal("The fish snap up the bait.", LastMessage(w));
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_fish1") + w.Player.GetInventory().CountItems("$item_fishingbait"));
            w.Step();
            string hover = pond.GetHoverText();
            Assert.Contains("Fish: 2 of 12", hover);
            Assert.Contains("$animal_fish1 ×2  size 1  young in 30 min", hover);
            Assert.Contains("Food: 5 of 30", hover);
            Assert.Equal(2, Swimmers(pond).Length);

            // A day later (1800 s of game time) a young one is born and one of the pair grew.
            w.Net.SetNetTime(w.Net.GetTimeSeconds() + 1830);
            w.Run(2.5f);
            hover = pond.GetHoverText();
            Assert.Contains("Fish: 3 of 12", hover);
            Assert.Contains("$animal_fish1 ×3  sizes 1–2", hover);
            // Food fell from 5 to 3 across the birth and the growth.
            Assert.Contains("Food: 3 of 30", hover);
            Assert.Equal(3, Swimmers(pond).Length);

            // A full pond takes no more: the fish stays in hand.
            FishingCfg.PondCapacity.Value = 3;
            var more = w.Give("Fish1");
            // `UseItem` still reports the item handled, but the fish stays in the inventory.
            Assert.True(pond.UseItem(w.Player, more));
            Assert.Equal("The pond is full.", LastMessage(w));
            Assert.Contains("The pond is full.", pond.GetHoverText());
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_fish1"));
            // Nor does it breed.
            w.Net.SetNetTime(w.Net.GetTimeSeconds() + 5400);
            w.Run(2.5f);
            // 5400 s later the pond still holds 3.
            Assert.Equal(3, pond.State.Total);
        }

        [Fact]
        public void ETakesTheBiggestFishButKeepsThePairAndShiftETakesFromIt()
        {
            Host.World w = Host.Boot();
            FishPond pond = BuildPond(w, new Vector3(0f, 0f, 5f));
            PutIn(w, pond, "Fish1", 2);
            PutIn(w, pond, "Fish1", 1, size: 3);
            Inventory inv = w.Player.GetInventory();

            Assert.True(w.Interact(pond.gameObject));
            // Plain E takes the size-3 fish, the biggest.
            Assert.Equal(3, Assert.Single(inv.GetAllItems(), i => i.m_shared.m_name == "$item_fish1").m_quality);
            Assert.Equal("$msg_fishing_catched $animal_fish1", LastMessage(w));
            Assert.True(w.Interact(pond.gameObject));
            // The two left are the breeding pair, which E will not take.
            Assert.StartsWith("No fish to take but the breeding pair", LastMessage(w));
            Assert.Equal(2, pond.State.Total);

            // Shift-E takes one of the pair, leaving 1.
            Assert.True(w.Interact(pond.gameObject, alt: true));
            Assert.Equal(2, inv.CountItems("$item_fish1"));
            Assert.Equal(1, pond.State.Total);
        }

        [Fact]
        public void DestroyingThePondSpillsItsFishAndBait()
        {
            Host.World w = Host.Boot();
            FishPond pond = BuildPond(w, new Vector3(0f, 0f, 5f));
            PutIn(w, pond, "Fish2", 2, size: 2);
            pond.UseItem(w.Player, w.Give("FishingBait", 7));
            pond.GetComponent<WearNTear>().Destroy();
            w.Step();
            // Unity's `==` makes the destroyed pond compare equal to null.
            Assert.True(pond == null);
            ItemDrop[] drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            // Both fish drop at size 2, and the 7 bait drop as a single stack.
            Assert.Equal(new[] { 2, 2 }, drops.Where(d => d.name.StartsWith("Fish2")).Select(d => d.m_itemData.m_quality));
            Assert.Equal(7, drops.Single(d => d.name.StartsWith("FishingBait")).m_itemData.m_stack);
        }

        [Fact]
        public void ASwitchedOffPondSaysSoKeepsItsFishAndSendsBackWhatItIsGiven()
        {
            Host.World w = Host.Boot();
            FishPond pond = BuildPond(w, new Vector3(0f, 0f, 5f));
            PutIn(w, pond, "Fish1", 2);
            pond.UseItem(w.Player, w.Give("FishingBait", 5));
            FishingCfg.Pond.Value = false;
            w.Net.SetNetTime(w.Net.GetTimeSeconds() + 3600);
            // An hour passes with the pond off, and nothing breeds.
            w.Run(2.5f);
            Assert.Equal(2, pond.State.Total);
            Assert.EndsWith("Fish ponds are switched off on this server; the fish in it are safe.", pond.GetHoverText());
            // Interacting is refused and the same notice is logged.
            Assert.False(w.Interact(pond.gameObject));
            Assert.Equal("Fish ponds are switched off on this server; the fish in it are safe.", LastMessage(w));

            // A player whose own switch is still on asks the owner: the owner sends back what it got.
            Inventory inv = w.Player.GetInventory();
            ZNetView view = pond.GetComponent<ZNetView>();
            // The owner sends back a `Fish1` of quality 2, the second argument.
            view.InvokeRPC("FG_PondAdd", "Fish1", 2);
            Assert.Equal(2, Assert.Single(inv.GetAllItems(), i => i.m_shared.m_name == "$item_fish1").m_quality);
            // Bait fed by RPC comes back as a stack of 4, quality 1, and the food stays at 5.
            view.InvokeRPC("FG_PondFeed", "FishingBait", 4, 1f);
            var bait = Assert.Single(inv.GetAllItems(), i => i.m_shared.m_name == "$item_fishingbait");
            Assert.Equal((4, 1), (bait.m_stack, bait.m_quality));
            Assert.Equal(5f, pond.State.Food);
            // Switched on again, the hour it was off is not bred through.
            FishingCfg.Pond.Value = true;
            // Back on, the pond does not make up the hour it was off.
            w.Run(2.5f);
            Assert.Equal(2, pond.State.Total);
        }

        [Fact]
        public void ANewKindIsShownAmongTheSwimmersBesideEightOfAnother()
        {
            Host.World w = Host.Boot();
            FishPond pond = BuildPond(w, new Vector3(0f, 0f, 5f));
            PutIn(w, pond, "Fish1", 8);
            w.Step();
            Assert.Equal(8, Swimmers(pond).Length);
            PutIn(w, pond, "Fish2", 1);
            w.Step();
            Assert.Contains("fg_pondfish_Fish2", Swimmers(pond));
            // Nine fish are shown by eight swimmers, and the new kind is among them.
            Assert.Equal(8, Swimmers(pond).Length);
        }
    }
}
