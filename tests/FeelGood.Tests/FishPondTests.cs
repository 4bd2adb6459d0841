using System.Linq;
using FeelGood;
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
            w.Give("Wood", 20);
            w.Give("Stone", 20);
            w.Give("Resin", 4);
            w.Player.EquipItem(w.Give("Hammer"));
            w.Interact(w.Place("piece_workbench", at + new Vector3(4f, 0f, 0f)));
            GameObject pond = w.Place("fg_fishpond", at);
            Assert.NotNull(pond);
            return pond.GetComponent<FishPond>();
        }

        [Fact]
        public void Explore()
        {
            Host.World w = Host.Boot();
            FishPond pond = BuildPond(w, new Vector3(0f, 0f, 5f));
            var inv = w.Player.GetInventory();
            pond.UseItem(w.Player, w.Give("Fish1"));
            pond.UseItem(w.Player, w.Give("Fish1"));
            pond.UseItem(w.Player, w.Give("FishingBait", 5));
            w.Step();
            System.Console.WriteLine(string.Join("|", w.Messages.m_log));
            System.Console.WriteLine(pond.GetHoverText());
            w.Net.SetNetTime(w.Net.GetTimeSeconds() + 1830);
            w.Run(2.5f);
            System.Console.WriteLine(pond.GetHoverText());
            System.Console.WriteLine(string.Join(",", pond.GetComponentsInChildren<Transform>().Select(t => t.name).Where(n => n.StartsWith("fg_pondfish"))));
            Assert.True(false);
        }
    }
}
