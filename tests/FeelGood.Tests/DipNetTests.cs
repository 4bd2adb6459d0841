/*
 * Tests for the dip net, run against a booted game world. The world is a fresh `Host.Boot()` in
 * every test. `NetInHand` puts the player at the origin facing +z, with the net equipped and the
 * water level set. `FishAt` spawns a fish of a given quality at a point. `Swing` fixes the random
 * seed, attacks once and advances one frame. Each test then checks what the swing changed: fish
 * left or removed, inventory, messages, stats, skill, durability, and the fallback of taking a
 * fish from a pond.
 */
using System.Linq;
using FeelGood.Fishing;
using FeelGood.Fishing.Farm;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FeelGood.Tests
{
    public class DipNetTests
    {
        // The player stands on the shore of water 2 m deep, facing along +z, with the net in hand.
        static ItemDrop.ItemData NetInHand(Host.World w)
        {
            // With the water surface at 2, fish placed at y 1.5 count as shallow; the depth
            // refusal is tested by raising the level to 5 with the fish at y 3.
            w.Zone.m_waterLevel = 2f;
            var net = w.Give("fg_net");
            w.Player.EquipItem(net);
            // Position and rotation are fixed, so the +z offsets the tests give fish always lie
            // straight in front of the player.
            w.Player.transform.position = Vector3.zero;
            w.Player.transform.rotation = Quaternion.identity;
            return net;
        }

        static Fish FishAt(Host.World w, Vector3 at, int quality = 1)
        {
            var fish = Object.Instantiate(w.Prefab("Fish1"), at, Quaternion.identity);
            // Quality is the fish's size; quality 3 is what the refusal test uses to get "too
            // big".
            fish.GetComponent<ItemDrop>().SetQuality(quality);
            return fish.GetComponent<Fish>();
        }

        // One swing, with a roll the catch chance passes.
        static void Swing(Host.World w)
        {
            // Every swing reseeds Unity's `Random` with 1, so every swing draws the same roll; the
            // tests rely on that roll passing.
            Random.InitState(1);
            // `StartAttack` must report that the attack began, or the assertion stops the test
            // before any frame runs.
            Assert.True(w.Player.StartAttack(null, false));
            w.Step();
        }

        /// <summary>
        /// `LastOrDefault` yields null when nothing has been logged yet, instead of throwing.
        /// </summary>
        static string LastMessage(Host.World w) => w.Messages.m_log.LastOrDefault();

        [Fact]
        public void TheNetIsCraftedAtTheWorkbenchFromItsConfiguredRecipe()
        {
            Host.World w = Host.Boot();
            w.Give("Wood", 8);
            w.Give("LeatherScraps", 6);
            w.Give("Resin", 3);
            GameObject bench = Object.Instantiate(w.Prefab("piece_workbench"), new Vector3(0f, 0f, 3f), Quaternion.identity);
            Assert.True(w.Interact(bench));
            // `Single` throws unless the workbench offers exactly one recipe whose item is the
            // net.
            var pair = w.Gui.m_availableRecipes.Single(p => p.Recipe.m_item.name == "fg_net");
            pair.InterfaceElement.GetComponent<Button>().onClick.Invoke();
            w.Gui.m_craftButton.onClick.Invoke();
            // Runs 0.1 s past the craft duration so the craft is certain to have finished.
            w.Run(w.Gui.m_craftDuration + 0.1f);

            // A single item left means the 8 wood, 6 leather scraps and 3 resin given above were
            // all used up.
            ItemDrop.ItemData net = Assert.Single(w.Player.GetInventory().GetAllItems());
            Assert.Equal("$fg_net", net.m_shared.m_name);
            Assert.Equal(Skills.SkillType.Fishing, net.m_shared.m_skillType);
            // Current and maximum durability are compared together as one tuple: a fresh net is at
            // 100 of 100.
            Assert.Equal((100f, 100f), (net.m_durability, net.m_shared.m_maxDurability));
            Assert.Equal(0f, net.GetDamage().GetTotalDamage());
            // the pickaxe's model gave way to the net's
            Assert.NotNull(w.Prefab("fg_net").transform.Find("attach/held"));

            // The same recipe object is checked after each config write, so these values are
            // applied to the live recipe as soon as they change.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "fg_net");
            FishingCfg.NetRecipe.Value = "Wood:4,Flint:2";
            Assert.Equal(new[] { ("Wood", 4), ("Flint", 2) }, recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            FishingCfg.NetStation.Value = "forge";
            // A configured level of 0 is read back as a minimum station level of 1.
            FishingCfg.NetStationLevel.Value = 0;
            Assert.Equal(("forge", 1), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            // Switching the net off disables the recipe; the recipe stays in the list.
            FishingCfg.Net.Value = false;
            Assert.False(recipe.m_enabled);
        }

        [Fact]
        public void ASwingOverWaterScoopsTheFishNearestTheMiddle()
        {
            Host.World w = Host.Boot();
            var net = NetInHand(w);
            // The near fish is 0.3 to the side and 2.2 ahead; the far one is 1 to the side and 2.8
            // ahead. Only the one closer to the middle of the sweep is taken.
            Fish near = FishAt(w, new Vector3(0.3f, 1.5f, 2.2f));
            Fish far = FishAt(w, new Vector3(-1f, 1.5f, 2.8f));
            Swing(w);
            // Unity's overloaded `==` makes a destroyed object equal null, which is why these
            // checks use `== null` rather than `Assert.Null`.
            Assert.True(near == null);
            Assert.False(far == null);
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_fish1"));
            Assert.Equal("$msg_fishing_catched $animal_fish1", LastMessage(w));
            Assert.Equal(1f, w.Game.GetPlayerProfile().GetStat(PlayerStatType.FishCaught));
            Assert.True(w.Player.GetSkillLevel(Skills.SkillType.Fishing) > 0f);
            // One swing costs one point of durability: 100 becomes 99.
            Assert.Equal(99f, net.m_durability);
        }

        [Fact]
        public void TheNetRefusesABigFishDeepWaterAFishOnALineAndWhenSwitchedOff()
        {
            Host.World w = Host.Boot();
            var net = NetInHand(w);
            Fish big = FishAt(w, new Vector3(0f, 1.5f, 2.2f), quality: 3);
            Swing(w);
            Assert.Equal("That one is too big for the net.", LastMessage(w));
            Assert.False(big == null);
            // `Destroy` only takes effect at the end of the frame, so the step is needed before
            // the next fish is placed at the same spot.
            Object.Destroy(big.gameObject);
            w.Step();

            // Another player's float has it on its line: no word, it stays; off the line, it is scooped.
            Fish hooked = FishAt(w, new Vector3(0f, 1.5f, 2.2f));
            // The float and the fish are linked both ways, as a rod would hook it.
            var bobber = Object.Instantiate(w.Prefab("FishingRodFloat"), hooked.transform.position, Quaternion.identity).GetComponent<FishingFloat>();
            bobber.SetCatch(hooked);
            hooked.OnHooked(bobber);
            // The message count is taken so the check can show the swing added no message at all.
            int said = w.Messages.m_log.Count;
            Swing(w);
            Assert.False(hooked == null);
            Assert.Equal(said, w.Messages.m_log.Count);
            Object.Destroy(bobber.gameObject);
            w.Step();
            // With the float gone, the same fish at the same spot is scooped.
            Swing(w);
            Assert.True(hooked == null);

            w.Zone.m_waterLevel = 5f;
            Fish deep = FishAt(w, new Vector3(0f, 3f, 2.2f));
            Swing(w);
            Assert.Equal("Too deep for the net.", LastMessage(w));
            Assert.False(deep == null);

            // Switched off, the swing only wears the net.
            w.Zone.m_waterLevel = 2f;
            // The fish is moved back into shallow water, so the switch alone decides the outcome.
            deep.transform.position = new Vector3(0f, 1.5f, 2.2f);
            FishingCfg.Net.Value = false;
            float before = net.m_durability;
            Swing(w);
            Assert.False(deep == null);
            Assert.Equal(before - 1f, net.m_durability);
            // The count stays 1, from the fish scooped after its float was removed.
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_fish1"));
        }

        [Fact]
        public void WithNoFishUnderItTheNetTakesOneFromAPond()
        {
            Host.World w = Host.Boot();
            // The pond sits at the point the net sweeps, with no loose fish there.
            FishPond pond = FishPondTests.BuildPond(w, new Vector3(0f, 0f, 2.2f));
            for (int i = 0; i < 3; i++) pond.UseItem(w.Player, w.Give("Fish3"));
            NetInHand(w);
            Swing(w);
            // Three fish went in and one was taken, leaving 2.
            Assert.Equal(2, pond.State.Total);
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_fish3"));
            Assert.Equal("$msg_fishing_catched $animal_fish3", LastMessage(w));
            // The last pair stays.
            Swing(w);
            // A second swing leaves the pond at 2, the pair it keeps.
            Assert.Equal(2, pond.State.Total);
        }
    }
}
