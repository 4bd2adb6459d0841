using System;
using System.Linq;
using FeelGood.Gameplay;
using FeelGood.Quiver;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FeelGood.Tests
{
    // Quivers: four craftable belts whose arrows fill the quiver row while one is worn.
    public class QuiverTests : IDisposable
    {
        public void Dispose() => Host.Shutdown();

        static Vector2i At(int x, int y) => new Vector2i(x, y);

        [Fact]
        public void Explore()
        {
            var w = Host.Boot();
            var inv = w.Player.GetInventory();
            var q = w.Give("fg_quiver_1");
            System.Console.WriteLine("quiver " + (q == null ? "null" : q.m_shared.m_name + " " + q.m_gridPos));
            var arrows = w.Give("ArrowWood", 50);
            System.Console.WriteLine("arrows " + arrows.m_gridPos);
            w.Player.UseItem(inv, q, true);
            w.Step();
            System.Console.WriteLine("worn " + (w.Player.m_utilityItem == q) + " at " + q.m_gridPos + " live " + (QuiverStore.Live(w.Player) != null));
            var more = w.Give("ArrowFlint", 30);
            System.Console.WriteLine("flint " + more.m_gridPos);
            System.Console.WriteLine(string.Join(" | ", w.Messages.m_log));
        }
    }
}
