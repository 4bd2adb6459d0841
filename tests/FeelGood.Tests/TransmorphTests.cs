using System;
using System.Linq;
using FeelGood.Gameplay;
using FeelGood.UI;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class TransmorphTests : IDisposable
    {
        public void Dispose() => Host.Shutdown();

        [Fact]
        public void Explore()
        {
            Host.World w = Host.Boot();
            var dummy = Pieces.TransmorphRegistered;
            foreach (Transform c in dummy.GetComponentsInChildren<Transform>(true)) System.Console.WriteLine(c.name + " " + c.gameObject.activeSelf + " " + string.Join(",", c.GetComponents<Component>().Select(x => x.GetType().Name)));
            var p = dummy.GetComponent<Piece>();
            System.Console.WriteLine(string.Join(",", p.m_resources.Select(r => r.m_resItem.name + r.m_amount)) + " " + p.m_craftingStation?.name + " " + p.m_category);
            w.Give("Wood", 20); w.Give("LeatherScraps", 8); w.Give("DeerHide", 4);
            w.Player.EquipItem(w.Give("Hammer"), true);
            w.Interact(w.Place("piece_workbench", new Vector3(0f, 0f, 6f)));
            GameObject placed = w.Place(Pieces.TransmorphPrefab, new Vector3(3f, 0f, 0f));
            System.Console.WriteLine("placed " + placed);
            w.Step(2);
            var st = placed.GetComponent<TransmorphStation>();
            System.Console.WriteLine(st.GetHoverText());
            var vis = placed.GetComponentInChildren<VisEquipment>(true);
            System.Console.WriteLine("vis " + vis);
            var leather = w.Give("ArmorLeatherChest");
            var bronze = w.Give("ArmorBronzeChest");
            System.Console.WriteLine(w.Interact(placed));
            System.Console.WriteLine("open " + TransmorphPanel.IsOpen + " " + InventoryGui.IsVisible() + " crafting " + w.Gui.m_crafting.gameObject.activeSelf);
            System.Console.WriteLine(string.Join(",", TransmorphPanel.TargetList.Select(i => i.m_dropPrefab.name)));
            System.Console.WriteLine(string.Join(",", TransmorphPanel.SourceList.Select(i => i.Prefab.name)));
            w.Step();
            System.Console.WriteLine("open " + TransmorphPanel.IsOpen);
            TransmorphPanel.SourceRows[0].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            w.Step();
            TransmorphPanel.ApplyButton.onClick.Invoke();
            System.Console.WriteLine(w.Messages.m_log.LastOrDefault());
            System.Console.WriteLine(string.Join(",", TransmorphPanel.TargetList[0].m_customData.Select(kv => kv.Key + "=" + kv.Value)));
            w.Step();
            System.Console.WriteLine(string.Join(",", TransmorphPanel.SourceList.Select(i => i.Prefab.name)));
        }
    }
}
