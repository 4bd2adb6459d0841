using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class CalmPostTests : IDisposable
    {
        public void Dispose() => Host.Shutdown();

        [Fact]
        public void Explore()
        {
            Host.World w = Host.Boot();
            var table = w.Prefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var posts = table.m_pieces.Where(p => p.name.StartsWith("fg_")).Select(p => p.name).ToList();
            System.Console.WriteLine(string.Join(",", posts));
            System.Console.WriteLine(Pieces.Registered.Count);
            var t = Pieces.Registered["fg_totem_0"];
            foreach (Transform c in t.GetComponentsInChildren<Transform>(true)) System.Console.WriteLine(c.name + " " + string.Join(",", c.GetComponents<Component>().Select(x => x.GetType().Name)));
            w.Give("Wood", 20);
            w.Player.EquipItem(w.Give("Hammer"), true);
            GameObject bench = w.Place("piece_workbench", new Vector3(0f, 0f, 6f));
            w.Interact(bench);
            GameObject post = w.Place("fg_totem_0", new Vector3(3f, 0f, 0f));
            System.Console.WriteLine(post);
            System.Console.WriteLine(post.GetComponent<CalmPost>().GetHoverText());
            System.Console.WriteLine(w.Interact(post));
            w.Step();
            System.Console.WriteLine(post.GetComponent<CalmPost>().GetHoverText());
            System.Console.WriteLine(w.Interact(post, alt: true));
            w.Step();
            System.Console.WriteLine(post.GetComponent<CalmPost>().GetHoverText());
        }
    }
}
