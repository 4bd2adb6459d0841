using System.Linq;
using FeelGood.Fishing;
using UnityEngine;
using Xunit;

namespace FeelGood.Tests
{
    public class DipNetTests
    {
        // The player stands on the shore of water 2 m deep, facing along +z, with the net in hand.
        static ItemDrop.ItemData NetInHand(Host.World w)
        {
            w.Zone.m_waterLevel = 2f;
            var net = w.Give("fg_net");
            w.Player.EquipItem(net);
            w.Player.transform.position = Vector3.zero;
            w.Player.transform.rotation = Quaternion.identity;
            return net;
        }

        static Fish FishAt(Host.World w, Vector3 at, int quality = 1)
        {
            var fish = Object.Instantiate(w.Prefab("Fish1"), at, Quaternion.identity);
            fish.GetComponent<ItemDrop>().SetQuality(quality);
            return fish.GetComponent<Fish>();
        }

        [Fact]
        public void ASwingOverWaterScoopsTheFishNearestTheMiddle()
        {
            Host.World w = Host.Boot();
            var net = NetInHand(w);
            Assert.Equal(Skills.SkillType.Fishing, net.m_shared.m_skillType);
            Assert.Equal(100f, net.m_durability);
            Fish near = FishAt(w, new Vector3(0.3f, 1.5f, 2.2f));
            Fish far = FishAt(w, new Vector3(-1f, 1.5f, 2.6f));
            Random.InitState(1);
            Assert.True(w.Player.StartAttack(null, false));
            w.Step();
            Assert.True(near == null);
            Assert.False(far == null);
            Assert.Equal(1, w.Player.GetInventory().CountItems("$item_fish1"));
            Assert.Equal(99f, net.m_durability);
            Assert.Equal("", string.Join("|", w.Messages.m_log) + w.Player.GetSkillLevel(Skills.SkillType.Fishing) + "|" + w.Game.GetPlayerProfile().GetStat(PlayerStatType.FishCaught));
        }
    }
}
